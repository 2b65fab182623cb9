using System;
using System.Collections.Generic;
using System.Linq;
using FennoTia.Core;
using Jotunn.Managers;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Spell scrolls and healing potions: the scroll pool (every spell id with its level), new
    /// item stacks, and the loot creatures drop on death. A Cultist rarely carries a scroll or a
    /// potion; a Necromancer always carries a scroll, often two.
    /// </summary>
    internal static class LootTables
    {
        /// <summary>Chance that a dead Cultist drops a scroll, and a potion.</summary>
        internal const float CultistScrollChance = 0.05f;
        internal const float CultistPotionChance = 0.08f;
        /// <summary>A Necromancer drops one scroll always and a second at this chance.</summary>
        internal const float NecromancerSecondScrollChance = 0.35f;
        internal const float NecromancerPotionChance = 0.25f;
        /// <summary>Creature scrolls hold spells of at most this level.</summary>
        internal const int CultistMaxScrollLevel = 1;
        internal const int NecromancerMaxScrollLevel = 3;

        private static Dictionary<string, int> _pool;

        /// <summary>Every spell a scroll can hold: id to spell level (0 for a cantrip).</summary>
        internal static IReadOnlyDictionary<string, int> Pool()
        {
            if (_pool == null)
            {
                Dictionary<string, int> pool = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (SpellDef s in SpellData.All)
                    if (!string.IsNullOrEmpty(s.Id)) pool[s.Id] = s.Level;
                _pool = pool;
            }
            return _pool;
        }

        internal static bool IsKnownSpellId(string spellId)
        {
            return spellId != null && Pool().ContainsKey(spellId);
        }

        /// <summary>The spell level of a pooled id, or -1 for an unknown one.</summary>
        internal static int LevelOf(string spellId)
        {
            return spellId != null && Pool().TryGetValue(spellId, out int level) ? level : -1;
        }

        /// <summary>Any pooled spell, each equally likely.</summary>
        internal static string RandomSpellId()
        {
            return RandomSpellId(int.MaxValue);
        }

        /// <summary>
        /// A pooled spell of at most maxLevel. Lower levels are likelier: a spell of level L
        /// weighs 1 / (L + 1), so a cantrip is four times as likely as a level-3 spell. With
        /// maxLevel int.MaxValue every spell weighs the same.
        /// </summary>
        internal static string RandomSpellId(int maxLevel)
        {
            List<KeyValuePair<string, int>> candidates = Pool().Where(kv => kv.Value <= maxLevel).ToList();
            if (candidates.Count == 0) return null;
            bool weighted = maxLevel != int.MaxValue;
            float total = candidates.Sum(kv => weighted ? 1f / (kv.Value + 1) : 1f);
            float roll = UnityEngine.Random.value * total;
            foreach (KeyValuePair<string, int> kv in candidates)
            {
                roll -= weighted ? 1f / (kv.Value + 1) : 1f;
                if (roll <= 0f) return kv.Key;
            }
            return candidates[candidates.Count - 1].Key;
        }

        /// <summary>A scroll of the spell, or null when the scroll item is not registered.</summary>
        internal static ItemDrop.ItemData NewScroll(string spellId)
        {
            ItemDrop.ItemData data = NewItem(ScrollItem.PrefabName);
            if (data == null) return null;
            ScrollItem.SetSpell(data, spellId);
            return data;
        }

        /// <summary>A stack of Potions of Healing, or null when the potion item is not registered.</summary>
        internal static ItemDrop.ItemData NewPotion(int amount)
        {
            ItemDrop.ItemData data = NewItem(PotionItem.PrefabName);
            if (data == null) return null;
            data.m_stack = Mathf.Max(1, amount);
            return data;
        }

        /// <summary>
        /// DamagePipeline.OnCharacterDied: the scroll and potion loot of a dead Cultist or
        /// Necromancer, dropped where it fell.
        /// </summary>
        internal static void OnDied(Character victim, HitData hit)
        {
            if (victim == null || victim.IsPlayer()) return;
            try
            {
                List<ItemDrop.ItemData> loot = Roll(Utils.GetPrefabName(victim.gameObject));
                foreach (ItemDrop.ItemData data in loot)
                {
                    Vector2 ring = UnityEngine.Random.insideUnitCircle * 0.5f;
                    Vector3 pos = victim.GetCenterPoint() + new Vector3(ring.x, 0f, ring.y);
                    ItemDrop.DropItem(data, 0, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                }
            }
            catch (Exception ex)
            {
                Safe.Log(nameof(LootTables) + ".OnDied", ex);
            }
        }

        /// <summary>The loot rolled for one dead creature of this prefab; empty for any other prefab.</summary>
        internal static List<ItemDrop.ItemData> Roll(string prefabName)
        {
            List<ItemDrop.ItemData> loot = new List<ItemDrop.ItemData>();
            switch (prefabName)
            {
                case "TW_Cultist":
                    if (UnityEngine.Random.value < CultistScrollChance) AddScroll(loot, CultistMaxScrollLevel);
                    if (UnityEngine.Random.value < CultistPotionChance) AddPotion(loot);
                    break;
                case "TW_Necromancer":
                    AddScroll(loot, NecromancerMaxScrollLevel);
                    if (UnityEngine.Random.value < NecromancerSecondScrollChance) AddScroll(loot, NecromancerMaxScrollLevel);
                    if (UnityEngine.Random.value < NecromancerPotionChance) AddPotion(loot);
                    break;
            }
            return loot;
        }

        private static void AddScroll(List<ItemDrop.ItemData> loot, int maxLevel)
        {
            string id = RandomSpellId(maxLevel);
            ItemDrop.ItemData data = id != null ? NewScroll(id) : null;
            if (data != null) loot.Add(data);
        }

        private static void AddPotion(List<ItemDrop.ItemData> loot)
        {
            ItemDrop.ItemData data = NewPotion(1);
            if (data != null) loot.Add(data);
        }

        /// <summary>A fresh copy of the registered item's data, tied to its prefab.</summary>
        private static ItemDrop.ItemData NewItem(string prefabName)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = 1;
            return data;
        }
    }
}
