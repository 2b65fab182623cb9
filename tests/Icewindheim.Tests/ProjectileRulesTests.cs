/*
 * Tests the projectile rules as plain static calls with hand-worked numbers, so each assertion
 * fixes one rule: a floor, a tie-break, an inclusive bound or a fallback. Speeds are parsed from a
 * config string and then looked up with a fallback. Lifetime, turn rate and the stop-homing test
 * are all derived from a distance and a speed. Retargeting and the fan spread work on positions
 * and aim vectors. The migration moves a stored speed forward by revision.
 */
using System.Collections.Generic;
using FennoTia.Rules;
using UnityEngine;
using Xunit;
using static Icewindheim.Tests.TestMath;
using static FennoTia.Rules.ProjectileRules;

namespace Icewindheim.Tests;

public class ProjectileRulesTests
{
    // Speeds

    [Fact]
    public void ParseSpeeds_ReadsPairsWithCaseInsensitiveIdsAndTheLastRepeatWins()
    {
        // Ids are trimmed around the colon, and the map ignores case on lookup, so "Fire_Bolt :
        // 28.5" is found as "fire_bolt".
        var speeds = ParseSpeeds("magic_missile:12, Fire_Bolt : 28.5");
        Assert.Equal(2, speeds.Count);
        Assert.Equal(12f, speeds["MAGIC_MISSILE"]);
        Assert.Equal(28.5f, speeds["fire_bolt"]);
        // When an id repeats in another case, the later pair overwrites the earlier one: a:1 then
        // A:4 leaves one entry, 4.
        speeds = ParseSpeeds("a:1,A:4");
        Assert.Single(speeds);
        Assert.Equal(4f, speeds["a"]);
    }

    [Fact]
    public void ParseSpeeds_SkipsMalformedAndNonPositivePairs()
    {
        // These are rejected in turn: three parts, an empty id twice, no colon, a non-number,
        // zero, a negative, NaN and infinity. Only ok survives.
        var speeds = ParseSpeeds("a:1:2, :3,:3, b, c:abc, d:0, e:-4, f:NaN, g:Infinity, ok:5");
        Assert.Equal(new[] { "ok" }, speeds.Keys);
    }

    [Fact]
    public void ParseSpeeds_NullGivesAnEmptyMap() => Assert.Empty(ParseSpeeds(null));

    [Fact]
    public void SpeedFor_TrimsTheIdAndFallsBack()
    {
        var speeds = new Dictionary<string, float> { ["fireball"] = 22f };
        // The id is trimmed before lookup. An unknown id, a null map or a null id all give the
        // fallback of 28.
        Assert.Equal(22f, SpeedFor(speeds, " fireball ", 28f));
        Assert.Equal(28f, SpeedFor(speeds, "fire_bolt", 28f));
        Assert.Equal(28f, SpeedFor(null, "fireball", 28f));
        Assert.Equal(28f, SpeedFor(speeds, null, 28f));
    }

    // Lifetime

    [Fact]
    public void Lifetime_IsOnePointSixTravelTimesPlusOneSecondAtLeastOneSecondWithTheSpeedFloored()
    {
        // 30 m at 12 m/s takes 2.5 s, and 1.6 × 2.5 + 1 = 5.
        Assert.Equal(5f, Lifetime(30f, 12f), 4);
        // A negative distance gives a negative travel time, so the one-second minimum applies.
        Assert.Equal(1f, Lifetime(-10f, 1f));
        // A zero speed is floored. The expected 161 fits a floor of 0.01: 1 / 0.01 = 100, 1.6 ×
        // 100 = 160, plus 1.
        Assert.Equal(161f, Lifetime(1f, 0f), 2);
    }

    // Steering

    [Fact]
    public void TurnRate_SharpensCloseInDownToOneMetre()
    {
        // The values fit base plus speed over distance: 3 + 12 / 4 = 6. At 0.5 m the distance
        // counts as 1, so 3 + 12 = 15.
        Assert.Equal(6f, TurnRate(3f, 12f, 4f), 4);
        Assert.Equal(15f, TurnRate(3f, 12f, 0.5f), 4);
    }

