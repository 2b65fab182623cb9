using FennoTia.UI;
using UnityEngine;

namespace FennoTia.Features
{
    /// <summary>Text the features show: a centre message, a line in the top-left feed, and floating
    /// text in the world. All go through the game's MessageHud and DamageText, and are dropped
    /// while those do not exist (a dedicated server, the main menu).</summary>
    public static class FeatureUi
    {
        /// <summary>Centre of the screen.</summary>
        public static void Toast(string text) => UiApi.Toast(text);

        /// <summary>Top-left message feed.</summary>
        public static void Notify(string text) => UiApi.Notify(text);

        /// <summary>Floating text at a point; <paramref name="player"/> marks text over the local
        /// player, as the game's damage numbers do.</summary>
        public static void Popup(Vector3 at, string text, bool player = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            DamageText.instance?.ShowText(DamageText.TextType.Normal, at, text, player);
        }
    }
}
