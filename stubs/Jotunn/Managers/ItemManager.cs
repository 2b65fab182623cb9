// Stand-in for Jotunn's ItemManager: holds the plugins' custom items (with their recipes) and status effects and
// registers them into ObjectDB and ZNetScene (at once when the game's registries exist, and again at the main menu,
// which raises OnItemsRegistered).
using System;
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager _instance;

        public static ItemManager Instance => _instance ??= new ItemManager();

        public static event Action OnItemsRegistered;

        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomStatusEffect> _statusEffects = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || customItem.ItemDrop == null)
            {
                Main.Log.LogWarning("Custom item " + customItem + " has no item prefab and is not added");
                return false;
            }
            if (_items.Exists(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Main.Log.LogWarning("Custom item " + customItem + " is already added");
                return false;
            }
            _items.Add(customItem);
            Register(customItem);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect?.StatusEffect == null
                || _statusEffects.Exists(s => s.StatusEffect.name == customStatusEffect.StatusEffect.name))
            {
                Main.Log.LogWarning("Custom status effect " + customStatusEffect + " is missing or already added");
                return false;
            }
            _statusEffects.Add(customStatusEffect);
            Register(customStatusEffect);
            return true;
        }

        public CustomItem GetItem(string itemName)
        {
            return _items.Find(i => i.ItemPrefab.name == itemName);
        }

        internal void RegisterAll()
        {
            foreach (CustomStatusEffect se in _statusEffects) Register(se);
            foreach (CustomItem item in _items) Register(item);
            OnItemsRegistered?.Invoke();
        }

        private static void Register(CustomItem item)
        {
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            if (db == null || scene == null) return;
            if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            if (!scene.m_prefabs.Contains(item.ItemPrefab)) scene.m_prefabs.Add(item.ItemPrefab);
            scene.m_namedPrefabs[item.ItemPrefab.name.GetStableHashCode()] = item.ItemPrefab;
            db.UpdateRegisters();
            if (item.Recipe == null) return;
            if (!item.Recipe.ResolveRequirements())
            {
                Main.Log.LogWarning("Recipe of " + item + " names an unknown ingredient");
            }
            if (!db.m_recipes.Contains(item.Recipe.Recipe)) db.m_recipes.Add(item.Recipe.Recipe);
        }

        private static void Register(CustomStatusEffect se)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.GetStatusEffect(se.StatusEffect.NameHash()) != null) return;
            db.m_StatusEffects.Add(se.StatusEffect);
        }
    }
}
