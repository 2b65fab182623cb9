// Stand-in for the game's characters: Character (health kept in its ZDO; the damage path Damage -> RPC_Damage on the
// owner -> resistances -> ApplyDamage -> CheckDeath -> OnDeath with drops and a boss's defeat key; a survivor is pushed
// and builds up stagger; Heal; UpdateMotion each fixed step; status effects ticking each frame), ZSyncAnimation
// (animator values shared through the ZDO), plain BaseAI (factions, alerted when hit) and CharacterDrop (drops spawned
// on death).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
        TrainingDummy
    }

    private static readonly List<Character> AllCharacters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public bool m_tamed;
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public float m_staggerDamageFactor = 0.5f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_turnSpeed = 300f;
    public float m_jumpForce = 8f;
    public float m_swimSpeed = 2f;
    public float m_swimDepth = 1.4f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public Transform m_eye;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] public CapsuleCollider m_collider;
    [NonSerialized] public ZSyncAnimation m_zanim;
    [NonSerialized] public BaseAI m_baseAI;
    [NonSerialized] public SEMan m_seman;
    [NonSerialized] public HitData m_lastHit;
    [NonSerialized] public bool m_isDead;
    [NonSerialized] public int m_level = 1;
    [NonSerialized] public Vector3 m_moveDir = Vector3.zero;
    [NonSerialized] public Vector3 m_lookDir = Vector3.zero;
    [NonSerialized] public bool m_run;
    [NonSerialized] public bool m_walk;
    [NonSerialized] public Vector3 m_rootMotion = Vector3.zero;
    [NonSerialized] public Vector3 m_pushForce = Vector3.zero;
    [NonSerialized] public float m_staggerTimer;
    [NonSerialized] public float m_staggerDamage;
    [NonSerialized] public bool m_flying;
    [NonSerialized] public float m_maxAirAltitude = -10000f;
    [NonSerialized] public GameObject m_visual;
    [NonSerialized] public Animator m_animator;
    public Action m_onDeath;

    public virtual void Awake()
    {
        AllCharacters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        Transform visual = transform.Find("Visual");
        m_visual = visual != null ? visual.gameObject : null;
        m_animator = GetComponentInChildren<Animator>();
        m_seman = new SEMan(this, m_nview);
        m_lookDir = transform.forward;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
        m_nview.Register<Vector3>("RPC_Stagger", RPC_Stagger);
        m_nview.Register<int, bool, int, float>("RPC_AddStatusEffect", m_seman.RPC_AddStatusEffect);
        m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level);
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, -1f) < 0f) SetupMaxHealth();
    }

    public virtual void OnDestroy()
    {
        AllCharacters.Remove(this);
    }

    /// <summary>Each fixed step, on the owner's peer: movement, then the death check.</summary>
    public virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        using (ZNet.OwnerScope(m_nview))
        {
            if (!m_nview.IsOwner()) return;
            m_staggerTimer = Mathf.Max(0f, m_staggerTimer - Time.fixedDeltaTime);
            m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetStaggerTreshold() / 5f * Time.fixedDeltaTime);
            UpdateMotion(Time.fixedDeltaTime);
            CheckDeath();
        }
    }

    /// <summary>Each frame, on the owner's peer: the status effects tick.</summary>
    public virtual void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        using (ZNet.OwnerScope(m_nview))
        {
            if (m_nview.IsOwner()) m_seman.Update(Time.deltaTime);
        }
    }

    // ---- health

    public virtual void SetupMaxHealth()
    {
        SetMaxHealth(m_health * Mathf.Max(1, GetLevel()));
    }

    public float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;
    }

    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
    }

    public float GetMaxHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
    }

    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float current = GetHealth();
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (current > health) SetHealth(health);
    }

    public float GetHealthPercentage()
    {
        float max = GetMaxHealth();
        return max > 0f ? GetHealth() / max : 0f;
    }

    public int GetLevel()
    {
        return m_level;
    }

    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetupMaxHealth();
        SetHealth(GetMaxHealth());
    }

    // ---- damage

    /// <summary>Sends the hit to the character's owner, where it is applied.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead() || GetHealth() <= 0f) return;
        Character attacker = hit.GetAttacker();
        if (attacker != null && attacker != this && attacker.IsPlayer() && IsPlayer() && !hit.m_ignorePVP
            && !(attacker.IsPVPEnabled() && IsPVPEnabled())) return;
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        m_seman.OnDamaged(hit, attacker);
        if (m_baseAI != null) m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
        if (BlockAttack(hit, attacker) && hit.GetTotalDamage() <= 0f) return;
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier mod);
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        m_lastHit = hit;
        ApplyDamage(hit, true, true, mod);
        if (IsDead()) return;
        ApplyPushback(hit.m_dir, hit.m_pushForce);
        AddStaggerDamage((hit.GetTotalPhysicalDamage() + hit.m_damage.m_lightning) * hit.m_staggerMultiplier, hit.m_dir);
        if (hit.m_statusEffectHash == 0) return;
        StatusEffect se = m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
        if (se != null && attacker != null) se.SetAttacker(attacker);
    }

    /// <summary>Lowers the health by the hit's total, shows it, then checks for death.</summary>
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        float damage = hit.GetTotalDamage();
        if (showDamageText && DamageText.instance != null) DamageText.instance.ShowText(mod, GetTopPoint(), damage, IsPlayer());
        if (damage <= 0f) return;
        SetHealth(GetHealth() - damage);
        if (triggerEffects) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        CheckDeath();
    }

    public void CheckDeath()
    {
        if (IsDead() || m_nview == null || !m_nview.IsOwner()) return;
        if (GetHealth() <= 0f) OnDeath();
    }

    /// <summary>Death of a creature: a boss sets its defeat key, its drops fall, then it is removed from the world.</summary>
    public virtual void OnDeath()
    {
        m_isDead = true;
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        foreach (GameObject go in m_deathEffects.Create(transform.position, transform.rotation))
        {
            Ragdoll ragdoll = go.GetComponent<Ragdoll>();
            if (ragdoll == null) continue;
            ragdoll.Setup(m_body != null ? m_body.linearVelocity : Vector3.zero, 0f, 0f, 0f, drop);
            drop = null;
        }
        if (drop != null) drop.OnDeath();
        m_onDeath?.Invoke();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public virtual HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        return m_damageModifiers;
    }

    public virtual float GetBodyArmor()
    {
        return 0f;
    }

    public virtual bool BlockAttack(HitData hit, Character attacker)
    {
        return false;
    }

    public virtual bool IsDodgeInvincible()
    {
        return false;
    }

    /// <summary>A push away, in metres per second, that fades over the next steps (heavier bodies move less).</summary>
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        float mass = m_body != null ? Mathf.Max(1f, m_body.mass) : 1f;
        m_pushForce += dir.normalized * (pushForce / mass);
    }

    /// <summary>The physical and lightning damage that staggers: past the threshold the character staggers; the
    /// build-up fades by a fifth of the threshold each second.</summary>
    public bool AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        if (damage <= 0f || GetStaggerTreshold() <= 0f) return false;
        m_staggerDamage += damage;
        if (m_staggerDamage < GetStaggerTreshold()) return false;
        m_staggerDamage = 0f;
        Stagger(forceDirection);
        return true;
    }

    public float GetStaggerTreshold()
    {
        return GetMaxHealth() * m_staggerDamageFactor;
    }

    /// <summary>Staggers the character (on its owner): its attack stops and it stands still for a second.</summary>
    public void Stagger(Vector3 forceDirection)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Stagger", forceDirection);
    }

    public void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        m_staggerTimer = 1f;
        if (m_zanim != null) m_zanim.SetTrigger("stagger");
        if (this is Humanoid humanoid) humanoid.m_currentAttack = null;
    }

    public bool IsStaggering()
    {
        return m_staggerTimer > 0f;
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) RPC_Heal(0L, hp, showText);
        else m_nview.InvokeRPC("RPC_Heal", hp, showText);
    }

    public void RPC_Heal(long sender, float hp, bool showText)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        float before = GetHealth();
        float after = Mathf.Min(before + hp, GetMaxHealth());
        if (after <= before) return;
        SetHealth(after);
        if (showText && DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.Heal, GetTopPoint(), after - before, IsPlayer());
    }

    // ---- movement

    /// <summary>Moves by the move direction at the walk, jog or run speed (the swim speed in deep water; flying, also
    /// up and down at the slow or, running, fast flight speed, without gravity), changed by status effects and, for a
    /// player, equipment; root motion is added on top. Landing after a fall of more than 4 m hurts.</summary>
    public void UpdateMotion(float dt)
    {
        Vector3 move = IsStaggering() ? Vector3.zero : m_flying ? m_moveDir : new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (move.sqrMagnitude > 1f) move.Normalize();
        float speed = m_flying ? (m_run ? m_flyFastSpeed : m_flySlowSpeed)
            : IsSwimming() ? m_swimSpeed : m_walk ? m_walkSpeed : m_run ? m_runSpeed : m_speed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, move);
        if (this is Player player) speed *= Mathf.Max(0f, 1f + player.GetEquipmentMovementModifier());
        Vector3 velocity = move * speed + m_pushForce;
        m_pushForce *= Mathf.Clamp01(1f - 5f * dt);
        if (m_body != null && !m_body.isKinematic)
        {
            m_body.useGravity = !m_flying;
            m_body.linearVelocity = new Vector3(velocity.x, m_flying ? velocity.y : m_body.linearVelocity.y, velocity.z);
        }
        else
        {
            transform.position += velocity * dt;
        }
        if (m_rootMotion != Vector3.zero)
        {
            transform.position += m_rootMotion;
            m_rootMotion = Vector3.zero;
        }
        UpdateFall();
        Vector3 face = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (face.sqrMagnitude < 0.0001f) face = move;
        if (face.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(face), m_turnSpeed * dt);
        }
    }

    /// <summary>In the air the highest altitude is kept; on landing, a fall of more than 4 m deals 100 damage per 16 m
    /// beyond that.</summary>
    private void UpdateFall()
    {
        float y = transform.position.y;
        if (m_flying || IsSwimming() || !IsOnGround())
        {
            m_maxAirAltitude = m_flying || IsSwimming() ? y : Mathf.Max(m_maxAirAltitude, y);
            return;
        }
        float fall = m_maxAirAltitude - y;
        m_maxAirAltitude = y;
        if (fall <= 4f) return;
        var hit = new HitData(Mathf.Clamp01((fall - 4f) / 16f) * 100f) { m_point = transform.position, m_dir = Vector3.down };
        hit.m_hitType = HitData.HitType.Fall;
        Damage(hit);
    }

    /// <summary>In water deeper than the swim depth.</summary>
    public bool IsSwimming()
    {
        return ZoneSystem.instance != null && ZoneSystem.instance.m_waterLevel - transform.position.y > m_swimDepth;
    }

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    public void SetLookDir(Vector3 dir)
    {
        m_lookDir = dir.normalized;
    }

    public Vector3 GetLookDir()
    {
        return m_lookDir.sqrMagnitude > 0.0001f ? m_lookDir : transform.forward;
    }

    public void SetRun(bool run)
    {
        m_run = run;
    }

    public bool IsOnGround()
    {
        Func<float, float, float> ground = Physics.GroundHeight;
        Vector3 p = transform.position;
        return ground != null && p.y <= ground(p.x, p.z) + 0.1f;
    }

    // ---- stamina and skills (a player has them; a creature never tires)

    public virtual bool HaveStamina(float amount = 0f)
    {
        return true;
    }

    public virtual void UseStamina(float stamina)
    {
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }

    public virtual float GetSkillLevel(Skills.SkillType skill)
    {
        return 0f;
    }

    /// <summary>The damage factor of a skill: half at level 0, full at 100; a creature without skills deals the
    /// factor its ZDO holds (a summon's, set by its summoner), else 1.</summary>
    public float GetSkillFactor(Skills.SkillType skill)
    {
        if (IsPlayer()) return 0.5f + 0.5f * Mathf.Clamp01(GetSkillLevel(skill) / 100f);
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_randomSkillFactor, 1f) : 1f;
    }

    // ---- queries

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsDead()
    {
        return m_isDead;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public virtual bool IsTamed()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public virtual bool IsPVPEnabled()
    {
        return false;
    }

    public bool IsOwner()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public BaseAI GetBaseAI()
    {
        return m_baseAI;
    }

    public Faction GetFaction()
    {
        return m_faction;
    }

    public Vector3 GetCenterPoint()
    {
        return m_collider != null ? transform.TransformPoint(m_collider.center) : transform.position + Vector3.up;
    }

    public float GetRadius()
    {
        if (m_collider == null) return 0.5f;
        Vector3 scale = transform.lossyScale;
        return m_collider.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
    }

    public float GetHeight()
    {
        return m_collider != null ? m_collider.height : 2f;
    }

    public GameObject GetVisual()
    {
        return m_visual;
    }

    public Vector3 GetTopPoint()
    {
        return m_collider != null ? GetCenterPoint() + Vector3.up * (m_collider.height * 0.5f) : transform.position + Vector3.up * 2f;
    }

    public Vector3 GetEyePoint()
    {
        return m_eye != null ? m_eye.position : GetTopPoint();
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    public virtual string GetHoverText()
    {
        return Localization.instance.Localize(m_name);
    }

    public virtual string GetHoverName()
    {
        return Localization.instance.Localize(m_name);
    }

    // ---- all characters

    public static List<Character> GetAllCharacters()
    {
        return AllCharacters;
    }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in AllCharacters)
        {
            if (c != null && Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
        }
    }
}

