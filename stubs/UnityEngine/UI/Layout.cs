// Stand-in for UnityEngine.UI's layout and presentation components (layout groups, LayoutElement,
// ContentSizeFitter, ScrollRect, CanvasScaler, GraphicRaycaster, Mask, RectMask2D, Shadow, Outline) and
// UnityEngine's RectOffset: plain data, kept as set. No layout pass runs; a scroll rect keeps its normalised
// position and reports changes.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    [Serializable]
    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int horizontal
        {
            get { return left + right; }
        }

        public int vertical
        {
            get { return top + bottom; }
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment = TextAnchor.UpperLeft;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true;
        public bool childForceExpandHeight = true;
        public bool childControlWidth = true;
        public bool childControlHeight = true;
        public bool childScaleWidth;
        public bool childScaleHeight;
        public bool reverseArrangement;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner
        {
            UpperLeft = 0,
            UpperRight = 1,
            LowerLeft = 2,
            LowerRight = 3
        }

        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        public enum Constraint
        {
            Flexible = 0,
            FixedColumnCount = 1,
            FixedRowCount = 2
        }

        public Vector2 cellSize = new Vector2(100f, 100f);
        public Vector2 spacing = Vector2.zero;
        public Corner startCorner = Corner.UpperLeft;
        public Axis startAxis = Axis.Horizontal;
        public Constraint constraint = Constraint.Flexible;
        public int constraintCount = 2;
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout;
        public float minWidth = -1f;
        public float minHeight = -1f;
        public float preferredWidth = -1f;
        public float preferredHeight = -1f;
        public float flexibleWidth = -1f;
        public float flexibleHeight = -1f;
        public int layoutPriority = 1;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            MinSize = 1,
            PreferredSize = 2
        }

        public FitMode horizontalFit = FitMode.Unconstrained;
        public FitMode verticalFit = FitMode.Unconstrained;
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2
        }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        private Vector2 _normalizedPosition = new Vector2(0f, 1f);

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float elasticity = 0.1f;
        public bool inertia = true;
        public float decelerationRate = 0.135f;
        public float scrollSensitivity = 1f;
        public Scrollbar horizontalScrollbar;
        public Scrollbar verticalScrollbar;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();

        // (0, 1) is the top left; each axis 0..1. The scrollbars follow.
        public Vector2 normalizedPosition
        {
            get { return _normalizedPosition; }
            set
            {
                Vector2 v = new Vector2(Math.Clamp(value.x, 0f, 1f), Math.Clamp(value.y, 0f, 1f));
                if (v == _normalizedPosition)
                {
                    return;
                }
                _normalizedPosition = v;
                if (horizontalScrollbar != null)
                {
                    horizontalScrollbar.SetValueWithoutNotify(v.x);
                }
                if (verticalScrollbar != null)
                {
                    verticalScrollbar.SetValueWithoutNotify(v.y);
                }
                onValueChanged.Invoke(v);
            }
        }

        public float horizontalNormalizedPosition
        {
            get { return _normalizedPosition.x; }
            set { normalizedPosition = new Vector2(value, _normalizedPosition.y); }
        }

        public float verticalNormalizedPosition
        {
            get { return _normalizedPosition.y; }
            set { normalizedPosition = new Vector2(_normalizedPosition.x, value); }
        }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0,
            Expand = 1,
            Shrink = 2
        }

        public ScaleMode uiScaleMode = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight;
        public float scaleFactor = 1f;
        public float referencePixelsPerUnit = 100f;
    }

    public class GraphicRaycaster : BaseRaycaster
    {
        public bool ignoreReversedGraphics = true;
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic = true;
    }

    public class RectMask2D : UIBehaviour
    {
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
        public bool useGraphicAlpha = true;
    }

    public class Outline : Shadow
    {
    }
}
