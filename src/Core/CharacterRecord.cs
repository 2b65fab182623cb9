using System.Collections.Generic;

namespace FennoTia.Core
{
    /// <summary>The local player's D&amp;D character: a plain record, kept as JSON in the player's
    /// profile by CharacterStore. Public fields, so Newtonsoft reads and writes them and
    /// SpellEngine can Array.Resize the spell bar.</summary>
    public class CharacterRecord
    {
        /// <summary>False while the character is still being made on the sheet; nothing rules-side
        /// applies before the player confirms it.</summary>
        public bool Confirmed;
        public RaceId Race;
        public ClassId Class;
        public int Level = 1;
        public int Xp;
        /// <summary>Point-buy scores [STR, DEX, CON, MAG], before race bonuses.</summary>
        public int[] BaseStats = { 10, 10, 10, 10 };
        /// <summary>Ability points already spent from level-up increases, [STR, DEX, CON, MAG].</summary>
        public int[] AsiStats = new int[4];
        /// <summary>Ability points earned at level-ups and not spent yet.</summary>
        public int PendingAsi;

        public List<string> KnownSpells = new List<string>();
        /// <summary>Eight bar slots of spell ids; null is an empty slot.</summary>
        public string[] SpellBar = new string[8];
        public int PendingCantripPicks;
        public int PendingSpellPicks;

        /// <summary>Class and race choices (fighting_style, dragon_element, ...) and one-time
        /// markers (spell_picks_level, spell_roster_011, wild_shape_seen).</summary>
        public Dictionary<string, string> Choices = new Dictionary<string, string>();
        /// <summary>Named counters (arcane_recovery_day, sorcery points spent, ...).</summary>
        public Dictionary<string, int> Counters = new Dictionary<string, int>();
        /// <summary>Uses spent per feature id since the rest that restores them.</summary>
        public Dictionary<string, int> FeatureUses = new Dictionary<string, int>();

        /// <summary>Spell points spent since the last long rest.</summary>
        public int SpellPointsUsed;
        /// <summary>Casts per spell level (6-9 are once per long rest), indexed by spell level.</summary>
        public int[] SlotsUsed = new int[10];

        public bool SkillsSeeded;
        public bool RaceSkinSet;
    }
}
