using HarmonyLib;
using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>Pure math for the Shield bubble.</summary>
    public static class ShieldBubbleRules
    {
        /// <summary>
        /// Target bubble radius in world units. ClampRadius keeps radii within MinRadius..MaxRadius
        /// and turns NaN into this default.
        /// </summary>
        public const float DefaultRadius = 1.1f;
        public const float MinRadius = 0.5f;
        public const float MaxRadius = 3f;
        public const float DefaultOpacity = 0.35f;
        public const float DefaultR = 0.3f;
        public const float DefaultG = 0.55f;
        public const float DefaultB = 1f;
        public const float DefaultA = 1f;
        public const float FadeInSeconds = 0.2f;
        public const float PopSeconds = 0.3f;
        public const float QuietSeconds = 0.6f;
        public const float ReannounceInterval = 8f;
        public const float Lifetime = 20f;
        public const float PopEndScale = 0.7f;
        public const float QuietEndScale = 0.95f;
        public const float FadeInStartScale = 0.9f;

        /// <summary>Scale = radius/natural-extent reaches the target size; a degenerate
        /// extent or radius gets the asset's own unit scale.</summary>
        public static float FitScale(float boundsExtent, float radius)
        {
            // A NaN or infinite input, an extent at or below 0.0001, or a radius at or below zero
            // returns 1, the asset's own scale. For example, extent 0.5 and radius 1.1 give 2.2.
            if (!Finite(boundsExtent) || !Finite(radius) || boundsExtent <= 0.0001f || radius <= 0f)
                return 1f;
            float fit = radius / boundsExtent;
            // A tiny but valid extent with a large radius can still overflow to infinity, so the
            // quotient is checked again.
            return Finite(fit) && fit > 0f ? fit : 1f;
        }

        public static float ClampRadius(float radius)
        {
            // NaN is caught first because every comparison with NaN is false, so Min/Max would not
            // clamp it. Infinities clamp to 0.5 or 3.
            return float.IsNaN(radius) ? DefaultRadius : Mathf.Max(MinRadius, Mathf.Min(MaxRadius, radius));
        }

        public static float Clamp01(float v)
        {
            // NaN maps to 0 and not to either bound.
            return float.IsNaN(v) ? 0f : Mathf.Max(0f, Mathf.Min(1f, v));
        }

        private static float Smooth(float t)
        {
            t = Clamp01(t);
            // Smoothstep has zero slope at both ends: 0 → 0, 0.25 → 0.15625, 0.5 → 0.5, 1 → 1.
            return t * t * (3f - 2f * t);
        }

        private static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>The 0→1 fade-in amplitude over FadeInSeconds, eased, so the first
        /// visible frame is empty.</summary>
        public static float InAlpha(float age)
        {
            // Age 0 gives 0, age 0.1 gives 0.5, and age 0.2 or more gives 1. A negative age clamps
            // to 0.
            return Smooth(age / FadeInSeconds);
        }

        /// <summary>The fade-in's grow leg: FadeInStartScale → 1 over the same envelope,
        /// so the pop/quiet shrink picks up where the sphere actually is.</summary>
        public static float InScale(float age)
        {
            // Age 0 gives 0.9, age 0.1 gives 0.95, and age 0.2 or more gives 1.
            return FadeInStartScale + (1f - FadeInStartScale) * Smooth(age / FadeInSeconds);
        }

        /// <summary>Envelope multiplier at fade progress t∈0..1: smoothstep ease for silent
        /// expiry, quadratic for the block pop.</summary>
        public static float OutAlpha(float t, bool pop)
        {
            // A t past 1 clamps, so alpha settles at 0 and never goes negative.
            float inv = 1f - Clamp01(t);
            // At t = 0.5, pop gives 0.25 and quiet gives 0.5. Pop drops faster early on.
            return pop ? inv * inv : inv * inv * (3f - 2f * inv);
        }

        /// <summary>Scale multiplier: 1 → PopEndScale (pop) or QuietEndScale (quiet), eased.</summary>
        public static float OutScale(float t, bool pop)
        {
            float end = pop ? PopEndScale : QuietEndScale;
            // When the fade completes, pop ends at 0.7 of size and quiet at 0.95.
            return 1f + (end - 1f) * Smooth(t);
        }

        /// <summary>Full multiplier at age/fadeAge (fadeAge NaN = not fading): once fading,
        /// the fade-in state frozen at fadeAge is composed with the fade-out envelope, and
        /// done is set when the fade is complete.</summary>
        public static void Envelope(float age, float fadeAge, float fadeSeconds, bool pop,
            out float alpha, out float scale, out bool done)
        {
            done = false;
            alpha = InAlpha(age);
            scale = InScale(age);
            if (float.IsNaN(fadeAge))
                return;
            // A fade length of zero or less counts as already complete: done is set and alpha is
            // 0.
            float t = fadeSeconds > 0f ? (age - fadeAge) / fadeSeconds : 1f;
            // Alpha and scale are still written when done is set, so the last frame draws the
            // fully faded state.
            if (t >= 1f)
                done = true;
            float outAlpha = OutAlpha(t, pop);
            // The fade-in is frozen at fadeAge and not at age, so a fade that starts mid fade-in
            // begins from the partial alpha without a jump. Starting at 0.1 (alpha 0.5), a pop at
            // t = 0.5 gives 0.5 × 0.25 = 0.125.
            alpha = Mathf.Min(InAlpha(fadeAge), 1f) * outAlpha;
            // Fading from age 0.1 (scale 0.95), a finished pop gives 0.95 × 0.7 = 0.665.
            scale = InScale(fadeAge) * OutScale(t, pop);
        }

        /// <summary>Live renderer tint alpha = configured color α × opacity × envelope.</summary>
        public static float TintAlpha(float colorAlpha, float opacity, float envelope)
        {
            // Each factor is clamped on its own, so one value out of range cannot push the product
            // outside 0..1. For example, 1 × 0.35 × 0.5 = 0.175.
            return Clamp01(Clamp01(colorAlpha) * Clamp01(opacity) * Clamp01(envelope));
        }

        /// <summary>Emission scale tracks the envelope.</summary>
        public static float EmissionScale(float envelope)
        {
            return Clamp01(envelope);
        }

        public static bool ShouldReannounce(float sinceLast)
        {
            return sinceLast >= ReannounceInterval;
        }

        public static float EndFade(bool consumedByBlock)
        {
            return consumedByBlock ? PopSeconds : QuietSeconds;
        }

        /// <summary>Recorded fadeSeconds of a consumed-by-block fade: 0.3 → pop.</summary>
        public static bool IsPop(float fadeSeconds)
        {
            // The 0.301 ceiling lets a stored 0.3 that has drifted slightly still count as a pop.
            // QuietSeconds (0.6) and 0 both read as no pop.
            return fadeSeconds > 0f && fadeSeconds <= 0.301f;
        }

        /// <summary>A non-finite or (0,0,0) hit point counts as no point.</summary>
        public static bool UsableHitPoint(float x, float y, float z)
        {
            // A point whose summed absolute coordinates are at or below 0.0001 is treated as the
            // origin and rejected.
            return Finite(x) && Finite(y) && Finite(z)
                && System.Math.Abs(x) + System.Math.Abs(y) + System.Math.Abs(z) > 0.0001f;
        }
    }
}
