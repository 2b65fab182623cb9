// Stand-in for UnityEngine's Sprite: a rectangle of a texture with its pivot and pixels-per-unit.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        private Texture2D _texture;
        private Rect _rect;
        private Vector2 _pivot;
        private float _pixelsPerUnit = 100f;
        private Vector4 _border;

        private Sprite()
        {
        }

        public Texture2D texture
        {
            get { return _texture; }
        }

        public Rect rect
        {
            get { return _rect; }
        }

        public Rect textureRect
        {
            get { return _rect; }
        }

        // In pixels from the rectangle's bottom-left corner, as in Unity.
        public Vector2 pivot
        {
            get { return _pivot; }
        }

        public float pixelsPerUnit
        {
            get { return _pixelsPerUnit; }
        }

        public Vector4 border
        {
            get { return _border; }
        }

        // In world units, centred relative to the pivot.
        public Bounds bounds
        {
            get
            {
                float w = _rect.width / _pixelsPerUnit;
                float h = _rect.height / _pixelsPerUnit;
                Vector3 center = new Vector3((_rect.width * 0.5f - _pivot.x) / _pixelsPerUnit,
                    (_rect.height * 0.5f - _pivot.y) / _pixelsPerUnit, 0f);
                return new Bounds(center, new Vector3(w, h, 0f));
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f, Vector4.zero);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, Vector4.zero);
        }

        /// <summary>
        /// Both public Create overloads pass a zero border, so a sprite here never has one, unlike
        /// Unity, where Sprite.Create has an overload that takes a border.
        /// </summary>
        private static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, Vector4 border)
        {
            Sprite s = new Sprite();
            s._texture = texture;
            s._rect = rect;
            s._pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            s._pixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f;
            s._border = border;
            s.name = texture != null ? texture.name : "";
            return s;
        }
    }
}
