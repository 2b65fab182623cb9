/*
 * Checks the TWM1 mesh parser and the PNG header check. Spec writes a one-mesh file field by
 * field, and each test spoils one field, passes the bytes through Error and compares the reason it
 * returns. Error also asserts that success and a non-null mesh list always come together. Png
 * builds a 33-byte buffer that holds only a header with a big-endian width and height, which the
 * IsPng tests read back or spoil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FennoTia.Bestiary;
using Xunit;
using static FennoTia.Bestiary.OwlbearAssets;

namespace Icewindheim.Tests;

public class TwMeshTests
{
    // One mesh "Tri" of three vertices; each field can be spoilt by a test.
    public sealed class Spec
    {
        public string Magic = "TWM1";
        /// <summary>
        /// The counts and the name length are written as they stand, so each can disagree with the
        /// data that really follows.
        /// </summary>
        public int Count = 1, NameLength = 3, Vertices = 3, WeightCount = 3, IndexCount = 3;
        public float X0;
        /// <summary>
        /// Three weights for each of the three vertices, and each triple sums to 1; for vertex 1
        /// that is 0.5 + 0.3 + 0.2.
        /// </summary>
        public float[] Weights = { 1f, 0f, 0f, 0.5f, 0.3f, 0.2f, 0f, 0f, 1f };
        public int[] Indices = { 0, 1, 2 };
        /// <summary>
        /// When set, one extra byte follows the last mesh.
        /// </summary>
        public bool Trailing;

        public byte[] Bytes()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes(Magic));
            w.Write(Count);
            w.Write(NameLength);
            w.Write(Encoding.UTF8.GetBytes("Tri"));
            w.Write(Vertices);
            // Always 24 floats, 8 per vertex for three vertices, whatever Vertices says, so
            // Vertices = 10 leaves the data short.
            for (int i = 0; i < 3 * 8; i++)
            {
                // X0 replaces only the first float, so a NaN there lands in vertex 0's position.
                w.Write(i == 0 ? X0 : 0.5f); // positions, normals, UVs
            }
            w.Write(WeightCount);
            // Weights are written only when WeightCount is 3, and any other count runs straight
            // into the index count. A count of 0 therefore makes a valid mesh without weights, and
            // a count of 2 makes a rejected one.
            Array.ForEach(WeightCount == 3 ? Weights : new float[0], w.Write);
            w.Write(IndexCount);
            Array.ForEach(Indices, w.Write);
            if (Trailing)
            {
                w.Write((byte)0);
            }
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Returns the parser's error, which is null on success, after checking that success and a
    /// non-null mesh list agree.
    /// </summary>
    private static string Error(byte[] data, out List<TwMeshData> meshes)
    {
        bool ok = TwMeshData.TryParse(data, out meshes, out string error);
        Assert.Equal(ok, meshes != null);
        return error;
    }

    [Fact]
    public void TryParse_ReadsAWellFormedMesh()
    {
        Assert.Null(Error(new Spec { X0 = 1.5f }.Bytes(), out var meshes));
        TwMeshData mesh = Assert.Single(meshes);
        Assert.Equal("Tri", mesh.Name);
        Assert.Equal(1.5f, mesh.Positions[0]);
        // Three vertices of two UV floats each.
        Assert.Equal(6, mesh.Uvs.Length);
        // Skip(3).Take(3) picks vertex 1's triple.
        Assert.Equal(new[] { 0.5f, 0.3f, 0.2f }, mesh.Weights.Skip(3).Take(3));
        Assert.Equal(new[] { 0, 1, 2 }, mesh.Indices);
    }

    [Fact]
    public void TryParse_WeightsAreOptional()
    {
        Assert.Null(Error(new Spec { WeightCount = 0 }.Bytes(), out var meshes));
        Assert.Null(meshes[0].Weights);
    }

    /// <summary>
    /// Each case changes one field of a valid Spec. In the second weight case vertex 1's weights
    /// add up to 1 (1.5 - 0.5), yet the case still expects that vertex to be rejected.
    /// </summary>
    public static TheoryData<Spec, string> Rejections => new()
    {
        { new Spec { Magic = "TWM2" }, "bad magic (expected TWM1)" },
        { new Spec { Count = 0 }, "bad mesh count 0" },
        { new Spec { NameLength = 1000 }, "mesh 0: bad name length 1000" },
        { new Spec { Vertices = 200001 }, "mesh 0 (Tri): bad vertex count 200001" },
        { new Spec { Vertices = 10 }, "mesh 0 (Tri): truncated vertex data" },
        { new Spec { X0 = float.NaN }, "mesh 0 (Tri): non-finite vertex data" },
        { new Spec { WeightCount = 2 }, "mesh 0 (Tri): bad weight count 2" },
        { new Spec { Weights = new[] { 0.6f, 0.5f, 0f, 1f, 0f, 0f, 1f, 0f, 0f } }, "mesh 0 (Tri): weights of vertex 0 do not sum to 1" },
        { new Spec { Weights = new[] { 1f, 0f, 0f, 1.5f, -0.5f, 0f, 1f, 0f, 0f } }, "mesh 0 (Tri): weights of vertex 1 do not sum to 1" },
        { new Spec { IndexCount = 4, Indices = new[] { 0, 1, 2, 0 } }, "mesh 0 (Tri): bad index count 4" },
        { new Spec { Indices = new[] { 0, 1, 3 } }, "mesh 0 (Tri): index 2 out of range (3 of 3 vertices)" },
        { new Spec { Trailing = true }, "trailing bytes after the last mesh" },
    };

    [Theory]
    [MemberData(nameof(Rejections))]
    public void TryParse_RejectsWithTheReason(Spec spec, string reason) => Assert.Equal(reason, Error(spec.Bytes(), out _));

    [Fact]
    public void TryParse_ShortDataIsRejectedWithoutThrowing()
    {
        // Four bytes hold only the magic and give "too short".
        Assert.Equal("too short", Error(new byte[] { (byte)'T', (byte)'W', (byte)'M', (byte)'1' }, out _));
        // Fifteen bytes end just after the name (4 magic + 4 count + 4 name length + 3 name), and
        // the cut must come back as a reason, not as an exception.
        Assert.StartsWith("unreadable: ", Error(new Spec().Bytes().Take(15).ToArray(), out _));
    }

    /// <summary>
    /// Writes the 16 fixed header bytes, then the width and height as big-endian ints at offsets 16
    /// and 20; every other byte stays zero.
    /// </summary>
    private static byte[] Png(int width, int height)
    {
        var png = new byte[33];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(png, 0);
        // BitConverter gives host byte order, and on a little-endian host reversing it gives
        // big-endian.
        BitConverter.GetBytes(width).Reverse().ToArray().CopyTo(png, 16);
        BitConverter.GetBytes(height).Reverse().ToArray().CopyTo(png, 20);
        return png;
    }

    [Fact]
    public void IsPng_ReadsBigEndianHeaderSize()
    {
        // 70000 does not fit in two bytes, so all four height bytes must be read.
        Assert.True(IsPng(Png(512, 70000), out int width, out int height));
        Assert.Equal(512, width);
        Assert.Equal(70000, height);
    }

    [Fact]
    public void IsPng_RejectsShortOrForeignData()
    {
        byte[] png = Png(1, 1);
        // 32 bytes is one short of the buffer that Png builds.
        Assert.False(IsPng(png.Take(32).ToArray(), out _, out _));
        // Byte 13 lies inside the chunk-type letters.
        png[13] = (byte)'X';
        Assert.False(IsPng(png, out _, out _));
        png = Png(1, 1);
        png[0] = 0;
        Assert.False(IsPng(png, out _, out _));
    }
}
