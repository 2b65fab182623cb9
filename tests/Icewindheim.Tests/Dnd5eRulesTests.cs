/*
 * Pins down the numbers of the tabletop rules helpers: ability modifiers, proficiency bonus, spell
 * save DC, point-buy cost and validation, hit points per level, the XP table and level lookup,
 * ability score improvement levels, boss-based level caps, XP banking and saving-throw chances.
 * Every helper is pure, so each case is a fixed input with an exact expected output. Out-of-range
 * inputs are checked to clamp rather than fail.
 */
using Xunit;
using static FennoTia.Rules.DndMath;

namespace Icewindheim.Tests;

public class Dnd5eRulesTests
{
    // Ability modifier and proficiency

    [Fact]
    public void Mod_FloorsTowardNegativeInfinity()
    {
        // (9 - 10) / 2 truncates to 0 in C#, so -1 shows the result is floored.
        Assert.Equal(-1, Mod(9));
        Assert.Equal(-2, Mod(7));
        Assert.Equal(2, Mod(15));
    }

    [Fact]
    public void ProficiencyBonus_RisesEveryFourLevels()
    {
        // Level 4 gives 2, 5 gives 3 and 17 gives 6, one more every four levels from 2 at level 1.
        Assert.Equal(2, ProficiencyBonus(4));
        Assert.Equal(3, ProficiencyBonus(5));
        Assert.Equal(6, ProficiencyBonus(17));
    }

    [Fact]
    public void ProficiencyBonus_LevelBelowOneCountsAsOne() => Assert.Equal(2, ProficiencyBonus(-5));

    [Fact]
    public void SpellSaveDc_IsEightPlusProficiencyPlusModifier() => Assert.Equal(14, SpellSaveDc(5, 3));

    [Fact]
    public void ClampScore_KeepsOneToTwenty()
    {
        Assert.Equal(1, ClampScore(0));
        Assert.Equal(20, ClampScore(25));
        Assert.Equal(12, ClampScore(12));
    }

    // Point buy

    [Fact]
    public void PointBuyCost_FollowsTheCumulativeTable()
    {
        Assert.Equal(0, PointBuyCost(8));
        // The cost is 0 at 8 and one per point up to 13 (5), then two per point: 7 at 14 and 9 at
        // 15.
        Assert.Equal(5, PointBuyCost(13));
        Assert.Equal(7, PointBuyCost(14));
        Assert.Equal(9, PointBuyCost(15));
    }

    [Fact]
    public void PointBuyCost_PricesOutOfRangeScoresAsTheEnds()
    {
        Assert.Equal(0, PointBuyCost(3));
        Assert.Equal(9, PointBuyCost(18));
    }

    [Fact]
    public void ValidatePointBuy_AcceptsTheWholeBudget() => Assert.Null(ValidatePointBuy(new[] { 15, 15, 8, 8 }));

    [Theory]
    [InlineData(new[] { 15, 15, 9, 8 }, "Point buy over budget (19/18).")]
    [InlineData(new[] { 16, 8, 8, 8 }, "Base scores must be between 8 and 15.")]
    [InlineData(new[] { 10, 7, 8, 8 }, "Base scores must be between 8 and 15.")]
    [InlineData(new[] { 15, 15, 15, 16 }, "Base scores must be between 8 and 15.")] // range is checked before budget
    [InlineData(new[] { 15, 15, 15 }, "Base stats must be 4 numbers (STR, DEX, CON, MAG).")]
    [InlineData(null, "Base stats must be 4 numbers (STR, DEX, CON, MAG).")]
    public void ValidatePointBuy_NamesTheFirstProblem(int[] stats, string message) => Assert.Equal(message, ValidatePointBuy(stats));

    // Hit points

    [Fact]
    public void MaxHpBonus_IsHalfDiePlusOnePlusConPerLevelScaled()
    {
        // Level 3, d8, CON +2, scale 1: (4 + 1 + 2) × 3 = 21. Level 0 counts as 1: 7 × 0.5 = 3.5.
        Assert.Equal(21f, MaxHpBonus(3, 8, 2, 1f), 4);
        Assert.Equal(3.5f, MaxHpBonus(0, 8, 2, 0.5f), 4); // a level below one counts as one
    }

    /// <summary>
    /// Half of 6 is 3, and 3 + 1 - 5 is negative, so each level adds 0.
    /// </summary>
    [Fact]
    public void MaxHpBonus_NegativePerLevelBecomesZero() => Assert.Equal(0f, MaxHpBonus(4, 6, -5, 1f));

    // XP and levels

    [Fact]
    public void XpAndLevel_RoundTripAtEveryThreshold()
    {
        int[] table = { 0, 300, 900, 2700, 6500, 14000, 23000, 34000, 48000, 64000,
            85000, 100000, 120000, 140000, 165000, 195000, 225000, 265000, 305000, 355000 };
        for (int level = 1; level <= 20; level++)
        {
            Assert.Equal(table[level - 1], XpForLevel(level));
            Assert.Equal(level, LevelFromXp(table[level - 1]));
            if (level > 1)
            {
                // One XP short of each threshold gives the level below.
                Assert.Equal(level - 1, LevelFromXp(table[level - 1] - 1));
            }
        }
    }

