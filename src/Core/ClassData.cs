/*
 * Holds the static class tables: each class's hit die, primary stats, caster kind, armor flags,
 * weapon skill list, per-level feature keys, and which per-character choice keys it takes. Defs is
 * filled once by Build, which calls Make for each class with a feature table from Feat. Feat
 * merges level/key pairs and appends "asi" at every level in DndMath.AsiLevels. AllowedValues and
 * ValidateChoice both read ChoiceOptions, so a value added there is listed and accepted at once.
 */
using System;
using System.Collections.Generic;
using FennoTia.Rules;

namespace FennoTia.Core;

/// Class rules data: hit dice, primary stats, armor and weapon proficiency,
/// and the class feature table per level.
public static class ClassData
{
    /// <summary>
    /// Short aliases for the armor flags so Build can OR them together, e.g. L | M | S for
    /// Barbarian, Cleric, Druid and Ranger, and L | M | H | S for Fighter and Paladin.
    /// </summary>
    private const ArmorProf L = ArmorProf.Light, M = ArmorProf.Medium,
        H = ArmorProf.Heavy, S = ArmorProf.Shields;
    /// <summary>
    /// Base weapon list. Martial adds Swords and Polearms to it, and SimpleSwords adds only Swords.
    /// </summary>
    private static readonly Skills.SkillType[] Simple =
    {
        Skills.SkillType.Clubs, Skills.SkillType.Knives, Skills.SkillType.Spears, Skills.SkillType.Axes,
        Skills.SkillType.Bows, Skills.SkillType.Crossbows, Skills.SkillType.Unarmed,
    };
    private static readonly Skills.SkillType[] Martial =
    {
        Skills.SkillType.Clubs, Skills.SkillType.Knives, Skills.SkillType.Spears, Skills.SkillType.Axes,
        Skills.SkillType.Bows, Skills.SkillType.Crossbows, Skills.SkillType.Unarmed,
        Skills.SkillType.Swords, Skills.SkillType.Polearms,
    };
    private static readonly Skills.SkillType[] SimpleSwords =
    {
        Skills.SkillType.Clubs, Skills.SkillType.Knives, Skills.SkillType.Spears, Skills.SkillType.Axes,
        Skills.SkillType.Bows, Skills.SkillType.Crossbows, Skills.SkillType.Unarmed,
        Skills.SkillType.Swords,
    };
    /// <summary>
    /// The Druid list has no Axes, Bows or Crossbows.
    /// </summary>
    private static readonly Skills.SkillType[] DruidSkills =
    {
        Skills.SkillType.Clubs, Skills.SkillType.Knives, Skills.SkillType.Spears,
        Skills.SkillType.Swords, Skills.SkillType.Unarmed,
    };
    /// <summary>
    /// The casters' short list: Knives, Clubs, Crossbows and Unarmed.
    /// </summary>
    private static readonly Skills.SkillType[] Arcane =
    {
        Skills.SkillType.Knives, Skills.SkillType.Clubs, Skills.SkillType.Crossbows, Skills.SkillType.Unarmed,
    };
    /// <summary>
    /// This refers to the same array instance as Martial, so IsWeaponSkill counts exactly those
    /// nine skills. A write into one array shows in the other.
    /// </summary>
    public static readonly Skills.SkillType[] AllWeaponSkills = Martial;

    // Keys of the per-character class choices. Invocations are the two Warlock
    // picks, comma separated.
    public const string KeyFightingStyle = "fighting_style";
    public const string KeyDragonElement = "dragon_element";
    public const string KeyFavoredBiome = "favored_biome";
    public const string KeyInvocations = "invocations";
    /// <summary>
    /// ValidateChoice requires exactly this many distinct invocations. The invocations entry in
    /// ChoiceDefaults lists two.
    /// </summary>
    public const int InvocationCount = 2;

