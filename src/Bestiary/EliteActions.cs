/*
 * Gives creatures four extra behaviours, each as its own component. TWNimbleEscape pushes the
 * attacker away from its target after some melee hits. TWCaptainRally and TWDryadCharm run on
 * countdown timers, but only on the client that owns the creature: one rallies nearby non-player
 * allies and the other charms the creature's player target. TWLeaderGroup adds companions around a
 * leader once, when the static NaturalSpawn flag was set as the leader woke. A done-flag stored in
 * the networked object stops the same leader or its companions from spawning a group a second
 * time.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using FennoTia.Abilities;
using FennoTia.Core;
using FennoTia.Spells;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Nimble Escape. After a landed melee hit the attacker may push itself
    /// back, away from its target.
    /// </summary>
    public sealed class TWNimbleEscape : MonoBehaviour, ITWHitLanded
    {
        private Character _character;
        /// <summary>
        /// Time.time after which another dash may happen. It starts at 0, so the first qualifying
        /// hit can dash.
        /// </summary>
        private float _cooldownUntil;
        private void Awake() { _character = GetComponent<Character>(); }

        /// <summary>
        /// Called after this creature lands a hit. Ranged hits and hits that deal no damage never
        /// trigger it. It only runs on a living owner and only outside the 1.5 s cooldown. If the
        /// chance roll fails, the cooldown is not started.
        /// </summary>
        void ITWHitLanded.OnHitLanded(Character target, HitData hit)
        {
            if (_character == null || target == null || hit == null || hit.m_ranged) return;
            if (_character.IsDead() || !_character.IsOwner()) return;
            if (Time.time < _cooldownUntil || hit.GetTotalDamage() <= 0f) return;
            // Random.value lies in 0..1, so a chance of 0.25 lets through about a quarter of
            // eligible hits.
            if (UnityEngine.Random.value > Cfg.GoblinDashChance.Value) return;
            _cooldownUntil = Time.time + 1.5f;
            Vector3 away = _character.transform.position - target.transform.position;
            away.y = 0f;
            // When the two are under 0.1 m apart on the horizontal plane, the creature's own
            // backward direction is used, so a near-zero vector is never normalized.
            if (away.sqrMagnitude < 0.01f) away = -_character.transform.forward;
            float mass = _character.m_body != null ? _character.m_body.mass : 10f;
            // The force grows with body mass. For example, 3 m with a mass of 20 gives 2 * 3 * 20
            // = 120. Without a body, a mass of 10 is assumed.
            _character.ApplyPushback(away.normalized, 2f * Cfg.GoblinDashMeters.Value * mass);
        }
    }

    /// <summary>
    /// Enemy Captain rally. Gives a short rally status to nearby allies of the
    /// same Character group while the captain has a target, refreshed at the
    /// rally interval for the configured number of seconds.
    /// </summary>
    public sealed class TWCaptainRally : MonoBehaviour
    {
        private Character _character;
        private ZNetView _nview;
        private BaseAI _ai;
        /// <summary>
        /// Seconds left until the next rally check.
        /// </summary>
        private float _timer;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            _ai = GetComponent<BaseAI>();
            // A random first delay of 2 to 5 s keeps several captains from rallying on the same
            // frame.
            _timer = UnityEngine.Random.Range(2f, 5f);
        }

        private void Update()
        {
            // Only the owner runs this, so each rally is applied once and not by every client.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() ||
                _character == null || _character.IsDead()) return;
            // While disabled, the countdown is frozen rather than just skipped.
            if (SpellStatus.IsDisabled(_character)) return;
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            // With no target, the captain checks again after 1.5 s instead of waiting a full
            // interval.
            if (_ai == null || _ai.GetTargetCreature() == null) { _timer = 1.5f; return; }
            // The interval is at least 1 s and is set before Rally runs, so a thrown exception
            // still waits a full interval.
            _timer = Mathf.Max(1f, Cfg.RallyInterval.Value);
            try { Rally(); } catch (Exception ex) { Safe.Log(nameof(TWCaptainRally) + ".Rally", ex); }
        }

        /// <summary>
        /// The captain matches its own group and sits at distance 0, so it rallies itself too.
        /// Distances are compared squared: a radius of 10 accepts anyone with sqrMagnitude up to
        /// 100.
        /// </summary>
        private void Rally()
        {
            float radius = Cfg.RallyRadius.Value;
            float secs = Cfg.RallySeconds.Value;
            string group = _character.m_group;
            Vector3 pos = transform.position;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer()) continue;
                if (c.m_group != group) continue;
                if ((c.transform.position - pos).sqrMagnitude > radius * radius) continue;
                // The configured seconds are passed as the last argument, and true is passed for
                // the reset-time flag.
                c.GetSEMan().AddStatusEffect(TWStatus.RallyHash, true, 0, secs);
            }
        }
    }

    /// <summary>
    /// Dryad Charm. Charms the targeted player when in range and in sight.
    /// </summary>
    public sealed class TWDryadCharm : MonoBehaviour
    {
        private Character _character;
        private ZNetView _nview;
        private BaseAI _ai;
        /// <summary>
        /// Seconds left until the next charm check.
        /// </summary>
        private float _timer;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            _ai = GetComponent<BaseAI>();
            _timer = UnityEngine.Random.Range(3f, 6f);
        }

        private void Update()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() ||
                _character == null || _character.IsDead()) return;
            if (SpellStatus.IsDisabled(_character)) return;
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            // After a due check that charms nobody, the next check comes 1 s later. Only a
            // successful charm waits the longer configured interval.
            _timer = 1f;
            try
            {
                Character target = _ai != null ? _ai.GetTargetCreature() : null;
                if (target == null || !target.IsPlayer() || target.IsDead()) return;
                float range = Cfg.CharmRange.Value;
                if ((target.transform.position - transform.position).sqrMagnitude > range * range) return;
                // _ai cannot be null here, because target is null whenever _ai is null.
                if (!_ai.CanSeeTarget(target)) return;
                target.GetSEMan().AddStatusEffect(TWStatus.CharmedHash, true, 0, Cfg.CharmSeconds.Value);
                _timer = Mathf.Max(1f, Cfg.CharmInterval.Value);
            }
            catch (Exception ex) { Safe.Log(nameof(TWDryadCharm), ex); }
        }
    }

    /// <summary>
    /// Natural-spawn leader: spawns companions around a naturally spawned
    /// leader once, on the owner.
    /// </summary>
    public sealed class TWLeaderGroup : MonoBehaviour
    {
        /// <summary>
        /// Networked key that marks a leader as done. Companions also get it, so a companion with
        /// this component stops early in Start.
        /// </summary>
        private static readonly int DoneKey = StringExtensionMethods.GetStableHashCode("TW_groupDone");
        private bool _natural;
        private ZNetView _nview;

        private void Awake()
        {
            // Copies the static flag at wake-up, so the value set when this creature was made is
            // the one that counts.
            _natural = NaturalSpawn;
            _nview = GetComponent<ZNetView>();
        }

        private System.Collections.IEnumerator Start()
        {
            // Only the owner of a naturally spawned leader goes on.
            if (!_natural || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) yield break;
            ZDO zdo = _nview.GetZDO();
            if (zdo.GetInt(DoneKey, 0) != 0) yield break;
            // The done-flag is written before the frame wait and before spawning, so a failed
            // spawn is not retried later.
            zdo.Set(DoneKey, 1);
            // Waits one frame before spawning companions.
            yield return null;
            try { SpawnCompanions(); } catch (Exception ex) { Safe.Log(nameof(TWLeaderGroup) + ".SpawnCompanions", ex); }
        }

        private void SpawnCompanions()
        {
            string prefab = Utils.GetPrefabName(gameObject);
            CreatureDef leader = Catalog.Find(prefab);
            if (leader == null) return;
            System.Collections.Generic.List<string> plan = Plan(leader);
            foreach (string p in plan) SpawnOne(p);
            if (plan.Count > 0) TWLog.Debug(string.Format("[Bestiary] {0} brought {1} companion(s): {2}",
                leader.Prefab, plan.Count, string.Join(", ", plan.ToArray())));
        }

        internal static bool NaturalSpawn;

        private static bool Allowed(string id)
        {
            CreatureDef candidate = Catalog.ById(id);
            return candidate != null && candidate.SpawnsAllowed;
        }

        /// <summary>
        /// The base chance is scaled by the candidate's spawn multiplier and clamped to 0..1. For
        /// example, 0.5 * 1.5 gives 0.75, and 0.5 * 3 is capped at 1.
        /// </summary>
        private static bool Roll(float chance, string id)
        {
            CreatureDef candidate = Catalog.ById(id);
            float eligibility = candidate != null && candidate.SpawnMultiplier != null ? candidate.SpawnMultiplier.Value : 1f;
            return UnityEngine.Random.value < Mathf.Clamp01(chance * eligibility);
        }

        /// <summary>
        /// Picks the companion prefab names for a leader id. Any id not listed gives an empty list.
        /// The integer Random.Range excludes its maximum, hence the +1. The Math.Max guards against
        /// a maximum below the minimum: min 1 and max 3 give 1 to 3, while min 3 and max 1 give
        /// exactly 3.
        /// </summary>
        internal static System.Collections.Generic.List<string> Plan(CreatureDef leader)
        {
            System.Collections.Generic.List<string> plan = new System.Collections.Generic.List<string>();
            switch (leader.Id)
            {
            case "Bandit":
            {
                int count = UnityEngine.Random.Range(Cfg.BanditGroupExtraMin.Value, Math.Max(Cfg.BanditGroupExtraMin.Value, Cfg.BanditGroupExtraMax.Value) + 1);
                bool captain = Allowed("BanditCaptain") && Roll(Cfg.BanditCaptainChance.Value, "BanditCaptain");
                // A successful captain roll forces at least one slot, and the captain always takes
                // slot 0.
                if (captain) count = Math.Max(count, 1);
                for (int i = 0; i < count; i++)
                {
                    // Every slot other than the captain's rolls for an archer on its own.
                    if (captain && i == 0) plan.Add("TW_BanditCaptain");
                    else if (Allowed("BanditArcher") && Roll(Cfg.BanditArcherChance.Value, "BanditArcher")) plan.Add("TW_BanditArcher");
                    else plan.Add("TW_Bandit");
                }
                break;
            }
            case "Cultist":
            {
                int count = UnityEngine.Random.Range(SwampCfg.CultistGroupExtraMin.Value, Math.Max(SwampCfg.CultistGroupExtraMin.Value, SwampCfg.CultistGroupExtraMax.Value) + 1);
                bool necro = Allowed("Necromancer") && Roll(SwampCfg.NecromancerGroupChance.Value, "Necromancer");
                if (necro) count = Math.Max(count, 1);
                for (int i = 0; i < count; i++) plan.Add(necro && i == 0 ? "TW_Necromancer" : "TW_Cultist");
                break;
            }
            case "Goblin":
            {
                int count = UnityEngine.Random.Range(Cfg.GoblinGroupExtraMin.Value, Math.Max(Cfg.GoblinGroupExtraMin.Value, Cfg.GoblinGroupExtraMax.Value) + 1);
                bool bugbear = Allowed("Bugbear") && Roll(Cfg.BugbearGroupChance.Value, "Bugbear");
                if (bugbear) count = Math.Max(count, 1);
                for (int i = 0; i < count; i++) plan.Add(bugbear && i == 0 ? "TW_Bugbear" : "TW_Goblin");
                break;
            }
            }
            return plan;
        }

        private void SpawnOne(string prefabName)
        {
            if (ZNetScene.instance == null) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) { TWLog.Warn("[Bestiary] companion prefab '" + prefabName + "' is not registered"); return; }
            // Places the companion on a ring 2 to 4 m from the leader, in a random direction.
            Vector2 ring = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(2f, 4f);
            Vector3 pos = transform.position + new Vector3(ring.x, 0f, ring.y);
            float ground;
            // Snaps to solid ground, lifted 0.2 m, only when that ground is within 4 m of the
            // leader's height. Otherwise the leader's height is used, which avoids cliff tops and
            // pits.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out ground, 1000) &&
                Mathf.Abs(ground - transform.position.y) < 4f) pos.y = ground + 0.2f;
            else pos.y = transform.position.y;
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ZNetView spawned = go.GetComponent<ZNetView>();
            // Marks the companion as done so it never brings a group of its own.
            if (spawned != null && spawned.IsValid()) spawned.GetZDO().Set(DoneKey, 1);
        }
    }
}
