/*
 * Checks the owlbear look rules: the world scale, reading accent bones from mesh names, parsing
 * offset and tint text into three floats, the near-identity tint test and which texture slots may
 * take a 2D texture. The parsers share one out-parameter shape, so a small delegate and helper
 * read any of them into an array alongside its success flag.
 */
using Xunit;
using static FennoTia.Bestiary.OwlbearRules;

namespace Icewindheim.Tests;

public class OwlbearRulesTests
{
    /// <summary>
    /// Matches both ParseOffset and ParseTint, so Read can call either one.
    /// </summary>
    private delegate bool Parse3(string text, out float a, out float b, out float c);

    private static float[] Read(Parse3 parse, string text, out bool ok)
    {
        ok = parse(text, out float a, out float b, out float c);
        return new[] { a, b, c };
    }

    [Fact]
    public void WorldScale_ScalesByRootOverTheFittedScale() => Assert.Equal(1f, WorldScale(2.4f, 0.5f), 4);

    // Accent bones

    [Theory]
    [InlineData("OwlbearAccent@Head", "Head")]
    [InlineData("OwlbearAccent@", null)]
    [InlineData("owlbearaccent@Head", null)]
    [InlineData("OwlbearMantle", null)]
    [InlineData(null, null)]
    public void AccentBone_ReadsTheBoneAfterTheExactPrefix(string mesh, string bone) => Assert.Equal(bone, AccentBone(mesh));

    // Offsets

    [Fact]
    public void ParseOffset_SplitsOnCommasSemicolonsAndWhitespaceAndClampsToFive()
    {
        Assert.Equal(new[] { 1f, 2f, 3.5f }, Read(ParseOffset, "1, 2;\t3.5", out bool ok));
        Assert.True(ok);
        // Each part is clamped to ±5, so 10 becomes 5 and -7 becomes -5.
        Assert.Equal(new[] { 5f, 0f, -5f }, Read(ParseOffset, "10,0,-7", out ok));
        Assert.True(ok);
    }

    /// <summary>
    /// Too few parts, a word, NaN or blank text fail and leave all three at zero.
    /// </summary>
    [Theory]
    [InlineData("1,2")]
    [InlineData("1,2,x")]
    [InlineData("1,2,NaN")]
    [InlineData(" ")]
    public void ParseOffset_RejectsAndLeavesZeros(string text)
    {
        Assert.Equal(new[] { 0f, 0f, 0f }, Read(ParseOffset, text, out bool ok));
        Assert.False(ok);
    }

    // Tints

    [Fact]
    public void ParseTint_ClampsChannelsToZeroTwo()
    {
        // Channels clamp to [0, 2], so 3 becomes 2 and -0.5 becomes 0.
        Assert.Equal(new[] { 2f, 1f, 0f }, Read(ParseTint, " 3 , 1 ,-0.5", out bool ok));
        Assert.True(ok);
    }

    /// <summary>
    /// Spaces alone do not separate a tint, and an empty part, a word or an infinity fails and
    /// leaves the identity tint 1, 1, 1.
    /// </summary>
    [Theory]
    [InlineData("1 1 1")]
    [InlineData("1,,1")]
    [InlineData("0.5,abc,1")]
    [InlineData("Infinity,1,1")]
    [InlineData("")]
    public void ParseTint_RejectsAndLeavesIdentity(string text)
    {
        Assert.Equal(new[] { 1f, 1f, 1f }, Read(ParseTint, text, out bool ok));
        Assert.False(ok);
    }

    [Fact]
    public void IsIdentity_WithinOneThousandth()
    {
        // Each channel may differ from 1 by up to 0.001; 1.002 and 0.998 are out.
        Assert.True(IsIdentity(1.0005f, 0.9995f, 1f));
        Assert.False(IsIdentity(1f, 1.002f, 1f));
        Assert.False(IsIdentity(1f, 1f, 0.998f));
    }

    // Texture slots

    [Fact]
    public void IsNormalSlot_MatchesBumpOrNormalInAnyCase()
    {
        // Bump or normal anywhere in the slot name, in any case, marks a normal slot; null never
        // does.
        Assert.True(IsNormalSlot("_BumpMap"));
        Assert.True(IsNormalSlot("_detailnormal"));
        Assert.False(IsNormalSlot("_MainTex"));
        Assert.False(IsNormalSlot(null));
    }

    [Fact]
    public void CanAssign2D_DeniesTheKnown3DSlotExactly()
    {
        // Only the exact-case name of the 3D slot is denied; the lower-case spelling passes, and
        // an empty slot name is always refused.
        Assert.False(CanAssign2D("_NoiseGlowTex", true, true));
        Assert.True(CanAssign2D("_noiseglowtex", true, true));
        Assert.False(CanAssign2D("", false, false));
    }

    [Fact]
    public void CanAssign2D_NeedsA2DSourceWhenThereIsATexture()
    {
        // Without a current texture any slot may take it; with one, the source must be 2D.
        Assert.True(CanAssign2D("_MainTex", false, false));
        Assert.False(CanAssign2D("_MainTex", true, false));
        Assert.True(CanAssign2D("_MainTex", true, true));
    }
}
