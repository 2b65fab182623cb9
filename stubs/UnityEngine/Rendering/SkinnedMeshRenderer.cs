// Stand-in for UnityEngine's SkinnedMeshRenderer: mesh, bones, root bone, bounds and blend-shape weights are kept;
// BakeMesh really skins the mesh (blend shapes, then bones * bind poses weighted per vertex).
using System;

namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer
    {
        private Mesh _sharedMesh;
        private Transform[] _bones = new Transform[0];
        private Bounds _localBounds;
        private bool _localBoundsSet;
        // Replaced, never changed in place.
        private float[] _blendWeights = new float[0];

        public Transform rootBone;
        public bool updateWhenOffscreen;
        /// <summary>
        /// Stored but never read: the skinning below always blends all four bone weights of every
        /// vertex, while Unity limits each vertex to one, two or four bones by this setting, with
        /// Auto following the project's quality settings.
        /// </summary>
        public SkinQuality quality = SkinQuality.Auto;

        public Mesh sharedMesh
        {
            get { return _sharedMesh; }
            set
            {
                _sharedMesh = value;
                if (!_localBoundsSet && value != null)
                {
                    _localBounds = value.bounds;
                }
            }
        }

        public Transform[] bones
        {
            get { return (Transform[])_bones.Clone(); }
            set { _bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        }

        // In the root bone's space (the renderer's own when it has none).
        public Bounds localBounds
        {
            get { return _localBounds; }
            set
            {
                _localBounds = value;
                _localBoundsSet = true;
            }
        }

        public float GetBlendShapeWeight(int index)
        {
            return index >= 0 && index < _blendWeights.Length ? _blendWeights[index] : 0f;
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0 || _sharedMesh == null || index >= _sharedMesh.blendShapeCount)
            {
                return;
            }
            float[] next = new float[Math.Max(_blendWeights.Length, index + 1)];
            _blendWeights.CopyTo(next, 0);
            next[index] = value;
            _blendWeights = next;
        }

        internal override Bounds WorldBounds()
        {
            if (_sharedMesh == null)
            {
                return base.WorldBounds();
            }
            if (updateWhenOffscreen)
            {
                Vector3[] world = Skin(out _);
                if (world.Length > 0)
                {
                    Vector3 min = world[0];
                    Vector3 max = world[0];
                    foreach (Vector3 v in world)
                    {
                        min = Vector3.Min(min, v);
                        max = Vector3.Max(max, v);
                    }
                    return new Bounds((min + max) * 0.5f, max - min);
                }
            }
            Transform space = rootBone != null ? rootBone : transform;
            return Transformed(_localBounds, space.localToWorldMatrix);
        }

        public void BakeMesh(Mesh mesh)
        {
            BakeMesh(mesh, false);
        }

        // The current pose into `mesh`, relative to this renderer: its position and rotation, and its scale too
        // when useScale is set.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null)
            {
                throw new ArgumentNullException(nameof(mesh));
            }
            if (_sharedMesh == null)
            {
                mesh.Clear();
                return;
            }
            Vector3[] vertices = Skin(out Vector3[] normals);
            Matrix4x4 toLocal = useScale
                ? transform.worldToLocalMatrix
                : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = toLocal.MultiplyPoint3x4(vertices[i]);
            }
            for (int i = 0; i < normals.Length; i++)
            {
                normals[i] = toLocal.MultiplyVector(normals[i]).normalized;
            }
            mesh.SetBaked(vertices, normals, (Vector2[])_sharedMesh.RawUv.Clone(), _sharedMesh.RawSubmeshes);
        }

        // World positions (and normals) of the mesh in the current pose.
        private Vector3[] Skin(out Vector3[] normals)
        {
            Mesh m = _sharedMesh;
            Vector3[] vertices = (Vector3[])m.RawVertices.Clone();
            normals = (Vector3[])m.RawNormals.Clone();
            for (int s = 0; s < m.blendShapeCount; s++)
            {
                float w = GetBlendShapeWeight(s);
                if (w != 0f)
                {
                    m.ApplyBlendShape(s, w, vertices, normals);
                }
            }
            BoneWeight[] weights = m.RawBoneWeights;
            Matrix4x4[] bindposes = m.RawBindposes;
            Matrix4x4 own = transform.localToWorldMatrix;
            bool skinned = weights.Length == vertices.Length && _bones.Length > 0;
            Matrix4x4[] skin = new Matrix4x4[_bones.Length];
            for (int b = 0; b < skin.Length; b++)
            {
                skin[b] = _bones[b] != null && b < bindposes.Length ? _bones[b].localToWorldMatrix * bindposes[b] : own;
            }
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 v = vertices[i];
                Vector3 n = i < normals.Length ? normals[i] : Vector3.zero;
                if (!skinned)
                {
                    vertices[i] = own.MultiplyPoint3x4(v);
                    if (i < normals.Length) normals[i] = own.MultiplyVector(n);
                    continue;
                }
                BoneWeight bw = weights[i];
                Vector3 pos = Vector3.zero;
                Vector3 nrm = Vector3.zero;
                float total = 0f;
                Accumulate(skin, bw.boneIndex0, bw.weight0, v, n, ref pos, ref nrm, ref total);
                Accumulate(skin, bw.boneIndex1, bw.weight1, v, n, ref pos, ref nrm, ref total);
                Accumulate(skin, bw.boneIndex2, bw.weight2, v, n, ref pos, ref nrm, ref total);
                Accumulate(skin, bw.boneIndex3, bw.weight3, v, n, ref pos, ref nrm, ref total);
                if (total <= 0f)
                {
                    pos = own.MultiplyPoint3x4(v);
                    nrm = own.MultiplyVector(n);
                }
                vertices[i] = pos;
                if (i < normals.Length) normals[i] = nrm;
            }
            return vertices;
        }

        private static void Accumulate(Matrix4x4[] skin, int bone, float weight, Vector3 v, Vector3 n,
            ref Vector3 pos, ref Vector3 nrm, ref float total)
        {
            if (weight == 0f || bone < 0 || bone >= skin.Length)
            {
                return;
            }
            pos = pos + skin[bone].MultiplyPoint3x4(v) * weight;
            nrm = nrm + skin[bone].MultiplyVector(n) * weight;
            total += weight;
        }
    }
}
