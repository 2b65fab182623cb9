using System;
using System.Globalization;
using System.Linq;

namespace FennoTia.Spells
{
    /// <summary>
    /// Config revision 2: Mage Armor's single flat armor value (MageArmorArmor) gave way
    /// to per-biome anchors and caps. Below revision 2, a flat value that was changed from its
    /// default carries over: every anchor is raised to at least it, and every cap to at least its
    /// anchor, so no biome gives less than the player had set. An untouched flat value, malformed
    /// lists and the stamina cost stay as they are. The revision becomes at least 2.
    /// </summary>
    public sealed class MageArmorMigration
    {
        /// <summary>The flat value's default before revision 2 (still MageArmorArmor's default).</summary>
        public const float LegacyMageArmorDefault = 10f;

        public int Revision;
        public float Stamina;
        public float LegacyMageArmor;
        public string Anchors;
        public string Caps;

        public static MageArmorMigration Apply(int revision, float stamina, float legacyMageArmor, string anchors, string caps)
        {
            var m = new MageArmorMigration
            {
                Revision = Math.Max(2, revision), Stamina = stamina, LegacyMageArmor = legacyMageArmor,
                Anchors = anchors, Caps = caps
            };
            if (revision >= 2 || legacyMageArmor == LegacyMageArmorDefault) return m;
            float[] a = Parse(anchors), c = Parse(caps);
            if (a == null || c == null || a.Length != c.Length) return m;
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = Math.Max(a[i], legacyMageArmor);
                c[i] = Math.Max(c[i], a[i]);
            }
            m.Anchors = Join(a);
            m.Caps = Join(c);
            return m;
        }

        private static float[] Parse(string list)
        {
            if (string.IsNullOrWhiteSpace(list)) return null;
            string[] parts = list.Split(',');
            var values = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return null;
            return values;
        }

        private static string Join(float[] values)
            => string.Join(",", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));
    }
}
