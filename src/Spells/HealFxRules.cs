using System;
using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>Which healing visuals a player sees, and so (for the caster) when a heal lands.</summary>
    public enum HealVisualsMode { Built, Vanilla, Both }

    /// <summary>A particle colour in plain floats, so the rules stay free of Unity objects.</summary>
    public struct HealColor
    {
        public float R, G, B, A;

        public HealColor(float r, float g, float b, float a)
        {
            R = r; G = g; B = b; A = a;
        }
    }

    /// <summary>
    /// Pure rules of the healing visuals (HealFx): the HealVisuals mode, the stream and ring timing the
    /// heal waits for, the styles and their colours, and the vanilla flash.
    /// </summary>
    public static class HealFxRules
    {
        public const float DefaultStreamSeconds = 0.3f;
        public const float DefaultPulseSeconds = 0.35f;
        public const string Green = "green";
        public const string Blue = "blue";

        /// <summary>The config choices; the first is the default BepInEx falls back to.</summary>
        public static readonly string[] VisualsChoices = { "Built", "Vanilla", "Both" };

        /// <summary>Case-insensitive; null or an unknown word gives Built, the config default.</summary>
        public static HealVisualsMode ParseMode(string value)
        {
            string v = (value ?? "").Trim();
            if (v.Equals("Vanilla", StringComparison.OrdinalIgnoreCase)) return HealVisualsMode.Vanilla;
            if (v.Equals("Both", StringComparison.OrdinalIgnoreCase)) return HealVisualsMode.Both;
            return HealVisualsMode.Built;
        }

        /// <summary>
        /// Flight time of the stream. A self-cast has no stream, and Vanilla shows none, so both land at once.
        /// </summary>
        public static float StreamSeconds(HealVisualsMode mode, bool self, float configured)
        {
            if (self || mode == HealVisualsMode.Vanilla) return 0f;
            return ClampStream(configured);
        }

        /// <summary>Expansion time of the mass-heal ring; Vanilla shows no ring, so every ally lands at once.</summary>
        public static float PulseSeconds(HealVisualsMode mode, float configured)
        {
            return mode == HealVisualsMode.Vanilla ? 0f : ClampPulse(configured);
        }

        /// <summary>The HealStreamSeconds range, 0.1..1; NaN gives the default.</summary>
        public static float ClampStream(float seconds)
        {
            return float.IsNaN(seconds) ? DefaultStreamSeconds : Math.Max(0.1f, Math.Min(1f, seconds));
        }

        /// <summary>The HealPulseSeconds range, 0.1..1.5; NaN gives the default.</summary>
        public static float ClampPulse(float seconds)
        {
            return float.IsNaN(seconds) ? DefaultPulseSeconds : Math.Max(0.1f, Math.Min(1.5f, seconds));
        }

        /// <summary>
        /// When the ring reaches an ally: pulse x distance / radius, within 0..pulse. Example: 0.35 s, 5 m of a
        /// 10 m radius gives 0.175 s. No radius, or a value that is not a number, gives 0.
        /// </summary>
        public static float RingArrival(float pulseSeconds, float distance, float radius)
        {
            if (!(radius > 0f) || !(pulseSeconds > 0f) || float.IsNaN(distance)) return 0f;
            float t = pulseSeconds * distance / radius;
            return Math.Max(0f, Math.Min(pulseSeconds, t));
        }

        /// <summary>The stream's start without a hand: a point 0.4 m in front of the caster's centre.</summary>
        public static Vector3 FallbackStart(Vector3 center, Vector3 forward)
        {
            return center + forward * 0.4f;
        }

        /// <summary>White-blue for the restorations, green-gold for every other heal.</summary>
        public static string StyleFor(string spellId)
        {
            switch (spellId)
            {
                case "lesser_restoration":
                case "greater_restoration":
                case "restoration":
                    return Blue;
                default:
                    return Green;
            }
        }

        /// <summary>Lowercased; null or an unknown style is green.</summary>
        public static string NormalizeStyle(string style)
        {
            string s = (style ?? "").Trim().ToLowerInvariant();
            return s == Blue ? Blue : Green;
        }

        public static bool ShowsBuilt(HealVisualsMode mode) { return mode != HealVisualsMode.Vanilla; }

        public static bool ShowsFlash(HealVisualsMode mode) { return mode != HealVisualsMode.Built; }

        /// <summary>elapsed / seconds within 0..1; no length means already there.</summary>
        public static float Progress(float elapsed, float seconds)
        {
            if (!(seconds > 0f)) return 1f;
            float t = elapsed / seconds;
            return float.IsNaN(t) ? 0f : Math.Max(0f, Math.Min(1f, t));
        }

        /// <summary>The bright centre of a mote.</summary>
        public static HealColor Core(string style)
        {
            return NormalizeStyle(style) == Blue
                ? new HealColor(0.85f, 0.93f, 1f, 0.95f)
                : new HealColor(0.80f, 1f, 0.55f, 0.95f);
        }

        /// <summary>The other end of the start-colour blend: gold for green, a deeper blue for blue.</summary>
        public static HealColor Edge(string style)
        {
            return NormalizeStyle(style) == Blue
                ? new HealColor(0.45f, 0.70f, 1f, 0.70f)
                : new HealColor(1f, 0.88f, 0.42f, 0.70f);
        }

        /// <summary>The sparks that pop at chest height.</summary>
        public static HealColor Spark(string style)
        {
            return NormalizeStyle(style) == Blue
                ? new HealColor(0.92f, 0.97f, 1f, 1f)
                : new HealColor(1f, 0.97f, 0.75f, 1f);
        }

        /// <summary>
        /// The old one-shot flash of a heal: the spell's own effect, else the vanilla potion flash of its style.
        /// </summary>
        public static string VanillaFlash(string spellId, string vfx)
        {
            if (!string.IsNullOrEmpty(vfx)) return vfx;
            return StyleFor(spellId) == Blue ? "vfx_Potion_stamina_medium" : "vfx_HealthUpgrade";
        }

        /// <summary>
        /// Seconds from cast to the heal landing. A number in ImpactDelays wins; with the caster on Vanilla the
        /// heal lands on the old effect's own (auto) timing; with Built or Both it lands when the stream or the
        /// ring arrives, not capped by MaxImpactDelay (a self-cast at once).
        /// </summary>
        public static float ResolveDelay(bool isAuto, float configuredDelay, HealVisualsMode casterMode, bool self,
            float arrival, Func<float> vanillaAutoDelay)
        {
            if (!isAuto) return configuredDelay;
            if (casterMode == HealVisualsMode.Vanilla) return vanillaAutoDelay != null ? vanillaAutoDelay() : 0f;
            if (self || !(arrival > 0f)) return 0f;
            return arrival;
        }
    }
}
