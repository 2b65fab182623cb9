using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Wavefront OBJ text and the number formats of the exportmesh landmarks. Numbers are written
    /// with the invariant culture, so every locale writes "0.5" and not "0,5".
    /// </summary>
    internal static class ObjExport
    {
        /// <summary>"x y z" with four decimals.</summary>
        internal static string V(Vector3 v)
        {
            return F(v.x) + " " + F(v.y) + " " + F(v.z);
        }

        /// <summary>The x axis negated: Unity is left-handed, OBJ viewers are right-handed.</summary>
        internal static Vector3 Mirror(Vector3 v)
        {
            return new Vector3(-v.x, v.y, v.z);
        }

        /// <summary>
        /// One object: v lines, vn lines, vt lines only when there is one UV per vertex, and one
        /// group of faces per submesh. Mirroring flips the winding, so each triangle is written
        /// in reverse order to keep its front face outside.
        /// </summary>
        internal static string Obj(string objectName, Vector3[] verts, Vector3[] normals, Vector2[] uvs, List<int[]> faces)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("# FennoTia exportmesh\n");
            sb.Append("o ").Append(objectName).Append('\n');
            foreach (Vector3 v in verts)
                sb.Append("v ").Append(V(v)).Append('\n');
            bool hasNormals = normals != null && normals.Length == verts.Length;
            if (hasNormals)
                foreach (Vector3 n in normals)
                    sb.Append("vn ").Append(V(n)).Append('\n');
            bool hasUvs = uvs != null && uvs.Length == verts.Length;
            if (hasUvs)
                foreach (Vector2 uv in uvs)
                    sb.Append("vt ").Append(F(uv.x)).Append(' ').Append(F(uv.y)).Append('\n');
            for (int s = 0; s < faces.Count; s++)
            {
                sb.Append("g ").Append(objectName).Append("_sub").Append(s).Append('\n');
                int[] tris = faces[s];
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    sb.Append('f');
                    // OBJ indices are 1-based.
                    for (int k = 2; k >= 0; k--)
                        sb.Append(' ').Append(Corner(tris[i + k] + 1, hasUvs, hasNormals));
                    sb.Append('\n');
                }
            }
            return sb.ToString();
        }

        /// <summary>"label: N, min (..) max (..) centre (..)", or "label: 0" for an empty set.</summary>
        internal static string BoxLine(string label, IEnumerable<Vector3> points)
        {
            int count = 0;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            foreach (Vector3 p in points)
            {
                if (count == 0) { min = p; max = p; }
                else
                {
                    min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
                    max = new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
                }
                count++;
            }
            if (count == 0) return label + ": 0";
            return label + ": " + count + ", min (" + V(min) + ") max (" + V(max) + ") centre (" + V((min + max) * 0.5f) + ")";
        }

        private static string Corner(int index, bool uv, bool normal)
        {
            string i = index.ToString(CultureInfo.InvariantCulture);
            if (uv && normal) return i + "/" + i + "/" + i;
            if (uv) return i + "/" + i;
            if (normal) return i + "//" + i;
            return i;
        }

        private static string F(float f)
        {
            // Values that round to zero from below would print "-0".
            string s = f.ToString("0.####", CultureInfo.InvariantCulture);
            return s == "-0" ? "0" : s;
        }
    }
}
