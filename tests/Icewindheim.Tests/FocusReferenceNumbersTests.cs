using Xunit;
using static FennoTia.Spells.FocusReferenceNumbers;

namespace Icewindheim.Tests;

public class FocusReferenceNumbersTests
{
    [Fact]
    public void TransformBox_BoundsEveryCornerThroughAColumnMajorMatrix()
    {
        // 90 degrees about z (x -> y, y -> -x), then moved by (10, 20, 30).
        float[] matrix = { 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, 10, 20, 30, 1 };
        // Local box x 0..2, y -1..3, z -3..3.
        Assert.Equal(new[] { 7f, 20f, 27f, 11f, 22f, 33f }, TransformBox(new[] { 1f, 1f, 0f }, new[] { 2f, 4f, 6f }, matrix));
    }

    [Fact]
    public void Line_PrintsRoundTripInvariantNumbers() => Assert.Equal("size = 1.5 0.33333334", Line("size", new[] { 1.5f, 1f / 3f }));
}
