// Stand-in for the game's items: ItemDrop (an item lying in the world) with ItemData (one item: stack, quality) and
// SharedData (the values all items of a prefab share), the item tooltip, Inventory (a grid of items), Recipe and
// Trader (its items for sale).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_runStaminaModifier;
            public float m_jumpStaminaModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public StatusEffect m_consumeStatusEffect;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;
            public Material m_armorMaterial;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public float m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        [NonSerialized] public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        /// <summary>A copy of this item; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool:
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                case ItemType.Ammo:
                case ItemType.Torch:
                case ItemType.Utility:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon
                || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }

        public bool IsTwoHanded()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Bow;
        }

        public float GetArmor()
        {
            return GetArmor(m_quality, m_worldLevel);
        }

        /// <summary>
        /// This stub ignores worldLevel; the game adds world-level armor on top of the quality
        /// bonus.
        /// </summary>
        public float GetArmor(int quality, float worldLevel)
        {
            return m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        }

        public HitData.DamageTypes GetDamage()
        {
            return GetDamage(m_quality, m_worldLevel);
        }

        /// <summary>
        /// This stub ignores worldLevel here as well; the game adds world-level damage on top of
        /// the per-level bonus.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            if (quality > 1) damage.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damage;
        }

        public float GetBlockPower(int quality)
        {
            return m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        public float GetMaxDurability()
        {
            return m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetWeight()
        {
            return m_shared.m_weight * m_stack;
        }

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);
        }

        /// <summary>The full tooltip (the game's short form passes through to it).</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride)
        {
            return GetTooltip(item, qualityLevel, crafting, worldLevel, stackOverride, false);
        }

        /// <summary>The item's tooltip: its description, then its values line by line, localized.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel,
            int stackOverride, bool compact)
        {
            SharedData s = item.m_shared;
            var sb = new StringBuilder();
            sb.Append(s.m_description);
            sb.Append("\n");
            if (s.m_maxQuality > 1) sb.Append("\nQuality: " + qualityLevel);
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (s.m_maxStackSize > 1) sb.Append("\nStack: " + stack + "/" + s.m_maxStackSize);
            sb.Append("\nWeight: " + (s.m_weight * Mathf.Max(1, stack)).ToString("0.0"));
            if (s.m_useDurability && !crafting)
            {
                sb.Append("\nDurability: " + Mathf.CeilToInt(item.m_durability) + "/" + Mathf.CeilToInt(item.GetMaxDurability()));
            }
            if (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f)
            {
                sb.Append("\nHealth: " + s.m_food.ToString("0") + "  Stamina: " + s.m_foodStamina.ToString("0"));
                if (s.m_foodEitr > 0f) sb.Append("  Eitr: " + s.m_foodEitr.ToString("0"));
                sb.Append("\nDuration: " + (s.m_foodBurnTime / 60f).ToString("0") + " min");
            }
            if (item.IsWeapon() || s.m_itemType == ItemType.Tool)
            {
                AppendDamage(sb, item.GetDamage(qualityLevel, worldLevel));
                if (s.m_attack.m_attackStamina > 0f) sb.Append("\nStamina use: " + s.m_attack.m_attackStamina.ToString("0"));
                sb.Append("\nSkill: " + Skills.GetSkillName(s.m_skillType));
            }
            if (s.m_itemType == ItemType.Shield) sb.Append("\nBlock: " + item.GetBlockPower(qualityLevel).ToString("0"));
            if (s.m_armor > 0f || s.m_itemType == ItemType.Chest || s.m_itemType == ItemType.Legs
                || s.m_itemType == ItemType.Helmet || s.m_itemType == ItemType.Shoulder)
            {
                sb.Append("\nArmor: " + item.GetArmor(qualityLevel, worldLevel).ToString("0"));
            }
            foreach (HitData.DamageModPair pair in s.m_damageModifiers)
            {
                if (pair.m_modifier != HitData.DamageModifier.Normal) sb.Append("\n" + pair.m_modifier + " vs " + pair.m_type);
            }
            AppendPercent(sb, "Movement speed", s.m_movementModifier);
            AppendPercent(sb, "Eitr regen", s.m_eitrRegenModifier);
            AppendPercent(sb, "Attack stamina", s.m_attackStaminaModifier);
            AppendPercent(sb, "Block stamina", s.m_blockStaminaModifier);
            AppendPercent(sb, "Dodge stamina", s.m_dodgeStaminaModifier);
            AppendPercent(sb, "Run stamina", s.m_runStaminaModifier);
            AppendPercent(sb, "Jump stamina", s.m_jumpStaminaModifier);
            if (s.m_equipStatusEffect != null) sb.Append("\nEffect: " + s.m_equipStatusEffect.m_name);
            if (!string.IsNullOrEmpty(s.m_setName)) sb.Append("\nSet: " + s.m_setName + " (" + s.m_setSize + " pieces)");
            return Localization.instance.Localize(sb.ToString());
        }

        private static void AppendDamage(StringBuilder sb, HitData.DamageTypes d)
        {
            void Line(string name, float value)
            {
                if (value > 0f) sb.Append("\n" + name + ": " + value.ToString("0.#"));
            }
            Line("Damage", d.m_damage);
            Line("Blunt", d.m_blunt);
            Line("Slash", d.m_slash);
            Line("Pierce", d.m_pierce);
            Line("Chop", d.m_chop);
            Line("Pickaxe", d.m_pickaxe);
            Line("Fire", d.m_fire);
            Line("Frost", d.m_frost);
            Line("Lightning", d.m_lightning);
            Line("Poison", d.m_poison);
            Line("Spirit", d.m_spirit);
        }

        private static void AppendPercent(StringBuilder sb, string name, float value)
        {
            if (Mathf.Abs(value) > 0.0001f) sb.Append("\n" + name + ": " + (value > 0f ? "+" : "") + (value * 100f).ToString("0") + "%");
        }
    }

    public ItemData m_itemData = new ItemData();

    /// <summary>An item in the world knows the prefab it came from.</summary>
    private void Awake()
    {
        if (ObjectDB.instance == null) return;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
    }

    /// <summary>Drops a copy of the item into the world (amount > 0 sets its stack).</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
    }

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, m_itemData.m_shared.m_maxQuality));
    }

    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] Pick up");
    }

    public string GetHoverName()
    {
        return m_itemData.m_shared.m_name;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        return !hold && character.Pickup(gameObject);
    }

    public bool UseItem(Humanoid user, ItemData item)
    {
        return false;
    }
}

