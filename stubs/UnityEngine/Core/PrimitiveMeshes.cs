// Stand-in helper for GameObject.CreatePrimitive: the shared unit meshes (cube, sphere, capsule, cylinder,
// plane, quad) built once each, and the shared default material.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PrimitiveMeshes
    {
        private static readonly Dictionary<PrimitiveType, Mesh> _meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material _defaultMaterial;

        public static Material DefaultMaterial()
        {
            if (_defaultMaterial == null)
            {
                Shader shader = Shader.Find("Standard");
                if (shader == null) return null;
                _defaultMaterial = new Material(shader) { name = "Default-Material" };
            }
            return _defaultMaterial;
        }

        public static Mesh Get(PrimitiveType type)
        {
            if (_meshes.TryGetValue(type, out Mesh cached) && cached != null) return cached;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            Vector3 facing = Vector3.zero;   // zero: outward from the centre (closed shapes)
            switch (type)
            {
                case PrimitiveType.Cube:
                    Box(vertices, triangles);
                    break;
                case PrimitiveType.Sphere:
                    Revolve(vertices, triangles, SphereProfile(0f, 0f, 180f));
                    break;
                case PrimitiveType.Capsule:
                    var capsule = SphereProfile(0.5f, 0f, 90f);
                    capsule.AddRange(SphereProfile(-0.5f, 90f, 180f));
                    Revolve(vertices, triangles, capsule);
                    break;
                case PrimitiveType.Cylinder:
                    Revolve(vertices, triangles, new List<Vector2>
                    {
                        new Vector2(0f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, -1f), new Vector2(0f, -1f)
                    });
                    break;
                case PrimitiveType.Plane:
                    Grid(vertices, triangles, 10f, 10);
                    facing = Vector3.up;
                    break;
                default:
                    vertices.AddRange(new[]
                    {
                        new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                        new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f)
                    });
                    triangles.AddRange(new[] { 0, 2, 1, 2, 3, 1 });
                    facing = Vector3.back;
                    break;
            }
            FaceOutward(vertices, triangles, facing);
            // Only positions and triangles are filled in, with normals and bounds worked out from
            // them; Unity's built-in primitive meshes also carry UV coordinates, which these
            // meshes lack.
            var mesh = new Mesh { name = type.ToString() };
            mesh.vertices = vertices.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _meshes[type] = mesh;
            return mesh;
        }

        // Unity's winding: a triangle is seen from the side where (b - a) x (c - a) points.
        private static void FaceOutward(List<Vector3> v, List<int> tri, Vector3 facing)
        {
            for (int i = 0; i < tri.Count; i += 3)
            {
                Vector3 a = v[tri[i]], b = v[tri[i + 1]], c = v[tri[i + 2]];
                Vector3 outward = facing == Vector3.zero ? (a + b + c) / 3f : facing;
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) < 0f)
                {
                    int keep = tri[i + 1];
                    tri[i + 1] = tri[i + 2];
                    tri[i + 2] = keep;
                }
            }
        }

        private static void Box(List<Vector3> v, List<int> tri)
        {
            Vector3[] normals = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
            foreach (Vector3 n in normals)
            {
                Vector3 u = Math.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 w = Vector3.Cross(u, n);
                int start = v.Count;
                Vector3 c = n * 0.5f;
                v.Add(c - u * 0.5f - w * 0.5f);
                v.Add(c - u * 0.5f + w * 0.5f);
                v.Add(c + u * 0.5f + w * 0.5f);
                v.Add(c + u * 0.5f - w * 0.5f);
                tri.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
        }

        // Profile points (x = radius, y = height) of a half-circle of radius 0.5 from one polar angle
        // to another, lifted by yOffset.
        private static List<Vector2> SphereProfile(float yOffset, float fromDeg, float toDeg)
        {
            const int steps = 8;
            var points = new List<Vector2>();
            for (int i = 0; i <= steps; i++)
            {
                float a = (fromDeg + (toDeg - fromDeg) * i / steps) * Mathf.Deg2Rad;
                points.Add(new Vector2(0.5f * (float)Math.Sin(a), 0.5f * (float)Math.Cos(a) + yOffset));
            }
            return points;
        }

        private static void Revolve(List<Vector3> v, List<int> tri, List<Vector2> profile)
        {
            const int segments = 24;
            for (int p = 0; p < profile.Count; p++)
            {
                for (int s = 0; s <= segments; s++)
                {
                    float a = s * 2f * Mathf.PI / segments;
                    v.Add(new Vector3(profile[p].x * (float)Math.Cos(a), profile[p].y, profile[p].x * (float)Math.Sin(a)));
                }
            }
            int row = segments + 1;
            for (int p = 0; p < profile.Count - 1; p++)
            {
                for (int s = 0; s < segments; s++)
                {
                    int i0 = p * row + s, i1 = i0 + 1, j0 = i0 + row, j1 = j0 + 1;
                    if (profile[p].x > 0f) tri.AddRange(new[] { i0, j0, i1 });
                    if (profile[p + 1].x > 0f) tri.AddRange(new[] { i1, j0, j1 });
                }
            }
        }

        private static void Grid(List<Vector3> v, List<int> tri, float size, int cells)
        {
            for (int z = 0; z <= cells; z++)
            {
                for (int x = 0; x <= cells; x++)
                {
                    v.Add(new Vector3(size * ((float)x / cells - 0.5f), 0f, size * ((float)z / cells - 0.5f)));
                }
            }
            int row = cells + 1;
            for (int z = 0; z < cells; z++)
            {
                for (int x = 0; x < cells; x++)
                {
                    int i = z * row + x;
                    tri.AddRange(new[] { i, i + row, i + 1, i + 1, i + row, i + row + 1 });
                }
            }
        }
    }
}
