/*
 * Runs each spell cast from a check to its effects. Precheck refuses some casts before they start,
 * and Run sends a cast by spell id to its own method. Each method aims through SpellAim and rolls
 * through SpellMath, then either launches a projectile (Launch plus HitCallback) or applies damage
 * and statuses directly through Hurt, TypeEffects and SpellStatus. Effects can be deferred with
 * AtImpact, using delays taken from config tables or from how long an effect prefab's particles
 * stay visible. Parsed config tables, visible times and Ray of Frost hit sequences are cached in
 * static fields, and refusal reasons pass from Fail back to Run through a thread-static latch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FennoTia.Core;
using FennoTia.Features;
using FennoTia.Rules;
using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>
    /// Spell runtime: cast checks, dispatch, projectiles, impact timing and the
    /// effects each spell applies.
    /// </summary>
    internal static class SpellCasts
    {
        // Failure text latched by Fail, handed back by Run.
        [ThreadStatic] private static string _lastFail;

        /// <summary>
        /// Swaps in a new empty table instead of removing entries, so every character's frost hit
        /// sequence is dropped at once.
        /// </summary>
        internal static void ResetRiders() => Frost = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, FrostSequence>();

        /// <summary>
        /// Ray of Frost's freeze rider: enough hits inside the window root the
        /// target. Bosses are never rooted.
        /// </summary>
        private static void TrackFrost(CastCtx c, Character target)
        {
            // Bosses return before any sequence is created, so they never get an entry in the
            // table.
            if (target.IsBoss()) return;
            // The sequence is created on the first tracked hit. ConditionalWeakTable keys weakly,
            // so an entry does not keep its character alive.
            var sequence = Frost.GetValue(target, _ => new FrostSequence());
            // Hit receives the current time, the required hit count and the window length. When it
            // reports true, the root is applied for FreezeSeconds at the cast's DC.
            if (sequence.Hit(Time.time, SpellTuning.Count("FreezeHitCount"), Tuning("FreezeWindow")))
                SpellStatus.Apply(target, SpellStatus.H_Rooted, Tuning("FreezeSeconds"), c.Dc);
        }

        /// <summary>
        /// Not readonly, because ResetRiders replaces the whole table.
        /// </summary>
        private static System.Runtime.CompilerServices.ConditionalWeakTable<Character, FrostSequence> Frost = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, FrostSequence>();

        // ---------------------------------------------------------------------
        // Precheck
        // ---------------------------------------------------------------------

        /// <summary>Checks a cast before it runs; <paramref name="why"/> holds the reason it was refused.</summary>
        internal static bool Precheck(CastCtx c, out string why)
        {
            // MountainSpells gets the first say, and its refusal and reason are returned
            // unchanged. If it passes, why is cleared so the cases below start with no stale
            // reason.
            if (!MountainSpells.Precheck(c, out why)) return false;
            why = null;
            // Only these ids have extra checks. Each one refuses with a reason and passes with
            // true, and any other id falls through to the final true.
            switch (c.S.Id)
            {
                case "revivify": return Revivify.Check(c, out why);

                // Both touch spells use the same hostile aim query that their casts use, so the
                // check and the cast agree on what counts as a target.
                case "shocking_grasp":
                case "vampiric_touch":
                    if (SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false).Target == null)
                    { why = "No creature within reach."; return false; }
                    return true;

                case "hold_person":
                    // IsHumanoid is handed the aimed target, which may be null when nothing is
                    // under the crosshair.
                    if (!SpellAdditions.IsHumanoid(SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false).Target))
                    { why = "Hold Person needs a humanoid target."; return false; }
                    return true;

                case "moonbeam":
                case "hunters_mark":
                    if (SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false).Target == null)
                    { why = "No target in sight."; return false; }
                    return true;

                // Uses the loose pick, so an enemy anywhere within range passes even when the
                // crosshair is not on it.
                case "counterspell":
                    if (PickEnemyLoose(c, c.Range) == null) { why = "No enemy within range."; return false; }
                    return true;

                case "mage_armor":
                    // Only the caster's armor is checked here; the buff itself is applied later by
                    // SelfBuff.
                    if (!MageArmor.ArmorAllows(c.P)) { why = "Mage Armor needs robes, leather or no armor."; return false; }
                    return true;
            }
            // Unlisted and unimplemented ids pass here. RunInner's default case is where
            // unimplemented ones are refused.
            return true;
        }

        // ---------------------------------------------------------------------
        // Dispatch
        // ---------------------------------------------------------------------

        private static Character PickEnemyLoose(CastCtx c, float range)
        {
            // Prefers the creature under the crosshair. Otherwise it takes the enemy closest to
            // the caster among those in a sphere of the given range, players included. An empty
            // sphere yields null.
            var aim = SpellAim.Compute(c.P, range, hostileOnly: true, allyOnly: false);
            if (aim.Target != null) return aim.Target;
            return SpellAim.EnemiesInSphere(c.P, c.P.transform.position, range, includePlayers: true)
                .OrderBy(e => Vector3.Distance(e.transform.position, c.P.transform.position)).FirstOrDefault();
        }

        /// <summary>Run a spell. Returns false with a reason if it refused.</summary>
        internal static bool Run(CastCtx c, out string fail)
        {
            // Per-spell methods report refusals through Fail, which writes _lastFail rather than
            // the out parameter. The latch is cleared first so a reason left by an earlier cast
            // cannot surface here. ThreadStatic gives each thread its own latch.
            _lastFail = null;
            bool ok = RunInner(c, out fail);
            // A reason set directly through the out parameter (Summon, Revivify, the default case)
            // takes precedence. The latch is used only when that is empty. For example, a Misty
            // Step with no room returns false with fail null, so its latched text is returned.
            if (!ok && string.IsNullOrEmpty(fail)) fail = _lastFail;
            // Cleared again so a reason is never carried into the next Run on this thread.
            _lastFail = null;
            return ok;
        }

        private static bool RunInner(CastCtx c, out string fail)
        {
            // Starts null so that every success path returns no message.
            fail = null;
            switch (c.S.Id)
            {
                // These six ids are handled entirely by MountainSpells.Cast, which reports only a
                // bool, so any reason must come from the latch.
                case "ice_storm": case "wall_of_fire": case "flame_strike":
                case "arrow_volley": case "death_ward": case "wall_of_stone":
                    return MountainSpells.Cast(c);
                case "fire_bolt": return SingleBolt(c, "Imp_fireball_projectile", scale: 1f);
                case "ray_of_frost": return RayOfFrost(c);
                case "shocking_grasp": return ShockingGrasp(c);
                case "acid_splash": return Splash(c, onResult: null);
                case "sacred_flame": return SacredFlame(c);
                case "eldritch_blast": return EldritchBlast(c);
                // The callback receives each target's save result. Mocked is applied unless the
                // target saved, so NoSave also counts. With the long addition the duration is
                // multiplied, for example 6 seconds times a multiplier of 2 gives 12.
                case "vicious_mockery": return Splash(c, (t, res) => { if (res != SaveResult.Saved) SpellStatus.Apply(t, SpellStatus.H_Mocked, c.Duration * (Unlocked(c, "long") ? Tuning("MockeryDurationMultiplier") : 1f), c.Dc); });
                case "shillelagh": return SelfBuff(c, SpellStatus.H_Shillelagh, c.Duration);
                case "light": return LightSpell(c);
                case "magic_missile": return MagicMissile(c);
                case "burning_hands": return ConeDamage(c);
                case "shield": return Shield(c);
                case "thunderwave": return Thunderwave(c);
                case "sleep": return Sleep(c);
                case "cure_wounds": return HealSingle(c);
                case "bless": return Bless(c);
                case "guiding_bolt": return SingleBolt(c, "staff_thunderblood_projectile", scale: 1f);
                case "shield_of_faith": return AllyBuff(c, SpellStatus.H_ShieldOfFaith);
                case "entangle": return RootZone(c, "entangle", "fx_gdking_rootspawn");
                case "goodberry": return Goodberry(c);
                case "hunters_mark": return HuntersMark(c);
                case "hellish_rebuke": return HellishRebuke(c);
                case "mage_armor": return SelfBuff(c, SpellStatus.H_MageArmor, c.Duration);
                case "scorching_ray": return ScorchingRay(c);
                case "misty_step": return MistyStep(c);
                case "hold_person": return HoldPerson(c);
                case "spiritual_weapon": return SpiritualWeapon(c);
                case "moonbeam": return MoonbeamZone(c);
                case "invisibility": return AllyBuff(c, SpellStatus.H_Invisible);
                case "barkskin": return AllyBuff(c, SpellStatus.H_Barkskin);
                case "fireball": return Fireball(c);
                case "lightning_bolt": return LightningBolt(c);
                // Count and maximum are both GuardianCount, so the number of guardians is fixed.
                case "spirit_guardians": return Summon(c, "TW_SpiritGuardian", SpellTuning.Count("GuardianCount"), SpellTuning.Count("GuardianCount"), null, out fail);
                case "call_lightning": return CallLightning(c);
                case "counterspell": return Counterspell(c);
                case "haste": return AllyBuff(c, SpellStatus.H_Haste);
                case "mass_healing_word": return MassHealing(c);
                case "aid": return Aid(c);
                case "lesser_restoration": return Restore(c);
                case "revivify": return Revivify.Cast(c, out fail);
                case "conjure_animals": return Summon(c, "Wolf_spiritcaller", 2, 2, null, out fail);
                // Animate Dead adds one skeleton per cast up to SkeletonMax and passes the wake
                // trigger name; Conjure Animals uses two for both.
                case "animate_dead": return Summon(c, "Skeleton_Friendly", 1, SpellCfg.SkeletonMax.Value, "wakeup", out fail);
                case "fear": return Fear(c);
                case "vampiric_touch": return VampiricTouch(c);
                // Ids without a case are refused with a reason set directly, not through the
                // latch.
                default: fail = "That spell is not implemented."; return false;
            }
        }

        // ---------------------------------------------------------------------
        // Damage helpers
        // ---------------------------------------------------------------------

        /// <summary>Apply a hit with the spell's save. Returns the save result.</summary>
        internal static SaveResult Hurt(CastCtx c, Character t, float amount, Vector3 dir, float push = 0, bool allowSave = true, float stagger = 1f)
            => Hurt(c, t, amount, dir, out _, push, allowSave, stagger);

        /// <summary>
        /// The damage dealt lands in <paramref name="dealt"/>: the hit's predicted
        /// total after a halving save and the attack modifiers.
        /// </summary>
        internal static SaveResult Hurt(CastCtx c, Character t, float amount, Vector3 dir,
            out float dealt, float push = 0, bool allowSave = true, float stagger = 1f)
        {
            // Set before any early return, so callers never read an unassigned or stale amount.
            dealt = 0f;
            // Null, dead or non-positive amounts produce no hit, no Land and no type effects, and
            // report NoSave.
            if (t == null || t.IsDead() || amount <= 0f) return SaveResult.NoSave;

            SaveResult result = SaveResult.NoSave;
            // A save is rolled only when the caller allows it and the spell defines a save type.
            // Otherwise the result stays NoSave and the full amount is used.
            if (allowSave && c.S.Save != SaveType.None)
                result = SpellMath.TargetSaves(c, t) ? SaveResult.Saved : SaveResult.Failed;
            if (result == SaveResult.Saved)
            {
                // A successful save against a spell without HalfOnSave ends the hit here. With
                // HalfOnSave, 20 becomes 10 before attack modifiers.
                if (!c.S.HalfOnSave) return result;
                amount *= 0.5f;
            }

            var hit = SpellMath.MakeHit(c, c.S.DamageType, amount, t.GetCenterPoint(), dir, push);
            // The multiplier is written only when it differs from 1, so MakeHit's own value stays
            // in place by default.
            if (!Mathf.Approximately(stagger, 1f)) hit.m_staggerMultiplier = stagger;
            // Shocking Grasp with the wet_bonus addition puts SpellAdditions.WetGraspMarker in the
            // hit's item level field as a tag.
            if (c.S.Id == "shocking_grasp" && Unlocked(c, "wet_bonus")) hit.m_itemLevel = SpellAdditions.WetGraspMarker;
            SpellMath.ApplyAttackMods(c, hit);
            // Read from the hit after modifiers but before Damage is called, so this is the hit's
            // total, not what the target ends up losing.
            dealt = hit.GetTotalDamage();

            if (SpellCfg.LogCasts.Value)
                TWLog.Info($"[Spells] {c.S.Name} hits {t.m_name} for {dealt:0.#} (skill {c.Skill:0}, level {c.R?.Level}, save {result})");

            t.Damage(hit);
            // Land is reported only when the hit carries damage.
            if (dealt > 0f) SpellEngine.Land(c);
            // TypeEffects receives the amount before attack modifiers (halved if saved), not
            // dealt, so Ignite scales from that figure.
            TypeEffects(c, t, amount);
            return result;
        }

        /// <summary>Post-hit effects by damage type.</summary>
        internal static void TypeEffects(CastCtx c, Character t, float dealt = -1f)
        {
            // Damage types without a case have no post-hit effect.
            if (t == null) return;
            switch (c.S.DamageType)
            {
                case DndDamage.Acid:
                    // Corrosion lasts the configured seconds passed through the cast's Dur.
                    SpellStatus.Apply(t, SpellStatus.H_Corroded, c.Dur(SpellCfg.AcidCorrodeSeconds.Value));
                    break;
                // A negative amount means the caller had none; the spell's damage is rolled instead.
                case DndDamage.Fire:
                    if (Unlocked(c, "ignite")) ApplyIgnite(c, t, dealt < 0f ? SpellMath.Damage(c, 0f) : dealt);
                    // Webs within 2 m of the target burn whether or not Ignite is unlocked.
                    SpellZones.BurnWebs(t.transform.position, 2f);
                    break;
                case DndDamage.Necrotic:
                    // Undead are exempt from the no-heal effect; every other necrotic target gets
                    // it.
                    if (!SpellAim.IsUndead(t)) SpellStatus.Apply(t, SpellStatus.H_NoHeal, c.Dur(SpellCfg.NecroticNoHealSeconds.Value));
                    break;
            }
        }

        /// <summary>The Ignite rider of fire spells: a burning status carrying part of the damage.</summary>
        private static void ApplyIgnite(CastCtx c, Character target, float damage)
        {
            // Dead or missing targets and non-positive damage get no burn.
            if (target == null || target.IsDead() || damage <= 0f) return;
            // The hit carries only a status hash. The burn strength goes in the short item level
            // field as damage times IgniteFraction, rounded and clamped to 0..short.MaxValue; for
            // example 25 times 0.4 gives 10. The duration is packed into the skill level, and
            // dodging is turned off.
            var hit = new HitData
            {
                m_statusEffectHash = "SE_TW_Ignited".GetStableHashCode(),
                m_itemLevel = (short)Mathf.Clamp(Mathf.RoundToInt(damage * Tuning("IgniteFraction")), 0, short.MaxValue),
                m_skillLevel = SpellMath.Pack(Tuning("IgniteSeconds"), 0),
                m_skill = SpellEngine.SkillTypeOf(c.S), m_point = target.GetCenterPoint(), m_dodgeable = false
            };
            // Setting the attacker ties the burn to the caster.
            hit.SetAttacker(c.P);
            target.Damage(hit);
        }

        /// <summary>Spells that may be recast for free.</summary>
        internal static bool IsFreeRecast(string id) => id == "vampiric_touch" || id == "call_lightning" || id == "hunters_mark";

        /// <summary>Plays the staff animation that fits the spell's archetype.</summary>
        internal static void PlayCastAnimation(Player p, SpellDef s)
        {
            // Does nothing when the config disables it, or when there is no player or animator.
            if (!SpellCfg.CastAnimation.Value || p == null || p.m_zanim == null) return;
            try
            {
                string trigger;
                // Zones and summons use the summon pose, and buffs, heals, teleports, reactions
                // and utility use the shield pose. Every other archetype picks one of two fireball
                // triggers with equal chance.
                switch (s.Archetype)
                {
                    case SpellArchetype.Zone:
                    case SpellArchetype.Summon:
                        trigger = "staff_summon";
                        break;
                    case SpellArchetype.SelfBuff:
                    case SpellArchetype.AllyBuff:
                    case SpellArchetype.Heal:
                    case SpellArchetype.AreaHeal:
                    case SpellArchetype.Teleport:
                    case SpellArchetype.Reaction:
                    case SpellArchetype.Utility:
                        trigger = "staff_shield";
                        break;
                    default:
                        trigger = UnityEngine.Random.value < 0.5f ? "staff_fireball0" : "staff_fireball1";
                        break;
                }
                // A failure to set the trigger is only logged at debug level, so the cast itself
                // goes on.
                p.m_zanim.SetTrigger(trigger);
            }
            catch (Exception ex) { TWLog.Debug($"[Spells] cast animation failed: {ex.Message}"); }
        }

        /// <summary>Extra targets granted for a spell; 0 when there is no hook or it fails.</summary>
        private static int Extra(CastCtx c)
        {
            // A missing hook or a throwing hook gives 0, and negative answers are raised to 0, so
            // a hook returning -2 adds no targets.
            try { return Math.Max(0, SpellEngine.ExtraTargets?.Invoke(c.S) ?? 0); } catch { return 0; }
        }

        private static void ExtraNotFound(CastCtx c)
        {
            // Tells the hook that extra targets were granted but none were found. Its exceptions
            // are logged and swallowed.
            try { SpellEngine.ExtraTargetsUnused?.Invoke(c.S); }
            catch (Exception ex) { TWLog.Debug($"[Spells] ExtraTargetsUnused hook failed: {ex.Message}"); }
        }

        private static float SpeedOf(string spellId)
        {
            // The speed table is parsed again only when the config text differs from the text it
            // was last parsed from.
            var raw = SpellCfg.ProjectileSpeeds.Value;
            if (_speeds == null || raw != _speedKey) { _speeds = ProjectileRules.ParseSpeeds(raw); _speedKey = raw; }
            // ProjectileSpeed is passed as the fallback for ids missing from the table.
            return ProjectileRules.SpeedFor(_speeds, spellId, SpellCfg.ProjectileSpeed.Value);
        }

        /// <summary>
        /// Raw config text that _speeds was parsed from; a differing string triggers a reparse.
        /// </summary>
        private static string _speedKey;
        private static Dictionary<string, float> _speeds;

        // ---------------------------------------------------------------------
        // Hit effect timing
        // ---------------------------------------------------------------------

        // Parsed copies of the config strings, parsed again when the text changes.
        private static string _delayKey;
        private static string _advanceKey;
        private static Dictionary<string, float> _delays;
        private static Dictionary<string, float> _advances;

        private static Dictionary<string, float> DelayTable()
        {
            // Same reparse-on-change cache as the speeds, shared by ImpactDelay and HealDelay.
            var raw = SpellCfg.ImpactDelays.Value;
            if (_delays == null || raw != _delayKey) { _delays = ImpactRules.ParseTimes(raw); _delayKey = raw; }
            return _delays;
        }

        /// <summary>Seconds from cast to hit for this spell.</summary>
        internal static float ImpactDelay(string spellId, string prefab)
            => ImpactRules.ResolveDelay(DelayTable(), spellId, SpellCfg.MaxImpactDelay.Value,
                () => VisibleTime(prefab));

        /// <summary>Seconds from cast to the heal landing, matched to the heal visuals.</summary>
        internal static float HealDelay(CastCtx c, float arrival, bool self)
        {
            // The table is read once and passed both as raw lookups and, through the lambda, as
            // the automatic delay from the spell's own Vfx.
            var table = DelayTable();
            float cap = SpellCfg.MaxImpactDelay.Value;
            // Whether the heal waits for the visuals is decided by HealFxRules from the auto flag,
            // the configured delay, the caster's visual mode, self-targeting and arrival time.
            return HealFxRules.ResolveDelay(
                ImpactRules.IsAuto(table, c.S.Id), ImpactRules.Delay(table, c.S.Id, cap),
                HealFx.CasterMode, self, arrival, () => ImpactRules.ResolveDelay(table, c.S.Id, cap, () => VisibleTime(c.S.Vfx)));
        }

        /// <summary>How far ahead of the hit the effect is started.</summary>
        private static float FxAdvance(string spellId, string prefab)
        {
            // Advances come from their own config string and cache, separate from the delays, but
            // are capped by the same MaxImpactDelay.
            var raw = SpellCfg.ImpactFxAdvance.Value;
            if (_advances == null || raw != _advanceKey) { _advances = ImpactRules.ParseTimes(raw); _advanceKey = raw; }
            return ImpactRules.ResolveAdvance(_advances, spellId, SpellCfg.MaxImpactDelay.Value, () => VisibleTime(prefab));
        }

        // Visible time per prefab, read once.
        private static readonly Dictionary<string, float> _visibleByPrefab = new Dictionary<string, float>();

        /// <summary>
        /// How long the effect's own particles stay visible, read once per
        /// prefab. 0 while no scene is loaded.
        /// </summary>
        internal static float VisibleTime(string prefab)
        {
            // No prefab name gives 0 and is not cached.
            if (string.IsNullOrEmpty(prefab)) return 0f;
            // Cached values are returned as they are, including a 0 stored after a failure.
            if (_visibleByPrefab.TryGetValue(prefab, out float cached)) return cached;

            var scene = ZNetScene.instance;
            // Without a scene it returns 0 without caching, so a later call after a scene loads
            // still reads the prefab.
            if (scene == null) return 0f;

            float visible = 0f;
            string source = null;
            try
            {
                var prefabGo = scene.GetPrefab(prefab);
                // A missing prefab keeps visible at 0 and records why, which changes the log line.
                if (prefabGo == null) source = "prefab not found";
                else visible = ImpactRules.VisibleTime(ReadParticles(prefabGo, out bool lightAtSpawn), lightAtSpawn);
            }
            catch (Exception ex)
            {
                // A failure while reading particles also yields 0, with the exception text kept
                // for the log.
                visible = 0f;
                source = $"unreadable ({ex.Message})";
            }

            // Cached even on failure, so each prefab is read and logged at most once. Nothing here
            // removes entries.
            _visibleByPrefab[prefab] = visible;
            // The delay and advance split is computed only for the log line; the caller gets the
            // visible time.
            ImpactRules.Split(visible, SpellCfg.MaxImpactDelay.Value, out float delay, out float advance);
            TWLog.Info($"[Spells] impact timing {prefab}: {(source != null ? source + ", delay 0 s, advance 0" : $"visible {visible.ToString("0.##", CultureInfo.InvariantCulture)} s -> delay {delay.ToString("0.##", CultureInfo.InvariantCulture)} s, advance {advance.ToString("0.##", CultureInfo.InvariantCulture)}")}");
            return visible;
        }

        /// <summary>Captures only what the pure rules need, so those stay testable without Unity.</summary>
        private static List<ParticleDesc> ReadParticles(GameObject prefab, out bool lightAtSpawn)
        {
            // Only plain values are collected, so ImpactRules can work on them without Unity
            // objects.
            var list = new List<ParticleDesc>();
            lightAtSpawn = false;
            // Inactive children are included. The first enabled light on an object active at spawn
            // sets the flag and stops the loop.
            foreach (var light in prefab.GetComponentsInChildren<Light>(true))
                if (light.enabled && ActiveAtSpawn(light.transform)) { lightAtSpawn = true; break; }
            // Every particle system is listed, including inactive ones. A hidden renderer or an
            // inactive object chain marks it with RendererEnabled false instead of leaving it out.
            foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main; var emission = ps.emission;
                var r = ps.GetComponent<ParticleSystemRenderer>();
                var d = new ParticleDesc
                {
                    RendererEnabled = r != null && r.enabled && ActiveAtSpawn(ps.transform),
                    StartDelay = MinOf(main.startDelay),
                    Looping = main.loop,
                    EmissionEnabled = emission.enabled,
                    RateOverTime = MaxOf(emission.rateOverTime),
                    MaxParticles = main.maxParticles
                };
                // Arrays are sized by burst count, so a system with no bursts gets empty arrays,
                // not null ones.
                int bursts = emission.burstCount;
                d.BurstTimes = new float[bursts];
                d.BurstCounts = new float[bursts];
                for (int i = 0; i < bursts; i++)
                {
                    var burst = emission.GetBurst(i);
                    d.BurstTimes[i] = burst.time;
                    d.BurstCounts[i] = MaxOf(burst.count);
                }
                list.Add(d);
            }
            return list;
        }

        // Active in the prefab as spawned: the object and every parent are active.
        private static bool ActiveAtSpawn(Transform t)
        {
            // Walks from the object up to the root, checking activeSelf at each level. Any
            // inactive object on the way makes the result false.
            while (t != null) { if (!t.gameObject.activeSelf) return false; t = t.parent; }
            return true;
        }

        /// <summary>
        /// Smallest value the curve can give. For example, TwoConstants of 0.2 and 0.5 gives 0.2;
        /// curve modes take the lowest key and apply the multiplier.
        /// </summary>
        private static float MinOf(ParticleSystem.MinMaxCurve c)
        {
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant: return c.constant;
                case ParticleSystemCurveMode.TwoConstants: return Mathf.Min(c.constantMin, c.constantMax);
                case ParticleSystemCurveMode.Curve: return CurveMin(c.curve) * c.curveMultiplier;
                // The remaining mode (two curves) takes the lower minimum of both curves, times
                // the shared multiplier.
                default: return Mathf.Min(CurveMin(c.curveMin), CurveMin(c.curveMax)) * c.curveMultiplier;
            }
        }

        /// <summary>
        /// Mirror of MinOf: TwoConstants of 0.2 and 0.5 gives 0.5, and curve modes take the highest
        /// key times the multiplier.
        /// </summary>
        private static float MaxOf(ParticleSystem.MinMaxCurve c)
        {
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant: return c.constant;
                case ParticleSystemCurveMode.TwoConstants: return Mathf.Max(c.constantMin, c.constantMax);
                case ParticleSystemCurveMode.Curve: return CurveMax(c.curve) * c.curveMultiplier;
                default: return Mathf.Max(CurveMax(c.curveMin), CurveMax(c.curveMax)) * c.curveMultiplier;
            }
        }

        private static float CurveMin(AnimationCurve k)
        {
            // Only key values are compared, not values between keys. A null curve or one with no
            // keys gives 0.
            float v = float.PositiveInfinity;
            if (k != null) foreach (var p in k.keys) v = Mathf.Min(v, p.value);
            return float.IsInfinity(v) ? 0f : v;
        }

        private static float CurveMax(AnimationCurve k)
        {
            // Same key-only rule as CurveMin; an empty or null curve gives 0.
            float v = float.NegativeInfinity;
            if (k != null) foreach (var p in k.keys) v = Mathf.Max(v, p.value);
            return float.IsInfinity(v) ? 0f : v;
        }

        // Runs the action at the spell's impact time; a zero delay runs inline.
        internal static void AtImpact(CastCtx c, string prefab, Action act)
            => AtImpact(c, ImpactDelay(c.S.Id, prefab), act);

        internal static void AtImpact(CastCtx c, float delay, Action act)
        {
            // ImpactRules decides what counts as no delay; in that case the action runs before
            // AtImpact returns.
            if (ImpactRules.RunsNow(delay))
            {
                act();
                return;
            }
            // The caster may be gone by the time the impact lands.
            SpellRunner.Schedule(delay, () =>
            {
                // Unity's overloaded equality makes a destroyed player compare equal to null, so a
                // caster gone before impact cancels the action. Exceptions are logged, not thrown
                // out of the scheduler.
                try { if (c.P == null) return; act(); }
                catch (Exception ex) { TWLog.Debug($"[Spells] impact of {c.S.Id} failed: {ex.Message}"); }
            });
        }

        // ---------------------------------------------------------------------
        // Projectiles
        // ---------------------------------------------------------------------

        /// <summary>
        /// Launch a projectile from the game's prefab. Returns false when the
        /// prefab is missing or carries no Projectile.
        /// </summary>
        private static bool Launch(CastCtx c, string prefabName, Vector3 from, Vector3 dir, float damage, float push, OnProjectileHit onHit, Character homing = null, float spreadDeg = 0f)
        {
            // A missing scene or prefab gives a warning and false, and nothing is spawned.
            var scene = ZNetScene.instance;
            var prefab = scene?.GetPrefab(prefabName);
            if (prefab == null) { TWLog.Warn($"[Spells] projectile prefab '{prefabName}' missing"); return false; }
            // Adds a random offset no longer than tan(spreadDeg), then normalizes, so the
            // direction tilts by at most about spreadDeg; 2 degrees gives an offset of about
            // 0.035.
            if (spreadDeg > 0f)
                dir = (dir + UnityEngine.Random.insideUnitSphere * Mathf.Tan(spreadDeg * Mathf.Deg2Rad)).normalized;
            var go = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(dir));
            var proj = go.GetComponent<Projectile>();
            // An instance without a Projectile is destroyed through the scene before returning
            // false.
            if (proj == null) { scene.Destroy(go); return false; }
            // Clears the prefab's own area damage, spawns on hit, gravity and owner or friendly
            // hits, so only the prepared hit and the callback act.
            proj.m_aoe = 0f;
            proj.m_spawnOnHit = null;
            proj.m_randomSpawnOnHit.Clear();
            proj.m_gravity = 0f;
            proj.m_hitOwner = false;
            proj.m_hitFriendly = false;
            float speed = SpeedOf(c.S.Id);
            // Lifetime is derived from the cast's range and this spell's speed.
            proj.m_ttl = ProjectileRules.Lifetime(c.Range, speed);
            // The hit is built and modified once here, aimed at the point at full range. Its
            // status hash is cleared so the hit itself applies no status effect.
            var hit = SpellMath.MakeHit(c, c.S.DamageType, damage, from + dir * c.Range, dir, push);
            SpellMath.ApplyAttackMods(c, hit);
            hit.m_statusEffectHash = 0;
            proj.m_onHit = onHit;
            // The projectile carries the prepared hit and flies at dir times speed.
            proj.Setup(c.P, dir * speed, -1f, hit, null, null);
            // Homing is optional; the component gets the target, caster, range and speed.
            if (homing != null)
            {
                var h = go.AddComponent<TW_Homing>();
                h.Target = homing; h.Caster = c.P; h.Range = c.Range; h.Speed = speed;
            }
            return true;
        }

        private static OnProjectileHit HitCallback(CastCtx c, Action<Character, Vector3> onCreature)
            => (col, pt, water) =>
            {
                try
                {
                    var character = SpellAim.CharacterOf(col);
                    // Anything that is not an enemy creature ends the callback, but fire still
                    // burns webs within 2 m of the impact point.
                    if (character == null || !SpellAim.IsEnemyOf(c.P, character))
                    {
                        if (c.S.DamageType == DndDamage.Fire) SpellZones.BurnWebs(pt, 2f);
                        return;
                    }
                    SpellEngine.Land(c);
                    // Called without an amount, so a Fire Ignite here rolls fresh damage through
                    // SpellMath.Damage.
                    TypeEffects(c, character);
                    onCreature?.Invoke(character, pt);
                }
                catch (Exception ex) { TWLog.Debug($"[Spells] projectile callback failed: {ex.Message}"); }
            };


        private static bool SingleBolt(CastCtx c, string prefab, float scale)
        {
            // The crosshair target, if any, is first in the list.
            var aim = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
            var targets = new List<Character>();
            if (aim.Target != null) targets.Add(aim.Target);
            // Extra bolts go to the enemies nearest the aim point within range of the caster,
            // excluding the crosshair target; ExtraNotFound fires when none were added.
            int extra = Extra(c);
            if (extra > 0)
            {
                int added = targets.Count;
                targets.AddRange(SpellAim.EnemiesInSphere(c.P, c.P.transform.position, c.Range, includePlayers: true)
                    .Where(e => e != aim.Target).OrderBy(e => Vector3.Distance(e.transform.position, aim.Point)).Take(extra));
                if (targets.Count == added) ExtraNotFound(c);
            }

            Action<Character, Vector3> apply = null;
            // Only Guiding Bolt adds an on-hit status, counting one hit, or GuidingBoltUnlockHits
            // with the two_hits addition.
            if (c.S.Id == "guiding_bolt")
                apply = (t, pt) => SpellStatus.Apply(t, SpellStatus.H_Guided, c.Duration, rolls: Unlocked(c, "two_hits") ? SpellTuning.Count("GuidingBoltUnlockHits") : 1);

            // At least one bolt is fired, straight along the aim direction when there are no
            // targets.
            int count = Math.Max(1, targets.Count);
            for (int i = 0; i < count; i++)
            {
                var dir = targets.Count > i ? (targets[i].GetCenterPoint() - aim.Muzzle).normalized : aim.Dir;
                // Each bolt rolls its own damage.
                float damage = SpellMath.Damage(c, 0f);
                // Stops at the first failed launch and returns false, though earlier bolts are
                // already in flight.
                if (!Launch(c, prefab, aim.Muzzle, dir, damage, 0f, HitCallback(c, apply), null, 0f)) return false;
            }
            return true;
        }

        private static bool MagicMissile(CastCtx c)
        {
            var aim = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
            // Always three darts, whatever the number of targets.
            int darts = 3;
            var targets = new List<Character>();
            // With a crosshair target, the list starts with it. Without one, it takes the enemies
            // nearest the aim point within SplitRadius: up to SplitTargets with the spread
            // addition, else one.
            if (aim.Target != null) targets.Add(aim.Target);
            else targets.AddRange(SpellAim.EnemiesInSphere(c.P, aim.Point, Tuning("SplitRadius"), true)
                .OrderBy(e => Vector3.Distance(e.transform.position, aim.Point)).Take(Unlocked(c, "spread") ? SpellTuning.Count("SplitTargets") : 1));
            // With spread and a crosshair target, up to SplitTargets minus one neighbours within
            // SplitRadius of it are added.
            if (Unlocked(c, "spread") && aim.Target != null) targets.AddRange(SpellAim.EnemiesInSphere(c.P, aim.Target.transform.position, Tuning("SplitRadius"), true).Where(e => e != aim.Target).Take(Math.Max(0, SpellTuning.Count("SplitTargets") - 1)));

            for (int i = 0; i < darts; i++)
            {
                // Darts cycle through the targets, so two targets A and B receive A, B, A.
                var target = targets.Count > 0 ? targets[i % targets.Count] : null;
                int index = i;
                // Darts leave at 0, 0.12 and 0.24 seconds.
                SpellRunner.Schedule(0.12f * i, () =>
                {
                    try
                    {
                        if (c.P == null || c.P.IsDead()) return;
                        // The muzzle is read at launch, not at cast.
                        var magicMuzzle = SpellAim.MuzzleOf(c.P);
                        // A dart locks only if its target is still alive when it leaves.
                        bool locked = target != null && !target.IsDead();
                        // Unlocked darts are offset vertically by -0.25, 0 and +0.25 m so the
                        // three do not overlap.
                        Vector3 muzzle = locked ? magicMuzzle : magicMuzzle + Vector3.up * 0.25f * (index - 1);
                        Vector3 dir = locked
                            ? ProjectileRules.FanDirection((target.GetCenterPoint() - magicMuzzle).normalized, index)
                            : aim.Dir;
                        // Locked darts fan out by index and home in with no spread, while unlocked
                        // ones fly along the original aim with 2 degrees of spread.
                        Launch(c, "staff_lightning_projectile", muzzle, dir, SpellMath.Damage(c, 0f), 0f, HitCallback(c, null), locked ? target : null, locked ? 0f : 2f);
                    }
                    catch (Exception ex) { TWLog.Debug($"[Spells] dart failed: {ex.Message}"); }
                });
            }
            // Returns true even when no target was found, because the darts still fly.
            return true;
        }

        private static bool ScorchingRay(CastCtx c)
        {
            // This first aim fixes the centre of the spread pool for all three rays.
            var aim = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
            for (int i = 0; i < 3; i++)
            {
                int shot = i;
                // Three rays, 0.12 seconds apart.
                SpellRunner.Schedule(0.12f * i, () =>
                {
                    try
                    {
                        if (c.P == null || c.P.IsDead()) return;
                        // Aim is taken again at launch, so rays without a pool follow the current
                        // crosshair and muzzle.
                        var now = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
                        // With spread, the pool holds up to SplitTargets enemies nearest the
                        // original aim point, and rays cycle through it by shot index.
                        var pool = Unlocked(c, "spread") ? SpellAim.EnemiesInSphere(c.P, aim.Point, Tuning("SplitRadius"), true).OrderBy(e => Vector3.Distance(e.transform.position, aim.Point)).Take(SpellTuning.Count("SplitTargets")).ToList() : new List<Character>();
                        var primary = pool.Count > 0 ? pool[shot % pool.Count] : now.Target;
                        var dir = primary != null ? (primary.GetCenterPoint() - now.Muzzle).normalized : now.Dir;
                        // Every ray gets 1.5 degrees of random spread.
                        Launch(c, "Imp_fireball_projectile", now.Muzzle, dir, SpellMath.Damage(c, 0f), 0f, HitCallback(c, null), spreadDeg: 1.5f);
                    }
                    catch (Exception ex) { TWLog.Debug($"[Spells] ray failed: {ex.Message}"); }
                });
            }
            return true;
        }

        /// <summary>
        /// Eldritch Blast: one beam per level step, each aimed again as it
        /// leaves; warlocks of level 2 and up push the target back.
        /// </summary>
        private static bool EldritchBlast(CastCtx c)
        {
            var aim = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
            // Push is given only to warlocks of level 2 or higher.
            bool repelling = c.R.Class == ClassId.Warlock && c.R.Level >= 2;
            // Beam count comes from the caster's level, and beams leave 0.14 seconds apart.
            int beams = SpellPower.EldritchBeams(c.R.Level);
            for (int i = 0; i < beams; i++)
            {
                int shot = i;
                SpellRunner.Schedule(0.14f * i, () =>
                {
                    try
                    {
                        if (c.P == null || c.P.IsDead()) return;
                        var now = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
                        // The split pool is built like Scorching Ray's, but with the split
                        // addition and centred on the aim point at cast time.
                        var pool = Unlocked(c, "split") ? SpellAim.EnemiesInSphere(c.P, aim.Point, Tuning("SplitRadius"), true).OrderBy(e => Vector3.Distance(e.transform.position, aim.Point)).Take(SpellTuning.Count("SplitTargets")).ToList() : new List<Character>();
                        var primary = pool.Count > 0 ? pool[shot % pool.Count] : now.Target;
                        var dir = primary != null ? (primary.GetCenterPoint() - now.Muzzle).normalized : now.Dir;
                        float damage = SpellMath.Damage(c, 0f);
                        // Spread is applied only when more than one beam is fired.
                        Launch(c, "projectile_beam", now.Muzzle, dir, damage, repelling ? SpellCfg.RepellingBlastPush.Value : 0f, HitCallback(c, null), spreadDeg: beams > 1 ? 1.2f : 0f);
                    }
                    catch (Exception ex) { TWLog.Debug($"[Spells] beam failed: {ex.Message}"); }
                });
            }
            return true;
        }

        // ---------------------------------------------------------------------
        // Damaging spells
        // ---------------------------------------------------------------------

        private static bool Fireball(CastCtx c)
        {
            var aim = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
            var dir = aim.Dir;
            // The projectile itself deals no damage; the burst in this callback does all of it.
            var onHit = new OnProjectileHit((col, pt, water) =>
            {
                try
                {
                    // One roll is shared by every creature in the burst.
                    float roll = SpellMath.Damage(c, 0f);
                    // The burst waits for the impact delay of the spell's Vfx, while webs burn
                    // immediately at the impact point.
                    AtImpact(c, c.S.Vfx, () =>
                    {
                        foreach (var target in SpellAim.EnemiesInSphere(c.P, pt, c.Radius, true))
                            Hurt(c, target, roll, target.transform.position - pt);
                    });
                    SpellZones.BurnWebs(pt, c.Radius);
                }
                catch (Exception ex) { TWLog.Debug($"[Spells] fireball burst failed: {ex.Message}"); }
            });
            return Launch(c, "staff_fireball_projectile", aim.Muzzle, dir, 0f, 0f, onHit);
        }

        private static bool RayOfFrost(CastCtx c)
        {
            // Ray of Frost is instant along a line, with no projectile.
            var aim = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
            var from = aim.Muzzle;
            var dir = aim.Target != null ? (aim.Target.GetCenterPoint() - from).normalized : aim.Dir;
            float length;
            // Only the first enemy on a 0.6 m wide line is struck; length receives the line's free
            // length.
            var hit = SpellAim.EnemiesOnLine(c.P, from, dir, c.Range, 0.6f, out length).FirstOrDefault();
            // Ice shards are painted along the ray up to the target.
            float travel = hit != null ? Mathf.Min(length, Vector3.Distance(from, hit.GetCenterPoint())) : length;
            // Shards at 1.5 m, then every 3.5 m; a travel of 10 m gives shards at 1.5, 5 and 8.5.
            for (float d = 1.5f; d < travel; d += 3.5f) SpellFx.OneShot("fx_iceshard_hit", from + dir * d, dir, 0.45f);

            if (hit != null)
            {
                Hurt(c, hit, SpellMath.Damage(c, 0f), dir);
                SpellFx.OneShot(c.S.Vfx, hit.GetCenterPoint(), dir);
                SpellEngine.Land(c);
                // The slow strength is passed as rolls: RayOfFrostSlow times 100, rounded, so 0.3
                // becomes 30.
                SpellStatus.Apply(hit, SpellStatus.H_Slowed, c.Duration, rolls: Mathf.RoundToInt(SpellCfg.RayOfFrostSlow.Value * 100f));
                if (Unlocked(c, "freeze")) TrackFrost(c, hit);
            }
            else SpellFx.OneShot(c.S.Vfx, from + dir * length, dir);
            return true;
        }

        private static bool ShockingGrasp(CastCtx c)
        {
            var aim = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
            var targets = new List<Character>();
            if (aim.Target != null) targets.Add(aim.Target);
            int extra = Extra(c);
            if (extra > 0)
            {
                int added = targets.Count;
                // Extra targets come from enemies within range plus 1.5 m of the caster, players
                // excluded, taken in the order the sphere returns them.
                targets.AddRange(SpellAim.EnemiesInSphere(c.P, c.P.transform.position, c.Range + 1.5f, false)
                    .Where(e => e != aim.Target).Take(extra));
                if (targets.Count == added) ExtraNotFound(c);
            }
            if (targets.Count == 0) return Fail("No creature within reach.");
            foreach (var target in targets)
            {
                var dir = target.transform.position - c.P.transform.position;
                // Each target is pushed 30 and staggered by the configured melee multiplier.
                Hurt(c, target, SpellMath.Damage(c, 0f), dir, push: 30f, stagger: SpellCfg.MeleeStagger.Value);
                SpellFx.OneShot(c.S.Vfx, target.GetCenterPoint(), dir);
            }
            return true;
        }

        private static bool VampiricTouch(CastCtx c)
        {
            var aim = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
            if (aim.Target == null) return Fail("No creature within reach.");
            var target = aim.Target;
            var dir = target.transform.position - c.P.transform.position;
            // The out overload gives the damage figure used for healing.
            Hurt(c, target, SpellMath.Damage(c, 0f), dir, out float dealt);
            SpellFx.OneShot(c.S.Vfx, target.GetCenterPoint());
            // Healing follows the damage actually dealt.
            if (dealt > 0f) c.P.Heal(dealt * 0.5f);
            return true;
        }

        private static bool ConeDamage(CastCtx c)
        {
            var aim = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
            // The cone starts at the caster's centre, while the effect plays from the muzzle.
            var origin = c.P.GetCenterPoint();
            var dir = aim.Dir;
            // The effect starts now, shifted by the advance, and the damage waits for the impact
            // delay, so the two line up.
            SpellFx.OneShot(c.S.Vfx, aim.Muzzle, dir, advance: FxAdvance(c.S.Id, c.S.Vfx));
            // One roll is shared by every creature in the cone.
            float roll = SpellMath.Damage(c, 0f);
            AtImpact(c, c.S.Vfx, () =>
            {
                // Targets are gathered at impact time, so creatures that walk into the cone during
                // the delay are hit.
                foreach (var target in SpellAim.EnemiesInCone(c.P, origin, dir, c.Range, 45f))
                    Hurt(c, target, roll, target.transform.position - origin);
            });
            return true;
        }

        private static bool Fear(CastCtx c)
        {
            var aim = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
            var origin = c.P.GetCenterPoint();
            SpellFx.OneShot(c.S.Vfx, aim.Muzzle, aim.Dir, 1.4f);
            // Every enemy in a 50-degree cone rolls its own save, and those that save are skipped.
            foreach (var target in SpellAim.EnemiesInCone(c.P, origin, aim.Dir, c.Range, 50f))
            {
                if (SpellMath.TargetSaves(c, target)) continue;
                // The cast's nonce goes in as rolls with the status.
                SpellStatus.Apply(target, SpellStatus.H_Frightened, c.Duration, c.Dc, rolls: c.Nonce);
                SpellFx.OneShot("vfx_ghost_hit", target.GetCenterPoint());
            }
            return true;
        }

        private static bool LightningBolt(CastCtx c)
        {
            var aim = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
            var from = aim.Muzzle;
            var dir = aim.Dir;
            // The hit effect paints the path out in a staggered line.
            float length = SpellAim.FreeLength(from, dir, c.Range);
            // Markers start 2 m out and repeat every 6 m up to the free length, so 20 m gives
            // markers at 2, 8 and 14.
            for (float d = 2f; d < length; d += 6f) SpellFx.OneShot("fx_lightningstaffprojectile_hit", from + dir * d, dir, 0.9f);
            SpellFx.OneShot(c.S.Vfx, from + dir * length, dir, 0.7f, FxAdvance(c.S.Id, c.S.Vfx));
            // One roll for every creature struck.
            float roll = SpellMath.Damage(c, 0f);
            AtImpact(c, c.S.Vfx, () =>
            {
                // Targets are gathered at impact along the full range, using the spell's radius as
                // the line width.
                foreach (var target in SpellAim.EnemiesOnLine(c.P, from, dir, c.Range, c.Radius, out _))
                    Hurt(c, target, roll, dir);
            });
            return true;
        }

        private static Vector3 AreaPoint(CastCtx c, AimInfo aim, bool preferTarget)
            => preferTarget && aim.Target != null ? aim.Target.transform.position : aim.Point;

        // Centres on the creature under the crosshair, or else on the point the aim ray strikes.
        private static bool Splash(CastCtx c, Action<Character, SaveResult> onResult)
        {
            var aim = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
            var centre = aim.Target != null ? aim.Target.GetCenterPoint() : aim.Point;
            // The radius never drops below 0.5 m, so a spell with a zero radius still catches a
            // creature at the centre.
            var targets = SpellAim.EnemiesInSphere(c.P, centre, Mathf.Max(0.5f, c.Radius), true);
            // The crosshair target is always included, even when its position lies outside the
            // sphere.
            if (aim.Target != null && !targets.Contains(aim.Target)) targets.Add(aim.Target);

            SpellFx.OneShot(c.S.Vfx, centre);
            // One roll is shared by all splash targets, extras included.
            float roll = SpellMath.Damage(c, 0f);
            int extra = Extra(c);
            if (extra > 0)
            {
                int added = targets.Count;
                // Extras are enemies within range of the caster that are not in the list yet;
                // ExtraNotFound fires when none exist.
                targets.AddRange(SpellAim.EnemiesInSphere(c.P, c.P.transform.position, c.Range, includePlayers: true)
                    .Where(e => !targets.Contains(e)).Take(extra));
                if (targets.Count == added) ExtraNotFound(c);
            }
            foreach (var target in targets)
            {
                // The save result is handed to onResult; Vicious Mockery uses it to decide its
                // status.
                var res = Hurt(c, target, roll, target.transform.position - c.P.transform.position);
                onResult?.Invoke(target, res);
            }
            return true;
        }

        private static bool Thunderwave(CastCtx c)
        {
            var origin = c.P.transform.position;
            // The effect plays at the caster's feet with its advance, ahead of the delayed damage.
            SpellFx.OneShot(c.S.Vfx, origin + Vector3.up * 0.3f, Vector3.zero, 1.2f, FxAdvance(c.S.Id, c.S.Vfx));
            float roll = SpellMath.Damage(c, 0f);
            // The centre is captured now, so the wave strikes where the caster stood when casting.
            var hitCenter = c.P.GetCenterPoint();
            AtImpact(c, c.S.Vfx, () =>
            {
                foreach (var target in SpellAim.EnemiesInSphere(c.P, hitCenter, c.Radius, true))
                {
                    var dir = target.transform.position - origin;
                    // Vertical is dropped so the push is horizontal.
                    dir.y = 0f;
                    Hurt(c, target, roll, dir);
                }
            });
            return true;
        }

        private static bool Sleep(CastCtx c)
        {
            var aim = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
            var anchor = aim.Target != null ? aim.Target.transform.position : aim.Point;
            SpellFx.OneShot(c.S.Vfx, anchor, Vector3.zero, 1.5f);

            // The hit point pool is scaled by tier and by a spread of the skill factor.
            float pool = SpellPower.SleepPool(c.S, SpellCfg.SleepHpPerPoolPoint.Value, c.Tier, Scaling.Spread(Scaling.Factor(c.Skill)));
            var candidates = SpellAim.EnemiesInSphere(c.P, anchor, c.Radius, true)
                .Where(e => !e.IsBoss() && !SpellAim.IsUndead(e)).OrderBy(e => e.GetHealth()).ToList();
            foreach (var target in candidates)
            {
                float hp = target.GetHealth();
                // The first creature with more health than the pool remaining ends the loop. A
                // pool of 50 against 10, 20 and 30 sleeps the first two and stops at 30 with 20
                // left.
                if (hp > pool) break;
                pool -= hp;
                // The ambush addition is passed to the status as rolls 1.
                SpellStatus.Apply(target, SpellStatus.H_Asleep, c.Duration, c.Dc, rolls: Unlocked(c, "ambush") ? 1 : 0);
                SpellFx.OneShot("vfx_ghost_hit", target.GetCenterPoint());
            }
            return true;
        }

        private static bool CallLightning(CastCtx c)
        {
            var aim = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
            var anchor = aim.Target != null ? aim.Target.transform.position : aim.Point;
            SpellFx.OneShot(c.S.Vfx, anchor, Vector3.zero, 1f, FxAdvance(c.S.Id, c.S.Vfx));
            float roll = SpellMath.Damage(c, 0f);
            // Wet weather raises the roll; a bonus of 0.25 turns 20 into 25.
            if (EnvMan.IsWet()) roll *= 1f + SpellCfg.WetLightningBonus.Value;
            AtImpact(c, c.S.Vfx, () =>
            {
                // Players are excluded here, unlike most area spells in this class.
                foreach (var target in SpellAim.EnemiesInSphere(c.P, anchor, c.Radius, includePlayers: false))
                    Hurt(c, target, roll, target.transform.position - anchor);
            });
            return true;
        }

        // ---------------------------------------------------------------------
        // Allies and healing
        // ---------------------------------------------------------------------

        private static Character PickAlly(CastCtx c, out AimInfo aim)
        {
            // Ally-only aim; with no ally under the crosshair the caster becomes the target.
            aim = SpellAim.Compute(c.P, c.Range, hostileOnly: false, allyOnly: true);
            return aim.Target ?? c.P;
        }

        private static List<Character> AllyTargets(CastCtx c)
        {
            var first = PickAlly(c, out _);
            // Invisibility with the two addition requires the first target to be another ally
            // within InvisibilityAllyRadius. If it is not, the first ally found there is used, or
            // the caster if there is none.
            if (c.S.Id == "invisibility" && Unlocked(c, "two"))
            {
                var others = SpellAim.AlliesInSphere(c.P, c.P.transform.position, Tuning("InvisibilityAllyRadius")).Where(a => a != c.P).ToList();
                if (!others.Contains(first)) first = others.FirstOrDefault() ?? c.P;
            }
            var list = new List<Character> { first };
            // These additions also add the caster, without duplicating them.
            if ((c.S.Id == "invisibility" && Unlocked(c, "two")) || (c.S.Id == "shield_of_faith" && Unlocked(c, "self_too")))
                if (!list.Contains(c.P)) list.Add(c.P);
            int extra = Extra(c);
            if (extra > 0)
            {
                int added = list.Count;
                // Extras are allies within range of the caster that are not yet listed, nearest to
                // the first target first.
                list.AddRange(SpellAim.AlliesInSphere(c.P, c.P.transform.position, c.Range)
                    .Where(a => !list.Contains(a)).OrderBy(a => Vector3.Distance(a.transform.position, first.transform.position)).Take(extra));
                if (list.Count == added) ExtraNotFound(c);
            }
            return list;
        }

        private static bool SelfBuff(CastCtx c, int hash, float duration)
        {
            // Takes its duration as a parameter so Hellish Rebuke can pass its own length.
            SpellFx.OneShot(c.S.Vfx, c.P.transform.position + Vector3.up * 0.2f, advance: FxAdvance(c.S.Id, c.S.Vfx));
            AtImpact(c, c.S.Vfx, () => SpellStatus.Apply(c.P, hash, duration, c.Dc, rolls: c.Nonce));
            return true;
        }

        private static bool AllyBuff(CastCtx c, int hash)
        {
            foreach (var target in AllyTargets(c))
            {
                SpellFx.OneShot(c.S.Vfx, target.transform.position + Vector3.up * 0.2f, advance: FxAdvance(c.S.Id, c.S.Vfx));
                // Each ally gets its own effect and its own delayed status.
                AtImpact(c, c.S.Vfx, () => SpellStatus.Apply(target, hash, c.Duration, c.Dc, rolls: c.Nonce));
            }
            return true;
        }

        private static bool Bless(CastCtx c)
        {
            // Blesses every ally within the spell's radius of the caster, with no cap.
            foreach (var target in SpellAim.AlliesInSphere(c.P, c.P.transform.position, c.Radius))
            {
                SpellFx.OneShot(c.S.Vfx, target.transform.position + Vector3.up * 0.2f, advance: FxAdvance(c.S.Id, c.S.Vfx));
                // Uses the spell's base Duration, not the cast's, and the cast nonce as rolls.
                AtImpact(c, c.S.Vfx, () => SpellStatus.Apply(target, SpellStatus.H_Bless, c.S.Duration, c.Dc, rolls: c.Nonce));
            }
            return true;
        }

        private static bool HellishRebuke(CastCtx c)
        {
            // The cast is stored before the buff is applied, so SpellRuntime.Rebuke refers to this
            // cast while the rebuke status runs.
            SpellRuntime.Rebuke = c;
            return SelfBuff(c, SpellStatus.H_Rebuke, Unlocked(c, "long") ? Tuning("RebukeUnlockSeconds") : Tuning("RebukeBaseSeconds"));
        }

        /// <summary>Light. Standing: a light that follows the caster and toggles off on recast. Crouched: a lantern placed where the caster is.</summary>
        private static bool LightSpell(CastCtx c)
        {
            // Placing needs both the place addition and crouching; otherwise it falls through to
            // the follow light.
            if (Unlocked(c, "place") && c.P.IsCrouching())
            {
                // At the cap, the oldest lantern, at index 0, is stopped and forgotten before a
                // new one is made.
                if (SpellAdditions.PlacedLights.Count >= SpellTuning.Count("PlacedLightMaximum"))
                {
                    SpellFx.Stop(SpellAdditions.PlacedLights[0]);
                    SpellAdditions.ForgetLight(SpellAdditions.PlacedLights[0]);
                }
                // The caster's ZDOID keeps one player's lanterns apart from another's.
                string lanternKey = "placed_light#" + c.P.GetZDOID() + "#" + Guid.NewGuid().ToString("N");
                // The lantern is remembered before its light is spawned, under a key made unique
                // by a new GUID.
                SpellAdditions.RememberLight(lanternKey, c.P.GetCenterPoint(), c.P);
                SpellFx.PlacedLight(lanternKey, SpellCfg.LightRange.Value, c.P.GetCenterPoint());
                return true;
            }
            string key = SpellEngine.LightKey(c.P);
            // A recast while the light is active ends it and still returns true, so the toggle
            // counts as a successful cast.
            if (SpellStatus.Has(c.P, SpellStatus.H_Light)) { SpellStatus.Get(c.P, SpellStatus.H_Light)?.End(); return true; }
            SpellStatus.Apply(c.P, SpellStatus.H_Light, c.Duration);
            SpellFx.Light(key, SpellCfg.LightRange.Value, c.Duration, c.P.GetZDOID(), new Color(1f, 0.96f, 0.82f));
            SpellFx.OneShot(c.S.Vfx, c.P.transform.position + Vector3.up);
            return true;
        }

        /// <summary>Heals a living target; Cure Wounds also tries to revive a downed one and may add regeneration.</summary>
        private static void Heal(CastCtx c, Character t, float amount, bool playFx = true)
        {
            // Dead targets get nothing; a revive is attempted only on targets that are not dead.
            if (t == null || t.IsDead()) return;
            try
            {
                // The hook's multiplier is clamped at 0. A throwing hook leaves the amount
                // unchanged.
                if (SpellEngine.HealMultiplier != null)
                    amount *= Mathf.Max(0f, SpellEngine.HealMultiplier(c.S));
            }
            catch (Exception ex) { TWLog.Debug($"[Spells] HealMultiplier hook failed: {ex.Message}"); }
            // The revive attempt comes before the heal, so the heal lands on the revived target.
            if (c.S.Id == "cure_wounds") Downed.TryRevive(t);
            t.Heal(amount, true);
            if (c.S.Id == "cure_wounds" && Unlocked(c, "regen"))
            {
                // Regeneration strength is the multiplied heal times CureRegenerationFraction,
                // rounded: 40 with 0.25 gives 10.
                SpellStatus.Apply(t, SpellAdditions.RegenHash, Tuning("CureRegenerationSeconds"), rolls: Mathf.RoundToInt(amount * Tuning("CureRegenerationFraction")));
                HealFx.Aura(t, Tuning("CureRegenerationSeconds"));
            }
            if (playFx) SpellFx.OneShot(c.S.Vfx, t.transform.position + Vector3.up * 0.2f);
        }

        /// <summary>The single-target heal family.</summary>
        private static bool HealSingle(CastCtx c)
        {
            // Each target rolls its own heal amount.
            foreach (var target in AllyTargets(c))
            {
                float amount = SpellMath.Healing(c);
                bool self = target == c.P;
                float arrival = HealFx.ArrivalSeconds(self);
                // Visuals are started only for living targets. In Vanilla mode the flash is
                // advanced to match the impact.
                if (!target.IsDead()) HealFx.Target(c.P, target, c.S.Id, HealFxRules.VanillaFlash(c.S.Id, c.S.Vfx),
                    HealFx.CasterMode == HealVisualsMode.Vanilla ? FxAdvance(c.S.Id, c.S.Vfx) : 0f, arrival);
                // The heal lands after HealDelay, and Heal is told not to replay the effect.
                AtImpact(c, HealDelay(c, arrival, self), () => Heal(c, target, amount, playFx: false));
            }
            return true;
        }

        private static bool MassHealing(CastCtx c)
        {
            // Heals up to six allies nearest the caster, plus any extra targets granted.
            var targets = SpellAim.AlliesInSphere(c.P, c.P.transform.position, c.Radius)
                .OrderBy(a => Vector3.Distance(a.transform.position, c.P.transform.position)).Take(6 + Extra(c)).ToList();
            // A single roll is used for every ally.
            float amount = SpellMath.Healing(c);
            float pulse = HealFx.PulseSeconds();
            float ringRadius = c.Radius;
            string vanilla = HealFxRules.VanillaFlash(c.S.Id, c.S.Vfx);
            float flash = HealFx.CasterMode == HealVisualsMode.Vanilla ? FxAdvance(c.S.Id, c.S.Vfx) : 0f;
            // One ring for the whole cast, not one per ally.
            if (pulse > 0f && targets.Count > 0) HealFx.Pulse(c.P, HealFxRules.StyleFor(c.S.Id), ringRadius, pulse);
            foreach (var target in targets)
            {
                // Arrival grows with distance from the caster, so nearer allies are healed as the
                // ring reaches them.
                float arrival = HealFxRules.RingArrival(pulse, Vector3.Distance(target.transform.position, c.P.transform.position), ringRadius);
                if (!target.IsDead()) HealFx.Column(target, HealFxRules.StyleFor(c.S.Id), vanilla, flash, arrival);
                AtImpact(c, HealDelay(c, arrival, self: false),
                    () => Heal(c, target, amount, playFx: false));
            }
            return true;
        }

        // ---------------------------------------------------------------------
        // Non-damage spells
        // ---------------------------------------------------------------------

        /// <summary>Goodberries, added to the caster's inventory.</summary>
        private static bool Goodberry(CastCtx c)
        {
            var inv = c.P.GetInventory();
            int count = SpellCfg.GoodberryCount.Value;
            // The item depends on the stamina addition. A null inventory or a null return from
            // AddItem counts as failure.
            bool ok = inv?.AddItem(Unlocked(c, "stamina") ? "TW_GoodberryRestoring" : "TW_Goodberry", count, 1, 0, 0L, "", false) != null;
            if (!ok) return Fail("Goodberries are not available.");
            SpellFx.OneShot(c.S.Vfx, c.P.transform.position + Vector3.up * 0.5f);
            SpellEngine.Notify($"Created {count} Goodberries.");
            return true;
        }

        private static bool HuntersMark(CastCtx c)
        {
            var aim = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
            if (aim.Target == null) return Fail("No target in sight.");
            int nonce = c.Nonce;
            // Only a free recast ends the old effects and binds concentration to a new nonce,
            // which is written back into the cast.
            if (c.Free)
            {
                // A free recast ends the old mark's effects and binds concentration to a fresh nonce.
                SpellFx.EndNonce(Concentration.Nonce, c.P.GetZDOID());
                nonce = Concentration.NewNonce();
                Concentration.Rebind(nonce);
                c.Nonce = nonce;
            }
            // The whole cast, the target's ZDOID and the expiry time are stored in SpellRuntime
            // for whatever reads the mark later.
            SpellRuntime.MarkCtx = c;
            SpellRuntime.MarkTarget = aim.Target.GetZDOID();
            SpellRuntime.MarkUntil = Time.time + c.Duration;
            // The mark status carries the nonce as rolls, matching the concentration binding.
            SpellStatus.Apply(aim.Target, SpellStatus.H_Mark, c.Duration, rolls: nonce);
            SpellFx.OneShot(c.S.Vfx, aim.Target.GetCenterPoint());
            return true;
        }

        private static bool HoldPerson(CastCtx c)
        {
            var aim = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
            // The check fails both for a non-humanoid and for no crosshair target, with the same
            // reason.
            if (!SpellAdditions.IsHumanoid(aim.Target)) return Fail("Hold Person needs a humanoid target.");
            int extra = Extra(c);
            // Target cap: HoldUnlockTargets with the two addition, else one, plus any extras.
            int max = (Unlocked(c, "two") ? SpellTuning.Count("HoldUnlockTargets") : 1) + extra;
            var targets = new List<Character> { aim.Target };
            // Neighbours are humanoid enemies within SplitRadius of the first target, taken in the
            // order the sphere returns them.
            targets.AddRange(SpellAim.EnemiesInSphere(c.P, aim.Target.transform.position, Tuning("SplitRadius"), true)
                .Where(e => e != aim.Target && SpellAdditions.IsHumanoid(e)).Take(Math.Max(0, max - 1)));
            if (extra > 0 && targets.Count < ((Unlocked(c, "two") ? SpellTuning.Count("HoldUnlockTargets") : 1) + 1)) ExtraNotFound(c);
            foreach (var target in targets)
            {
                // Each target saves on its own, and only those that fail are held.
                if (SpellMath.TargetSaves(c, target)) continue;
                SpellStatus.Apply(target, SpellStatus.H_Held, c.Duration, c.Dc, rolls: c.Nonce);
                SpellFx.OneShot(c.S.Vfx, target.GetCenterPoint());
            }
            return true;
        }

        /// <summary>Counterspell: silences the nearest enemy and dispels its effects.</summary>
        private static bool Counterspell(CastCtx c)
        {
            // Uses the loose pick, like Precheck, so the nearest enemy can be chosen without
            // aiming.
            var target = PickEnemyLoose(c, c.Range);
            if (target == null) return Fail("No enemy within range.");
            SpellStatus.Apply(target, SpellStatus.H_Silenced, c.Duration);
            // Dispel is addressed by the target's ZDOID.
            SpellFx.Dispel(target.GetZDOID());
            SpellFx.OneShot(c.S.Vfx, target.GetCenterPoint(), Vector3.zero, 1.2f);
            return true;
        }

        // ---------------------------------------------------------------------
        // Zones
        // ---------------------------------------------------------------------

        private static bool RootZone(CastCtx c, string kind, string fx)
        {
            // The aim is not filtered by faction, so the zone goes where the crosshair ray lands.
            var point = SpellAim.Compute(c.P, c.Range, hostileOnly: false, allyOnly: false).Point;
            // The point snaps to ground when GroundNear finds it within the given search limits,
            // and keeps its height otherwise.
            if (SpellAim.GroundNear(point, out float ground, 3f, 12f)) point.y = ground;
            // Scatters ten copies of the effect across the radius.
            SpellFx.Scatter(fx, point, c.Radius, 10);
            // Only entangle gets a sound key, from its nonce, and only then are the roots spawned.
            string sfxKey = kind == "entangle" ? EntangleRules.Key(c.Nonce) : null;
            if (sfxKey != null) SpellFx.Roots(sfxKey, point, c.Radius, c.Duration, c.P.GetZDOID());
            // The zone is registered with its first effect move set 2 seconds ahead.
            SpellZones.Add(kind, c, point, c.Radius, c.Duration, sfxKey, fxPrefab: fx).NextFxMove = Time.time + 2f;
            if (kind == "entangle")
                TWLog.Info($"[Entangle] cast {c.Nonce}: level {c.R.Level}, DC {c.Dc}, centre {point}, radius {c.Radius:0.0}, duration {c.Duration:0.0}s, root {c.Dur(SpellCfg.RootSeconds.Value):0.0}s.");
            return true;
        }

        /// <summary>Moonbeam: a looping effect that follows a living target for the spell's duration.</summary>
        private static bool MoonbeamZone(CastCtx c)
        {
            var aim = SpellAim.Compute(c.P, c.Range, hostileOnly: true, allyOnly: false);
            var point = aim.Target != null ? aim.Target.transform.position : aim.Point;
            // The loop key is built from the cast nonce, so each cast has its own loop.
            string key = "mb#" + c.Nonce;
            SpellFx.Loop(MoonbeamFx, key, point + Vector3.up * 0.2f, 2.4f, c.Duration, c.P.GetZDOID());
            if (aim.Target == null) return Fail("Moonbeam needs a target.");
            var zone = SpellZones.Add("moonbeam", c, point, c.Radius, c.Duration, key, fxPrefab: MoonbeamFx);
            // The zone follows its target instead of staying at the cast point.
            zone.FollowTarget = aim.Target;
            return true;
        }

        private const string MoonbeamFx = "fx_DvergerMage_Support_start";

        private static bool SpiritualWeapon(CastCtx c)
        {
            // Zones of this kind are ended before the new one is added.
            SpellZones.EndKind("spiritual_weapon");
            // The light key comes from the caster's ZDOID user id.
            string key = "sw" + c.P.GetZDOID().UserID;
            SpellFx.Light(key, 5f, c.Duration, c.P.GetZDOID(), new Color(0.55f, 0.75f, 1f));
            SpellFx.OneShot(c.S.Vfx, c.P.transform.position + Vector3.up * 1.5f);
            // The zone is centred on the caster, with the spell's range as its radius.
            SpellZones.Add("spiritual_weapon", c, c.P.transform.position, c.Range, c.Duration, key);
            return true;
        }

        /// <summary>The summon family. count and max differ for Animate Dead, which recasts adding one more up to its cap.</summary>
        private static bool Summon(CastCtx c, string prefab, int count, int max, string wake, out string fail)
        {
            fail = null;
            // SpellSummons sets fail on refusal, and it is passed straight out to RunInner.
            if (!SpellSummons.Summon(c, prefab, count, max, wake, c.S.Vfx, out fail)) return false;
            return true;
        }

        private static bool MistyStep(CastCtx c)
        {
            var player = c.P;
            // The 60 m aim only sets the direction; the jump length is the cast's range.
            var aim = SpellAim.Compute(player, 60f, hostileOnly: false, allyOnly: false);
            var from = player.transform.position + Vector3.up; // eye height
            var towards = aim.Point - from;
            // An aim point within 0.5 m of eye height (squared 0.25) gives no usable direction, so
            // the camera's direction is used.
            if (towards.sqrMagnitude < 0.25f) towards = aim.CamDir;
            towards.Normalize();
            float range = c.Range;
            var target = from + towards * range;

            float margin = SpellCfg.TeleportWallMargin.Value;
            // A wall in the way moves the destination back to just in front of it.
            if (Physics.Raycast(from, towards, out RaycastHit wall, range + margin, SpellAim.SolidMask, QueryTriggerInteraction.Ignore))
                target = wall.point - towards * margin;

            // Walk back towards the caster until there is ground with room to stand.
            bool found = false;
            // Up to 14 probes step back 0.6 m each, so at most 7.8 m. The search stops once a
            // probe comes within 1 m of the caster.
            for (int i = 0; i < 14 && !found; i++)
            {
                var probe = target - towards * (0.6f * i);
                if (Vector3.Distance(probe, player.transform.position) < 1f) break;
                if (SpellAim.GroundNear(probe, out float y, 0.5f, 6f))
                {
                    var cell = new Vector3(probe.x, y + 0.1f, probe.z);
                    // A standing spot needs ground below and no solid inside a 0.4 m capsule from
                    // 0.5 to 1.6 m above it.
                    if (!Physics.CheckCapsule(cell + Vector3.up * 0.5f, cell + Vector3.up * 1.6f, 0.4f, SpellAim.SolidMask, QueryTriggerInteraction.Ignore))
                    {
                        target = cell;
                        found = true;
                    }
                }
            }
            if (!found) return Fail("No room to appear there.");

            SpellFx.OneShot(c.S.Vfx, player.transform.position + Vector3.up * 0.2f);
            // Transform and rigidbody are both moved and velocity is zeroed, so the caster does
            // not keep moving after arriving.
            player.transform.position = target;
            if (player.m_body != null)
            {
                player.m_body.position = target;
                player.m_body.linearVelocity = Vector3.zero;
            }
            // A landing in midair must not read back as a fall.
            player.m_maxAirAltitude = target.y;
            // Syncing transforms lets physics queries see the new position immediately.
            Physics.SyncTransforms();
            SpellFx.OneShot(c.S.Vfx, target + Vector3.up * 0.2f);
            return true;
        }

        // ---------------------------------------------------------------------
        // Shared
        // ---------------------------------------------------------------------

        private static bool Fail(string text) { _lastFail = text; return false; }
        /// <summary>
        /// Whether the cast has the given addition.
        /// </summary>
        private static bool Unlocked(CastCtx c, string key) => SpellAdditions.Has(c, key);
        /// <summary>
        /// A number from SpellTuning.
        /// </summary>
        private static float Tuning(string key) => SpellTuning.Get(key);

        private static bool SacredFlame(CastCtx c)
        {
            // Aims with the spell definition's range, not the cast's range.
            var aim = SpellAim.Compute(c.P, c.S.Range, hostileOnly: true, allyOnly: false);
            if (aim.Target == null) return Fail("No creature under the crosshair.");
            var target = aim.Target;
            float damage = SpellMath.Damage(c, 0f);
            // The multiplier applies only with the vs_undead addition and an undead or fiend
            // target.
            if (Unlocked(c, "vs_undead") && FeatureState.IsUndeadOrFiend(target))
                damage *= Tuning("SacredUndeadMultiplier");
            SpellFx.OneShot(c.S.Vfx, target.GetCenterPoint(), Vector3.down);
            // The hit and its effect come straight down.
            Hurt(c, target, damage, Vector3.down);
            return true;
        }

        private static bool Shield(CastCtx c)
        {
            // Block power scales with tier and skill, without bonuses.
            float power = SpellMath.Scale(c, Tuning("ShieldBlockPower") * c.Tier, allowBonus: false);
            SpellFx.OneShot(c.S.Vfx, c.P.GetCenterPoint(), advance: FxAdvance(c.S.Id, c.S.Vfx));
            // The shield status gets a duration of 0 and the rounded power as rolls.
            AtImpact(c, c.S.Vfx, () => SpellStatus.Apply(c.P, SpellStatus.H_Shield, 0f, rolls: Mathf.RoundToInt(power)));
            return true;
        }

        private static bool Aid(CastCtx c)
        {
            // Bonus health scales with tier and skill, without bonuses.
            int hp = Mathf.RoundToInt(SpellMath.Scale(c, Tuning("AidMaximumHealth") * c.Tier, allowBonus: false));
            // Health and the stamina flag share one integer: 15 with stamina packs to 31, so the
            // health is packed divided by 2 and the flag is packed modulo 2.
            int packed = hp * 2 + (Unlocked(c, "stamina") ? 1 : 0);
            // Only players within the spell's range, nearest first, up to AidTargets.
            foreach (var target in SpellAim.AlliesInSphere(c.P, c.P.transform.position, c.S.Range).Where(a => a.IsPlayer()).OrderBy(a => Vector3.Distance(a.transform.position, c.P.transform.position)).Take(SpellTuning.Count("AidTargets")))
            {
                SpellFx.OneShot(c.S.Vfx, target.transform.position + Vector3.up * 0.2f, advance: FxAdvance(c.S.Id, c.S.Vfx));
                AtImpact(c, c.S.Vfx, () => target.GetSEMan().AddStatusEffect(SpellAdditions.AidHash, true, packed, 0f, -1));
            }
            return true;
        }

        private static bool Restore(CastCtx c)
        {
            bool ward = Unlocked(c, "ward");
            foreach (var target in AllyTargets(c))
            {
                // The ward flag goes in as 1 or 0. The status is added right away with no impact
                // delay, and only the visuals use an arrival time.
                target.GetSEMan().AddStatusEffect(SpellAdditions.RestoreHash, true, ward ? 1 : 0, 0f, -1);
                HealFx.Target(c.P, target, c.S.Id, HealFxRules.VanillaFlash(c.S.Id, c.S.Vfx), 0f, HealFx.ArrivalSeconds(target == c.P));
            }
            return true;
        }
    }
}
