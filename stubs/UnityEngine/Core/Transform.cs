// Stand-in for UnityEngine's Transform: the hierarchy (parent, children, Find by path) and the local and world
// pose with real math (world = parent's world * TRS(local)).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        internal Transform()
        {
        }

        // ---- hierarchy

        public Transform parent
        {
            get { return _parent; }
            set { SetParent(value, true); }
        }

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, _parent)) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("SetParent: '" + name + "' cannot be parented under its own child '" + parent.name + "'.");
                return;
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = _gameObject.activeInHierarchy;
            if (_parent != null) _parent._children.Remove(this);
            _parent = parent;
            if (parent != null) parent._children.Add(this);
            if (worldPositionStays)
            {
                Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(worldScale.x, parentScale.x), Div(worldScale.y, parentScale.y), Div(worldScale.z, parentScale.z));
                rotation = worldRotation;
                position = worldPosition;
            }
            // Only the activation change is reported here; Unity also sends
            // OnTransformParentChanged to the moved object and OnTransformChildrenChanged to the
            // old and new parents, which this stub never does.
            bool isActive = _gameObject.activeInHierarchy;
            if (wasActive != isActive) GameObject.ActivationChanged(_gameObject, isActive);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }

        public int childCount => _children.Count;

        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, whereas Unity
        /// throws a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) { return _children[index]; }

        public IEnumerator GetEnumerator() { return _children.ToArray().GetEnumerator(); }

        // A path of child names separated by '/'; each step looks at the direct children only.
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform child in current._children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (ReferenceEquals(t, parent)) return true;
            }
            return false;
        }

        // ---- local pose

        public Vector3 localPosition
        {
            get { return _localPosition; }
            set { _localPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return _localRotation; }
            set { _localRotation = value; }
        }

        public Vector3 localScale
        {
            get { return _localScale; }
            set { _localScale = value; }
        }

        public Vector3 localEulerAngles
        {
            get { return _localRotation.eulerAngles; }
            set { _localRotation = Quaternion.Euler(value); }
        }

        // ---- world pose

        public Vector3 position
        {
            get { return _parent == null ? _localPosition : _parent.TransformPoint(_localPosition); }
            set { _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? _localRotation : _parent.rotation * _localRotation; }
            set { _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        // The world scale along the object's own axes (exact without skew, as Unity's approximation).
        public Vector3 lossyScale
        {
            get
            {
                Quaternion r = rotation;
                return new Vector3(
                    Vector3.Dot(TransformVector(Vector3.right), r * Vector3.right),
                    Vector3.Dot(TransformVector(Vector3.up), r * Vector3.up),
                    Vector3.Dot(TransformVector(Vector3.forward), r * Vector3.forward));
            }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value); }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
            set { rotation = Quaternion.FromToRotation(Vector3.right, value); }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
            set { rotation = Quaternion.FromToRotation(Vector3.up, value); }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        // ---- conversions (applied link by link, so inverses are exact)

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = _localPosition + _localRotation * Vector3.Scale(_localScale, position);
            return _parent == null ? p : _parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = _parent == null ? position : _parent.InverseTransformPoint(position);
            return DivideByScale(Quaternion.Inverse(_localRotation) * (p - _localPosition));
        }

        public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }

        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = _localRotation * Vector3.Scale(_localScale, vector);
            return _parent == null ? v : _parent.TransformVector(v);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = _parent == null ? vector : _parent.InverseTransformVector(vector);
            return DivideByScale(Quaternion.Inverse(_localRotation) * v);
        }

        // ---- movement

        public void LookAt(Transform target)
        {
            LookAt(target.position, Vector3.up);
        }

        public void LookAt(Vector3 worldPosition)
        {
            LookAt(worldPosition, Vector3.up);
        }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 direction = worldPosition - position;
            if (direction.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(direction, worldUp);
        }

        private Vector3 DivideByScale(Vector3 v)
        {
            return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
        }

        private static float Div(float a, float b) { return b == 0f ? 0f : a / b; }
    }
}
