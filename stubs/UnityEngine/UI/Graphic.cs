// Stand-in for UnityEngine.UI's Graphic, Text and Image: what they show (text, colour) is kept as set, for the host
// to read. Nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private Color _color = Color.white;

        public virtual Color color
        {
            get { return _color; }
            set { _color = value; }
        }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }
    }

    public class Text : Graphic
    {
        private string _text = "";

        public int fontSize = 14;

        public Font font;

        public TextAnchor alignment = TextAnchor.UpperLeft;

        public virtual string text
        {
            get { return _text; }
            set { _text = value ?? ""; }
        }
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }
}
