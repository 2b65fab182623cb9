// Stand-in for the game's Container (an object holding an inventory, filled from its drop table when it is first
// made), DropTable (items rolled by weight) and TombStone (the container a dead player's items fall into, with its
// owner and time of death; taking all back removes it).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// DropTable rolls the items that a Container puts into its new inventory in Awake. TakeAll moves
/// them into a character's inventory and, once the container is empty, fires m_onTakeAllSuccess.
/// TombStone sets that callback in its own Awake so that the stone destroys itself.
/// </summary>
[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    /// <summary>With the drop chance: m_dropMin..m_dropMax picks, each an entry by weight with a stack in its range.</summary>
    public List<KeyValuePair<GameObject, int>> GetDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        float total = 0f;
        foreach (DropData d in m_drops) total += d.m_weight;
        int picks = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < picks; i++)
        {
            float roll = UnityEngine.Random.Range(0f, total);
            foreach (DropData d in m_drops)
            {
                roll -= d.m_weight;
                if (roll > 0f) continue;
                list.Add(new KeyValuePair<GameObject, int>(d.m_item, UnityEngine.Random.Range(d.m_stackMin, d.m_stackMax + 1)));
                break;
            }
        }
        return list;
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 4;
    public int m_height = 2;
    public DropTable m_defaultItems = new DropTable();
    [NonSerialized] public Inventory m_inventory;
    public Action m_onTakeAllSuccess;

    private void Awake()
    {
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        ZNetView nview = GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        foreach (KeyValuePair<GameObject, int> drop in m_defaultItems.GetDropList()) m_inventory.AddItem(drop.Key, drop.Value);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    /// <summary>Moves every item that fits into the character's inventory; true (and m_onTakeAllSuccess) once the
    /// container is empty.</summary>
    public bool TakeAll(Humanoid character)
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            ItemDrop.ItemData moved = item.Clone();
            if (character.GetInventory().AddItem(moved)) m_inventory.RemoveItem(item);
            else item.m_stack = moved.m_stack;
        }
        if (m_inventory.NrOfItems() > 0) return false;
        m_onTakeAllSuccess?.Invoke();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public virtual string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Open");
    }

    public string GetHoverName()
    {
        return m_name;
    }
}

public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Container m_container;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
        if (m_container != null) m_container.m_onTakeAllSuccess = OnTakeAllSuccess;
    }

    public void Setup(string ownerName, long ownerUID)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
        m_nview.GetZDO().Set(ZDOVars.s_timeOfDeath, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
    }

    public long GetOwner()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner) : 0L;
    }

    public string GetOwnerName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName) : "";
    }

    /// <summary>Takes every item that fits; an emptied stone is gone.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Unlike the game, this stub takes all for whoever interacts. In the game, only the
        // stone's owner takes all, and anyone else opens the stone as a container.
        if (hold || m_container == null) return false;
        if (!m_container.TakeAll(character)) character.Message(MessageHud.MessageType.Center, "$msg_noroom");
        return true;
    }

    public void OnTakeAllSuccess()
    {
        Player player = Player.m_localPlayer;
        if (player != null) player.Message(MessageHud.MessageType.Center, "$piece_tombstone_recovered");
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(GetOwnerName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Take all");
    }

    public string GetHoverName()
    {
        return GetOwnerName();
    }
}
