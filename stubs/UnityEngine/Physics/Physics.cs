// Stand-in for UnityEngine's Physics: geometric queries over the enabled colliders of active GameObjects
// (found with Object.FindObjectsByType<Collider>, so Instantiate copies count too), layer masks and triggers as Unity
// filters them, and Simulate(step), which moves non-kinematic Rigidbodies by their velocity, gravity and damping.
// The terrain is a ground surface whose height the game stand-in gives through the stand-in-only GroundHeight
// (x, z -> y; null: no ground). Queries whose mask includes the "terrain" layer hit it from above. Such a hit reports
// a shared ground collider: a GroundCollider on a "Terrain" GameObject (layer terrain, DontDestroyOnLoad) made on the
// first ground hit; it has no shape of its own, so only the height function decides ground hits.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        private const int TerrainLayer = 11;
        private const float Touch = 1e-4f;

        private static GroundCollider _ground;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool queriesHitTriggers { get; set; } = true;

        // Stand-in only: the ground height at (x, z), provided by the game stand-in; null means no ground.
        public static Func<float, float, float> GroundHeight;

        // The collider reported for ground hits.
        internal sealed class GroundCollider : Collider
        {
        }

        // ---- rays ----

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false).Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return First(Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Hits come back nearest first, with at most one per collider, because Sweep sorts
            // them. Unity leaves the order of RaycastAll results undefined, so code that relies on
            // this order works here but not in Unity.
            return Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // When results is too short, the nearest hits are the ones kept, since Sweep has
            // already sorted them. Unity's RaycastNonAlloc neither sorts its hits nor chooses
            // which of them fit.
            return Fill(Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), results);
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Linecast(start, end, out RaycastHit _, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return First(Sweep(start, d, 0f, d.magnitude, layerMask, queryTriggerInteraction, false), out hitInfo);
        }

        // ---- sphere sweeps (a sphere overlapping at the start is not reported, except by SphereCastAll at distance 0) ----

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return First(Sweep(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        }

        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCast(ray.origin, radius, ray.direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Sweep(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        }

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        // ---- overlaps ----

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlap(PhysicsShape.Sphere(position, radius), layerMask, queryTriggerInteraction, false).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = Overlap(PhysicsShape.Sphere(position, radius), layerMask, queryTriggerInteraction, false);
            int count = Math.Min(found.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = found[i];
            return count;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents)
        {
            return OverlapBox(center, halfExtents, Quaternion.identity);
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlap(PhysicsShape.Box(center, orientation, halfExtents), layerMask, queryTriggerInteraction, false).ToArray();
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlap(PhysicsShape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction, false).ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlap(PhysicsShape.Sphere(position, radius), layerMask, queryTriggerInteraction, true).Count > 0;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlap(PhysicsShape.Capsule(start, end, radius), layerMask, queryTriggerInteraction, true).Count > 0;
        }

        // Transforms are read at query time, so there is nothing to sync.
        public static void SyncTransforms()
        {
        }

        // ---- simulation ----

        // Moves every non-kinematic Rigidbody on an active object by its velocity (gravity and linear damping applied
        // first); a body whose colliders (or, without colliders, whose pivot) would end below the ground is lifted
        // onto it and loses its downward speed.
        public static void Simulate(float step)
        {
            // Unlike Unity, only the ground stops a body: it passes through other colliders and
            // other bodies, and its rotation is never changed because only the position is
            // written.
            var shapes = new List<PhysicsShape>();
            foreach (Rigidbody body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                if (body == null || body.isKinematic || !body.gameObject.activeInHierarchy) continue;
                Vector3 v = body.linearVelocity;
                if (body.useGravity) v += gravity * step;
                if (body.linearDamping > 0f) v *= 1f / (1f + body.linearDamping * step);
                Transform t = body.transform;
                t.position = t.position + v * step;
                Func<float, float, float> ground = GroundHeight;
                if (ground != null)
                {
                    shapes.Clear();
                    foreach (Collider c in body.GetComponentsInChildren<Collider>())
                    {
                        if (c != null && c.enabled && !c.isTrigger && c.attachedRigidbody == body) c.AddShapes(shapes);
                    }
                    Vector3 p = t.position;
                    float gap = shapes.Count > 0 ? GroundGap(shapes) : p.y - ground(p.x, p.z);
                    if (gap < 0f)
                    {
                        t.position = new Vector3(p.x, p.y - gap, p.z);
                        if (v.y < 0f) v = new Vector3(v.x, 0f, v.z);
                    }
                }
                body.linearVelocity = v;
            }
        }

        // ---- the queries' core ----

        private static bool HitsTriggers(QueryTriggerInteraction q)
        {
            return q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        }

        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            bool triggers = HitsTriggers(q);
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (c == null || !c.enabled || c is GroundCollider) continue;
                if (c.isTrigger && !triggers) continue;
                GameObject go = c.gameObject;
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                list.Add(c);
            }
            return list;
        }

        private static bool UsesGround(int layerMask)
        {
            return GroundHeight != null && (layerMask & (1 << TerrainLayer)) != 0;
        }

        private static Collider Ground()
        {
            if (_ground == null)
            {
                var go = new GameObject("Terrain");
                go.layer = TerrainLayer;
                Object.DontDestroyOnLoad(go);
                _ground = go.AddComponent<GroundCollider>();
            }
            return _ground;
        }

        // All hits of a ray (radius 0) or sphere sweep, one per collider, nearest first.
        private static List<RaycastHit> Sweep(Vector3 origin, Vector3 direction, float radius, float maxDistance,
            int layerMask, QueryTriggerInteraction q, bool keepInitial)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-9f || maxDistance < 0f) return hits;
            Vector3 dir = direction / length;
            var shapes = new List<PhysicsShape>();
            foreach (Collider c in Candidates(layerMask, q))
            {
                shapes.Clear();
                c.AddShapes(shapes);
                bool found = false;
                RaycastHit best = default;
                foreach (PhysicsShape shape in shapes)
                {
                    if (!shape.Cast(origin, dir, maxDistance, radius, out float d, out Vector3 p, out Vector3 n, out bool initial)) continue;
                    // A ray from inside a shape does not hit it; a sweep reports it only when asked (distance 0).
                    if (initial && (radius <= 0f || !keepInitial)) continue;
                    if (!found || d < best.distance)
                    {
                        best = new RaycastHit(c, p, n, d);
                        found = true;
                    }
                }
                if (found) hits.Add(best);
            }
            if (UsesGround(layerMask) && GroundCast(origin, dir, radius, maxDistance, out float gd, out Vector3 gp, out Vector3 gn))
            {
                hits.Add(new RaycastHit(Ground(), gp, gn, gd));
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // Colliders touching the query shape; stopAtFirst for the Check* queries.
        private static List<Collider> Overlap(PhysicsShape query, int layerMask, QueryTriggerInteraction q, bool stopAtFirst)
        {
            var found = new List<Collider>();
            var shapes = new List<PhysicsShape>();
            foreach (Collider c in Candidates(layerMask, q))
            {
                shapes.Clear();
                c.AddShapes(shapes);
                foreach (PhysicsShape shape in shapes)
                {
                    if (PhysicsShape.Distance(query, shape) > Touch) continue;
                    found.Add(c);
                    if (stopAtFirst) return found;
                    break;
                }
            }
            if (UsesGround(layerMask) && GroundGap(new List<PhysicsShape> { query }) <= Touch) found.Add(Ground());
            return found;
        }

        // The lowest height of the shapes' corners (less their radius) above the ground there; negative when below.
        private static float GroundGap(List<PhysicsShape> shapes)
        {
            Func<float, float, float> ground = GroundHeight;
            float gap = float.PositiveInfinity;
            foreach (PhysicsShape shape in shapes)
            {
                foreach (Vector3 c in shape.Corners())
                {
                    gap = Math.Min(gap, c.y - shape.Radius - ground(c.x, c.z));
                }
            }
            return gap;
        }

        // A ray or sphere sweep against the ground from above. Steps never skip a crossing while the ground's slope
        // stays under 1 (45 degrees); the crossing is then narrowed by halving.
        private static bool GroundCast(Vector3 origin, Vector3 dir, float radius, float maxDistance,
            out float distance, out Vector3 point, out Vector3 normal)
        {
            Func<float, float, float> ground = GroundHeight;
            distance = 0f;
            point = Vector3.zero;
            normal = Vector3.up;
            // Ground farther along the ray than 10000 is never hit, even when maxDistance is
            // infinite, whereas Unity's terrain would be.
            float limit = Math.Min(maxDistance, 10000f);
            float Gap(float t)
            {
                Vector3 p = origin + dir * t;
                return p.y - radius - ground(p.x, p.z);
            }
            float rate = Math.Abs(dir.y) + (float)Math.Sqrt(dir.x * dir.x + dir.z * dir.z);
            float at = 0f;
            float gap = Gap(0f);
            // Starting under the ground, or on it and not heading into it, is no hit.
            if (gap < 0f) return false;
            if (gap <= Touch && Gap(Math.Min(1e-3f, limit)) >= gap) return false;
            bool hit = gap <= Touch;
            // A ray that skims just above the ground moves in steps as short as 0.01, so the
            // search can run out of its 20000 steps and report no hit. Unity would still find the
            // crossing.
            for (int i = 0; i < 20000 && !hit; i++)
            {
                if (at >= limit) return false;
                float next = Math.Min(limit, at + Math.Max(gap / rate, 0.01f));
                float nextGap = Gap(next);
                if (nextGap <= Touch)
                {
                    float low = at;
                    float high = next;
                    for (int k = 0; k < 40; k++)
                    {
                        float mid = (low + high) * 0.5f;
                        if (Gap(mid) > Touch) low = mid;
                        else high = mid;
                    }
                    at = high;
                    hit = true;
                }
                else
                {
                    at = next;
                    gap = nextGap;
                }
            }
            if (!hit) return false;
            Vector3 center = origin + dir * at;
            const float e = 0.05f;
            float dx = (ground(center.x + e, center.z) - ground(center.x - e, center.z)) / (2f * e);
            float dz = (ground(center.x, center.z + e) - ground(center.x, center.z - e)) / (2f * e);
            distance = at;
            point = new Vector3(center.x, ground(center.x, center.z), center.z);
            // The normal comes from height differences 0.05 to each side, so it reflects the slope
            // averaged over 0.1 units. For example, ground(x, z) = 0.5x gives dx = 0.5 and a
            // normal of about (-0.447, 0.894, 0). Unity's terrain collider gives the normal of the
            // heightfield triangle that was hit.
            normal = new Vector3(-dx, 1f, -dz).normalized;
            return true;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }
    }
}
