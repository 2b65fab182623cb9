/*
 * Registers the Faith skill through Jotunn once and checks that the assigned id matches the one
 * derived from the identifier in advance.
 */
using Jotunn.Configs;
using Jotunn.Managers;

namespace FennoTia.Core
{
    public static class Faith
    {
        public const string Identifier = "telrivik.icewindheim.faith";
        public static readonly Skills.SkillType Skill = new SkillConfig { Identifier = Identifier }.UID;
        private static bool _registered;

        internal static void Register()
        {
            if (_registered) return;
            var added = SkillManager.Instance.AddSkill(new SkillConfig
            {
                Identifier = Identifier, Name = "Faith",
                Description = "Healing and holy magic. Strengthens Forsaken powers.", IncreaseStep = 1f
            });
            // Skill is computed before Register runs, so a different assigned id would leave it
            // pointing at the wrong skill.
            if (added != Skill) throw new System.InvalidOperationException("Faith skill identity mismatch");
            _registered = true; TWLog.Info("[Faith] registered " + Identifier + " = " + (int)Skill);
        }
    }
}
