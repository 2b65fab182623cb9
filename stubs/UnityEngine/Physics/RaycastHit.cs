// Stand-in for UnityEngine's RaycastHit: what a ray or sweep hit (point, normal, distance, collider and its
// transform and attached rigidbody).
namespace UnityEngine
{
    /// <summary>
    /// Always the collider's own transform here; Unity gives the attached rigidbody's transform
    /// when there is one.
    /// </summary>
    public struct RaycastHit
    {
        private Vector3 _point;
        private Vector3 _normal;
        private float _distance;
        private Collider _collider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            _collider = collider;
            _point = point;
            _normal = normal;
            _distance = distance;
        }

        public Vector3 point
        {
            get => _point;
            set => _point = value;
        }

        public Vector3 normal
        {
            get => _normal;
            set => _normal = value;
        }

        public float distance
        {
            get => _distance;
            set => _distance = value;
        }

        public Collider collider => _collider;

        public Transform transform => _collider != null ? _collider.transform : null;

        public Rigidbody rigidbody => _collider != null ? _collider.attachedRigidbody : null;
    }
}
