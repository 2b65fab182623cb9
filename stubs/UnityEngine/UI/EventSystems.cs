// Stand-in for UnityEngine.EventSystems: the UI behaviour base, the event system (current, selection), pointer
// event data and the handler interfaces that the UI components answer. No input is polled: the host delivers
// clicks by calling the handlers.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface ISubmitHandler : IEventSystemHandler
    {
        void OnSubmit(BaseEventData eventData);
    }

    public abstract class AbstractEventData
    {
        private bool _used;

        public virtual bool used
        {
            get { return _used; }
        }

        public virtual void Use()
        {
            _used = true;
        }

        public virtual void Reset()
        {
            _used = false;
        }
    }

    public class BaseEventData : AbstractEventData
    {
        private readonly EventSystem _eventSystem;

        public BaseEventData(EventSystem eventSystem)
        {
            _eventSystem = eventSystem;
        }

        public GameObject selectedObject
        {
            get { return _eventSystem != null ? _eventSystem.currentSelectedGameObject : null; }
            set
            {
                if (_eventSystem != null)
                {
                    _eventSystem.SetSelectedGameObject(value);
                }
            }
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public InputButton button = InputButton.Left;
        public Vector2 position;
        public int clickCount = 1;
        public GameObject pointerPress;
        public GameObject pointerEnter;

        public PointerEventData(EventSystem eventSystem)
            : base(eventSystem)
        {
        }
    }

    public class EventSystem : UIBehaviour
    {
        private GameObject _selected;

        public GameObject firstSelectedGameObject;
        public bool sendNavigationEvents = true;

        // The most recently enabled event system.
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject
        {
            get { return _selected; }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            _selected = selected;
        }

        private void OnEnable()
        {
            current = this;
        }

        private void OnDisable()
        {
            if (current == this)
            {
                current = null;
            }
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
    }

    public class StandaloneInputModule : BaseInputModule
    {
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
    }
}
