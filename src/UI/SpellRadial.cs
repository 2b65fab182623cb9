using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using FennoTia.Core;
using FennoTia.Spells;
using UnityEngine;
using UnityEngine.UI;

namespace FennoTia.UI
{
    /// <summary>The spell radial: the spells the character can cast, in a ring. Opened for a spell
    /// bar slot (from the HUD or the sheet) it chooses which spell stands in that slot; opened with
    /// the radial key it casts the chosen spell.</summary>
    internal static class SpellRadial
    {
        private const int PerPage = 12;
        private const float Radius = 230f;

        private static RectTransform _root;
        private static bool _blocked;
        // The bar slot being chosen for (0-based), or -1 when the radial casts.
        private static int _slot = -1;

        public static bool IsOpen => _root != null;

        public static void OpenForSlot(int slot) => Open(slot, 0);

        public static void OpenCast() => Open(-1, 0);

        private static void Open(int slot, int page)
        {
            Close();
            CharacterRecord r = CharacterApi.Local;
            if (GUIManager.CustomGUIFront == null || r == null || !r.Confirmed)
                return;
            _slot = slot;
            List<SpellDef> spells = SpellEngine.AvailableTo(r).ToList();
            int pages = Math.Max(1, (spells.Count + PerPage - 1) / PerPage);
            page = Mathf.Clamp(page, 0, pages - 1);

            Vector2 centre = new Vector2(0.5f, 0.5f);
            _root = UiKit.NewRect("TW_SpellRadial", GUIManager.CustomGUIFront.transform);
            UiKit.Pin(_root, centre, centre, 0f, 0f, 640f, 640f);
            UiKit.Pin(UiKit.NewImage(_root, "Hub", Palette.Panel).rectTransform, centre, centre, 0f, 0f, 260f, 260f);

            string current = slot >= 0 && slot < r.SpellBar.Length ? r.SpellBar[slot] : null;
            string title = slot >= 0
                ? "Spell bar slot " + UiInput.SlotKeyLabel(slot) + ": " + (string.IsNullOrEmpty(current) ? "empty" : UiText.SpellName(current))
                : "Cast a spell";
            Text head = UiKit.NewText(_root, "Title", title, 18, Palette.Beige);
            head.alignment = TextAnchor.MiddleCenter;
            UiKit.Pin(head.rectTransform, centre, centre, 0f, 95f, 240f, 50f);
            if (spells.Count == 0)
            {
                Text none = UiKit.NewText(_root, "None", "You know no spells you can cast.", 15, Palette.Grey);
                none.alignment = TextAnchor.MiddleCenter;
                UiKit.Pin(none.rectTransform, centre, centre, 0f, 50f, 240f, 40f);
            }

            List<SpellDef> shown = spells.Skip(page * PerPage).Take(PerPage).ToList();
            for (int i = 0; i < shown.Count; i++)
            {
                SpellDef s = shown[i];
                // Clockwise from the top.
                float angle = Mathf.PI / 2f - 2f * Mathf.PI * i / shown.Count;
                Button b = UiKit.NewButton(_root, s.Name, 15, delegate { Choose(s.Id); });
                UiKit.Pin(b.transform as RectTransform, centre, centre, Mathf.Cos(angle) * Radius,
                    Mathf.Sin(angle) * Radius, 150f, 40f);
                bool selected = slot >= 0 && s.Id == current;
                UiKit.Mark(b, selected);
                // A spell that would be refused now shows grey in the casting radial; clicking it
                // still says why.
                if (slot < 0 && SpellEngine.PreviewFailure(Player.m_localPlayer, r, s) != null)
                    b.GetComponentInChildren<Text>().color = Palette.Grey;
            }

            float y = 20f;
            if (pages > 1)
            {
                int next = (page + 1) % pages;
                Button more = UiKit.NewButton(_root, "More spells", 15, delegate { Open(_slot, next); });
                UiKit.Pin(more.transform as RectTransform, centre, centre, 0f, y, 160f, 34f);
                y -= 42f;
            }
            if (slot >= 0 && !string.IsNullOrEmpty(current))
            {
                Button clear = UiKit.NewButton(_root, "Empty slot", 15, delegate { Assign(_slot, null); Close(); });
                UiKit.Pin(clear.transform as RectTransform, centre, centre, 0f, y, 160f, 34f);
                y -= 42f;
            }
            Button cancel = UiKit.NewButton(_root, "Cancel", 15, Close);
            UiKit.Pin(cancel.transform as RectTransform, centre, centre, 0f, y, 160f, 34f);

            // Lifted in Close, which every way out goes through.
            GUIManager.BlockInput(true);
            _blocked = true;
        }

        private static void Choose(string spellId)
        {
            if (_slot >= 0)
            {
                Assign(_slot, spellId);
                Close();
                return;
            }
            Close();
            if (!SpellEngine.TryCast(spellId, out string fail) && !string.IsNullOrEmpty(fail))
                UiApi.Toast(fail);
        }

        /// <summary>Put a spell in a bar slot (null empties it). A spell already on the bar swaps
        /// places with the slot's old spell, so each spell stands in one slot.</summary>
        internal static void Assign(int slot, string spellId)
        {
            CharacterRecord r = CharacterApi.Local;
            if (r == null || slot < 0 || slot >= UiInput.BarSlots)
                return;
            if (r.SpellBar == null || r.SpellBar.Length != UiInput.BarSlots)
                Array.Resize(ref r.SpellBar, UiInput.BarSlots);
            int other = string.IsNullOrEmpty(spellId) ? -1 : Array.IndexOf(r.SpellBar, spellId);
            if (other >= 0 && other != slot)
                r.SpellBar[other] = r.SpellBar[slot];
            r.SpellBar[slot] = string.IsNullOrEmpty(spellId) ? null : spellId;
            CharacterApi.MarkDirty();
        }

        public static void Close()
        {
            // The root may already be gone with its canvas; the input block is lifted anyway.
            UiKit.Drop(_root);
            _root = null;
            if (_blocked)
            {
                _blocked = false;
                GUIManager.BlockInput(false);
            }
        }

        /// <summary>The session's GUI is rebuilt: drop the radial and its input block.</summary>
        public static void Destroy()
        {
            Close();
            _slot = -1;
        }

        public static void Tick()
        {
            if (!IsOpen)
                return;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || UiInput.CancelPressed())
                Close();
        }
    }
}
