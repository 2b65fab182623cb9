// Stand-in for Jotunn's CustomItem: a new item cloned from a vanilla item prefab, with its config applied and its
// recipe (when the config has requirements).
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; set; }
        public ItemDrop ItemDrop { get; set; }
        public CustomRecipe Recipe { get; set; }

        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop != null) ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig) : this(name, basePrefabName)
        {
            if (ItemPrefab == null || ItemDrop == null) return;
            itemConfig.Apply(ItemPrefab);
            Recipe recipe = itemConfig.GetRecipe(ItemDrop);
            if (recipe != null) Recipe = new CustomRecipe(recipe, itemConfig.Requirements);
        }

        public override string ToString()
        {
            return ItemPrefab != null ? ItemPrefab.name : "(no prefab)";
        }
    }
}
