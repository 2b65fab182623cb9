/*
 * Keeps a static list of summoned creatures, each recorded by ZDOID, cast nonce and prefab name.
 * Summon spawns creatures in an arc before the caster, tames them through Command and records
 * those with a valid ZNetView. Prune drops records whose creature is gone or dead. It runs at the
 * start of every Summon and, through Tick, at most once every ten seconds. UnsummonNonce and
 * UnsummonKind call Tameable.UnSummon on the matching records and remove them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>Summon lifecycle. Summoned creatures are real tamed creatures; we track them per cast
    /// and despawn our marked ones on demand.</summary>
    internal static class SpellSummons
    {
        /// <summary>
        /// One tracked summon: its network id, the nonce of the cast that made it, and the prefab
        /// name used by UnsummonKind.
        /// </summary>
        private sealed class Rec { public ZDOID Id; public int Nonce; public string Prefab; }
        private static readonly List<Rec> Spawned = new List<Rec>();
        /// <summary>
        /// Zeroing _nextPrune lets the next Tick prune at once.
        /// </summary>
        public static void Clear() { Spawned.Clear(); _nextPrune = 0f; }

        /// <summary>Drop summons whose instance is gone (timer, unsummon, or a foreign despawn) so the
        /// list can't grow without bound. Throttled.</summary>
        private const float PruneInterval = 10f;
        private static float _nextPrune;
        internal static void Tick()
        {
            // Returns early when nothing is tracked or the ten-second throttle has not run out.
            if (Spawned.Count == 0 || Time.time < _nextPrune) return;
            Prune();
        }
        private static void Prune()
        {
            // Sets the next allowed prune time before scanning, so both Summon and Tick push the
            // throttle forward.
            _nextPrune = Time.time + PruneInterval;
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = Spawned.Count - 1; i >= 0; i--)
                if (IsGone(Spawned[i].Id)) Spawned.RemoveAt(i);
        }
        private static bool IsGone(ZDOID id)
        {
            try
            {
                ZDOMan zman = ZDOMan.instance;
                // A ZDO that no longer exists means the creature is gone for good.
                if (zman != null && zman.GetZDO(id) == null) return true;
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                if (go == null) return false; // streamed out: keep tracking
                Character ch = go.GetComponent<Character>();
                // A loaded instance counts as gone if it has no Character, is dead, or has no
                // health left. An exception keeps the record.
                return ch == null || ch.IsDead() || ch.GetHealth() <= 0f;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Spawn <paramref name="count"/> creatures in an arc in front of the caster, tame them
        /// and track them under the cast's nonce.</summary>
        public static bool Summon(CastCtx c, string prefabName, int count, int maxInstances, string wakeAnim, string spawnFx, out string fail)
        {
            fail = null;
            Player p = c.P;

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) { fail = "The summoning fails."; TWLog.Warn("[Spells] summon prefab '" + prefabName + "' missing"); return false; }

            Prune();
            int made = 0;
            for (int i = 0; i < count; i++)
            {
                // Spread them in a small arc in front of the caster.
                float offset = (i + 0.5f) / count * Mathf.PI - Mathf.PI / 2f;
                // The offset spreads the summons across a half circle centred on the caster's
                // facing. With count 2 the offsets are -π/4 and +π/4, giving -45° and +45°. With
                // count 1 the offset is 0, straight ahead.
                Vector3 dir = Quaternion.AngleAxis(offset * Mathf.Rad2Deg, Vector3.up) * p.transform.forward;
                Vector3 pos = p.transform.position + dir * 2.2f;
                float ground;
                // Looks for ground starting one unit above the spot. If none is found, the
                // caster's height is used.
                if (SpellAim.GroundNear(pos + Vector3.up, out ground, 2f, 6f)) pos.y = ground + 0.1f;
                else pos.y = p.transform.position.y;
                // If the spot is more than 4 units above or below the caster, the summon is placed
                // at the caster's own position instead.
                if (Mathf.Abs(pos.y - p.transform.position.y) > 4f) pos = p.transform.position + Vector3.up * 0.1f;

                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f));

                ZNetView view = go.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    // The skill factor grows with the caster's skill: with Skill 50 and a config
                    // factor of 0.01, it is 1.5.
                    view.GetZDO().Set(ZDOVars.s_randomSkillFactor, 1f + c.Skill * SpellCfg.SummonSkillFactor.Value);
                    if (maxInstances > 0) view.GetZDO().Set(ZDOVars.s_maxInstances, maxInstances);
                    // Only instances with a valid ZNetView are tracked. Others still spawn and
                    // still count toward made.
                    Spawned.Add(new Rec { Id = view.GetZDO().m_uid, Nonce = c.Nonce, Prefab = prefabName });
                }
                if (prefabName == "TW_SpiritGuardian") GuardianSummons.Configure(go, c);

                Tameable tame = go.GetComponent<Tameable>();
                if (tame != null) tame.Command(p, false);

                if (!string.IsNullOrEmpty(wakeAnim))
                {
                    ZSyncAnimation za = go.GetComponent<ZSyncAnimation>();
                    if (za != null) za.SetBool(wakeAnim, true);
                }
                if (!string.IsNullOrEmpty(spawnFx)) SpellFx.OneShot(spawnFx, pos, Vector3.zero, 1f, 0f);
                made++;
            }

            // Since made rises on every pass of the loop, this branch is reached only when count
            // is zero or less.
            if (made == 0) { fail = "There is no room to summon."; return false; }
            return true;
        }

        public static void UnsummonNonce(int nonce)
        {
            // Nonce 0 is ignored, so records carrying nonce 0 are never removed by this path.
            if (nonce == 0) return;
            for (int i = Spawned.Count - 1; i >= 0; i--)
                if (Spawned[i].Nonce == nonce)
                {
                    Unsummon(Spawned[i].Id);
                    Spawned.RemoveAt(i);
                }
        }

        /// <summary>Remove any previously tracked summon of the same kind.</summary>
        public static void UnsummonKind(string prefab)
        {
            for (int i = Spawned.Count - 1; i >= 0; i--)
                if (Spawned[i].Prefab == prefab)
                {
                    Unsummon(Spawned[i].Id);
                    Spawned.RemoveAt(i);
                }
        }

        /// <summary>
        /// Failures are only logged. The callers remove the record either way, and a creature that
        /// is not loaded is simply not unsummoned.
        /// </summary>
        private static void Unsummon(ZDOID id)
        {
            try
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                Tameable tame = go != null ? go.GetComponent<Tameable>() : null;
                if (tame != null) tame.UnSummon();
            }
            catch (Exception e) { TWLog.Debug("[Spells] unsummon failed: " + e.Message); }
        }
    }
}