/// <summary>A grid of items (the player's bag, a chest).</summary>
public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    /// <summary>Fills stacks of the same item first, then the first empty slot; false when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        // When the item does not fit, this stub has already topped up matching stacks and leaves
        // only the remainder in item.m_stack. The game checks for room first and adds nothing when
        // that check fails.
        if (item == null) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (left <= 0) break;
            if (other.m_shared.m_name != item.m_shared.m_name || other.m_quality != item.m_quality) continue;
            int room = other.m_shared.m_maxStackSize - other.m_stack;
            int moved = Mathf.Min(room, left);
            if (moved <= 0) continue;
            other.m_stack += moved;
            left -= moved;
        }
        if (left > 0)
        {
            if (!FindEmptySlot(out Vector2i slot))
            {
                item.m_stack = left;
                Changed();
                return false;
            }
            item.m_stack = left;
            item.m_gridPos = slot;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    /// <summary>One stack of the item prefab by name, made as given; the item added, or null when it is unknown or
    /// does not fit.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_durability = item.GetMaxDurability();
        item.m_equipped = false;
        return AddItem(item) ? item : null;
    }

    /// <summary>Adds an amount of the prefab's item (one stack or more).</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        bool all = true;
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
            item.m_equipped = false;
            amount -= item.m_stack;
            all &= AddItem(item);
        }
        return all;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        return RemoveItem(item, 1);
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        return weight;
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void Changed()
    {
        m_onChanged?.Invoke();
    }

    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) != null) continue;
                slot = new Vector2i(x, y);
                return true;
            }
        }
        slot = default;
        return false;
    }

    /// <summary>Items by prefab name (with their custom data), so a load rebuilds them from ObjectDB.</summary>
    public void Save(ZPackage pkg)
    {
        // The layout written here differs from the game's save format. It has no version number
        // and leaves out variant, crafter and world level, so neither can read the other's data.
        var items = m_inventory.FindAll(i => i.m_dropPrefab != null);
        pkg.Write(items.Count);
        foreach (ItemDrop.ItemData item in items)
        {
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            int quality = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            bool equipped = pkg.ReadBool();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            var customData = new Dictionary<string, string>();
            int customCount = pkg.ReadInt();
            for (int c = 0; c < customCount; c++) customData[pkg.ReadString()] = pkg.ReadString();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_durability = durability;
            item.m_equipped = equipped;
            item.m_gridPos = pos;
            item.m_customData = customData;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>The station level crafting (quality 1) or upgrading to the quality needs: one more per quality.</summary>
    public int GetRequiredStationLevel(int quality)
    {
        return Mathf.Max(1, m_minStationLevel) + (quality - 1);
    }
}

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public EffectList m_levelUpEffect = new EffectList();
        public EffectList m_buyPlayerEffects = new EffectList();
        public Sprite m_icon;
        public string m_name = "";
        public string m_tooltip = "";
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public int m_incrementAmount;
    }

    public string m_name = "Trader";
    public List<TradeItem> m_items = new List<TradeItem>();

    /// <summary>The items for sale now: those whose required world key is set (or that need none).</summary>
    public List<TradeItem> GetAvailableItems()
    {
        var available = new List<TradeItem>();
        foreach (TradeItem item in m_items)
        {
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey)
                || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)))
            {
                available.Add(item);
            }
        }
        return available;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || StoreGui.instance == null) return false;
        StoreGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Trade");
    }

    public string GetHoverName()
    {
        return m_name;
    }
}
