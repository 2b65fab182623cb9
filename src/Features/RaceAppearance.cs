using BepInEx.Configuration;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Features
{
    /// <summary>The race default skin colours: whether they are given, and which colour a race gets.</summary>
    internal static class RaceAppearance
    {
        /// <summary>Where a race's default colour sits on its palette: the middle.</summary>
        internal const float DefaultValue = 0.5f;

        internal static ConfigEntry<bool> SkinTints;

        internal static void Init()
        {
            SkinTints = TWConfig.Bind("Races", "DefaultSkinTints", true,
                "Give a new Half-Orc, Tiefling, Goliath or Dragonborn character the skin colour of their race, once, when the character is confirmed.");
        }

        /// <summary>True when the race default colours are on. Before Init (no entry) they are off.</summary>
        internal static bool SkinTintsEnabled => SkinTints != null && SkinTints.Value;

        /// <summary>The race's default skin colour; false when the race has no palette (or tints are off).</summary>
        internal static bool TryTint(RaceId race, out Color c)
        {
            SkinPalette palette = RaceSkin.For(race);
            if (palette == null)
            {
                c = Color.white;
                return false;
            }
            c = RaceSkin.At(palette, DefaultValue);
            return true;
        }
    }
}
