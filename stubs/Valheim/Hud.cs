// Stand-in for the game's HUD and windows: MessageHud and DamageText print to standard output marked with where they
// appear (e.g. "[MessageHud:Center] text"; with several peers the line names the peer's player); Hud, InventoryGui,
// Menu, Minimap, TextInput, StoreGui, TextViewer, GameCamera and PlayerCustomizaton keep whether they are open (closed
// unless opened), which the game asks before it takes input. The store lists the trader's items with Buy buttons; the
// camera follows the local player's eyes and look. UnifiedPopup shows popups (a Yes/No question) one over the other:
// each prints its text and hangs its buttons, clickable by their labels, under the popup canvas.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Each window is a flag or a pointer on its static instance. Its OnDestroy clears that instance
/// only when it is the same object, and the static IsVisible and IsOpen checks give false while no
/// instance is set. Text goes out through HudOut.Print. StoreGui and UnifiedPopup also build Unity
/// UI buttons whose click listeners run a purchase or a popup callback.
/// </summary>
internal static class HudOut
{
    /// <summary>Prints one line for the current peer, naming its player when several peers share the process.</summary>
    public static void Print(string where, string text)
    {
        if (ZNet.instance != null && ZNet.instance.m_peers.Count > 1)
        {
            Player local = Player.m_localPlayer;
            where += "@" + (local != null ? local.GetPlayerName() : ZNet.GetUID().ToString());
        }
        System.Console.WriteLine("[" + where + "] " + text);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    [NonSerialized] public string m_lastCenterMessage = "";

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool priority = false,
        bool localize = true)
    {
        if (string.IsNullOrEmpty(text)) return;
        if (localize) text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        if (type == MessageType.Center) m_lastCenterMessage = text;
        HudOut.Print("MessageHud:" + type, text);
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Heal,
        TooHard,
        Blocked,
        Bonus
    }

    public static DamageText instance;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        TextType t = TextType.Normal;
        if (type == HitData.DamageModifier.Resistant || type == HitData.DamageModifier.VeryResistant) t = TextType.Resistant;
        else if (type == HitData.DamageModifier.Weak || type == HitData.DamageModifier.VeryWeak) t = TextType.Weak;
        else if (type == HitData.DamageModifier.Immune || type == HitData.DamageModifier.Ignore) t = TextType.Immune;
        ShowText(t, pos, dmg, player);
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        ShowText(type, pos, (type == TextType.Heal ? "+" : "") + dmg.ToString("0.#"), player);
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        HudOut.Print("DamageText" + (type == TextType.Normal ? "" : ":" + type), text + " at " + pos.ToString("F1")
            + (player ? " (player)" : ""));
    }
}

