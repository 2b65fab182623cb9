using System.Collections.Generic;
using FennoTia.Core;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// The Potion of Healing (TW_PotionHealing): drinking one heals 2d4 + 2, each point worth
    /// HpPerPoint health, the same rate that turns a healing spell's dice into health.
    /// </summary>
    internal static class PotionItem
    {
        internal const string PrefabName = "TW_PotionHealing";
        /// <summary>The vanilla minor healing mead lends the potion its bottle.</summary>
        internal const string BasePrefab = "MeadHealthMinor";
        internal const int DiceCount = 2;
        internal const int DiceSides = 4;
        internal const int Bonus = 2;
        /// <summary>Health per rolled point: 2d4 + 2 rolls 4-10, so a potion heals 16-40.</summary>
        internal const float HpPerPoint = 4f;
        internal const int MaxStack = 10;

        internal static void AddLocalization()
        {
            TWLoc.Add(new Dictionary<string, string>
            {
                { "tw_item_potionhealing", "Potion of Healing" },
                { "tw_item_potionhealing_desc", "A red, glimmering draught. Drink it to regain 2d4 + 2 hit points." },
                { "tw_potion_drunk", "Potion of Healing: +{0} health" }
            });
        }

        internal static void RegisterItem()
        {
            if (RegistrationGuard.PrefabExists(PrefabName)) return;
            CustomItem item = new CustomItem(PrefabName, BasePrefab);
            if (item.ItemDrop == null)
            {
                TWLog.Error("[Bestiary] healing potion: base item '" + BasePrefab + "' not found");
                return;
            }
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = "$tw_item_potionhealing";
            shared.m_description = "$tw_item_potionhealing_desc";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_maxStackSize = MaxStack;
            shared.m_weight = 0.5f;
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            ItemManager.Instance.AddItem(item);
            TWLog.Info("[Bestiary] registered item " + PrefabName);
        }

        internal static bool IsPotion(ItemDrop.ItemData data)
        {
            return data != null && data.m_dropPrefab != null && data.m_dropPrefab.name == PrefabName;
        }

        /// <summary>2d4 + 2 rolled, in health.</summary>
        internal static float RollHealing()
        {
            int points = Bonus;
            for (int i = 0; i < DiceCount; i++)
                points += UnityEngine.Random.Range(1, DiceSides + 1);
            return points * HpPerPoint;
        }

        /// <summary>Drinks one potion of the stack: heals and uses it up.</summary>
        internal static void Drink(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            if (player.IsDead()) return;
            float amount = RollHealing();
            player.Heal(amount, true);
            inventory.RemoveOneItem(item);
            string text = Localization.instance != null
                ? Localization.instance.Localize("$tw_potion_drunk") : "Potion of Healing: +{0} health";
            player.Message(MessageHud.MessageType.TopLeft, string.Format(text, Mathf.RoundToInt(amount)));
        }
    }
}
