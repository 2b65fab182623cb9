/*
 * Tests the static rules behind the staff models, each fed plain values and checked against worked
 * results. One group decides model data: how many submeshes a prefab has and how an old recipe
 * string migrates. A second group fits a model to the hand: the long axis taken from bounds and
 * scale, the compensation for each world axis, and the finite-value check on a fit. A third group
 * builds a box mesh and filters renderers and components. The last parses the arguments of the fit
 * command, which either fills every output or clears them.
 */
using System;
using UnityEngine;
using Xunit;
using static FennoTia.Spells.StaffModelRules;
using static Icewindheim.Tests.TestMath;

namespace Icewindheim.Tests;

public class StaffModelRulesTests
{
    private static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

    // Prefabs and recipes

    [Fact]
    public void Submeshes_OneOnlyForWoodAndFinewood()
    {
        // Only Staff_Wood and Staff_Finewood have one submesh. Any other name, and null, gives
        // two.
        Assert.Equal(1, Submeshes("Staff_Wood"));
        Assert.Equal(1, Submeshes("Staff_Finewood"));
        Assert.Equal(2, Submeshes("Staff_Silver"));
        Assert.Equal(2, Submeshes(null));
    }

    [Theory]
    [InlineData(2, "FineWood:8,Bronze:2,GreydwarfEye:4", "FineWood:8,Bronze:2,SurtlingCore:1")]
    [InlineData(3, "FineWood:8,Bronze:2,GreydwarfEye:4", "FineWood:8,Bronze:2,GreydwarfEye:4")]
    [InlineData(2, "FineWood:10", "FineWood:10")]
    public void MigrateRecipe_OnlyTheUnmodifiedOldRecipeBeforeRevisionThree(int revision, string value, string expected) =>
        Assert.Equal(expected, MigrateRecipe(revision, value));

    // Model fitting

    [Fact]
    public void LongAxis_UsesTheAbsoluteAttachScale() =>
        Near(V(0, 1, 0), LongAxis(V(-0.05f, -0.2f, -0.05f), V(0.05f, 1.8f, 0.05f), V(1, -0.5f, 3)));

    [Fact]
    public void LongAxis_ScaleCanChangeTheWinner() =>
        Near(V(0, 0, 1), LongAxis(V(-0.05f, -1, -0.5f), V(0.05f, 1, 0.5f), V(1, 0.25f, 1)));

    [Fact]
    public void LongAxis_PointsTowardTheFartherBound() =>
        Near(V(0, -1, 0), LongAxis(V(-0.05f, -1.8f, -0.05f), V(0.05f, 0.2f, 0.05f), Vector3.one));

    [Fact]
    public void LongAxis_TiesPreferXThenY()
    {
        // x and y tie at 1 and x wins. In the second call y and z tie and y wins.
        Near(V(1, 0, 0), LongAxis(V(-0.5f, -0.5f, -0.25f), V(0.5f, 0.5f, 0.25f), Vector3.one));
        Near(V(0, 1, 0), LongAxis(V(-0.25f, -0.5f, -0.5f), V(0.25f, 0.5f, 0.5f), Vector3.one));
    }

    [Fact]
    public void Compensation_GivesEachWorldAxisTheScaleLength() =>
        Near(V(0.75f, 3f, 0.3f), Compensation(V(2, 0, 0), V(0, 0.5f, 0), V(0, 3, 4), 1.5f));

    [Fact]
    public void ValidFit_NeedsFiniteValuesAndAPositiveScale()
    {
        // A zero or infinite scale fails, and so does any infinite or NaN component of the offset
        // or rotation.
        Assert.True(ValidFit(V(1, 2, 3), V(0, 90, 0), 0.5f));
        Assert.False(ValidFit(Vector3.zero, Vector3.zero, 0f));
        Assert.False(ValidFit(Vector3.zero, Vector3.zero, float.PositiveInfinity));
        Assert.False(ValidFit(V(0, float.NegativeInfinity, 0), Vector3.zero, 1f));
        Assert.False(ValidFit(Vector3.zero, V(0, 0, float.NaN), 1f));
    }

    [Fact]
    public void BoxVertices_BitsPickTheSides()
    {
        // The centre (1,2,3) with size (2,4,6) spans (0,0,0) to (2,4,6). Bit 0 of the index picks
        // max x, bit 1 max y and bit 2 max z.
        Vector3[] v = BoxVertices(V(1, 2, 3), V(2, 4, 6));
        Assert.Equal(8, v.Length);
        Near(V(0, 0, 0), v[0]);
        Near(V(2, 0, 0), v[1]);
        Near(V(0, 4, 0), v[2]);
        Near(V(0, 0, 6), v[4]);
        Near(V(2, 4, 6), v[7]);
    }

