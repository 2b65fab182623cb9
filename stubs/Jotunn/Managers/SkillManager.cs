// Stand-in for Jotunn's SkillManager: registers a custom skill with the game's Skills under its SkillConfig.UID.
using System.Collections.Generic;
using Jotunn.Configs;

namespace Jotunn.Managers
{
    public class SkillManager
    {
        private static SkillManager _instance;

        public static SkillManager Instance => _instance ??= new SkillManager();

        private readonly Dictionary<Skills.SkillType, SkillConfig> _skills = new Dictionary<Skills.SkillType, SkillConfig>();

        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            if (string.IsNullOrEmpty(skillConfig.Identifier))
            {
                Main.Log.LogWarning("A skill without an Identifier cannot be added");
                return Skills.SkillType.None;
            }
            if (_skills.ContainsKey(skillConfig.UID))
            {
                Main.Log.LogWarning("Skill " + skillConfig.Identifier + " is already added");
                return skillConfig.UID;
            }
            _skills[skillConfig.UID] = skillConfig;
            Skills.RegisterCustomSkill(skillConfig.UID, skillConfig.Name, skillConfig.Description, skillConfig.IncreaseStep);
            return skillConfig.UID;
        }
    }
}
