// Stand-in for Jotunn's ItemConfig (a custom item's name, description and recipe: crafting station, station level,
// requirements) and RequirementConfig (one recipe ingredient by item prefab name).
using System;
using UnityEngine;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; } = "";
        public string RepairStation { get; set; } = "";
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        /// <summary>Name and description onto the item's shared data.</summary>
        public void Apply(GameObject prefab)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) return;
            if (Name != null) drop.m_itemData.m_shared.m_name = Name;
            if (Description != null) drop.m_itemData.m_shared.m_description = Description;
        }

        /// <summary>The recipe of the item (null without requirements); its ingredients are resolved when the
        /// item is registered.</summary>
        public Recipe GetRecipe(ItemDrop item)
        {
            if (Requirements == null || Requirements.Length == 0) return null;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item;
            recipe.m_amount = Amount;
            recipe.m_enabled = Enabled;
            recipe.m_minStationLevel = MinStationLevel;
            recipe.m_resources = Array.ConvertAll(Requirements, r => r.GetRequirement());
            return recipe;
        }
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig()
        {
        }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public Piece.Requirement GetRequirement()
        {
            return new Piece.Requirement { m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }
}
