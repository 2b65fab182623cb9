// Stand-in for the game's MonsterAI (a hunting creature: asleep until an enemy comes near or hits it; alerted when hit
// or when it sees an enemy within its alert range, it picks the nearest enemy it sees, or the one that hit it, runs to
// it (or back from it, inside its weapon's minimum range) and attacks with its weapon when in reach; without a
// target it follows its follow target) and Tameable (a tamed creature that follows or stays when commanded, can be
// unsummoned, and, summoned with a maximum number of instances, unsummons the oldest of its kind beyond it).
using System;
using System.Collections.Generic;
using UnityEngine;

public class MonsterAI : BaseAI
{
    public float m_alertRange;
    public float m_wakeupRange = 5f;
    public float m_followStopRange = 3f;
    public bool m_sleeping;

    [NonSerialized] public Character m_targetCreature;
    [NonSerialized] public GameObject m_follow;
    private ZNetView _nview;

    private static readonly int SleepingKey = "sleeping".GetStableHashCode();

    public override void Awake()
    {
        base.Awake();
        _nview = GetComponent<ZNetView>();
        if (_nview != null && _nview.IsValid()) m_sleeping = _nview.GetZDO().GetBool(SleepingKey, m_sleeping);
    }

    public override Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }

    public bool IsSleeping()
    {
        return m_sleeping;
    }

    public void Sleep()
    {
        SetSleeping(true);
    }

    public void Wakeup()
    {
        SetSleeping(false);
    }

    private void SetSleeping(bool sleeping)
    {
        m_sleeping = sleeping;
        if (_nview != null && _nview.IsValid()) _nview.GetZDO().Set(SleepingKey, sleeping);
        if (m_character != null && m_character.m_zanim != null) m_character.m_zanim.SetBool("sleeping", sleeping);
    }

    /// <summary>A hit wakes it; an enemy that hits it becomes its target when it has none.</summary>
    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (m_sleeping) Wakeup();
        if (attacker != null && IsEnemy(m_character, attacker) && m_targetCreature == null) m_targetCreature = attacker;
    }

    public void FixedUpdate()
    {
        if (m_character == null || m_character.IsDead() || _nview == null || !_nview.IsValid()) return;
        using (ZNet.OwnerScope(_nview))
        {
            if (_nview.IsOwner()) UpdateAI(Time.fixedDeltaTime);
        }
    }

    public void UpdateAI(float dt)
    {
        if (m_sleeping)
        {
            m_character.SetMoveDir(Vector3.zero);
            Character near = FindEnemy(m_wakeupRange, false);
            if (near == null) return;
            Wakeup();
        }
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature)
            || Vector3.Distance(transform.position, m_targetCreature.transform.position) > m_viewRange * 2f))
        {
            m_targetCreature = null;
        }
        if (!m_alerted && m_targetCreature == null && FindEnemy(m_alertRange, true) != null) SetAlerted(true);
        if (m_targetCreature == null && m_alerted) m_targetCreature = FindEnemy(m_viewRange, false);
        if (m_targetCreature != null)
        {
            SetAlerted(true);
            Humanoid humanoid = m_character as Humanoid;
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            float reach = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
            float tooNear = weapon != null ? weapon.m_shared.m_aiAttackRangeMin : 0f;
            Vector3 to = m_targetCreature.transform.position - transform.position;
            to.y = 0f;
            float distance = to.magnitude - m_targetCreature.GetRadius();
            m_character.SetLookDir(to);
            if (distance > reach || distance < tooNear)
            {
                MoveTo(distance > reach ? to : -to, true);
                return;
            }
            m_character.SetMoveDir(Vector3.zero);
            if (humanoid != null && !humanoid.InAttack()) humanoid.StartAttack(m_targetCreature, false);
            return;
        }
        if (m_follow != null)
        {
            Vector3 to = m_follow.transform.position - transform.position;
            to.y = 0f;
            if (to.magnitude > m_followStopRange)
            {
                m_character.SetLookDir(to);
                MoveTo(to, to.magnitude > 10f);
                return;
            }
        }
        m_character.SetMoveDir(Vector3.zero);
    }

    private void MoveTo(Vector3 to, bool run)
    {
        m_character.SetRun(run);
        m_character.SetMoveDir(to.normalized);
    }

    public void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
    }

    /// <summary>Runs straight away from the point, facing the way it runs.</summary>
    public bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        m_character.SetLookDir(away);
        MoveTo(away, true);
        return true;
    }

    /// <summary>The nearest enemy within range (that it sees, when asked).</summary>
    private Character FindEnemy(float range, bool needSight)
    {
        Character best = null;
        float bestDistance = range;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d > bestDistance || (needSight && !CanSeeTarget(c))) continue;
            best = c;
            bestDistance = d;
        }
        return best;
    }
}

public class Tameable : MonoBehaviour
{
    public bool m_commandable = true;
    public bool m_startsTamed;
    public EffectList m_unSummonEffect = new EffectList();

    [NonSerialized] public Character m_character;
    [NonSerialized] public MonsterAI m_monsterAI;
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_nview = GetComponent<ZNetView>();
        if (m_startsTamed && m_character != null && m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_character.SetTamed(true);
        }
    }

    /// <summary>Once spawned (its summoner has set its ZDO by then): beyond its maximum number of instances of the
    /// same prefab, the oldest is unsummoned.</summary>
    public void Start()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        using (ZNet.OwnerScope(m_nview))
        {
            if (m_nview.IsOwner()) CheckMaxInstances();
        }
    }

    private void CheckMaxInstances()
    {
        int max = m_nview.GetZDO().GetInt(ZDOVars.s_maxInstances);
        if (max <= 0) return;
        string prefab = Utils.GetPrefabName(gameObject);
        var same = new List<Tameable>();
        foreach (Character c in Character.GetAllCharacters())
        {
            Tameable t = c != null && !c.IsDead() ? c.GetComponent<Tameable>() : null;
            if (t != null && t.m_nview != null && t.m_nview.IsValid() && Utils.GetPrefabName(c.gameObject) == prefab) same.Add(t);
        }
        if (same.Count <= max) return;
        same.Sort((a, b) => a.m_nview.GetZDO().m_uid.ID.CompareTo(b.m_nview.GetZDO().m_uid.ID));
        for (int i = 0; i < same.Count - max; i++) same[i].UnSummon();
    }

    /// <summary>A tamed creature follows the user, or stays when it was following them.</summary>
    public void Command(Humanoid user, bool message = true)
    {
        if (!m_commandable || m_monsterAI == null || m_character == null || !m_character.IsTamed()) return;
        bool follow = m_monsterAI.GetFollowTarget() != user.gameObject;
        m_monsterAI.SetFollowTarget(follow ? user.gameObject : null);
        if (message) user.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + (follow ? " $hud_tamefollow" : " $hud_tamestay"));
    }

    public void UnSummon()
    {
        m_unSummonEffect.Create(transform.position, transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
