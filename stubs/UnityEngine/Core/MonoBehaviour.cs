// Stand-in for UnityEngine's MonoBehaviour: the messages (Awake, OnEnable, Start, Update, FixedUpdate,
// LateUpdate, OnDisable, OnDestroy) found by reflection as Unity finds them, and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity's MonoBehaviour also has StartCoroutine(string), StopCoroutine(string), Invoke,
    /// InvokeRepeating and CancelInvoke, which this stub lacks.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal MessageSet _messages;
        internal bool _awoken;
        internal bool _enableCalled;
        internal bool _started;
        internal bool _startQueued;
        internal long _seq;
        internal Action _update;
        internal Action _fixedUpdate;
        internal Action _lateUpdate;
        internal readonly List<Coroutine> _coroutines = new List<Coroutine>();

        internal MessageSet Messages => _messages ?? (_messages = MessageSet.For(GetType()));

        internal override void OnEnabledChanged()
        {
            if (!_awoken || _destroyed || _gameObject == null) return;
            if (_enabled && _gameObject.activeInHierarchy) DoEnable();
            else if (!_enabled) DoDisable();
        }

        internal void DoAwake()
        {
            if (_awoken) return;
            _awoken = true;
            Messages.Call(this, Messages.Awake);
        }

        internal void DoEnable()
        {
            if (_enableCalled) return;
            _enableCalled = true;
            Messages.Call(this, Messages.OnEnable);
            if (!_started && !_startQueued && !_destroyed)
            {
                _startQueued = true;
                EngineLoop.QueueStart(this);
            }
        }

        internal void DoDisable()
        {
            if (!_enableCalled) return;
            _enableCalled = false;
            Messages.Call(this, Messages.OnDisable);
        }

        internal void DoStart()
        {
            _started = true;
            if (Messages.Call(this, Messages.Start) is IEnumerator routine) StartCoroutine(routine);
        }

        internal void DoDestroy()
        {
            if (!_awoken) return;
            _awoken = false;
            Messages.Call(this, Messages.OnDestroy);
        }

        // ---- coroutines

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (_destroyed || _gameObject == null || !_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            _coroutines.Add(co);
            Coroutine.Start(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine._owner == this) routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine co in _coroutines.ToArray())
            {
                if (ReferenceEquals(co._routine, routine)) co.Stop();
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in _coroutines.ToArray()) co.Stop();
            _coroutines.Clear();
        }
    }

    // The messages of one MonoBehaviour (or ScriptableObject) type: the most derived parameterless method
    // of each name, any access, declared in the type or a base; and its [DefaultExecutionOrder].
    internal sealed class MessageSet
    {
        private static readonly Dictionary<Type, MessageSet> _cache = new Dictionary<Type, MessageSet>();

        public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy;
        public int Order;

        public static MessageSet For(Type type)
        {
            if (_cache.TryGetValue(type, out MessageSet set)) return set;
            set = new MessageSet
            {
                Awake = Find(type, "Awake"),
                OnEnable = Find(type, "OnEnable"),
                Start = Find(type, "Start"),
                Update = Find(type, "Update"),
                FixedUpdate = Find(type, "FixedUpdate"),
                LateUpdate = Find(type, "LateUpdate"),
                OnDisable = Find(type, "OnDisable"),
                OnDestroy = Find(type, "OnDestroy"),
                Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0
            };
            _cache[type] = set;
            return set;
        }

        private static MethodInfo Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m != null && !m.IsGenericMethodDefinition) return m;
            }
            return null;
        }

        // An exception in a message is logged, as Unity logs it, and the caller goes on.
        public object Call(object target, MethodInfo method)
        {
            if (method == null) return null;
            try
            {
                return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        public static Action Bind(object target, MethodInfo method)
        {
            if (method == null) return null;
            if (method.ReturnType == typeof(void)) return (Action)method.CreateDelegate(typeof(Action), target);
            return () => method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }
}
