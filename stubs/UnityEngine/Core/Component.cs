// Stand-in for UnityEngine's Component: the part of a GameObject; gives its gameObject, transform, name, tag
// and forwards the component lookups to its GameObject.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;

        /// <summary>
        /// A component that sits on no GameObject gives a null transform here. In Unity every live
        /// component belongs to a GameObject, so its transform is never null that way.
        /// </summary>
        public Transform transform => _gameObject?.transform;

        /// <summary>
        /// With no GameObject, the name falls back to the object's own name. In Unity a component's
        /// name is always its GameObject's name.
        /// </summary>
        internal override string GetName() { return _gameObject != null ? _gameObject.name : base.GetName(); }

        internal override void SetName(string value)
        {
            if (_gameObject != null) _gameObject.name = value;
            else base.SetName(value);
        }

        public string tag
        {
            get { return _gameObject.tag; }
            set { _gameObject.tag = value; }
        }

        public bool CompareTag(string tag) { return _gameObject.CompareTag(tag); }

        public T GetComponent<T>() { return _gameObject.GetComponent<T>(); }

        public Component GetComponent(Type type) { return _gameObject.GetComponent(type); }

        public Component GetComponent(string type) { return _gameObject.GetComponent(type); }

        public bool TryGetComponent<T>(out T component) { return _gameObject.TryGetComponent(out component); }

        public bool TryGetComponent(Type type, out Component component) { return _gameObject.TryGetComponent(type, out component); }

        public T[] GetComponents<T>() { return _gameObject.GetComponents<T>(); }

        public Component[] GetComponents(Type type) { return _gameObject.GetComponents(type); }

        public void GetComponents<T>(List<T> results) { _gameObject.GetComponents(results); }

        public T GetComponentInChildren<T>() { return _gameObject.GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive) { return _gameObject.GetComponentInChildren<T>(includeInactive); }

        public Component GetComponentInChildren(Type type) { return _gameObject.GetComponentInChildren(type, false); }

        public Component GetComponentInChildren(Type type, bool includeInactive) { return _gameObject.GetComponentInChildren(type, includeInactive); }

        public T[] GetComponentsInChildren<T>() { return _gameObject.GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive) { return _gameObject.GetComponentsInChildren<T>(includeInactive); }

        public Component[] GetComponentsInChildren(Type type) { return _gameObject.GetComponentsInChildren(type, false); }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive) { return _gameObject.GetComponentsInChildren(type, includeInactive); }

        public T GetComponentInParent<T>() { return _gameObject.GetComponentInParent<T>(false); }

        public T GetComponentInParent<T>(bool includeInactive) { return _gameObject.GetComponentInParent<T>(includeInactive); }

        public Component GetComponentInParent(Type type) { return _gameObject.GetComponentInParent(type, false); }

        public T[] GetComponentsInParent<T>() { return _gameObject.GetComponentsInParent<T>(false); }

        public T[] GetComponentsInParent<T>(bool includeInactive) { return _gameObject.GetComponentsInParent<T>(includeInactive); }
    }
}
