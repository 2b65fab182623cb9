// Stand-in for the game's status effects: StatusEffect (a ScriptableObject; each character gets its own copy that is set
// up, ticks every frame and stops when done, and that can change hits and speed) and SEMan (a character's status
// effects, added by name hash through ObjectDB on the character's owner); also EffectList (effect prefabs spawned at a
// point).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// SEMan.AddStatusEffect by hash adds only where the character's ZNetView is missing, invalid or
/// owned; any other peer sends RPC_AddStatusEffect, whose handler here adds only on the owner, by
/// ObjectDB lookup and then the instance overload. That overload gives back an effect already
/// listed (time reset when asked, level set again) or clones the asset, lists the copy, then calls
/// Setup and SetLevel in that order. SEMan.Update and each Modify or OnDamaged pass walk a snapshot
/// array, so effects can be removed mid-loop. A done effect is removed, stopped, announced unless
/// quiet, and destroyed.
/// </summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public bool m_hidden;
    public float m_ttl;
    public float m_cooldown;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();

    [NonSerialized] public Character m_character;
    [NonSerialized] public float m_time;
    [NonSerialized] public GameObject[] m_startEffectInstances;

    public int NameHash()
    {
        return name.GetStableHashCode();
    }

    /// <summary>The character's own copy, under the same name.</summary>
    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }

    public virtual bool CanAdd(Character character)
    {
        return true;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
        if (!string.IsNullOrEmpty(m_startMessage)) character.Message(m_startMessageType, m_startMessage);
        if (m_startEffects.HasEffects())
        {
            m_startEffectInstances = m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
        }
    }

    public virtual void SetLevel(int itemLevel, float skillLevel)
    {
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    public virtual void Stop()
    {
        if (m_startEffectInstances != null)
        {
            foreach (GameObject go in m_startEffectInstances) if (go != null) Destroy(go);
            m_startEffectInstances = null;
        }
        if (m_character != null && m_stopEffects.HasEffects())
        {
            m_stopEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation);
        }
    }

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public float GetDuration()
    {
        return m_time;
    }

    public float GetRemaningTime()
    {
        return m_ttl - m_time;
    }

    /// <summary>Called on the attacker's effects for each hit it deals.</summary>
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    /// <summary>Called on the target's effects for each hit it takes, before resistances.</summary>
    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
    }

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public virtual void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }

    /// <summary>Called on the player's effects with its body armour.</summary>
    public virtual void ModifyArmorMods(ref float armor)
    {
    }

    /// <summary>The character whose hit brought the effect.</summary>
    public virtual void SetAttacker(Character attacker)
    {
    }

    public virtual string GetTooltipString()
    {
        return m_tooltip;
    }
}

/// <summary>An effect with plain stats: health over time, healed (or, negative, dealt) in steps over its duration.</summary>
public class SE_Stats : StatusEffect
{
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_healthOverTimeInterval = 5f;

    [NonSerialized] public float m_healthOverTimeTimer;
    [NonSerialized] public float m_healthOverTimeTicks;
    [NonSerialized] public float m_healthOverTimeTickHP;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_healthOverTime != 0f && m_healthOverTimeInterval > 0f)
        {
            float duration = m_healthOverTimeDuration > 0f ? m_healthOverTimeDuration : m_ttl;
            m_healthOverTimeTicks = duration / m_healthOverTimeInterval;
            m_healthOverTimeTickHP = m_healthOverTimeTicks > 0f ? m_healthOverTime / m_healthOverTimeTicks : 0f;
        }
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_healthOverTimeTicks <= 0f) return;
        m_healthOverTimeTimer += dt;
        if (m_healthOverTimeTimer < m_healthOverTimeInterval) return;
        m_healthOverTimeTimer = 0f;
        m_healthOverTimeTicks -= 1f;
        if (m_healthOverTimeTickHP > 0f) m_character.Heal(m_healthOverTimeTickHP, true);
        else m_character.Damage(new HitData(-m_healthOverTimeTickHP) { m_point = m_character.GetTopPoint() });
    }
}

/// <summary>A shield: absorbs hits until its absorb budget is spent.</summary>
public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_breakEffects = new EffectList();

    [NonSerialized] public float m_damage;

    public override void OnDamaged(HitData hit, Character attacker)
    {
        float total = hit.GetTotalDamage();
        m_damage += total;
        hit.ApplyModifier(0f);
        m_hitEffects.Create(hit.m_point, Quaternion.identity);
    }

    public override bool IsDone()
    {
        if (m_damage < m_absorbDamage) return base.IsDone();
        if (m_character != null) m_breakEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation);
        return true;
    }
}

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();

    public readonly Character m_character;
    public readonly ZNetView m_nview;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    /// <summary>By name hash: on the owner the ObjectDB effect is added as a copy, elsewhere the owner is asked.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f,
        short source = 0)
    {
        if (nameHash == 0) return null;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            m_nview.InvokeRPC("RPC_AddStatusEffect", nameHash, resetTime, itemLevel, skillLevel);
            return null;
        }
        return Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel);
    }

    public void RPC_AddStatusEffect(long sender, int nameHash, bool resetTime, int itemLevel, float skillLevel)
    {
        if (m_nview != null && m_nview.IsOwner()) Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel);
    }

    public StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel)
    {
        StatusEffect effect = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return effect == null ? null : AddStatusEffect(effect, resetTime, itemLevel, skillLevel);
    }

    /// <summary>Adds a copy of the effect (Setup, then SetLevel); an effect already on refreshes its level, and its
    /// time when asked.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0,
        float skillLevel = 0f, short source = 0)
    {
        if (statusEffect == null) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            existing.SetLevel(itemLevel, skillLevel);
            return existing;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        StatusEffect copy = statusEffect.Clone();
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        copy.SetLevel(itemLevel, skillLevel);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        return RemoveStatusEffect(GetStatusEffect(nameHash), quiet);
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se)) return false;
        Stop(se, quiet);
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) RemoveStatusEffect(se, quiet);
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects) if (se.NameHash() == nameHash) return se;
        return null;
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    /// <summary>Ticks every effect; one that is done is stopped and removed.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone() && m_statusEffects.Remove(se)) Stop(se, false);
        }
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.ModifyAttack(skill, ref hitData);
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker);
    }

    public void ModifyStaminaRegen(ref float staminaRegen)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.ModifyStaminaRegen(ref staminaRegen);
    }

    public void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.ModifyDodgeStaminaUsage(baseStaminaUse, ref staminaUse);
    }

    public void ModifyArmorMods(ref float armor)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.ModifyArmorMods(ref armor);
    }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.ModifySpeed(baseSpeed, ref speed, m_character, dir);
    }

    private void Stop(StatusEffect se, bool quiet)
    {
        se.Stop();
        if (!quiet && !string.IsNullOrEmpty(se.m_stopMessage)) m_character.Message(se.m_stopMessageType, se.m_stopMessage);
        UnityEngine.Object.Destroy(se);
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_randomRotation;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        foreach (EffectData e in m_effectPrefabs) if (e.m_enabled && e.m_prefab != null) return true;
        return false;
    }

    /// <summary>Spawns each enabled effect prefab at the point (attached to the parent when asked).</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f,
        int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null || (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant)) continue;
            Quaternion rot = e.m_randomRotation ? UnityEngine.Random.rotation : baseRot;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, rot);
            if (e.m_scale) go.transform.localScale = go.transform.localScale * scale;
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}
