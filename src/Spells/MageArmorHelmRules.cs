using System;

namespace FennoTia.Spells
{
    /// <summary>
    /// Pure rules of Mage Armor's conjured helm (config MageArmorHelm): Replace shows it always and hides the
    /// worn helmet while the conjured armour shows; BareHeadOnly shows it only without a worn helmet; Off
    /// never. Never on a Dragonborn.
    /// </summary>
    public static class MageArmorHelmRules
    {
        public const string Replace = "Replace";
        public const string BareHeadOnly = "BareHeadOnly";
        public const string Off = "Off";

        /// <summary>The config choices; the first is the default.</summary>
        public static readonly string[] Modes = { Replace, BareHeadOnly, Off };

        static bool Is(string mode, string value)
        {
            return string.Equals((mode ?? "").Trim(), value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether the conjured helm is built with the shell.</summary>
        public static bool HelmShown(string mode, bool helmetWorn, bool dragonborn, bool shellShown)
        {
            if (!shellShown || dragonborn) return false;
            if (Is(mode, Replace)) return true;
            if (Is(mode, BareHeadOnly)) return !helmetWorn;
            return false;
        }

        /// <summary>
        /// Whether the worn helmet is hidden (its armour still counts): only under Replace, with a helmet worn,
        /// not a Dragonborn, while the shell shows and is not fading, the wearer alive and the helm built.
        /// </summary>
        public static bool HidesWornHelmet(string mode, bool helmetWorn, bool dragonborn, bool shellShown,
            bool fading, bool dead, bool helmBuilt)
        {
            return Is(mode, Replace) && helmetWorn && !dragonborn && shellShown && !fading && !dead && helmBuilt;
        }
    }
}
