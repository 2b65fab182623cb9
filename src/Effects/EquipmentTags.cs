/*
 * Adds an armor type line and a Druid metal/non-metal line to the tooltips of chest, leg, helmet,
 * cape and shield items. A Harmony postfix on ItemData.GetTooltip classifies the item through
 * ArmorClassifier, turns the category into a label with TypeLabel, and inserts the coloured tag
 * with AddToDescription. Any exception is logged as a warning, and the tooltip the game built is
 * kept.
 */
using System;
using HarmonyLib;
using FennoTia.Core;

namespace FennoTia.Effects
{
    internal static class EquipmentTags
    {
        internal static bool IsArmor(ItemDrop.ItemData.ItemType type) =>
            type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs ||
            type == ItemDrop.ItemData.ItemType.Helmet ||
            type == ItemDrop.ItemData.ItemType.Shoulder || type == ItemDrop.ItemData.ItemType.Shield;

        internal static string TypeLabel(ItemDrop.ItemData.ItemType type, ArmorCategory category)
        {
            // Only body pieces show the armor category. Other armor types get a fixed label, and
            // non-armor types get null, which AddToDescription treats as nothing to add.
            if (type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs)
                return category == ArmorCategory.Robes ? "Robes / clothing" : category.ToString();
            return type switch
            {
                ItemDrop.ItemData.ItemType.Helmet => "Headgear (does not set armor class)",
                ItemDrop.ItemData.ItemType.Shoulder => "Cape (does not set armor class)",
                ItemDrop.ItemData.ItemType.Shield => "Shield",
                _ => null
            };
        }

        internal static string AddToDescription(string tooltip, string description, string type,
            bool metal)
        {
            if (string.IsNullOrEmpty(tooltip) || type == null) return tooltip;
            string tag = "\n\n<color=#a8d7e8>Armor type: " + type + "\nDruid metal rule: " +
                         (metal ? "Metal" : "Non-metal") + "</color>";
            // The tag goes directly after the item description when that text is found in the
            // tooltip. If the description is empty or not found, the tag is appended to the end.
            int index = string.IsNullOrEmpty(description) ? -1 : tooltip.IndexOf(description, StringComparison.Ordinal);
            return index >= 0 ? tooltip.Insert(index + description.Length, tag) : tooltip + tag;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class Patch_ItemData_GetTooltip_ArmorType
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            try
            {
                if (item?.m_shared == null || !EquipmentTags.IsArmor(item.m_shared.m_itemType)) return;
                string type = EquipmentTags.TypeLabel(item.m_shared.m_itemType, ArmorClassifier.Classify(item));
                __result = EquipmentTags.AddToDescription(__result, item.m_shared.m_description, type,
                    ArmorClassifier.IsMetal(item));
            }
            catch (Exception e) { TWLog.Warn("[Equipment] armor tooltip: " + e.Message); }
        }
    }
}
