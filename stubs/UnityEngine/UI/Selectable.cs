// Stand-in for UnityEngine.UI's Selectable and its controls (Button, Toggle, ToggleGroup, Slider, Scrollbar,
// InputField, Dropdown): their values are kept, clamped as in Unity, and changes raise their events. A click comes
// through the pointer handler (as the event system delivers it) and only acts on an active, interactable control.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float colorMultiplier;
        public float fadeDuration;

        public static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock
                {
                    normalColor = new Color(1f, 1f, 1f, 1f),
                    highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
                    pressedColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 1f),
                    selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
                    disabledColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 0.5019608f),
                    colorMultiplier = 1f,
                    fadeDuration = 0.1f
                };
            }
        }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
            SpriteSwap = 2,
            Animation = 3
        }

        private bool _interactable = true;

        public Graphic targetGraphic;
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors = ColorBlock.defaultColorBlock;

        public bool interactable
        {
            get { return _interactable; }
            set { _interactable = value; }
        }

        // Interactable itself and not switched off by a canvas group above it (up to one that ignores its parents).
        public virtual bool IsInteractable()
        {
            if (!_interactable)
            {
                return false;
            }
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    if (!group.interactable)
                    {
                        return false;
                    }
                    if (group.ignoreParentGroups)
                    {
                        break;
                    }
                }
            }
            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }

        internal bool Usable
        {
            get { return IsActive() && IsInteractable(); }
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            Press();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            Press();
        }

        private void Press()
        {
            if (Usable)
            {
                onClick.Invoke();
            }
        }
    }

    public class ToggleGroup : UIBehaviour
    {
        internal readonly List<Toggle> Toggles = new List<Toggle>();

        public bool allowSwitchOff;

        public bool AnyTogglesOn()
        {
            return Toggles.Exists(t => t != null && t.isOn);
        }

        // One toggle on turns the others of the group off.
        internal void TurnedOn(Toggle toggle)
        {
            foreach (Toggle other in Toggles.ToArray())
            {
                if (other != null && other != toggle && other.isOn)
                {
                    other.isOn = false;
                }
            }
        }
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool _isOn;
        private ToggleGroup _group;

        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get { return _isOn; }
            set { Set(value, true); }
        }

        public ToggleGroup group
        {
            get { return _group; }
            set
            {
                if (_group != null)
                {
                    _group.Toggles.Remove(this);
                }
                _group = value;
                if (_group != null)
                {
                    _group.Toggles.Add(this);
                    if (_isOn)
                    {
                        _group.TurnedOn(this);
                    }
                }
            }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            Set(value, false);
        }

        private void Set(bool value, bool notify)
        {
            if (_isOn == value)
            {
                return;
            }
            // The last toggle on in a group that may not be empty stays on.
            if (!value && _group != null && !_group.allowSwitchOff && notify && !_group.Toggles.Exists(t => t != this && t != null && t.isOn))
            {
                return;
            }
            _isOn = value;
            if (graphic != null)
            {
                graphic.enabled = value;
            }
            if (value && _group != null)
            {
                _group.TurnedOn(this);
            }
            if (notify)
            {
                onValueChanged.Invoke(value);
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            OnSubmit(eventData);
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (Usable)
            {
                isOn = !isOn;
            }
        }
    }

    public class Slider : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3
        }

        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float _minValue;
        private float _maxValue = 1f;
        private bool _wholeNumbers;
        private float _value;

        public Direction direction = Direction.LeftToRight;
        public RectTransform fillRect;
        public RectTransform handleRect;
        public SliderEvent onValueChanged = new SliderEvent();

        public float minValue
        {
            get { return _minValue; }
            set
            {
                _minValue = value;
                Set(_value, true);
            }
        }

        public float maxValue
        {
            get { return _maxValue; }
            set
            {
                _maxValue = value;
                Set(_value, true);
            }
        }

        public bool wholeNumbers
        {
            get { return _wholeNumbers; }
            set
            {
                _wholeNumbers = value;
                Set(_value, true);
            }
        }

        public float value
        {
            get { return _value; }
            set { Set(value, true); }
        }

        public float normalizedValue
        {
            get { return _maxValue == _minValue ? 0f : (_value - _minValue) / (_maxValue - _minValue); }
            set { this.value = _minValue + (_maxValue - _minValue) * Math.Clamp(value, 0f, 1f); }
        }

        public void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private void Set(float input, bool notify)
        {
            float v = Math.Clamp(input, Math.Min(_minValue, _maxValue), Math.Max(_minValue, _maxValue));
            if (_wholeNumbers)
            {
                v = (float)Math.Round(v);
            }
            if (v == _value)
            {
                return;
            }
            _value = v;
            if (notify)
            {
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3
        }

        [Serializable]
        public class ScrollEvent : UnityEvent<float>
        {
        }

        private float _value;
        private float _size = 0.2f;

        public int numberOfSteps;
        public Direction direction = Direction.LeftToRight;
        public RectTransform handleRect;
        public ScrollEvent onValueChanged = new ScrollEvent();

        // 0..1, snapped to the steps when there are any.
        public float value
        {
            get
            {
                if (numberOfSteps > 1)
                {
                    return (float)Math.Round(_value * (numberOfSteps - 1)) / (numberOfSteps - 1);
                }
                return _value;
            }
            set { Set(value, true); }
        }

        public float size
        {
            get { return _size; }
            set { _size = Math.Clamp(value, 0f, 1f); }
        }

        public void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private void Set(float input, bool notify)
        {
            float before = value;
            _value = Math.Clamp(input, 0f, 1f);
            if (notify && value != before)
            {
                onValueChanged.Invoke(value);
            }
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType
        {
            Standard = 0,
            Autocorrected = 1,
            IntegerNumber = 2,
            DecimalNumber = 3,
            Alphanumeric = 4,
            Name = 5,
            EmailAddress = 6,
            Password = 7,
            Pin = 8,
            Custom = 9
        }

        public enum LineType
        {
            SingleLine = 0,
            MultiLineSubmit = 1,
            MultiLineNewline = 2
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        private string _text = "";
        private bool _focused;

        public Text textComponent;
        public Graphic placeholder;
        public int characterLimit;
        public ContentType contentType = ContentType.Standard;
        public LineType lineType = LineType.SingleLine;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();

        // Cut to the character limit (and to one line when single-line); shown through the text component, with the
        // placeholder visible only while empty.
        public string text
        {
            get { return _text; }
            set { Set(value, true); }
        }

        public bool isFocused
        {
            get { return _focused; }
        }

        public void SetTextWithoutNotify(string input)
        {
            Set(input, false);
        }

        public void ActivateInputField()
        {
            if (Usable)
            {
                _focused = true;
            }
        }

        // Ends editing: the field loses focus and reports its text.
        public void DeactivateInputField()
        {
            if (!_focused)
            {
                return;
            }
            _focused = false;
            onEndEdit.Invoke(_text);
        }

        private void Set(string input, bool notify)
        {
            string v = input ?? "";
            if (lineType == LineType.SingleLine)
            {
                v = v.Replace("\r", "").Replace("\n", "");
            }
            if (characterLimit > 0 && v.Length > characterLimit)
            {
                v = v.Substring(0, characterLimit);
            }
            bool changed = v != _text;
            _text = v;
            if (textComponent != null)
            {
                textComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin
                    ? new string('*', v.Length) : v;
            }
            if (placeholder != null)
            {
                placeholder.enabled = v.Length == 0;
            }
            if (notify && changed)
            {
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public string text;
            public Sprite image;

            public OptionData()
            {
            }

            public OptionData(string text)
            {
                this.text = text;
            }

            public OptionData(string text, Sprite image)
            {
                this.text = text;
                this.image = image;
            }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        private List<OptionData> _options = new List<OptionData>();
        private int _value;

        public RectTransform template;
        public Text captionText;
        public Image captionImage;
        public Text itemText;
        public DropdownEvent onValueChanged = new DropdownEvent();

        public List<OptionData> options
        {
            get { return _options; }
            set
            {
                _options = value ?? new List<OptionData>();
                RefreshShownValue();
            }
        }

        public int value
        {
            get { return _value; }
            set { Set(value, true); }
        }

        public void SetValueWithoutNotify(int input)
        {
            Set(input, false);
        }

        private void Set(int input, bool notify)
        {
            int v = _options.Count == 0 ? 0 : Math.Clamp(input, 0, _options.Count - 1);
            if (v == _value)
            {
                return;
            }
            _value = v;
            RefreshShownValue();
            if (notify)
            {
                onValueChanged.Invoke(v);
            }
        }

        public void AddOptions(List<string> options)
        {
            foreach (string o in options)
            {
                _options.Add(new OptionData(o));
            }
            RefreshShownValue();
        }

        public void AddOptions(List<OptionData> options)
        {
            _options.AddRange(options);
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            _options.Clear();
            _value = 0;
            RefreshShownValue();
        }

        // The caption shows the chosen option.
        public void RefreshShownValue()
        {
            OptionData chosen = _value >= 0 && _value < _options.Count ? _options[_value] : null;
            if (captionText != null)
            {
                captionText.text = chosen != null ? chosen.text ?? "" : "";
            }
            if (captionImage != null)
            {
                captionImage.sprite = chosen != null ? chosen.image : null;
                captionImage.enabled = captionImage.sprite != null;
            }
        }
    }
}
