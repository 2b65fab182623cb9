// Stand-in for the game's Humanoid (a character with an inventory, equipment slots, equipment status effects and
// melee attacks) and Attack (one weapon swing: its stamina cost, then a hit on the enemies in reach in front).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];

    [NonSerialized] public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    [NonSerialized] public ItemDrop.ItemData m_rightItem;
    [NonSerialized] public ItemDrop.ItemData m_leftItem;
    [NonSerialized] public ItemDrop.ItemData m_chestItem;
    [NonSerialized] public ItemDrop.ItemData m_legItem;
    [NonSerialized] public ItemDrop.ItemData m_helmetItem;
    [NonSerialized] public ItemDrop.ItemData m_shoulderItem;
    [NonSerialized] public ItemDrop.ItemData m_utilityItem;
    [NonSerialized] public ItemDrop.ItemData m_ammoItem;
    [NonSerialized] public Attack m_currentAttack;
    [NonSerialized] public bool m_currentAttackIsSecondary;
    [NonSerialized] public VisEquipment m_visEquipment;
    [NonSerialized] public bool m_blocking;
    [NonSerialized] public List<StatusEffect> m_equipmentStatusEffects = new List<StatusEffect>();

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_equipmentStatusEffects = new List<StatusEffect>();
        m_visEquipment = GetComponent<VisEquipment>();
        if (!IsPlayer() && m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) GiveDefaultItems();
    }

    public ItemDrop.ItemData LeftItem => m_leftItem;
    public ItemDrop.ItemData RightItem => m_rightItem;

    /// <summary>A creature's gear: all its default items, and one of each random list, put in its inventory and
    /// worn.</summary>
    public void GiveDefaultItems()
    {
        foreach (GameObject item in m_defaultItems) GiveDefaultItem(item);
        foreach (GameObject[] set in new[] { m_randomWeapon, m_randomArmor, m_randomShield })
        {
            if (set != null && set.Length > 0) GiveDefaultItem(set[UnityEngine.Random.Range(0, set.Length)]);
        }
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (m_inventory.AddItem(item) && item.IsEquipable()) EquipItem(item, false);
    }

    public override void Update()
    {
        base.Update();
        if (m_currentAttack == null || m_nview == null || !m_nview.IsValid()) return;
        using (ZNet.OwnerScope(m_nview))
        {
            if (!m_nview.IsOwner()) return;
            m_currentAttack.Update(Time.deltaTime);
            if (m_currentAttack.IsDone()) m_currentAttack = null;
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // ---- equipment

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // Unlike the game, where equipping fails for an item that is not in the inventory or while
        // the character is attacking, this stub equips any equipable item at once.
        if (item == null || !item.IsEquipable()) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null && m_leftItem.IsTwoHanded()) UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, triggerEquipEffects);
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, triggerEquipEffects);
                UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                break;
        }
        item.m_equipped = true;
        UpdateEquipmentStatusEffects();
        if (m_visEquipment != null) m_visEquipment.UpdateEquipmentVisuals();
        if (triggerEquipEffects) m_inventory.Changed();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        UpdateEquipmentStatusEffects();
        if (m_visEquipment != null) m_visEquipment.UpdateEquipmentVisuals();
        if (triggerEquipEffects) m_inventory.Changed();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in GetEquipped()) UnequipItem(item, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && GetEquipped().Contains(item);
    }

    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
        return true;
    }

    /// <summary>The items in the equipment slots.</summary>
    public List<ItemDrop.ItemData> GetEquipped()
    {
        var list = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem,
            m_shoulderItem, m_utilityItem, m_ammoItem })
        {
            if (item != null && !list.Contains(item)) list.Add(item);
        }
        return list;
    }

    /// <summary>The equip effects of worn items, and each set effect once enough pieces of the set are worn, are on
    /// the character; the others are removed.</summary>
    public void UpdateEquipmentStatusEffects()
    {
        var wanted = new List<StatusEffect>();
        var sets = new Dictionary<string, int>();
        List<ItemDrop.ItemData> equipped = GetEquipped();
        foreach (ItemDrop.ItemData item in equipped)
        {
            StatusEffect se = item.m_shared.m_equipStatusEffect;
            if (se != null && !wanted.Contains(se)) wanted.Add(se);
            if (!string.IsNullOrEmpty(item.m_shared.m_setName))
            {
                sets.TryGetValue(item.m_shared.m_setName, out int count);
                sets[item.m_shared.m_setName] = count + 1;
            }
        }
        foreach (ItemDrop.ItemData item in equipped)
        {
            ItemDrop.ItemData.SharedData s = item.m_shared;
            if (s.m_setStatusEffect != null && !string.IsNullOrEmpty(s.m_setName) && sets[s.m_setName] >= s.m_setSize
                && !wanted.Contains(s.m_setStatusEffect)) wanted.Add(s.m_setStatusEffect);
        }
        foreach (StatusEffect old in m_equipmentStatusEffects)
        {
            if (!wanted.Contains(old)) m_seman.RemoveStatusEffect(old.NameHash(), true);
        }
        foreach (StatusEffect se in wanted)
        {
            if (!m_equipmentStatusEffects.Contains(se)) m_seman.AddStatusEffect(se);
        }
        m_equipmentStatusEffects = wanted;
    }

    public override HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        HitData.DamageModifiers mods = m_damageModifiers;
        foreach (ItemDrop.ItemData item in GetEquipped()) mods.Apply(item.m_shared.m_damageModifiers);
        return mods;
    }

    // ---- using items

    /// <summary>Equips or unequips an equipable item; consumes a consumable.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.IsEquipable())
        {
            ToggleEquipped(item);
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) ConsumeItem(inventory, item);
    }

    /// <summary>
    /// This stub always returns false, so UseItem never consumes anything; the game's Humanoid
    /// applies the item's consume status effect and uses up one of the item.
    /// </summary>
    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        return false;
    }

    /// <summary>Takes an item lying in the world into the inventory.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        // This stub ignores autoequip and autoPickupDelay; the game uses them to equip what was
        // picked up and to honour an item's pickup delay.
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || IsDead()) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        string name = item.m_shared.m_name;
        int stack = item.m_stack;
        if (!m_inventory.AddItem(item))
        {
            Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else Destroy(go);
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + name, stack, item.m_shared.m_icons.Length > 0 ? item.m_shared.m_icons[0] : null);
        return true;
    }

    // ---- attacks

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && (m_rightItem.IsWeapon() || m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool)) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) return false;
        Attack copy = attack.Clone();
        if (!copy.Start(this, weapon)) return false;
        m_currentAttack = copy;
        m_currentAttackIsSecondary = secondaryAttack;
        return true;
    }

    public bool InAttack()
    {
        return m_currentAttack != null;
    }

    public bool IsBlocking()
    {
        return m_blocking && !InAttack() && !IsDead();
    }
}

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina = 10f;
    public float m_attackRange = 2f;
    public float m_attackAngle = 90f;
    public float m_attackHeight = 1f;
    public float m_damageMultiplier = 1f;
    public float m_raiseSkillAmount = 1f;
    public float m_duration = 0.8f;
    public float m_attackEitr;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public GameObject m_spawnOnTrigger;
    public GameObject m_spawnOnHit;

    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    [NonSerialized] public float m_time;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    /// <summary>The stamina the swing costs: lower with skill, and changed by a player's equipment.</summary>
    public float GetAttackStamina()
    {
        float cost = m_attackStamina;
        if (m_character is Player player) cost *= 1f + player.GetEquipmentAttackStaminaModifier();
        cost *= 1f - 0.33f * Mathf.Clamp01(m_character.GetSkillLevel(m_weapon.m_shared.m_skillType) / 100f);
        return Mathf.Max(0f, cost);
    }

    /// <summary>Pays the stamina, then hits every enemy within reach in front of the attacker.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        float stamina = GetAttackStamina();
        if (stamina > 0f)
        {
            if (!character.HaveStamina(stamina))
            {
                character.Message(MessageHud.MessageType.Center, "$msg_nostamina");
                return false;
            }
            character.UseStamina(stamina);
        }
        if (m_attackEitr > 0f && character is Player player)
        {
            if (player.m_eitr < m_attackEitr) return false;
            player.m_eitr -= m_attackEitr;
        }
        if (character.m_zanim != null) character.m_zanim.SetTrigger(m_attackAnimation);
        if (m_spawnOnTrigger != null) UnityEngine.Object.Instantiate(m_spawnOnTrigger, character.transform.position, character.transform.rotation);
        // The hit is dealt at once, inside Start; in the game it comes later, when the swing's
        // animation reaches its hit.
        if (m_attackProjectile != null) FireProjectile();
        else DoMeleeAttack();
        return true;
    }

    public void Update(float dt)
    {
        m_time += dt;
    }

    public bool IsDone()
    {
        return m_time >= m_duration;
    }

    /// <summary>The weapon's hit without a target: its damage, skill, push and status, from the attacker.</summary>
    private HitData NewHit(Skills.SkillType skill)
    {
        var hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        hit.m_damage.Modify(m_damageMultiplier * m_character.GetSkillFactor(skill));
        hit.m_skill = skill;
        hit.m_skillLevel = m_character.GetSkillLevel(skill);
        hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
        hit.m_pushForce = m_weapon.m_shared.m_attackForce;
        hit.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
        hit.m_itemLevel = m_weapon.m_quality;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        StatusEffect se = m_weapon.m_shared.m_attackStatusEffect;
        if (se != null && UnityEngine.Random.value <= m_weapon.m_shared.m_attackStatusEffectChance) hit.m_statusEffectHash = se.NameHash();
        hit.SetAttacker(m_character);
        return hit;
    }

    /// <summary>Launches the attack's projectile from the attacker's eyes along its look direction.</summary>
    private void FireProjectile()
    {
        Skills.SkillType skill = m_weapon.m_shared.m_skillType;
        Vector3 dir = m_character.GetLookDir().normalized;
        Vector3 from = m_character.GetEyePoint() + dir * 0.5f;
        GameObject go = UnityEngine.Object.Instantiate(m_attackProjectile, from, Quaternion.LookRotation(dir));
        Projectile projectile = go.GetComponent<Projectile>();
        HitData hit = NewHit(skill);
        hit.m_dir = dir;
        hit.m_ranged = true;
        m_character.GetSEMan().ModifyAttack(skill, ref hit);
        if (projectile == null) return;
        // Like the melee swing, an attack's projectile passes the attacker's friends.
        projectile.m_hitFriendly = false;
        projectile.Setup(m_character, dir * m_projectileVel, -1f, hit, m_weapon, null);
        m_character.RaiseSkill(skill, m_raiseSkillAmount);
    }

    /// <summary>
    /// This stub hits only living enemy characters, chosen by flat distance and angle; the game's
    /// melee hit is a physics sweep that also strikes trees, rocks and building pieces.
    /// </summary>
    private void DoMeleeAttack()
    {
        Vector3 origin = m_character.transform.position + Vector3.up * m_attackHeight;
        Vector3 forward = m_character.GetLookDir();
        forward.y = 0f;
        forward.Normalize();
        Skills.SkillType skill = m_weapon.m_shared.m_skillType;
        int hits = 0;
        foreach (Character target in Character.GetAllCharacters().ToArray())
        {
            if (target == null || target == m_character || target.IsDead() || !BaseAI.IsEnemy(m_character, target)) continue;
            float radius = target.m_collider != null ? target.m_collider.radius : 0.5f;
            Vector3 to = target.GetCenterPoint() - origin;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.magnitude - radius > m_attackRange) continue;
            if (flat.sqrMagnitude > 0.0001f && Vector3.Angle(forward, flat) > m_attackAngle * 0.5f) continue;
            HitData hit = NewHit(skill);
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = flat.sqrMagnitude > 0.0001f ? flat.normalized : forward;
            m_character.GetSEMan().ModifyAttack(skill, ref hit);
            target.Damage(hit);
            m_weapon.m_shared.m_hitEffect.Create(hit.m_point, Quaternion.identity);
            GameObject spawn = m_spawnOnHit != null ? m_spawnOnHit : m_weapon.m_shared.m_spawnOnHit;
            if (spawn != null) UnityEngine.Object.Instantiate(spawn, hit.m_point, Quaternion.identity);
            hits++;
        }
        if (hits > 0) m_character.RaiseSkill(skill, m_raiseSkillAmount);
    }
}
