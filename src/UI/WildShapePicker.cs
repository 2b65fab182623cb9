/*
 * Shows a modal panel on the front custom GUI with one button per beast form. Open closes any
 * earlier panel, builds the new one and blocks game input; each button tries to transform the
 * local character and closes the panel only on success, otherwise toasting the error. Close
 * destroys the panel and lifts the input block, and Tick closes it when the player is gone or dead
 * or Escape or the gamepad B button is pressed. Visible just tracks whether the root is set.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using FennoTia.Core;
using FennoTia.Features;
using UnityEngine;
using UnityEngine.UI;

namespace FennoTia.UI
{
    internal static class WildShapePicker
    {
        private static RectTransform _root;

        internal static bool Visible => _root != null;

        internal static void Open()
        {
            Close();
            if (GUIManager.CustomGUIFront == null)
                return;
            _root = UiKit.NewRect("TW_WildShapePicker", GUIManager.CustomGUIFront.transform);
            // Height is 135 plus 53 per form, so three forms give 294; each button sits 65 + 53·i
            // below the top and is 43 tall, leaving a 10-unit gap.
            UiKit.Pin(_root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), 0f, 0f, 440f,
                135f + WildShape.Forms.Length * 53);
            UiKit.Stretch(UiKit.NewImage(_root, "Background", new Color(0.07f, 0.08f, 0.1f, 0.98f)).rectTransform,
                0f, 0f, 0f, 0f);
            UiKit.Pin(UiKit.NewText(_root, "Title", "Wild Shape — choose a discovered beast", 20, Palette.Beige)
                .rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), 18f, -15f, 410f, 40f);
            for (int i = 0; i < WildShape.Forms.Length; i++)
            {
                BeastForm form = WildShape.Forms[i];
                // Having seen a form only changes its label; whether its button can be pressed
                // comes from Eligible.
                bool discovered = WildShape.Seen(CharacterApi.Local).Contains(form.Id);
                string text = string.Concat(form.Name, " · level ", form.Level, discovered ? "" : " · not yet seen");
                Button button = UiKit.NewButton(_root, text, 18, delegate
                {
                    if (WildShape.Local == null)
                        return;
                    if (WildShape.Local.TransformInto(form, out string err))
                        Close();
                    else
                        FeatureUi.Toast(err);
                });
                UiKit.Pin(button.transform as RectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    20f, -65 - i * 53, 400f, 43f);
                button.interactable = WildShape.Eligible(CharacterApi.Local, form);
            }
            Button cancel = UiKit.NewButton(_root, "Cancel", 18, Close);
            UiKit.Pin(cancel.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                0f, 15f, 150f, 35f);
            GUIManager.BlockInput(true);
        }

        internal static void Close()
        {
            // A root already destroyed with its canvas still lifts the input block.
            if (ReferenceEquals(_root, null))
                return;
            // This check uses Unity's overloaded comparison, so Destroy is skipped for an object
            // already destroyed while the field still holds it.
            if (_root != null)
                UnityEngine.Object.Destroy(_root.gameObject);
            _root = null;
            GUIManager.BlockInput(false);
        }

        internal static void Tick()
        {
            if (!(Visible
                && (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()
                    || ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))))
                return;
            Close();
        }
    }
}
