// Stand-in for UnityEngine's Canvas: the root that UI hangs under (it brings its RectTransform). Nothing is drawn.
namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
    }
}
