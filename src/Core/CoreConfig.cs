/*
 * Binds the Core settings through TWConfig once, then copies their values into RulesParams and
 * SpellPoints and passes the tables to SkillData and SpellPickData in Apply. Apply runs at the end
 * of Init and again on every SettingChanged event of the config file. Init is guarded by a flag,
 * so the entries are bound and the handler attached only once; it also initialises Scaling, Downed
 * and ArmorFit before the first Apply. Apply keeps the previous boss caps when the caps text holds
 * no numbers, and hands table errors to Report, which warns about each distinct message only once.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using FennoTia.Rules;

namespace FennoTia.Core
{
    /// <summary>The [Core] settings: progression, ability effects, armour and the rules tables.
    /// Init binds them (all server-enforced), binds Scaling and Downed, and copies the values
    /// into the rules classes, again whenever the config changes.</summary>
    public static class CoreConfig
    {
        /// <summary>
        /// Section name for every entry bound in Init.
        /// </summary>
        private const string S = "Core";

        // Progression
        public static ConfigEntry<int> MaxLevel;
        public static ConfigEntry<float> XpScale;
        public static ConfigEntry<float> BiomeXpPerIndex;
        public static ConfigEntry<float> XpStarBonus;
        public static ConfigEntry<bool> FallbackXpFromHealth;
        public static ConfigEntry<int> BossSaveBonus;
        public static ConfigEntry<string> BossKeys;
        public static ConfigEntry<string> BossKeyMode;
        /// <summary>
        /// Index i is the cap after i boss kills: with the default, 3 kills cap the level at 9, and
        /// 10 kills, past the end of the nine values, use the last value, 20.
        /// </summary>
        public static ConfigEntry<string> BossLevelCaps;
        public static ConfigEntry<int> WizardExtraSlots;
        public static ConfigEntry<int> PointBuyBudget;
        public static ConfigEntry<float> ArcaneRecoveryPerLevel;

        // Rests
        public static ConfigEntry<float> ShortRestSeconds;
        public static ConfigEntry<string> ShortRestFeatures;

        // Armour
        public static ConfigEntry<string> ArmorOverrides;
        public static ConfigEntry<string> DruidMetalKeywords;
        public static ConfigEntry<bool> LogArmorTable;
        public static ConfigEntry<float> NonProfArmorStamina;

        // Weapons and abilities
        public static ConfigEntry<float> NonProfWeaponDamage;
        public static ConfigEntry<float> NonProfWeaponSkillGain;
        public static ConfigEntry<float> StrMeleeDamagePerMod;
        public static ConfigEntry<float> DexRangedDamagePerMod;
        public static ConfigEntry<float> DexStaminaPerMod;
        public static ConfigEntry<float> HpPerLevelScale;
        public static ConfigEntry<float> StrCarryPerMod;
        public static ConfigEntry<float> TraderDiscountPerMag;
        public static ConfigEntry<float> TraderDiscountLimit;

        // Tables
        public static ConfigEntry<string> RaceSkillTable;
        public static ConfigEntry<string> ClassSkillTable;
        public static ConfigEntry<int> ClassCoreStartLevel;
        public static ConfigEntry<float> ClassCoreXpMultiplier;
        public static ConfigEntry<string> SpellPickTable;

        /// <summary>
        /// Seven keys, the default order for BossKeys.
        /// </summary>
        public const string DefaultBossKeys =
            "defeated_eikthyr,defeated_gdking,defeated_bonemass,defeated_dragon,defeated_goblinking,defeated_queen,defeated_fader";

        private static bool _initialised;

        public static void Init()
        {
            if (_initialised) return;
            // Set before any binding, so a second call returns at once, even one made after an
            // exception part way through Init.
            _initialised = true;

            // The default comes from RulesParams.MaxLevel, and Apply writes the entry's value back
            // into that same field.
            MaxLevel = TWConfig.Bind(S, "MaxLevel", RulesParams.MaxLevel, "Highest character level.", new AcceptableValueRange<int>(1, 20), true);
            XpScale = TWConfig.Bind(S, "XpScale", 1f, "Multiplier on all kill XP.", new AcceptableValueRange<float>(0f, 100f), true);
            // By its description, 0.1 at biome step 3 adds 0.3 of the kill's XP.
            BiomeXpPerIndex = TWConfig.Bind(S, "BiomeXpPerIndex", 0.1f,
                "Extra kill XP per biome step past the Meadows (Black Forest 1 ... Deep North 7), as a fraction of the kill's XP.",
                new AcceptableValueRange<float>(0f, 10f), true);
            XpStarBonus = TWConfig.Bind(S, "XpStarBonus", 0.5f, "Extra kill XP per creature star, as a fraction.",
                new AcceptableValueRange<float>(0f, 10f), true);
            FallbackXpFromHealth = TWConfig.Bind(S, "FallbackXpFromHealth", true,
                "Creatures without a challenge rating give XP from a rating estimated from their health.", true);
            BossSaveBonus = TWConfig.Bind(S, "BossSaveBonus", 4, "Saving-throw bonus of bosses against spells.",
                new AcceptableValueRange<int>(0, 20), true);
            BossKeys = TWConfig.Bind(S, "BossKeys", DefaultBossKeys,
                "Boss-defeat keys in order, comma separated; each one beaten raises the level cap (see BossLevelCaps).", true);
            BossKeyMode = TWConfig.Bind(S, "BossKeyMode", "World",
                "Where boss defeats are read: World (the world's keys), Player (the player's own keys) or Both.", true);
            BossLevelCaps = TWConfig.Bind(S, "BossLevelCaps", "2,4,6,9,12,15,18,20,20",
                "Level cap by bosses defeated (0, 1, 2 ...); counts past the end use the last value. MaxLevel caps them too.", true);
            WizardExtraSlots = TWConfig.Bind(S, "WizardExtraSlots", 1,
                "Extra spell slots a Wizard gets at every slot level it already has.", new AcceptableValueRange<int>(0, 4), true);
            PointBuyBudget = TWConfig.Bind(S, "PointBuyBudget", 18, "Point-buy budget for the base ability scores (8-15).",
                new AcceptableValueRange<int>(0, 60), true);
            ArcaneRecoveryPerLevel = TWConfig.Bind(S, "ArcaneRecoveryPerLevel", 1f,
                "Spell points a Wizard's Arcane Recovery restores per character level (once a day, after a short rest).",
                new AcceptableValueRange<float>(0f, 10f), true);

            ShortRestSeconds = TWConfig.Bind(S, "ShortRestSeconds", 60f,
                "Seconds of resting (sitting, or resting by a fire under a roof) that make a short rest.",
                new AcceptableValueRange<float>(5f, 1800f), true);
            ShortRestFeatures = TWConfig.Bind(S, "ShortRestFeatures", "wild_shape,breath_weapon,stone_endurance,pact_familiar",
                "Features whose uses come back on a short rest; every other feature needs a long rest (sleep).", true);

            ArmorOverrides = TWConfig.Bind(S, "ArmorOverrides", "",
                "Armour grade overrides: Prefab=Robes/Light/Medium/Heavy, separated by ';'.", true);
            DruidMetalKeywords = TWConfig.Bind(S, "DruidMetalKeywords", ArmorRules.DefaultMetalKeywords,
                "Prefab-name fragments that mark armour as metal (Druids are not proficient in it).", true);
            // The only entry here without the final true flag, so unlike the rest it is not
            // server-enforced.
            LogArmorTable = TWConfig.Bind(S, "LogArmorTable", true, "Log the armour grade table once the items are loaded.");
            NonProfArmorStamina = TWConfig.Bind(S, "NonProfArmorStamina", 0.25f,
                "Extra attack and dodge stamina cost in armour the class is not proficient with.",
                new AcceptableValueRange<float>(0f, 2f), true);

            NonProfWeaponDamage = TWConfig.Bind(S, "NonProfWeaponDamage", 0.75f,
                "Damage multiplier of weapons the class is not proficient with.", new AcceptableValueRange<float>(0f, 1f), true);
            NonProfWeaponSkillGain = TWConfig.Bind(S, "NonProfWeaponSkillGain", 0.5f,
                "Skill XP multiplier of weapons the class is not proficient with.", new AcceptableValueRange<float>(0f, 1f), true);
            StrMeleeDamagePerMod = TWConfig.Bind(S, "StrMeleeDamagePerMod", 0.05f,
                "Melee damage per point of STR modifier, as a fraction.", new AcceptableValueRange<float>(0f, 0.5f), true);
            DexRangedDamagePerMod = TWConfig.Bind(S, "DexRangedDamagePerMod", 0.05f,
                "Bow, crossbow and knife damage per point of DEX modifier, as a fraction.", new AcceptableValueRange<float>(0f, 0.5f), true);
            DexStaminaPerMod = TWConfig.Bind(S, "DexStaminaPerMod", 0.03f,
                "Stamina cost change per point of DEX modifier (a positive modifier lowers costs).", new AcceptableValueRange<float>(0f, 0.2f), true);
            HpPerLevelScale = TWConfig.Bind(S, "HpPerLevelScale", 1f,
                "Multiplier on the hit-die health gained per level (average die + 1 + CON modifier).", new AcceptableValueRange<float>(0f, 10f), true);
            StrCarryPerMod = TWConfig.Bind(S, "StrCarryPerMod", 15f,
                "Carry weight per point of STR modifier.", new AcceptableValueRange<float>(0f, 100f), true);
            TraderDiscountPerMag = TWConfig.Bind(S, "TraderDiscountPerMag", 0.02f,
                "Trader price discount per point of MAG modifier.", new AcceptableValueRange<float>(0f, 0.2f), true);
            // At the default 0.02 per point, a MAG modifier of 5 already reaches this 0.1 limit.
            TraderDiscountLimit = TWConfig.Bind(S, "TraderDiscountLimit", 0.1f,
                "Largest trader discount (or surcharge).", new AcceptableValueRange<float>(0f, 0.9f), true);

            RaceSkillTable = TWConfig.Bind(S, "RaceSkillTable", SkillData.DefaultRaceTable,
                "Starting skill levels by race: Race:Skill=level,...;Race:... (Weapons means every weapon skill).", true);
            ClassSkillTable = TWConfig.Bind(S, "ClassSkillTable", SkillData.DefaultClassTable,
                "Core skills by class: Class:Skill,Skill;Class:...", true);
            ClassCoreStartLevel = TWConfig.Bind(S, "ClassCoreStartLevel", SkillData.DefaultClassCoreStart,
                "Starting levels added to each class core skill.", new AcceptableValueRange<int>(0, 100), true);
            ClassCoreXpMultiplier = TWConfig.Bind(S, "ClassCoreXpMultiplier", SkillData.DefaultClassCoreXpMultiplier,
                "Skill XP multiplier of class core skills.", new AcceptableValueRange<float>(0f, 10f), true);
            SpellPickTable = TWConfig.Bind(S, "SpellPickTable", SpellPickData.DefaultTable,
                "Spell picks by class: Class=level:picks,...; level 1 is creation, * every level-up, picks as Xc (cantrips) and Ys (spells).", true);
            // A table saved by the version before the level 7 and 9 Ranger picks becomes the current default.
            if (SpellPickTable.Value == SpellPickData.LegacyMountainTable)
            {
                // Comparing against the exact old default leaves any edited table alone. This
                // assignment comes before the SettingChanged handler is added, so it does not
                // start Apply; the explicit Apply below picks the new value up.
                SpellPickTable.Value = SpellPickData.DefaultTable;
                TWLog.Info("[Core] SpellPickTable: the old default table was replaced by the current default");
            }

            // These run after all Core entries are bound and before the first Apply.
            Scaling.Init();
            Downed.Init();
            FennoTia.Effects.ArmorFit.Init();

            // Apply runs once now, so the rules classes hold the configured values before any
            // change event.
            Apply();
            // The handler ignores which setting changed, so any change in the file, Core or not,
            // reruns the whole of Apply.
            TWConfig.File.SettingChanged += (sender, args) => Apply();
        }

        /// <summary>Copy the values into the rules classes and parse the tables.</summary>
        public static void Apply()
        {
            RulesParams.MaxLevel = MaxLevel.Value;
            RulesParams.WizardExtraSlots = WizardExtraSlots.Value;
            RulesParams.PointBuyBudget = PointBuyBudget.Value;
            // An empty or fully unparsable list yields no numbers, and then the previous caps
            // stay: 'a,b' keeps them, while '2,x,6' gives [2, 6].
            int[] caps = ParseIntList(BossLevelCaps.Value);
            if (caps.Length > 0) RulesParams.BossLevelCaps = caps;
            SpellPoints.ArcaneRecoveryPerLevel = ArcaneRecoveryPerLevel.Value;

            // SkillData.Apply returns its list of problems, which Report logs.
            Report("RaceSkillTable/ClassSkillTable", SkillData.Apply(RaceSkillTable.Value, ClassSkillTable.Value,
                ClassCoreStartLevel.Value, ClassCoreXpMultiplier.Value));
            Report("SpellPickTable", SpellPickData.Apply(SpellPickTable.Value));
        }

        /// <summary>Split a list on commas, semicolons and line breaks; trimmed, empties dropped.</summary>
        public static string[] ParseStringList(string text)
        {
            var list = new List<string>();
            // Null or empty text gives an empty array, never null.
            if (string.IsNullOrEmpty(text)) return list.ToArray();
            // RemoveEmptyEntries drops empty pieces, and the length check after Trim drops pieces
            // of only spaces, so ' a ;; b ,\r\n' gives ["a", "b"].
            foreach (string part in text.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = part.Trim();
                if (t.Length > 0) list.Add(t);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Pieces that are not integers are skipped without a warning, so '2, x ,6' yields [2, 6].
        /// </summary>
        private static int[] ParseIntList(string text)
        {
            var list = new List<int>();
            foreach (string part in ParseStringList(text))
                if (int.TryParse(part, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int v))
                    list.Add(v);
            return list.ToArray();
        }

        /// <summary>
        /// Every warning logged so far, one per line; it only grows.
        /// </summary>
        private static string _lastReport = "";

        // Table problems are logged once per distinct set, not on every config change.
        private static void Report(string what, List<string> errors)
        {
            // A null or empty list means the table parsed without problems, so nothing is logged.
            if (errors == null || errors.Count == 0) return;
            string text = "[Core] " + what + ": " + string.Join("; ", errors);
            // This is a substring search over all earlier texts, so a message is logged again
            // neither on a later config change nor when an earlier, longer message contains it.
            if (_lastReport.Contains(text)) return;
            _lastReport += text + "\n";
            TWLog.Warn(text);
        }
    }
}
