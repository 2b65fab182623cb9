// Stand-in for the game's Projectile: set up with an owner, a velocity and a hit, it flies each fixed step on its
// owner's peer (gravity pulls it down), hits the first collider on its way (the ground included), damages the
// character it hit (or all in its area), spawns its on-hit prefabs, calls m_onHit and is removed; it is removed
// unhit when its time to live runs out. Also the game's global delegate OnProjectileHit.
using System;
using System.Collections.Generic;
using UnityEngine;

public delegate void OnProjectileHit(Collider collider, Vector3 hitPoint, bool water);

public class Projectile : MonoBehaviour
{
    public float m_aoe;
    public bool m_dodgeable = true;
    public bool m_blockable = true;
    public bool m_hitOwner;
    public bool m_hitFriendly = true;
    public float m_gravity;
    public float m_rayRadius;
    public float m_ttl = 4f;
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public EffectList m_hitEffects = new EffectList();
    public OnProjectileHit m_onHit;

    [NonSerialized] public Vector3 m_vel = Vector3.zero;
    [NonSerialized] public Character m_owner;
    [NonSerialized] public HitData m_originalHitData;
    [NonSerialized] public bool m_didHit;
    [NonSerialized] public ZNetView m_nview;

    private static readonly int RayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain",
        "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item,
        ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    public void FixedUpdate()
    {
        if (m_didHit) return;
        if (m_nview == null || !m_nview.IsValid())
        {
            Fly(Time.fixedDeltaTime);
            return;
        }
        using (ZNet.OwnerScope(m_nview))
        {
            if (m_nview.IsOwner()) Fly(Time.fixedDeltaTime);
        }
    }

    private void Fly(float dt)
    {
        Vector3 from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 step = m_vel * dt;
        float length = step.magnitude;
        if (length > 0f)
        {
            RaycastHit[] hits = m_rayRadius > 0f
                ? Physics.SphereCastAll(from, m_rayRadius, step / length, length, RayMask)
                : Physics.RaycastAll(from, step / length, length, RayMask);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null || IsOwnCollider(hit.collider)) continue;
                transform.position = hit.point;
                OnHit(hit.collider, hit.point, false, hit.normal);
                return;
            }
            transform.position = from + step;
            transform.rotation = Quaternion.LookRotation(m_vel);
        }
        m_ttl -= dt;
        if (m_ttl <= 0f) Remove();
    }

    private bool IsOwnCollider(Collider collider)
    {
        if (collider.transform.IsChildOf(transform)) return true;
        return !m_hitOwner && m_owner != null && collider.GetComponentInParent<Character>() == m_owner;
    }

    /// <summary>The hit: damage to the character struck (unless it is the owner or, when friendly hits are off, not
    /// the owner's enemy), or to every character in the area; then the spawns, m_onHit and removal.</summary>
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        if (m_originalHitData != null)
        {
            if (m_aoe > 0f)
            {
                var targets = new List<Character>();
                Character.GetCharactersInRange(hitPoint, m_aoe, targets);
                foreach (Character c in targets) DamageTarget(c, hitPoint);
            }
            else if (collider != null)
            {
                DamageTarget(collider.GetComponentInParent<Character>(), hitPoint);
            }
        }
        Quaternion rot = Quaternion.LookRotation(m_vel.sqrMagnitude > 0f ? m_vel : transform.forward);
        if (m_spawnOnHit != null) Instantiate(m_spawnOnHit, hitPoint, rot);
        if (m_randomSpawnOnHit != null && m_randomSpawnOnHit.Count > 0)
        {
            GameObject spawn = m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)];
            if (spawn != null) Instantiate(spawn, hitPoint, rot);
        }
        m_hitEffects.Create(hitPoint, rot);
        m_onHit?.Invoke(collider, hitPoint, water);
        Remove();
    }

    private void DamageTarget(Character target, Vector3 hitPoint)
    {
        if (target == null || target.IsDead()) return;
        if (target == m_owner && !m_hitOwner) return;
        if (target != m_owner && !m_hitFriendly && m_owner != null && !BaseAI.IsEnemy(m_owner, target)) return;
        HitData hit = m_originalHitData.Clone();
        hit.m_point = hitPoint;
        hit.m_dir = m_vel.normalized;
        hit.m_ranged = true;
        hit.m_dodgeable = m_dodgeable;
        hit.m_blockable = m_blockable;
        target.Damage(hit);
    }

    private void Remove()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
