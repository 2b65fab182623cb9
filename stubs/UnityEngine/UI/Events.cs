// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent(s) whose listeners are really added,
// removed and invoked in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        // Replaced on every change, so a listener added or removed during Invoke does not disturb that call.
        // Runtime listeners are not copied with the object that holds the event, as in Unity.
        [NonSerialized]
        private Delegate[] _listeners = new Delegate[0];

        internal Delegate[] Listeners
        {
            get { return _listeners; }
        }

        internal void Add(Delegate call)
        {
            if (call == null)
            {
                return;
            }
            Delegate[] next = new Delegate[_listeners.Length + 1];
            _listeners.CopyTo(next, 0);
            next[_listeners.Length] = call;
            _listeners = next;
        }

        // Removes every registration of this delegate (same method and target).
        internal void Remove(Delegate call)
        {
            List<Delegate> next = new List<Delegate>(_listeners);
            next.RemoveAll(d => d.Equals(call));
            _listeners = next.ToArray();
        }

        public void RemoveAllListeners()
        {
            _listeners = new Delegate[0];
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            Add(call);
        }

        public void RemoveListener(UnityAction call)
        {
            Remove(call);
        }

        public void Invoke()
        {
            foreach (Delegate d in Listeners)
            {
                ((UnityAction)d)();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call)
        {
            Add(call);
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            Remove(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in Listeners)
            {
                ((UnityAction<T0>)d)(arg0);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call)
        {
            Add(call);
        }

        public void RemoveListener(UnityAction<T0, T1> call)
        {
            Remove(call);
        }

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (Delegate d in Listeners)
            {
                ((UnityAction<T0, T1>)d)(arg0, arg1);
            }
        }
    }
}