    [Fact]
    public void SteerStraight_OnlyAfterOnePointFiveTravelTimesWhileTheTargetLives()
    {
        // Travel time is 30 / 12 = 2.5 s, and 1.5 × 2.5 = 3.75. So 3.8 s steers straight, exactly
        // 3.75 s does not, and a dead target never does.
        Assert.True(SteerStraight(3.8f, 30f, 12f, true));
        Assert.False(SteerStraight(3.75f, 30f, 12f, true));
        Assert.False(SteerStraight(10f, 30f, 12f, false));
    }

    /// <summary>
    /// Builds a candidate that is a living enemy unless an argument says otherwise.
    /// </summary>
    private static Candidate C(float x, float y, float z, bool alive = true, bool enemy = true) =>
        new Candidate { Position = new Vector3(x, y, z), Alive = alive, Enemy = enemy };

    [Fact]
    public void Retarget_PicksTheNearestLivingEnemy()
    {
        // Seen from (10,0,0), the dead candidate and the non-enemy at 1 m are skipped. The two
        // enemies lie 5 m and 3 m away, so index 3 wins.
        var candidates = new[] { C(11, 0, 0, alive: false), C(11, 0, 0, enemy: false), C(10, 5, 0), C(10, 0, 3) };
        Assert.Equal(3, Retarget(new Vector3(10, 0, 0), candidates));
    }

    [Fact]
    public void Retarget_RadiusIsInclusive()
    {
        // The search radius is 8 m and includes its edge: 8 m is found, 8.01 m is not.
        Assert.Equal(0, Retarget(Vector3.zero, new[] { C(8, 0, 0) }));
        Assert.Equal(-1, Retarget(Vector3.zero, new[] { C(8.01f, 0, 0) }));
    }

    [Fact]
    public void Retarget_TieGoesToTheLaterIndex() => Assert.Equal(1, Retarget(Vector3.zero, new[] { C(3, 0, 0), C(0, -3, 0) }));

    [Fact]
    public void Retarget_NoCandidatesGivesMinusOne() => Assert.Equal(-1, Retarget(Vector3.zero, null));

    // Fan spread: 30 degrees gives sin 0.5 and cos 0.8660254.

    [Theory]
    [InlineData(0f, 2f, 0, -0.5f, 0f, 0.8660254f)]
    [InlineData(0f, 2f, 2, 0.5f, 0f, 0.8660254f)]
    [InlineData(0f, 2f, 1, 0f, 0.5f, 0.8660254f)]
    [InlineData(1f, 0f, 2, 0.8660254f, 0f, -0.5f)] // right of an east aim is south
    public void FanDirection_TiltsLeftRightOrUp(float aimX, float aimZ, int slot, float x, float y, float z) =>
        Near(new Vector3(x, y, z), FanDirection(new Vector3(aimX, 0, aimZ), slot));

    /// <summary>
    /// In the theory above, slot 0 tilts 30 degrees left, slot 2 right and slot 1 up. With an aim
    /// straight up, right is +X and the up slot tilts toward −Z.
    /// </summary>
    [Fact]
    public void FanDirection_VerticalAimUsesPlusXAsRight()
    {
        Near(new Vector3(0.5f, 0.8660254f, 0), FanDirection(new Vector3(0, 3, 0), 2));
        Near(new Vector3(0, 0.8660254f, -0.5f), FanDirection(new Vector3(0, 3, 0), 1));
    }

    /// <summary>
    /// A zero aim is treated as +Z, so slot 2 gives the same right tilt as a forward aim.
    /// </summary>
    [Fact]
    public void FanDirection_ZeroAimFallsBackToForward() => Near(new Vector3(0.5f, 0, 0.8660254f), FanDirection(Vector3.zero, 2));

    // Migration

    [Theory]
    [InlineData(3, 40f, 28f)]
    [InlineData(3, 35f, 35f)]
    [InlineData(4, 40f, 40f)]
    public void SpeedMigration_MovesOnlyTheOldDefaultBeforeRevisionFour(int revision, float speed, float expected)
    {
        // Only revision 3 holding the old default of 40 becomes 28. Any other speed stays, and the
        // revision is raised to 4 whenever it was lower.
        var migrated = ProjectileSpeedMigration.Apply(revision, speed);
        Assert.Equal(expected, migrated.Speed);
        Assert.Equal(revision < 4 ? 4 : revision, migrated.Revision);
    }
}
