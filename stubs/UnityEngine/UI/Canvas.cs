// Stand-in for UnityEngine's Canvas, CanvasGroup, CanvasRenderer, Font and the text enums: settings kept as set,
// nothing drawn. (RectTransform is the object model's.)
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1
    }

    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
        public bool overrideSorting;
        public bool pixelPerfect;
        public float scaleFactor = 1f;
        public float planeDistance = 100f;
        public Camera worldCamera;

        // True when no canvas above this one.
        public bool isRootCanvas
        {
            get
            {
                Transform p = transform.parent;
                return p == null || p.GetComponentInParent<Canvas>() == null;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform p = transform.parent; p != null; p = p.parent)
                {
                    Canvas c = p.GetComponent<Canvas>();
                    if (c != null)
                    {
                        root = c;
                    }
                }
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public bool ignoreParentGroups;
    }

    public sealed class CanvasRenderer : Component
    {
        private float _alpha = 1f;

        public bool cull;

        public float GetAlpha()
        {
            return _alpha;
        }

        public void SetAlpha(float alpha)
        {
            _alpha = alpha;
        }
    }

    public sealed class Font : Object
    {
        private string[] _fontNames = new string[0];
        private int _fontSize = 16;

        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        public string[] fontNames
        {
            get { return (string[])_fontNames.Clone(); }
            set { _fontNames = value != null ? (string[])value.Clone() : new string[0]; }
        }

        public int fontSize
        {
            get { return _fontSize; }
        }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return CreateDynamicFontFromOSFont(new[] { fontname }, size);
        }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            Font font = new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "");
            font.fontNames = fontnames;
            font._fontSize = size;
            return font;
        }
    }
}
