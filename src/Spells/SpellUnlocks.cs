/*
 * Holds per-spell passive rewards that turn on once a character's highest spell level reaches a
 * threshold. No training step is involved. A built-in catalog seeds a mutable table. A lazily
 * built index groups that table by spell id and sorts each group by level, and For, Has,
 * GainedBetween and TooltipLines all read through it. SetTable swaps the table contents, drops the
 * index so the next lookup rebuilds it, and returns Validate's problem list. SpellLevelFromData
 * can supply the spell levels that Validate checks against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FennoTia.Core;

namespace FennoTia.Spells
{
    // Spell Additions: small passive rewards tied to reaching spell levels.
    // Unlocks are data, not training: reaching the level is enough.
    public static class SpellUnlocks
    {
        // The built-in catalog.
        internal static readonly SpellUnlock[] Catalog = new SpellUnlock[]
        {
            new SpellUnlock { SpellId = "fire_bolt", AtSpellLevel = 2, Key = "ignite",
                Text = "Adds burning damage." },
            new SpellUnlock { SpellId = "ray_of_frost", AtSpellLevel = 3, Key = "freeze",
                Text = "Three slow hits briefly root the target." },
            new SpellUnlock { SpellId = "shocking_grasp", AtSpellLevel = 2, Key = "wet_bonus",
                Text = "More damage against Wet targets." },
            new SpellUnlock { SpellId = "acid_splash", AtSpellLevel = 3, Key = "radius",
                Text = "Larger splash radius." },
            new SpellUnlock { SpellId = "sacred_flame", AtSpellLevel = 2, Key = "vs_undead",
                Text = "More damage against undead and fiends." },
            new SpellUnlock { SpellId = "eldritch_blast", AtSpellLevel = 3, Key = "split",
                Text = "Beams split between nearby enemies." },
            new SpellUnlock { SpellId = "vicious_mockery", AtSpellLevel = 3, Key = "long",
                Text = "The damage debuff lasts twice as long." },
            new SpellUnlock { SpellId = "shillelagh", AtSpellLevel = 3, Key = "stagger",
                Text = "Club hits deal more stagger." },
            new SpellUnlock { SpellId = "light", AtSpellLevel = 3, Key = "place",
                Text = "Crouch to leave an orb until your next long rest." },
            new SpellUnlock { SpellId = "magic_missile", AtSpellLevel = 3, Key = "spread",
                Text = "Darts spread between up to three nearby enemies." },
            new SpellUnlock { SpellId = "burning_hands", AtSpellLevel = 2, Key = "ignite",
                Text = "Adds burning damage." },
            new SpellUnlock { SpellId = "shield", AtSpellLevel = 3, Key = "stagger",
                Text = "Blocking a hit staggers the attacker." },
            new SpellUnlock { SpellId = "thunderwave", AtSpellLevel = 2, Key = "radius",
                Text = "Larger burst radius." },
            new SpellUnlock { SpellId = "sleep", AtSpellLevel = 2, Key = "radius",
                Text = "Larger sleep radius." },
            new SpellUnlock { SpellId = "sleep", AtSpellLevel = 3, Key = "ambush",
                Text = "The waking hit deals extra damage." },
            new SpellUnlock { SpellId = "mage_armor", AtSpellLevel = 3, Key = "nimble",
                Text = "Dodge stamina costs less." },
            new SpellUnlock { SpellId = "cure_wounds", AtSpellLevel = 2, Key = "regen",
                Text = "The ally regenerates additional health." },
            new SpellUnlock { SpellId = "bless", AtSpellLevel = 3, Key = "radius",
                Text = "Larger blessing radius." },
            new SpellUnlock { SpellId = "guiding_bolt", AtSpellLevel = 3, Key = "two_hits",
                Text = "The rider empowers two hits." },
            new SpellUnlock { SpellId = "shield_of_faith", AtSpellLevel = 3, Key = "self_too",
                Text = "Also shields the caster." },
            new SpellUnlock { SpellId = "entangle", AtSpellLevel = 2, Key = "thorns",
                Text = "Thorns damage and slow enemies in the area." },
            new SpellUnlock { SpellId = "entangle", AtSpellLevel = 3, Key = "radius",
                Text = "Larger area." },
            new SpellUnlock { SpellId = "goodberry", AtSpellLevel = 3, Key = "stamina",
                Text = "Berries restore stamina too." },
            new SpellUnlock { SpellId = "hunters_mark", AtSpellLevel = 3, Key = "jump",
                Text = "The mark jumps to a nearby enemy when its target dies." },
            new SpellUnlock { SpellId = "hellish_rebuke", AtSpellLevel = 3, Key = "long",
                Text = "The stance lasts eight seconds." },
            new SpellUnlock { SpellId = "scorching_ray", AtSpellLevel = 3, Key = "spread",
                Text = "Rays spread between nearby enemies." },
            new SpellUnlock { SpellId = "misty_step", AtSpellLevel = 3, Key = "far",
                Text = "Blink up to fifteen metres." },
            new SpellUnlock { SpellId = "hold_person", AtSpellLevel = 3, Key = "two",
                Text = "Hold up to two humanoids." },
            new SpellUnlock { SpellId = "spiritual_weapon", AtSpellLevel = 3, Key = "stagger",
                Text = "Weapon hits stagger." },
            new SpellUnlock { SpellId = "moonbeam", AtSpellLevel = 3, Key = "radius",
                Text = "Wider beam." },
            new SpellUnlock { SpellId = "invisibility", AtSpellLevel = 3, Key = "two",
                Text = "Hide the caster and one nearby ally." },
            new SpellUnlock { SpellId = "aid", AtSpellLevel = 3, Key = "stamina",
                Text = "Also increases maximum stamina." },
            new SpellUnlock { SpellId = "lesser_restoration", AtSpellLevel = 3, Key = "ward",
                Text = "Ten seconds of immunity to the cleansed ailments." }
        };

        /// <summary>
        /// Cache behind BySpell. Null means it must be rebuilt from Table on the next access, and
        /// SetTable relies on this to publish a new table.
        /// </summary>
        private static Dictionary<string, List<SpellUnlock>> _bySpell;
        private static Dictionary<string, List<SpellUnlock>> BySpell
        {
            get
            {
                if (_bySpell != null) return _bySpell;
                // Groups Table by exact (ordinal) spell id and sorts each group by AtSpellLevel,
                // so lists come out lowest level first. For example, sleep yields radius at 2 and
                // then ambush at 3.
                _bySpell = Table
                    .GroupBy(u => u.SpellId, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.OrderBy(u => u.AtSpellLevel).ToList(), StringComparer.Ordinal);
                return _bySpell;
            }
        }

        /// <summary>
        /// This is a copy of Catalog, so SetTable never changes the catalog array.
        /// </summary>
        private static readonly List<SpellUnlock> Table = new List<SpellUnlock>(Catalog);
        /// <summary>
        /// Shared empty result for unknown or null ids, so For never returns null.
        /// </summary>
        private static readonly List<SpellUnlock> None = new List<SpellUnlock>();

        /// <summary>
        /// Returns the indexed list itself, not a copy. A null id skips the lookup, because
        /// Dictionary lookups reject null keys.
        /// </summary>
        public static IReadOnlyList<SpellUnlock> For(string spellId)
        {
            List<SpellUnlock> list;
            return spellId != null && BySpell.TryGetValue(spellId, out list) ? list : None;
        }

        /// <summary>
        /// True only when the spell has an unlock with this key and the value of
        /// SpellPoints.HighestSpellLevel for the record meets its AtSpellLevel. That value is the
        /// character's overall highest level, not one tied to this spell. A null record, key or
        /// spell id, or an unknown key, gives false.
        /// </summary>
        public static bool Has(CharacterRecord r, string spellId, string key)
        {
            if (r == null || key == null) return false;
            // If one spell lists a key twice, the first entry in level order decides.
            var u = For(spellId).FirstOrDefault(x => x.Key == key);
            return u != null && SpellPoints.HighestSpellLevel(r) >= u.AtSpellLevel;
        }

        // Unlocks crossed when the highest level rose while spending points.
        public static List<SpellUnlock> GainedBetween(IEnumerable<string> spellIds, int oldHighest, int newHighest)
        {
            var result = new List<SpellUnlock>();
            // Nothing can have been gained without ids or without a rise in level, so an empty
            // list comes back.
            if (spellIds == null || newHighest <= oldHighest) return result;
            // Distinct stops a spell listed twice from reporting its unlocks twice. The window
            // excludes oldHighest and includes newHighest. Going from 2 to 3, sleep reports ambush
            // (3) but not radius (2), which was already held.
            foreach (var id in spellIds.Distinct())
                result.AddRange(For(id).Where(u => u.AtSpellLevel > oldHighest && u.AtSpellLevel <= newHighest));
            return result;
        }

        public static List<string> TooltipLines(CharacterRecord r, string spellId)
        {
            // Each line is ticked when this highest level meets the unlock's level, then shows
            // SpellPoints.Ordinal of that level and the text. With highest 2, sleep shows "[x] "
            // for radius and "[ ] " for ambush. An unknown spell gives an empty list.
            int highest = SpellPoints.HighestSpellLevel(r);
            return For(spellId).Select(u => (highest >= u.AtSpellLevel ? "[x] " : "[ ] ")
                + SpellPoints.Ordinal(u.AtSpellLevel) + ": " + u.Text).ToList();
        }

        /// <summary>
        /// Takes the replacement unlocks and a spell-level lookup, such as SpellLevelFromData, for
        /// validation.
        /// </summary>
        internal static List<string> SetTable(IEnumerable<SpellUnlock> unlocks, Func<string, int?> spellLevelOf)
        {
            // The table is replaced even when validation reports problems. A null list leaves no
            // unlocks at all, not the built-in catalog.
            Table.Clear();
            if (unlocks != null) Table.AddRange(unlocks);
            // Clearing the cache here is what makes For, Has and the other lookups see the new
            // table instead of the old grouping.
            _bySpell = null;
            // Validates the table as now stored, so the problems describe exactly what is live.
            return Validate(Table, spellLevelOf);
        }

        /// <summary>
        /// Collects readable problems instead of throwing, and one entry can add several. An empty
        /// result means every entry passed.
        /// </summary>
        internal static List<string> Validate(IEnumerable<SpellUnlock> unlocks, Func<string, int?> spellLevelOf)
        {
            var problems = new List<string>();
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var u in unlocks)
            {
                // The label identifies the entry in messages, with "?" standing for a missing id
                // or key.
                string label = (u.SpellId ?? "?") + "/" + (u.Key ?? "?");
                int? cast = spellLevelOf == null ? null : spellLevelOf(u.SpellId);
                // With no lookup function, every entry reports unknown spell. The unlock level
                // must be strictly above the spell's own level and at most 9. For a level 1 spell,
                // 2 through 9 pass and 1 fails.
                if (cast == null) problems.Add(label + ": unknown spell");
                else if (u.AtSpellLevel <= cast.Value || u.AtSpellLevel > 9)
                    problems.Add(label + ": unlock level " + u.AtSpellLevel + " must be above the spell level "
                        + cast.Value + " and at most 9");
                // Duplicates are judged on spell id plus key, ordinal. The same key, such as
                // radius, may appear on several spells, but not twice on one spell.
                if (string.IsNullOrEmpty(u.Key)) problems.Add(label + ": no key");
                else if (!keys.Add(u.SpellId + "/" + u.Key)) problems.Add(label + ": duplicate key");
                // Whitespace-only text counts as missing.
                if (string.IsNullOrWhiteSpace(u.Text)) problems.Add(label + ": no text");
            }
            return problems;
        }

        /// <summary>
        /// Finds the spell in SpellData.All by exact id and returns its Level. A null id or no
        /// match gives null, which Validate reports as an unknown spell.
        /// </summary>
        internal static int? SpellLevelFromData(string id)
        {
            var d = id == null ? null : SpellData.All.FirstOrDefault(x => x.Id == id);
            return d?.Level;
        }
    }
}
