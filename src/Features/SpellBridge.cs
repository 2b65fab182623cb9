/*
 * Gives feature code one static surface over the spell engine for status handles, icons, saves and
 * save DCs, effects, scheduling, damage mapping and spell lookup, each a one-line pass-through.
 * Its only logic is that the character-based effect calls return silently when a needed character
 * is null. Trailing engine arguments that features never vary are fixed here, such as the 0f
 * passed to OneShot and Stop and the null passed to Schedule.
 */
using System;
using System.Collections.Generic;
using FennoTia.Core;
using FennoTia.Spells;
using UnityEngine;

namespace FennoTia.Features
{
    /// <summary>
    /// Thin surface the feature set uses to cast. Everything here delegates to the
    /// spell engine; saves, rounding and caps are theirs.
    /// </summary>
    internal static class SpellBridge
    {
        /// <summary>
        /// These are static readonly copies of the engine's status handles, read once when the
        /// class is first used, so feature code can apply or test these states through this class.
        /// </summary>
        public static readonly int HAsleep = SpellStatus.H_Asleep;
        public static readonly int HIncapacitated = SpellStatus.H_Incap;
        public static readonly int HFrightened = SpellStatus.H_Frightened;

        public static Sprite IconByName(string name) => SpellEngine.IconByName(name);

        public static bool TargetSaves(int dc, Character target) => SpellMath.TargetSaves(dc, target);
        public static float SaveChance(int dc, Character target) => SpellMath.SaveChance(dc, target);

        /// <summary>Save DC for a feature, from the spell engine's rule for the given skill.</summary>
        public static int FeatureDc(Player p, Skills.SkillType skill) => SpellEngine.SpellDcFor(p, skill);

        public static void Frighten(Character target, float seconds, int dc)
        {
            // Frightened goes through the same status call that spells use and carries the DC that
            // is passed in.
            SpellStatus.Apply(target, SpellStatus.H_Frightened, seconds, dc, 0);
        }

        public static void FxOneShot(string prefab, Vector3 pos, Vector3 dir = default, float scale = 1f) =>
            SpellFx.OneShot(prefab, pos, dir, scale, 0f);

        /// <summary>Heal effect from the caster to the target.</summary>
        public static void FxHeal(string id, Character caster, Character target)
        {
            if (caster == null || target == null) return;
            // The self-cast flag given to ArrivalSeconds is true only when the caster and the
            // target are the same character.
            HealFx.Target(caster, target, id, HealFxRules.VanillaFlash(id, null),
                0f, HealFx.ArrivalSeconds(target == caster));
        }

        public static void FxFollow(string prefab, string key, float scale, float seconds,
            Character on, float height = 1f)
        {
            if (on == null) return;
            // The character is handed to the engine by its ZDO id, not as the object.
            SpellFx.Follow(prefab, key, scale, seconds, on.GetZDOID(), height);
        }

        public static void FxBreath(string prefab, string element, float seconds, float range,
            float halfAngle, Vector3 aim, Character caster)
        {
            if (caster == null) return;
            SpellFx.Breath(prefab, element, seconds, range, halfAngle, aim, caster.GetZDOID());
        }

        public static void Schedule(float delay, Action fn) => SpellRunner.Schedule(delay, fn, null);

        public static void FxStop(string key) => SpellFx.Stop(key, 0f);

        public static bool InMagicalDarkness(Vector3 pos) => SpellFx.InDarkness(pos);

        /// <summary>Radiant damage into a damage block, through the spell damage mapping.</summary>
        public static void SetRadiant(ref HitData.DamageTypes d, float amount)
        {
            float extra = 0f;
            // The mapping can write a leftover amount into extra. This wrapper starts it at zero
            // and does not return it, so callers see only what lands in d.
            SpellMath.SetDamage(ref d, DndDamage.Radiant, amount, ref extra);
        }

        public static void SetDamage(ref HitData.DamageTypes d, DndDamage type, float amount)
        {
            float extra = 0f;
            SpellMath.SetDamage(ref d, type, amount, ref extra);
        }

        public static SpellDef Spell(string id) => SpellEngine.Get(id);

        /// <summary>Spell ids the feature set casts as a single-target pick.</summary>
        public static readonly HashSet<string> SingleTarget = new HashSet<string>
        {
            "fire_bolt", "produce_flame", "chill_touch", "guiding_bolt", "shocking_grasp",
            "acid_splash", "sacred_flame", "vicious_mockery", "cure_wounds", "healing_word",
            "shield_of_faith", "invisibility", "barkskin", "haste", "hold_person",
        };
    }
}
