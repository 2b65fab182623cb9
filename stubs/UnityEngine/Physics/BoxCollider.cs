// Stand-in for UnityEngine's BoxCollider: an oriented box (center, size) scaled by its Transform.
using System.Collections.Generic;

namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public Vector3 size { get; set; } = Vector3.one;

        internal override void AddShapes(List<PhysicsShape> shapes)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            Vector3 half = new Vector3(size.x * s.x, size.y * s.y, size.z * s.z) * 0.5f;
            shapes.Add(PhysicsShape.Box(t.TransformPoint(center), t.rotation, half));
        }
    }
}
