// Stand-in for UnityEngine's Collider: the base of the shapes that Physics queries find (through
// Object.FindObjectsByType, so Instantiate copies are found too); world pose from its Transform.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        // The nearest Rigidbody on this object or its parents.
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public Bounds bounds
        {
            get
            {
                var shapes = new List<PhysicsShape>();
                AddShapes(shapes);
                if (shapes.Count == 0) return new Bounds(transform.position, Vector3.zero);
                var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                foreach (PhysicsShape shape in shapes)
                {
                    foreach (Vector3 c in shape.Corners())
                    {
                        min = new Vector3(Math.Min(min.x, c.x - shape.Radius), Math.Min(min.y, c.y - shape.Radius), Math.Min(min.z, c.z - shape.Radius));
                        max = new Vector3(Math.Max(max.x, c.x + shape.Radius), Math.Max(max.y, c.y + shape.Radius), Math.Max(max.z, c.z + shape.Radius));
                    }
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        // The point on the collider nearest to position (position itself when inside).
        public Vector3 ClosestPoint(Vector3 position)
        {
            var shapes = new List<PhysicsShape>();
            AddShapes(shapes);
            Vector3 best = position;
            float bestDistance = float.PositiveInfinity;
            foreach (PhysicsShape shape in shapes)
            {
                Vector3 p = shape.ClosestPoint(position);
                float d = (p - position).sqrMagnitude;
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = p;
                }
            }
            return best;
        }

        // The collider's convex pieces in world space.
        internal virtual void AddShapes(List<PhysicsShape> shapes)
        {
        }

        internal static float MaxAbs(float a, float b)
        {
            return Math.Max(Math.Abs(a), Math.Abs(b));
        }
    }
}
