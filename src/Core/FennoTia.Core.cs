using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FennoTia.Core
{
/// <summary>Level 4-5 spells.</summary>
internal static class MountainSpellData
{
    internal static void Add(List<SpellDef> spells)
    {
        spells.Add(Make("ice_storm", "Ice Storm", 4, new[] { ClassId.Druid, ClassId.Sorcerer, ClassId.Wizard }, DndDamage.Cold, 40,
            7f, 6f, false, "Hail deals 60% cold and 40% bludgeoning damage. A physical save halves damage. The ground slows enemies by 40% for {dur}. {pow}",
            "FreezeGland", "fx_iceshard_hit"));
        spells.Add(Make("wall_of_fire", "Wall of Fire", 4, new[] { ClassId.Druid, ClassId.Sorcerer, ClassId.Wizard }, DndDamage.Fire, 40,
            6f, 30f, true, "Raise a 12 m wall across your aim. Enemies within 2 m of it burn every 2 s; a physical save halves each hit. Concentration. {pow}",
            "SurtlingCore", "vfx_FireballHit"));
        SpellDef ward = Make("death_ward", "Death Ward", 4, new[] { ClassId.Cleric, ClassId.Paladin }, DndDamage.Healing, 0,
            0f, 28800f, false, "Ward yourself or the ally you aim at for eight in-game hours. The next lethal hit leaves 1 HP and consumes the ward. Recasting replaces it.",
            "YmirRemains", "fx_DvergerMage_Support_start");
        // Make's area-attack defaults do not fit a buff, so archetype, skill, range and save are
        // reset here.
        ward.Archetype = SpellArchetype.AllyBuff;
        ward.Skill = SpellSkill.Faith;
        ward.Range = 20f;
        ward.Save = SaveType.None;
        spells.Add(ward);
        // Its skill is switched to Faith after all adds by a lookup on this id. A renamed id makes
        // that lookup come back null.
        spells.Add(Make("flame_strike", "Flame Strike", 5, new[] { ClassId.Cleric }, DndDamage.Fire, 48,
            5f, 0f, false, "A pillar strikes the aimed area, dealing equal fire and radiant damage. One physical save halves both. {pow}",
            "YmirRemains", "vfx_FireballHit"));
        // Zero points means a die with zero sides.
        spells.Add(Make("wall_of_stone", "Wall of Stone", 5, new[] { ClassId.Druid, ClassId.Sorcerer, ClassId.Wizard }, DndDamage.Bludgeoning, 0,
            6f, 45f, true, "Raise a temporary 12 m stone wall, 3 m high, across your aim. Blocks creatures and projectiles. Ends with concentration; never becomes a permanent building.",
            "Stone", "fx_gdking_rootspawn"));
        spells.Add(Make("arrow_volley", "Arrow Volley", 5, new[] { ClassId.Ranger }, DndDamage.Piercing, 64,
            8f, 0f, false, "Conjure a shower of arrows in the aimed area. A physical save halves the damage. Requires 5th-level Ranger magic (character level 17). {pow}",
            "ArrowSilver", "vfx_HitSparks"));
        // Flame Strike is radiant: divine skill.
        spells.Find((s) => s.Id == "flame_strike").Skill = SpellSkill.Faith;
    }

    private static SpellDef Make(string id, string name, int level, ClassId[] classes, DndDamage type, int points,
        float radius, float duration, bool concentration, string description, string icon, string fx)
    {
        // Points become a single die (1dN). Every spell defaults to an area attack on the
        // elemental skill with a physical half-damage save and 30 m range. Callers override fields
        // afterwards.
        return new SpellDef
        {
            Id = id, Name = name, Level = level, Classes = classes,
            Archetype = concentration ? SpellArchetype.Concentration : SpellArchetype.AreaAttack,
            Skill = SpellSkill.Elemental,
            DamageType = type, DiceCount = 1, DiceSides = points,
            Range = 30f, Radius = radius, Duration = duration,
            Concentration = concentration, Save = SaveType.Physical, HalfOnSave = true,
            Cooldown = 2f, CastTime = 0.8f,
            Vfx = fx, IconFrom = icon, Description = description,
        };
    }
}

/// <summary>
/// Immutable SRD race definitions. Stat bonuses are [str, dex, con, mag].
/// </summary>
public static class RaceData
{
    /// <summary>
    /// Returns null for any id without a definition, including None.
    /// </summary>
    public static RaceDef Get(RaceId id) { return Defs.TryGetValue(id, out RaceDef r) ? r : null; }

    private static RaceDef Make(RaceId id, string name, string summary, int str, int dex, int con, int mag,
        bool darkvision, float height, string[] traits, string[] choiceKeys = null)
    {
        var r = new RaceDef();
        r.Id = id; r.Name = name; r.Summary = summary;
        // Order is [str, dex, con, mag], matching the parameters.
        r.StatBonus = new[] { str, dex, con, mag };
        r.Darkvision = darkvision; r.Height = height;
        r.TraitIds = traits;
        // Never null, so callers can iterate without a check.
        r.ChoiceKeys = choiceKeys ?? new string[0];
        return r;
    }

    private static Dictionary<RaceId, RaceDef> Build()
    {
        var d = new Dictionary<RaceId, RaceDef>();
        // A duplicate id overwrites the earlier definition.
        void Add(RaceDef r) { d[r.Id] = r; }

        Add(Make(RaceId.Human, "Human", "+1 to every stat and faster skill gain.",
            1, 1, 1, 1, false, 1.0f, new[] { "versatile" }));
        Add(Make(RaceId.Elf, "Elf", "Darkvision, immune to sleep and charm, Trance (shorter rest).",
            0, 2, 0, 1, true, 1.0f, new[] { "darkvision", "fey_ancestry", "trance" }));
        Add(Make(RaceId.HalfElf, "Half-Elf", "Darkvision, +MAG, resists charm.",
            0, 1, 1, 2, true, 1.0f, new[] { "darkvision", "fey_ancestry" }));
        Add(Make(RaceId.Dwarf, "Dwarf", "Darkvision, poison resistance, no heavy-armor slowdown, senses ore.",
            1, 0, 2, 0, true, 0.85f, new[] { "darkvision", "dwarven_resilience", "armor_unhindered", "stonecunning" }));
        Add(Make(RaceId.Halfling, "Halfling", "Lucky (a small chance that a hit misses you) and immune to fear.",
            0, 2, 1, 0, false, 0.75f, new[] { "lucky", "brave" }));
        Add(Make(RaceId.Gnome, "Gnome", "Darkvision and resistance to enemy spells.",
            0, 1, 0, 2, true, 0.75f, new[] { "darkvision", "gnome_cunning" }));
        Add(Make(RaceId.HalfOrc, "Half-Orc", "Darkvision, Relentless Endurance, brutal critical hits.",
            2, 0, 1, 0, true, 1.0f, new[] { "darkvision", "relentless_endurance", "savage_attacks" }));
        Add(Make(RaceId.Tiefling, "Tiefling", "Darkvision, fire resistance and Hellish Rebuke.",
            0, 1, 0, 2, true, 1.0f, new[] { "darkvision", "hellish_resistance", "infernal_legacy" }));
        Add(Make(RaceId.Dragonborn, "Dragonborn", "Breath weapon and matching resistance (pick an element).",
            2, 0, 0, 1, false, 1.0f, new[] { "draconic_ancestry", "breath_weapon" }, new[] { "dragon_element" }));
        Add(Make(RaceId.Goliath, "Goliath", "Frost resistance, Freezing counts as Cold, big carry weight, Stone's Endurance.",
            2, 0, 1, 0, false, 1.15f, new[] { "stone_endurance", "powerful_build", "mountain_born" }));
        return d;
    }

    public static readonly Dictionary<RaceId, RaceDef> Defs = Build();
}

/// <summary>
/// Parsing and application of the SRD race proficiency and class core-skill tables, and the
/// helpers creation and respec use. Pure: no game state. The config strings carry the defaults.
///
/// Race table format:   "Race:Skill=level,Skill=level;Race:..."   Weapons expands to every weapon skill.
/// Class table format:  "Class:Core,Core;Class:..."
/// </summary>
public static class SkillData
{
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

    private static Dictionary<RaceId, Dictionary<Skills.SkillType, int>> _races;
    private static Dictionary<ClassId, Skills.SkillType[]> _cores;
    private static Dictionary<string, Skills.SkillType> _lookup;

    private static string Norm(string s)
    {
        var sb = new System.Text.StringBuilder();
        // Keeps only letters and digits, lowercased, so "Blood Magic", "blood_magic" and
        // "BLOODMAGIC" all give "bloodmagic". Null gives "".
        foreach (char ch in s ?? "") if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
        return sb.ToString();
    }

    private static Dictionary<string, Skills.SkillType> Lookup()
    {
        // Built once and reused for the rest of the process.
        if (_lookup != null) return _lookup;
        var map = new Dictionary<string, Skills.SkillType>();
        foreach (Skills.SkillType s in System.Enum.GetValues(typeof(Skills.SkillType)))
            if (s != Skills.SkillType.None && s != Skills.SkillType.All) map[Norm(s.ToString())] = s;
        // Short aliases are added after the enum names, so on a clash the alias wins.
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
        // Faith is named directly instead of through its enum text.
        if (t == Faith.Skill) return "Faith";
        string enumName = t.ToString();
        var b = new System.Text.StringBuilder(enumName.Length + 2);
        for (int i = 0; i < enumName.Length; i++)
        {
            // A space goes only between a lowercase letter and the capital after it, so
            // "ElementalMagic" gives "Elemental Magic" and runs of capitals stay together.
            if (i > 0 && char.IsUpper(enumName[i]) && char.IsLower(enumName[i - 1])) b.Append(' ');
            b.Append(enumName[i]);
        }
        return b.ToString();
    }

    private static bool TryParseRace(string name, out RaceId race)
    {
        string k = Norm(name);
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
        foreach (string clause in (text ?? "").Split(new[] { ';', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            string c = clause.Trim();
            if (c.Length == 0) continue;
            int colon = c.IndexOf(':');
            // colon <= 0 rejects both a missing colon and an empty race name.
            if (colon <= 0 || !TryParseRace(c.Substring(0, colon), out RaceId race))
            { errors?.Add("unknown race in '" + c + "'"); continue; }
            // A race named in several clauses merges into one map rather than replacing it.
            var map = result.TryGetValue(race, out var existing) ? existing : result[race] = new Dictionary<Skills.SkillType, int>();
            foreach (string pair in c.Substring(colon + 1).Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                // eq <= 0 rejects a missing '=' or an empty skill name.
                if (eq <= 0 || !int.TryParse(pair.Substring(eq + 1).Trim(), out int level))
                { errors?.Add("bad skill '" + pair.Trim() + "' for " + race); continue; }
                // Out-of-range levels are clamped to 0-100 rather than rejected.
                level = Math.Max(0, Math.Min(100, level));
                string name = pair.Substring(0, eq);
                // "Weapons" goes through Raise like any skill, so an explicit higher level for one
                // weapon wins whatever the clause order.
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
                // Duplicates are dropped and first-seen order is kept.
                if (!skills.Contains(skill)) skills.Add(skill);
            }
            // A later clause for the same class replaces the earlier one entirely. Race clauses
            // merge instead.
            result[cls] = skills.ToArray();
        }
        return result;
    }

    /// <summary>
    /// Keeps the higher level, so duplicate entries never lower a skill.
    /// </summary>
    private static void Raise(Dictionary<Skills.SkillType, int> map, Skills.SkillType skill, int level)
    { if (!map.TryGetValue(skill, out int cur) || level > cur) map[skill] = level; }

    private static void EnsureTables()
    {
        // Parses lazily only when Apply has not run since startup or since ResetToDefaults.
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
        // Falls back to the defaults only when nothing parsed. A partly valid table keeps just its
        // good clauses, and races or classes it leaves out get no entries.
        _races = races.Count > 0 ? races : ParseRaceTable(DefaultRaceTable, null);
        _cores = cores.Count > 0 ? cores : ParseClassTable(DefaultClassTable, null);
        ClassCoreStart = Math.Max(0, Math.Min(100, classCoreStart));
        // Only floored at 0; there is no upper cap on the multiplier.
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
    /// None is never treated as a core skill, even if a table lists it.
    /// </summary>
    public static bool IsCoreSkill(ClassId cls, Skills.SkillType skill) { return skill != Skills.SkillType.None && Array.IndexOf(CoreSkills(cls), skill) >= 0; }

    /// <summary>Starting skill levels: race proficiencies plus the class core bonus, clamped to 0-100.</summary>
    public static Dictionary<Skills.SkillType, int> StartingLevels(RaceId race, ClassId cls)
    {
        var m = new Dictionary<Skills.SkillType, int>();
        foreach (var kv in RaceSkills(race)) m[kv.Key] = kv.Value;
        foreach (var core in CoreSkills(cls))
        { int cur = m.TryGetValue(core, out var v) ? v : 0; m[core] = cur + ClassCoreStart; }
        // Clamped after summing, because race 100 plus the core bonus would exceed 100.
        foreach (var key in m.Keys.ToList()) m[key] = Math.Max(0, Math.Min(100, m[key]));
        return m;
    }

    /// <summary>Target level for a seeded skill: the target, or the current level if already higher.</summary>
    public static float SeededLevel(float current, int target) { return Math.Max(current, (float)target); }

    public static float XpMultiplier(bool core, bool proficient, float coreMult, float nonProfMult)
    { float m = 1f; if (core) m *= coreMult; if (!proficient) m *= nonProfMult; return m; }

    /// <summary>XP multiplier for a skill using the live core multiplier.</summary>
    public static float XpMultiplier(ClassId cls, Skills.SkillType skill, bool proficient, float nonProfMult)
    { return XpMultiplier(IsCoreSkill(cls, skill), proficient, ClassCoreXpMultiplier, nonProfMult); }

    /// <summary>Display string of a level map, highest first. Empty map gives "".</summary>
    public static string Describe(IDictionary<Skills.SkillType, int> levels)
    {
        if (levels == null || levels.Count == 0) return "";
        // Ties in level are ordered by display name, ordinal, so the output is stable.
        return string.Join(", ", levels.OrderByDescending((kv) => kv.Value).ThenBy((kv) => DisplayName(kv.Key), StringComparer.Ordinal)
            .Select((kv) => DisplayName(kv.Key) + " " + kv.Value));
    }

    // Live scalars, set by Apply. Defaults match the config defaults.
    public static int ClassCoreStart = DefaultClassCoreStart;
    public static float ClassCoreXpMultiplier = DefaultClassCoreXpMultiplier;
}

/// <summary>Spell slot by caster type and level.</summary>
public static class SlotTables
{
    /// <summary>
    /// Clamps to 1-20 before making the 0-based index, so level 0 or below reads the level-1 row
    /// and anything above 20 reads the level-20 row.
    /// </summary>
    private static int Idx(int level) { return Math.Max(1, Math.Min(20, level)) - 1; }

    public static int PactSlotCount(int level) { return PactCount[Idx(level)]; }
    public static int PactSlotLevel(int level) { return PactLevel[Idx(level)]; }

    // Cached per caster type, class and level; cleared when the wizard extra slots change.
    private static readonly Dictionary<long, int[]> Cache = new Dictionary<long, int[]>();
    /// <summary>
    /// int.MinValue never equals a real setting, so the first call always syncs the cache.
    /// </summary>
    private static int _cacheExtra = int.MinValue;

    /// <summary>Slot counts per spell level (index 1-9) for a caster type and character level.</summary>
    public static int[] Slots(CasterType type, ClassId cls, int level)
    {
        // Build bakes the wizard extra slots into each array, so every cached entry is dropped
        // once that setting differs from the value the cache was built with.
        if (_cacheExtra != FennoTia.Rules.RulesParams.WizardExtraSlots) { Cache.Clear(); _cacheExtra = FennoTia.Rules.RulesParams.WizardExtraSlots; }
        // Key layout: caster type in bits 32 and up, class from bit 8, clamped level index (0-19)
        // in the low byte. For example, type 1, class 3, level 5 gives (1<<32)|(3<<8)|4 =
        // 4294968068. Levels above 20 share the level-20 key.
        long key = ((long)(int)type << 32) | ((long)(int)cls << 8) | (uint)Idx(level);
        // The cached array itself is returned and shared between callers, so callers must not
        // modify it.
        if (Cache.TryGetValue(key, out var v)) return v;
        var result = Build(type, cls, level);
        Cache[key] = result;
        return result;
    }

    private static int[] Build(CasterType type, ClassId cls, int level)
    {
        // Index 0 is unused so each index equals the spell level; arrays always have length 10.
        int[] slots = new int[10];
        switch (type)
        {
            case CasterType.Full: Copy(Full[Idx(level)], slots); break;
            case CasterType.Half: Copy(Half[Idx(level)], slots); break;
            // A pact caster has slots at one level only. For example, level 9 gives PactLevel[8]=5
            // and PactCount[8]=2, so slots[5]=2.
            case CasterType.Pact: slots[PactSlotLevel(level)] = PactSlotCount(level); break;
        }
        // The extra applies only to slot levels the wizard already has, so it never unlocks a
        // higher level. A negative setting lowers the counts instead.
        if (cls == ClassId.Wizard && FennoTia.Rules.RulesParams.WizardExtraSlots != 0)
            for (int l = 1; l <= 9; l++) if (slots[l] > 0) slots[l] += FennoTia.Rules.RulesParams.WizardExtraSlots;
        return slots;
    }

    /// <summary>
    /// Shifts by one: src[0] is the count of 1st-level slots and lands in dst[1].
    /// </summary>
    private static void Copy(int[] src, int[] dst) { for (int i = 0; i < src.Length && i + 1 < dst.Length; i++) dst[i + 1] = src[i]; }

    /// <summary>Convenience: derive the caster type from the class itself.</summary>
    public static int[] Slots(ClassId cls, int level)
    { var d = ClassData.Get(cls); return Slots(d != null ? d.Caster : CasterType.None, cls, level); }

    /// <summary>Highest slot level currently available, or 0.</summary>
    public static int HighestSlotLevel(ClassId cls, int level)
    {
        var s = Slots(cls, level);
        // Scans downward, so the first nonzero slot count found is the highest.
        for (int l = 9; l >= 1; l--) if (s[l] > 0) return l;
        return 0;
    }

    // Full caster L1..20: slots 1..9. Half caster (starts at 2): slots 1..5.
    private static readonly int[][] Full = new[]
    {
        new[] {2}, new[] {3}, new[] {4,2}, new[] {4,3}, new[] {4,3,2}, new[] {4,3,3}, new[] {4,3,3,1}, new[] {4,3,3,2},
        new[] {4,3,3,3,1}, new[] {4,3,3,3,2}, new[] {4,3,3,3,2,1}, new[] {4,3,3,3,2,1}, new[] {4,3,3,3,2,1,1}, new[] {4,3,3,3,2,1,1},
        new[] {4,3,3,3,2,1,1,1}, new[] {4,3,3,3,2,1,1,1}, new[] {4,3,3,3,2,1,1,1,1}, new[] {4,3,3,3,3,1,1,1,1}, new[] {4,3,3,3,3,2,1,1,1}, new[] {4,3,3,3,3,2,2,1,1}
    };
    /// <summary>
    /// Row 0 is empty: a half caster has no slots at character level 1.
    /// </summary>
    private static readonly int[][] Half = new[]
    {
        new int[0], new[] {2}, new[] {3}, new[] {3}, new[] {4,2}, new[] {4,2}, new[] {4,3}, new[] {4,3},
        new[] {4,3,2}, new[] {4,3,2}, new[] {4,3,3}, new[] {4,3,3}, new[] {4,3,3,1}, new[] {4,3,3,1},
        new[] {4,3,3,2}, new[] {4,3,3,2}, new[] {4,3,3,3,1}, new[] {4,3,3,3,1}, new[] {4,3,3,3,2}, new[] {4,3,3,3,2}
    };
    // Pact (Warlock): slot count and slot level by character level.
    private static readonly int[] PactCount = { 1, 2, 2, 2, 2,2,2,2,2,2, 3,3,3,3,3,3, 4,4,4,4 };
    private static readonly int[] PactLevel = { 1, 1, 2, 2, 3,3,4,4,5,5,5,5,5,5,5,5,5,5,5,5 };
}
}
