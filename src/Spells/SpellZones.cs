/*
 * Keeps the caster client's list of timed spell areas and advances them each frame from Update.
 * Add builds a zone with its expiry and first tick time. Update then expires zones, moves those
 * that follow the player, a target or (for flaming_sphere) the nearest enemy, and runs entry
 * saving throws for entangle and web. At the configured interval it calls Tick, which applies
 * damage and slows to enemies found by a column or sphere search. EndNonce, EndKind, DismissNear
 * and BurnWebs remove zones early. All state is static and shared, and Update drops every zone
 * when the local player is missing or dead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FennoTia.Core;
using FennoTia.Rules;
using UnityEngine;

namespace FennoTia.Spells
{
    // Placed areas owned by the caster's client.
    internal sealed class Zone
    {
        /// <summary>
        /// Kind string that every branch in SpellZones switches on.
        /// </summary>
        public string Kind;
        public CastCtx C;
        public Vector3 Pos;
        public Vector3 Direction;
        public float Radius;
        /// <summary>
        /// Expiry in Time.time seconds; Update removes the zone once the clock passes it.
        /// </summary>
        public float Until;
        /// <summary>
        /// Time.time of the next Tick. NextContact is the next entry check, used only by entangle
        /// and web.
        /// </summary>
        public float NextTick;
        public float NextContact;
        /// <summary>
        /// A nonce of 0 means none, and EndNonce and EndOne skip it.
        /// </summary>
        public int Nonce;
        public bool FollowCaster;
        /// <summary>
        /// Moonbeam's anchor; the zone ends once this is null or dead.
        /// </summary>
        public Character FollowTarget;
        /// <summary>
        /// Key of this zone's looping effect, passed to SpellFx.Stop when the zone ends.
        /// </summary>
        public string Key;
        /// <summary>
        /// Next time a looping effect is refreshed or moved.
        /// </summary>
        public float NextFxMove;
        /// <summary>
        /// CheckRoots stores 1 for a failed save and 2 for a successful one. An absent entry means
        /// the enemy has not been checked yet. Each enemy is checked once per zone.
        /// </summary>
        public readonly Dictionary<ZDOID, int> Seen = new Dictionary<ZDOID, int>(); // none/failed/saved
        /// <summary>
        /// Spike growth's last seen position for each enemy, used to detect movement between ticks.
        /// </summary>
        public readonly Dictionary<ZDOID, Vector3> Last = new Dictionary<ZDOID, Vector3>();
    }

    internal static class SpellZones
    {
        /// <summary>
        /// Shared by all zone methods. Every loop over it runs backwards, so a removal inside the
        /// loop doesn't skip entries.
        /// </summary>
        private static readonly List<Zone> Zones = new List<Zone>();
        /// <summary>
        /// Reused buffer for range queries, filled only by EnemiesInColumn.
        /// </summary>
        private static readonly List<Character> Scratch = new List<Character>(64);

        public static int Count { get { return Zones.Count; } }

        public static Zone Add(string kind, CastCtx c, Vector3 pos, float radius, float duration, string key,
            bool follow = false, string fxPrefab = null)
        {
            // Duration is floored at 1 s. Spiritual weapon first strikes after one full interval.
            // Other kinds start 0.05 s from now plus any impact delay from FirstTickDelay.
            var z = new Zone
            {
                Kind = kind,
                C = c,
                Pos = pos,
                Radius = radius,
                Until = Time.time + Mathf.Max(1f, duration),
                NextTick = Time.time + (kind == "spiritual_weapon"
                    ? SpellCfg.SpiritualWeaponInterval.Value
                    : 0.05f + FirstTickDelay(kind, c, fxPrefab)),
                Nonce = c.Nonce,
                FollowCaster = follow,
                Key = key
            };
            // Entry checks wait for the same first moment, so entangle and web cannot root anyone
            // before their impact effect lands.
            z.NextContact = z.NextTick;
            Zones.Add(z);
            return z;
        }

        // Zones that oppose cast with special vfx hit the target at the impact
        // frame; delay the first tick until then.
        private static float FirstTickDelay(string kind, CastCtx c, string fxPrefab)
        {
            // Only these three kinds wait. A non-empty fxPrefab replaces the spell's own Vfx when
            // SpellCasts is asked for the delay.
            if (kind != "entangle" && kind != "moonbeam" && kind != "spirit_guardians") return 0f;
            return SpellCasts.ImpactDelay(c.S.Id, string.IsNullOrEmpty(fxPrefab) ? c.S.Vfx : fxPrefab);
        }

        public static void Clear()
        {
            Zones.Clear();
        }

        public static void EndNonce(int nonce)
        {
            // Nonce 0 is ignored so that zones without a nonce aren't removed together. This only
            // removes zones from the list and makes no SpellFx calls.
            if (nonce == 0) return;
            for (int i = Zones.Count - 1; i >= 0; i--)
                if (Zones[i].Nonce == nonce) Zones.RemoveAt(i);
        }

        public static void EndKind(string kind)
        {
            // Removes every zone of the kind, stopping each keyed effect first.
            for (int i = Zones.Count - 1; i >= 0; i--)
                if (Zones[i].Kind == kind)
                {
                    if (!string.IsNullOrEmpty(Zones[i].Key)) SpellFx.Stop(Zones[i].Key);
                    Zones.RemoveAt(i);
                }
        }

        // Ends the zones that touch the given area, except spiritual weapons.
        public static int DismissNear(Vector3 pos, float radius)
        {
            // Returns how many zones were ended.
            int n = 0;
            for (int i = Zones.Count - 1; i >= 0; i--)
            {
                var z = Zones[i];
                if (z.Kind == "spiritual_weapon") continue;
                // A zone touches the area when the distance between centres is at most the sum of
                // both radii. A radius 4 zone 5 m away is ended by a dismiss of radius 2, since 5
                // <= 6.
                if (Vector3.Distance(z.Pos, pos) <= radius + z.Radius) { EndOne(z); n++; }
            }
            return n;
        }

        // Fire damage burns away webs.
        public static void BurnWebs(Vector3 point, float radius)
        {
            for (int i = Zones.Count - 1; i >= 0; i--)
            {
                var z = Zones[i];
                if (z.Kind != "web") continue;
                // Uses the same sum-of-radii overlap test as DismissNear.
                if (Vector3.Distance(z.Pos, point) > z.Radius + radius) continue;
                SpellFx.OneShot("vfx_FireballHit", z.Pos, Vector3.zero, 1.5f);
                EndOne(z);
                // Ends concentration only while it is on web; other concentration spells keep
                // running.
                if (Concentration.SpellId == "web") Concentration.End("The web burns away.");
            }
        }

        private static void EndOne(Zone z)
        {
            if (!string.IsNullOrEmpty(z.Key)) SpellFx.Stop(z.Key);
            // Also ends the effects tied to the nonce, passing the caster's id, or ZDOID.None when
            // z.C has no player.
            if (z.Nonce != 0) SpellFx.EndNonce(z.Nonce, z.C.P != null ? z.C.P.GetZDOID() : ZDOID.None);
            Zones.Remove(z);
        }

        public static void Update(float dt)
        {
            if (Zones.Count == 0) return;
            var p = Player.m_localPlayer;
            // With no local player, or a dead one, every zone is dropped at once without any
            // SpellFx calls.
            if (p == null || p.IsDead()) { Zones.Clear(); return; }
            float t = Time.time;
            for (int zi = Zones.Count - 1; zi >= 0; zi--)
            {
                // Work done for one zone can remove more than that zone, which can leave this
                // index past the end of the list; such an index is skipped.
                if (zi >= Zones.Count) continue;
                var z = Zones[zi];
                try
                {
                    MountainSpells.Replay(z);
                    // This expiry path stops only the keyed effect; unlike EndOne, it makes no
                    // SpellFx.EndNonce call.
                    if (t > z.Until) { if (!string.IsNullOrEmpty(z.Key)) SpellFx.Stop(z.Key); Zones.RemoveAt(zi); continue; }
                    // Entangle's roots effect is reissued every 2 s with the time that remains.
                    if (z.Kind == "entangle" && t >= z.NextFxMove)
                    {
                        z.NextFxMove = t + 2f;
                        SpellFx.Roots(z.Key, z.Pos, z.Radius, Mathf.Max(0f, z.Until - t), p.GetZDOID());
                    }
                    if (z.Kind == "moonbeam")
                    {
                        // Moonbeam stays centred on its target and ends through EndOne once the
                        // target is gone or dead.
                        if (z.FollowTarget == null || z.FollowTarget.IsDead()) { EndOne(z); continue; }
                        z.Pos = z.FollowTarget.transform.position;
                        if (t >= z.NextFxMove)
                        {
                            // Moonbeam's loop is re-placed every 0.2 s, with the remaining time
                            // floored at 0.1 s.
                            z.NextFxMove = t + 0.2f;
                            SpellFx.Loop("fx_DvergerMage_Support_start", z.Key, z.Pos + Vector3.up * 0.2f, 2.4f,
                                Mathf.Max(0.1f, z.Until - t), p.GetZDOID());
                        }
                    }
                    // Following zones are re-centred on the player before contact checks and
                    // ticks.
                    if (z.FollowCaster) z.Pos = p.transform.position;
                    if (z.Kind == "flaming_sphere") MoveSphere(z, p, dt);
                    if (z.Kind == "entangle" || z.Kind == "web")
                    {
                        // Entry checks run at most every 0.1 s, separately from the damage tick.
                        if (t >= z.NextContact) { z.NextContact = t + 0.1f; CheckRoots(z, p); }
                    }
                    if (t >= z.NextTick)
                    {
                        // Spiritual weapon uses its own interval; every other kind uses the shared
                        // ZoneTick.
                        z.NextTick = t + (z.Kind == "spiritual_weapon" ? SpellCfg.SpiritualWeaponInterval.Value : SpellCfg.ZoneTick.Value);
                        Tick(z, p);
                    }
                }
                catch (Exception ex)
                {
                    // A zone that throws is logged and ended, so the same failure cannot repeat
                    // every frame.
                    TWLog.Warn("[Spells] zone " + z.Kind + " failed: " + ex);
                    EndOne(z);
                }
            }
        }

        // Enemies within the horizontal radius and half the height either way.
        private static List<Character> EnemiesInColumn(Player p, Vector3 pos, float radius, float halfHeight)
        {
            var result = new List<Character>();
            Scratch.Clear();
            // The query radius radius + halfHeight + 3 encloses the whole column: radius 4 and
            // halfHeight 4 give 11 m. The result is then filtered by horizontal distance, widened
            // by each character's own radius, and by vertical offset.
            Character.GetCharactersInRange(pos, radius + halfHeight + 3f, Scratch);
            foreach (var c in Scratch)
            {
                if (!SpellAim.IsEnemyOf(p, c)) continue;
                Vector3 d = c.transform.position - pos;
                float dy = Mathf.Abs(d.y);
                d.y = 0f;
                if (d.magnitude > radius + c.GetRadius()) continue;
                if (dy > halfHeight) continue;
                result.Add(c);
            }
            return result;
        }

        private static void Tick(Zone z, Player p)
        {
            var c = z.C;
            // The slow lasts 0.6 s longer than the tick gap, so it doesn't lapse between ticks
            // while an enemy stays inside.
            float stun = SpellCfg.ZoneTick.Value + 0.6f;
            switch (z.Kind)
            {
                case "wall_of_fire":
                case "wall_of_stone":
                case "ice_storm":
                    // These kinds are handled entirely by MountainSpells.Tick.
                    MountainSpells.Tick(z);
                    break;
                case "entangle":
                case "web":
                    foreach (var e in EnemiesInColumn(p, z.Pos, z.Radius, 4f))
                    {
                        var id = e.GetZDOID();
                        z.Seen.TryGetValue(id, out int seen);
                        // With the thorns addition, every enemy in an entangle column takes
                        // piercing damage each tick, scaled by tier and tuning, and is slowed by
                        // the spike growth amount.
                        if (z.Kind == "entangle" && SpellAdditions.Has(c, "thorns"))
                        {
                            var hit = SpellMath.MakeHit(c, DndDamage.Piercing,
                                SpellMath.Scale(c, SpellTuning.Get("ThornPower") * c.Tier * SpellTuning.Get("EntangleDamageMultiplier"), true), e.GetCenterPoint(), Vector3.up, 0f);
                            e.Damage(hit);
                            SpellStatus.Apply(e, SpellStatus.H_Slowed, stun, 0, Mathf.RoundToInt(SpellCfg.SpikeGrowthSlow.Value * 100f));
                        }
                        // Web slows only enemies that saved on entry (2). Those that failed were
                        // rooted by CheckRoots instead.
                        if (seen == 2 && z.Kind == "web")
                            SpellStatus.Apply(e, SpellStatus.H_Slowed, stun, 0, Mathf.RoundToInt(SpellCfg.WebSlow.Value * 100f));
                    }
                    break;
                case "moonbeam":
                    SpellFx.OneShot(c.S.Vfx, z.Pos + Vector3.up * 0.3f, Vector3.zero, 1.6f);
                    // Moonbeam searches a taller column, 8 m each way, than the other zones' 4 m.
                    foreach (var e in EnemiesInColumn(p, z.Pos, z.Radius, 8f))
                        SpellCasts.Hurt(c, e, SpellMath.Damage(c, 0f), Vector3.up, 0f, true);
                    break;
                case "flaming_sphere":
                    // The search sphere is lifted 0.5 m and widened by 0.5 m.
                    foreach (var e in SpellAim.EnemiesInSphere(p, z.Pos + Vector3.up * 0.5f, z.Radius + 0.5f, false))
                    {
                        SpellFx.OneShot("vfx_FireballHit", e.GetCenterPoint(), Vector3.zero, 0.8f);
                        SpellCasts.Hurt(c, e, SpellMath.Damage(c, 0f), e.transform.position - z.Pos, 0f, true);
                    }
                    break;
                case "spike_growth":
                    foreach (var e in EnemiesInColumn(p, z.Pos, z.Radius, 4f))
                    {
                        var id = e.GetZDOID();
                        var pos = e.transform.position;
                        // Moving means travelling more than 0.5 m since the last tick. An enemy
                        // with no stored position counts as not moved, so its first tick inside
                        // only slows it.
                        bool moved = z.Last.TryGetValue(id, out var last) && (pos - last).magnitude > 0.5f;
                        z.Last[id] = pos;
                        SpellStatus.Apply(e, SpellStatus.H_Slowed, stun, 0, Mathf.RoundToInt(SpellCfg.SpikeGrowthSlow.Value * 100f));
                        if (moved)
                        {
                            SpellFx.OneShot("fx_gdking_rootspawn", pos, Vector3.zero, 0.5f);
                            SpellCasts.Hurt(c, e, SpellMath.Damage(c, 0f) * SpellTuning.Get("EntangleDamageMultiplier"), Vector3.up, 0f, false);
                        }
                    }
                    break;
                case "spirit_guardians":
                    foreach (var e in EnemiesInColumn(p, z.Pos, z.Radius, 4f))
                    {
                        SpellStatus.Apply(e, SpellStatus.H_Slowed, stun, 0, Mathf.RoundToInt(SpellCfg.SpiritGuardiansSlow.Value * 100f));
                        SpellFx.OneShot("vfx_HitSparks", e.GetCenterPoint(), Vector3.zero, 1f);
                        SpellCasts.Hurt(c, e, SpellMath.Damage(c, 0f), e.transform.position - z.Pos, 0f, true);
                    }
                    break;
                case "spiritual_weapon":
                    // Starting bd at the radius picks the enemy nearest the player that is
                    // strictly closer than the radius. With none found, the tick does nothing.
                    Character best = null; float bd = z.Radius;
                    foreach (var e in SpellAim.EnemiesInSphere(p, p.transform.position, z.Radius, true))
                    {
                        float d = Vector3.Distance(p.transform.position, e.transform.position);
                        if (d < bd) { bd = d; best = e; }
                    }
                    if (best != null)
                    {
                        SpellFx.OneShot(c.S.Vfx, best.GetCenterPoint(), Vector3.zero, 0.8f);
                        SpellCasts.Hurt(c, best, SpellMath.Damage(c, 0f), best.transform.position - p.transform.position, 0f, false);
                        // SpiritualStagger receives whether the stagger addition is unlocked,
                        // along with the stagger action for the struck enemy.
                        SpellAdditions.SpiritualStagger(SpellAdditions.Has(c, "stagger"), () => best.Stagger(best.transform.position - p.transform.position));
                    }
                    break;
            }
        }

        // Saving throw on entering the area.
        private static void CheckRoots(Zone z, Player p)
        {
            foreach (var c in EnemiesInColumn(p, z.Pos, z.Radius, 4f))
            {
                var nv = c.m_nview;
                // Enemies without a valid network view are skipped without being marked, so they
                // are checked again on a later pass.
                if (nv == null || !nv.IsValid()) continue;
                var id = c.GetZDOID();
                // One save per enemy per zone; a Seen entry exempts the enemy for the rest of the
                // zone's life.
                if (z.Seen.ContainsKey(id)) continue;
                bool saved = SpellMath.TargetSaves(z.C.Dc, c, out int bonus, out float roll);
                // Tick reads these values: 2 means saved, 1 means failed.
                z.Seen[id] = saved ? 2 : 1;
                if (saved) SpellStatus.ControlFeedback(c, "$tw_save_success");
                // A failed save applies a root for RootSeconds passed through z.C.Dur. Either
                // "saved" or the string from ApplyRoot ends the log line.
                string result = saved
                    ? "saved"
                    : SpellStatus.ApplyRoot(c, z.C.Dur(SpellCfg.RootSeconds.Value), z.C.Dc, z.Nonce);
                TWLog.Info(string.Format("[{0}] cast {1}, {2} {3}: DC {4}, bonus {5}, save chance {6:P0}, roll {7:0.000}: {8}.",
                    z.Kind == "entangle" ? "Entangle" : "Web", z.Nonce, Utils.GetPrefabName(c.gameObject), id,
                    z.C.Dc, bonus, DndMath.SaveChance(z.C.Dc, bonus), roll, result));
            }
        }

        // Flaming Sphere writhes toward the nearest enemy and stops beside it.
        private static void MoveSphere(Zone z, Player p, float dt)
        {
            Character best = null;
            // Seeks the nearest enemy within 25 m of the sphere; with none, it heads for a point 2
            // m ahead of the player.
            float bd = 25f;
            foreach (var e in SpellAim.EnemiesInSphere(p, z.Pos, 25f, false))
            {
                float d = Vector3.Distance(z.Pos, e.transform.position);
                if (d < bd) { bd = d; best = e; }
            }
            Vector3 target = best != null ? best.transform.position : p.transform.position + p.transform.forward * 2f;
            float s = SpellCfg.FlamingSphereSpeed.Value;
            var to = target - z.Pos; to.y = 0f;
            // Moves only horizontally and stops 1.2 m short of the target. Each step is speed
            // times dt but never passes the target: at speed 5 and dt 0.02 the step is 0.1 m.
            if (to.magnitude > 1.2f)
                z.Pos += to.normalized * Mathf.Min(s * dt, to.magnitude);
            // Height snaps to the ground level when SpellAim.GroundNear finds one, so the sphere
            // follows terrain.
            if (SpellAim.GroundNear(z.Pos + Vector3.up * 0.5f, out float gy, 2f, 6f)) z.Pos.y = gy;
            if (Time.time >= z.NextFxMove)
            {
                // The fireball effect is re-placed every 0.3 s, 0.9 m above the sphere, with the
                // remaining time floored at 1 s.
                z.NextFxMove = Time.time + 0.3f;
                SpellFx.Loop("Imp_fireball_projectile", z.Key, z.Pos + Vector3.up * 0.9f, 1.4f,
                    Mathf.Max(1f, z.Until - Time.time), p.GetZDOID());
            }
        }
    }
}
