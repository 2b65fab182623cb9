// Stand-in helper for Object.Instantiate: copies a GameObject hierarchy (each component a new object of its
// type with its fields copied, references into the copied hierarchy pointed at the copies) or a single object,
// then wakes the copies.
//
// Field rules, as Unity copies serialized data: [NonSerialized] fields and delegates keep what the copy's
// constructor gave them; references to Unity objects inside the hierarchy are remapped, others kept; arrays,
// List<T>, HashSet<T> and Dictionary<K,V> become new collections with their elements copied by these rules;
// structs are copied with their fields remapped; instances of [Serializable] classes (outside System) and of
// this assembly's own helper classes are copied deeply; any other object is shared with the original.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> _needsRemap = new Dictionary<Type, bool>();

        public static Object Clone(Object original, Transform parent, bool worldStays, bool hasPose, Vector3 position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return ClonePlain(original);

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject copy = CreateShell(source, map, pairs);
            foreach (KeyValuePair<Component, Component> pair in pairs) CopyComponent(pair.Key, pair.Value, map);
            copy.name = source.name + "(Clone)";

            Transform t = copy.transform;
            if (parent != null)
            {
                t._parent = parent;
                parent._children.Add(t);
            }
            if (hasPose)
            {
                t.rotation = rotation;
                t.position = position;
            }
            else if (parent == null || worldStays)
            {
                t.rotation = source.transform.rotation;
                t.position = source.transform.position;
            }

            var behaviours = new List<MonoBehaviour>();
            foreach (KeyValuePair<Component, Component> pair in pairs)
            {
                if (pair.Value is MonoBehaviour mb)
                {
                    EngineLoop.Register(mb);
                    behaviours.Add(mb);
                }
            }
            GameObject.RunAwakeAndEnable(behaviours);

            return original is GameObject ? copy : (Object)map[original];
        }

        // The GameObjects and blank components of the copy, mapped from the originals.
        private static GameObject CreateShell(GameObject source, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(source.name);
            go._activeSelf = source._activeSelf;
            go.layer = source.layer;
            go.tag = source.tag;
            map[source] = go;
            foreach (Component c in source._components)
            {
                if (c._destroyed) continue;
                if (c is Transform st)
                {
                    if (st is RectTransform) go.ReplaceTransform(new RectTransform());
                    Transform tt = go.transform;
                    tt._localPosition = st._localPosition;
                    tt._localRotation = st._localRotation;
                    tt._localScale = st._localScale;
                    map[st] = tt;
                    pairs.Add(new KeyValuePair<Component, Component>(st, tt));
                    continue;
                }
                var copy = (Component)Object.CreateBlank(c.GetType());
                copy._gameObject = go;
                go._components.Add(copy);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in source.transform._children)
            {
                GameObject childCopy = CreateShell(child.gameObject, map, pairs);
                childCopy.transform._parent = go.transform;
                go.transform._children.Add(childCopy.transform);
            }
            return go;
        }

        private static void CopyComponent(Component source, Component copy, Dictionary<object, object> map)
        {
            if (source is Behaviour sb) ((Behaviour)copy)._enabled = sb._enabled;
            CopyFields(source, copy, source.GetType(), map);
        }

        private static Object ClonePlain(Object original)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            Object copy = Object.CreateBlank(original.GetType());
            map[original] = copy;
            copy.CopyObjectState(original);
            CopyFields(original, copy, original.GetType(), map);
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject so) so.SendLifecycle(true);
            return copy;
        }

        // The fields of the type and its bases, stopping at the engine's own base classes (whose state
        // is copied above by hand).
        private static void CopyFields(object source, object copy, Type type, Dictionary<object, object> map)
        {
            for (Type t = type; t != null && !IsEngineBase(t); t = t.BaseType)
            {
                foreach (FieldInfo f in FieldsOf(t))
                {
                    f.SetValue(copy, Remap(f.GetValue(source), map));
                }
            }
        }

        private static bool IsEngineBase(Type t)
        {
            return t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
                || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(ScriptableObject);
        }

        private static FieldInfo[] FieldsOf(Type t)
        {
            if (_fields.TryGetValue(t, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            foreach (FieldInfo f in t.GetFields(InstanceFields))
            {
                // This stub copies every instance field, private ones included, unless it is
                // [NonSerialized] or holds a delegate. Unity's Instantiate copies only serialized
                // fields, which are public fields and those marked [SerializeField], so in a Unity
                // copy every other private field keeps what the constructor and field initialisers
                // gave it.
                if (f.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                list.Add(f);
            }
            fields = list.ToArray();
            _fields[t] = fields;
            return fields;
        }

        private static object Remap(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (value is Object uo) return map.TryGetValue(uo, out object mapped) ? mapped : uo;
            Type t = value.GetType();
            if (!NeedsRemap(t)) return value;
            if (t.IsValueType)
            {
                object boxed = RuntimeHelpers.GetUninitializedObject(t);
                CopyStructFields(value, boxed, t, map);
                return boxed;
            }
            if (map.TryGetValue(value, out object done)) return done;
            if (value is Array array)
            {
                var arrayCopy = (Array)array.Clone();
                map[value] = arrayCopy;
                // An array of more than one dimension is only shallow-cloned here, so its elements
                // are shared with the original. Unity does not serialize such arrays, so in a
                // Unity copy the field keeps what the constructor gave it.
                if (array.Rank == 1 && NeedsRemap(t.GetElementType()))
                {
                    for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(Remap(array.GetValue(i), map), i);
                }
                return arrayCopy;
            }
            if (t.IsGenericType)
            {
                Type definition = t.GetGenericTypeDefinition();
                if (definition == typeof(List<>))
                {
                    var list = (IList)Activator.CreateInstance(t);
                    map[value] = list;
                    foreach (object e in (IList)value) list.Add(Remap(e, map));
                    return list;
                }
                // This stub copies the contents of a Dictionary and, below, of a HashSet. Unity
                // does not serialize either type, so in a Unity copy such a field keeps what the
                // copy's constructor gave it.
                if (definition == typeof(Dictionary<,>))
                {
                    object comparer = t.GetProperty("Comparer").GetValue(value);
                    var dict = (IDictionary)Activator.CreateInstance(t, comparer);
                    map[value] = dict;
                    foreach (DictionaryEntry e in (IDictionary)value) dict[Remap(e.Key, map)] = Remap(e.Value, map);
                    return dict;
                }
                if (definition == typeof(HashSet<>))
                {
                    object comparer = t.GetProperty("Comparer").GetValue(value);
                    object set = Activator.CreateInstance(t, comparer);
                    map[value] = set;
                    MethodInfo add = t.GetMethod("Add");
                    foreach (object e in (IEnumerable)value) add.Invoke(set, new[] { Remap(e, map) });
                    return set;
                }
            }
            if (IsDeepCopied(t))
            {
                object deep = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true)
                    : RuntimeHelpers.GetUninitializedObject(t);
                map[value] = deep;
                CopyFields(value, deep, t, map);
                return deep;
            }
            // This stub shares an instance of any other class with the original. Unity does not
            // copy a field whose class is not serializable, so in a Unity copy that field keeps
            // what the copy's constructor gave it.
            return value;
        }

        private static void CopyStructFields(object source, object boxedCopy, Type t, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in t.GetFields(InstanceFields))
            {
                object v = f.GetValue(source);
                f.SetValue(boxedCopy, f.IsDefined(typeof(NonSerializedAttribute), false) ? v : Remap(v, map));
            }
        }

        private static bool IsDeepCopied(Type t)
        {
            if (typeof(Delegate).IsAssignableFrom(t) || typeof(Object).IsAssignableFrom(t) || typeof(YieldInstruction).IsAssignableFrom(t)) return false;
            if (t.Assembly == typeof(Object).Assembly) return true;
            string ns = t.Namespace ?? "";
            return t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly && ns != "System" && !ns.StartsWith("System.");
        }

        // Whether a value of this type can hold anything that the copy must change.
        private static bool NeedsRemap(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsPointer) return false;
            if (!t.IsValueType) return true;
            if (_needsRemap.TryGetValue(t, out bool needs)) return needs;
            _needsRemap[t] = false;    // a struct cannot contain itself
            needs = false;
            foreach (FieldInfo f in t.GetFields(InstanceFields))
            {
                if (NeedsRemap(f.FieldType))
                {
                    needs = true;
                    break;
                }
            }
            _needsRemap[t] = needs;
            return needs;
        }
    }
}
