/*
 * Checks the pure helpers of a breath spell: how the sweep is timed and clamped, how damage is
 * split over ticks and halved by one save per target, where the mouth and aim point are placed,
 * which element look and effect are picked, and how far along the range the effect is set. Each
 * test calls a static helper with plain values and compares the result, so these expectations pin
 * down the exact numbers the helpers must keep.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using static Icewindheim.Tests.TestMath;
using static FennoTia.Spells.BreathRules;

namespace Icewindheim.Tests;

public class BreathRulesTests
{
    // Timing

    [Fact]
    public void ClampSeconds_NaNGetsTheDefault() => Assert.Equal(1f, ClampSeconds(float.NaN));

    [Fact]
    public void ClampSeconds_KeepsPointThreeToThree()
    {
        Assert.Equal(0.3f, ClampSeconds(float.NegativeInfinity));
        Assert.Equal(3f, ClampSeconds(5f));
        Assert.Equal(2f, ClampSeconds(2f));
    }

    [Fact]
    public void TickTimes_SpreadsThreeTicksOverTheClampedSweep()
    {
        // There are three ticks, at zero, half and the full clamped sweep: 2 seconds gives 0, 1,
        // 2, and 10 is first clamped to 3, giving 0, 1.5, 3.
        Assert.Equal(new[] { 0f, 1f, 2f }, TickTimes(2f));
        Assert.Equal(new[] { 0f, 1.5f, 3f }, TickTimes(10f));
    }

    [Fact]
    public void Lifetime_AddsFadeAndParticleLifeToTheClampedSweep()
    {
        // The time added beyond the clamped sweep is 0.75 seconds in both cases: 1 + 0.75, and 3 +
        // 0.75 once 10 is clamped.
        Assert.Equal(1.75f, Lifetime(1f), 4);
        Assert.Equal(3.75f, Lifetime(10f), 4);
    }

    [Fact]
    public void EmitterFactor_FullThroughTheSweepThenFadesLinearly()
    {
        Assert.Equal(1f, EmitterFactor(1f, 1f));
        // The factor is halved 0.075 seconds past a 1-second sweep, so read as a linear fade it
        // lasts 0.15 seconds, and it is long over at 3 seconds.
        Assert.Equal(0.5f, EmitterFactor(1.075f, 1f), 3);
        Assert.Equal(0f, EmitterFactor(3f, 1f));
    }

    // Damage and saves

    [Fact]
    public void TickAmount_SplitsTheDamageAndHalvesItOnASave()
    {
        // 30 damage over the three ticks gives 10 each, or 5 on a save.
        Assert.Equal(10f, TickAmount(30f, false), 4);
        Assert.Equal(5f, TickAmount(30f, true), 4);
    }

    [Fact]
    public void SaveOnce_RollsOncePerTargetAndReusesTheResult()
    {
        // The first roll for "wolf" returns true and is stored. The second call for "wolf" reuses
        // it without calling its roller, so only the first "wolf" roll and the "boar" roll count,
        // giving 2.
        var rolled = new Dictionary<string, bool>();
        int rolls = 0;
        Assert.True(SaveOnce(rolled, "wolf", () => ++rolls > 0));
        Assert.True(SaveOnce(rolled, "wolf", () => { rolls++; return false; }));
        Assert.False(SaveOnce(rolled, "boar", () => { rolls++; return false; }));
        Assert.Equal(2, rolls);
    }

    // Mouth and aim

    [Fact]
    public void FrontCentre_ReachesTheBoxSurfaceAlongTheFacing()
    {
        // Facing along +z, the centre is moved by the z half-extent 0.1.
        Near(new Vector3(1, 2, 3.1f), FrontCentre(new Vector3(1, 2, 3), new Vector3(0.2f, 0.3f, 0.1f), new Vector3(0, 0, 5)));
        // Diagonal: reach 0.3 * 0.7071 along (0.7071, 0, 0.7071); negative extents count as positive.
        Near(new Vector3(1.15f, 2, 3.15f), FrontCentre(new Vector3(1, 2, 3), new Vector3(-0.2f, 0.3f, 0.1f), new Vector3(1, 0, 1)));
    }

    [Fact]
    public void FrontCentre_NoFacingGivesTheCentre() => Near(new Vector3(1, 2, 3), FrontCentre(new Vector3(1, 2, 3), Vector3.one, Vector3.zero));

    [Fact]
    public void MouthPoint_SitsBelowTheFrontCentre() =>
        Near(new Vector3(1, 1.97f, 3.1f), MouthPoint(new Vector3(1, 2, 3), new Vector3(0.2f, 0.3f, 0.1f), Vector3.forward));

    [Fact]
    public void FallbackMouth_SitsAlongTheLookOrAtTheHead()
    {
        // A look of (0, 0, -4) is normalised, and the point is set 0.35 along it from (1, 1, 1),
        // giving z 0.65. A zero look leaves the head position.
        Near(new Vector3(1, 1, 0.65f), FallbackMouth(Vector3.one, new Vector3(0, 0, -4)));
        Near(Vector3.one, FallbackMouth(Vector3.one, Vector3.zero));
    }

    [Fact]
    public void AimFallback_WithoutAnnouncementUsesTheBodyOrWorldForward()
    {
        // The body forward (3, 0, 4) is normalised to (0.6, 0, 0.8). When both are zero, world
        // forward is used.
        Near(new Vector3(0.6f, 0, 0.8f), AimFallback(new Vector3(3, 0, 4), Vector3.zero));
        Near(Vector3.forward, AimFallback(Vector3.zero, Vector3.zero));
    }

    [Fact]
    public void AimFallback_TakesThePitchOnTheBodyHeadingClampedSoTheHeadingRemains()
    {
        // The announced aim (3, 4, 0) has a pitch sine of 0.8, put on the body heading +z as (0,
        // 0.8, 0.6). A straight-up aim is held to y 0.99, keeping sqrt(1 - 0.99²) ≈ 0.141 of
        // forward heading.
        Near(new Vector3(0, 0.8f, 0.6f), AimFallback(new Vector3(0, 0, 5), new Vector3(3, 4, 0)));
        Near(new Vector3(0, 0.99f, 0.1410674f), AimFallback(Vector3.forward, new Vector3(0, 5, 0)));
    }

    [Fact]
    public void AimFallback_VerticalBodyKeepsTheAnnouncedAim() =>
        Near(new Vector3(0.6f, 0, 0.8f), AimFallback(Vector3.up, new Vector3(3, 0, 4)));

    // Element looks

    [Theory]
    [InlineData("Cold", "Cold")]
    [InlineData(" Lightning ", "Lightning")]
    [InlineData("Poison", "Poison")]
    [InlineData("Acid", "Poison")]
    [InlineData("cold", "Fire")]
    [InlineData(null, "Fire")]
    public void LookElement_MapsCaseSensitivelyWithAcidAsPoison(string element, string look) => Assert.Equal(look, LookElement(element));

    /// <summary>
    /// Acid gets the Poison key and effect, because LookElement maps it to Poison.
    /// </summary>
    [Theory]
    [InlineData("Fire", "BreathFxFire", "fx_fenring_flames")]
    [InlineData("Cold", "BreathFxCold", "vfx_dragon_coldbreath")]
    [InlineData("Lightning", "BreathFxLightning", "fx_chainlightning_hit")]
    [InlineData("Acid", "BreathFxPoison", "fx_BonemawSerpent_poisonbreath")]
    public void ConfigKeyAndDefaultFx_FollowTheLook(string element, string key, string fx)
    {
        Assert.Equal(key, ConfigKey(element));
        Assert.Equal(fx, DefaultFx(element));
    }

    // Effect placement

    [Fact]
    public void PrefabDistance_RunsFromNearestToSixTenthsOfRangeAtTheFifthButNeverNearer()
    {
        Assert.Equal(0.3f, PrefabDistance(-3, 10f), 4);
        // The distance grows linearly from 0.3 at index 0 to 6 at index 5, that is 1.14 per step,
        // so index 2 gives 2.58. Index -3 is held at the nearest, 9 stops at 6, and a zero range
        // still gives 0.3.
        Assert.Equal(2.58f, PrefabDistance(2, 10f), 4);
        Assert.Equal(6f, PrefabDistance(9, 10f), 4);
        Assert.Equal(0.3f, PrefabDistance(4, 0f), 4);
    }
}
