using System.Collections.Generic;

namespace FennoTia.Core
{
    /// <summary>One class as ClassData builds it.</summary>
    public class ClassDef
    {
        public ClassId Id;
        public string Name;
        public string Summary;
        public int HitDie;
        /// <summary>The abilities the class leans on, most important first.</summary>
        public Stat[] PrimaryStats;
        public CasterType Caster;
        public ArmorProf Armor;
        public Skills.SkillType[] WeaponSkills;
        /// <summary>Feature ids gained at each character level.</summary>
        public Dictionary<int, string[]> FeaturesByLevel;
        /// <summary>Druids: metal armour and shields count as non-proficient.</summary>
        public bool NoMetalArmor;
        public string[] ChoiceKeys;
    }
}
