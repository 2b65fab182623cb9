/*
 * Defines the druid beast forms and the static state around them. A form is active when the local
 * player's ZDO holds, under FormKey, an id that matches an entry in Forms. The WildShapeDriver
 * component on the player exposes the form's Hp and MaxHp. Init must run before any config entry
 * is read; it binds the synced settings and registers a damage hook that, while a form is active,
 * replaces damage to the local player with what the driver's Absorb returns. WildShapeFeature
 * toggles: activating in a form reverts it, and otherwise opens the form picker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using FennoTia.Core;
using FennoTia.Rules;
using FennoTia.Spells;
using UnityEngine;

namespace FennoTia.Features
{
    /// <summary>A druid Wild Shape form.</summary>
    internal sealed class BeastForm
    {
        /// <summary>
        /// Level is passed to the shaping and tier rules, and Power is the base value that Scale
        /// multiplies.
        /// </summary>
        internal string Id, Name, Prefab;
        internal int Level;
        internal float Health, Power, Speed, Interval, Eye;
        internal bool Jump, Fly, Swim, Ranged, Heavy;
    }

    internal static class WildShape
    {
        internal const string FormKey = "TW_beast", SeenKey = "wild_shape_seen", FlightKey = FormKey + "Fly";
        internal static ConfigEntry<float> Duration, HealthScale, DamageScale, FlightStamina,
            FlightSpeed, FlightMaxHeight, NeckSwim, SpitRange;
        /// <summary>
        /// Ids must be unique because Find returns the first match, and the id is what gets matched
        /// against the ZDO string and the seen list.
        /// </summary>
        internal static readonly BeastForm[] Forms =
        {
            new BeastForm { Id="deer", Name="Deer", Prefab="Deer", Level=2, Health=60, Power=0, Speed=1.35f, Interval=1.2f, Eye=1.5f, Jump=true },
            new BeastForm { Id="boar", Name="Boar", Prefab="Boar", Level=2, Health=100, Power=40, Speed=1, Interval=1.1f, Eye=0.8f },
            new BeastForm { Id="gull", Name="Gull", Prefab="Seagal", Level=4, Health=45, Power=0, Speed=1, Interval=1.2f, Eye=1, Fly=true },
            new BeastForm { Id="neck", Name="Neck", Prefab="Neck", Level=2, Health=80, Power=30, Speed=1, Interval=1, Eye=0.6f, Swim=true },
            new BeastForm { Id="wolf", Name="Wolf", Prefab="Wolf", Level=7, Health=160, Power=60, Speed=1.25f, Interval=0.9f, Eye=1, Jump=true },
            new BeastForm { Id="bear", Name="Bear", Prefab="Bjorn", Level=7, Health=260, Power=90, Speed=0.95f, Interval=1.4f, Eye=1.6f, Heavy=true },
            new BeastForm { Id="drake", Name="Drake", Prefab="Hatchling", Level=7, Health=120, Power=45, Speed=1, Interval=1.5f, Eye=1.1f, Ranged=true },
            new BeastForm { Id="lox", Name="Lox", Prefab="Lox", Level=7, Health=340, Power=100, Speed=0.9f, Interval=1.5f, Eye=2, Heavy=true },
        };
        internal static WildShapeDriver Local => Player.m_localPlayer?.GetComponent<WildShapeDriver>();
        internal static BeastForm Find(string id) => Array.Find(Forms, f => f.Id == id);
        /// <summary>
        /// A player with no valid network view, or whose stored id matches no form, counts as not
        /// in a form.
        /// </summary>
        internal static bool Active(Player p) => p != null && p.m_nview != null && p.m_nview.IsValid() &&
            Find(p.m_nview.GetZDO().GetString(FormKey, "")) != null;
        internal static void Init()
        {
            Duration = TWConfig.Bind("WildShape", "DurationSeconds", 600f, "Maximum form duration; forms end on logout, death, teleport or swimming.", new AcceptableValueRange<float>(10, 3600), synced: true);
            HealthScale = TWConfig.Bind("WildShape", "HealthMultiplier", 1f, "Beast HP multiplier before tier, Blood Magic and MAG scaling.", new AcceptableValueRange<float>(.1f, 10), synced: true);
            DamageScale = TWConfig.Bind("WildShape", "DamageMultiplier", 1f, "Natural attack multiplier before tier, Blood Magic and MAG scaling.", new AcceptableValueRange<float>(.1f, 10), synced: true);
            FlightStamina = TWConfig.Bind("WildShape", "FlightStaminaPerSecond", 12f, "Stamina the Gull form uses per second while flying (doubled while running). Flight ends when stamina runs out.", new AcceptableValueRange<float>(0, 50), synced: true);
            FlightSpeed = TWConfig.Bind("WildShape", "FlightSpeed", 7f, "Gull form flying speed in metres per second (running is 1.7 times faster).", new AcceptableValueRange<float>(1, 30), synced: true);
            FlightMaxHeight = TWConfig.Bind("WildShape", "FlightMaxHeight", 12f, "Highest the Gull form can fly above the ground or a building, in metres, so cliffs and walls still block it. 0 = no limit.", new AcceptableValueRange<float>(0, 100), synced: true);
            NeckSwim = TWConfig.Bind("WildShape", "NeckSwimSpeedMultiplier", 2.5f, "Swim speed multiplier while in Neck form.", new AcceptableValueRange<float>(1, 6), synced: true);
            SpitRange = TWConfig.Bind("WildShape", "DrakeSpitRange", 20f, "Range of the Drake form's frost spit in metres.", new AcceptableValueRange<float>(5, 60), synced: true);
            DamagePipeline.AddFinal(450, "tw.wild_shape.hp", Damage);
        }
        /// <summary>
        /// Parses the comma-separated ids stored under SeenKey. A null record, null choices or a
        /// missing key gives an empty set, and empty entries such as those in ",wolf," are dropped.
        /// Matching is ordinal, so it is case-sensitive.
        /// </summary>
        internal static HashSet<string> Seen(CharacterRecord r) { string s = ""; r?.Choices?.TryGetValue(SeenKey, out s); return new HashSet<string>((s ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal); }
        internal static bool Eligible(CharacterRecord r, BeastForm form) => r != null && form != null && MountainRules.CanShape(r.Class == ClassId.Druid, r.Level, CharacterApi.LevelCap(), form.Level, Seen(r).Contains(form.Id));
        /// <summary>
        /// Power is multiplied by three factors: the tier scale of the local record's level (1 if
        /// there is no record) against the form's level, a factor from the player's Blood Magic
        /// skill, and a factor from the local character's MAG modifier.
        /// </summary>
        internal static float Scale(Player p, BeastForm f, float power) => power * Scaling.TierScale(CharacterApi.Local?.Level ?? 1, f.Level) * Scaling.Factor(p.GetSkillLevel(Skills.SkillType.BloodMagic)) * SpellMath.MagFactor(CharacterApi.Mod(CharacterApi.Local, Stat.MAG));
        private static void Damage(Character c, HitData hit, ref float total)
        {
            // Only damage to the local player is replaced, and only while a form is active, the
            // driver exists and total is positive. Otherwise total is left as it was.
            if (c != Player.m_localPlayer || !Active(Player.m_localPlayer) || Local == null || total <= 0) return;
            total = Local.Absorb(total);
        }
    }

    internal sealed class WildShapeFeature : ActiveBase
    {
        public override string Id => "wild_shape";
        public override FeatureKey Key => FeatureKey.Feature2;
        protected override string[] IconNames => new[] { "TrophyWolf", "WolfPelt" };
        /// <summary>
        /// In a form, the text shows current over maximum form HP, each rounded up, so 86.2 of 120
        /// shows as 87/120 HP. Outside a form it falls back to Frac for this feature.
        /// </summary>
        protected override string ComputeUses() => WildShape.Active(Player.m_localPlayer) && WildShape.Local != null
            ? Mathf.CeilToInt(WildShape.Local.Hp) + "/" + Mathf.CeilToInt(WildShape.Local.MaxHp) + " HP" : Frac(Id, 2);
        public override bool IsOn => WildShape.Active(Player.m_localPlayer);
        public override bool TryActivate(Player p, out string fail)
        {
            if (!Begin(p, out fail)) return false;
            // Activating while already in a form reverts instead of opening the picker. Both paths
            // start the RepeatLock cooldown and return success, and the form itself is chosen in
            // the picker.
            if (WildShape.Active(p)) { WildShape.Local?.Revert(); Cool(RepeatLock); return true; }
            UI.WildShapePicker.Open(); Cool(RepeatLock); return true;
        }
    }
}
