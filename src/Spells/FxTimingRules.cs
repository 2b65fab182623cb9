/*
 * Holds the pure rules behind the effect-timing tools: which prefab names count as effects,
 * parsing of the tour argument, console and Markdown formatting, and readers that turn sampled
 * time series into first-visible and peak times. Time series are paired lists of sample times and
 * values, and the readers return float.NaN for "never"; the formatters print NaN or infinity as
 * "-". The survey list combines a fixed spell table and a breath table with a caller-supplied
 * lookup for each spell's cast effect, and each entry becomes a table row through SurveyRow or
 * MissingRow, with notes built by Notes. TraceWindow tracks one timed trace from Open until it
 * expires or is closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FennoTia.Spells
{
    internal static class FxTimingRules
    {
        // Sample-window and summary thresholds.
        public const float MaxSampleSeconds = 8f;
        public const float PreviewSeconds = 12f;
        public const float TraceSeconds = 6f;
        public const float SurveyGapSeconds = 0.5f;
        public const float MinSampleSeconds = 0.3f;
        public const int ConsoleListLimit = 40;
        /// <summary>
        /// These are the default, minimum and maximum hold for one tour step; ParseTour clamps
        /// parsed values into 1..20 s.
        /// </summary>
        public const float TourDefaultSeconds = 4f;
        public const float TourMinSeconds = 1f;
        public const float TourMaxSeconds = 20f;

        /// <summary>
        /// This is the header and separator of the six-column Markdown table. SurveyRow and
        /// MissingRow must emit the same six cells in the same order.
        /// </summary>
        public const string SurveyHeader = "| spell | effect prefab | delay until visible (s) | delay until peak (s) | light peak (s) | notes |\n|---|---|---|---|---|---|";

        /// <summary>
        /// Any object with a particle system qualifies whatever its name; otherwise the name prefix
        /// decides, ignoring case. Null or empty names never match.
        /// </summary>
        public static bool LooksLikeEffect(string name, bool hasParticleSystem)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            return hasParticleSystem
                || name.StartsWith("vfx_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("fx_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An empty filter matches every non-empty name. Otherwise this is a case-insensitive
        /// substring test, so "flame" matches "fx_fenring_flames".
        /// </summary>
        public static bool MatchesFilter(string name, string filter)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            if (string.IsNullOrEmpty(filter))
            {
                return true;
            }

            return name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // tour [filter] [seconds] : "tour stop" stops the tour. A trailing number
        // is taken as the hold time in seconds, clamped to the allowed range.
        public static void ParseTour(string arg, out string filter, out float seconds, out bool stop)
        {
            // Worked cases: "moon 5" gives filter "moon" and 5 s, and "moon 90" clamps to 20 s. A
            // lone "7" has no space, so it becomes the filter and keeps the 4 s default. "STOP"
            // sets stop and clears the filter.
            filter = (arg ?? "").Trim();
            seconds = TourDefaultSeconds;
            stop = false;
            if (string.Equals(filter, "stop", StringComparison.OrdinalIgnoreCase))
            {
                stop = true;
                filter = "";
                return;
            }

            var space = filter.LastIndexOf(' ');
            float parsed;
            // NaN and infinity parse as valid floats, so they are rejected here to keep them out
            // of the clamp.
            if (space > 0
                && float.TryParse(filter.Substring(space + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                && !float.IsNaN(parsed) && !float.IsInfinity(parsed))
            {
                seconds = Math.Max(TourMinSeconds, Math.Min(TourMaxSeconds, parsed));
                filter = filter.Substring(0, space).Trim();
            }
        }

        /// <summary>
        /// Maps text to a filename-friendly token. Letters, digits, underscore and hyphen are kept
        /// and everything else becomes "_", so "Fire Ball!" becomes "Fire_Ball_". A null or empty
        /// input becomes "all".
        /// </summary>
        public static string SafeName(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "all";
            }

            var b = new StringBuilder();
            foreach (var ch in s)
            {
                b.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
            }
            return b.ToString();
        }

        /// <summary>
        /// With 45 names and the default limit of 40, the result is the count, the first 40 names,
        /// then "... (5 more in the file)". No sorting happens here; the caller passes the names in
        /// the order to show.
        /// </summary>
        public static string ListSummary(IList<string> sortedNames, string filter, int limit = FxTimingRules.ConsoleListLimit)
        {
            var s = new StringBuilder();
            s.Append(sortedNames.Count).Append(" effect prefab(s) match '").Append(filter ?? "").Append("'");
            if (sortedNames.Count > 0)
            {
                s.Append(": ").Append(string.Join(", ", sortedNames.Take(limit)));
            }
            if (sortedNames.Count > limit)
            {
                s.Append(" ... (").Append(sortedNames.Count - limit).Append(" more in the file)");
            }
            return s.ToString();
        }

        // The readers: first sample where the value is positive, and the sample
        // where it peaks.
        public static float FirstPositive(IList<float> times, IList<float> values)
        {
            // Only indices present in both lists are read, so lists of different lengths are cut
            // to the shorter one rather than throwing.
            var count = Math.Min(times.Count, values.Count);
            for (var i = 0; i < count; i++)
            {
                if (values[i] > 0f)
                {
                    return times[i];
                }
            }
            return float.NaN;
        }

        /// <summary>
        /// Because max starts at 0, only a strictly positive sample can be a peak, and an all-zero
        /// series returns NaN. On ties the earliest sample wins: values 0, 3, 3 at times 0.1, 0.2,
        /// 0.3 give 0.2.
        /// </summary>
        public static float PeakTime(IList<float> times, IList<float> values)
        {
            var count = Math.Min(times.Count, values.Count);
            var max = 0f;
            var at = float.NaN;
            for (var i = 0; i < count; i++)
            {
                if (values[i] > max)
                {
                    max = values[i];
                    at = times[i];
                }
            }
            return at;
        }

        /// <summary>
        /// Returns 0, not NaN, for empty or never-positive input, unlike the time readers.
        /// </summary>
        public static float PeakValue(IList<float> values)
        {
            var max = 0f;
            for (var i = 0; i < values.Count; i++)
            {
                if (values[i] > max)
                {
                    max = values[i];
                }
            }
            return max;
        }

        /// <summary>
        /// Times are in the same units as the sample times passed in, and NaN means the event was
        /// not seen in the samples.
        /// </summary>
        internal struct Summary
        {
            public float Visible;
            public float Peak;
            public float LightStart;
            public float LightPeak;
            public float ParticlePeak;
        }

        // Visible = first sample where the group's particle rate or light is non-zero.
        // Peak    = the group's particle peak time, else its light peak time.
        public static Summary Summarize(IList<float> times, IList<float> totalParticles, IList<float> totalLight)
        {
            // Visible takes whichever starts first, particles or light, so particles first seen at
            // 0.40 and light at 0.25 give 0.25. Peak prefers the particle peak and falls back to
            // the light peak only when particles never rose above zero.
            var summary = new Summary
            {
                ParticlePeak = PeakTime(times, totalParticles),
                LightStart = FirstPositive(times, totalLight),
                LightPeak = PeakTime(times, totalLight)
            };
            var particleStart = FirstPositive(times, totalParticles);
            summary.Visible = Earliest(particleStart, summary.LightStart);
            summary.Peak = float.IsNaN(summary.ParticlePeak) ? summary.LightPeak : summary.ParticlePeak;
            return summary;
        }

        /// <summary>
        /// NaN acts as "no value", so a real time beats NaN and only two NaNs yield NaN.
        /// </summary>
        private static float Earliest(float a, float b)
        {
            if (float.IsNaN(a))
            {
                return b;
            }
            if (float.IsNaN(b))
            {
                return a;
            }
            return Math.Min(a, b);
        }

        /// <summary>
        /// Folding from NaN means an empty or all-NaN list returns NaN.
        /// </summary>
        public static float EarliestOf(IList<float> firstTimes)
        {
            var earliest = float.NaN;
            for (var i = 0; i < firstTimes.Count; i++)
            {
                earliest = Earliest(earliest, firstTimes[i]);
            }
            return earliest;
        }

        /// <summary>
        /// Sampling ends at the cap in any case, or earlier once nothing is alive. That early stop
        /// cannot happen before 0.3 s, so a group reported as not alive at the very start does not
        /// end sampling at once.
        /// </summary>
        public static bool ShouldStop(float elapsed, bool anyAlive, float maxSeconds = FxTimingRules.MaxSampleSeconds)
        {
            if (elapsed >= maxSeconds)
            {
                return true;
            }
            return !anyAlive && elapsed >= MinSampleSeconds;
        }

        // Two-decimal formatter; "-" for values that are not finite.
        public static string F2(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v))
            {
                return "-";
            }
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Values closer than 0.005 count as equal and print as one number: 1.00 and 1.003 give
        /// "1.00", while 1.00 and 1.50 give "1.00-1.50".
        /// </summary>
        public static string Range(float min, float max)
        {
            if (Math.Abs(max - min) < 0.005f)
            {
                return F2(min);
            }
            return F2(min) + "-" + F2(max);
        }

        public static string Vec(float x, float y, float z)
        {
            return F2(x) + "," + F2(y) + "," + F2(z);
        }

        /// <summary>
        /// Tab separators let trace lines split into time, kind and detail columns.
        /// </summary>
        public static string TraceLine(float t, string kind, string detail)
        {
            return F2(t) + "\t" + kind + "\t" + detail;
        }

        public static string Cell(float v)
        {
            return F2(v);
        }

        internal static IEnumerable<string> SurveySpellIds
        {
            get { return Spells.Select(s => s.Id); }
        }

        /// <summary>
        /// Returns the fixed extra prefabs followed by every breath prefab. Duplicates are kept, so
        /// the prefab shared by Poison and Acid appears twice.
        /// </summary>
        internal static IEnumerable<string> HardCodedPrefabs
        {
            get
            {
                return Spells.Where(s => s.Extra != null).Select(s => s.Extra[0])
                    .Concat(Breath.Select(b => b[1]));
            }
        }

        /// <summary>
        /// Rows are keyed by spell plus prefab, so one prefab can appear under several spells but
        /// only once under a given spell. A null lookup, or one returning null or empty, skips the
        /// cast-effect row, and a spell with Extra adds a row whose role is Extra[1]. Breath rows
        /// follow all spell rows.
        /// </summary>
        public static List<SurveyEntry> BuildSurvey(Func<string, string> vfxOf)
        {
            var list = new List<SurveyEntry>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            Action<string, string, string> add = (spell, prefab, role) =>
            {
                if (string.IsNullOrEmpty(prefab) || !seen.Add(spell + "|" + prefab))
                {
                    return;
                }
                list.Add(new SurveyEntry { Spell = spell, Prefab = prefab, Role = role });
            };

            foreach (var spell in Spells)
            {
                add(spell.Name, vfxOf != null ? vfxOf(spell.Id) : null, "cast effect");
                if (spell.Extra != null)
                {
                    add(spell.Name, spell.Extra[0], spell.Extra[1]);
                }
            }
            foreach (var breath in Breath)
            {
                add("Dragonborn breath (" + breath[0] + ")", breath[1], "breath");
            }
            return list;
        }

        /// <summary>
        /// Keeps first-seen order while dropping repeats, so Poison and Acid breath, which share
        /// one prefab, yield a single prefab to measure.
        /// </summary>
        public static List<string> DistinctPrefabs(IEnumerable<SurveyEntry> entries)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var prefabs = new List<string>();
            foreach (var entry in entries)
            {
                if (seen.Add(entry.Prefab))
                {
                    prefabs.Add(entry.Prefab);
                }
            }
            return prefabs;
        }

        /// <summary>
        /// Text cells pass through Esc so a pipe or line break in a name cannot split the row.
        /// Numeric cells print "-" for NaN.
        /// </summary>
        public static string SurveyRow(string spell, string prefab, float visible, float peak, float lightPeak, string notes)
        {
            return "| " + Esc(spell) + " | " + Esc(prefab) + " | " + Cell(visible) + " | " + Cell(peak) + " | " + Cell(lightPeak) + " | " + Esc(notes) + " |";
        }

        /// <summary>
        /// Both timing cells read "missing", and the not-found reason is appended to the role.
        /// </summary>
        public static string MissingRow(string spell, string prefab, string role)
        {
            return "| " + Esc(spell) + " | " + Esc(prefab) + " | missing | missing | - | " + Esc(JoinNotes(role, "prefab not in ZNetScene")) + " |";
        }

        /// <summary>
        /// Pipes become slashes and CR/LF become spaces, which keeps each row on one Markdown line.
        /// </summary>
        private static string Esc(string s)
        {
            return (s ?? "").Replace("|", "/").Replace("\r", " ").Replace("\n", " ");
        }

        public static string JoinNotes(params string[] parts)
        {
            // Null and empty parts are dropped, which lets Notes pass null for every flag that is
            // false.
            return string.Join("; ", parts.Where(p => !string.IsNullOrEmpty(p)));
        }

        /// <summary>
        /// Role "breath" with the time cap hit and destroyedAt 2.5 gives "breath; still running at
        /// the 8.00 s cap; object destroyed itself at 2.50 s". A NaN destroyedAt adds no note.
        /// </summary>
        public static string Notes(string role, bool hitTimeCap, bool anyLooping, bool noParticles, bool noLight, bool projectilePrefab, float destroyedAt)
        {
            return JoinNotes(
                role,
                hitTimeCap ? "still running at the " + F2(MaxSampleSeconds) + " s cap" : null,
                anyLooping ? "has looping particles" : null,
                noParticles ? "no particles" : null,
                noLight ? "no light" : null,
                projectilePrefab ? "projectile prefab: flight visual only, hit effects not measured" : null,
                float.IsNaN(destroyedAt) ? null : "object destroyed itself at " + F2(destroyedAt) + " s");
        }

        /// <summary>
        /// Id is what the cast-effect lookup receives and Name is what the table shows. Extra, when
        /// set, holds a prefab name followed by its role label.
        /// </summary>
        private static readonly SurveySpell[] Spells =
        {
            new SurveySpell { Id = "thunderwave", Name = "Thunderwave" },
            new SurveySpell { Id = "burning_hands", Name = "Burning Hands" },
            new SurveySpell { Id = "fireball", Name = "Fireball" },
            new SurveySpell { Id = "lightning_bolt", Name = "Lightning Bolt", Extra = new[] { "fx_lightningstaffprojectile_hit", "line segment" } },
            new SurveySpell { Id = "call_lightning", Name = "Call Lightning" },
            new SurveySpell { Id = "entangle", Name = "Entangle" },
            new SurveySpell { Id = "moonbeam", Name = "Moonbeam", Extra = new[] { "fx_DvergerMage_Support_start", "zone loop" } },
            new SurveySpell { Id = "spirit_guardians", Name = "Spirit Guardians", Extra = new[] { "vfx_HitSparks", "tick hit" } },
            new SurveySpell { Id = "bless", Name = "Bless" },
            new SurveySpell { Id = "haste", Name = "Haste" },
            new SurveySpell { Id = "aid", Name = "Aid" },
            new SurveySpell { Id = "shield_of_faith", Name = "Shield of Faith" },
            new SurveySpell { Id = "barkskin", Name = "Barkskin" },
            new SurveySpell { Id = "mass_healing_word", Name = "Mass Healing Word" },
            new SurveySpell { Id = "cure_wounds", Name = "Cure Wounds" },
            new SurveySpell { Id = "lesser_restoration", Name = "Lesser Restoration" },
            new SurveySpell { Id = "shield", Name = "Shield" },
            new SurveySpell { Id = "mage_armor", Name = "Mage Armor" }
        };

        /// <summary>
        /// Each entry pairs a damage label with the prefab used for that breath; Poison and Acid
        /// share one prefab.
        /// </summary>
        internal static readonly string[][] Breath =
        {
            new[] { "Fire", "fx_fenring_flames" },
            new[] { "Cold", "vfx_dragon_coldbreath" },
            new[] { "Lightning", "fx_chainlightning_hit" },
            new[] { "Poison", "fx_BonemawSerpent_poisonbreath" },
            new[] { "Acid", "fx_BonemawSerpent_poisonbreath" }
        };

        /// <summary>
        /// Times come from whatever clock the caller passes; the window reads no clock itself.
        /// </summary>
        internal sealed class TraceWindow
        {
            public bool Active { get; private set; }
            public float Start { get; private set; }
            public float End { get; private set; }

            public void Open(float now, float seconds)
            {
                Active = true;
                Start = now;
                // A negative duration is clamped to zero, which gives a window that accepts only
                // the instant it opened.
                End = now + Math.Max(0f, seconds);
            }

            public void Close()
            {
                Active = false;
            }

            /// <summary>
            /// The window is inclusive at both ends: after Open(10, 6), times 10 and 16 are
            /// accepted but 16.01 is not.
            /// </summary>
            public bool Accepts(float now)
            {
                return Active && now >= Start && now <= End;
            }

            // The first call after End closes the window and returns true.
            public bool CloseIfExpired(float now)
            {
                // Later calls, and calls on a window already shut by Close, return false, so the
                // caller's end-of-trace step runs once.
                if (!Active || now <= End)
                {
                    return false;
                }
                Active = false;
                return true;
            }

            /// <summary>
            /// Converts an absolute time to seconds since Open, so 12.5 after Open(10, ...) gives
            /// 2.5. The result is not clamped to the window.
            /// </summary>
            public float Relative(float now)
            {
                return now - Start;
            }
        }

        internal struct SurveyEntry
        {
            public string Spell;
            public string Prefab;
            public string Role;
        }

        private struct SurveySpell
        {
            public string Id;
            public string Name;
            public string[] Extra;
        }
    }
}
