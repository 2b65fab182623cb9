using System;
using System.Globalization;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Pure policy decisions behind the Owlbear look chain, kept free of Unity.
    /// </summary>
    internal static class OwlbearRules
    {
        /// <summary>Root world scale the authored layout was fitted for.</summary>
        public const float FittedRootScale = 1.2f;

        /// <summary>Authored offsets stay within a sane band regardless of config input.</summary>
        public const float MaxOffset = 5f;

        /// <summary>
        /// Local mesh units -> world units applied to every prop vertex, derived from the
        /// creature's actual root scale.
        /// </summary>
        public static float WorldScale(float rootLossy, float configScale) =>
            (rootLossy / FittedRootScale) * configScale;

        /// <summary>The accent's bone name carried by the mesh name, or null for the mane / a malformed name.</summary>
        public static string AccentBone(string meshName)
        {
            // Ordinal, case-sensitive prefix: "OwlbearAccent@Head" gives "Head", and the prefix
            // alone gives null.
            if (meshName == null || !meshName.StartsWith(OwlbearAssets.AccentPrefix, StringComparison.Ordinal))
                return null;
            string bone = meshName.Substring(OwlbearAssets.AccentPrefix.Length);
            return bone.Length > 0 ? bone : null;
        }

        /// <summary>
        /// "x,y,z" in world units, each clamped to [-MaxOffset, MaxOffset]. Invariant
        /// culture; returns true only for a well-formed triple.
        /// </summary>
        public static bool ParseOffset(string text, out float x, out float y, out float z)
        {
            // Outputs stay zero whenever false is returned; parsing into v keeps a half-read
            // triple out of x, y and z.
            x = y = z = 0f;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Commas, semicolons, spaces and tabs all separate, and runs of them collapse, so "1,
            // 2; 3" gives three parts.
            var parts = text.Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3) return false;
            var v = new float[3];
            for (int i = 0; i < 3; i++)
            {
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
                if (float.IsNaN(v[i]) || float.IsInfinity(v[i])) return false;
                // Out-of-band values are clamped, not rejected: "10,0,-7" gives (5, 0, -5).
                v[i] = Math.Max(-MaxOffset, Math.Min(MaxOffset, v[i]));
            }
            x = v[0];
            y = v[1];
            z = v[2];
            return true;
        }

        /// <summary>
        /// "r,g,b" -> multiplier, each channel clamped to [0, 2]. Malformed text is
        /// REJECTED (false, identity out), never silently zeroed.
        /// </summary>
        public static bool ParseTint(string text, out float r, out float g, out float b)
        {
            // Outputs stay 1,1,1 on every rejection, even after some channels parsed.
            r = g = b = 1f;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Only commas separate, and empty parts are kept, so "1 1 1" and "1,,1" are both
            // rejected.
            var parts = text.Split(new[] { ',' });
            if (parts.Length != 3) return false;
            var v = new float[3];
            for (int i = 0; i < 3; i++)
            {
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
                if (float.IsNaN(v[i]) || float.IsInfinity(v[i])) return false;
                // Clamped, not rejected: "3,1,-0.5" gives (2, 1, 0).
                v[i] = Math.Max(0f, Math.Min(2f, v[i]));
            }
            r = v[0];
            g = v[1];
            b = v[2];
            return true;
        }

        /// <summary>True when a tint is the identity multiplier (within epsilon) - nothing to apply.</summary>
        public static bool IsIdentity(float r, float g, float b) =>
            Math.Abs(r - 1f) < 0.001f && Math.Abs(g - 1f) < 0.001f && Math.Abs(b - 1f) < 0.001f;

        // Texture slots that never take a 2D texture.
        public static readonly string[] Known3DSlots =
        {
            "_NoiseGlowTex",
        };

        /// <summary>Normal-ish property context.</summary>
        public static bool IsNormalSlot(string property) =>
            property != null && (property.IndexOf("Bump", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 property.IndexOf("Normal", StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// The store gate for 2D outputs: the shared deny-list AND the 2D/texture context.
        /// </summary>
        public static bool CanAssign2D(string property, bool sourceHasTexture, bool sourceIs2D)
        {
            if (string.IsNullOrEmpty(property)) return false;
            for (int i = 0; i < Known3DSlots.Length; i++)
                if (string.Equals(property, Known3DSlots[i], StringComparison.Ordinal)) return false;
            // The deny-list match is exact and case-sensitive. With no source texture this passes;
            // with one, only a 2D texture passes.
            return !sourceHasTexture || sourceIs2D;
        }

        /// <summary>
        /// The shared material layout policy: float properties switched off.
        /// </summary>
        public static readonly string[] OffFloats = { "_Metallic", "_UseGlossmap", "_UseStyles", "_NoiseGlowEnabled" };

        /// <summary>Color properties driven dark.</summary>
        public static readonly string[] ClearColors = { "_EmissionColor", "_MetalColor", "_NoiseGlowColor" };

        /// <summary>Keywords cleared consistently with the flags they gate.</summary>
        public static readonly string[] OffKeywords = { "_EMISSION", "_METALLICGLOSSMAP", "NOISEGLOW" };

        /// <summary>Float properties that are logged.</summary>
        public static readonly string[] LoggedFloats =
        {
            "_Metallic", "_UseGlossmap", "_Glossiness", "_MetalGloss", "_UseStyles", "_Style",
            "_NoiseGlowEnabled", "_Cutoff", "_BumpScale",
        };

        public static readonly string[] LoggedColors =
        {
            "_Color", "_MetalColor", "_EmissionColor", "_NoiseGlowColor",
        };
    }
}