    // Allowed values per choice key.
    public static readonly Dictionary<string, string[]> ChoiceOptions =
        new Dictionary<string, string[]>
        {
            { KeyFightingStyle, new[] { "Defense", "GreatWeapon", "Archery", "Dueling" } },
            { KeyDragonElement, new[] { "Fire", "Cold", "Lightning", "Poison", "Acid" } },
            { KeyFavoredBiome, new[] { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains" } },
            { KeyInvocations, new[] { "agonizing_blast", "repelling_blast", "devils_sight", "armor_of_shadows" } },
        };

    // Suggested default per choice key.
    public static readonly Dictionary<string, string> ChoiceDefaults =
        new Dictionary<string, string>
        {
            { KeyFightingStyle, "Defense" },
            { KeyDragonElement, "Fire" },
            { KeyFavoredBiome, "Meadows" },
            { KeyInvocations, "agonizing_blast,repelling_blast" },
        };

    // Optional choices: Paladin style.
    public static bool IsChoiceOptional(ClassId cls, string key)
        => cls == ClassId.Paladin && key == KeyFightingStyle;

    /// <summary>
    /// A null or unknown key gets a new empty array. A known key gets the stored array itself, not
    /// a copy.
    /// </summary>
    public static string[] AllowedValues(string key)
        => key != null && ChoiceOptions.TryGetValue(key, out string[] v) ? v : new string[0];

    // null = valid.
    public static string ValidateChoice(string key, string value)
    {
        // The key is checked before the value, so an unknown key reports that fault even when the
        // value is also empty.
        if (!ChoiceOptions.TryGetValue(key, out string[] options))
        {
            return "Unknown choice '" + key + "'.";
        }
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Choice '" + key + "' is empty.";
        }
        // Invocations are a comma list. "agonizing_blast, repelling_blast" splits and trims into
        // two known, distinct picks and returns null. "agonizing_blast,agonizing_blast" fails on
        // the duplicate. A lone "agonizing_blast" reaches the count check with 1 and asks for
        // exactly 2.
        if (key == KeyInvocations)
        {
            // RemoveEmptyEntries drops the empty pieces from ",," or from a trailing comma before
            // they are validated.
            string[] picks = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var seen = new HashSet<string>();
            foreach (string raw in picks)
            {
                string p = raw.Trim();
                if (System.Array.IndexOf(options, p) < 0)
                {
                    return "'" + p + "' is not a valid invocation.";
                }
                if (!seen.Add(p))
                {
                    return "Invocations must be different.";
                }
            }
            return seen.Count == InvocationCount
                ? null
                : "Pick exactly " + InvocationCount + " invocations.";
        }
        // Every other key takes one value, matched after trimming with case-sensitive string
        // equality. The message quotes the untrimmed value.
        return System.Array.IndexOf(options, value.Trim()) >= 0
            ? null
            : "'" + value + "' is not a valid " + key + ".";
    }

    public static bool IsWeaponSkill(Skills.SkillType s)
        => System.Array.IndexOf(AllWeaponSkills, s) >= 0;

    /// <summary>
    /// Static initializers run in textual order, so Build sees the weapon arrays already set only
    /// because they are declared above. Moving this line higher would give Make null arrays.
    /// </summary>
    public static readonly Dictionary<ClassId, ClassDef> Defs = Build();

    /// <summary>
    /// Returns null for an id with no entry, so callers must handle a missing class.
    /// </summary>
    public static ClassDef Get(ClassId id)
        => Defs.TryGetValue(id, out ClassDef d) ? d : null;

    // ----- the 12 classes -----

    /// Level -> feature keys for that level (merged across the pairs), plus "asi"
    /// at every ability score improvement level.
    private static Dictionary<int, string[]> Feat(params object[] levelAndIds)
    {
        var tmp = new Dictionary<int, List<string>>();
        // Arguments are read as pairs: a boxed int level, then a comma-separated key string. The i
        // + 1 bound ignores a trailing unpaired argument. A level that is not a boxed int throws
        // on the cast.
        for (int i = 0; i + 1 < levelAndIds.Length; i += 2)
        {
            int level = (int)levelAndIds[i];
            string[] keys = ((string)levelAndIds[i + 1]).Split(',');
            // A level given twice merges into one list instead of replacing the earlier keys.
            if (!tmp.TryGetValue(level, out List<string> list))
            {
                tmp[level] = list = new List<string>();
            }
            foreach (string k in keys)
            {
                if (k.Length > 0)
                {
                    list.Add(k.Trim());
                }
            }
        }
        // "asi" goes after the class's own keys. A level with no class features, such as an ASI
        // level Barbarian never names, is created holding only "asi".
        foreach (int level in DndMath.AsiLevels)
        {
            if (!tmp.TryGetValue(level, out List<string> list))
            {
                tmp[level] = list = new List<string>();
            }
            list.Add("asi");
        }
        var result = new Dictionary<int, string[]>();
        foreach (KeyValuePair<int, List<string>> kv in tmp)
        {
            result[kv.Key] = kv.Value.ToArray();
        }
        return result;
    }

    /// <summary>
    /// Passing null for choiceKeys becomes an empty array, so callers can iterate ChoiceKeys
    /// without a null check. Only Druid passes noMetal.
    /// </summary>
    private static ClassDef Make(ClassId id, string name, string summary,
        int hitDie, Stat[] primary, CasterType caster, ArmorProf armor,
        Skills.SkillType[] weapons, Dictionary<int, string[]> features,
        string[] choiceKeys = null, bool noMetal = false)
    {
        return new ClassDef
        {
            Id = id,
            Name = name,
            Summary = summary,
            HitDie = hitDie,
            PrimaryStats = primary,
            Caster = caster,
            Armor = armor,
            WeaponSkills = weapons,
            FeaturesByLevel = features,
            NoMetalArmor = noMetal,
            ChoiceKeys = choiceKeys ?? new string[0],
        };
    }

    private static Dictionary<ClassId, ClassDef> Build()
    {
        var d = new Dictionary<ClassId, ClassDef>();
        // Entries are keyed by Id, so a second Make with the same id would replace the first.
        void Add(ClassDef c) { d[c.Id] = c; }

        Add(Make(ClassId.Barbarian, "Barbarian",
            "Rage for bonus damage and less physical damage taken. Tough, tireless, best in light or no armor.",
            12, new[] { Stat.STR, Stat.CON }, CasterType.None, L | M | S, Martial,
            Feat(1, "rage,reckless_attack,unarmored_defense_con",
                 2, "danger_sense",
                 5, "extra_attack,fast_movement",
                 7, "feral_instinct",
                 9, "brutal_critical")));

        Add(Make(ClassId.Bard, "Bard",
            "Two songs: one weakens nearby enemies, the other speeds up allies. Knows a bit of everything.",
            8, new[] { Stat.MAG, Stat.DEX }, CasterType.Full, ArmorProf.Light, SimpleSwords,
            Feat(1, "bardic_song", 2, "song_of_rest", 5, "font_of_inspiration")));

        Add(Make(ClassId.Cleric, "Cleric",
            "Healing is much stronger. Turns the undead. Medium armor and shields.",
            8, new[] { Stat.MAG, Stat.CON }, CasterType.Full, L | M | S, Simple,
            Feat(1, "blessed_healer", 2, "turn_undead", 5, "destroy_undead", 8, "divine_strike")));

        // The only class built with noMetal set, matching its druid_no_metal feature key.
        Add(Make(ClassId.Druid, "Druid",
            "Instant growth for 2 spell points. Nature magic. Metal armor reduces spell power.",
            8, new[] { Stat.MAG, Stat.CON }, CasterType.Full, L | M | S, DruidSkills,
            Feat(1, "wild_growth,druid_no_metal", 2, "wild_shape"),
            noMetal: true));

        Add(Make(ClassId.Fighter, "Fighter",
            "10% critical hit chance. Fighting style, Second Wind and Action Surge. All armor and weapons.",
            10, new[] { Stat.STR, Stat.CON }, CasterType.None, L | M | H | S, Martial,
            Feat(1, "improved_critical,fighting_style,second_wind",
                 2, "action_surge",
                 5, "extra_attack",
                 9, "indomitable"),
            new[] { KeyFightingStyle }));

        Add(Make(ClassId.Monk, "Monk",
            "Strong fists, armor from DEX and MAG when unarmored, faster movement. No armor.",
            8, new[] { Stat.DEX, Stat.MAG }, CasterType.None, ArmorProf.None, SimpleSwords,
            Feat(1, "martial_arts,unarmored_defense_mag",
                 2, "unarmored_movement",
                 7, "evasion")));

        // Paladin gains fighting_style at level 2, not level 1 as Fighter does. IsChoiceOptional
        // makes this class's fighting style choice optional, while Fighter's stays required.
        Add(Make(ClassId.Paladin, "Paladin",
            "Lay on Hands and Divine Smite (2-point radiant melee buff). Heavy armor and shields.",
            10, new[] { Stat.STR, Stat.MAG }, CasterType.Half, L | M | H | S, Martial,
            Feat(1, "lay_on_hands,divine_sense",
                 2, "divine_smite,fighting_style",
                 5, "extra_attack",
                 6, "aura_of_protection"),
            new[] { KeyFightingStyle }));

        Add(Make(ClassId.Ranger, "Ranger",
            "Deadlier with bows and bonded to one tamed animal. Faster travel in a favored biome.",
            10, new[] { Stat.DEX, Stat.MAG }, CasterType.Half, L | M | S, Martial,
            Feat(1, "archery_mastery,animal_companion,favored_biome",
                 5, "extra_attack",
                 8, "lands_stride"),
            new[] { KeyFavoredBiome }));

        Add(Make(ClassId.Rogue, "Rogue",
            "Better sneaking and Sneak Attack damage (also with an ally next to the target).",
            8, new[] { Stat.DEX }, CasterType.None, ArmorProf.Light, SimpleSwords,
            Feat(1, "sneak_attack,stealthy",
                 2, "cunning_action",
                 5, "uncanny_dodge",
                 7, "evasion")));

        Add(Make(ClassId.Sorcerer, "Sorcerer",
            "Extra base armor from a draconic bloodline, a wide damage spell list and Metamagic.",
            6, new[] { Stat.MAG, Stat.CON }, CasterType.Full, ArmorProf.None, Arcane,
            Feat(1, "draconic_resilience", 3, "metamagic", 6, "elemental_affinity"),
            new[] { KeyDragonElement }));

        // The single choice key is the comma-separated invocation pair that ValidateChoice checks.
        Add(Make(ClassId.Warlock, "Warlock",
            "A pact familiar, spell points that refresh on a short rest, and Armor of Shadows at level 2.",
            8, new[] { Stat.MAG }, CasterType.Pact, ArmorProf.Light, Simple,
            Feat(1, "pact_familiar,pact_magic", 2, "armor_of_shadows"),
            new[] { KeyInvocations }));

        Add(Make(ClassId.Wizard, "Wizard",
            "The biggest spell list, extra spell slots and extra spell damage. Learns spells from scrolls.",
            6, new[] { Stat.MAG }, CasterType.Full, ArmorProf.None, Arcane,
            Feat(1, "arcane_mastery,spellbook,arcane_recovery")));

        return d;
    }
}
