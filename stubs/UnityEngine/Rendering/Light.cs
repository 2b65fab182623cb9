// Stand-in for UnityEngine's Light: its settings are kept and given back. Nothing is lit.
namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows = LightShadows.None;
    }
}
