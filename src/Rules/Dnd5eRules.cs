using System;

namespace FennoTia.Rules
{
    // Pure D&D 5e ability math for Valheim conversion. No Unity dependency.
    public static class RulesParams
    {
        /// <summary>
        /// Point buy: each score is 8..15 and the total cost is at most 18.
        /// </summary>
        public static int PointBuyBudget = 18;
        public static int PointBuyMin = 8;
        public static int PointBuyMax = 15;
        public static int ScoreCap = 20;
        public static int WizardExtraSlots = 1;
        public static int AbsoluteMaxLevel = 20;

        // Valheim-only progression.
        public static int MaxLevel = 6;
        /// <summary>
        /// Indexed by bosses defeated, and counts past the end use the last entry. MaxLevel also
        /// caps these, so with the default of 6 the cap never exceeds 6.
        /// </summary>
        public static int[] BossLevelCaps = new int[] { 2, 4, 6, 9, 12, 15, 18, 20, 20 };
    }

    public static class DndMath
    {
        // Ability modifier: floor((score - 10) / 2)
        public static int Mod(int score)
        {
            // Floors toward negative infinity, so a score of 9 gives -1 rather than the 0 that
            // integer division would give.
            return (int)Math.Floor((score - 10) / 2.0);
        }

        // Proficiency bonus by character level 1..20.
        public static int ProficiencyBonus(int level)
        {
            if (level < 1) level = 1;
            // Levels 1-4 give 2, 5-8 give 3 and 17-20 give 6. Levels below 1 count as 1.
            return 2 + (level - 1) / 4;
        }

        // Spell save DC from the caster's level and MAG modifier.
        public static int SpellSaveDc(int level, int magMod) => 8 + ProficiencyBonus(level) + magMod;

        // Clamp a 0..20 score.
        public static int ClampScore(int score)
        {
            // The lower bound is 1, not 0.
            return Math.Max(1, Math.Min(RulesParams.ScoreCap, score));
        }

        // Standard D&D 5e Point Buy cost for a single score (8..15 in the classic range).
        // Uses cumulative cost table: 8=0, 9=1,10=1,11=1,12=1,13=1,14=2,15=2.
        public static int PointBuyCost(int score)
        {
            // A score of 14 costs 5 + 2 = 7 and 15 costs 9. Higher scores are priced as 15 here,
            // so range checks are left to ValidatePointBuy.
            if (score <= RulesParams.PointBuyMin) return 0;
            if (score > RulesParams.PointBuyMax) score = RulesParams.PointBuyMax;
            int cost = 0;
            for (int s = RulesParams.PointBuyMin + 1; s <= score; s++)
                cost += s <= 13 ? 1 : 2;
            return cost;
        }

        // Total Point Buy points spent for a STR/DEX/CON/MAG array.
        public static int PointBuySpent(int[] baseStats)
        {
            if (baseStats == null) return 0;
            int sum = 0;
            foreach (int b in baseStats) sum += PointBuyCost(b);
            return sum;
        }

        // Validate base stats against Point Buy (8–15, budget 18). Returns null if valid.
        public static string ValidatePointBuy(int[] baseStats)
        {
            // Returns a message for the first problem found. Exactly four scores are required.
            if (baseStats == null || baseStats.Length != 4)
                return "Base stats must be 4 numbers (STR, DEX, CON, MAG).";
            foreach (int b in baseStats)
            {
                if (b < RulesParams.PointBuyMin || b > RulesParams.PointBuyMax)
                    return string.Format("Base scores must be between {0} and {1}.", RulesParams.PointBuyMin, RulesParams.PointBuyMax);
            }
            int spent = PointBuySpent(baseStats);
            if (spent > RulesParams.PointBuyBudget)
                return string.Format("Point buy over budget ({0}/{1}).", spent, RulesParams.PointBuyBudget);
            return null;
        }

        // D&D 5e hit die average (rounded up) + CON mod per level, scaled per level.
        public static float MaxHpBonus(int level, int hitDie, int conMod, float perLevelScale)
        {
            // Example: a d8 hit die with CON +2 and scale 1 gives 4 + 1 + 2 = 7 per level. A
            // negative per-level value becomes 0, and levels below 1 count as 1.
            float perLevel = (hitDie / 2f + 1f + conMod) * perLevelScale;
            if (perLevel < 0f) perLevel = 0f;
            return Math.Max(1, level) * perLevel;
        }

