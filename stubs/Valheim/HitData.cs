// Stand-in for the game's HitData: one hit's damage by type, its source and flags, with the real damage math
// (totals, multipliers, resistances from damage modifiers, armour, blocking).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// DamageTypes holds one amount per damage type, and DamageModifiers holds one modifier per type.
/// HitData carries a DamageTypes through armour, resistance and blocking, and each step scales the
/// amounts in place. It names its attacker by ZDOID, which GetAttacker looks up again through
/// ZNetScene.
/// </summary>
[Serializable]
public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Water,
        Smoke,
        EdgeOfWorld,
        Impact,
        Self
    }

    [Flags]
    public enum DamageType
    {
        Damage = 1,
        Blunt = 2,
        Slash = 4,
        Pierce = 8,
        Chop = 16,
        Pickaxe = 32,
        Fire = 64,
        Frost = 128,
        Lightning = 256,
        Poison = 512,
        Spirit = 1024,
        Physical = Blunt | Slash | Pierce | Chop | Pickaxe,
        Elemental = Fire | Frost | Lightning
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public DamageTypes Clone()
        {
            return this;
        }

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning
                + m_poison + m_spirit;
        }

        /// <summary>The damage that fights: every type but the chop and pickaxe that only hit trees and rocks.</summary>
        public float GetTotalPhysicalAndElemental()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        /// <summary>Armour takes damage off linearly while it is under half the damage and quadratically above.</summary>
        public void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float total = m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
            if (total <= 0f) return;
            float reduced = ac < total / 2f ? total - ac : total * total / (4f * ac);
            float factor = Mathf.Clamp01(reduced / total);
            m_blunt *= factor;
            m_slash *= factor;
            m_pierce *= factor;
            m_fire *= factor;
            m_frost *= factor;
            m_lightning *= factor;
            m_poison *= factor;
            m_spirit *= factor;
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public DamageModifiers Clone()
        {
            return this;
        }

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }

        public void SetModifier(DamageType type, DamageModifier modifier)
        {
            if ((type & DamageType.Blunt) != 0) m_blunt = modifier;
            if ((type & DamageType.Slash) != 0) m_slash = modifier;
            if ((type & DamageType.Pierce) != 0) m_pierce = modifier;
            if ((type & DamageType.Chop) != 0) m_chop = modifier;
            if ((type & DamageType.Pickaxe) != 0) m_pickaxe = modifier;
            if ((type & DamageType.Fire) != 0) m_fire = modifier;
            if ((type & DamageType.Frost) != 0) m_frost = modifier;
            if ((type & DamageType.Lightning) != 0) m_lightning = modifier;
            if ((type & DamageType.Poison) != 0) m_poison = modifier;
            if ((type & DamageType.Spirit) != 0) m_spirit = modifier;
        }

        /// <summary>Adds an item's modifiers: a stronger resistance or weakness replaces a weaker one.</summary>
        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null) return;
            foreach (DamageModPair pair in modifiers)
            {
                foreach (DamageType t in new[] { DamageType.Blunt, DamageType.Slash, DamageType.Pierce, DamageType.Chop,
                    DamageType.Pickaxe, DamageType.Fire, DamageType.Frost, DamageType.Lightning, DamageType.Poison,
                    DamageType.Spirit })
                {
                    if ((pair.m_type & t) != 0 && Rank(pair.m_modifier) > Rank(GetModifier(t))) SetModifier(t, pair.m_modifier);
                }
            }
        }

        private static int Rank(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.Ignore: return 6;
                case DamageModifier.Immune: return 5;
                case DamageModifier.VeryResistant: return 4;
                case DamageModifier.Resistant: return 3;
                case DamageModifier.Weak: return 2;
                case DamageModifier.VeryWeak: return 1;
                default: return 0;
            }
        }

        public static float Multiplier(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable = true;
    public bool m_blockable = true;
    public bool m_ranged;
    public bool m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_skillRaiseAmount = 1f;
    public int m_itemLevel;
    public HitType m_hitType;

    public HitData()
    {
    }

    public HitData(float damage)
    {
        m_damage.m_damage = damage;
    }

    public HitData Clone()
    {
        return (HitData)MemberwiseClone();
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public float GetTotalPhysicalDamage()
    {
        return m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce;
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }

    public void ApplyArmor(float ac)
    {
        m_damage.ApplyArmor(ac);
    }

    /// <summary>Scales each damage type by the target's modifier for it; the modifier of the largest damage type is
    /// given back (for the damage text colour).</summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float largest = 0f;
        Scale(ref m_damage.m_blunt, modifiers.m_blunt, ref largest, ref significantModifier);
        Scale(ref m_damage.m_slash, modifiers.m_slash, ref largest, ref significantModifier);
        Scale(ref m_damage.m_pierce, modifiers.m_pierce, ref largest, ref significantModifier);
        Scale(ref m_damage.m_chop, modifiers.m_chop, ref largest, ref significantModifier);
        Scale(ref m_damage.m_pickaxe, modifiers.m_pickaxe, ref largest, ref significantModifier);
        Scale(ref m_damage.m_fire, modifiers.m_fire, ref largest, ref significantModifier);
        Scale(ref m_damage.m_frost, modifiers.m_frost, ref largest, ref significantModifier);
        Scale(ref m_damage.m_lightning, modifiers.m_lightning, ref largest, ref significantModifier);
        Scale(ref m_damage.m_poison, modifiers.m_poison, ref largest, ref significantModifier);
        Scale(ref m_damage.m_spirit, modifiers.m_spirit, ref largest, ref significantModifier);
    }

    private static void Scale(ref float value, DamageModifier mod, ref float largest, ref DamageModifier significant)
    {
        if (value <= 0f) return;
        if (value > largest)
        {
            largest = value;
            significant = mod;
        }
        value *= DamageModifiers.Multiplier(mod);
    }

    /// <summary>Takes the block power off the hit, spread over its damage types; gives back the damage blocked.</summary>
    public float BlockDamage(float blockPower)
    {
        float total = m_damage.GetTotalPhysicalAndElemental();
        if (total <= 0f || blockPower <= 0f) return 0f;
        float left = Mathf.Max(0f, total - blockPower);
        float factor = left / total;
        float chop = m_damage.m_chop, pickaxe = m_damage.m_pickaxe;
        m_damage.Modify(factor);
        m_damage.m_chop = chop;
        m_damage.m_pickaxe = pickaxe;
        return total - left;
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public bool HaveAttacker()
    {
        return !m_attacker.IsNone();
    }

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public override string ToString()
    {
        return "hit " + GetTotalDamage().ToString("0.#") + " (" + m_hitType + ", " + m_skill + ")";
    }
}
