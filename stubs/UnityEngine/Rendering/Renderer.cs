// Stand-in for UnityEngine's Renderer, MeshRenderer and MeshFilter: materials, property blocks and render settings
// are kept and given back; `materials`/`material` hand out this renderer's own copies; `bounds` is the mesh's box in
// world space. Nothing is drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private bool _enabled = true;
        private Material[] _materials = new Material[0];
        // The instance for which _materials are already its own copies (see `materials`); a copied renderer
        // therefore makes its own on first use.
        private int _ownMaterialsFor;
        // A snapshot of the last property block set (replaced, never changed in place).
        private PropertyStore _block;

        public bool forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder;

        public bool enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set { SetFirst(value); }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set
            {
                _materials = value != null ? (Material[])value.Clone() : new Material[0];
                _ownMaterialsFor = 0;
            }
        }

        public Material material
        {
            get
            {
                Material[] own = OwnMaterials();
                return own.Length > 0 ? own[0] : null;
            }
            set { SetFirst(value); }
        }

        // This renderer's own copies of its materials, made on first use, so changing them touches no other renderer.
        public Material[] materials
        {
            get { return (Material[])OwnMaterials().Clone(); }
            set { sharedMaterials = value; }
        }

        private void SetFirst(Material value)
        {
            Material[] next = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
            next[0] = value;
            _materials = next;
            _ownMaterialsFor = 0;
        }

        private Material[] OwnMaterials()
        {
            int id = GetInstanceID();
            if (_ownMaterialsFor != id)
            {
                Material[] own = new Material[_materials.Length];
                for (int i = 0; i < own.Length; i++)
                {
                    if (_materials[i] != null)
                    {
                        own[i] = new Material(_materials[i]);
                        own[i].name = _materials[i].name + " (Instance)";
                    }
                }
                _materials = own;
                _ownMaterialsFor = id;
            }
            return _materials;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = properties != null && !properties.isEmpty ? properties.Store.Clone() : null;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Store.Clear();
            if (_block != null)
            {
                dest.Store.CopyFrom(_block);
            }
        }

        public bool HasPropertyBlock()
        {
            return _block != null;
        }

        // The world-space box of what this renderer shows.
        public Bounds bounds
        {
            get { return WorldBounds(); }
        }

        internal virtual Bounds WorldBounds()
        {
            return new Bounds(transform.position, Vector3.zero);
        }

        // The axis-aligned world box around a local box placed by `m`.
        internal static Bounds Transformed(Bounds local, Matrix4x4 m)
        {
            Vector3 c = local.center;
            Vector3 e = local.extents;
            Vector3 min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            Vector3 max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3(c.x + ((i & 1) != 0 ? e.x : -e.x), c.y + ((i & 2) != 0 ? e.y : -e.y),
                    c.z + ((i & 4) != 0 ? e.z : -e.z));
                Vector3 w = m.MultiplyPoint3x4(corner);
                min = Vector3.Min(min, w);
                max = Vector3.Max(max, w);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null)
            {
                return base.WorldBounds();
            }
            return Transformed(mesh.bounds, transform.localToWorldMatrix);
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh _sharedMesh;
        // The instance for which _sharedMesh is already its own copy (see `mesh`).
        private int _ownMeshFor;

        public Mesh sharedMesh
        {
            get { return _sharedMesh; }
            set
            {
                _sharedMesh = value;
                _ownMeshFor = 0;
            }
        }

        // This filter's own copy of its mesh, made on first use.
        public Mesh mesh
        {
            get
            {
                int id = GetInstanceID();
                if (_ownMeshFor != id && _sharedMesh != null)
                {
                    Mesh copy = _sharedMesh.Copy();
                    copy.name = _sharedMesh.name + " Instance";
                    _sharedMesh = copy;
                    _ownMeshFor = id;
                }
                return _sharedMesh;
            }
            set { sharedMesh = value; }
        }
    }
}
