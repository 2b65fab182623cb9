// Stand-in for UnityEngine.Object: instance ids, names, Unity's null (a destroyed object equals null),
// deferred Destroy, Instantiate (copies through ObjectCloner) and the scene lookups.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private static readonly List<Object> _pendingDestroy = new List<Object>();
        private static readonly List<KeyValuePair<Object, double>> _timedDestroy = new List<KeyValuePair<Object, double>>();

        private int _instanceId;
        private string _name = "";
        internal bool _destroyed;
        private bool _destroyQueued;

        public Object()
        {
            _instanceId = Interlocked.Increment(ref _nextId);
        }

        public string name
        {
            // A destroyed object still gives its name here, whereas Unity throws a
            // MissingReferenceException when the name of a destroyed object is read.
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() { return _name; }

        internal virtual void SetName(string value) { _name = value; }

        public int GetInstanceID() { return _instanceId; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        public override int GetHashCode() { return _instanceId; }

        public override bool Equals(object other)
        {
            if (other is Object o) return ReferenceEquals(this, o);
            return other == null && _destroyed;
        }

        // Unity's null: a destroyed object compares equal to null and converts to false.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null;
            bool yNull = y is null;
            if (xNull && yNull) return true;
            if (yNull) return x._destroyed;
            if (xNull) return y._destroyed;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public static implicit operator bool(Object exists) { return !(exists is null) && !exists._destroyed; }

        // ---- creation helpers shared by AddComponent, CreateInstance and Instantiate

        // A new object of the given type: its parameterless constructor when it has one (so field
        // initialisers run), otherwise a blank object with an id of its own.
        internal static Object CreateBlank(Type type)
        {
            if (type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                return (Object)Activator.CreateInstance(type, true);
            }
            var o = (Object)RuntimeHelpers.GetUninitializedObject(type);
            o._instanceId = Interlocked.Increment(ref _nextId);
            o._name = "";
            return o;
        }

        internal void CopyObjectState(Object source)
        {
            _name = source._name;
        }

        // ---- Destroy

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            if (t > 0f)
            {
                _timedDestroy.Add(new KeyValuePair<Object, double>(obj, Time.timeAsDouble + t));
                return;
            }
            if (obj._destroyQueued) return;
            obj._destroyQueued = true;
            _pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyNow(obj);
        }

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, whereas Unity refuses to destroy an asset
        /// and logs an error unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            DestroyNow(obj);
        }

        // End of frame: the timed destroys that are due join the pending ones, then all are destroyed
        // (including any that OnDestroy handlers queue meanwhile).
        internal static void ProcessPendingDestroys()
        {
            double now = Time.timeAsDouble;
            for (int i = 0; i < _timedDestroy.Count; i++)
            {
                if (_timedDestroy[i].Value > now) continue;
                Object o = _timedDestroy[i].Key;
                _timedDestroy.RemoveAt(i--);
                if (!o._destroyQueued && !o._destroyed)
                {
                    o._destroyQueued = true;
                    _pendingDestroy.Add(o);
                }
            }
            while (_pendingDestroy.Count > 0)
            {
                Object[] batch = _pendingDestroy.ToArray();
                _pendingDestroy.Clear();
                foreach (Object o in batch)
                {
                    o._destroyQueued = false;
                    DestroyNow(o);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            if (obj is GameObject go)
            {
                GameObject.DestroyHierarchy(go);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            }
            else if (obj is Component c)
            {
                GameObject.DestroyComponent(c);
            }
            else
            {
                if (obj is ScriptableObject so) so.SendLifecycle(false);
                obj._destroyed = true;
            }
        }

        // ---- Instantiate

        public static Object Instantiate(Object original)
        {
            return ObjectCloner.Clone(original, null, false, false, Vector3.zero, Quaternion.identity);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return ObjectCloner.Clone(original, parent, false, false, Vector3.zero, Quaternion.identity);
        }

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return ObjectCloner.Clone(original, parent, instantiateInWorldSpace, false, Vector3.zero, Quaternion.identity);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return ObjectCloner.Clone(original, null, false, true, position, rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return ObjectCloner.Clone(original, parent, false, true, position, rotation);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)ObjectCloner.Clone(original, null, false, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)ObjectCloner.Clone(original, parent, false, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)ObjectCloner.Clone(original, parent, worldPositionStays, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)ObjectCloner.Clone(original, null, false, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)ObjectCloner.Clone(original, parent, false, true, position, rotation);
        }

        // ---- scene

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._dontDestroyOnLoad = true;
        }

        // Live objects of the type on active GameObjects (components, or GameObjects themselves), found by
        // walking the active branches down from the scene roots.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject._all)
            {
                if (go.transform._parent == null && go._activeSelf && !go._destroyed) Collect(go, found);
            }
            if (sortMode == FindObjectsSortMode.InstanceID)
            {
                found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            }
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> found) where T : Object
        {
            if (go is T g) found.Add(g);
            foreach (Component c in go._components)
            {
                if (c is T t && !c._destroyed) found.Add(t);
            }
            foreach (Transform child in go.transform._children)
            {
                if (child._gameObject._activeSelf) Collect(child._gameObject, found);
            }
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsByType<T>(FindObjectsSortMode.InstanceID);
            return all.Length > 0 ? all[0] : null;
        }
    }
}
