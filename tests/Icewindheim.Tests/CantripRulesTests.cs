/*
 * Checks when a cantrip may be cast again, when a cast trains, and how an old saved default is
 * replaced by a new one.
 */
using Xunit;
using static FennoTia.Spells.CantripRules;

namespace Icewindheim.Tests;

public class CantripRulesTests
{
    [Fact]
    public void ReadyAt_SharedPoolCantripsWaitForTheLaterBeat()
    {
        // vicious_mockery and fire_bolt wait for the later of the two times passed, while light
        // uses only the first.
        Assert.Equal(5f, ReadyAt("vicious_mockery", 2f, 5f));
        Assert.Equal(6f, ReadyAt("fire_bolt", 6f, 5f));
        Assert.Equal(2f, ReadyAt("light", 2f, 5f));
    }

    [Theory]
    [InlineData(0, "light", false, false, 0f, true)]      // training not limited to hits
    [InlineData(1, "light", true, false, 0f, true)]       // leveled casts always train
    [InlineData(0, "light", true, true, 0f, false)]       // Light never trains
    [InlineData(0, "shillelagh", true, false, 15f, true)] // once per interval, equal counts
    [InlineData(0, "shillelagh", true, true, 14.9f, false)]
    [InlineData(0, "fire_bolt", true, true, 0f, true)]    // others train when they land
    [InlineData(0, "fire_bolt", true, false, 0f, false)]
    public void ShouldTrain_FollowsTheGuard(int level, string id, bool onlyOnHit, bool landed, float now, bool trains) =>
        Assert.Equal(trains, ShouldTrain(level, id, onlyOnHit, landed, now, 5f, 10f));

    [Fact]
    public void MigrateDefault_MovesOnlyTheOldDefault()
    {
        // Only a stored value equal to the old default 40 is replaced by 28; a chosen 35 stays.
        Assert.Equal(28f, MigrateDefault(40f, 40f, 28f));
        Assert.Equal(35f, MigrateDefault(35f, 40f, 28f));
    }
}
