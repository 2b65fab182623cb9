// Stand-in for UnityEngine.Events: UnityAction and UnityEvent, whose listeners are really added and invoked in order.
using System;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        // A delegate is immutable, so a listener added during Invoke does not disturb that call. Runtime listeners
        // are not copied with the object that holds the event, as in Unity.
        [NonSerialized]
        private UnityAction _listeners;

        public void AddListener(UnityAction call)
        {
            _listeners += call;
        }

        public void Invoke()
        {
            _listeners?.Invoke();
        }
    }
}
