// Stand-in helper for UnityEngine's physics: one convex piece of a collider in world space (a point, segment, box or
// triangle core grown by a radius) with the closest-point, distance, ray and sweep tests that the queries use.
using System;

namespace UnityEngine
{
    internal enum ShapeKind
    {
        Point,
        Segment,
        Box,
        Triangle
    }

    internal struct PhysicsShape
    {
        public ShapeKind Kind;
        public Vector3 A;        // point; segment start; box centre; triangle corner
        public Vector3 B;        // segment end; triangle corner
        public Vector3 C;        // triangle corner
        public Vector3 AxisX;    // box axes (unit length)
        public Vector3 AxisY;
        public Vector3 AxisZ;
        public Vector3 Half;     // box half extents along its axes
        public float Radius;     // the core grown by this much (spheres and capsules)

        public static PhysicsShape Sphere(Vector3 center, float radius)
        {
            return new PhysicsShape { Kind = ShapeKind.Point, A = center, Radius = radius };
        }

        public static PhysicsShape Capsule(Vector3 a, Vector3 b, float radius)
        {
            return new PhysicsShape { Kind = ShapeKind.Segment, A = a, B = b, Radius = radius };
        }

        public static PhysicsShape Box(Vector3 center, Quaternion rotation, Vector3 half)
        {
            return new PhysicsShape
            {
                Kind = ShapeKind.Box,
                A = center,
                AxisX = rotation * Vector3.right,
                AxisY = rotation * Vector3.up,
                AxisZ = rotation * Vector3.forward,
                Half = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z))
            };
        }

        public static PhysicsShape Triangle(Vector3 a, Vector3 b, Vector3 c)
        {
            return new PhysicsShape { Kind = ShapeKind.Triangle, A = a, B = b, C = c };
        }

        public Vector3 Center
        {
            get
            {
                switch (Kind)
                {
                    case ShapeKind.Segment: return (A + B) * 0.5f;
                    case ShapeKind.Triangle: return (A + B + C) * (1f / 3f);
                    default: return A;
                }
            }
        }

        // The corners of the core (used for the ground test and the bounds).
        public Vector3[] Corners()
        {
            switch (Kind)
            {
                case ShapeKind.Point: return new[] { A };
                case ShapeKind.Segment: return new[] { A, B };
                case ShapeKind.Triangle: return new[] { A, B, C };
                default:
                    var corners = new Vector3[8];
                    for (int i = 0; i < 8; i++)
                    {
                        corners[i] = A + AxisX * ((i & 1) == 0 ? -Half.x : Half.x)
                            + AxisY * ((i & 2) == 0 ? -Half.y : Half.y)
                            + AxisZ * ((i & 4) == 0 ? -Half.z : Half.z);
                    }
                    return corners;
            }
        }

        public Vector3 ClosestOnCore(Vector3 p)
        {
            switch (Kind)
            {
                case ShapeKind.Point:
                    return A;
                case ShapeKind.Segment:
                {
                    Vector3 ab = B - A;
                    float len2 = Vector3.Dot(ab, ab);
                    if (len2 < 1e-12f) return A;
                    float t = Math.Clamp(Vector3.Dot(p - A, ab) / len2, 0f, 1f);
                    return A + ab * t;
                }
                case ShapeKind.Box:
                {
                    Vector3 d = p - A;
                    float x = Math.Clamp(Vector3.Dot(d, AxisX), -Half.x, Half.x);
                    float y = Math.Clamp(Vector3.Dot(d, AxisY), -Half.y, Half.y);
                    float z = Math.Clamp(Vector3.Dot(d, AxisZ), -Half.z, Half.z);
                    return A + AxisX * x + AxisY * y + AxisZ * z;
                }
                default:
                    return ClosestOnTriangle(p, A, B, C);
            }
        }

        // The point of the shape nearest to p (p itself when inside).
        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 core = ClosestOnCore(p);
            Vector3 d = p - core;
            float m = d.magnitude;
            return m <= Radius ? p : core + d * (Radius / m);
        }

        // Distance from p to the shape's surface, 0 inside.
        public float Distance(Vector3 p)
        {
            return Math.Max(0f, (p - ClosestOnCore(p)).magnitude - Radius);
        }

        // Gap between two shapes (<= 0 when they touch), by alternating projections between the convex cores.
        public static float Distance(PhysicsShape s, PhysicsShape t)
        {
            Vector3 x = s.Center;
            Vector3 y = t.ClosestOnCore(x);
            x = s.ClosestOnCore(y);
            for (int i = 0; i < 200; i++)
            {
                Vector3 ny = t.ClosestOnCore(x);
                Vector3 nx = s.ClosestOnCore(ny);
                bool settled = (ny - y).sqrMagnitude < 1e-14f && (nx - x).sqrMagnitude < 1e-14f;
                x = nx;
                y = ny;
                if (settled) break;
            }
            y = t.ClosestOnCore(x);
            return (x - y).magnitude - s.Radius - t.Radius;
        }

        // Sweeps a sphere of castRadius (0: a ray) from origin along the unit dir. initial: it overlaps at the start.
        public bool Cast(Vector3 origin, Vector3 dir, float maxDistance, float castRadius,
            out float distance, out Vector3 point, out Vector3 normal, out bool initial)
        {
            distance = 0f;
            point = Vector3.zero;
            normal = -dir;
            initial = false;
            float r = Radius + castRadius;
            if (r <= 0f && Kind == ShapeKind.Box) return RayBox(origin, dir, maxDistance, ref distance, ref point, ref normal, ref initial);
            if (r <= 0f && Kind == ShapeKind.Triangle) return RayTriangle(origin, dir, maxDistance, ref distance, ref point, ref normal);
            if (Kind == ShapeKind.Point)
            {
                Vector3 m = origin - A;
                float b = Vector3.Dot(m, dir);
                float c = Vector3.Dot(m, m) - r * r;
                if (c <= 0f)
                {
                    initial = true;
                    return true;
                }
                float disc = b * b - c;
                if (b > 0f || disc < 0f) return false;
                float t = -b - (float)Math.Sqrt(disc);
                if (t > maxDistance) return false;
                distance = Math.Max(0f, t);
                Vector3 at = origin + dir * distance;
                normal = (at - A).normalized;
                point = A + normal * Radius;
                return true;
            }
            // Conservative advancement: the gap to a convex shape never shrinks faster than the distance moved.
            float gap = (origin - ClosestOnCore(origin)).magnitude - r;
            if (gap <= 0f)
            {
                initial = true;
                return true;
            }
            float travelled = 0f;
            for (int i = 0; i < 512; i++)
            {
                if (gap < 1e-4f)
                {
                    distance = travelled;
                    Vector3 at = origin + dir * travelled;
                    Vector3 core = ClosestOnCore(at);
                    Vector3 away = at - core;
                    normal = away.sqrMagnitude > 1e-12f ? away.normalized : -dir;
                    point = core + normal * Radius;
                    return true;
                }
                travelled += gap;
                if (travelled > maxDistance) return false;
                Vector3 next = origin + dir * travelled;
                float nextGap = (next - ClosestOnCore(next)).magnitude - r;
                // A convex gap that did not shrink only grows from here on.
                if (nextGap >= gap) return false;
                gap = nextGap;
            }
            return false;
        }

        private bool RayBox(Vector3 origin, Vector3 dir, float maxDistance,
            ref float distance, ref Vector3 point, ref Vector3 normal, ref bool initial)
        {
            Vector3 rel = origin - A;
            float tMin = float.NegativeInfinity;
            float tMax = float.PositiveInfinity;
            Vector3 hitNormal = -dir;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = i == 0 ? AxisX : i == 1 ? AxisY : AxisZ;
                float h = i == 0 ? Half.x : i == 1 ? Half.y : Half.z;
                float o = Vector3.Dot(rel, axis);
                float d = Vector3.Dot(dir, axis);
                if (Math.Abs(d) < 1e-9f)
                {
                    if (Math.Abs(o) > h) return false;
                    continue;
                }
                float t1 = (-h - o) / d;
                float t2 = (h - o) / d;
                float enter = Math.Min(t1, t2);
                float exit = Math.Max(t1, t2);
                if (enter > tMin)
                {
                    tMin = enter;
                    hitNormal = d > 0f ? -axis : axis;
                }
                tMax = Math.Min(tMax, exit);
            }
            if (tMin > tMax || tMax < 0f) return false;
            // A ray that starts inside the box is reported here as a hit flagged initial with
            // distance 0. Unity's Physics.Raycast does not detect colliders that contain its
            // origin.
            if (tMin < 0f)
            {
                initial = true;
                return true;
            }
            if (tMin > maxDistance) return false;
            distance = tMin;
            point = origin + dir * tMin;
            normal = hitNormal;
            return true;
        }

        /// <summary>
        /// This hits the triangle from either side and turns the normal to face the ray. Unity's
        /// raycasts skip back faces of mesh colliders unless Physics.queriesHitBackfaces is set.
        /// </summary>
        private bool RayTriangle(Vector3 origin, Vector3 dir, float maxDistance,
            ref float distance, ref Vector3 point, ref Vector3 normal)
        {
            Vector3 e1 = B - A;
            Vector3 e2 = C - A;
            Vector3 pv = Vector3.Cross(dir, e2);
            float det = Vector3.Dot(e1, pv);
            if (Math.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 tv = origin - A;
            float u = Vector3.Dot(tv, pv) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 qv = Vector3.Cross(tv, e1);
            float v = Vector3.Dot(dir, qv) * inv;
            if (v < 0f || u + v > 1f) return false;
            float t = Vector3.Dot(e2, qv) * inv;
            if (t < 0f || t > maxDistance) return false;
            distance = t;
            point = origin + dir * t;
            Vector3 n = Vector3.Cross(e1, e2).normalized;
            normal = Vector3.Dot(n, dir) > 0f ? -n : n;
            return true;
        }

        private static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a;
            Vector3 ac = c - a;
            Vector3 ap = p - a;
            float d1 = Vector3.Dot(ab, ap);
            float d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp);
            float d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp);
            float d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            {
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            }
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }
}
