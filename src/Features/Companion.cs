/*
 * Builds several class-feature tiles and the helpers behind them: an animal-companion bond, a
 * three-state metamagic toggle backed by a sorcery-point pool, a familiar summon, two passive
 * tiles that only explain themselves, a cone breath weapon, damage hits for features, and a copied
 * creature body for wild shape. Each tile derives from ActiveBase, checks Begin before acting and
 * calls Cool only after it succeeds. Metamagic installs delegates on SpellEngine; a cast reserves
 * points in FeatureRuntime's pending fields, and OnCast spends them only when the spell id and
 * frame match. BeastVisual is built by Create, driven by Tick each frame, and undone by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using FennoTia.Core;
using FennoTia.Spells;
using UnityEngine;

namespace FennoTia.Features
{
    /// <summary>
    /// The Ranger's animal companion: one of the player's tamed animals, bonded by looking at it and
    /// pressing the tile. The bond (the animal's ZDOID and name) is kept in the character record;
    /// pressing the tile at the bonded animal, or with no animal in view, calls it to follow or stay.
    /// </summary>
    internal static class Companion
    {
        /// <summary>
        /// Keys into the record's Choices map. The bond is stored as "UserID:ID" text so that
        /// Bonded can parse it back into a ZDOID.
        /// </summary>
        private const string BondKey = "companion_bond", NameKey = "companion_name";
        /// <summary>
        /// Crosshair reach, in world units, when picking an animal to bond.
        /// </summary>
        private const float Range = 30f;

        /// <summary>
        /// Picks the tamed, non-player character under the crosshair and falls back to the current
        /// bond. It fails only when neither exists, and in every other case it ends by calling
        /// Tameable.Command on the chosen animal.
        /// </summary>
        internal static bool Bond(Player p, out string fail)
        {
            fail = null;
            CharacterRecord r = CharacterApi.Local;
            Character bonded = Bonded(r);
            Character c = Targeting.UnderCrosshair(p, Range, x => x.IsTamed() && !x.IsPlayer());
            if (c == null) c = bonded;
            if (c == null)
            {
                fail = "Look at one of your tamed animals to bond with it.";
                return false;
            }
            // This is a reference comparison. Looking at the animal that is already bonded skips
            // the record write and the toast, so the press only issues the command.
            if (c != bonded)
            {
                ZDOID id = c.GetZDOID();
                // For example, UserID 12 and ID 345 are saved as "12:345".
                r.Choices[BondKey] = id.UserID + ":" + id.ID;
                r.Choices[NameKey] = c.GetHoverName();
                // Called once, after both Choices entries have been written.
                CharacterApi.MarkDirty();
                FeatureUi.Toast("Bonded with " + c.GetHoverName() + ".");
            }
            // A tamed character without a Tameable component is still bonded and still returns
            // true; it just gets no command.
            Tameable tame = c.GetComponent<Tameable>();
            if (tame != null) tame.Command(p, true);
            return true;
        }

        /// <summary>The tile's text: the companion's name and health, "away" when it is not
        /// nearby (or no longer alive), "none" before a bond.</summary>
        internal static string StatusText()
        {
            CharacterRecord r = CharacterApi.Local;
            string name = CharacterApi.GetChoice(r, NameKey);
            // A missing name means no bond was ever made. The animal itself is looked up
            // separately, so a bonded animal that is dead or not loaded still shows its name.
            if (name == null) return "none";
            Character c = Bonded(r);
            if (c == null) return name + " (away)";
            // Health is rounded up. For example, 12.2 of 40 reads "Wolf 13/40".
            return name + " " + Mathf.CeilToInt(c.GetHealth()) + "/" + Mathf.CeilToInt(c.GetMaxHealth());
        }

        /// <summary>The bonded animal when it is loaded and alive, else null.</summary>
        private static Character Bonded(CharacterRecord r)
        {
            string key = CharacterApi.GetChoice(r, BondKey);
            // There is no animal to find when nothing was saved or no scene instance exists.
            if (key == null || ZNetScene.instance == null) return null;
            string[] parts = key.Split(':');
            // A malformed value, such as one without a colon or with non-numeric parts, yields
            // null instead of throwing. "12:345" parses to user 12 and id 345.
            if (parts.Length != 2 || !long.TryParse(parts[0], out long user) || !uint.TryParse(parts[1], out uint id)) return null;
            // FindInstance only sees objects present in the scene, so an animal outside the loaded
            // area counts as away.
            GameObject go = ZNetScene.instance.FindInstance(new ZDOID(user, id));
            Character c = go != null ? go.GetComponent<Character>() : null;
            // A dead animal returns null as well. StatusText then shows it as away, and Bond
            // cannot fall back to it.
            return c != null && !c.IsDead() ? c : null;
        }
    }

    // Animal companion: bonds with one of your tamed animals.
    internal sealed class CompanionFeature : ActiveBase
    {
        public override string Id => "animal_companion";
        public override FeatureKey Key => FeatureKey.Feature1;
        protected override string[] IconNames =>
            new[] { "MeadTamer", "Potion_tamer", "TrophyWolf" };

        /// <summary>
        /// The tile's usage text is the companion status, not a use count.
        /// </summary>
        protected override string ComputeUses() => Companion.StatusText();

        public override bool TryActivate(Player p, out string fail)
        {
            // When Begin refuses, its own fail message is passed back unchanged.
            if (!Begin(p, out fail)) return false;
            bool ok = Companion.Bond(p, out fail);
            // The 1-second cooldown applies only when bonding or commanding succeeded.
            if (ok) Cool(1f);
            return ok;
        }
    }

    // Quickened / Twinned metamagic. Off → Quickened → Twinned.
    // Sorcery points reserve at cast and spend after the cast succeeds.
    internal sealed class MetamagicFeature : ActiveBase
    {
        public override string Id => "metamagic";
        public override FeatureKey Key => FeatureKey.Feature1;
        protected override string[] IconNames =>
            new[] { "Crystal", "GemstoneBlue" };

        /// <summary>
        /// The tile name shows the current mode, and IsOn is true for both Quickened and Twinned.
        /// </summary>
        public override string Name => "Metamagic (" + Metamagic.ModeName(FeatureRuntime.MetaMode) + ")";
        public override bool IsOn => FeatureRuntime.MetaMode != 0;

        protected override string ComputeUses() =>
            Metamagic.PointsLeft() + "/" + Metamagic.PointsMax() + " SP";

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            // Each press steps the mode 0 → 1 → 2 → 0.
            FeatureRuntime.MetaMode = (FeatureRuntime.MetaMode + 1) % 3;
            // Quickened shows its fixed configured cost. Twinned's real cost is the larger of
            // TwinnedMinCost and the spell level, worked out per cast in ExtraTargets.
            string cost = FeatureRuntime.MetaMode == 1
                ? " (" + FeatureCfg.QuickenedCost.Value + " SP)"
                : FeatureRuntime.MetaMode == 2 ? " (spell level SP)" : "";
            FeatureUi.Notify("Metamagic: " + Metamagic.ModeName(FeatureRuntime.MetaMode) + cost);
            Cool(0.4f);
            return true;
        }
    }

    /// <summary>
    /// Holds the sorcery-point pool and the SpellEngine hooks. These are the only places points are
    /// reserved and spent.
    /// </summary>
    internal static class Metamagic
    {
        // Mode: 0 off, 1 Quickened, 2 Twinned.
        public static string ModeName(int m)
        {
            switch (m)
            {
                case 2: return "Twinned";
                case 1: return "Quickened";
                default: return "Off";
            }
        }

        // Pool = SorceryPointsPerLevel × level.
        public static int PointsMax() =>
            FeatureCfg.SorceryPointsPerLevel.Value * FeatureState.Level;

        /// <summary>
        /// Points left are the pool minus the spent counter, clamped at zero. With 2 points per
        /// level at level 5 the pool is 10; 7 spent leaves 3. If the pool later shrinks to 6 with 7
        /// spent, the result is 0, not -1.
        /// </summary>
        public static int PointsLeft()
        {
            int spent = CharacterApi.GetCounter(SpentKey);
            return Mathf.Max(0, PointsMax() - spent);
        }

        /// <summary>
        /// This counter is only ever increased in this code.
        /// </summary>
        private const string SpentKey = "sorcery_spent";

        /// <summary>
        /// Assigning these fields replaces whatever delegates SpellEngine held before. Metamagic
        /// affects casts only after this has run.
        /// </summary>
        internal static void Attach()
        {
            SpellEngine.ExtraTargets = ExtraTargets;
            SpellEngine.ExtraTargetsUnused = ExtraUnused;
            SpellEngine.InstantCast = InstantCast;
            SpellEngine.HealMultiplier = HealMultiplier;
            SpellEngine.OnCast = OnCast;
        }

        // Reserve at cast; OnCast spends only if the same spell casts this frame.
        private static void Reserve(SpellDef s, int cost, string kind)
        {
            // Only one reservation exists at a time, and a newer one overwrites it. The frame
            // stamp lets OnCast and ExtraUnused ignore a reservation left over from an earlier
            // frame.
            FeatureRuntime.MetaPendingCost = cost;
            FeatureRuntime.MetaPendingKind = kind;
            FeatureRuntime.MetaPendingSpell = s.Id;
            FeatureRuntime.MetaPendingFrame = Time.frameCount;
        }

        private static bool InstantCast(SpellDef s)
        {
            // Quickened must be the active mode, FeatureState.R must be non-null and
            // FeatureState.Meta must be set; otherwise nothing is reserved.
            if (s == null || FeatureRuntime.MetaMode != 1 || FeatureState.R == null || !FeatureState.Meta) return false;
            // A spell with a cast time of 0.01 seconds or less gains nothing, so no points are
            // reserved.
            if (s.CastTime <= 0.01f) return false; // nothing to quicken
            int cost = FeatureCfg.QuickenedCost.Value;
            // When points are short, the player is told and false is returned with nothing
            // reserved.
            if (PointsLeft() < cost)
            {
                FeatureUi.Notify("Quickened Spell: not enough sorcery points.");
                return false;
            }
            Reserve(s, cost, "Quickened");
            return true;
        }

        private static int ExtraTargets(SpellDef s)
        {
            if (s == null || FeatureRuntime.MetaMode != 2 || FeatureState.R == null || !FeatureState.Meta) return 0;
            // Only spells listed in SpellBridge.SingleTarget can be twinned.
            if (!SpellBridge.SingleTarget.Contains(s.Id)) return 0;
            // For example, with TwinnedMinCost 1, a level-3 spell costs 3 and a level-0 spell
            // costs 1.
            int cost = Mathf.Max(FeatureCfg.TwinnedMinCost.Value, s.Level);
            if (PointsLeft() < cost)
            {
                FeatureUi.Notify("Twinned Spell: not enough sorcery points.");
                return 0;
            }
            Reserve(s, cost, "Twinned");
            // One extra target is granted, and the points stay reserved until OnCast.
            return 1;
        }

        private static void ExtraUnused(SpellDef s)
        {
            // The reservation is dropped only if it is a Twinned reservation for this same spell
            // in this frame. Anything else is left for OnCast to judge.
            if (s == null || FeatureRuntime.MetaPendingKind != "Twinned" || FeatureRuntime.MetaPendingSpell != s.Id ||
                FeatureRuntime.MetaPendingFrame != Time.frameCount) return;
            // Clearing here means the matching OnCast finds a zero cost and spends nothing.
            FeatureRuntime.MetaPendingCost = 0; FeatureRuntime.MetaPendingKind = null; FeatureRuntime.MetaPendingSpell = null; FeatureRuntime.MetaPendingFrame = -1;
            FeatureUi.Notify("Twinned Spell: no second target, no sorcery points spent.");
        }

        // Blessed Healer scales healing by its configured multiplier.
        private static float HealMultiplier(SpellDef s)
        {
            // Returns 1 (no scaling) unless FeatureState.R exists and Blessed is set.
            if (FeatureState.R == null || !FeatureState.Blessed) return 1f;
            return FeatureCfg.BlessedHealer.Value;
        }

        // Spend the reserved points once the matching cast succeeds.
        private static void OnCast(SpellDef s, int slot)
        {
            // Exceptions are logged at debug level and do not reach SpellEngine.
            try
            {
                int cost = FeatureRuntime.MetaPendingCost;
                // A charge needs a positive cost, the same spell id and the same frame. A
                // reservation from an earlier frame, such as one made for a cast that never went
                // off, is discarded without charge.
                bool matched = cost > 0 && s != null && FeatureRuntime.MetaPendingSpell == s.Id &&
                    FeatureRuntime.MetaPendingFrame == Time.frameCount;
                string kind = FeatureRuntime.MetaPendingKind;
                // The pending state is cleared before the match check, so a stale reservation
                // never carries into a later cast.
                FeatureRuntime.MetaPendingCost = 0; FeatureRuntime.MetaPendingKind = null; FeatureRuntime.MetaPendingSpell = null; FeatureRuntime.MetaPendingFrame = -1;
                if (!matched) return;
                // For example, 4 already spent plus a cost of 3 stores 7.
                int spent = CharacterApi.GetCounter(SpentKey) + cost;
                CharacterApi.SetCounter(SpentKey, spent);
                FeatureUi.Notify(kind + " Spell (" + cost + " SP, " + PointsLeft() + " left)");
            }
            catch (Exception e) { TWLog.Debug("[Features] metamagic OnCast failed: " + e.Message); }
        }
    }

    // Pact Magic — Find Familiar: summons a familiar companion.
    internal sealed class FamiliarFeature : ActiveBase
    {
        public override string Id => "pact_familiar";
        public override FeatureKey Key => FeatureKey.Feature1;
        protected override string[] IconNames =>
            new[] { "WolfFang", "TrophyWolf" };

        protected override string ComputeUses() => Frac("pact_familiar", 1);
        /// <summary>
        /// The tile shows as on while the familiar is alive.
        /// </summary>
        public override bool IsOn => Familiar.Alive;

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            bool ok = Familiar.Summon(p, out fail);
            // RepeatLock is used as the cooldown only after a successful summon.
            if (ok) Cool(RepeatLock);
            return ok;
        }
    }

    // Wizard — Arcane Recovery: automatic, runs after a short rest.
    internal sealed class ArcaneRecoveryFeature : ActiveBase
    {
        public override string Id => "arcane_recovery";
        public override FeatureKey Key => FeatureKey.Feature1;
        protected override string[] IconNames =>
            new[] { "Ruby", "Crystal" };

        protected override string ComputeUses() => "auto";

        public override bool TryActivate(Player p, out string fail)
        {
            // Activation always fails with this explanation and never reaches Begin or Cool.
            fail = "Arcane Recovery is automatic: finish a short rest to regain spell points (once a day).";
            return false;
        }
    }

    // Dragonborn — Breath Weapon from the chosen dragon element: one save per
    // target per breath, damage dealt in waves.
    internal sealed class BreathFeature : ActiveBase
    {
        public override string Id => "breath_weapon";
        public override FeatureKey Key => FeatureKey.Racial;
        protected override string[] IconNames =>
            new[] { "SulfurStone", "Thunderstone" };

        protected override string ComputeUses() => Frac("breath_weapon", 1);

        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            // The angle is handed to Collect as a half-angle, measured from the aim direction.
            float range = FeatureCfg.BreathRange.Value;
            float angle = FeatureCfg.BreathAngle.Value;
            Vector3 dir = Targeting.AimDirection(p);
            // This first check measures from the body centre. The waves measure from the mouth
            // when one can be found.
            Collect(p, p.GetCenterPoint(), dir, range, angle, Buf);
            // With no enemy in the cone, the function stops before a use is spent.
            if (Buf.Count == 0)
            {
                fail = "No enemy in the breath cone.";
                return false;
            }
            // Cost only once you're committed to exhaling (the cone is in view).
            if (!CharacterApi.TrySpendFeature("breath_weapon", 1))
            {
                fail = "Breath Weapon is used up until you take a short rest.";
                return false;
            }
            // Fire is used when no element has been chosen.
            string element = CharacterApi.GetChoice(FeatureState.Rec, "dragon_element") ?? "Fire";
            // Level 6+ uses the stronger breath power setting.
            float power = (FeatureState.Level >= 6 ? FeatureCfg.BreathPower6.Value : FeatureCfg.BreathPower1.Value) * FeatureState.Tier(1);
            // Run captures the caster, element, range, angle, full damage and DC once, so every
            // wave of this breath uses the same values.
            var run = new Run
            {
                Caster = p, Type = ElementType(element), Range = range, Angle = angle,
                Full = Scaling.Value(power, p, Skills.SkillType.ElementalMagic),
                Dc = SpellBridge.FeatureDc(p, Skills.SkillType.ElementalMagic)
            };
            // Initial Collect set is reported in the toast while the waves tick.
            int first = Buf.Count;
            // Buf is a shared static list, so it is emptied once its count has been read.
            Buf.Clear();
            float seconds = BreathRules.ClampSeconds(FeatureCfg.BreathSeconds.Value);
            SpellBridge.FxBreath(BreathFx(element), element, seconds, range, angle, dir, p);
            // Tick times at or below zero run at once inside this call. The rest are scheduled
            // through SpellBridge.Schedule.
            float[] ticks = BreathRules.TickTimes(seconds);
            for (int i = 0; i < ticks.Length; i++)
                if (ticks[i] <= 0f) run.Tick(); // first wave right away
                else SpellBridge.Schedule(ticks[i], run.Tick);
            // Skill training happens once per breath, however many waves it has.
            Scaling.Train(p, Skills.SkillType.ElementalMagic, 1f);
            FeatureUi.Toast("Breath Weapon (" + first + (first == 1 ? " target)" : " targets)"));
            Cool(RepeatLock);
            return true;
        }

        /// <summary>
        /// Acid deals Poison damage, and any unknown element deals Fire.
        /// </summary>
        private static DndDamage ElementType(string e)
        {
            switch (e)
            {
                case "Cold": return DndDamage.Cold;
                case "Lightning": return DndDamage.Lightning;
                case "Poison": return DndDamage.Poison;
                case "Acid": return DndDamage.Poison;
                default: return DndDamage.Fire;
            }
        }

        private static string BreathFx(string e)
        {
            var cfg = BreathCfg(e);
            // A non-blank configured effect name wins after trimming. Otherwise each element gets
            // a built-in effect, and Poison and Acid share one.
            if (cfg != null && !string.IsNullOrWhiteSpace(cfg.Value)) return cfg.Value.Trim();
            switch (e)
            {
                case "Cold": return "vfx_dragon_coldbreath";
                case "Lightning": return "fx_chainlightning_hit";
                case "Poison":
                case "Acid": return "fx_BonemawSerpent_poisonbreath";
                default: return "fx_fenring_flames";
            }
        }

        private static ConfigEntry<string> BreathCfg(string e)
        {
            // Any key that is not matched, including the fire key, uses the fire setting.
            switch (BreathRules.ConfigKey(e))
            {
                case "BreathFxCold": return FeatureCfg.BreathFxCold;
                case "BreathFxLightning": return FeatureCfg.BreathFxLightning;
                case "BreathFxPoison": return FeatureCfg.BreathFxPoison;
                default: return FeatureCfg.BreathFxFire;
            }
        }

        // Each wave re-collects the targets in the cone from the current
        // mouth position and aim.
        private sealed class Run
        {
            public Player Caster;
            public DndDamage Type;
            public float Full, Range, Angle;
            /// <summary>
            /// The DC comes from SpellBridge.FeatureDc at activation. Each target's saving throw is
            /// made against it.
            /// </summary>
            public int Dc;
            // One save per creature per breath; later ticks replay the outcome.
            private readonly System.Collections.Generic.Dictionary<int, bool> _saves =
                new System.Collections.Generic.Dictionary<int, bool>();
            /// <summary>
            /// This list is reused by every wave and emptied after each one.
            /// </summary>
            private readonly List<Character> _targets = new List<Character>(16);

            public void Tick()
            {
                // A failing wave is logged at debug level, so the scheduled callback does not
                // throw.
                try
                {
                    Player p = Caster;
                    // A missing or dead caster makes the remaining waves do nothing.
                    if (p == null || p.IsDead()) return;
                    Vector3 origin = p.GetCenterPoint();
                    Vector3 mouth;
                    Vector3 _;
                    bool rotated;
                    // Only the mouth position is used. The other out values from TryMouth are
                    // discarded.
                    if (RaceLooksDriver.TryMouth(p, out mouth, out _, out rotated)) origin = mouth;
                    // Aim is read again each wave, so the cone follows where the player looks
                    // during the breath.
                    Vector3 dir = Targeting.AimDirection(p);
                    Collect(p, origin, dir, Range, Angle, _targets);
                    for (int i = 0; i < _targets.Count; i++)
                    {
                        Character c = _targets[i];
                        if (c == null) continue;
                        // The lambda defers the roll to SaveOnce, which keys results by instance
                        // id in _saves.
                        bool saved = BreathRules.SaveOnce(_saves, c.GetInstanceID(),
                            () => SpellBridge.TargetSaves(Dc, c));
                        // The damage of each wave comes from BreathRules.TickAmount, given the
                        // full amount and the save result. The hit direction points from the
                        // origin to the target.
                        FeatureHit.Elemental(p, c, Type, BreathRules.TickAmount(Full, saved), Skills.SkillType.ElementalMagic,
                            c.GetCenterPoint() - origin);
                    }
                    _targets.Clear();
                }
                catch (Exception e) { TWLog.Debug("[Features] breath tick failed: " + e.Message); }
            }
        }

        // Caller-supplied set is CLEARED by Collect before reuse.
        private static readonly List<Character> Buf = new List<Character>(16);

        /// <summary>
        /// Clears into, gathers characters within range plus 3 of the player, and keeps enemies
        /// that pass the distance, widened angle and line-of-sight tests.
        /// </summary>
        private static void Collect(Player p, Vector3 origin, Vector3 dir, float range, float halfAngle,
            List<Character> into)
        {
            into.Clear();
            List<Character> all = Targeting.Around(p.transform.position, range + 3f);
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (!Targeting.IsEnemy(p, c)) continue;
                Vector3 d = c.GetCenterPoint() - origin;
                float dist = d.magnitude;
                // The target's radius extends the reach. With range 10 and radius 1.5, it is
                // counted up to 11.5 units from the origin.
                if (dist > range + c.GetRadius()) continue;
                // Widen the test by how much of the target's own body the hit
                // point can catch — a tight check at range excluded creatures
                // most of whose volume is in the cone, so the breath read as
                // a tiny beam once the target was off-centre.
                float halfBody = Mathf.Atan2(c.GetRadius(), Mathf.Max(0.1f, dist)) * Mathf.Rad2Deg;
                // Worked example: radius 1 at distance 10 widens the test by atan2(1,10) ≈ 5.7°.
                // With a 30° half-angle, a target 35° off aim passes (35 − 5.7 ≈ 29.3). Distances
                // below 0.1 are clamped.
                if (Vector3.Angle(dir, d) - halfBody > halfAngle) continue;
                // Line of sight runs from the origin to the target's centre, not to its edge.
                if (!Targeting.HasLineOfSight(origin, c.GetCenterPoint())) continue;
                into.Add(c);
            }
        }
    }

    // Stone's Endurance — works by itself when a big hit lands; the tile
    // shows how many uses remain.
    internal sealed class StoneEnduranceTile : ActiveBase
    {
        public override string Id => "stone_endurance";
        public override FeatureKey Key => FeatureKey.Racial;
        protected override string[] IconNames =>
            new[] { "Stone", "ShieldBanded" };

        protected override string ComputeUses() => Frac("stone_endurance", 1);

        public override bool TryActivate(Player p, out string fail)
        {
            // Activation always fails and reports how many uses are ready.
            fail = "Stone's Endurance works by itself when a big hit lands (" + Frac("stone_endurance", 1) + " ready).";
            return false;
        }
    }

    // Hits for feature damage: no skill XP, not dodgeable or blockable.
    internal static class FeatureHit
    {
        /// <summary>
        /// This is the shared hit setup. It raises no skill, cannot be dodged or blocked, and uses
        /// m_point only as a placeholder that callers overwrite.
        /// </summary>
        private static HitData Base(Player p, Skills.SkillType skill, Vector3 dir)
        {
            // A direction shorter than 0.01 (squared length up to 1e-4) cannot be normalized
            // reliably, so it becomes Vector3.forward.
            var hit = new HitData
            {
                m_point = Vector3.zero,
                m_dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward,
                m_skill = skill,
                m_skillRaiseAmount = 0f,
                m_skillLevel = p.GetSkillLevel(skill),
                m_ranged = true,
                m_dodgeable = false,
                m_blockable = false,
                m_hitType = HitData.HitType.PlayerHit
            };
            hit.SetAttacker(p);
            return hit;
        }

        public static void Elemental(Player p, Character target, DndDamage type, float amount,
            Skills.SkillType skill, Vector3 dir)
        {
            // Null or dead targets and amounts of zero or less are skipped, so no empty hit is
            // sent.
            if (target == null || target.IsDead() || amount <= 0f) return;
            var hit = Base(p, skill, dir);
            hit.m_point = target.GetCenterPoint();
            // SpellBridge.SetDamage fills the damage for the given element into the hit's damage
            // struct.
            SpellBridge.SetDamage(ref hit.m_damage, type, amount);
            target.Damage(hit);
        }

        public static void Radiant(Player p, Character target, float amount, Skills.SkillType skill)
        {
            if (target == null || target.IsDead() || amount <= 0f) return;
            // The push direction runs from the player's position to the target's position.
            var hit = Base(p, skill, target.transform.position - p.transform.position);
            hit.m_point = target.GetCenterPoint();
            SpellBridge.SetRadiant(ref hit.m_damage, amount);
            target.Damage(hit);
        }
    }
    // Wild Shape visual: the player's own body hides and a copy of the
    // creature (mesh + skin weights + Animator + LODGroup, all remapped to the
    // copy's own bones) appears in its place; every tick drives the
    // creature's animator parameters from the player's motion and form state.
    internal sealed class BeastVisual : IDisposable
    {
        /// <summary>
        /// Stores each hidden renderer's original forceRenderingOff value, so Dispose can restore
        /// exactly what was there before.
        /// </summary>
        private readonly Dictionary<Renderer, bool> _humanRenderers = new Dictionary<Renderer, bool>();
        private Player _player;
        private GameObject _root, _human;
        /// <summary>
        /// Time after which Tick hides the human renderers again.
        /// </summary>
        private float _refresh;
        private Animator _anim;
        /// <summary>
        /// Names of parameters the copied controller really has, so Tick only sets parameters that
        /// exist.
        /// </summary>
        private readonly HashSet<string> _floats = new HashSet<string>(), _bools = new HashSet<string>();
        /// <summary>
        /// The last attack value seen. A change fires _trigger.
        /// </summary>
        private int _attack;
        /// <summary>
        /// The first trigger parameter whose name starts with "attack", or null if there is none.
        /// </summary>
        private string _trigger;

        // The prefab's visual: the character's visual, its Visual child, or a
        // bird's flying/landed model (the prefab itself if the bird has none).
        internal static GameObject PrefabVisual(GameObject prefab)
        {
            // The order of checks is: the Character's visual, a child named "Visual", the bird's
            // flying model, its landed model, then the bird prefab itself. A prefab that is none
            // of these returns null.
            if (prefab == null) return null;
            GameObject c = prefab.GetComponent<Character>()?.GetVisual();
            if (c != null) return c;
            GameObject v = prefab.transform.Find("Visual")?.gameObject;
            if (v != null) return v;
            RandomFlyingBird b = prefab.GetComponent<RandomFlyingBird>();
            if (b == null) return null;
            if (b.m_flyingModel != null) return b.m_flyingModel;
            return b.m_landedModel != null ? b.m_landedModel : prefab;
        }

        internal static BeastVisual Create(Player p, string prefab)
        {
            // Without a scene instance the source is null, so the visual is null and a warning is
            // logged.
            GameObject source = ZNetScene.instance?.GetPrefab(prefab);
            // Bird prefabs are exempt from the animation-controller requirement checked below.
            bool birdWithoutClipView = source != null && source.GetComponent<RandomFlyingBird>() != null;
            GameObject visual = PrefabVisual(source);
            if (visual == null || p.GetVisual() == null)
            {
                TWLog.Warn("[WildShape] no visual for '" + prefab + "' (prefab: " +
                    (visual == null ? "no Visual child" : "ok") + ", player: " + (p.GetVisual() == null ? "no visual" : "ok") + ")");
                return null;
            }
            // The player's current visual is kept as _human, so HideHuman and Dispose know which
            // renderers to touch.
            var v = new BeastVisual { _player = p, _human = p.GetVisual() };
            // Any failure during the build is logged and Dispose removes the partial copy, so the
            // caller gets null and the player stays visible.
            try
            {
                v._root = new GameObject("TW_BeastVisual");
                v._root.SetActive(false); // clone on inactive, animator before activation
                // Parenting with worldPositionStays false places the copy at the player's origin.
                v._root.transform.SetParent(p.transform, false);
                var map = new Dictionary<Transform, Transform>();
                var renders = new Dictionary<Renderer, Renderer>();
                // map ties each source transform to its copy. Every renderer, LOD and animator
                // lookup below depends on it.
                CopyTree(visual.transform, v._root.transform, map);
                foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
                {
                    // Every renderer under the visual was copied by CopyTree, so this lookup finds
                    // its transform.
                    GameObject go = map[r.transform].gameObject;
                    Renderer made;
                    if (r is SkinnedMeshRenderer s)
                    {
                        var smr = go.AddComponent<SkinnedMeshRenderer>();
                        smr.sharedMesh = s.sharedMesh;
                        smr.localBounds = s.localBounds;
                        // Updating while off screen keeps the bounds of the animated mesh current.
                        smr.updateWhenOffscreen = true;
                        // Bones are remapped onto the copied skeleton. A bone outside the copied
                        // tree becomes null.
                        smr.bones = Array.ConvertAll(s.bones, b => b != null && map.TryGetValue(b, out Transform tb) ? tb : null);
                        smr.rootBone = s.rootBone != null && map.TryGetValue(s.rootBone, out Transform tr) ? tr : null;
                        for (int i = 0; s.sharedMesh != null && i < s.sharedMesh.blendShapeCount; i++)
                            smr.SetBlendShapeWeight(i, s.GetBlendShapeWeight(i));
                        made = smr;
                    }
                    else if (r is MeshRenderer)
                    {
                        MeshFilter f = r.GetComponent<MeshFilter>();
                        // A MeshRenderer without a MeshFilter has nothing to draw, so it is
                        // skipped.
                        if (f == null) continue;
                        go.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                        made = go.AddComponent<MeshRenderer>();
                    }
                    else continue;
                    made.sharedMaterials = r.sharedMaterials;
                    made.shadowCastingMode = r.shadowCastingMode;
                    renders[r] = made;
                }
                foreach (LODGroup source2 in visual.GetComponentsInChildren<LODGroup>(true))
                {
                    // The LOD renderer lists point to the copies. A renderer that was skipped
                    // above becomes a null entry.
                    LODGroup made = map[source2.transform].gameObject.AddComponent<LODGroup>();
                    LOD[] lods = source2.GetLODs();
                    for (int i = 0; i < lods.Length; i++)
                        lods[i].renderers = Array.ConvertAll(lods[i].renderers,
                            r => r != null && renders.TryGetValue(r, out Renderer copy) ? copy : null);
                    made.SetLODs(lods);
                    made.localReferencePoint = source2.localReferencePoint;
                    made.size = source2.size;
                    made.fadeMode = source2.fadeMode;
                }
                // Only the first Animator found is copied.
                Animator sourceAnimator = visual.GetComponentInChildren<Animator>(true);
                if (sourceAnimator != null)
                {
                    v._anim = map[sourceAnimator.transform].gameObject.AddComponent<Animator>();
                    v._anim.avatar = sourceAnimator.avatar;
                    v._anim.runtimeAnimatorController = sourceAnimator.runtimeAnimatorController;
                    // Root motion is off so animation never moves the copy away from the player;
                    // events are off so clip events are not dispatched.
                    v._anim.applyRootMotion = false;
                    v._anim.fireEvents = false;
                    v._anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                }
                // Throwing here sends the build to the catch, which disposes the copy. A bird may
                // pass without a controller.
                if (v._root.GetComponentInChildren<Renderer>(true) == null ||
                    (!birdWithoutClipView && (v._anim == null || v._anim.runtimeAnimatorController == null)))
                    throw new InvalidOperationException("Native beast needs both a mesh and an animation controller.");
                v._root.SetActive(true);
                if (v._anim != null && v._anim.runtimeAnimatorController != null)
                {
                    // After activation, Rebind and a zero-length Update put the animator on the
                    // new hierarchy and pose it before the parameters are read.
                    v._anim.Rebind();
                    v._anim.Update(0f);
                    foreach (AnimatorControllerParameter p2 in v._anim.parameters)
                    {
                        if (p2.type == AnimatorControllerParameterType.Float) v._floats.Add(p2.name);
                        if (p2.type == AnimatorControllerParameterType.Bool) v._bools.Add(p2.name);
                        // Only the first trigger whose name starts with "attack" is kept.
                        if (p2.type == AnimatorControllerParameterType.Trigger && p2.name.StartsWith("attack", StringComparison.Ordinal)
                            && v._trigger == null) v._trigger = p2.name;
                    }
                }
                else v._anim = null;
                v.HideHuman();
                return v;
            }
            catch (Exception e) { TWLog.Warn("[WildShape] native visual failed: " + e); v.Dispose(); return null; }
        }

        // Structure-only clone of the transform hierarchy; renderers, LODs
        // and the animator are recreated by Create.
        private static void CopyTree(Transform source, Transform parent, Dictionary<Transform, Transform> map)
        {
            // Recurses depth-first, copying the local transform and activeSelf so the copy matches
            // the source's shape and active state.
            Transform t = new GameObject(source.name).transform;
            t.SetParent(parent, false);
            t.localPosition = source.localPosition;
            t.localRotation = source.localRotation;
            t.localScale = source.localScale;
            t.gameObject.SetActive(source.gameObject.activeSelf);
            map[source] = t;
            foreach (Transform child in source) CopyTree(child, t, map);
        }

        // Per-frame: locomotion and attack pulses flow through; the human
        // renderers are (re-)hidden periodically since any equipment swap
        // re-enables a humanoid visual.
        internal void Tick(int attack, bool flying = false, bool swimming = false)
        {
            // Every 0.25 seconds, renderers that were re-enabled or newly added to the human
            // visual are hidden again.
            if (Time.time >= _refresh) { _refresh = Time.time + 0.25f; HideHuman(); }
            if (_anim == null || _player == null) return;
            // Velocity is turned into player-local axes: z is forward and x is sideways. Running
            // forward at 4 gives forward_speed 4, sideway_speed 0 and speed 4.
            Vector3 local = _player.m_body != null ? _player.transform.InverseTransformDirection(_player.m_body.linearVelocity) : Vector3.zero;
            if (_floats.Contains("forward_speed")) _anim.SetFloat("forward_speed", local.z);
            if (_floats.Contains("sideway_speed")) _anim.SetFloat("sideway_speed", local.x);
            if (_floats.Contains("speed")) _anim.SetFloat("speed", new Vector2(local.x, local.z).magnitude);
            // The threshold of 0.1 on squared speed counts as moving above about 0.32 units per
            // second.
            if (_bools.Contains("moving")) _anim.SetBool("moving", local.sqrMagnitude > 0.1f);
            if (_bools.Contains("inWater")) _anim.SetBool("inWater", swimming);
            if (_bools.Contains("flying")) _anim.SetBool("flying", flying);
            if (_bools.Contains("onGround")) _anim.SetBool("onGround", !flying && !swimming);
            // attack acts as a counter. Any change fires the trigger once, and passing the same
            // value again does nothing.
            if (attack != _attack)
            {
                _attack = attack;
                if (_trigger != null) _anim.SetTrigger(_trigger);
            }
        }

        private void HideHuman()
        {
            if (_human == null) return;
            foreach (Renderer r in _human.GetComponentsInChildren<Renderer>(true))
            {
                // Only the first state seen is recorded, so later hides never store true as the
                // original value.
                if (!_humanRenderers.ContainsKey(r)) _humanRenderers[r] = r.forceRenderingOff;
                r.forceRenderingOff = true;
            }
        }

        public void Dispose()
        {
            // Destroying the root removes every copied renderer, LOD and the animator together.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            // Renderers destroyed in the meantime are skipped. The others get back their recorded
            // state.
            foreach (var kv in _humanRenderers) if (kv.Key != null) kv.Key.forceRenderingOff = kv.Value;
            _humanRenderers.Clear();
            _root = null;
            _human = null;
        }
    }
}
