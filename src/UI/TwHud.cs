/*
 * Builds the bottom-of-screen HUD from the local character record, and tears it down whenever the
 * HUD is hidden or there is no confirmed local player. It rebuilds when marked dirty, when a
 * different record object is in use, or when the record's SpellBar no longer matches the built
 * slots. Between rebuilds, Tick limits Refresh to once per 0.1 seconds of unscaled time, and
 * Refresh only rewrites texts and colours on the existing widgets. Build and Refresh share the
 * static Slots and Tiles lists, so Refresh always walks exactly what the last Build created, and
 * Drop empties both along with the root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using FennoTia.Core;
using FennoTia.Features;
using FennoTia.Spells;
using UnityEngine;
using UnityEngine.UI;

namespace FennoTia.UI
{
    /// <summary>The HUD at the bottom of the screen: the spell bar (the record's eight SpellBar
    /// slots with their keys, icons and cooldowns; a click chooses the slot's spell in the radial),
    /// the feature tiles (key, name, uses left, switched on), spell points and concentration.</summary>
    internal static class TwHud
    {
        /// <summary>
        /// Horizontal step per bar slot; each button and cooldown label is 4 narrower, leaving a
        /// gap between slots.
        /// </summary>
        private const float SlotWidth = 96f;
        /// <summary>
        /// Measured in unscaled time, so refreshes continue when the time scale changes.
        /// </summary>
        private const float RefreshEvery = 0.1f;

        private sealed class Slot
        {
            public string SpellId;
            public Text Label;
            public Text Cooldown;
        }

        private sealed class Tile
        {
            public ActiveBase Feature;
            public Image Box;
            public Text Text;
        }

        private static RectTransform _root;
        /// <summary>
        /// Starts true so the first visible Tick builds the widgets.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// Compared by reference in Tick, so a different record object forces a rebuild even if its
        /// bar is identical.
        /// </summary>
        private static CharacterRecord _builtFor;
        private static Text _points;
        private static float _refreshAt;
        private static readonly List<Slot> Slots = new List<Slot>();
        private static readonly List<Tile> Tiles = new List<Tile>();

        public static void MarkDirty()
        {
            _dirty = true;
        }

        public static void Tick()
        {
            CharacterRecord r = CharacterApi.Local;
            Player p = Player.m_localPlayer;
            // Hiding destroys the widgets instead of disabling them; because _root becomes null,
            // the next visible Tick rebuilds from scratch.
            if (!UiConfig.ShowHud.Value || GUIManager.CustomGUIBack == null || p == null || r == null || !r.Confirmed)
            {
                Drop();
                return;
            }
            // After a Build, control falls through to Refresh at once, so new widgets are filled
            // in on the same Tick.
            if (_root == null || _dirty || r != _builtFor || BarChanged(r))
                Build(r);
            else if (Time.unscaledTime < _refreshAt)
                return;
            // For example, a refresh at 10.00 s schedules the next one for 10.10 s.
            _refreshAt = Time.unscaledTime + RefreshEvery;
            Refresh(p, r);
        }

        private static bool BarChanged(CharacterRecord r)
        {
            // Slots are compared by position and string equality, so reordering the bar also
            // counts as a change.
            if (r.SpellBar == null || r.SpellBar.Length != Slots.Count)
                return true;
            for (int i = 0; i < Slots.Count; i++)
                if (r.SpellBar[i] != Slots[i].SpellId)
                    return true;
            return false;
        }

        private static void Build(CharacterRecord r)
        {
            Drop();
            _dirty = false;
            _builtFor = r;
            int count = r.SpellBar != null ? r.SpellBar.Length : 0;
            // The root is at least UiInput.BarSlots slots wide even for a shorter bar; eight slots
            // give 8 × 96 = 768.
            float width = Math.Max(UiInput.BarSlots, count) * SlotWidth;
            _root = UiKit.NewRect("TW_Hud", GUIManager.CustomGUIBack.transform);
            UiKit.Pin(_root, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), 0f, 20f, width, 150f);

            _points = UiKit.NewText(_root, "Points", "", 14, Palette.Beige);
            UiKit.TopLeft(_points.rectTransform, 0f, 0f, width, 20f);

            // The feature tiles, above the bar.
            List<ActiveBase> features;
            // If the registry throws, the HUD is built with no tiles instead of aborting the whole
            // build.
            try { features = FeatureRegistry.ActiveFor(r).ToList(); }
            catch (Exception e)
            {
                TWLog.Debug("[UI] feature tiles unavailable: " + e.Message);
                features = new List<ActiveBase>();
            }
            for (int i = 0; i < features.Count; i++)
            {
                Image box = UiKit.NewImage(_root, "Tile " + features[i].Id, Palette.Box);
                // Tiles are placed 200 apart and 194 wide, starting at y 24, just below the
                // 20-high points line.
                UiKit.TopLeft(box.rectTransform, i * 200f, 24f, 194f, 36f);
                Text text = UiKit.NewText(box.rectTransform, "Text", "", 13, Palette.Text);
                text.alignment = TextAnchor.MiddleLeft;
                // The tile's icon, when it has one, stands left of its text.
                Sprite tileIcon = features[i].Icon;
                // The 38 left inset clears the icon: its 2 offset, 32 width and 4 of spacing.
                UiKit.Stretch(text.rectTransform, tileIcon != null ? 38f : 6f, 2f, 6f, 2f);
                if (tileIcon != null)
                {
                    Image image = UiKit.NewImage(box.rectTransform, "Icon", Color.white);
                    image.sprite = tileIcon;
                    UiKit.TopLeft(image.rectTransform, 2f, 2f, 32f, 32f);
                }
                Tiles.Add(new Tile { Feature = features[i], Box = box, Text = text });
            }

            // The spell bar.
            for (int i = 0; i < count; i++)
            {
                // Copied so each click delegate captures its own index rather than the shared loop
                // variable.
                int slot = i;
                string id = r.SpellBar[i];
                string name = string.IsNullOrEmpty(id) ? "empty" : UiText.SpellName(id);
                Text cooldown = UiKit.NewText(_root, "Cooldown " + (i + 1), "", 13, Palette.Gold);
                cooldown.alignment = TextAnchor.LowerCenter;
                UiKit.TopLeft(cooldown.rectTransform, i * SlotWidth, 64f, SlotWidth - 4f, 18f);
                Button button = UiKit.NewButton(_root, UiInput.SlotKeyLabel(i) + ": " + name, 13,
                    delegate { SpellRadial.OpenForSlot(slot); });
                UiKit.TopLeft(button.transform as RectTransform, i * SlotWidth, 84f, SlotWidth - 4f, 62f);
                Sprite icon = SpellEngine.Icon(id);
                if (icon != null)
                {
                    Image image = UiKit.NewImage(button.transform as RectTransform, "Icon", Color.white);
                    image.sprite = icon;
                    UiKit.Pin(image.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), 0f, -2f, 32f, 32f);
                }
                // The label is the button's own child Text, which Refresh greys or lights to show
                // whether the spell can be cast.
                Slots.Add(new Slot { SpellId = id, Label = button.GetComponentInChildren<Text>(), Cooldown = cooldown });
            }
        }

        private static void Refresh(Player p, CharacterRecord r)
        {
            int max = SpellPoints.MaxFor(r.Class, r.Level);
            // Classes with no spell points get an empty string instead of a "0/0" line.
            string points = max > 0 ? "Spell points " + SpellPoints.Current(r) + "/" + max : "";
            string concentrating = SpellEngine.Concentrating;
            if (!string.IsNullOrEmpty(concentrating))
                points += (points.Length > 0 ? "   " : "") + "Concentrating: " + UiText.SpellName(concentrating);
            Set(_points, points);

            foreach (Slot slot in Slots)
            {
                if (string.IsNullOrEmpty(slot.SpellId))
                {
                    Set(slot.Cooldown, "");
                    slot.Label.color = Palette.Grey;
                    continue;
                }
                float left = SpellEngine.CooldownLeft(slot.SpellId);
                // Remainders of 0.05 s or less show nothing; 1.234 s left shows as "1.2s".
                Set(slot.Cooldown, left > 0.05f ? left.ToString("0.0") + "s" : "");
                // Grey while a cast would be refused (no points, recovering, no focus, ...).
                SpellDef def = SpellEngine.Get(slot.SpellId);
                // A null preview failure means the cast would be accepted; an unknown spell id
                // stays grey.
                slot.Label.color = def != null && SpellEngine.PreviewFailure(p, r, def) == null ? Palette.Beige : Palette.Grey;
            }

            foreach (Tile tile in Tiles)
            {
                ActiveBase f = tile.Feature;
                bool on = f.IsOn;
                string uses = f.UsesText;
                Set(tile.Text, UiInput.FeatureKeyLabel(f.Key) + "  " + f.Name + (string.IsNullOrEmpty(uses) ? "" : "  " + uses)
                               + (on ? "  (on)" : ""));
                tile.Text.color = on ? Palette.Gold : Palette.Text;
                tile.Box.color = on ? Palette.ButtonOn : Palette.Box;
            }
        }

        /// <summary>
        /// Assigns only on change, so the ten refreshes per second leave unchanged Text components
        /// untouched.
        /// </summary>
        private static void Set(Text text, string value)
        {
            if (text.text != value)
                text.text = value;
        }

        private static void Drop()
        {
            UiKit.Drop(_root);
            _root = null;
            // Clearing these makes the next visible Tick see no root and rebuild for the current
            // record.
            _builtFor = null;
            _points = null;
            Slots.Clear();
            Tiles.Clear();
        }
    }
}
