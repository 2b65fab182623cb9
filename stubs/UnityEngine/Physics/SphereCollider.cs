// Stand-in for UnityEngine's SphereCollider: a sphere (center, radius) scaled by the largest axis of its Transform.
using System.Collections.Generic;

namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public float radius { get; set; } = 0.5f;

        internal override void AddShapes(List<PhysicsShape> shapes)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            float scale = MaxAbs(MaxAbs(s.x, s.y), s.z);
            shapes.Add(PhysicsShape.Sphere(t.TransformPoint(center), radius * scale));
        }
    }
}
