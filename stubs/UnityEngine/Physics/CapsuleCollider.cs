// Stand-in for UnityEngine's CapsuleCollider: a capsule (center, radius, height, direction 0/1/2 = X/Y/Z) scaled
// by its Transform (height by the axis scale, radius by the larger of the other two).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        public int direction { get; set; } = 1;

        internal override void AddShapes(List<PhysicsShape> shapes)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float axisScale = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
            float sideScale = direction == 0 ? MaxAbs(s.y, s.z) : direction == 2 ? MaxAbs(s.x, s.y) : MaxAbs(s.x, s.z);
            float r = radius * sideScale;
            float halfLine = Math.Max(0f, Math.Max(height * 0.5f * Math.Abs(axisScale), r) - r);
            Vector3 c = t.TransformPoint(center);
            Vector3 worldAxis = t.rotation * axis;
            shapes.Add(PhysicsShape.Capsule(c - worldAxis * halfLine, c + worldAxis * halfLine, r));
        }
    }
}