public class BuildHud
{
    public bool SearchFieldFocused;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public BuildHud m_buildUi = new BuildHud();

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    [NonSerialized] public bool m_visible;
    [NonSerialized] public Container m_currentContainer;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }

    public bool IsContainerOpen()
    {
        return m_visible && m_currentContainer != null;
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;

    [NonSerialized] public bool m_visible;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void Show()
    {
        m_visible = true;
    }

    public void Hide()
    {
        m_visible = false;
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public static Minimap instance;

    [NonSerialized] public MapMode m_mode = MapMode.Small;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsOpen()
    {
        return instance != null && instance.m_mode == MapMode.Large;
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    [NonSerialized] public bool m_visible;
    [NonSerialized] public string m_topic = "";

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void RequestText(string topic)
    {
        m_topic = topic;
        m_visible = true;
    }

    public void Hide()
    {
        m_visible = false;
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    [NonSerialized] public Trader m_trader;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_trader != null;
    }

    private GameObject _window;

    /// <summary>Opens the store: the trader's available items, each with a Buy button, and Close.</summary>
    public void Show(Trader trader)
    {
        Hide();
        m_trader = trader;
        _window = new GameObject("Store", typeof(RectTransform));
        _window.AddComponent<Canvas>();
        var lines = new List<string>();
        foreach (Trader.TradeItem item in trader.GetAvailableItems())
        {
            string name = Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name);
            string label = "Buy " + name + " x" + item.m_stack + " (" + item.m_price + " coins)";
            Trader.TradeItem bought = item;
            AddButton(label, () => BuySelectedItem(bought));
            lines.Add(label);
        }
        AddButton("Close", Hide);
        HudOut.Print("Store", Localization.instance.Localize(trader.m_name) + ": " + string.Join("; ", lines));
    }

    private void AddButton(string label, UnityEngine.Events.UnityAction action)
    {
        var go = new GameObject(label, typeof(RectTransform));
        go.transform.SetParent(_window.transform, false);
        go.AddComponent<Button>().onClick.AddListener(action);
        var text = new GameObject("Text", typeof(RectTransform)).AddComponent<Text>();
        text.transform.SetParent(go.transform, false);
        text.text = label;
    }

    /// <summary>Pays the price in coins from the local player's inventory and adds the stack.</summary>
    public void BuySelectedItem(Trader.TradeItem item)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Inventory inventory = player.GetInventory();
        GameObject coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
        string coinName = coins != null ? coins.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : "$item_coins";
        if (inventory.CountItems(coinName) < item.m_price)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_notenoughcoins");
            return;
        }
        if (!inventory.AddItem(item.m_prefab.gameObject, item.m_stack))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noroom");
            return;
        }
        int left = item.m_price;
        foreach (ItemDrop.ItemData coin in inventory.GetAllItems().ToArray())
        {
            if (left <= 0) break;
            if (coin.m_shared.m_name != coinName) continue;
            int take = Mathf.Min(left, coin.m_stack);
            inventory.RemoveItem(coin, take);
            left -= take;
        }
        player.Message(MessageHud.MessageType.Center, "$msg_bought " + item.m_prefab.m_itemData.m_shared.m_name);
    }

    public void Hide()
    {
        m_trader = null;
        if (_window != null) Destroy(_window);
        _window = null;
    }
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;

    [NonSerialized] public bool m_visible;
    [NonSerialized] public string m_topic = "";
    [NonSerialized] public string m_text = "";

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsVisible()
    {
        return m_visible;
    }

    public void ShowText(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
        m_visible = true;
        HudOut.Print("TextViewer", Localization.instance.Localize(topic) + ": " + Localization.instance.Localize(text));
    }

    public void Hide()
    {
        m_visible = false;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    [NonSerialized] public bool m_freeFly;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool InFreeFly()
    {
        return instance != null && instance.m_freeFly;
    }

    public void ToggleFreeFly()
    {
        m_freeFly = !m_freeFly;
    }

    private void LateUpdate()
    {
        Follow(Player.m_localPlayer);
    }

    /// <summary>Stand-in only: unless flying free, the camera sits at the player's eyes, looking where the player
    /// looks (each frame the local player's; the host example moves it to another peer's player for that peer's line).</summary>
    public void Follow(Player player)
    {
        if (m_freeFly || player == null) return;
        transform.position = player.GetEyePoint();
        Vector3 look = player.GetLookDir();
        if (look.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(look);
    }
}

public class PlayerCustomizaton : MonoBehaviour
{
    public static bool m_barberGuiVisible;

    public static bool IsBarberGuiVisible()
    {
        return m_barberGuiVisible;
    }
}

public delegate void PopupButtonCallback();

public abstract class PopupBase
{
    public string header;
    public string text;

    /// <summary>The buttons: label and what a click does.</summary>
    public abstract List<KeyValuePair<string, PopupButtonCallback>> Buttons();
}

public class YesNoPopup : PopupBase
{
    public readonly PopupButtonCallback yesCallback;
    public readonly PopupButtonCallback noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback,
        bool localizeText = true)
    {
        this.header = localizeText ? Localization.instance.Localize(header) : header;
        this.text = localizeText ? Localization.instance.Localize(text) : text;
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
    }

    public override List<KeyValuePair<string, PopupButtonCallback>> Buttons()
    {
        return new List<KeyValuePair<string, PopupButtonCallback>>
        {
            new KeyValuePair<string, PopupButtonCallback>("Yes", yesCallback),
            new KeyValuePair<string, PopupButtonCallback>("No", noCallback)
        };
    }
}

public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;

    private readonly Stack<KeyValuePair<PopupBase, GameObject>> _shown = new Stack<KeyValuePair<PopupBase, GameObject>>();

    private void Awake()
    {
        gameObject.AddComponent<Canvas>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible()
    {
        return instance != null && instance._shown.Count > 0;
    }

    /// <summary>Shows the popup over the others: its text is printed and its buttons hang under the canvas.</summary>
    public static void Push(PopupBase popup)
    {
        if (instance == null) return;
        var root = new GameObject("Popup", typeof(RectTransform));
        root.transform.SetParent(instance.transform, false);
        var label = new GameObject("Text", typeof(RectTransform)).AddComponent<Text>();
        label.transform.SetParent(root.transform, false);
        label.text = popup.header + ": " + popup.text;
        var names = new List<string>();
        foreach (KeyValuePair<string, PopupButtonCallback> b in popup.Buttons())
        {
            var go = new GameObject(b.Key, typeof(RectTransform));
            go.transform.SetParent(root.transform, false);
            PopupButtonCallback callback = b.Value;
            go.AddComponent<Button>().onClick.AddListener(() => callback?.Invoke());
            var text = new GameObject("Text", typeof(RectTransform)).AddComponent<Text>();
            text.transform.SetParent(go.transform, false);
            text.text = b.Key;
            names.Add("[" + b.Key + "]");
        }
        if (instance._shown.Count > 0) instance._shown.Peek().Value.SetActive(false);
        instance._shown.Push(new KeyValuePair<PopupBase, GameObject>(popup, root));
        HudOut.Print("Popup", label.text + " " + string.Join(" ", names));
    }

    /// <summary>Closes the top popup; the one under it shows again.</summary>
    public static void Pop()
    {
        if (instance == null || instance._shown.Count == 0) return;
        Destroy(instance._shown.Pop().Value);
        if (instance._shown.Count > 0) instance._shown.Peek().Value.SetActive(true);
    }
}
