// Stand-in for Jotunn's SkillConfig: a custom skill's definition; its UID is the absolute stable hash of the
// identifier, fixed when the identifier is set.
using System;
using UnityEngine;

namespace Jotunn.Configs
{
    public class SkillConfig
    {
        private string _identifier;

        public string Identifier
        {
            get => _identifier;
            set
            {
                _identifier = value;
                UID = value == null ? Skills.SkillType.None : (Skills.SkillType)Math.Abs(value.GetStableHashCode());
            }
        }

        public Skills.SkillType UID { get; private set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public float IncreaseStep { get; set; } = 1f;
        public Sprite Icon { get; set; }

        public override string ToString()
        {
            return Identifier;
        }
    }
}
