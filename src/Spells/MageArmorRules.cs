using System;

namespace FennoTia.Spells
{
    /// <summary>
    /// Pure Mage Armor rules: the duration in in-game hours on the world clock, and the armour floor.
    /// Death Ward keeps its own time the same way.
    /// </summary>
    public static class MageArmorRules
    {
        /// <summary>hours / 24 x the day length. Example: 8 h of a 1200 s day is 400 s.</summary>
        public static float DurationSeconds(float hours, float dayLengthSec)
        {
            return hours / 24f * dayLengthSec;
        }

        /// <summary>The world time at which an effect cast at <paramref name="now"/> runs out.</summary>
        public static double ExpiryAt(double now, float hours, float dayLengthSec)
        {
            return now + DurationSeconds(hours, dayLengthSec);
        }

        /// <summary>
        /// The elapsed time to report, from the world clock: ttl minus what is left, never below 0. It is not
        /// capped at ttl, so once the world clock passes the expiry (a skipped night too) it exceeds ttl and
        /// the effect ends.
        /// </summary>
        public static float Elapsed(float ttl, double now, double expiresAt)
        {
            return (float)Math.Max(0.0, ttl - (expiresAt - now));
        }

        /// <summary>The armour counts as at least the magical minimum while the worn armour allows it.</summary>
        public static float Armor(float currentArmor, float minimum, bool allows)
        {
            return allows ? Math.Max(currentArmor, minimum) : currentArmor;
        }
    }
}
