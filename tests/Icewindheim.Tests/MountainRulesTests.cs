/*
 * Checks the mountain rules as static functions: the wall test that widens the box by a body
 * radius, the pool that soaks damage first, the wild-shape gate, the level-cap migration and the
 * party health multiplier.
 */
using Xunit;
using static FennoTia.Rules.MountainRules;

namespace Icewindheim.Tests;

public class MountainRulesTests
{
    [Fact]
    public void InWall_BodyRadiusWidensLengthAndWidthOnly()
    {
        // With half-extents 2 and 1 and a radius of 0.5, -2.5 and 1.5 sit exactly on the widened
        // edges, while 2.6 or 1.6 lie outside.
        Assert.True(InWall(-2.5f, 1.5f, -4f, 2f, 1f, 0.5f));
        Assert.False(InWall(2.6f, 0f, 0f, 2f, 1f, 0.5f));
        Assert.False(InWall(0f, 1.6f, 0f, 2f, 1f, 0.5f));
        Assert.False(InWall(0f, 0f, 4.5f, 2f, 1f, 10f));
    }

    /// <summary>
    /// The pool pays first and the rest passes through: 10 against 15 leaves 5; negative damage
    /// drains nothing; a negative pool counts as empty.
    /// </summary>
    [Theory]
    [InlineData(10f, 15f, 5f, 0f)]
    [InlineData(10f, 4f, 0f, 6f)]
    [InlineData(10f, -3f, 0f, 10f)]
    [InlineData(-5f, 3f, 3f, 0f)]
    public void Absorb_DrainsThePoolFirst(float pool, float damage, float rest, float poolAfter)
    {
        Assert.Equal(rest, Absorb(ref pool, damage));
        Assert.Equal(poolAfter, pool);
    }

    [Fact]
    public void CanShape_NeedsDruidSeenLevelAndForHighFormsCapSeven()
    {
        Assert.True(CanShape(true, 4, 6, 4, true));
        Assert.False(CanShape(false, 4, 6, 4, true));
        Assert.False(CanShape(true, 4, 6, 4, false));
        Assert.False(CanShape(true, 3, 6, 4, true));
        Assert.False(CanShape(true, 7, 6, 7, true));
        Assert.True(CanShape(true, 7, 7, 7, true));
    }

    [Fact]
    public void MigrateCap_OnlySixBeforeRevisionOneBecomesNine()
    {
        Assert.Equal(9, MigrateCap(0, 6));
        Assert.Equal(6, MigrateCap(1, 6));
        Assert.Equal(5, MigrateCap(0, 5));
    }

    [Fact]
    public void PartyMultiplier_AddsPerExtraPlayerFlooringBaselineAndIgnoringNegatives()
    {
        // 2 × (1 + 0.25 × 2) = 3; a zero base is floored at 0.01, and a negative rate or player
        // count leaves the base unchanged.
        Assert.Equal(3f, PartyMultiplier(2f, 0.25f, 2));
        Assert.Equal(0.01f, PartyMultiplier(0f, 0.25f, 0));
        Assert.Equal(1f, PartyMultiplier(1f, -1f, 3));
        Assert.Equal(1f, PartyMultiplier(1f, 0.5f, -2));
    }
}
