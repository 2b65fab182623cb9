// Stand-in for UnityEngine.UI's Selectable and Button: a button keeps whether it is interactable and its onClick
// event; the host clicks an active, interactable button by invoking onClick.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        private bool _interactable = true;

        public bool interactable
        {
            get { return _interactable; }
            set { _interactable = value; }
        }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}
