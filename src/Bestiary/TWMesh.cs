/*
 * Reads the binary mesh container that holds the owlbear prop submeshes, and the embedded
 * resources it ships in. TryParse wraps ParseCore, which walks the buffer once. It reads a
 * four-byte magic and a mesh count, then for each mesh a length-prefixed UTF-8 name, the vertex
 * arrays, an optional block of three weights per vertex and a triangle index list. Anything that
 * breaks a cap, a size check or a range check is rejected, and the reason comes back as text.
 * Parse is the throwing form of the same call, and OwlbearAssets reads manifest resources and
 * reports a PNG's dimensions from its header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// One submesh of an owlbear prop: positions, normals, UVs, optional per-vertex
    /// 3-weight blend and a triangle index list.
    /// </summary>
    internal sealed class TwMeshData
    {
        public string Name;
        public float[] Positions;   // 3 per vertex
        public float[] Normals;     // 3 per vertex
        public float[] Uvs;         // 2 per vertex
        public float[] Weights;     // 3 per vertex, or null
        public int[] Indices;

        /// <summary>
        /// Derived from Positions alone, so a mesh with no positions reports zero vertices even
        /// when the other arrays are set.
        /// </summary>
        public int VertexCount => Positions == null ? 0 : Positions.Length / 3;

        public static List<TwMeshData> Parse(byte[] data)
        {
            List<TwMeshData> meshes;
            string err;
            // Any rejection reason from TryParse becomes the exception message.
            if (!TryParse(data, out meshes, out err)) throw new InvalidDataException(err);
            return meshes;
        }

        // TryParse never throws: caps, then one finite-check, then cross-checks.
        public const int MaxMeshes = 16;
        public const int MaxVertices = 200000;
        public const int MaxIndices = 1200000;

        public static bool TryParse(byte[] data, out List<TwMeshData> meshes, out string error)
        {
            meshes = null;
            try
            {
                string err = ParseCore(data, out meshes);
                if (err != null)
                {
                    meshes = null;
                    error = err;
                    return false;
                }
                error = null;
                return true;
            }
            catch (Exception e)   // bounds errors from a short buffer, allocation misfires
            {
                // A header field read past the end of the buffer, such as a count whose four bytes
                // are missing, throws from BinaryReader and ends up here, so the caller sees false
                // with a message instead of an exception.
                meshes = null;
                error = "unreadable: " + e.Message;
                return false;
            }
        }

        // Returns the rejection reason, or null if the parse succeeded.
        private static string ParseCore(byte[] data, out List<TwMeshData> meshes)
        {
            meshes = null;
            // Eight bytes are the magic plus the mesh count, the least a buffer can hold before
            // the first mesh.
            if (data == null || data.Length < 8) return "too short";
            if (data[0] != (byte)'T' || data[1] != (byte)'W' || data[2] != (byte)'M' || data[3] != (byte)'1')
                return "bad magic (expected TWM1)";
            using (var ms = new MemoryStream(data, false))
            using (var br = new BinaryReader(ms))
            {
                // Skips the magic already checked above, so the reader sits on the mesh count.
                br.ReadBytes(4);
                int count = br.ReadInt32();
                if (count < 1 || count > MaxMeshes) return "bad mesh count " + count;
                var result = new List<TwMeshData>();
                for (int m = 0; m < count; m++)
                {
                    var md = new TwMeshData();
                    int nameLen = br.ReadInt32();
                    // The name may take at most 256 bytes and must fit in what is left of the
                    // buffer before it is read.
                    if (nameLen < 0 || nameLen > 256 || Remaining(ms) < nameLen) return $"mesh {m}: bad name length {nameLen}";
                    md.Name = Encoding.UTF8.GetString(br.ReadBytes(nameLen));
                    string where = $"mesh {m} ({md.Name}): ";

                    int vc = br.ReadInt32();
                    if (vc < 1 || vc > MaxVertices) return where + "bad vertex count " + vc;
                    // For vc = 100, at least 3200 bytes must remain; this is checked before any of
                    // the three arrays is allocated.
                    if (Remaining(ms) < (long)vc * 32) return where + "truncated vertex data";   // 12+12+8 bytes per vertex
                    md.Positions = ReadFloats(br, vc * 3);
                    md.Normals = ReadFloats(br, vc * 3);
                    md.Uvs = ReadFloats(br, vc * 2);
                    if (!AllFinite(md.Positions) || !AllFinite(md.Normals) || !AllFinite(md.Uvs))
                        return where + "non-finite vertex data";
                    if (Remaining(ms) < 4) return where + "truncated (weight count)";
                    int bw = br.ReadInt32();
                    // The weight block is all or nothing: 0 leaves Weights null, and 3 gives every
                    // vertex three weights.
                    if (bw != 0 && bw != 3) return where + "bad weight count " + bw;
                    if (bw == 3)
                    {
                        if (Remaining(ms) < (long)vc * 12) return where + "truncated weights";
                        md.Weights = ReadFloats(br, vc * 3);
                        // The 3 weights of a vertex must be non-negative and sum to 1.
                        for (int vv = 0; vv < vc; vv++)
                        {
                            float w0 = md.Weights[vv * 3], w1 = md.Weights[vv * 3 + 1], w2 = md.Weights[vv * 3 + 2];
                            // A NaN in any weight makes the sum NaN, which the first test catches.
                            // The tolerances let 0.33, 0.33, 0.335 pass (sum 0.995) but reject
                            // 0.3, 0.3, 0.3 (sum 0.9).
                            if (float.IsNaN(w0 + w1 + w2) || w0 < -0.001f || w1 < -0.001f || w2 < -0.001f
                                || Math.Abs(w0 + w1 + w2 - 1f) > 0.01f)
                                return where + "weights of vertex " + vv + " do not sum to 1";
                        }
                    }

                    if (Remaining(ms) < 4) return where + "truncated (index count)";
                    int ic = br.ReadInt32();
                    // The count must be a whole number of triangles: 6 is two triangles, 7 is
                    // rejected, and the limit is 1,200,000 indices (400,000 triangles).
                    if (ic < 3 || ic % 3 != 0 || ic > MaxIndices) return where + "bad index count " + ic;
                    if (Remaining(ms) < (long)ic * 4) return where + "truncated indices";
                    md.Indices = new int[ic];
                    for (int i = 0; i < ic; i++)
                    {
                        int v = br.ReadInt32();
                        // Indices are checked against this mesh's own vertex count, so with vc =
                        // 100 the highest allowed index is 99.
                        if (v < 0 || v >= vc) return where + "index " + i + " out of range (" + v + " of " + vc + " vertices)";
                        md.Indices[i] = v;
                    }
                    result.Add(md);
                }
                // The buffer must end exactly after the last mesh; extra bytes fail the whole
                // parse rather than being ignored.
                if (ms.Position != ms.Length) return "trailing bytes after the last mesh";
                meshes = result;
                return null;
            }
        }

        private static long Remaining(Stream s) => s.Length - s.Position;

        private static float[] ReadFloats(BinaryReader br, int count)
        {
            var a = new float[count];
            for (int i = 0; i < count; i++) a[i] = br.ReadSingle();
            return a;
        }

        private static bool AllFinite(float[] a)
        {
            for (int i = 0; i < a.Length; i++)
                if (float.IsNaN(a[i]) || float.IsInfinity(a[i])) return false;
            return true;
        }
    }

    /// <summary>Owlbear prop resources: embedded resource names and readers.</summary>
    internal static class OwlbearAssets
    {
        public const string MeshResource = "Icewindheim.Owlbear.OwlbearHead.twm";
        public const string AtlasResource = "Icewindheim.Owlbear.OwlbearHead_Atlas.png";
        public const string HeadMeshName = "OwlbearHead";
        public const string MantleMeshName = "OwlbearMantle";
        public const string AccentPrefix = "OwlbearAccent@";

        /// <summary>
        /// Returns null when the assembly has no resource by that name. Otherwise it reads in a
        /// loop, because Stream.Read may return fewer bytes than asked, and it stops if a read
        /// returns nothing.
        /// </summary>
        public static byte[] ReadResource(string logicalName)
        {
            using (var s = typeof(OwlbearAssets).Assembly.GetManifestResourceStream(logicalName))
            {
                if (s == null) return null;
                var data = new byte[s.Length];
                int off = 0;
                while (off < data.Length)
                {
                    int n = s.Read(data, off, data.Length - off);
                    if (n <= 0) break;
                    off += n;
                }
                return data;
            }
        }

        // PNG signature + IHDR per spec (big-endian dimensions). Returns false unless
        // the buffer is a real PNG large enough to reason about.
        public static bool IsPng(byte[] png, out int width, out int height)
        {
            width = height = 0;
            // 33 bytes cover the 8-byte signature, the IHDR length and type, the 13-byte IHDR body
            // and its CRC.
            if (png == null || png.Length < 33) return false;
            var sig = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
            for (int i = 0; i < 8; i++) if (png[i] != sig[i]) return false;
            if (png[12] != (byte)'I' || png[13] != (byte)'H' || png[14] != (byte)'D' || png[15] != (byte)'R') return false;
            // For example, bytes 0,0,2,0 at offsets 16 to 19 give a width of 512.
            width = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
            height = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
            return true;
        }
    }
}
