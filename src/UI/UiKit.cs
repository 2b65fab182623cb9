using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace FennoTia.UI
{
    /// <summary>Building blocks for the plug-in's screens, made with UnityEngine.UI under Jotunn's
    /// GUI canvases: rects, images, texts and buttons, placed by anchor and pivot.</summary>
    internal static class UiKit
    {
        /// <summary>An empty UI object under a parent.</summary>
        public static RectTransform NewRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>Fixed size at an anchor point of the parent: anchor and pivot in 0..1, position
        /// from the anchor in pixels.</summary>
        public static void Pin(RectTransform rt, Vector2 anchor, Vector2 pivot, float x, float y, float width, float height)
        {
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(width, height);
        }

        /// <summary>Fill the parent, less the insets.</summary>
        public static void Stretch(RectTransform rt, float left, float top, float right, float bottom)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>Pin from the parent's top-left corner, y counted downwards.</summary>
        public static void TopLeft(RectTransform rt, float x, float y, float width, float height)
        {
            Pin(rt, new Vector2(0f, 1f), new Vector2(0f, 1f), x, -y, width, height);
        }

        public static Image NewImage(RectTransform parent, string name, Color color)
        {
            Image image = NewRect(name, parent).gameObject.AddComponent<Image>();
            image.color = color;
            return image;
        }

        public static Text NewText(RectTransform parent, string name, string text, int fontSize, Color color)
        {
            Text label = NewRect(name, parent).gameObject.AddComponent<Text>();
            // A Text draws nothing without a font; the game's own font comes through Jotunn.
            label.font = GUIManager.Instance?.AveriaSerifBold;
            label.fontSize = fontSize;
            label.color = color;
            label.alignment = TextAnchor.UpperLeft;
            label.text = text;
            return label;
        }

        /// <summary>A button with a centred label; the background image takes the clicks.</summary>
        public static Button NewButton(RectTransform parent, string label, int fontSize, UnityAction onClick)
        {
            RectTransform rt = NewRect("Button " + label, parent);
            rt.gameObject.AddComponent<Image>().color = Palette.Button;
            Button button = rt.gameObject.AddComponent<Button>();
            button.onClick.AddListener(onClick);
            Text text = NewText(rt, "Label", label, fontSize, Palette.Beige);
            text.alignment = TextAnchor.MiddleCenter;
            Stretch(text.rectTransform, 4f, 2f, 4f, 2f);
            return button;
        }

        /// <summary>Colours a button as selected (or not) and sets whether it can be clicked.</summary>
        public static void Mark(Button button, bool selected, bool interactable = true)
        {
            button.interactable = interactable;
            Image bg = button.GetComponent<Image>();
            if (bg != null)
                bg.color = !interactable ? Palette.ButtonOff : selected ? Palette.ButtonOn : Palette.Button;
            Text text = button.GetComponentInChildren<Text>();
            if (text != null)
                text.color = interactable ? Palette.Beige : Palette.Grey;
        }

        /// <summary>Removes every child at once: hidden now, destroyed at the end of the frame.</summary>
        public static void Clear(RectTransform rt)
        {
            if (rt == null)
                return;
            for (int i = rt.childCount - 1; i >= 0; i--)
            {
                GameObject child = rt.GetChild(i).gameObject;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
        }

        /// <summary>Destroys a screen's root: hidden now, destroyed at the end of the frame.</summary>
        public static void Drop(RectTransform rt)
        {
            if (rt == null)
                return;
            rt.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(rt.gameObject);
        }
    }
}
