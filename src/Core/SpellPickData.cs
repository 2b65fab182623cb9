using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FennoTia.Core
{
    /// <summary>How many spells a class gets to choose. Cantrips (level 0) and
    /// real spells are counted separately because they are different pools.</summary>
    public struct PickCount
    {
        /// <summary>
        /// Negative counts are not rejected here; IsZero and Total use the fields as they are.
        /// </summary>
        public int Cantrips;
        public int Spells;

        public PickCount(int cantrips, int spells)
        {
            Cantrips = cantrips;
            Spells = spells;
        }

        public bool IsZero { get { return Cantrips == 0 && Spells == 0; } }
        public int Total { get { return Cantrips + Spells; } }

        /// <summary>
        /// Adds each pool on its own, so 3c2s + 1c gives 4c2s.
        /// </summary>
        public static PickCount operator +(PickCount a, PickCount b)
        {
            return new PickCount(a.Cantrips + b.Cantrips, a.Spells + b.Spells);
        }

        public override string ToString()
        {
            return Cantrips + "c+" + Spells + "s";
        }
    }

    /// <summary>
    /// The data-driven progression system: what a level grants at creation,
    /// what each level-up grants and what is known for free, as one table.
    ///
    /// Answers are computed from the level that was *granted*, and granting is
    /// idempotent: pushing an identical level changes nothing, pushing a
    /// higher one pays out precisely the difference and never pays twice.
    /// </summary>
    public static class SpellPickData
    {
        /// <summary>
        /// The granted level is stored under this key in CharacterRecord.Choices as an
        /// invariant-culture integer. Clear removes it, and the next GrantUpTo then pays again from
        /// level 1.
        /// </summary>
        public const string MarkerKey = "spell_picks_level";

        /// <summary>
        /// The default table, one entry per class: comma-separated
        /// "level:picks" groups (level 1 is creation, '*' is every level-up),
        /// picks as "Xc" for cantrips + "Ys" for spells, classes separated by ';'.
        /// </summary>
        public const string DefaultTable =
            "Bard=1:2s,*:1s,4:1c;Cleric=1:2s,*:1s,4:1c;Druid=1:2s,*:1s,4:1c;" +
            "Sorcerer=1:3c2s,*:1s,4:1c;Wizard=1:3c3s,*:2s,4:1c;Warlock=1:1c1s,*:1s,4:1c;Ranger=2:2s,3:1s,5:1s,7:1s,9:1s";

        /// <summary>
        /// One class's row. EveryLevelUp is paid at each level from 2 up. ByLevel entries are paid
        /// only at their own level.
        /// </summary>
        private sealed class Rule
        {
            public PickCount EveryLevelUp;
            public readonly Dictionary<int, PickCount> ByLevel = new Dictionary<int, PickCount>();
        }

        /// <summary>
        /// Null until first read or after ResetToDefaults; Rules then parses DefaultTable.
        /// </summary>
        private static Dictionary<ClassId, Rule> _rules;

        /// <summary>Parse one table string. Empty segments are ignored, so an
        /// empty string gives an empty table. errors (optional) collects a line per
        /// problem instead of throwing: a bad segment is dropped, the rest kept.</summary>
        private static Dictionary<ClassId, Rule> Parse(string text, List<string> errors)
        {
            Dictionary<ClassId, Rule> table = new Dictionary<ClassId, Rule>();
            // A newline separates classes just like ';', so a multi-line config value works.
            foreach (string segment in (text ?? "").Split(new[] { ';', '\n' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                string s = segment.Trim();
                if (s.Length == 0)
                {
                    continue;
                }
                int eq = s.IndexOf('=');
                ClassId cls;

                // There must be at least one character before '='. A segment with an unknown class
                // is dropped whole.
                if (eq <= 0 || !TryParseClass(s.Substring(0, eq), out cls))
                {
                    if (errors != null)
                    {
                        errors.Add("unknown class in '" + s + "'");
                    }
                    continue;
                }
                Rule rule = new Rule();
                foreach (string g in s.Substring(eq + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = g.IndexOf(':');
                    PickCount picks;
                    string lv; int level;

                    // A group needs a level before ':' and a valid pick after it. Otherwise only
                    // this group is dropped and the rest of the row is kept.
                    if (colon <= 0 || !TryParsePicks(g.Substring(colon + 1), out picks))
                    {
                        if (errors != null)
                        {
                            errors.Add("bad pick entry '" + g.Trim() + "' for " + cls);
                        }
                        continue;
                    }
                    lv = g.Substring(0, colon).Trim();
                    if (lv == "*")
                    {
                        // Several '*' groups add up rather than replace each other.
                        rule.EveryLevelUp += picks;
                    }
                    else if (int.TryParse(lv, NumberStyles.Integer, CultureInfo.InvariantCulture, out level) &&
                        level >= 1 && level <= 20)
                    {
                        // Repeated levels accumulate: '4:1c,4:1s' becomes 1c1s at level 4. Only
                        // levels 1 to 20 are accepted, the same cap PicksBetween uses.
                        PickCount prev;
                        rule.ByLevel.TryGetValue(level, out prev);
                        rule.ByLevel[level] = prev + picks;
                    }
                    else if (errors != null)
                    {
                        errors.Add("bad level '" + lv + "' for " + cls);
                    }
                }
                // A later segment for the same class replaces the earlier one. A class whose
                // groups all failed still gets an empty rule, so HasPicks and Describe still treat
                // it as listed.
                table[cls] = rule;
            }
            return table;
        }

        /// <summary>"2s1c" / "1c".</summary>
        private static bool TryParsePicks(string s, out PickCount picks)
        {
            int n = 0;
            bool have = false;
            picks = new PickCount();
            s = (s ?? "").Trim().ToLowerInvariant();
            if (s.Length == 0)
            {
                return false;
            }
            // Each run of digits must be closed by 'c' or 's'. '3c2s' gives 3c2s and '2c2c' gives
            // 4c, while 'c', '3' and '3x' fail.
            foreach (char c in s)
            {
                if (c >= '0' && c <= '9')
                {
                    n = n * 10 + (c - '0');
                    have = true;
                    continue;
                }
                if (!have)
                {
                    return false;
                }
                if (c == 'c')
                {
                    picks.Cantrips += n;
                }
                else if (c == 's')
                {
                    picks.Spells += n;
                }
                else
                {
                    return false;
                }
                n = 0;
                have = false;
            }
            // A trailing number with no letter, as in '2s1', fails.
            return !have;
        }

        /// <summary>Matches a class name case-insensitively, ignoring everything
        /// but letters and digits.</summary>
        private static bool TryParseClass(string name, out ClassId cls)
        {
            // Only letters and digits are kept, so ' Sor-cerer ' matches Sorcerer. None is never
            // matched.
            string key = new string(Array.FindAll((name ?? "").ToCharArray(), char.IsLetterOrDigit)).ToLowerInvariant();
            foreach (ClassId c in Enum.GetValues(typeof(ClassId)))
            {
                if (c != ClassId.None && c.ToString().ToLowerInvariant() == key)
                {
                    cls = c;
                    return true;
                }
            }
            cls = ClassId.None;
            return false;
        }

        private static Dictionary<ClassId, Rule> Rules
        {
            // Parsed on first use, so the defaults need no setup call.
            get { return _rules ?? (_rules = Parse(DefaultTable, null)); }
        }

        /// <summary>Replaces the live table; falls back to the defaults when nothing
        /// parses. Returns one line per problem.</summary>
        public static List<string> Apply(string table)
        {
            List<string> errors = new List<string>();
            Dictionary<ClassId, Rule> parsed = Parse(table, errors);
            // A table where nothing parsed falls back to the defaults, but its errors are still
            // returned. An empty string therefore restores the defaults with no errors.
            _rules = parsed.Count > 0 ? parsed : Parse(DefaultTable, null);
            return errors;
        }

        public static void ResetToDefaults()
        {
            _rules = null;
        }

        /// <summary>Paladin's spells are all granted, so it has no picks.</summary>
        public static bool HasPicks(ClassId cls)
        {
            // Paladin never has picks, even when a table row names it. A class absent from the
            // live table has none either.
            return cls != ClassId.None && cls != ClassId.Paladin && Rules.ContainsKey(cls);
        }

        /// <summary>The picks one level grants; level-ups add the every-level-up entry.</summary>
        public static PickCount PicksAt(ClassId cls, int level)
        {
            Rule rule;
            PickCount total;
            PickCount at;
            // A level below 1, or a class without a row, owes nothing. The level is not capped
            // here; PicksBetween stops at 20.
            if (cls == ClassId.Paladin || level < 1 || !Rules.TryGetValue(cls, out rule))
            {
                return new PickCount();
            }
            rule.ByLevel.TryGetValue(level, out at);
            // EveryLevelUp is paid only on level-ups, never at level 1. Default Wizard: level 1
            // gives 3c3s, and level 4 gives 1c from its own entry plus 2s.
            total = level >= 2 ? at + rule.EveryLevelUp : at;
            // Bard, Cleric and Druid do not pick cantrips at creation.
            if (level == 1 && (cls == ClassId.Bard || cls == ClassId.Cleric || cls == ClassId.Druid))
            {
                // This overrides whatever the table gives them at level 1, so a custom
                // 'Bard=1:2c1s' still yields no creation cantrips.
                total.Cantrips = 0;
            }
            return total;
        }

        /// <summary>Everything owed between two levels, exclusive/inclusive.</summary>
        public static PickCount PicksBetween(ClassId cls, int fromExclusive, int toInclusive)
        {
            PickCount total = new PickCount();
            // The start is clamped to 1 and the end to 20, and an empty range gives zero. Default
            // Wizard from 0 to 5: 3c3s + 2s + (1c+2s) + 2s + 2s = 4c11s. Default Ranger from 0 to
            // 9: 2+1+1+1+1 = 6s.
            for (int l = Math.Max(1, fromExclusive + 1); l <= toInclusive && l <= 20; l++)
            {
                total += PicksAt(cls, l);
            }
            return total;
        }

        /// <summary>Spells a class knows without picking them.</summary>
        public static string[] FreeSpells(ClassId cls)
        {
            // Asks for level 20, so a Paladin's full list counts as free at any level.
            return SpellRoster.Granted(cls, 20);
        }

        public static bool IsFreeSpell(ClassId cls, string spellId)
        {
            // The id must match exactly, including case.
            return Array.IndexOf(FreeSpells(cls), spellId) >= 0;
        }

        public static int GrantedLevel(CharacterRecord r)
        {
            string raw;
            int level;
            // A missing or unparseable marker reads as 0, and a negative one is clamped to 0.
            return r != null && r.Choices != null && r.Choices.TryGetValue(MarkerKey, out raw) &&
                int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out level)
                    ? Math.Max(0, level) : 0;
        }

        public static void SetGrantedLevel(CharacterRecord r, int level)
        {
            if (r != null)
            {
                if (r.Choices == null)
                {
                    r.Choices = new Dictionary<string, string>();
                }
                // Written in invariant culture, so GrantedLevel parses it back the same way on any
                // locale.
                r.Choices[MarkerKey] = level.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Grant everything owed between the recorded level and
        /// <paramref name="level"/> by adding it to the pending budgets, then
        /// record that level. Identical state in, identical state out.
        /// Returns what was added so the caller can say so out loud.</summary>
        public static PickCount GrantUpTo(CharacterRecord r, int level)
        {
            int from;
            PickCount granted;
            // Unconfirmed records get nothing and no marker is written.
            if (r == null || !r.Confirmed)
            {
                return new PickCount();
            }
            from = GrantedLevel(r);
            // The marker is never lowered. An equal or lower level is a no-op, so a repeated call
            // cannot pay twice.
            if (level <= from)
            {
                return new PickCount();
            }
            // Pays levels from+1 through level: marker 3 to level 5 pays levels 4 and 5. The
            // marker is written only after the budgets are raised.
            granted = PicksBetween(r.Class, from, level);
            r.PendingCantripPicks += granted.Cantrips;
            r.PendingSpellPicks += granted.Spells;
            SetGrantedLevel(r, level);
            return granted;
        }

        /// <summary>Forget every known spell, the pending picks and the level marker.</summary>
        public static void Clear(CharacterRecord r)
        {
            if (r != null)
            {
                if (r.KnownSpells != null)
                {
                    r.KnownSpells.Clear();
                }
                r.PendingCantripPicks = 0;
                r.PendingSpellPicks = 0;
                // Other Choices keys are kept; only the marker goes.
                if (r.Choices != null)
                {
                    r.Choices.Remove(MarkerKey);
                }
            }
        }

        /// <summary>Migration for characters created before the system existed:
        /// if the marker is absent (or 0), everything owed between 0 and the
        /// record's current level is owed, *minus* the spells the record already
        /// knows and the picks it already has pending. Returns the pick counts it
        /// added, for the caller's "you have N new picks" line.</summary>
        public static PickCount MigrateLegacy(CharacterRecord r)
        {
            // Any positive marker means the record is already on the system.
            if (r == null || !r.Confirmed || GrantedLevel(r) > 0)
            {
                return new PickCount();
            }
            if (!HasPicks(r.Class))
            {
                // Classes without picks only get the marker, so they are skipped on later calls.
                SetGrantedLevel(r, r.Level);
                return new PickCount();
            }

            PickCount owe = PicksBetween(r.Class, 0, r.Level);
            int haveCantrips = 0, haveSpells = 0;

            if (r.KnownSpells != null)
            {
                foreach (string id in r.KnownSpells)
                {
                    SpellDef def = SpellData.Find(id);
                    // Free spells, and ids SpellData cannot find, do not count as spent picks.
                    // Level-0 spells count against cantrips.
                    if (def != null && !IsFreeSpell(r.Class, id))
                    {
                        if (def.Level == 0)
                        {
                            haveCantrips++;
                        }
                        else
                        {
                            haveSpells++;
                        }
                    }
                }
            }

            // Picks already pending count toward what is owed, with negatives read as 0, and the
            // result never goes below 0. A default Wizard at level 5 owes 4c11s; knowing 2
            // cantrips and 5 spells with 1 spell pending, it gets 2c5s added.
            int needCantrips = Math.Max(0, owe.Cantrips - haveCantrips - Math.Max(0, r.PendingCantripPicks));
            int needSpells = Math.Max(0, owe.Spells - haveSpells - Math.Max(0, r.PendingSpellPicks));
            r.PendingCantripPicks += needCantrips;
            r.PendingSpellPicks += needSpells;

            // At level 0 the marker stays 0, so the record is migrated again on the next call.
            SetGrantedLevel(r, r.Level);
            return new PickCount(needCantrips, needSpells);
        }

        public static string Describe(PickCount p)
        {
            List<string> parts = new List<string>();
            // Counts of 0 or below are left out, and with both left out the text is 'nothing'.
            // 1c2s reads '1 cantrip and 2 spells'.
            if (p.Cantrips > 0)
                parts.Add(p.Cantrips + " cantrip" + (p.Cantrips == 1 ? "" : "s"));
            if (p.Spells > 0)
                parts.Add(p.Spells + " spell" + (p.Spells == 1 ? "" : "s"));
            if (parts.Count == 0)
                return "nothing";
            return string.Join(" and ", parts.ToArray());
        }

        public static string Describe(ClassId cls)
        {
            if (cls == ClassId.Paladin)
            {
                return "Granted: Bless and Cure Wounds at level 2; Shield of Faith at 3; Aid at 5. No spell picks.";
            }
            if (!Rules.ContainsKey(cls))
            {
                return "This class does not learn spells.";
            }

            StringBuilder sb = new StringBuilder();
            // PicksAt applies the Bard, Cleric and Druid creation rule, so their creation line
            // shows only spells.
            PickCount at1 = PicksAt(cls, 1);
            if (!at1.IsZero)
            {
                sb.Append("At creation: ").Append(Describe(at1)).Append(". ");
            }
            if (!Rules[cls].EveryLevelUp.IsZero)
            {
                sb.Append("Each level-up: ").Append(Describe(Rules[cls].EveryLevelUp)).Append(". ");
            }
            // Explicit entries past level 1.
            List<int> explicitLevels = new List<int>(Rules[cls].ByLevel.Keys);
            explicitLevels.Sort();
            foreach (int l in explicitLevels)
            {
                // Level 1 is already covered by the creation line. '(extra)' marks entries paid on
                // top of the every-level-up amount.
                if (l >= 2 && !Rules[cls].ByLevel[l].IsZero)
                {
                    sb.Append("Level ").Append(l)
                      .Append(Rules[cls].EveryLevelUp.IsZero ? ": " : " (extra): ")
                      .Append(Describe(Rules[cls].ByLevel[l])).Append(". ");
                }
            }
            string[] free = FreeSpells(cls);
            if (free.Length > 0)
            {
                sb.Append("Automatically known: ")
                  .Append(string.Join(", ", free.Select(id => SpellData.Find(id)?.Name ?? id).ToArray()))
                  .Append(". ");
            }
            return sb.ToString().Trim();
        }

        /// <summary>The default table with the older, shorter Ranger row.</summary>
        internal static readonly string LegacyMountainTable =
            DefaultTable.Replace("Ranger=2:2s,3:1s,5:1s,7:1s,9:1s", "Ranger=2:2s,3:1s,5:1s");
    }

    /// <summary>
    /// The single, authoritative spell roster: one list per class, merged
    /// spells mapped onto their current ids and retired spells removed.
    /// </summary>
    public static class SpellRoster
    {
        // Old id → current id. When several old spells collapse into one, the
        // character keeps a valid spell of the right kind (never a gap).
        public static readonly Dictionary<string, string> Merged = new Dictionary<string, string>()
        {
            { "produce_flame", "fire_bolt" },
            { "healing_word", "cure_wounds" },
            { "spike_growth", "entangle" },
            { "dispel_magic", "counterspell" },
        };

        // Retired outright: removed from records, and the pick is given back.
        public static readonly HashSet<string> Cut = new HashSet<string>()
        {
            "chill_touch",
            "faerie_fire", "web", "flaming_sphere", "darkness", "hypnotic_pattern"
        };

        /// <summary>
        /// Offered to Bard, Cleric and Druid from level 4, the level at which the default table
        /// gives each of them 1c.
        /// </summary>
        private static readonly string[] Elemental = { "fire_bolt", "ray_of_frost", "shocking_grasp", "acid_splash" };

        /// <summary>A class's own spells, plus the elemental cantrips for Bard,
        /// Cleric and Druid from level 4.</summary>
        internal static bool OnPickList(CharacterRecord r, SpellDef s)
        {
            // The spell's own Classes list always counts. The elemental cantrips are added only
            // for those three classes.
            return Array.IndexOf(s.Classes, r.Class) >= 0 ||
                (r.Level >= 4 && (r.Class == ClassId.Bard || r.Class == ClassId.Cleric ||
                 r.Class == ClassId.Druid) && Elemental.Contains(s.Id));
        }

        /// <summary>What a character gets with no choice at all: paladin's level
        /// spells, or a non-paladin's free cantrips.</summary>
        public static string[] Granted(ClassId cls, int level)
        {
            // Level matters only for Paladin; the other lists are the same at every level. Each
            // call returns a new array.
            switch (cls)
            {
                case ClassId.Bard:
                    return new[] { "vicious_mockery", "light" };
                case ClassId.Cleric:
                    return new[] { "sacred_flame", "light" };
                case ClassId.Druid:
                    return new[] { "shillelagh", "fire_bolt" };
                case ClassId.Warlock:
                    return new[] { "eldritch_blast" };
                case ClassId.Paladin:
                    var s = new List<string>();
                    if (level >= 2) { s.AddRange(new[] { "bless", "cure_wounds" }); }
                    if (level >= 3) { s.Add("shield_of_faith"); }
                    if (level >= 5) { s.Add("aid"); }
                    if (level >= 9) { s.Add("revivify"); }
                    return s.ToArray();
                default:
                    return new string[0];
            }
        }

        /// <summary>Normalize a loaded record: map merges, drop cut spells into
        /// the pending budgets. Idempotent.</summary>
        public static void Normalize(CharacterRecord record)
        {
            // With no known-spell list nothing is touched, including the one-time step and the
            // spell bar.
            if (record.KnownSpells == null)
                return;
            if (record.Choices == null)
                record.Choices = new Dictionary<string, string>();

            // The key is set for every record, so this step runs at most once per record, whatever
            // its class.
            if (!record.Choices.ContainsKey("spell_roster_011"))
            {
                if (record.Confirmed && SpellPickData.GrantedLevel(record) > 0 &&
                    (record.Class == ClassId.Bard || record.Class == ClassId.Cleric || record.Class == ClassId.Druid))
                {
                    string[] granted = Granted(record.Class, 1);
                    // This runs before the merge loop, so old ids are mapped here by hand. Pending
                    // cantrip picks drop by one for each of the two level-1 granted cantrips the
                    // record does not know, never below 0. A Cleric who knows only light and has 3
                    // pending keeps 2.
                    int grantedKnown = record.KnownSpells.Distinct().Count(id =>
                    {
                        string current;
                        return granted.Contains(Merged.TryGetValue(id, out current) ? current : id);
                    });
                    record.PendingCantripPicks = Math.Max(0, record.PendingCantripPicks - Math.Max(0, 2 - grantedKnown));
                }
                record.Choices["spell_roster_011"] = "1";
            }

            // Loops over a distinct snapshot because the list is edited inside the loop. A cut
            // spell listed twice is removed entirely but refunded once. Later runs find nothing
            // left to map or cut.
            foreach (string id in record.KnownSpells.Distinct().ToArray())
            {
                string current;
                if (Merged.TryGetValue(id, out current))
                {
                    record.KnownSpells.RemoveAll(s => s == id);
                    // A merge never duplicates the current id.
                    if (!record.KnownSpells.Contains(current))
                        record.KnownSpells.Add(current);
                }
                else if (Cut.Contains(id))
                {
                    record.KnownSpells.RemoveAll(s => s == id);
                    // chill_touch is the only cut cantrip, so it refunds a cantrip pick; the rest
                    // refund spell picks.
                    if (id == "chill_touch")
                        record.PendingCantripPicks++;
                    else
                        record.PendingSpellPicks++;
                }
            }
            // Also drops duplicates that were present before any mapping.
            record.KnownSpells = record.KnownSpells.Distinct().ToList();

            if (record.SpellBar != null)
            {
                for (int i = 0; i < record.SpellBar.Length; i++)
                {
                    // Bar slots holding old or cut ids are emptied, not remapped to the current
                    // id.
                    string slot = record.SpellBar[i] ?? "";
                    if (Merged.ContainsKey(slot) || Cut.Contains(slot))
                        record.SpellBar[i] = null;
                }
            }
        }
    }
}
