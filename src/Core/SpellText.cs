/*
 * Turns each spell's prose template into its displayed description. Init saves the raw prose per
 * spell id and composes it once with the default numbers. Refresh later recomposes every spell in
 * SpellData.All from that saved prose using new tunables, so a spell not passed to Init is
 * recomposed from an empty string. Compose fills the {pow}, {heal}, {pool}, {dur}, {root}, {rad}
 * and {rng} placeholders. It then appends a damage, heal or sleep line and a "Grows with" skill
 * line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using FennoTia.Spells;

namespace FennoTia.Core
{
    /// <summary>The numbers a spell description is computed from.</summary>
    public struct SpellTextNumbers
    {
        public float Floor;
        public float CantripPerPoint;
        public float PerPoint;
        public float Tier;
        public float Bonus;
        public int MagMod;
        public float SleepHpPerPoint;
        public float RootSeconds;
        /// <summary>
        /// Skill drives both the skill factor on power and the duration factor. Home leaves it at
        /// 0.
        /// </summary>
        public float Skill;
        /// <summary>
        /// When set, Value replaces the computed power times skill factor as the shown amount, and
        /// Pool replaces the computed sleep pool.
        /// </summary>
        public float? Value;
        public float? Pool;

        /// <summary>
        /// These are the default tunables used by Init and copied as the base in Refresh. Skill,
        /// Value and Pool stay at 0 or null.
        /// </summary>
        public static SpellTextNumbers Home
        {
            get
            {
                return new SpellTextNumbers
                {
                    CantripPerPoint = 2.5f,
                    Floor = 0.4f,
                    PerPoint = 4f,
                    Tier = 1f,
                    Bonus = 1f,
                    MagMod = 0,
                    SleepHpPerPoint = 3f,
                    RootSeconds = 12f
                };
            }
        }
    }

    /// <summary>Builds spell descriptions from their prose, filling in power,
    /// durations, radius and range.</summary>
    public static class SpellText
    {
        private const string Dash = "–";

        private static readonly Dictionary<string, string> ProseById = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Matches a {pow} or {heal} placeholder at the very end of the text, right after a
        /// sentence-ending character, with an optional " per beam" suffix. For example, "Hurls a
        /// bolt. {pow} per beam." is cut to "Hurls a bolt." and yields "Damage: 12 fire per beam."
        /// </summary>
        private static readonly Regex TrailingPower = new Regex(
            @"(?<=[.!?)])\s+\{(?:pow|heal)\}(?<suffix>\s+per beam)?\.?\s*$", RegexOptions.Compiled);

        public static void Init(IEnumerable<SpellDef> defs)
        {
            foreach (SpellDef def in defs)
            {
                // The raw prose is saved before Description is overwritten, because Refresh needs
                // the unfilled template.
                ProseById[def.Id] = def.Description ?? "";
                def.Description = Compose(def, def.Description, SpellTextNumbers.Home);
            }
        }

        /// <summary>
        /// The cantripPerPoint default of 2.5 equals the Home value.
        /// </summary>
        public static void Refresh(float floor, float perPoint, float sleepHpPerPoint, float rootSeconds, float cantripPerPoint = 2.5f)
        {
            SpellTextNumbers numbers = SpellTextNumbers.Home;
            numbers.CantripPerPoint = cantripPerPoint;
            numbers.Floor = floor;
            numbers.PerPoint = perPoint;
            numbers.SleepHpPerPoint = sleepHpPerPoint;
            numbers.RootSeconds = rootSeconds;
            foreach (SpellDef def in SpellData.All)
            {
                def.Description = Compose(def, Prose(def.Id), numbers);
            }
        }

        public static string Prose(string id)
        {
            string prose;
            if (id == null || !ProseById.TryGetValue(id, out prose))
            {
                return "";
            }
            return prose;
        }

        public static string SkillName(SpellSkill s)
        {
            switch (s)
            {
                case SpellSkill.Faith:
                    return "Faith";
                case SpellSkill.Elemental:
                    return "Elemental Magic";
                default:
                    return "Blood Magic";
            }
        }

        public static string DamageName(DndDamage d)
        {
            return d == DndDamage.Healing ? "HP" : d.ToString().ToLowerInvariant();
        }

        public static string Compose(SpellDef s, string prose, SpellTextNumbers n)
        {
            if (s == null)
            {
                return prose ?? "";
            }
            string text = prose ?? "";
            // mage_armor is returned as written, with no placeholders filled and no extra lines.
            if (s.Id == "mage_armor")
            {
                return text;
            }

            bool hasDice = s.DiceCount > 0 && s.DiceSides > 0;
            bool healing = s.DamageType == DndDamage.Healing;
            float skillFactor = SpellPower.SkillFactor(n.Skill, n.Floor);
            // Level-0 spells scale with CantripPerPoint and all others with PerPoint. The Bonus
            // multiplier applies to both.
            float power = SpellPower.Power(s, 0f, n.MagMod, s.Level == 0 ? n.CantripPerPoint : n.PerPoint, n.Tier) * n.Bonus;
            string amount = Whole(n.Value ?? power * skillFactor) + " " + DamageName(s.DamageType);
            string powerLine = null;

            // A trailing placeholder takes precedence over inline ones. If there is neither, a
            // dice spell other than sleep still gets a power line.
            Match trailing = TrailingPower.Match(text);
            if (trailing.Success)
            {
                text = text.Substring(0, trailing.Index);
                powerLine = PowerLine(healing, amount + trailing.Groups["suffix"].Value);
            }
            else if (text.Contains("{pow}") || text.Contains("{heal}"))
            {
                if (healing)
                {
                    // The longer "to heal {pow}" pattern must be replaced before "heal {pow}",
                    // otherwise the shorter pattern would consume it and leave a stray "to".
                    text = Regex.Replace(text, @"to heal \{(?:pow|heal)\}", "to restore health");
                    text = Regex.Replace(text, @"heal \{(?:pow|heal)\}", "are healed");
                    text = text.Replace("{pow}", amount).Replace("{heal}", amount);
                    powerLine = PowerLine(true, amount);
                }
                else
                {
                    text = text.Replace("{pow}", amount).Replace("{heal}", amount);
                }
            }
            else if (hasDice && s.Id != "sleep")
            {
                powerLine = PowerLine(healing, amount);
            }

            // The sleep-pool line replaces any power line chosen above.
            if (s.Id == "sleep" || text.Contains("{pool}"))
            {
                float pool = n.Pool ?? SpellPower.SleepPool(s, n.SleepHpPerPoint, n.Tier, skillFactor);
                text = text.Replace("{pool}", Whole(pool));
                powerLine = "Puts to sleep: " + Whole(pool) + " HP of creatures.";
            }

            text = text.Replace("{dur}", DurationText(s.Duration, n.Skill));
            text = text.Replace("{root}", DurationText(n.RootSeconds, n.Skill));
            text = text.Replace("{rad}", Metres(s.Radius));
            text = text.Replace("{rng}", Metres(s.Range));

            StringBuilder sb = new StringBuilder(text.Trim());
            // A closing parenthesis counts as ending punctuation, so "(see below)" gets no extra
            // period.
            if (sb.Length > 0 && ".!?)".IndexOf(sb[sb.Length - 1]) < 0)
            {
                sb.Append('.');
            }
            // The "Grows with" sentence is skipped whenever the prose already says "grow" in any
            // case. If there is also no power line, nothing follows the description.
            bool mentionsGrowth = text.IndexOf("grow", StringComparison.OrdinalIgnoreCase) >= 0;
            if (powerLine != null || !mentionsGrowth)
            {
                sb.Append('\n');
                if (powerLine != null)
                {
                    sb.Append(powerLine);
                }
                if (!mentionsGrowth)
                {
                    sb.Append(powerLine != null ? " " : "").Append("Grows with ").Append(SkillName(s.Skill)).Append('.');
                }
            }
            return sb.ToString();
        }

        private static string PowerLine(bool healing, string pow)
        {
            return (healing ? "Heals: " : "Damage: ") + pow + ".";
        }

        private static string Whole(float v)
        {
            // Math.Round uses banker's rounding, so 2.5 shows as "2" and 3.5 as "4". Negative
            // values show as "0".
            return Math.Max(0, (int)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
        }

        public static string Range(float power, float floor)
        {
            return SpellPower.Range(power, floor);
        }

        /// <summary>
        /// Zero or negative durations read "an instant". After skill scaling, values under 90 s
        /// print in seconds, under 5400 s in minutes, and above that in hours. For example, 600 s
        /// becomes "10 min" and 7200 s becomes "2 h".
        /// </summary>
        public static string DurationText(float baseSeconds, float skill = 0f)
        {
            if (baseSeconds <= 0f)
            {
                return "an instant";
            }
            float seconds = baseSeconds * SpellPower.DurationFactor(skill);
            if (seconds < 90f)
            {
                return Fmt(seconds, 1f) + " s";
            }
            if (seconds < 5400f)
            {
                return Fmt(seconds, 60f) + " min";
            }
            return Fmt(seconds, 3600f) + " h";
        }

        private static string Fmt(float v, float unit)
        {
            return (v / unit).ToString("0.#", CultureInfo.InvariantCulture);
        }

        public static string Metres(float m)
        {
            // Up to two decimals are kept, so 2.5 shows as "2.5 m" and 10 as "10 m".
            return m.ToString("0.##", CultureInfo.InvariantCulture) + " m";
        }
    }
}
