// Stand-in for UnityEngine's Mesh and BoneWeight: vertices, normals, uvs, sub-mesh triangles, skin weights, bind
// poses and blend shapes are kept (handed out as copies, as Unity does); bounds and normals are really computed.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;

        public bool Equals(BoneWeight other)
        {
            return boneIndex0 == other.boneIndex0 && boneIndex1 == other.boneIndex1 && boneIndex2 == other.boneIndex2
                && boneIndex3 == other.boneIndex3 && weight0 == other.weight0 && weight1 == other.weight1
                && weight2 == other.weight2 && weight3 == other.weight3;
        }

        public override bool Equals(object other)
        {
            return other is BoneWeight w && Equals(w);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(boneIndex0, boneIndex1, boneIndex2, boneIndex3, weight0, weight1, weight2, weight3);
        }

        public static bool operator ==(BoneWeight lhs, BoneWeight rhs)
        {
            return lhs.Equals(rhs);
        }

        public static bool operator !=(BoneWeight lhs, BoneWeight rhs)
        {
            return !lhs.Equals(rhs);
        }
    }

    public sealed class Mesh : Object
    {
        // One frame of a blend shape: its full weight and the vertex/normal offsets at that weight.
        internal sealed class BlendFrame
        {
            public float Weight;
            public Vector3[] DeltaVertices;
            public Vector3[] DeltaNormals;
        }

        internal sealed class BlendShape
        {
            public string Name;
            public BlendFrame[] Frames;
        }

        // Every array here is replaced, never changed in place, so a field-by-field copy of a mesh is safe.
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[][] _submeshes = { new int[0] };
        private BoneWeight[] _boneWeights = new BoneWeight[0];
        private Matrix4x4[] _bindposes = new Matrix4x4[0];
        private BlendShape[] _blendShapes = new BlendShape[0];
        private Bounds _bounds;
        private IndexFormat _indexFormat = IndexFormat.UInt16;

        public Mesh()
        {
            name = "";
        }

        public bool isReadable
        {
            // This is always true here; in Unity an imported mesh without Read/Write enabled
            // reports false.
            get { return true; }
        }

        public int vertexCount
        {
            get { return _vertices.Length; }
        }

        public IndexFormat indexFormat
        {
            get { return _indexFormat; }
            set { _indexFormat = value; }
        }

        public Bounds bounds
        {
            get { return _bounds; }
            set { _bounds = value; }
        }

        // A changed vertex count drops the per-vertex channels that no longer match.
        public Vector3[] vertices
        {
            get { return (Vector3[])_vertices.Clone(); }
            set
            {
                Vector3[] v = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                if (v.Length != _vertices.Length)
                {
                    if (_normals.Length != v.Length) _normals = new Vector3[0];
                    if (_uv.Length != v.Length) _uv = new Vector2[0];
                    if (_boneWeights.Length != v.Length) _boneWeights = new BoneWeight[0];
                }
                _vertices = v;
            }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])_normals.Clone(); }
            set { _normals = Channel(value, "normals") ?? _normals; }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])_uv.Clone(); }
            set { _uv = Channel(value, "uv") ?? _uv; }
        }

        public BoneWeight[] boneWeights
        {
            get { return (BoneWeight[])_boneWeights.Clone(); }
            set { _boneWeights = Channel(value, "boneWeights") ?? _boneWeights; }
        }

        public Matrix4x4[] bindposes
        {
            get { return (Matrix4x4[])_bindposes.Clone(); }
            set { _bindposes = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0]; }
        }

        // Unity refuses a channel whose length differs from the vertex count (null here: the old one stays).
        private T[] Channel<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0)
            {
                return new T[0];
            }
            if (value.Length != _vertices.Length)
            {
                Debug.LogError("Mesh." + what + " is too small or too large: the array needs the same number of elements as there are vertices.");
                return null;
            }
            return (T[])value.Clone();
        }

        public int subMeshCount
        {
            get { return _submeshes.Length; }
            set
            {
                int n = Math.Max(0, value);
                int[][] next = new int[n][];
                for (int i = 0; i < n; i++)
                {
                    next[i] = i < _submeshes.Length ? _submeshes[i] : new int[0];
                }
                _submeshes = next;
            }
        }

        // All sub-meshes' triangles together; setting them makes a single sub-mesh and recomputes the bounds.
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] s in _submeshes)
                {
                    all.AddRange(s);
                }
                return all.ToArray();
            }
            set
            {
                int[] t = value ?? new int[0];
                if (!IndicesValid(t))
                {
                    return;
                }
                _submeshes = new[] { (int[])t.Clone() };
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= _submeshes.Length)
            {
                // Unity does not throw here: it logs "Failed getting triangles. Submesh index is
                // out of bounds." and returns an empty array.
                throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds.");
            }
            return (int[])_submeshes[submesh].Clone();
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            SetTriangles(triangles, submesh, true);
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            int[] t = triangles ?? new int[0];
            if (submesh < 0 || submesh >= _submeshes.Length || !IndicesValid(t))
            {
                // An out-of-range submesh is ignored here without a message; Unity logs an error
                // for it, as it does for the index checks below.
                return;
            }
            int[][] next = (int[][])_submeshes.Clone();
            next[submesh] = (int[])t.Clone();
            _submeshes = next;
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        private bool IndicesValid(int[] t)
        {
            if (t.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return false;
            }
            foreach (int i in t)
            {
                if (i < 0 || i >= _vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return false;
                }
            }
            return true;
        }

        public int blendShapeCount
        {
            get { return _blendShapes.Length; }
        }

        public string GetBlendShapeName(int shapeIndex)
        {
            return _blendShapes[shapeIndex].Name;
        }

        public int GetBlendShapeIndex(string blendShapeName)
        {
            for (int i = 0; i < _blendShapes.Length; i++)
            {
                if (_blendShapes[i].Name == blendShapeName)
                {
                    return i;
                }
            }
            return -1;
        }

        // A frame is added to the shape of that name (a new shape when there is none); frame weights must rise.
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals,
            Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != _vertices.Length)
            {
                Debug.LogError("Mesh.AddBlendShapeFrame: the delta arrays need one element per vertex.");
                return;
            }
            // deltaTangents is never read or stored here, while Unity keeps tangent offsets with
            // each frame.
            BlendFrame frame = new BlendFrame
            {
                Weight = frameWeight,
                DeltaVertices = (Vector3[])deltaVertices.Clone(),
                DeltaNormals = deltaNormals != null && deltaNormals.Length == _vertices.Length
                    ? (Vector3[])deltaNormals.Clone() : null
            };
            int index = GetBlendShapeIndex(shapeName);
            BlendShape[] next = (BlendShape[])_blendShapes.Clone();
            if (index < 0)
            {
                Array.Resize(ref next, next.Length + 1);
                next[next.Length - 1] = new BlendShape { Name = shapeName, Frames = new[] { frame } };
            }
            else
            {
                BlendFrame[] frames = next[index].Frames;
                if (frameWeight <= frames[frames.Length - 1].Weight)
                {
                    Debug.LogError("Mesh.AddBlendShapeFrame: frame weights must rise.");
                    return;
                }
                BlendFrame[] more = new BlendFrame[frames.Length + 1];
                frames.CopyTo(more, 0);
                more[frames.Length] = frame;
                next[index] = new BlendShape { Name = shapeName, Frames = more };
            }
            _blendShapes = next;
        }

        // Adds to `vertices`/`normals` the offsets of one shape at `weight` (0..100 for a single full frame):
        // interpolated between the frames around it, scaled from zero below the first.
        internal void ApplyBlendShape(int shapeIndex, float weight, Vector3[] vertices, Vector3[] normals)
        {
            BlendFrame[] frames = _blendShapes[shapeIndex].Frames;
            if (weight == 0f || frames.Length == 0)
            {
                return;
            }
            BlendFrame lo = null;
            BlendFrame hi = frames[0];
            for (int i = 0; i < frames.Length && weight > frames[i].Weight; i++)
            {
                lo = frames[i];
                hi = i + 1 < frames.Length ? frames[i + 1] : null;
            }
            if (hi == null)
            {
                // Past the last frame: extrapolate it.
                hi = lo;
                lo = frames.Length > 1 ? frames[frames.Length - 2] : null;
            }
            float loWeight = lo != null ? lo.Weight : 0f;
            float t = hi.Weight == loWeight ? 1f : (weight - loWeight) / (hi.Weight - loWeight);
            for (int v = 0; v < vertices.Length; v++)
            {
                Vector3 a = lo != null ? lo.DeltaVertices[v] : Vector3.zero;
                vertices[v] = vertices[v] + a + (hi.DeltaVertices[v] - a) * t;
                if (normals != null && normals.Length == vertices.Length && hi.DeltaNormals != null)
                {
                    Vector3 na = lo != null && lo.DeltaNormals != null ? lo.DeltaNormals[v] : Vector3.zero;
                    normals[v] = normals[v] + na + (hi.DeltaNormals[v] - na) * t;
                }
            }
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                _bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = _vertices[0];
            Vector3 max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            _bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Each vertex gets the area-weighted average of the normals of the triangles that use it.
        public void RecalculateNormals()
        {
            Vector3[] sum = new Vector3[_vertices.Length];
            foreach (int[] tris in _submeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i];
                    int b = tris[i + 1];
                    int c = tris[i + 2];
                    Vector3 n = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    sum[a] = sum[a] + n;
                    sum[b] = sum[b] + n;
                    sum[c] = sum[c] + n;
                }
            }
            for (int i = 0; i < sum.Length; i++)
            {
                sum[i] = sum[i].normalized;
            }
            _normals = sum;
        }

        public void Clear()
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _uv = new Vector2[0];
            _submeshes = new[] { new int[0] };
            _boneWeights = new BoneWeight[0];
            _blendShapes = new BlendShape[0];
            _bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        // A new mesh with the same content (MeshFilter.mesh, SkinnedMeshRenderer instances).
        internal Mesh Copy()
        {
            Mesh m = new Mesh();
            m.name = name;
            m._vertices = _vertices;
            m._normals = _normals;
            m._uv = _uv;
            m._submeshes = _submeshes;
            m._boneWeights = _boneWeights;
            m._bindposes = _bindposes;
            m._blendShapes = _blendShapes;
            m._bounds = _bounds;
            m._indexFormat = _indexFormat;
            return m;
        }

        // Used by SkinnedMeshRenderer.BakeMesh: writes the whole mesh at once.
        internal void SetBaked(Vector3[] vertices, Vector3[] normals, Vector2[] uv, int[][] submeshes)
        {
            _vertices = vertices;
            _normals = normals;
            _uv = uv;
            _boneWeights = new BoneWeight[0];
            _bindposes = new Matrix4x4[0];
            _blendShapes = new BlendShape[0];
            _submeshes = submeshes;
            RecalculateBounds();
        }

        internal Vector3[] RawVertices
        {
            get { return _vertices; }
        }

        internal Vector3[] RawNormals
        {
            get { return _normals; }
        }

        internal Vector2[] RawUv
        {
            get { return _uv; }
        }

        internal int[][] RawSubmeshes
        {
            get { return _submeshes; }
        }

        internal BoneWeight[] RawBoneWeights
        {
            get { return _boneWeights; }
        }

        internal Matrix4x4[] RawBindposes
        {
            get { return _bindposes; }
        }
    }
}
