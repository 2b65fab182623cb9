// Stand-in for UnityEngine.UI's Graphic, MaskableGraphic, Text, Image and RawImage: what they show (text, sprite,
// texture, colour, fill) is kept as set, for the host to read. Nothing is drawn.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private Color _color = Color.white;
        private Material _material;

        public bool raycastTarget = true;

        public virtual Color color
        {
            get { return _color; }
            set { _color = value; }
        }

        public virtual Material material
        {
            get { return _material; }
            set { _material = value; }
        }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        public CanvasRenderer canvasRenderer
        {
            get { return GetComponent<CanvasRenderer>(); }
        }

        // The nearest canvas at or above this graphic.
        public Canvas canvas
        {
            get { return GetComponentInParent<Canvas>(); }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable = true;
    }

    public class Text : MaskableGraphic
    {
        private string _text = "";

        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle = FontStyle.Normal;
        public TextAnchor alignment = TextAnchor.UpperLeft;
        public float lineSpacing = 1f;
        public bool supportRichText = true;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize = 10;
        public int resizeTextMaxSize = 40;
        public HorizontalWrapMode horizontalOverflow = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow = VerticalWrapMode.Truncate;

        public virtual string text
        {
            get { return _text; }
            set { _text = value ?? ""; }
        }
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        public enum FillMethod
        {
            Horizontal = 0,
            Vertical = 1,
            Radial90 = 2,
            Radial180 = 3,
            Radial360 = 4
        }

        private float _fillAmount = 1f;
        private Sprite _overrideSprite;

        public Sprite sprite;
        public Type type = Type.Simple;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public bool fillClockwise = true;
        public bool fillCenter = true;
        public bool preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;

        // The sprite shown: the override when there is one.
        public Sprite overrideSprite
        {
            get { return _overrideSprite != null ? _overrideSprite : sprite; }
            set { _overrideSprite = value; }
        }

        public float fillAmount
        {
            get { return _fillAmount; }
            set { _fillAmount = Math.Clamp(value, 0f, 1f); }
        }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }
}
