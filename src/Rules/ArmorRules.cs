using System;
using System.Collections.Generic;
using FennoTia.Core;

namespace FennoTia.Rules
{
    /// <summary>
    /// Sorts armour into weight classes and checks proficiency. Keyword matching ignores case.
    /// </summary>
    public static class ArmorRules
    {
        // Keywords that mark an armor item as metal.
        public const string DefaultMetalKeywords =
            "bronze,iron,padded,carapace,flametal,blackmetal," +
            "silver,banded,gold,knight";

        // Categorize an armor item: overrides first, then Eitr regeneration, names and finally stats.
        public static ArmorCategory Classify(string name, float armor, float movement, float eitrRegen, IDictionary<string, ArmorCategory> overrides)
        {
            if (string.IsNullOrEmpty(name)) return ArmorCategory.None;
            ArmorCategory o;
            // Overrides match the raw name with the dictionary's own comparer. ParseOverrides
            // builds a dictionary that ignores case.
            if (overrides != null && overrides.TryGetValue(name, out o)) return o;
            string n = name.ToLowerInvariant();
            // Robes: authored Eitr regeneration is the preferred signal.
            if (eitrRegen > 0f) return ArmorCategory.Robes;
            if (ContainsAny(n, s_robeNames)) return ArmorCategory.Robes;
            // Heavy by name.
            if (ContainsAny(n, s_heavyNames)) return ArmorCategory.Heavy;
            // Medium by explicit family names independent of gear value.
            if (ContainsAny(n, s_mediumNames)) return ArmorCategory.Medium;
            // Light by name.
            if (ContainsAny(n, s_lightNames)) return ArmorCategory.Light;
            // Fallback when no explicit class name matches.
            if (movement <= -0.05f) return ArmorCategory.Heavy; // slow armor
            // Checked after the movement penalty, so slow armour with no defence is still Heavy.
            // Armour 20 gives Medium and 30 gives Heavy.
            if (armor <= 1.01f) return ArmorCategory.Robes;     // no defence
            if (armor >= 30f) return ArmorCategory.Heavy;
            if (armor >= 12f) return ArmorCategory.Medium;
            return ArmorCategory.Light;
        }

        private static readonly string[] s_robeNames =
            { "rags", "tunic", "dress", "harvester", "mage", "robe" };
        private static readonly string[] s_heavyNames =
            { "bronze", "iron", "padded", "pcuirass", "pgreaves", "carapace", "flametal", "heavy", "plate" };
        private static readonly string[] s_mediumNames =
            { "root", "wolf", "fenring", "fenris", "lox", "medium", "berserkerundead", "berserker_undead" };
        private static readonly string[] s_lightNames =
            { "leather", "troll", "armorask", "berserker" };

        // Metal = any item whose prefab name contains a metal keyword.
        public static bool IsMetal(string name, IEnumerable<string> keywords)
        {
            if (string.IsNullOrEmpty(name) || keywords == null) return false;
            string n = name.ToLowerInvariant();
            foreach (string k in keywords)
            {
                if (string.IsNullOrWhiteSpace(k)) continue;
                // Keywords are trimmed and lowercased here, so " Iron" taken from a comma list
                // still matches.
                if (n.Contains(k.Trim().ToLowerInvariant())) return true;
            }
            return false;
        }

        /// <summary>
        /// Relies on ArmorCategory values rising from None to Heavy. Reordering the enum changes
        /// the result.
        /// </summary>
        public static ArmorCategory Heaviest(ArmorCategory a, ArmorCategory b)
        {
            // None < Robes < Light < Medium < Heavy
            return (ArmorCategory)Math.Max((int)a, (int)b);
        }

        // Full proficiency for a worn category (robes need no proficiency).
        public static bool IsProficient(ArmorProf prof, ArmorCategory worn)
        {
            switch (worn)
            {
                case ArmorCategory.Light:  return (prof & ArmorProf.Light) != 0;
                case ArmorCategory.Medium: return (prof & ArmorProf.Medium) != 0;
                case ArmorCategory.Heavy:  return (prof & ArmorProf.Heavy) != 0;
                // Any value other than Light, Medium or Heavy also counts as proficient.
                default: return true; // none / robes
            }
        }

        // Parse the armour overrides (Core/ArmorOverrides and ArmorFit/Categories), e.g.
        // "HelmetBronze=Heavy;tw_yourmod_chain=Medium".
        public static Dictionary<string, ArmorCategory> ParseOverrides(string text)
        {
            var map = new Dictionary<string, ArmorCategory>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text)) return map;
            // Both ';' and ',' separate entries.
            foreach (string raw in text.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = raw.IndexOf('=');
                // Entries without a key before '=' are skipped, and so are unknown category names.
                // For duplicate keys the last entry wins.
                if (eq <= 0) continue;
                string key = raw.Substring(0, eq).Trim();
                string val = raw.Substring(eq + 1).Trim();
                ArmorCategory cat;
                if (key.Length > 0 && Enum.TryParse(val, true, out cat)) map[key] = cat;
            }
            return map;
        }

        private static bool ContainsAny(string haystack, string[] needles)
        {
            for (int i = 0; i < needles.Length; i++) if (haystack.Contains(needles[i])) return true;
            return false;
        }
    }
}
