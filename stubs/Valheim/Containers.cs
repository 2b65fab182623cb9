// Stand-in for the game's Container (an object holding an inventory) and TombStone (the container a dead player's
// items fall into, with its owner and time of death; taking all back removes it).
using System;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 4;
    public int m_height = 2;
    [NonSerialized] public Inventory m_inventory;

    private void Awake()
    {
        m_inventory = new Inventory(m_name, null, m_width, m_height);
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
        if (hold || m_container == null) return false;
        Inventory inventory = m_container.GetInventory();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
        {
            ItemDrop.ItemData moved = item.Clone();
            if (character.GetInventory().AddItem(moved)) inventory.RemoveItem(item);
            else item.m_stack = moved.m_stack;
        }
        if (inventory.NrOfItems() == 0) OnTakeAllSuccess();
        else character.Message(MessageHud.MessageType.Center, "$msg_noroom");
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
