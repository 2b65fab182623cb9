/*
 * Builds a fixed table of race definitions once, when the class is first used, and answers lookups
 * by RaceId. Make fills one RaceDef from its arguments, Build adds one definition per race to a
 * new dictionary, and Defs keeps that dictionary; Get returns null for any id missing from it.
 */
using System.Collections.Generic;

namespace FennoTia.Core;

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
        // The array is stored by reference, as passed.
        r.TraitIds = traits;
        // Never null, so callers can iterate without a check.
        r.ChoiceKeys = choiceKeys ?? new string[0];
        return r;
    }

    private static Dictionary<RaceId, RaceDef> Build()
    {
        // The local Add below writes by key, so each id holds one definition.
        var d = new Dictionary<RaceId, RaceDef>();
        // A duplicate id overwrites the earlier definition.
        void Add(RaceDef r) { d[r.Id] = r; }

        // Human's +1 to each stat totals 4; every other race below totals 3, for example Elf
        // 0+2+0+1.
        Add(Make(RaceId.Human, "Human", "+1 to every stat and faster skill gain.",
            1, 1, 1, 1, false, 1.0f, new[] { "versatile" }));
        Add(Make(RaceId.Elf, "Elf", "Darkvision, immune to sleep and charm, Trance (shorter rest).",
            0, 2, 0, 1, true, 1.0f, new[] { "darkvision", "fey_ancestry", "trance" }));
        Add(Make(RaceId.HalfElf, "Half-Elf", "Darkvision, +MAG, resists charm.",
            0, 1, 1, 2, true, 1.0f, new[] { "darkvision", "fey_ancestry" }));
        // Heights run from 0.75 (Halfling, Gnome) through 0.85 (Dwarf) up to 1.15 (Goliath); the
        // rest are 1.0.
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
        // Dragonborn is the only race that passes choiceKeys; every other race gets the empty
        // array from Make.
        Add(Make(RaceId.Dragonborn, "Dragonborn", "Breath weapon and matching resistance (pick an element).",
            2, 0, 0, 1, false, 1.0f, new[] { "draconic_ancestry", "breath_weapon" }, new[] { "dragon_element" }));
        Add(Make(RaceId.Goliath, "Goliath", "Frost resistance, Freezing counts as Cold, big carry weight, Stone's Endurance.",
            2, 0, 1, 0, false, 1.15f, new[] { "stone_endurance", "powerful_build", "mountain_born" }));
        return d;
    }

    /// <summary>
    /// A static initializer, so Build runs once before the class is first used, and Get reads this
    /// dictionary.
    /// </summary>
    public static readonly Dictionary<RaceId, RaceDef> Defs = Build();
}
