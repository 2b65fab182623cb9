// Stand-in for the game's HUD and windows: MessageHud and DamageText print to standard output marked with where they
// appear (e.g. "[MessageHud:Center] text"; with several peers the line names the peer's player); Hud, InventoryGui,
// Menu, Minimap, TextInput, StoreGui, TextViewer, GameCamera and PlayerCustomizaton keep whether they are open (closed
// unless opened), which the game asks before it takes input.
using System;
using UnityEngine;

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

    public void Show(Trader trader)
    {
        m_trader = trader;
    }

    public void Hide()
    {
        m_trader = null;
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
}

public class PlayerCustomizaton : MonoBehaviour
{
    public static bool m_barberGuiVisible;

    public static bool IsBarberGuiVisible()
    {
        return m_barberGuiVisible;
    }
}
