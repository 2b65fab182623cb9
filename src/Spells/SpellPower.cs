using System;
using System.Globalization;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>
    /// Pure spell numbers. A spell's value comes from its dice points (count x sides, so five
    /// eight-sided dice are 40 points) times a power per point and the caster's tier; the skill
    /// factor then takes it from Floor at skill 0 to the full value at skill 100.
    /// </summary>
    public static class SpellPower
    {
        /// <summary>
        /// The value at skill 100, before the MAG and class factors: (dice points + x) x perPoint
        /// x tier. x adds points (0 at every current caller). Healing spells add the MAG modifier
        /// in points, as 5e adds it to a heal. A spell without dice has no value (0).
        /// </summary>
        public static float Power(SpellDef s, float x, int magMod, float perPoint, float tier)
        {
            if (s == null || s.DiceCount <= 0 || s.DiceSides <= 0) return 0f;
            float points = DicePoints(s) + x;
            if (s.DamageType == DndDamage.Healing) points += magMod;
            return Mathf.Max(0f, points) * perPoint * tier;
        }

        /// <summary>Floor at skill 0, rising evenly to 1 at skill 100 (the curve of
        /// Scaling.Factor, with the floor given).</summary>
        public static float SkillFactor(float skill, float floor)
        {
            return floor + (1f - floor) * Mathf.Clamp01(skill / 100f);
        }

        /// <summary>
        /// Creature HP that Sleep puts to sleep: dice points x HP per point x tier x skill factor.
        /// A first-level cast has 40 points; at 3 HP per point that is 120 HP before tier and skill.
        /// </summary>
        public static float SleepPool(SpellDef s, float hpPerPoint, float tier, float skillFactor)
        {
            if (s == null) return 0f;
            return DicePoints(s) * hpPerPoint * tier * skillFactor;
        }

        /// <summary>The span a value covers from skill 0 to skill 100, e.g. "10–25".</summary>
        public static string Range(float power, float floor)
        {
            return Whole(power * floor) + "–" + Whole(power);
        }

        /// <summary>
        /// Durations grow with skill too, half as steeply as power: from halfway between the skill
        /// floor and 1 at skill 0 (0.7 at the home floor of 0.4) to 1 at skill 100.
        /// </summary>
        public static float DurationFactor(float skill)
        {
            return SkillFactor(skill, (1f + Scaling.Floor) / 2f);
        }

        /// <summary>Eldritch Blast beams by character level, as in 5e: one, then one more at
        /// levels 5, 11 and 17.</summary>
        public static int EldritchBeams(int characterLevel)
        {
            int beams = 1;
            if (characterLevel >= 5) beams++;
            if (characterLevel >= 11) beams++;
            if (characterLevel >= 17) beams++;
            return beams;
        }

        /// <summary>Spell save DC: the 5e 8 + proficiency + MAG modifier, plus the skill bonus.</summary>
        public static int SaveDc(int proficiency, int mod, float skillLevel)
        {
            return 8 + proficiency + mod + DcSkillBonus(skillLevel);
        }

        /// <summary>One point of DC per 20 skill levels: +0 at skill 0 up to +5 at skill 100.</summary>
        public static int DcSkillBonus(float skillLevel)
        {
            return Mathf.FloorToInt(Mathf.Clamp(skillLevel, 0f, 100f) / 20f);
        }

        private static float DicePoints(SpellDef s)
        {
            return s.DiceCount > 0 && s.DiceSides > 0 ? s.DiceCount * s.DiceSides : 0f;
        }

        private static string Whole(float v)
        {
            // Rounded as SpellText rounds its numbers; negative values show as 0.
            return Math.Max(0, (int)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
        }
    }
}
