/*
 * Checks the pure rules behind an entangle aura and its held-target glow: opacity clamping, the
 * fade and pulse curves, the gates that skip visuals on a headless run, and the clamps on held
 * time, radius and height. Each rule is a static function called straight through the static
 * import, so the tests share no state.
 */
using System;
using Xunit;
using static FennoTia.Spells.EntangleAuraRules;

namespace Icewindheim.Tests;

public class EntangleAuraRulesTests
{
    // Opacity and fading

    [Fact]
    public void ClampOpacity_NaNGetsTheDefaultAndOthersClampToZeroOne()
    {
        // NaN cannot be clamped, so it is swapped for the 0.6 default before the clamp to [0, 1]
        // applies.
        Assert.Equal(0.6f, ClampOpacity(float.NaN));
        Assert.Equal(0f, ClampOpacity(float.NegativeInfinity));
        Assert.Equal(1f, ClampOpacity(2f));
        Assert.Equal(0.3f, ClampOpacity(0.3f));
    }

    [Fact]
    public void Alpha_FadesInOverPointFourAndOutOverTheLastHalfSecondShowingTheLowerRamp()
    {
        // Fade-in is age over 0.4 s (0.2 / 0.4 = 0.5) and fade-out is time left over 0.5 s (0.25 /
        // 0.5 = 0.5); the third case has 0.5 in and 0.2 out and keeps the lower.
        Assert.Equal(0.5f, Alpha(0.2f, 10f), 4);
        Assert.Equal(0.5f, Alpha(10f, 0.25f), 4);
        Assert.Equal(0.2f, Alpha(0.2f, 0.1f), 4);
    }

    [Fact]
    public void Alpha_StaysWithinZeroAndOne()
    {
        Assert.Equal(0f, Alpha(-1f, 5f));
        Assert.Equal(1f, Alpha(1f, float.PositiveInfinity));
    }

    [Fact]
    public void Pulse_BreathesBetweenPointSevenAndOneEveryTwoSeconds()
    {
        // The samples fit 0.85 + 0.15·sin(π·t): 0.85 at 0, the peak of 1 at 0.5, the trough of 0.7
        // at 1.5 and 0.85 again at 2.
        Assert.Equal(0.85f, Pulse(0f), 4);
        Assert.Equal(1f, Pulse(0.5f), 4);
        Assert.Equal(0.7f, Pulse(1.5f), 4);
        Assert.Equal(0.85f, Pulse(2f), 4);
    }

    // Headless gates

    [Fact]
    public void AuraAndHeldGlow_OnlyWhenEnabledAndNotHeadless()
    {
        // Going by which calls pass, the first argument is the headless flag and the second the
        // enabled flag; both gates share that signature and truth table.
        foreach (var gate in new Func<bool, bool, bool>[] { ShouldBuildAura, ShouldShowHeld })
        {
            Assert.True(gate(false, true));
            Assert.False(gate(true, true));
            Assert.False(gate(false, false));
        }
    }

    // Held-target glow

    [Fact]
    public void HeldSeconds_ClampsToPointOneAndSixHundred()
    {
        // 900 drops to the 600 s ceiling, while both -3 and NaN end on the 0.1 s floor.
        Assert.Equal(600f, HeldSeconds(900f));
        Assert.Equal(0.1f, HeldSeconds(-3f));
        Assert.Equal(0.1f, HeldSeconds(float.NaN));
        Assert.Equal(42f, HeldSeconds(42f));
    }

    [Fact]
    public void ShouldReannounceHeld_FromThreeSeconds()
    {
        Assert.False(ShouldReannounceHeld(2.99f));
        Assert.True(ShouldReannounceHeld(3f));
    }

    [Theory]
    [InlineData(true, false, false, false)]
    [InlineData(false, false, false, true)]
    [InlineData(true, true, false, true)]
    [InlineData(true, false, true, true)]
    public void HeldStops_OnAnyOneCondition(bool found, bool dead, bool expired, bool stops) => Assert.Equal(stops, HeldStops(found, dead, expired));

    [Fact]
    public void HeldRadius_ClampsAndDefaultsNaN()
    {
        Assert.Equal(0.3f, HeldRadius(0.2f));
        Assert.Equal(3f, HeldRadius(5f));
        // NaN takes the 0.5 default instead of a clamp, while 0.2 rises to the 0.3 floor and 5
        // drops to the 3 ceiling.
        Assert.Equal(0.5f, HeldRadius(float.NaN));
        Assert.Equal(1f, HeldRadius(1f));
    }

    [Fact]
    public void HeldHeight_ClampsAndDefaultsNaN()
    {
        Assert.Equal(0.6f, HeldHeight(0.1f));
        Assert.Equal(6f, HeldHeight(10f));
        Assert.Equal(1.8f, HeldHeight(float.NaN));
    }
}
