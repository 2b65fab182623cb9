/*
 * Raises a player's skills to the starting levels SkillData gives for the record's race and class,
 * never lowering one, and marks the record seeded. Returns how many skills were raised, or -1 when
 * the record is missing or unconfirmed, there is no player or skill set, or seeding throws.
 */
using System;
using FennoTia.Rules;
using FennoTia.Skill;

namespace FennoTia.Core;

internal static class SkillSeeding
{
    internal static int Seed(Player p, CharacterRecord r)
    {
        if (r == null || !r.Confirmed || p == null)
        {
            return -1;
        }
        try
        {
            Skills skills = p.GetSkills();
            if (skills == null)
            {
                return -1;
            }
            int raised = 0;
            var parts = new System.Collections.Generic.List<string>();
            foreach (var kv in SkillData.StartingLevels(r.Race, r.Class))
            {
                Skills.Skill sk = skills.GetSkill(kv.Key);
                if (sk == null)
                {
                    continue;
                }
                // SeededLevel combines the current level with the table value. Only a higher
                // target is applied, so a skill already above it is kept.
                float target = SkillData.SeededLevel(sk.m_level, kv.Value);
                if (target > sk.m_level)
                {
                    parts.Add(SkillData.DisplayName(kv.Key) + " " + sk.m_level.ToString("0.#")
                        + "->" + target.ToString("0.#"));
                    sk.m_level = target;
                    // Fractional progress toward the next level is discarded.
                    sk.m_accumulator = 0f;
                    raised++;
                }
            }
            // Set even when nothing was raised. An exception inside the loop skips this flag but
            // keeps any raises already made.
            r.SkillsSeeded = true;
            TWLog.Info(string.Format("[Core] starting skills for {0} {1}: raised {2}",
                r.Race, r.Class, raised)
                + (parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : ""));
            return raised;
        }
        catch (Exception e)
        {
            TWLog.Error("[Core] skill seeding failed: " + e);
            return -1;
        }
    }
}
