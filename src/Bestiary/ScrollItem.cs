using System.Collections.Generic;
using FennoTia.Core;
using FennoTia.Spells;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// The spell scroll: one item prefab (TW_SpellScroll) whose spell id travels on each item in
    /// its custom data. Reading one (using it from the inventory or hotbar) teaches the spell
    /// through the spell book, uses the scroll up and raises Loot.OnScrollRead.
    /// </summary>
    internal static class ScrollItem
    {
        internal const string PrefabName = "TW_SpellScroll";
        /// <summary>The item's custom-data key holding the spell id.</summary>
        internal const string SpellKey = "TW_spell";
        /// <summary>The vanilla item the scroll is cloned from (its body and icon stand in for
        /// parchment).</summary>
        internal const string BasePrefab = "LeatherScraps";

        internal static void AddLocalization()
        {
            TWLoc.Add(new Dictionary<string, string>
            {
                { "tw_item_spellscroll", "Spell Scroll" },
                { "tw_item_spellscroll_desc", "A spell written out in full. Read it to learn the spell, if your class can cast it; the scroll crumbles as you do." },
                { "tw_scroll_unreadable", "The writing on this scroll has faded." }
            });
        }

        internal static void RegisterItem()
        {
            if (RegistrationGuard.PrefabExists(PrefabName)) return;
            CustomItem item = new CustomItem(PrefabName, BasePrefab);
            if (item.ItemDrop == null)
            {
                TWLog.Error("[Bestiary] spell scroll: base item '" + BasePrefab + "' not found");
                return;
            }
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = "$tw_item_spellscroll";
            shared.m_description = "$tw_item_spellscroll_desc";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            // One per slot: each scroll holds its own spell, and a stack would merge them.
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.1f;
            shared.m_value = 0;
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            ItemManager.Instance.AddItem(item);
            TWLog.Info("[Bestiary] registered item " + PrefabName);
        }

        internal static bool IsScroll(ItemDrop.ItemData data)
        {
            return data != null && data.m_dropPrefab != null && data.m_dropPrefab.name == PrefabName;
        }

        internal static void SetSpell(ItemDrop.ItemData data, string spellId)
        {
            data.m_customData[SpellKey] = spellId;
        }

        /// <summary>The spell id on the scroll, or null.</summary>
        internal static string SpellOf(ItemDrop.ItemData data)
        {
            return data != null && data.m_customData != null && data.m_customData.TryGetValue(SpellKey, out string id) ? id : null;
        }

        /// <summary>"Spell Scroll: Fire Bolt"; the plain item name when the spell is unknown.</summary>
        internal static string DisplayName(ItemDrop.ItemData data)
        {
            string baseName = Localization.instance != null
                ? Localization.instance.Localize("$tw_item_spellscroll") : "Spell Scroll";
            SpellDef spell = SpellData.Find(SpellOf(data));
            return spell != null ? baseName + ": " + spell.Name : baseName;
        }

        /// <summary>
        /// Reads the scroll: the spell book learns the spell (with the class and level rules of a
        /// free spell). Only a read that teaches uses the scroll up; otherwise the book's reason
        /// is shown and the scroll stays.
        /// </summary>
        internal static void Read(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            string spellId = SpellOf(item);
            if (!LootTables.IsKnownSpellId(spellId))
            {
                player.Message(MessageHud.MessageType.Center, "$tw_scroll_unreadable");
                return;
            }
            bool learned = SpellBook.Learn(spellId, false, out string message);
            if (!string.IsNullOrEmpty(message))
                player.Message(MessageHud.MessageType.Center, message);
            if (!learned) return;
            inventory.RemoveOneItem(item);
            TWLog.Info("[Bestiary] scroll read: " + spellId);
            Loot.RaiseScrollRead(spellId);
        }
    }

    /// <summary>Using a scroll or a potion from the inventory or the hotbar reads or drinks it.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    internal static class Patch_Humanoid_UseItem_Loot
    {
        private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            if (item == null) return true;
            bool scroll = ScrollItem.IsScroll(item);
            bool potion = PotionItem.IsPotion(item);
            if (!scroll && !potion) return true;
            Player player = __instance as Player;
            // Only the local player reads or drinks; for anyone else the item is left alone.
            if (player == null || player != Player.m_localPlayer) return false;
            Inventory inv = inventory ?? player.GetInventory();
            if (!inv.ContainsItem(item)) return false;
            try
            {
                if (scroll) ScrollItem.Read(player, inv, item);
                else PotionItem.Drink(player, inv, item);
            }
            catch (System.Exception ex)
            {
                Safe.Log(nameof(Patch_Humanoid_UseItem_Loot), ex);
            }
            return false;
        }
    }

    /// <summary>A scroll's tooltip names its spell and level.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int) })]
    internal static class Patch_ItemData_GetTooltip_Scroll
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (!ScrollItem.IsScroll(item)) return;
            string id = ScrollItem.SpellOf(item);
            int level = LootTables.LevelOf(id);
            if (level < 0) return;
            __result = "<color=orange>" + ScrollItem.DisplayName(item) + "</color> ("
                + (level == 0 ? "cantrip" : "level " + level) + ")\n" + __result;
        }
    }
}
