using System;
using System.Collections.Generic;
using System.Globalization;

namespace FennoTia.Spells
{
    /// <summary>
    /// Pure impact timing: when a spell's damage, status or heal lands after its effect appears,
    /// and how far the effect is started ahead. The config tables are "spellId:value" pairs
    /// separated by commas; a value is seconds or the word auto, which takes the time from the
    /// effect prefab's own particle data. No Unity objects, so the rules are testable alone.
    /// </summary>
    public static class ImpactRules
    {
        /// <summary>Stored for an auto entry.</summary>
        public const float Auto = float.NaN;

        /// <summary>
        /// Parses a table. Ids are matched without regard to case; an entry without a colon, with
        /// an empty id, or with a value that is neither auto nor a finite non-negative number is
        /// skipped. A later entry for the same id wins.
        /// </summary>
        public static Dictionary<string, float> ParseTimes(string raw)
        {
            var table = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(raw)) return table;
            foreach (string entry in raw.Split(','))
            {
                int colon = entry.IndexOf(':');
                if (colon <= 0) continue;
                string id = entry.Substring(0, colon).Trim();
                string value = entry.Substring(colon + 1).Trim();
                if (id.Length == 0) continue;
                if (string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase)) { table[id] = Auto; continue; }
                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)
                    && !float.IsNaN(seconds) && !float.IsInfinity(seconds) && seconds >= 0f)
                    table[id] = seconds;
            }
            return table;
        }

        public static bool IsAuto(Dictionary<string, float> t, string id)
            => t != null && id != null && t.TryGetValue(id, out float v) && float.IsNaN(v);

        /// <summary>The listed seconds capped by <paramref name="cap"/>; 0 when the id is not
        /// listed or is auto.</summary>
        public static float Delay(Dictionary<string, float> t, string id, float cap)
        {
            if (t == null || id == null || !t.TryGetValue(id, out float v) || float.IsNaN(v)) return 0f;
            return Math.Min(v, Math.Max(0f, cap));
        }

        /// <summary>
        /// Seconds from the effect to the hit: 0 when the id is not listed, the listed seconds
        /// capped, or for auto the part of the effect's visible time that fits under the cap.
        /// </summary>
        public static float ResolveDelay(Dictionary<string, float> t, string id, float cap, Func<float> visibleTime)
        {
            if (t == null || id == null || !t.TryGetValue(id, out float v)) return 0f;
            if (!float.IsNaN(v)) return Math.Min(v, Math.Max(0f, cap));
            Split(visibleTime != null ? visibleTime() : 0f, cap, out float delay, out _);
            return delay;
        }

        /// <summary>
        /// Seconds of the effect's wind-up to skip: 0 when the id is not listed, the listed
        /// seconds, or for auto the effect's visible time beyond the cap.
        /// </summary>
        public static float ResolveAdvance(Dictionary<string, float> t, string id, float cap, Func<float> visibleTime)
        {
            if (t == null || id == null || !t.TryGetValue(id, out float v)) return 0f;
            if (!float.IsNaN(v)) return v;
            Split(visibleTime != null ? visibleTime() : 0f, cap, out _, out float advance);
            return advance;
        }

        /// <summary>
        /// When the effect first shows anything, in seconds from its spawn: 0 when a light is on at
        /// spawn. Otherwise the earliest first particle over the systems that can show one (renderer
        /// and emission on, room for particles): the start delay plus the first burst that emits,
        /// or plus one particle's worth of the emission rate, whichever comes first. 0 when no
        /// system shows anything.
        /// </summary>
        public static float VisibleTime(List<ParticleDesc> systems, bool lightAtSpawn)
        {
            if (lightAtSpawn || systems == null) return 0f;
            float earliest = float.PositiveInfinity;
            foreach (ParticleDesc d in systems)
            {
                if (d == null || !d.RendererEnabled || !d.EmissionEnabled || d.MaxParticles <= 0) continue;
                float first = float.PositiveInfinity;
                if (d.BurstTimes != null && d.BurstCounts != null)
                    for (int i = 0; i < d.BurstTimes.Length && i < d.BurstCounts.Length; i++)
                        if (d.BurstCounts[i] > 0f) first = Math.Min(first, Math.Max(0f, d.BurstTimes[i]));
                if (d.RateOverTime > 0f) first = Math.Min(first, 1f / d.RateOverTime);
                if (float.IsInfinity(first)) continue;
                earliest = Math.Min(earliest, Math.Max(0f, d.StartDelay) + first);
            }
            return float.IsInfinity(earliest) ? 0f : earliest;
        }

        /// <summary>The visible time split at the cap: the delay up to the cap, the rest as the
        /// advance the effect is started with.</summary>
        public static void Split(float visible, float cap, out float delay, out float advance)
        {
            float limit = Math.Max(0f, cap);
            delay = Math.Min(Math.Max(0f, visible), limit);
            advance = Math.Max(0f, visible - limit);
        }

        /// <summary>A delay of nothing runs at once instead of being scheduled.</summary>
        public static bool RunsNow(float delay) => !(delay > 0f);
    }
}
