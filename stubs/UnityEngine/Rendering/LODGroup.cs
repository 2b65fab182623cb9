// Stand-in for UnityEngine's LODGroup and LOD: the levels and their renderers are kept as set.
namespace UnityEngine
{
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            fadeTransitionWidth = 0f;
            this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        // Replaced, never changed in place; each LOD's renderer array is copied in and out.
        private LOD[] _lods = new LOD[0];

        public Vector3 localReferencePoint;
        public float size = 1f;
        public LODFadeMode fadeMode = LODFadeMode.None;
        public bool enabled = true;

        public int lodCount
        {
            get { return _lods.Length; }
        }

        public LOD[] GetLODs()
        {
            return Copy(_lods);
        }

        public void SetLODs(LOD[] lods)
        {
            _lods = Copy(lods ?? new LOD[0]);
        }

        private static LOD[] Copy(LOD[] source)
        {
            LOD[] copy = new LOD[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                copy[i] = source[i];
                copy[i].renderers = source[i].renderers != null ? (Renderer[])source[i].renderers.Clone() : new Renderer[0];
            }
            return copy;
        }
    }
}