    [Fact]
    public void BoxTriangles_CoverEachFaceTwiceFacingOutward()
    {
        int[] tris = BoxTriangles;
        Assert.Equal(36, tris.Length);
        // Maps a corner index onto a cube from −1 to 1 using the same bit order as BoxVertices.
        Func<int, Vector3> corner = i => V((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
        var perFace = new int[6];
        for (int t = 0; t < 36; t += 3)
        {
            Vector3 a = corner(tris[t]), b = corner(tris[t + 1]), c = corner(tris[t + 2]);
            // Right-handed normal pointing out = clockwise seen from outside, Unity's front face.
            Vector3 e = b - a, f = c - a;
            // Each triangle is half of a 2 × 2 face, so the cross product has length twice its
            // area, 4. Dividing by 4 gives a unit normal.
            Vector3 n = V(e.y * f.z - e.z * f.y, e.z * f.x - e.x * f.z, e.x * f.y - e.y * f.x) / 4f;
            int axis = Math.Abs(n.x) == 1 ? 0 : Math.Abs(n.y) == 1 ? 1 : 2;
            Assert.Equal(1f, n.sqrMagnitude);
            // The triangle lies on the face its normal points to: along that axis, its corner sits
            // at the normal's sign.
            Assert.Equal(n[axis], a[axis]);
            // Face slots run negative then positive for x, y and z. Every slot must get exactly
            // two triangles.
            perFace[axis * 2 + (n[axis] > 0 ? 1 : 0)]++;
        }
        Assert.Equal(new[] { 2, 2, 2, 2, 2, 2 }, perFace);
    }

    [Fact]
    public void LowerLodOnly_KeepsRenderersAbsentFromEveryFirstLevel()
    {
        var groups = new[]
        {
            new[] { new[] { "a", "b" }, new[] { "c", "a" }, new[] { "d" } },
            new[] { new[] { "c" }, new[] { "e", "d" } },
            new string[0][],
            new[] { new[] { "f" } },
        };
        // The first levels hold a, b, c and f, and the empty group adds nothing. Of the later
        // names, d and e remain, and d is listed once.
        Assert.Equal(new[] { "d", "e" }, LowerLodOnly(groups));
    }

    [Fact]
    public void VisualComponent_KeepsRenderedVisualsByFullName()
    {
        // Only full type names are accepted, so a bare "MeshRenderer" fails.
        Assert.True(VisualComponent("UnityEngine.MeshRenderer"));
        Assert.True(VisualComponent("UnityEngine.Light"));
        Assert.False(VisualComponent("UnityEngine.BoxCollider"));
        Assert.False(VisualComponent("MeshRenderer"));
    }

    // The fit command

    [Fact]
    public void TryFit_SevenArgumentsGiveNameOffsetRotation()
    {
        // After the name come three offset values and three rotation values. With seven arguments
        // no scale is given.
        Assert.True(TryFit(new[] { "staff", "1", "2", "3.5", "10", "20", "-30" }, out string name, out Vector3 offset, out Vector3 rotation, out float? scale));
        Assert.Equal("staff", name);
        Near(V(1, 2, 3.5f), offset);
        Near(V(10, 20, -30), rotation);
        Assert.Null(scale);
    }

    [Fact]
    public void TryFit_EighthArgumentIsTheScale()
    {
        // An eighth argument is read as the scale.
        Assert.True(TryFit(new[] { "staff", "0", "0", "0", "0", "0", "0", "0.5" }, out _, out _, out _, out float? scale));
        Assert.Equal(0.5f, scale);
    }

    [Theory]
    [InlineData("staff 1 2 3 4 5 6 0")]
    [InlineData("staff 1 2 3 4 5")]
    [InlineData("staff 1 2 3 4 5 6 1 1")]
    [InlineData("staff 1 x 3 4 5 6")]
    [InlineData("staff 1 2 3 NaN 5 6")]
    [InlineData("staff 1 2 3 4 5 6 1e40")]
    public void TryFit_RejectsAndClearsTheOutputs(string line)
    {
        // A zero scale, too few or too many arguments, a non-number, NaN and 1e40, which overflows
        // a float, are all rejected, and the outputs come back empty.
        Assert.False(TryFit(line.Split(' '), out string name, out Vector3 offset, out _, out float? scale));
        Assert.Null(name);
        Near(Vector3.zero, offset);
        Assert.Null(scale);
    }

    [Fact]
    public void TryFit_NullIsRejected() => Assert.False(TryFit(null, out _, out _, out _, out _));
}
