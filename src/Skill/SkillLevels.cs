namespace FennoTia.Skill
{
    /// <summary>Reading and training a player's skills (vanilla ones and Faith alike). Training goes
    /// through Player.RaiseSkill, so the class XP rates patched onto it apply.</summary>
    public static class SkillLevels
    {
        /// <summary>The player's level in a skill, 0-100; 0 without a player.</summary>
        public static float Get(Player p, Skills.SkillType skill)
        {
            if (p == null || skill == Skills.SkillType.None) return 0f;
            return p.GetSkillLevel(skill);
        }

        /// <summary>Give skill experience; nothing for no player, no skill or no amount.</summary>
        public static void Train(Player p, Skills.SkillType skill, float amount)
        {
            if (p == null || skill == Skills.SkillType.None || amount <= 0f) return;
            p.RaiseSkill(skill, amount);
        }
    }
}
