using System;

namespace FennoTia.Spells
{
    /// <summary>
    /// Pure numbers for the Entangle aura, free of Unity.
    /// </summary>
    internal static class EntangleAuraRules
    {
        /// <summary>
        /// These keys and defaults must match the Bind calls in EntangleAura.BindConfig.
        /// </summary>
        internal const string KeyAura = "EntangleAura";
        internal const string KeyOpacity = "EntangleAuraOpacity";
        internal const string KeyLight = "EntangleAuraLight";
        internal const string KeyHeldGlow = "EntangleHeldGlow";
        internal const bool DefaultAura = true;
        internal const bool DefaultLight = true;
        internal const bool DefaultHeldGlow = true;
        internal const float DefaultOpacity = 0.6f;
        internal const float MinOpacity = 0f;
        internal const float MaxOpacity = 1f;

        // Leaf-glow green: aura tint, lamp, motes.
        internal const float ColorR = 0.25f, ColorG = 1f, ColorB = 0.45f;

        internal const float FadeInSeconds = 0.4f;
        internal const float FadeOutSeconds = 0.5f;
        /// <summary>
        /// Pulse does not read this value. Its sin(π·t) already has a 2 s period, which is 0.5 Hz.
        /// </summary>
        internal const float PulseHz = 0.5f;          // gentle breathe

        // Motes rise a little above the ground, 2 s lifetime.
        internal const float MoteRiseMin = 0.5f;
        internal const float MoteRiseMax = 1.5f;
        internal const float MoteLifetime = 2f;

        internal const float LightIntensity = 0.9f;   // times alpha*opacity*pulse
        internal const float RootGlow = 0.45f;        // scales the root green

        /// <summary>
        /// 80 = 32 haze + 40 motes for one area.
        /// </summary>
        internal const int ParticleBudget = 80;
        internal const int HazeMaxParticles = 32;
        internal const int MoteMaxParticles = 40;

        // Held-target glow (one small follow-visual per held creature).
        internal const int HeldMoteMax = 24;
        internal const int HeldGlowMax = 6;
        internal const string HeldPrefab = "tw_entangle_held"; // visual prefab name
        internal const string HeldKeyPrefix = "entangle-held/";
        internal const float HeldReannounceSeconds = 3f;
        internal const float HeldMaxSeconds = 600f;

        internal static float ClampOpacity(float value)
        {
            // NaN falls back to the default. Infinities clamp to 0 or 1.
            if (float.IsNaN(value)) return DefaultOpacity;
            return Math.Max(MinOpacity, Math.Min(MaxOpacity, value));
        }

        /// <summary>0..1 visibility: fades in over FadeInSeconds and out over the last FadeOutSeconds
        /// of the visual. Both rules, so a short spell shows the lower of the two ramps.</summary>
        internal static float Alpha(float age, float secondsLeft)
        {
            // Example: age 0.2 gives 0.5 and 0.25 s left gives 0.5. A negative age gives 0, and
            // infinite time left gives 1.
            var fadeIn = Clamp01(age / FadeInSeconds);
            var fadeOut = Clamp01(secondsLeft / FadeOutSeconds);
            return Math.Min(fadeIn, fadeOut);
        }

        /// <summary>Slow breathe around 0.85 (0.7..1.0). time = seconds since build.
        /// Sine so it eases both ways.</summary>
        internal static float Pulse(float time)
        {
            return 0.85f + 0.15f * (float)Math.Sin(Math.PI * time);
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        internal static bool ShouldBuildAura(bool headless, bool enabled)
        {
            return !headless && enabled;
        }

        internal static bool ShouldShowHeld(bool headless, bool enabled)
        {
            return !headless && enabled;
        }

        // ----- held-target visual keys -----

        internal static string HeldKey(string targetZdoid)
        {
            return HeldKeyPrefix + targetZdoid;
        }

        internal static float HeldSeconds(float remaining)
        {
            // Example: 900 gives 600, -3 gives 0.1 and NaN gives 0.1.
            if (float.IsNaN(remaining)) return 0.1f;
            return Math.Max(0.1f, Math.Min(HeldMaxSeconds, remaining));
        }

        /// <summary>Refresh an existing held visual in place when its key is still live.</summary>
        internal static bool RefreshesExisting(bool keyIsLive)
        {
            return keyIsLive;
        }

        internal static bool ShouldReannounceHeld(float secondsSinceAnnounce)
        {
            return secondsSinceAnnounce >= HeldReannounceSeconds;
        }

        internal static bool HeldStops(bool targetFound, bool targetDead, bool expired)
        {
            // Any one condition stops the glow.
            return !targetFound || targetDead || expired;
        }

        internal static float HeldRadius(float colliderRadius)
        {
            // Example: 0.2 gives 0.3 and 5 gives 3.
            return Math.Max(0.3f, Math.Min(3f, float.IsNaN(colliderRadius) ? 0.5f : colliderRadius));
        }

        internal static float HeldHeight(float colliderHeight)
        {
            return Math.Max(0.6f, Math.Min(6f, float.IsNaN(colliderHeight) ? 1.8f : colliderHeight));
        }
    }
}
