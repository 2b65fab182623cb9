// Stand-in for UnityEngine's GameObject: a named, layered, taggable node holding a Transform and components;
// activation drives the MonoBehaviour messages; CreatePrimitive builds the unit shapes.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // Every live GameObject, for FindObjectsByType.
        internal static readonly HashSet<GameObject> _all = new HashSet<GameObject>(ReferenceEqualityComparer.Instance);

        internal readonly List<Component> _components = new List<Component>();
        private Transform _transform;
        internal bool _activeSelf = true;
        private int _layer;
        private string _tag = "Untagged";
        internal bool _dontDestroyOnLoad;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t._gameObject = this;
            _transform = t;
            _components.Add(t);
            _all.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => _transform;

        public GameObject gameObject => this;

        public int layer
        {
            get { return _layer; }
            // Any int is stored here, while Unity logs an error for a layer outside 0 to 31.
            set { _layer = value; }
        }

        public string tag
        {
            get { return _tag; }
            // Any string is accepted here, while Unity throws when the tag is not defined in the
            // project's tag list.
            set { _tag = value; }
        }

        public bool CompareTag(string tag) { return _tag == tag; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (!_activeSelf) return false;
                Transform p = _transform._parent;
                return p == null || p._gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now) ActivationChanged(this, now);
        }

        // ---- components

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: '" + componentType + "' is not a component type that can be added (" + name + ").");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(_transform is RectTransform))
                {
                    var rect = new RectTransform();
                    ReplaceTransform(rect);
                    return rect;
                }
                Debug.LogError("Can't add component '" + componentType.Name + "' to " + name + " because such a component is already added to the game object!");
                return null;
            }
            // Only RequireComponent is honoured in this stub, while Unity also refuses a second
            // component of a type marked DisallowMultipleComponent.
            foreach (RequireComponent require in componentType.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type needed in require.Types)
                {
                    if (needed != null && !needed.IsAbstract && FindComponent(needed) == null) AddComponent(needed);
                }
            }
            var component = (Component)CreateBlank(componentType);
            Attach(component);
            return component;
        }

        // Joins a new component; a MonoBehaviour on an active object gets Awake and OnEnable at once.
        internal void Attach(Component component)
        {
            component._gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour mb)
            {
                EngineLoop.Register(mb);
                if (activeInHierarchy)
                {
                    mb.DoAwake();
                    if (!mb._destroyed && mb.enabled && activeInHierarchy) mb.DoEnable();
                }
            }
        }

        // Swaps the plain Transform for a RectTransform that keeps the pose, the parent and the children.
        internal void ReplaceTransform(RectTransform rect)
        {
            Transform old = _transform;
            rect._gameObject = this;
            rect._localPosition = old._localPosition;
            rect._localRotation = old._localRotation;
            rect._localScale = old._localScale;
            rect._parent = old._parent;
            if (old._parent != null)
            {
                int index = old._parent._children.IndexOf(old);
                old._parent._children[index] = rect;
            }
            foreach (Transform child in old._children)
            {
                child._parent = rect;
                rect._children.Add(child);
            }
            old._children.Clear();
            old._parent = null;
            _components[_components.IndexOf(old)] = rect;
            _transform = rect;
            old._destroyed = true;
        }

        internal Component FindComponent(Type type)
        {
            foreach (Component c in _components)
            {
                if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T GetComponent<T>()
        {
            // A type that is neither a Component nor an interface gives null in this stub, unlike
            // Unity, which throws an ArgumentException.
            return (T)(object)FindComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            return FindComponent(type);
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in _components)
            {
                Type t = c.GetType();
                if (t.Name == type || t.FullName == type) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = FindComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in _components)
            {
                if (c is T t) list.Add(t);
            }
            return list.ToArray();
        }

        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (Component c in _components)
            {
                if (type.IsInstanceOfType(c)) list.Add(c);
            }
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in _components)
            {
                if (c is T t) results.Add(t);
            }
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        }

        public Component GetComponentInChildren(Type type)
        {
            return GetComponentInChildren(type, false);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            CollectInChildren(this, type, includeInactive, includeInactive || activeInHierarchy, list, true);
            return list.Count > 0 ? list[0] : null;
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<Component>();
            CollectInChildren(this, typeof(T), includeInactive, includeInactive || activeInHierarchy, list, false);
            var result = new T[list.Count];
            for (int i = 0; i < list.Count; i++) result[i] = (T)(object)list[i];
            return result;
        }

        public Component[] GetComponentsInChildren(Type type)
        {
            return GetComponentsInChildren(type, false);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            CollectInChildren(this, type, includeInactive, includeInactive || activeInHierarchy, list, false);
            return list.ToArray();
        }

        // Depth first, the object itself first; inactive branches are skipped unless asked for.
        private static void CollectInChildren(GameObject go, Type type, bool includeInactive, bool active, List<Component> into, bool firstOnly)
        {
            if (!active) return;
            foreach (Component c in go._components)
            {
                if (!type.IsInstanceOfType(c)) continue;
                into.Add(c);
                if (firstOnly) return;
            }
            foreach (Transform child in go._transform._children)
            {
                GameObject g = child._gameObject;
                CollectInChildren(g, type, includeInactive, includeInactive || g._activeSelf, into, firstOnly);
                if (firstOnly && into.Count > 0) return;
            }
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            return (T)(object)GetComponentInParent(typeof(T), includeInactive);
        }

        public Component GetComponentInParent(Type type)
        {
            return GetComponentInParent(type, false);
        }

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t._parent)
            {
                GameObject g = t._gameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                Component c = g.FindComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInParent<T>()
        {
            return GetComponentsInParent<T>(false);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = _transform; t != null; t = t._parent)
            {
                GameObject g = t._gameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (Component c in g._components)
                {
                    if (c is T x) list.Add(x);
                }
            }
            return list.ToArray();
        }

        // ---- primitives

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = PrimitiveMeshes.Get(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            Material material = PrimitiveMeshes.DefaultMaterial();
            if (material != null) renderer.sharedMaterial = material;
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
            return go;
        }

        // ---- activation and destruction (shared with Transform, Object and ObjectCloner)

        // The MonoBehaviours under top whose objects changed state with it, parent first.
        private static void CollectBehaviours(GameObject top, List<MonoBehaviour> into)
        {
            foreach (Component c in top._components)
            {
                if (c is MonoBehaviour mb) into.Add(mb);
            }
            foreach (Transform child in top._transform._children)
            {
                if (child._gameObject._activeSelf) CollectBehaviours(child._gameObject, into);
            }
        }

        // Activation: Awake (first time) and OnEnable, in execution order; deactivation: OnDisable,
        // and the coroutines stop.
        internal static void ActivationChanged(GameObject top, bool active)
        {
            var behaviours = new List<MonoBehaviour>();
            CollectBehaviours(top, behaviours);
            if (active)
            {
                RunAwakeAndEnable(behaviours);
                return;
            }
            foreach (MonoBehaviour mb in behaviours)
            {
                mb.DoDisable();
                mb.StopAllCoroutines();
            }
        }

        internal static void RunAwakeAndEnable(List<MonoBehaviour> behaviours)
        {
            var ordered = new List<MonoBehaviour>(behaviours);
            EngineLoop.SortByOrder(ordered);
            foreach (MonoBehaviour mb in ordered)
            {
                if (mb._destroyed || !mb.gameObject.activeInHierarchy) continue;
                mb.DoAwake();
                if (!mb._destroyed && mb.enabled && mb.gameObject.activeInHierarchy) mb.DoEnable();
            }
        }

        private static void CollectAll(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go._transform._children) CollectAll(child._gameObject, into);
        }

        internal static void DestroyHierarchy(GameObject go)
        {
            var all = new List<GameObject>();
            CollectAll(go, all);
            foreach (GameObject g in all)
            {
                if (g._destroyed || !g.activeInHierarchy) continue;
                foreach (Component c in g._components.ToArray())
                {
                    if (c is MonoBehaviour mb) mb.DoDisable();
                }
            }
            foreach (GameObject g in all)
            {
                if (g._destroyed) continue;
                foreach (Component c in g._components.ToArray())
                {
                    if (!(c is MonoBehaviour mb)) continue;
                    mb.StopAllCoroutines();
                    mb.DoDestroy();
                }
            }
            Transform t = go._transform;
            if (t._parent != null)
            {
                t._parent._children.Remove(t);
                t._parent = null;
            }
            foreach (GameObject g in all)
            {
                if (g._destroyed) continue;
                foreach (Component c in g._components) c._destroyed = true;
                g._destroyed = true;
                _all.Remove(g);
            }
            EngineLoop.MarkDirty();
        }

        internal static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                mb.DoDisable();
                mb.StopAllCoroutines();
                mb.DoDestroy();
                EngineLoop.MarkDirty();
            }
            if (c._gameObject != null) c._gameObject._components.Remove(c);
            c._destroyed = true;
        }
    }
}
