namespace FennoTia.Core
{
    /// <summary>One race as RaceData builds it.</summary>
    public class RaceDef
    {
        public RaceId Id;
        public string Name;
        public string Summary;
        /// <summary>Ability bonuses [STR, DEX, CON, MAG].</summary>
        public int[] StatBonus;
        public bool Darkvision;
        /// <summary>Body height relative to a human (1).</summary>
        public float Height;
        public string[] TraitIds;
        public string[] ChoiceKeys;
    }
}