    [Fact]
    public void XpForLevel_BelowTwoIsZero() => Assert.Equal(0, XpForLevel(-3));

    /// <summary>
    /// Level 20 needs 355000; two more levels at 50000 each give 455000.
    /// </summary>
    [Fact]
    public void XpForLevel_ExtrapolatesFiftyThousandPerLevelPastTwenty() => Assert.Equal(455000, XpForLevel(22));

    /// <summary>
    /// int.MaxValue must not overflow the lookup, and the result stops at 20.
    /// </summary>
    [Fact]
    public void LevelFromXp_NeverPassesTheAbsoluteMaximum() => Assert.Equal(20, LevelFromXp(int.MaxValue));

    [Fact]
    public void AsiLevels_CountTheFeatLevelsReached()
    {
        // Level 19 is an improvement level and 20 is not. Four improvements are reached by 18,
        // five by 19, and none by 3.
        Assert.True(IsAsiLevel(19));
        Assert.False(IsAsiLevel(20));
        Assert.Equal(0, AsiCount(3));
        Assert.Equal(4, AsiCount(18));
        Assert.Equal(5, AsiCount(19));
    }

    // Level caps by bosses

    [Fact]
    public void LevelCap_DefaultsFollowTheBossTableUnderMaxLevelSix()
    {
        Assert.Equal(2, LevelCap(0, 6, null));
        Assert.Equal(4, LevelCap(1, 6, null));
        Assert.Equal(6, LevelCap(3, 6, null));
    }

    [Fact]
    public void LevelCap_ClampsTheBossCountToTheTableAndTheLevelToOneTwenty()
    {
        // A boss count of -2 uses the first entry 5 and 99 uses the last entry 7. A max level of 0
        // still allows 1, and a table entry of 25 is held to 20.
        Assert.Equal(5, LevelCap(-2, 20, new[] { 5, 7 }));
        Assert.Equal(7, LevelCap(99, 20, new[] { 5, 7 }));
        Assert.Equal(1, LevelCap(1, 0, new[] { 5, 7 }));
        Assert.Equal(20, LevelCap(0, 30, new[] { 25 }));
    }

    [Fact]
    public void LevelCap_MissingTableUsesTheDefaultTable()
    {
        // Null and empty tables both fall back to the default, where three bosses give 9 and four
        // give 12 when the max level allows it.
        Assert.Equal(9, LevelCap(3, 20, null));
        Assert.Equal(12, LevelCap(4, 20, new int[0]));
    }

    [Fact]
    public void XpBankLimit_IsTheCapLevelsThreshold()
    {
        // The limit is the XP for the cap level: cap 4 is 2700, cap 30 is held to level 20's
        // 355000, and cap 0 gives 0.
        Assert.Equal(2700, XpBankLimit(4));
        Assert.Equal(0, XpBankLimit(0));
        Assert.Equal(355000, XpBankLimit(30));
    }

    [Theory]
    [InlineData(0, 1, 1000, 6, 1000, 3)]                   // plain gain levels up
    [InlineData(2000, 3, 5000, 4, 2700, 4)]                // the cap's bank limit stops XP and level
    [InlineData(500, 2, -300, 6, 500, 2)]                  // a negative amount adds nothing
    [InlineData(5000, 4, 10, 2, 5000, 4)]                  // already past the limit: XP and level never go back
    [InlineData(300000, 19, int.MaxValue, 25, 355000, 20)] // no int overflow; the cap is at most 20
    public void ApplyXp_BanksUpToTheCap(int xp, int oldLevel, int amount, int cap, int expectedXp, int expectedLevel)
    {
        // Returns the new XP and sets the level from it. In the second case, 2000 + 5000 is held
        // to 2700, level 4.
        int newXp = ApplyXp(xp, oldLevel, amount, cap, out int newLevel);
        Assert.Equal(expectedXp, newXp);
        Assert.Equal(expectedLevel, newLevel);
    }

    // Saving throws

    [Fact]
    public void SaveChance_IsTwentyOneMinusTheGapOverTwentyClampedToFiveAndNinetyFivePercent()
    {
        // The chance is (21 - (dc - bonus)) / 20: DC 15 against +2 gives 8 / 20 = 0.4. It floors
        // at 0.05 for DC 30 against 0 and caps at 0.95 for DC 5 against +10.
        Assert.Equal(0.4f, SaveChance(15, 2), 4);
        Assert.Equal(0.05f, SaveChance(30, 0), 4);
        Assert.Equal(0.95f, SaveChance(5, 10), 4);
    }

    [Fact]
    public void Saves_OnlyARollBelowTheChanceSaves()
    {
        // A roll of 0.39 is below 0.4 and saves; exactly 0.4 fails, so the boundary counts as a
        // failure.
        Assert.True(Saves(15, 2, 0.39f));
        Assert.False(Saves(15, 2, 0.4f));
    }
}
