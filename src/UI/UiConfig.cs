/*
 * Binds each [UI] setting once through TWConfig.Bind and keeps the result in a static field, and
 * other code reads these settings through those fields. Every field stays null until Init has run,
 * so Init has to run before any of them is read.
 */
using BepInEx.Configuration;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.UI
{
    /// <summary>The [UI] settings: the keys of the sheet, the feature tiles and the spell radial, how
    /// the hotbar keys reach the spell bar, and whether the HUD shows. Client-side, never synced.</summary>
    internal static class UiConfig
    {
        public static ConfigEntry<KeyCode> SheetKey;
        public static ConfigEntry<KeyCode> Feature1Key;
        public static ConfigEntry<KeyCode> Feature2Key;
        public static ConfigEntry<KeyCode> RacialKey;
        public static ConfigEntry<KeyCode> RadialKey;
        public static ConfigEntry<KeyCode> SpellBarModifier;
        public static ConfigEntry<bool> ShowHud;

        public static void Init()
        {
            // SheetKey is bound first, so it marks that Init has run: once it is set, a repeat
            // call returns before binding anything, and callers may call Init more than once.
            if (SheetKey != null)
                return;
            SheetKey = TWConfig.Bind("UI", "SheetKey", KeyCode.K,
                "Opens and closes the character sheet (creation, ability points, spell picks, features).");
            Feature1Key = TWConfig.Bind("UI", "Feature1Key", KeyCode.Z,
                "Uses the class feature on the first feature tile (Rage, Companion, Metamagic, ...).");
            Feature2Key = TWConfig.Bind("UI", "Feature2Key", KeyCode.V,
                "Uses the class feature on the second feature tile (Wild Shape, ...).");
            RacialKey = TWConfig.Bind("UI", "RacialKey", KeyCode.B,
                "Uses the racial feature tile (Breath Weapon, ...).");
            RadialKey = TWConfig.Bind("UI", "RadialKey", KeyCode.G,
                "Opens the spell radial: pick any spell you can cast and cast it.");
            // Unlike the other keys, this one defaults to KeyCode.None, which the description
            // treats as having no modifier, not as a key to hold.
            SpellBarModifier = TWConfig.Bind("UI", "SpellBarModifier", KeyCode.None,
                "Held with a hotbar key (1-8), casts the spell in that spell bar slot. None: a hotbar key casts " +
                "whenever its spell bar slot holds a spell, and uses the item hotbar when the slot is empty.");
            ShowHud = TWConfig.Bind("UI", "ShowHud", true,
                "Shows the spell bar and the feature tiles at the bottom of the screen.");
        }
    }
}
