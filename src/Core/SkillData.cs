/*
 * Holds race skill proficiencies and class core skills, parsed from semicolon-separated text
 * tables, and derives starting levels, XP multipliers and display strings from them. Name matching
 * goes through Norm and a cached skill-name lookup, so spacing and case in config text do not
 * matter. Parsed tables live in static fields that are filled lazily from the default strings on
 * first read, or replaced wholesale by Apply. ResetToDefaults clears them so the next read parses
 * the defaults again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FennoTia.Core;

/// <summary>
/// Parsing and application of the SRD race proficiency and class core-skill tables, and the
/// helpers creation and respec use. Pure: no game state. The config strings carry the defaults.
///
/// Race table format:   "Race:Skill=level,Skill=level;Race:..."   Weapons expands to every weapon skill.
/// Class table format:  "Class:Core,Core;Class:..."
/// </summary>
public static class SkillData
{
    /// <summary>
    /// Races with no clause here get no proficiencies. A race may appear in several clauses, and
    /// for each skill the parser keeps the highest level.
    /// </summary>
    public const string DefaultRaceTable =
        "Human:Weapons=5,Blocking=5;" +
        "Elf:Bows=15,Sneak=15,Dodge=10,Knives=5;" +
        "HalfElf:Bows=10,Sneak=10,BloodMagic=5,Swords=5;" +
        "Dwarf:Pickaxes=20,Axes=10,Clubs=10,Blocking=10,Crafting=10;" +
        "Halfling:Sneak=20,Knives=10,Dodge=10,Cooking=15;" +
        "Gnome:ElementalMagic=10,Crafting=15,Crossbows=10;" +
        "HalfOrc:Axes=15,Clubs=10,Unarmed=10,Run=10;" +
        "Tiefling:ElementalMagic=15,BloodMagic=10,Knives=5;" +
        "Dragonborn:Swords=10,Polearms=10,ElementalMagic=10,Blocking=5;" +
        "Goliath:Clubs=15,Run=10,Jump=10,Swim=10,Polearms=5";

    /// <summary>
    /// A class may have an empty core list. If a class appears twice, the later clause replaces the
    /// earlier one.
    /// </summary>
    public const string DefaultClassTable =
        "Barbarian:Axes,Clubs,Unarmed,Run;" +
        "Bard:Knives,Swords,BloodMagic,Dodge;" +
        "Cleric:Clubs,Blocking,Faith;" +
        "Druid:Spears,ElementalMagic,BloodMagic,Farming;" +
        "Fighter:Swords,Axes,Polearms,Blocking;" +
        "Monk:Unarmed,Dodge,Run,Jump;" +
        "Paladin:Swords,Clubs,Blocking,Faith;" +
        "Ranger:Bows,Spears,Sneak,Run;" +
        "Rogue:Knives,Swords,Crossbows,Sneak,Dodge;" +
        "Sorcerer:ElementalMagic,Dodge;" +
        "Warlock:ElementalMagic,BloodMagic,Knives;" +
        "Wizard:ElementalMagic,BloodMagic";

    public const int DefaultClassCoreStart = 5;
    public const float DefaultClassCoreXpMultiplier = 1.5f;

    /// <summary>
    /// Null until EnsureTables or Apply fills it, so every reader must go through EnsureTables
    /// first.
    /// </summary>
    private static Dictionary<RaceId, Dictionary<Skills.SkillType, int>> _races;
    private static Dictionary<ClassId, Skills.SkillType[]> _cores;
    /// <summary>
    /// Built once by Lookup and never rebuilt, because the enum and its aliases do not change at
    /// run time.
    /// </summary>
    private static Dictionary<string, Skills.SkillType> _lookup;

    /// <summary>
    /// Keeps only letters and digits, lowercased, so "Blood Magic" and "blood_magic" both become
    /// "bloodmagic". Null gives "".
    /// </summary>
    private static string Norm(string s)
    {
        var sb = new System.Text.StringBuilder();
        foreach (char ch in s ?? "") if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
        return sb.ToString();
    }

    private static Dictionary<string, Skills.SkillType> Lookup()
    {
        if (_lookup != null) return _lookup;
        var map = new Dictionary<string, Skills.SkillType>();
        // None and All are left out so that config text cannot name them.
        foreach (Skills.SkillType s in System.Enum.GetValues(typeof(Skills.SkillType)))
            if (s != Skills.SkillType.None && s != Skills.SkillType.All) map[Norm(s.ToString())] = s;
        // Short aliases that sit alongside the full enum names. The faith entry maps to
        // Faith.Skill, which may not be an ordinary enum member.
        map["elemental"] = Skills.SkillType.ElementalMagic;
        map["blood"] = Skills.SkillType.BloodMagic;
        map["faith"] = Faith.Skill;
        return _lookup = map;
    }

    /// <summary>Case and space insensitive skill name, or false.</summary>
    public static bool TryParseSkill(string name, out Skills.SkillType skill) { return Lookup().TryGetValue(Norm(name), out skill); }

    /// <summary>Display form of a skill name: single space before interior capitals (BloodMagic -> Blood Magic).</summary>
    public static string DisplayName(Skills.SkillType t)
    {
        if (t == Faith.Skill) return "Faith";
        string enumName = t.ToString();
        var b = new System.Text.StringBuilder(enumName.Length + 2);
        for (int i = 0; i < enumName.Length; i++)
        {
            // A space goes in only where a capital follows a lowercase letter, so "ElementalMagic"
            // becomes "Elemental Magic" and runs of capitals stay joined.
            if (i > 0 && char.IsUpper(enumName[i]) && char.IsLower(enumName[i - 1])) b.Append(' ');
            b.Append(enumName[i]);
        }
        return b.ToString();
    }

    private static bool TryParseRace(string name, out RaceId race)
    {
        string k = Norm(name);
        // Linear scan over the enum, with None left out, so "None" in a table is reported as an
        // unknown race.
        foreach (RaceId r in System.Enum.GetValues(typeof(RaceId)))
            if (r != RaceId.None && Norm(r.ToString()) == k) { race = r; return true; }
        race = RaceId.None; return false;
    }

    private static bool TryParseClass(string name, out ClassId cls)
    {
        string k = Norm(name);
        foreach (ClassId c in System.Enum.GetValues(typeof(ClassId)))
            if (c != ClassId.None && Norm(c.ToString()) == k) { cls = c; return true; }
        cls = ClassId.None; return false;
    }

    /// <summary>Parse "Dwarf:Pickaxes=20,Axes=10;Elf:Bows=15" into race -> skills. Bad bits go to errors.</summary>
    public static Dictionary<RaceId, Dictionary<Skills.SkillType, int>> ParseRaceTable(string text, List<string> errors)
    {
        var result = new Dictionary<RaceId, Dictionary<Skills.SkillType, int>>();
        // Newlines count as clause separators, so a table can be written one race per line.
        foreach (string clause in (text ?? "").Split(new[] { ';', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            string c = clause.Trim();
            if (c.Length == 0) continue;
            int colon = c.IndexOf(':');
            // A colon at index 0 or a missing colon means there is no race name.
            if (colon <= 0 || !TryParseRace(c.Substring(0, colon), out RaceId race))
            { errors?.Add("unknown race in '" + c + "'"); continue; }
            // Repeated clauses for one race merge into a single map instead of replacing it.
            var map = result.TryGetValue(race, out var existing) ? existing : result[race] = new Dictionary<Skills.SkillType, int>();
            foreach (string pair in c.Substring(colon + 1).Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                // A pair like "=5" has eq at 0 and is rejected, and so is a pair with a
                // non-numeric level.
                if (eq <= 0 || !int.TryParse(pair.Substring(eq + 1).Trim(), out int level))
                { errors?.Add("bad skill '" + pair.Trim() + "' for " + race); continue; }
                // Clamped before storing, so "Axes=150" is stored as 100 and "Axes=-3" as 0.
                level = Math.Max(0, Math.Min(100, level));
                string name = pair.Substring(0, eq);
                // "Weapons" raises every weapon skill to this level, but never lowers one that an
                // earlier pair in the same race already set higher.
                if (Norm(name) == "weapons") { foreach (var w in ClassData.AllWeaponSkills) Raise(map, w, level); continue; }
                if (!TryParseSkill(name, out Skills.SkillType skill)) { errors?.Add("unknown skill '" + name.Trim() + "' for " + race); continue; }
                Raise(map, skill, level);
            }
        }
        return result;
    }

    /// <summary>Parse "Cleric:Clubs,Blocking;Wizard:ElementalMagic" into class -> core skills.</summary>
    public static Dictionary<ClassId, Skills.SkillType[]> ParseClassTable(string text, List<string> errors)
    {
        var result = new Dictionary<ClassId, Skills.SkillType[]>();
        foreach (string clause in (text ?? "").Split(new[] { ';', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            string c = clause.Trim();
            if (c.Length == 0) continue;
            int colon = c.IndexOf(':');
            if (colon <= 0 || !TryParseClass(c.Substring(0, colon), out ClassId cls))
            { errors?.Add("unknown class in '" + c + "'"); continue; }
            var skills = new List<Skills.SkillType>();
            foreach (string name in c.Substring(colon + 1).Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                if (!TryParseSkill(name, out Skills.SkillType skill)) { errors?.Add("unknown skill '" + name.Trim() + "' for " + cls); continue; }
                // Duplicate names are dropped and the first-seen order is kept. A clause whose
                // skills all fail still installs an empty array.
                if (!skills.Contains(skill)) skills.Add(skill);
            }
            result[cls] = skills.ToArray();
        }
        return result;
    }

    /// <summary>
    /// Keeps the higher of the existing and new level, so "Axes=10,Axes=5" leaves Axes at 10.
    /// </summary>
    private static void Raise(Dictionary<Skills.SkillType, int> map, Skills.SkillType skill, int level)
    { if (!map.TryGetValue(skill, out int cur) || level > cur) map[skill] = level; }

    private static void EnsureTables()
    {
        // Errors are passed as null here, so problems in the defaults are not reported anywhere.
        if (_races == null) _races = ParseRaceTable(DefaultRaceTable, null);
        if (_cores == null) _cores = ParseClassTable(DefaultClassTable, null);
    }

    /// <summary>
    /// Install parsed tables and scalars from config. Unparseable text keeps the defaults and is
    /// reported. Returns problems for the startup log.
    /// </summary>
    public static List<string> Apply(string raceTable, string classTable, int classCoreStart, float classCoreXpMultiplier)
    {
        var errors = new List<string>();
        var races = ParseRaceTable(raceTable, errors);
        var cores = ParseClassTable(classTable, errors);
        // The defaults are used only when nothing at all parsed. A partly valid table is installed
        // as it is, and races or classes missing from it end up with no entries.
        _races = races.Count > 0 ? races : ParseRaceTable(DefaultRaceTable, null);
        _cores = cores.Count > 0 ? cores : ParseClassTable(DefaultClassTable, null);
        // The start bonus is clamped to 0-100. A negative multiplier becomes 0, which makes core
        // skills gain no XP.
        ClassCoreStart = Math.Max(0, Math.Min(100, classCoreStart));
        ClassCoreXpMultiplier = Math.Max(0f, classCoreXpMultiplier);
        return errors;
    }

    /// <summary>Test support: defaults back in with built-in scalars.</summary>
    public static void ResetToDefaults()
    { _races = null; _cores = null; ClassCoreStart = DefaultClassCoreStart; ClassCoreXpMultiplier = DefaultClassCoreXpMultiplier; }

    public static IReadOnlyDictionary<Skills.SkillType, int> RaceSkills(RaceId race)
    { EnsureTables(); return _races.TryGetValue(race, out var m) ? m : new Dictionary<Skills.SkillType, int>(); }

    public static Skills.SkillType[] CoreSkills(ClassId cls)
    { EnsureTables(); return _cores.TryGetValue(cls, out var s) ? s : new Skills.SkillType[0]; }

    /// <summary>
    /// None is never core, even if a table somehow contained it.
    /// </summary>
    public static bool IsCoreSkill(ClassId cls, Skills.SkillType skill) { return skill != Skills.SkillType.None && Array.IndexOf(CoreSkills(cls), skill) >= 0; }

    /// <summary>Starting skill levels: race proficiencies plus the class core bonus, clamped to 0-100.</summary>
    public static Dictionary<Skills.SkillType, int> StartingLevels(RaceId race, ClassId cls)
    {
        var m = new Dictionary<Skills.SkillType, int>();
        foreach (var kv in RaceSkills(race)) m[kv.Key] = kv.Value;
        // The core bonus adds to the race level, and a core skill with no race level starts from
        // 0. With the defaults and a start of 5, a Dwarf Fighter gets Axes 15, Blocking 15, Swords
        // 5 and Polearms 5.
        foreach (var core in CoreSkills(cls))
        { int cur = m.TryGetValue(core, out var v) ? v : 0; m[core] = cur + ClassCoreStart; }
        // Clamping happens after the bonus is added, so a race level of 100 on a core skill stays
        // 100.
        foreach (var key in m.Keys.ToList()) m[key] = Math.Max(0, Math.Min(100, m[key]));
        return m;
    }

    /// <summary>Target level for a seeded skill: the target, or the current level if already higher.</summary>
    public static float SeededLevel(float current, int target) { return Math.Max(current, target); }

    /// <summary>
    /// The factors multiply. A core, non-proficient skill with coreMult 1.5 and nonProfMult 0.5
    /// gives 0.75.
    /// </summary>
    public static float XpMultiplier(bool core, bool proficient, float coreMult, float nonProfMult)
    { float m = 1f; if (core) m *= coreMult; if (!proficient) m *= nonProfMult; return m; }

    /// <summary>XP multiplier for a skill using the live core multiplier.</summary>
    public static float XpMultiplier(ClassId cls, Skills.SkillType skill, bool proficient, float nonProfMult)
    { return XpMultiplier(IsCoreSkill(cls, skill), proficient, ClassCoreXpMultiplier, nonProfMult); }

    /// <summary>Display string of a level map, highest first. Empty map gives "".</summary>
    public static string Describe(IDictionary<Skills.SkillType, int> levels)
    {
        if (levels == null || levels.Count == 0) return "";
        // Ties at the same level are ordered by display name, so {Swords 5, Axes 15, Blocking 15}
        // gives "Axes 15, Blocking 15, Swords 5".
        return string.Join(", ", levels.OrderByDescending((kv) => kv.Value).ThenBy((kv) => DisplayName(kv.Key), StringComparer.Ordinal)
            .Select((kv) => DisplayName(kv.Key) + " " + kv.Value));
    }

    // Live scalars, set by Apply. Defaults match the config defaults.
    public static int ClassCoreStart = DefaultClassCoreStart;
    /// <summary>
    /// Read on each call to the live XpMultiplier overload, so a change made by Apply applies
    /// immediately.
    /// </summary>
    public static float ClassCoreXpMultiplier = DefaultClassCoreXpMultiplier;
}
