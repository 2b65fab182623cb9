// Stand-in for the game's Skills: the skill types with their vanilla numbers, each player's skill levels (made on first
// use), raising a skill with its increase step, the loss on death, and the custom skills that mods register.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps one player's skill levels. When m_skills is empty, Awake fills it with a default
/// definition (step 1, no icon) for every type except None and All. GetSkill makes an entry on
/// first use, either from that list or from the static custom definitions that all instances share.
/// The death loss changes only entries already made. Save writes the entry count, then the type,
/// level and accumulator of each entry, in the order Load reads them back; Load skips any type it
/// cannot resolve.
/// </summary>
public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Fishing = 104,
        Cooking = 105,
        Farming = 106,
        Crafting = 107,
        Dodge = 108,
        Ride = 110,
        All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }

        /// <summary>Adds the step times the factor; a full accumulator gives the next level (up to 100).</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_level = Mathf.Min(100f, m_level + 1f);
            m_accumulator = 0f;
            return true;
        }

        public float GetNextLevelRequirement()
        {
            return Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;
        }

        public float GetLevelPercentage()
        {
            return m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
        }
    }

    private static readonly Dictionary<SkillType, SkillDef> CustomDefs = new Dictionary<SkillType, SkillDef>();
    private static readonly Dictionary<SkillType, string> CustomNames = new Dictionary<SkillType, string>();

    public float m_DeathLowerFactor = 0.05f;
    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private Player _player;

    /// <summary>Stand-in only (Jotunn's SkillManager calls it): a mod's skill, known to every player's Skills.</summary>
    public static void RegisterCustomSkill(SkillType type, string name, string description, float increaseStep)
    {
        CustomDefs[type] = new SkillDef { m_skill = type, m_description = description ?? "", m_increseStep = increaseStep };
        CustomNames[type] = name;
    }

    /// <summary>The shown name: a custom skill's registered name, else the type's name.</summary>
    public static string GetSkillName(SkillType type)
    {
        return CustomNames.TryGetValue(type, out string name) ? name : type.ToString();
    }

    private void Awake()
    {
        _player = GetComponent<Player>();
        m_skillData = new Dictionary<SkillType, Skill>();
        if (m_skills.Count == 0)
        {
            foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
            {
                if (t != SkillType.None && t != SkillType.All) m_skills.Add(new SkillDef { m_skill = t });
            }
        }
    }

    /// <summary>The skill entry, made on first use; null for a type that is neither vanilla nor registered.</summary>
    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef def = m_skills.Find(d => d.m_skill == skillType);
        if (def == null) CustomDefs.TryGetValue(skillType, out def);
        if (def == null) return null;
        skill = new Skill(def);
        m_skillData[skillType] = skill;
        return skill;
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        if (skill != null && skill.Raise(factor) && _player != null) _player.OnSkillLevelup(skillType, skill.m_level);
    }

    public float GetSkillLevel(SkillType skillType)
    {
        return skillType == SkillType.None ? 0f : GetSkill(skillType)?.m_level ?? 0f;
    }

    public List<Skill> GetSkillList()
    {
        return new List<Skill>(m_skillData.Values);
    }

    public void OnDeath()
    {
        LowerAllSkills(m_DeathLowerFactor);
    }

    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (KeyValuePair<SkillType, Skill> kv in m_skillData)
        {
            pkg.Write((int)kv.Key);
            pkg.Write(kv.Value.m_level);
            pkg.Write(kv.Value.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float accumulator = pkg.ReadSingle();
            Skill skill = GetSkill(type);
            if (skill == null) continue;
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }
}