        // XP thresholds for character levels 1–20 (standard D&D 5e).
        public static readonly int[] XpThresholds = new int[]
        {
            0, 300, 900, 2700, 6500, 14000, 23000, 34000, 48000, 64000,
            85000, 100000, 120000, 140000, 165000, 195000, 225000, 265000, 305000, 355000
        };

        // Total XP required to reach a character level.
        public static int XpForLevel(int level)
        {
            if (level <= 1) return 0;
            if (level <= XpThresholds.Length) return XpThresholds[level - 1];
            // Extrapolate beyond 20.
            return XpThresholds[XpThresholds.Length - 1] + (level - XpThresholds.Length) * 50000;
        }

        public static int LevelFromXp(int xp)
        {
            int lvl = 1;
            // The level never exceeds AbsoluteMaxLevel, whatever the XP. Example: 1000 XP gives
            // level 3.
            for (int l = 2; l <= RulesParams.AbsoluteMaxLevel; l++)
            {
                if (xp < XpForLevel(l)) break;
                lvl = l;
            }
            return lvl;
        }

        // ASI / feat levels (4, 8, 12, 16, 19): choose +2 to one stat or +1/+1 to two stats.
        public static readonly int[] AsiLevels = new int[] { 4, 8, 12, 16, 19 };

        public static bool IsAsiLevel(int level) => Array.IndexOf(AsiLevels, level) >= 0;

        // Number of ASI choices already earned at a character level.
        public static int AsiCount(int level)
        {
            int c = 0;
            foreach (int a in AsiLevels) if (level >= a) c++;
            return c;
        }

        // Level cap given how many Valheim bosses are defeated.
        public static int LevelCap(int bossesDefeated, int maxLevel, int[] bossCaps)
        {
            if (bossCaps == null || bossCaps.Length == 0)
                bossCaps = RulesParams.BossLevelCaps;
            // Negative counts use the first entry, and counts past the end use the last.
            int idx = Math.Max(0, Math.Min(bossCaps.Length - 1, bossesDefeated));
            // MaxLevel also caps the result. With the defaults, 3 bosses gives min(9, 6) = 6.
            int cap = Math.Min(bossCaps[idx], Math.Max(1, maxLevel));
            return Math.Max(1, Math.Min(RulesParams.AbsoluteMaxLevel, cap));
        }

        public static int LevelCap(int bossesDefeated)
        {
            return LevelCap(bossesDefeated, RulesParams.MaxLevel, RulesParams.BossLevelCaps);
        }

        // Maximum XP that can be banked at a given level cap.
        // Overflow beyond the next milestone is wasted (milestoned leveling).
        public static int XpBankLimit(int cap)
        {
            // The limit is the XP threshold of the cap level itself. Example: a cap of 4 banks at
            // most 2700.
            return XpForLevel(Math.Max(1, Math.Min(RulesParams.AbsoluteMaxLevel, cap)));
        }

        // Apply XP gain but NEVER bank past the cap's XP limit.
        // Returned level is also limited to the cap.
        public static int ApplyXp(int xp, int oldLevel, int amount, int cap, out int newLevel)
        {
            cap = Math.Max(1, Math.Min(RulesParams.AbsoluteMaxLevel, cap));
            // Summed in long so a large amount cannot overflow int before clamping. Negative
            // amounts add nothing.
            long added = (long)xp + Math.Max(0, amount);
            int limit = XpBankLimit(cap);
            if (added > limit) added = limit;
            // Never go backwards.
            if (added < xp) added = xp;
            int newXp = (int)added;
            // The level never drops below oldLevel, even when the cap is lower.
            newLevel = Math.Max(oldLevel, Math.Min(cap, LevelFromXp(newXp)));
            return newXp;
        }

        // Probability of a target saving against a caster's DC.
        // Success chance = (21 - (DC - bonus)) / 20, clamped to [5%, 95%].
        public static float SaveChance(int dc, int saveBonus)
        {
            // Example: DC 15 against a +2 bonus gives (21 - 13) / 20 = 0.4.
            float chance = (21f - (dc - saveBonus)) / 20f;
            return Math.Max(0.05f, Math.Min(0.95f, chance));
        }

        // Whether a per-target d20 saving throw succeeds.
        public static bool Saves(int dc, int saveBonus, float roll)
        {
            // Expects roll as a fraction from 0 to 1, not a d20 face. A roll below the chance is a
            // successful save.
            return roll < SaveChance(dc, saveBonus);
        }
    }
}
