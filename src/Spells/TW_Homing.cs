/*
 * Steers a fired projectile toward a target character on each physics step, and triggers its hit
 * directly once it is close enough. If the target is missing or dead, it picks a new one from
 * enemies within 8 units, and removes the projectile if none qualifies. Steering either points the
 * velocity straight at the target or turns it gradually, as ProjectileRules decides. Any exception
 * stops steering for good. Retargeting needs Caster to be set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using FennoTia.Rules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FennoTia.Spells
{
    /// <summary>Homing enhancement — curls a fired projectile toward the nearest valid enemy.</summary>
    internal sealed class TW_Homing : MonoBehaviour
    {
        public Character Target;
        public Player Caster;
        public float Range = 20f;
        public float Speed = 12f;

        private Projectile _proj;
        private bool _done;
        /// <summary>
        /// Seconds of flight, summed from fixed timesteps and passed to SteerStraight.
        /// </summary>
        private float _flown;
        private void Start() => _proj = GetComponent<Projectile>();

        private void FixedUpdate()
        {
            // Any failure aborts this projectile's steering instead of throwing every physics step.
            try
            {
                if (_done || _proj == null) return;
                _flown += Time.fixedDeltaTime;
                if (Target == null || Target.IsDead())
                {
                    Target = Retarget();
                    if (Target == null) { Fizzle(); return; }
                }
                Vector3 toT = Target.GetCenterPoint() - transform.position;
                float dist = toT.magnitude;
                Vector3 vel = _proj.m_vel;
                float spd = vel.magnitude;
                // Skips the step when the projectile has nearly stopped or sits on the target
                // centre, since the code below divides by spd and dist.
                if (spd < 0.1f || dist < 0.001f) return;
                // Direct hit probe.
                if (dist < Target.GetRadius() + 0.35f)
                {
                    // Set first so that no later step probes or steers this projectile again.
                    _done = true;
                    Collider col = Target.GetComponentInChildren<Collider>();
                    _proj.OnHit(col, transform.position, false, -vel.normalized);
                    return;
                }
                // Head straight at the target at the current speed while the rules allow it.
                if (ProjectileRules.SteerStraight(_flown, Range, Speed, true))
                {
                    // Only the direction changes: at speed 12, the new velocity still has length
                    // 12 but lies along toT.
                    _proj.m_vel = (toT / dist) * spd;
                    return;
                }
                // Otherwise turn gently from the live velocity toward the target.
                float rate = ProjectileRules.TurnRate(SpellCfg.HomingTurnBase.Value, SpellCfg.HomingTurnNear.Value, dist);
                // Turns the unit direction by at most rate × timestep radians without changing its
                // length, then scales it back to the original speed.
                _proj.m_vel = Vector3.RotateTowards(vel / spd, toT / dist, rate * Time.fixedDeltaTime, 0f) * spd;
            }
            catch (Exception) { _done = true; }  // abort this cast's steering, silently
        }

        private Character Retarget()
        {
            if (Caster == null) return null;
            var hits = SpellAim.EnemiesInSphere(Caster, transform.position, 8f, false);
            var cands = new List<ProjectileRules.Candidate>(hits.Count);
            foreach (var id in hits)
                cands.Add(new ProjectileRules.Candidate { Position = id.GetCenterPoint(), Alive = !id.IsDead(), Enemy = SpellAim.IsEnemyOf(Caster, id) });
            // Works because cands was filled in the same order as hits.
            int best = ProjectileRules.Retarget(transform.position, cands);
            return best < 0 ? null : hits[best];
        }

        private void Fizzle()
        {
            _done = true;
            var zns = ZNetScene.instance;
            // Removes the object through the network scene when it exists, otherwise through plain
            // Unity Destroy.
            if (zns != null) zns.Destroy(gameObject); else Destroy(gameObject);
        }
    }
}
