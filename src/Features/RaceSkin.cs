using System;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Features
{
    /// <summary>
    /// Default skin colour per race, for players who have not picked their own.
    /// Each palette is a short list of stops. A palette with names is discrete and
    /// steps from stop to stop; one without names interpolates between neighbours.
    /// </summary>
    internal static class RaceSkin
    {
        private static readonly SkinPalette HalfOrc = new SkinPalette
        {
            Stops = new[]
            {
                new Color(0.50f, 0.52f, 0.48f),
                new Color(0.44f, 0.52f, 0.40f),
                new Color(0.45f, 0.56f, 0.35f),
                new Color(0.30f, 0.44f, 0.24f),
            },
        };

        private static readonly SkinPalette Tiefling = new SkinPalette
        {
            Stops = new[]
            {
                new Color(0.78f, 0.32f, 0.28f),
                new Color(0.62f, 0.25f, 0.25f),
                new Color(0.52f, 0.20f, 0.36f),
                new Color(0.42f, 0.22f, 0.52f),
                new Color(0.30f, 0.17f, 0.40f),
            },
        };

        private static readonly SkinPalette Goliath = new SkinPalette
        {
            Stops = new[]
            {
                new Color(0.72f, 0.72f, 0.70f),
                new Color(0.55f, 0.60f, 0.65f),
                new Color(0.46f, 0.47f, 0.48f),
                new Color(0.34f, 0.35f, 0.37f),
            },
        };

        // The nine scale colours, one stop per name.
        private static readonly SkinPalette Dragonborn = new SkinPalette
        {
            Names = new[]
            {
                "Red", "Gold", "Bronze", "Brass", "Copper", "White", "Blue", "Black", "Green",
            },
            Stops = new[]
            {
                new Color(0.62f, 0.16f, 0.12f),
                new Color(0.85f, 0.66f, 0.22f),
                new Color(0.65f, 0.43f, 0.20f),
                new Color(0.75f, 0.60f, 0.30f),
                new Color(0.72f, 0.38f, 0.22f),
                new Color(0.88f, 0.88f, 0.90f),
                new Color(0.20f, 0.36f, 0.70f),
                new Color(0.12f, 0.12f, 0.14f),
                new Color(0.22f, 0.48f, 0.24f),
            },
        };

        internal static SkinPalette For(RaceId race)
        {
            // With tints turned off, every race gets null, so NeedsDefaultSkin is never true.
            if (!RaceAppearance.SkinTintsEnabled)
                return null;
            switch (race)
            {
                case RaceId.HalfOrc: return HalfOrc;
                case RaceId.Tiefling: return Tiefling;
                case RaceId.Goliath: return Goliath;
                case RaceId.Dragonborn: return Dragonborn;
                default: return null;
            }
        }

        /// <summary>The colour a value selects. A discrete palette lands on a stop;
        /// a continuous one interpolates between neighbours.</summary>
        internal static Color At(SkinPalette p, float t)
        {
            // The colour for value t. Values outside 0..1 are clamped first. A continuous palette
            // needs at least two stops, because it reads i and i + 1.
            int n = p.Stops.Length;
            t = Mathf.Clamp01(t);
            if (p.Discrete)
                return p.Stops[Slice(n, t)];
            // With 4 stops and t = 0.5, x = 1.5, so the colour is halfway between stops 1 and 2.
            // With t = 1, x = 3 and i is held at 2, so the fraction is 1 and the result is exactly
            // the last stop.
            float x = t * (n - 1);
            int i = Mathf.Min((int)x, n - 2);
            return Color.Lerp(p.Stops[i], p.Stops[i + 1], x - i);
        }

        internal static string NameAt(SkinPalette p, float t)
        {
            // Only a named, discrete palette has names. Null and continuous palettes give null.
            if (p == null || !p.Discrete)
                return null;
            return p.Names[Slice(p.Names.Length, Mathf.Clamp01(t))];
        }

        /// <summary>
        /// Splits 0..1 into n equal slices. With 9 names, t = 0.5 gives slice 4. The Min keeps t =
        /// 1 on the last slice instead of index n.
        /// </summary>
        private static int Slice(int n, float t) => Mathf.Min((int)(t * n), n - 1);

        /// <summary>The value whose colour lies nearest to the given one, so the
        /// picker can start where the colour sits. Discrete palettes are sampled at
        /// the middle of each of their n equal slices; continuous ones in 100 steps.</summary>
        internal static float ValueFor(SkinPalette p, Color c)
        {
            float best = 0f;
            float err = float.MaxValue;
            int n = p.Discrete ? p.Stops.Length : 100;
            // The loop runs n + 1 times. For a discrete palette the last pass repeats the last
            // slice; for a continuous one it reaches t = 1. Strict < keeps the first sample on
            // ties.
            for (int i = 0; i <= n; i++)
            {
                // The centre of discrete slice i is (i + 0.5) / n. With 9 stops, slice 0 is
                // sampled at about 0.056.
                float t = p.Discrete ? (Mathf.Min(i, n - 1) + 0.5f) / n : i / (float)n;
                Color s = At(p, t);
                float d = Mathf.Abs(s.r - c.r) + Mathf.Abs(s.g - c.g) + Mathf.Abs(s.b - c.b);
                if (d < err) { err = d; best = t; }
            }
            return best;
        }

        /// <summary>True when a character should have their race's default skin
        /// applied: the character is confirmed, the race has a tint, and the
        /// default has not been set before.</summary>
        internal static bool NeedsDefaultSkin(CharacterRecord r) =>
            r != null && r.Confirmed && !r.RaceSkinSet && For(r.Race) != null;

        /// <summary>
        /// Runs on every character change, so the default is applied as soon as a record qualifies.
        /// The race look settings (RaceLooks, RaceAppearance) are bound first.
        /// </summary>
        internal static void Init() { RaceLooks.Init(); CharacterApi.OnChanged += EnsureLocal; }

        private static void EnsureLocal()
        {
            try
            {
                Player p = Player.m_localPlayer;
                CharacterRecord r = CharacterStore.Local;
                // Nothing is applied while the store is in a failed-load state, or once the
                // record's default has been set.
                if (p == null || CharacterStore.LoadFailed || !NeedsDefaultSkin(r))
                    return;
                if (!RaceAppearance.TryTint(r.Race, out Color c))
                    return;
                p.SetSkinColor(Utils.ColorToVec3(c));
                // The flag is set only after the colour is applied. If that throws, the flag stays
                // clear and the next change event tries again.
                r.RaceSkinSet = true;
                TWLog.Info("[Races] " + r.Race + " skin colour set to the race default " + c);
                CharacterStore.MarkDirty();
            }
            catch (Exception ex) { TWLog.Warn("[Races] race skin colour failed: " + ex.Message); }
        }
    }
}