/// <summary>Animator values of a character, kept in its ZDO so every peer sees them, and passed to its Animator.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private ZNetView _nview;
    private Animator _animator;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _animator = GetComponentInChildren<Animator>();
    }

    private static int Key(string name)
    {
        return ("zanim_" + name).GetStableHashCode();
    }

    public void SetBool(string name, bool value)
    {
        if (_nview != null && _nview.IsValid()) _nview.GetZDO().Set(Key(name), value);
        if (_animator != null) _animator.SetBool(name, value);
    }

    public bool GetBool(string name)
    {
        return _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(Key(name));
    }

    public void SetFloat(string name, float value)
    {
        if (_nview != null && _nview.IsValid()) _nview.GetZDO().Set(Key(name), value);
        if (_animator != null) _animator.SetFloat(name, value);
    }

    public float GetFloat(string name)
    {
        return _nview != null && _nview.IsValid() ? _nview.GetZDO().GetFloat(Key(name)) : 0f;
    }

    public void SetTrigger(string name)
    {
        if (_animator != null) _animator.SetTrigger(name);
    }
}

/// <summary>Plain creature AI: who is an enemy (by faction), and whether it has been alerted.</summary>
public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    [NonSerialized] public Character m_character;
    [NonSerialized] public bool m_alerted;

    private static readonly int SightBlockers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_alerted = false;
    }

    public bool IsAlerted()
    {
        return m_alerted;
    }

    public void SetAlerted(bool alert)
    {
        m_alerted = alert;
    }

    /// <summary>The creature it is after; plain AI hunts nothing.</summary>
    public virtual Character GetTargetCreature()
    {
        return null;
    }

    /// <summary>Within view range, with nothing solid between its eyes and the target's centre.</summary>
    public bool CanSeeTarget(Character target)
    {
        if (target == null || m_character == null) return false;
        Vector3 eye = m_character.GetEyePoint();
        Vector3 center = target.GetCenterPoint();
        return Vector3.Distance(eye, center) <= m_viewRange && !Physics.Linecast(eye, center, SightBlockers);
    }

    /// <summary>A hit from an enemy alerts the creature.</summary>
    public virtual void OnDamaged(float damage, Character attacker)
    {
        if (attacker != null && IsEnemy(m_character, attacker)) SetAlerted(true);
    }

    /// <summary>Two of the same group are allies; players are allies of each other (unless both have PvP on), of tamed
    /// creatures and of what they spawned; the same faction never fights itself; players and their allies fight every
    /// other faction; the wild factions leave each other alone.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (!string.IsNullOrEmpty(a.m_group) && a.m_group == b.m_group) return false;
        if (a.IsPlayer() && b.IsPlayer()) return a.IsPVPEnabled() && b.IsPVPEnabled();
        bool aFriend = IsPlayerSide(a);
        bool bFriend = IsPlayerSide(b);
        if (aFriend && bFriend) return false;
        if (aFriend || bFriend) return true;
        return false;
    }

    private static bool IsPlayerSide(Character c)
    {
        return c.IsPlayer() || c.IsTamed() || c.GetFaction() == Character.Faction.Players
            || c.GetFaction() == Character.Faction.PlayerSpawned;
    }
}

