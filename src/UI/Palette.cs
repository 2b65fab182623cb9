using UnityEngine;

namespace FennoTia.UI
{
    /// <summary>The UI palette: the colours every screen of the plug-in shares.</summary>
    internal static class Palette
    {
        /// <summary>Titles and labels.</summary>
        public static readonly Color Beige = new Color(0.93f, 0.86f, 0.72f, 1f);
        /// <summary>Body text.</summary>
        public static readonly Color Text = new Color(0.85f, 0.85f, 0.82f, 1f);
        /// <summary>Hints and things not available.</summary>
        public static readonly Color Grey = new Color(0.55f, 0.55f, 0.55f, 1f);
        /// <summary>Selected and switched-on things.</summary>
        public static readonly Color Gold = new Color(1f, 0.8f, 0.3f, 1f);
        public static readonly Color Good = new Color(0.55f, 0.85f, 0.5f, 1f);
        public static readonly Color Bad = new Color(0.95f, 0.45f, 0.4f, 1f);
        /// <summary>Window backgrounds.</summary>
        public static readonly Color Panel = new Color(0.07f, 0.08f, 0.1f, 0.96f);
        /// <summary>Boxes inside a window and the HUD's tiles.</summary>
        public static readonly Color Box = new Color(0.13f, 0.14f, 0.17f, 0.9f);
        public static readonly Color Button = new Color(0.24f, 0.21f, 0.17f, 1f);
        public static readonly Color ButtonOn = new Color(0.5f, 0.38f, 0.16f, 1f);
        public static readonly Color ButtonOff = new Color(0.16f, 0.16f, 0.16f, 1f);
    }
}
