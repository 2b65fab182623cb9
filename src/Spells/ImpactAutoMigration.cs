using System;
using System.Collections.Generic;
using System.Linq;

namespace FennoTia.Spells
{
    /// <summary>
    /// Config revision 5: ImpactDelays and ImpactFxAdvance learned the word auto, which reads the
    /// timing from the effect prefab. Below revision 5, every spell of the auto list that a table
    /// does not name yet is added to it as auto; the entries a table already holds (custom times
    /// included) are kept as they are. The revision becomes at least 5.
    /// </summary>
    public sealed class ImpactAutoMigration
    {
        /// <summary>The spells whose impact timing is auto by default (SpellCfg's defaults).</summary>
        public static readonly string[] AutoSpells =
        {
            "thunderwave", "burning_hands", "fireball", "lightning_bolt", "call_lightning", "entangle", "moonbeam",
            "spirit_guardians", "bless", "haste", "aid", "shield_of_faith", "barkskin", "mass_healing_word",
            "cure_wounds", "shield", "mage_armor"
        };

        public int Revision;
        public string Delays;
        public string Advances;

        public static ImpactAutoMigration Apply(int revision, string delays, string advances)
        {
            return new ImpactAutoMigration
            {
                Revision = Math.Max(5, revision),
                Delays = revision < 5 ? AddAuto(delays) : delays,
                Advances = revision < 5 ? AddAuto(advances) : advances
            };
        }

        private static string AddAuto(string table)
        {
            var entries = new List<string>();
            if (!string.IsNullOrEmpty(table))
                entries.AddRange(table.Split(',').Select(e => e.Trim()).Where(e => e.Length > 0));
            var named = new HashSet<string>(ImpactRules.ParseTimes(table).Keys, StringComparer.OrdinalIgnoreCase);
            foreach (string id in AutoSpells)
                if (!named.Contains(id)) entries.Add(id + ":auto");
            return string.Join(",", entries);
        }
    }
}
