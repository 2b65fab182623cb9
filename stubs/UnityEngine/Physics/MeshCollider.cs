// Stand-in for UnityEngine's MeshCollider: the triangles of sharedMesh in world space, or, when convex, the box
// that bounds its vertices.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public bool convex { get; set; }

        internal override void AddShapes(List<PhysicsShape> shapes)
        {
            Mesh mesh = sharedMesh;
            if (mesh == null) return;
            Vector3[] vertices = mesh.vertices;
            if (vertices == null || vertices.Length == 0) return;
            Transform t = transform;
            // The box around the vertices covers more than the convex hull that Unity builds for a
            // convex MeshCollider. Unless the mesh is itself a box, queries here hit empty space
            // near the box's corners and edges, where Unity would find no hull.
            if (convex)
            {
                Vector3 min = vertices[0];
                Vector3 max = vertices[0];
                foreach (Vector3 v in vertices)
                {
                    min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                    max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
                }
                Vector3 s = t.lossyScale;
                Vector3 half = (max - min) * 0.5f;
                shapes.Add(PhysicsShape.Box(t.TransformPoint((min + max) * 0.5f), t.rotation,
                    new Vector3(half.x * s.x, half.y * s.y, half.z * s.z)));
                return;
            }
            int[] triangles = mesh.triangles;
            if (triangles == null) return;
            var world = new Vector3[vertices.Length];
            for (int i = 0; i < vertices.Length; i++) world[i] = t.TransformPoint(vertices[i]);
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = world[triangles[i]];
                Vector3 b = world[triangles[i + 1]];
                Vector3 c = world[triangles[i + 2]];
                // Degenerate triangles have no surface to hit.
                if (Vector3.Cross(b - a, c - a).sqrMagnitude < 1e-12f) continue;
                shapes.Add(PhysicsShape.Triangle(a, b, c));
            }
        }
    }
}
