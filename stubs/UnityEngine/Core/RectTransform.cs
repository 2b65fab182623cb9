// Stand-in for UnityEngine's RectTransform: a Transform with anchors, pivot, anchored position and size
// delta; offsets and the rect follow from them and the parent's rect.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _anchoredPosition;
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);

        public RectTransform()
        {
        }

        public Vector2 anchorMin
        {
            get { return _anchorMin; }
            set { _anchorMin = value; }
        }

        public Vector2 anchorMax
        {
            get { return _anchorMax; }
            set { _anchorMax = value; }
        }

        // The pivot's offset from the anchor reference point.
        public Vector2 anchoredPosition
        {
            get { return _anchoredPosition; }
            set { _anchoredPosition = value; }
        }

        // The size beyond the distance between the anchors.
        public Vector2 sizeDelta
        {
            get { return _sizeDelta; }
            set { _sizeDelta = value; }
        }

        public Vector2 pivot
        {
            get { return _pivot; }
            set { _pivot = value; }
        }

        // The lower left corner relative to the lower left anchor.
        public Vector2 offsetMin
        {
            get { return _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot); }
            set
            {
                Vector2 change = value - offsetMin;
                _sizeDelta -= change;
                _anchoredPosition += Vector2.Scale(change, Vector2.one - _pivot);
            }
        }

        // The upper right corner relative to the upper right anchor.
        public Vector2 offsetMax
        {
            get { return _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot); }
            set
            {
                Vector2 change = value - offsetMax;
                _sizeDelta += change;
                _anchoredPosition += Vector2.Scale(change, _pivot);
            }
        }

        // In local space, with the pivot at the origin; the size spans the anchors within the parent's
        // rect plus sizeDelta (a RectTransform without a rect parent is sizeDelta big).
        public Rect rect
        {
            get
            {
                Vector2 size = _sizeDelta;
                if (_parent is RectTransform p)
                {
                    Vector2 parentSize = p.rect.size;
                    size += Vector2.Scale(parentSize, _anchorMax - _anchorMin);
                }
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }
    }
}
