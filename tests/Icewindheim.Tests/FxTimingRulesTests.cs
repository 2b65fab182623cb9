/*
 * Checks the rules behind the effect-timing tour and survey: choosing effect prefabs by name,
 * parsing the tour command, reading sampled particle and light curves into start and peak times,
 * formatting the survey table, and the trace window that decides which samples count. The rules
 * are static except the trace window, whose Open, Accepts, CloseIfExpired and Close calls share
 * its open state and bounds. The shared sample times, 0 to 0.4 in steps of 0.1, line up by index
 * with the value arrays handed to the sampling rules.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static FennoTia.Spells.FxTimingRules;

namespace Icewindheim.Tests;

public class FxTimingRulesTests
{
    private const float NaN = float.NaN;
    private static readonly float[] Times = { 0f, 0.1f, 0.2f, 0.3f, 0.4f };

    // Picking prefabs

    [Fact]
    public void LooksLikeEffect_ParticlesOrAnEffectPrefix()
    {
        // Particles alone make any name an effect; without them the name needs a vfx_, fx_ or sfx_
        // prefix in any case, as a suffix does not count and an empty name never does.
        Assert.True(LooksLikeEffect("Troll", true));
        Assert.True(LooksLikeEffect("VFX_Spark", false));
        Assert.True(LooksLikeEffect("fx_hit", false));
        Assert.True(LooksLikeEffect("Sfx_boom", false));
        Assert.False(LooksLikeEffect("Troll_fx", false));
        Assert.False(LooksLikeEffect("", true));
    }

    [Fact]
    public void MatchesFilter_SubstringIgnoringCase()
    {
        Assert.True(MatchesFilter("vfx_FireBall", "fireb"));
        Assert.False(MatchesFilter("vfx_FireBall", "frost"));
        Assert.True(MatchesFilter("vfx_FireBall", ""));
        // An empty filter matches every name but not a null one.
        Assert.False(MatchesFilter(null, ""));
    }

    /// <summary>
    /// A bare stop stops; a trailing number becomes the hold time clamped to 1-20 s (99 to 20, 0.2
    /// to 1); NaN or a lone number stays in the filter; the default hold is 4 s and spaces are
    /// trimmed and collapsed.
    /// </summary>
    [Theory]
    [InlineData(" Stop ", "", 4f, true)]
    [InlineData("stop 5", "stop", 5f, false)]
    [InlineData("  troll   7 ", "troll", 7f, false)]
    [InlineData("troll 99", "troll", 20f, false)]
    [InlineData("troll 0.2", "troll", 1f, false)]
    [InlineData("troll NaN", "troll NaN", 4f, false)]
    [InlineData("fire bolt", "fire bolt", 4f, false)]
    [InlineData("7", "7", 4f, false)]
    [InlineData(null, "", 4f, false)]
    public void ParseTour_ReadsFilterHoldTimeAndStop(string arg, string filter, float seconds, bool stop)
    {
        ParseTour(arg, out string f, out float s, out bool st);
        Assert.Equal(filter, f);
        Assert.Equal(seconds, s);
        Assert.Equal(stop, st);
    }

    [Fact]
    public void SafeName_ReplacesAllButLettersDigitsUnderscoreDash()
    {
        // Every character other than a letter, digit, underscore or dash becomes an underscore;
        // null gives the name all.
        Assert.Equal("fx_fire_1", SafeName("fx fire/1"));
        Assert.Equal("a-b_C9", SafeName("a-b_C9"));
        Assert.Equal("all", SafeName(null));
    }

    [Fact]
    public void ListSummary_ListsUpToTheLimitAndCountsTheRest()
    {
        // With a limit of 2, three names print a and b, and the one left over is counted.
        Assert.Equal("3 effect prefab(s) match 'x': a, b ... (1 more in the file)", ListSummary(new[] { "a", "b", "c" }, "x", 2));
        Assert.Equal("1 effect prefab(s) match '': a", ListSummary(new[] { "a" }, "", 1));
        Assert.Equal("0 effect prefab(s) match ''", ListSummary(new string[0], null, 40));
    }

    // Reading the samples

    [Fact]
    public void FirstPositive_TimeOfTheFirstPositiveSample()
    {
        Assert.Equal(0.2f, FirstPositive(Times, new[] { 0f, -1f, 3f }));
        // The positive sample sits beyond the two times, so only the common length is read and
        // nothing is found.
        Assert.True(float.IsNaN(FirstPositive(new[] { 0f, 1f }, new[] { 0f, 0f, 5f })));
    }

    [Fact]
    public void PeakTime_EarliestOfEqualPeaksOverTheCommonLength()
    {
        // Two samples tie at 3; the earlier, at 0.1, wins.
        Assert.Equal(0.1f, PeakTime(Times, new[] { 1f, 3f, 3f, 2f }));
        Assert.Equal(0.1f, PeakTime(new[] { 0f, 0.1f }, new[] { 1f, 2f, 9f }));
        Assert.True(float.IsNaN(PeakTime(Times, new[] { 0f, -1f })));
    }

    [Fact]
    public void PeakValue_IsTheMaximumOrZero()
    {
        Assert.Equal(4f, PeakValue(new[] { -1f, 4f, 2f }));
        // A curve that is never positive peaks at 0.
        Assert.Equal(0f, PeakValue(new[] { -2f }));
    }

    private static float[] Summarized(float[] particles, float[] light)
    {
        Summary s = Summarize(Times, particles, light);
        return new[] { s.Visible, s.Peak, s.LightStart, s.LightPeak, s.ParticlePeak };
    }

    [Fact]
    public void Summarize_VisibleIsTheEarlierOfParticlesAndLight()
    {
        // Particles start at 0.2 and peak at 0.3, light starts at 0.1 and peaks at 0.2, so visible
        // is 0.1 and the overall peak is the particle peak of 0.3.
        Assert.Equal(new[] { 0.1f, 0.3f, 0.1f, 0.2f, 0.3f }, Summarized(new[] { 0f, 0f, 2f, 5f, 1f }, new[] { 0f, 1f, 3f, 0f, 0f }));
        Assert.Equal(0.1f, Summarized(new[] { 0f, 2f, 0f, 0f, 0f }, new[] { 0f, 0f, 0f, 1f, 0f })[0]);
    }

    /// <summary>
    /// With no particles the overall peak takes the light peak of 0.2, and the particle peak is
    /// NaN.
    /// </summary>
    [Fact]
    public void Summarize_PeakFallsBackToTheLightPeak() =>
        Assert.Equal(new[] { 0.1f, 0.2f, 0.1f, 0.2f, NaN }, Summarized(new float[5], new[] { 0f, 1f, 3f, 0f, 0f }));

    [Fact]
    public void Summarize_NothingGivesNaN() => Assert.All(Summarized(new float[5], new float[5]), v => Assert.True(float.IsNaN(v)));

    [Fact]
    public void EarliestOf_SkipsNaN()
    {
        Assert.Equal(0.2f, EarliestOf(new[] { NaN, 0.5f, 0.2f, NaN }));
        Assert.True(float.IsNaN(EarliestOf(new float[0])));
    }

    [Fact]
    public void ShouldStop_AtTheCapOrWhenNothingLivesAfterTheMinimum()
    {
        // Nothing alive at 0.2 keeps going and at 0.3 stops, so the minimum lies between them;
        // with something alive only the 8 s cap stops it.
        Assert.False(ShouldStop(0.2f, false, 8f));
        Assert.True(ShouldStop(0.3f, false, 8f));
        Assert.False(ShouldStop(5f, true, 8f));
        Assert.True(ShouldStop(8f, true, 8f));
    }

    // Formatting

    [Fact]
    public void F2_TwoDecimalsOrDashWhenNotFinite()
    {
        // NaN and infinities print a dash, so an unmeasured column never shows a number.
        Assert.Equal("1.23", F2(1.234f));
        Assert.Equal("-0.50", F2(-0.5f));
        Assert.Equal("-", F2(NaN));
        Assert.Equal("-", F2(float.NegativeInfinity));
    }

    [Fact]
    public void Range_PrintsCloseValuesOnce()
    {
        // Values that round to the same two decimals print once; 1.001 and 1.004 both give 1.00.
        Assert.Equal("1.00", Range(1.001f, 1.004f));
        Assert.Equal("1.00-1.25", Range(1f, 1.25f));
    }

    /// <summary>
    /// Pipes become slashes so they cannot split a column, and each line break character becomes a
    /// space, which is why the CRLF leaves two spaces.
    /// </summary>
    [Fact]
    public void SurveyRow_EscapesPipesAndLineBreaks() =>
        Assert.Equal("| a/b | p q | 1.00 | - | 0.50 | x  y |", SurveyRow("a|b", "p\nq", 1f, NaN, 0.5f, "x\r\ny"));

    [Fact]
    public void MissingRow_NotesTheRoleAndTheMissingPrefab()
    {
        // A given role goes before the missing-prefab note, joined with a semicolon.
        Assert.Equal("| S | P | missing | missing | - | zone loop; prefab not in ZNetScene |", MissingRow("S", "P", "zone loop"));
        Assert.Equal("| S | P | missing | missing | - | prefab not in ZNetScene |", MissingRow("S", "P", null));
    }

    [Fact]
    public void Notes_OneNotePerFlag()
    {
        // Each set flag adds its note in a fixed order, joined with semicolons, and a finite
        // destroy time adds the last one; no flags and NaN give an empty string.
        Assert.Equal("r; still running at the 8.00 s cap; has looping particles; no particles; no light; "
            + "projectile prefab: flight visual only, hit effects not measured; object destroyed itself at 1.50 s",
            Notes("r", true, true, true, true, true, 1.5f));
        Assert.Equal("", Notes(null, false, false, false, false, false, NaN));
    }

    // The survey table

    private static List<SurveyEntry> MoonAndFireSurvey() =>
        BuildSurvey(id => id == "fireball" ? "vfx_fireball" : id == "moonbeam" ? "fx_DvergerMage_Support_start" : null);

    [Fact]
    public void BuildSurvey_OneRowPerSpellAndPrefabFirstRoleWins()
    {
        // Spells the lookup maps get its prefab, the rest keep their own, and Acid reuses the
        // Poison breath prefab.
        Assert.Equal(new[]
        {
            "Fireball|vfx_fireball|cast effect",
            "Lightning Bolt|fx_lightningstaffprojectile_hit|line segment",
            "Moonbeam|fx_DvergerMage_Support_start|cast effect",
            "Spirit Guardians|vfx_HitSparks|tick hit",
            "Dragonborn breath (Fire)|fx_fenring_flames|breath",
            "Dragonborn breath (Cold)|vfx_dragon_coldbreath|breath",
            "Dragonborn breath (Lightning)|fx_chainlightning_hit|breath",
            "Dragonborn breath (Poison)|fx_BonemawSerpent_poisonbreath|breath",
            "Dragonborn breath (Acid)|fx_BonemawSerpent_poisonbreath|breath",
        }, MoonAndFireSurvey().Select(e => e.Spell + "|" + e.Prefab + "|" + e.Role));
    }

    /// <summary>
    /// The repeated poison breath prefab appears once, in the place it first showed up.
    /// </summary>
    [Fact]
    public void DistinctPrefabs_KeepsFirstAppearanceOrder() =>
        Assert.Equal(new[] { "vfx_fireball", "fx_lightningstaffprojectile_hit", "fx_DvergerMage_Support_start", "vfx_HitSparks",
            "fx_fenring_flames", "vfx_dragon_coldbreath", "fx_chainlightning_hit", "fx_BonemawSerpent_poisonbreath" },
            DistinctPrefabs(MoonAndFireSurvey()));

    // The trace window

    [Fact]
    public void TraceWindow_AcceptsBothEndsAndClosesOnceAfterTheEnd()
    {
        var w = new TraceWindow();
        w.Open(10f, 2f);
        // Both ends of the window from 10 to 12 s are accepted.
        Assert.True(w.Accepts(10f));
        Assert.True(w.Accepts(12f));
        Assert.False(w.Accepts(9.99f));
        Assert.False(w.Accepts(12.01f));
        // A time before the start gives -1 rather than a negative offset.
        Assert.Equal(-1f, w.Relative(9f));
        Assert.False(w.CloseIfExpired(12f));
        // Closing reports true only once, on the first check past the end; at exactly 12 it has
        // not expired.
        Assert.True(w.CloseIfExpired(12.5f));
        Assert.False(w.CloseIfExpired(13f));
        Assert.False(w.Accepts(11f));
    }

    [Fact]
    public void TraceWindow_NegativeLengthOpensAnInstantAndCloseShutsIt()
    {
        var w = new TraceWindow();
        // A negative length gives a window of zero width that accepts only its start time.
        w.Open(5f, -1f);
        Assert.True(w.Accepts(5f));
        Assert.False(w.Accepts(5.01f));
        w.Close();
        Assert.False(w.Accepts(5f));
    }
}
