using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using FennoTia.Core;
using FennoTia.Features;
using FennoTia.Spells;
using UnityEngine;
using UnityEngine.UI;

namespace FennoTia.UI
{
    // =========================================================================
    // UiText — id/name plumbing. The data carries ids; these helpers turn them
    // into the player-facing names and terms the sheet displays.
    // =========================================================================
    internal static class UiText
    {
        // Irregular names no snake_case rule can produce from the data's ids.
        // Every other id is Pretty's job.
        static readonly Dictionary<string, string> NameOverrides = new Dictionary<string, string>
        {
            { "asi", "Ability Score Improvement" },
            { "devils_sight", "Devil's Sight" },
            { "unarmored_defense_con", "Unarmored Defense (CON)" },
            { "unarmored_defense_mag", "Unarmored Defense (MAG)" },
            { "jack_of_all_trades", "Jack of All Trades" },
            { "hunters_mark", "Hunter's Mark" },
            { "BlackForest", "Black Forest" },
            { "GreatWeapon", "Great Weapon" },
        };

        // Title Case's connectors, kept lowercase like "Ability Score
        // Improvement" — but only when the word follows another one, so the
        // first word of a name is always capitalized.
        static readonly HashSet<string> SmallWords = new HashSet<string> { "of", "the", "and", "to", "a", "in" };

        public static string Pretty(string id)
        {
            if (string.IsNullOrEmpty(id))
                return "";
            // The override lookup is exact and case-sensitive, so "Hunters_Mark" misses
            // "hunters_mark" and goes through the formatter.
            if (NameOverrides.TryGetValue(id, out string over))
                return over;

            StringBuilder sb = new StringBuilder(id.Length + 4);
            bool start = true;
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                // Underscores and hyphens become spaces and capitalize the next character, so
                // "wall_of_fire" first becomes "Wall Of Fire".
                if (c == '_' || c == '-')
                {
                    sb.Append(' ');
                    start = true;
                    continue;
                }
                // A lowercase→uppercase step starts a word, so an id already
                // spelled like a name ("ToolTier2") survives.
                if (i > 0 && char.IsUpper(c) && char.IsLower(id[i - 1]))
                {
                    sb.Append(' ');
                    start = true;
                }
                // Characters after a word start keep their case, and a digit never counts as
                // lowercase: "tier2Upgrade" stays one word, giving "Tier2Upgrade".
                sb.Append(start ? char.ToUpperInvariant(c) : c);
                start = false;
            }
            // Index 0 is skipped so a leading connector stays capitalized; "Wall Of Fire" becomes
            // "Wall of Fire". Doubled separators leave empty parts, which the join keeps as
            // doubled spaces.
            string[] parts = sb.ToString().Split(' ');
            for (int i = 1; i < parts.Length; i++)
                if (SmallWords.Contains(parts[i].ToLowerInvariant()))
                    parts[i] = parts[i].ToLowerInvariant();
            return string.Join(" ", parts);
        }