/// <summary>A hit zone of a character with its own damage modifiers.</summary>
public class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
}

/// <summary>The body a creature leaves when it dies (spawned by its death effects): it lies for m_ttl seconds, then
/// is removed and the creature's drops fall where it lay.</summary>
public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    [NonSerialized] public Vector3 m_velocity;
    [NonSerialized] public CharacterDrop m_drop;
    private float _age;

    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop)
    {
        m_velocity = velocity;
        m_drop = characterDrop;
    }

    public void Update()
    {
        _age += Time.deltaTime;
        if (_age < m_ttl) return;
        if (m_drop != null) CharacterDrop.DropItems(m_drop.GenerateDropList(), transform.position + Vector3.up * 0.75f, 0.5f);
        m_drop = null;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>What a creature drops when it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_levelMultiplierNotAmount;
        public bool m_dontScale;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Vector3 m_spawnOffset = Vector3.zero;
    public bool m_dropsEnabled = true;
    private Character _character;

    private void Awake()
    {
        _character = GetComponent<Character>();
    }

    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        Vector3 center = (_character != null ? _character.GetCenterPoint() : transform.position) + m_spawnOffset;
        DropItems(GenerateDropList(), center, 0.5f);
    }

    /// <summary>Rolls each drop's chance and amount (times the level when it scales, or its chance times the level when
    /// the level raises the chance instead; one per player when asked).</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = _character != null ? Mathf.Max(1, _character.GetLevel()) : 1;
        foreach (Drop drop in m_drops)
        {
            float chance = drop.m_levelMultiplier && drop.m_levelMultiplierNotAmount ? drop.m_chance * level : drop.m_chance;
            if (drop.m_prefab == null || UnityEngine.Random.value > chance) continue;
            int amount = drop.m_onePerPlayer ? Player.GetAllPlayers().Count
                : UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier && !drop.m_levelMultiplierNotAmount && !drop.m_onePerPlayer) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    /// <summary>Spawns the items around the point, in stacks as large as each item allows.</summary>
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            ItemDrop item = drop.Key.GetComponent<ItemDrop>();
            int maxStack = item != null ? Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize) : 1;
            int left = drop.Value;
            while (left > 0)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * dropArea;
                Vector3 pos = centerPos + new Vector3(offset.x, 0f, offset.y);
                GameObject go = Instantiate(drop.Key, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                int stack = Mathf.Min(left, maxStack);
                ItemDrop spawned = go.GetComponent<ItemDrop>();
                if (spawned != null) spawned.SetStack(stack);
                left -= spawned != null ? stack : 1;
            }
        }
    }
}
