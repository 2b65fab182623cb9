using System.Collections.Generic;
using BepInEx.Configuration;
using FennoTia.Core;
using FennoTia.Features;
using UnityEngine;

namespace FennoTia.UI
{
    /// <summary>The UI's keys: the character sheet (K), the feature tiles per FeatureKey, the spell
    /// radial and the spell bar, which rides on the game's hotbar keys 1-8 (with an optional
    /// modifier). Keys are read through the game's ZInput.</summary>
    internal static class UiInput
    {
        public const int BarSlots = 8;

        private static bool _registered;

        /// <summary>Reads the key settings, and keeps the HUD's key labels in step when one changes.</summary>
        public static void Register()
        {
            if (_registered)
                return;
            _registered = true;
            var keys = new List<ConfigEntry<KeyCode>>
            {
                UiConfig.SheetKey, UiConfig.Feature1Key, UiConfig.Feature2Key, UiConfig.RacialKey,
                UiConfig.RadialKey, UiConfig.SpellBarModifier,
            };
            foreach (ConfigEntry<KeyCode> entry in keys)
                entry.SettingChanged += (s, e) => TwHud.MarkDirty();
            TWLog.Info("[UI] keys: sheet " + SheetKeyLabel() + ", features " + FeatureKeyLabel(FeatureKey.Feature1) + "/"
                       + FeatureKeyLabel(FeatureKey.Feature2) + "/" + FeatureKeyLabel(FeatureKey.Racial) + ", radial "
                       + Label(UiConfig.RadialKey.Value) + ", spell bar " + SlotKeyLabel(0) + ".." + SlotKeyLabel(BarSlots - 1));
        }

        public static string SheetKeyLabel() => Label(UiConfig.SheetKey.Value);

        public static KeyCode KeyFor(FeatureKey key)
        {
            switch (key)
            {
                case FeatureKey.Feature1:
                    return UiConfig.Feature1Key.Value;
                case FeatureKey.Feature2:
                    return UiConfig.Feature2Key.Value;
                default:
                    return UiConfig.RacialKey.Value;
            }
        }

        public static string FeatureKeyLabel(FeatureKey key) => Label(KeyFor(key));

        /// <summary>The key of a spell bar slot (0-based): the hotbar key of the same number, with
        /// the modifier when one is set ("1", "LeftAlt+1").</summary>
        public static string SlotKeyLabel(int slot)
        {
            string key = ZInput.GetBoundKeyString("Hotbar" + (slot + 1));
            KeyCode mod = UiConfig.SpellBarModifier.Value;
            return (mod == KeyCode.None ? "" : Label(mod) + "+") + LabelOf(key);
        }

        /// <summary>True while a hotbar key is to cast from the spell bar.</summary>
        public static bool SpellBarHeld()
        {
            // Before the UI's settings are bound (a headless run) the keys cast without a modifier.
            KeyCode mod = UiConfig.SpellBarModifier != null ? UiConfig.SpellBarModifier.Value : KeyCode.None;
            return mod == KeyCode.None || ZInput.GetKey(mod);
        }

        public static bool SheetPressed() => Pressed(UiConfig.SheetKey.Value);

        public static bool RadialPressed() => Pressed(UiConfig.RadialKey.Value);

        public static bool CancelPressed() => ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB");

        /// <summary>True while the console, the chat or a text field has the keyboard.</summary>
        public static bool Typing()
        {
            return Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || TextInput.IsVisible();
        }

        private static bool Pressed(KeyCode key) => key != KeyCode.None && ZInput.GetKeyDown(key);

        public static string Label(KeyCode key) => LabelOf(key.ToString());

        // "Alpha1" reads "1", every other key name as it is.
        private static string LabelOf(string key) => key.StartsWith("Alpha") && key.Length == 6 ? key.Substring(5) : key;
    }
}