        // Roman numerals up to IX; 0 is empty, anything else the plain number.
        static readonly string[] RomanNumerals = { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX" };
        /// <summary>
        /// Negatives and values of 10 or more print as digits: 12 gives "12".
        /// </summary>
        public static string Roman(int n) => n >= 0 && n < RomanNumerals.Length ? RomanNumerals[n] : n.ToString();

        // -- terms the sheet displays -----------------------------------------
        public static string StatName(Stat s)
        {
            switch (s)
            {
                case Stat.STR: return "STR";
                case Stat.DEX: return "DEX";
                case Stat.CON: return "CON";
                // Every value other than STR, DEX and CON is named MAG.
                default: return "MAG";
            }
        }

        public static string StatBlurb(Stat s)
        {
            switch (s)
            {
                case Stat.STR: return "melee damage, carry weight";
                case Stat.DEX: return "bow and knife damage, cheaper attacks and dodges";
                case Stat.CON: return "bonus hit points each level";
                default: return "spell power, spell save DC, trader prices";
            }
        }

        /// <summary>
        /// Zero counts as non-negative: 0 gives "+0", -2 gives "-2".
        /// </summary>
        public static string Signed(int v) => v < 0 ? v.ToString() : "+" + v;

        public static string CasterName(CasterType t)
        {
            switch (t)
            {
                case CasterType.Full:
                    return "Full caster";
                case CasterType.Half:
                    return "Half caster";
                case CasterType.Pact:
                    return "Pact caster";
                default:
                    return "Non-caster";
            }
        }

        public static string ArmorText(ArmorProf a)
        {
            List<string> parts = new List<string>();
            // Flags are listed in a fixed order, so Light with Shields gives "Light, Shields"
            // whatever order they were set in.
            if ((a & ArmorProf.Light) != 0) parts.Add("Light");
            if ((a & ArmorProf.Medium) != 0) parts.Add("Medium");
            if ((a & ArmorProf.Heavy) != 0) parts.Add("Heavy");
            if ((a & ArmorProf.Shields) != 0) parts.Add("Shields");
            return parts.Count > 0 ? string.Join(", ", parts) : "Robes only";
        }

        public static string ArmorCategoryName(ArmorCategory c)
        {
            switch (c)
            {
                case ArmorCategory.Robes:
                    return "Robes";
                case ArmorCategory.Light:
                    return "Light armor";
                case ArmorCategory.Medium:
                    return "Medium armor";
                case ArmorCategory.Heavy:
                    return "Heavy armor";
                default:
                    return "No armor";
            }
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

        public static string DamageName(DndDamage d) => d == DndDamage.Healing ? "healing" : d.ToString().ToLowerInvariant();

        // Level + school + the things that change how a spell is cast.
        public static string SpellMeta(SpellDef s)
        {
            StringBuilder sb = new StringBuilder();
            // Level 0 or below reads as a cantrip.
            sb.Append(s.Level <= 0 ? "Cantrip" : "Level " + s.Level);
            sb.Append(" | ").Append(SkillName(s.Skill));
            if (s.Concentration)
                sb.Append(" | Concentration");
            // Cooldown shows only for cantrips and only above 0.05 seconds: an elemental cantrip
            // with a 3 second cooldown reads "Cantrip | Elemental Magic | 3s cooldown".
            if (s.Cooldown > 0.05f && s.Level <= 0)
                sb.Append(" | ").Append(s.Cooldown.ToString("0.#")).Append("s cooldown");
            return sb.ToString();
        }

        public static string SpellName(string id)
        {
            if (string.IsNullOrEmpty(id))
                return "";
            try
            {
                // The engine's name wins only when non-empty; a null definition, empty name or
                // thrown lookup all fall back to Pretty(id).
                SpellDef def = SpellEngine.Get(id);
                if (def != null && !string.IsNullOrEmpty(def.Name))
                    return def.Name;
            }
            catch { }
            return Pretty(id);
        }

        // -- features (name + the text that shows up on hover) ----------------
        public static string FeatureName(string id)
        {
            try
            {
                FeatureInfo info = FeatureRegistry.Describe(id);
                if (info != null && !string.IsNullOrEmpty(info.Name))
                    return info.Name;
            }
            catch { }
            return Pretty(id);
        }

        public static string FeatureDescription(string id)
        {
            try
            {
                FeatureInfo info = FeatureRegistry.Describe(id);
                if (info != null && !string.IsNullOrEmpty(info.Description))
                    return info.Description;
            }
            catch { }
            // Unlike the name lookups, a missing description yields an empty string, not a
            // formatted id.
            return "";
        }

        // Every feature the record holds: the registry's list, or — when that
        // holds nothing — the class's features up to the character's level
        // plus its race's traits.
        public static List<FeatureInfo> FeaturesFor(CharacterRecord rec)
        {
            List<FeatureInfo> list = new List<FeatureInfo>();
            try
            {
                IEnumerable<FeatureInfo> tree = FeatureRegistry.AllFor(rec);
                // Null entries from the registry are skipped.
                if (tree != null)
                    foreach (FeatureInfo f in tree)
                        if (f != null)
                            list.Add(f);
            }
            catch (Exception e) { TWLog.Debug("[UI] FeatureRegistry.AllFor failed: " + e.Message); }
            if (list.Count > 0)
            {
                // Nameless registry entries get a Pretty name written into the returned objects
                // themselves.
                foreach (FeatureInfo f in list)
                    if (string.IsNullOrEmpty(f.Name))
                        f.Name = Pretty(f.Id);
                return list;
            }

            // This fallback runs whenever the registry gives nothing, including when it threw.
            // Class features come in ascending level order up to the character's level, then race
            // traits tagged level 0, so a level-3 record lists its level 1–3 class features
            // followed by its traits.
            ClassDef cd = CharacterApi.GetClassDef(rec.Class);
            if (cd != null)
            {
                List<int> levels = new List<int>(cd.FeaturesByLevel.Keys);
                levels.Sort();
                foreach (int lvl in levels)
                {
                    if (lvl > rec.Level)
                        continue;
                    foreach (string id in cd.FeaturesByLevel[lvl])
                        list.Add(new FeatureInfo { Id = id, Name = FeatureName(id), Description = FeatureDescription(id), Level = lvl });
                }
            }
            RaceDef rd = CharacterApi.GetRaceDef(rec.Race);
            if (rd != null)
                foreach (string id in rd.TraitIds)
                    list.Add(new FeatureInfo { Id = id, Name = FeatureName(id), Description = FeatureDescription(id), Level = 0 });
            return list;
        }

        // The player-facing names of what a level gained — the level-up notice.
        // "asi" is left out: the ability-points notice covers it.
        public static List<string> NewFeatureNames(ClassDef cd, int oldLevel, int newLevel)
        {
            List<string> names = new List<string>();
            if (cd == null)
                return names;
            // Levels oldLevel+1 through newLevel are scanned, so 3→5 gathers levels 4 and 5, and a
            // level that does not rise gives an empty list.
            for (int lvl = oldLevel + 1; lvl <= newLevel; lvl++)
                if (cd.FeaturesByLevel.TryGetValue(lvl, out string[] ids))
                    foreach (string id in ids)
                        if (id != "asi")
                            names.Add(FeatureName(id));
            return names;
        }

        // The default boss keys and the names they stand for. Other keys fall
        // through to Pretty().
        static readonly Dictionary<string, string> BossNames = new Dictionary<string, string>
        {
            { "defeated_eikthyr", "Eikthyr" },
            { "defeated_gdking", "The Elder" },
            { "defeated_bonemass", "Bonemass" },
            { "defeated_dragon", "Moder" },
            { "defeated_goblinking", "Yagluth" },
            { "defeated_queen", "The Queen" },
            { "defeated_fader", "Fader" },
            { "defeated_frozenking_p3", "Kall Fimbulbringer" },
            { "defeated_frozenking", "Kall Fimbulbringer" },
        };

        // The first boss key that isn't done yet, checked against the world
        // keys, the player's own keys or both, as the boss key mode says. Null
        // once every key has been beaten.
        public static string NextBossName()
        {
            try
            {
                string mode = CoreConfig.BossKeyMode.Value;
                // Mode "Player" checks only player keys, "World" only world keys, any other value
                // both; a key counts as done when any checked source has it, and a missing
                // ZoneSystem or player makes that source count as not done.
                bool checkWorld = mode != "Player";
                bool checkPlayer = mode != "World";
                ZoneSystem zs = ZoneSystem.instance;
                Player player = Player.m_localPlayer;
                // A key missing from BossNames is named by dropping "defeated_" and formatting the
                // rest, so "defeated_troll_king" gives "Troll King".
                foreach (string key in CoreConfig.ParseStringList(CoreConfig.BossKeys.Value))
                    if (!(checkWorld && zs != null && zs.GetGlobalKey(key)) && !(checkPlayer && player != null && player.HaveUniqueKey(key)))
                        return BossNames.TryGetValue(key, out string n) ? n : Pretty(key.Replace("defeated_", ""));
            }
            catch { }
            // A thrown exception also ends here, returning null just as when every key is beaten.
            return null;
        }

        // CoreConfig.MaxLevel, guarded for the sheets that must not throw.
        public static int ConfiguredMaxLevel()
        {
            // Falls back to 20 if reading the setting throws.
            try { return CoreConfig.MaxLevel.Value; }
            catch { return 20; }
        }
    }
}
