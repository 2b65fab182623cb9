/*
 * Pure helpers for staff models and their settings. They map mod item names to vanilla prefabs and
 * count submeshes. They take the long axis and validate and parse fit values. They also build a
 * box mesh, filter renderers by LOD level and whitelist visual component types. Nothing here holds
 * mutable state, so each function depends only on its arguments. BoxVertices and BoxTriangles
 * share one corner numbering and are meant to be used as a pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using UnityEngine;

namespace FennoTia.Spells
{
    internal static class StaffModelRules
    {
        internal const string OldFinewoodRecipe = "FineWood:8,Bronze:2,GreydwarfEye:4";
        internal const string FinewoodRecipe = "FineWood:8,Bronze:2,SurtlingCore:1";

        /// <summary>
        /// Any other name, including null, falls to the default and returns null.
        /// </summary>
        internal static string Prefab(string item)
        {
            switch (item)
            {
                case "TW_StaffWood": return "Staff_Wood";
                case "TW_StaffFinewood": return "Staff_Finewood";
                case "TW_StaffBarkwood": return "Staff_Barkwood";
                case "TW_StaffSilver": return "Staff_Silver";
                case "TW_StaffBlackmetal": return "Staff_Blackmetal";
                case "TW_StaffYggdrasil": return "Staff_Yggdrasil";
                case "TW_StaffAshwood": return "Staff_Ashwood";
                default: return null;
            }
        }

        /// <summary>
        /// Every other prefab, including null or an unknown name, counts as two submeshes.
        /// </summary>
        internal static int Submeshes(string prefab) =>
            prefab == "Staff_Wood" || prefab == "Staff_Finewood" ? 1 : 2;

        /// <summary>
        /// The model is used only when all three parts are present.
        /// </summary>
        internal static bool UseModel(bool bundle, bool prefab, bool palette) =>
            bundle && prefab && palette;

        /// <summary>Migrates only an unmodified pre-revision 3 Finewood recipe; custom and current
        /// recipes are never overwritten.</summary>
        internal static string MigrateRecipe(int revision, string value) =>
            revision < 3 && value == OldFinewoodRecipe ? FinewoodRecipe : value;

        /// <summary>The longest of the three axes after the attach scale, pointing toward the
        /// farther bound.</summary>
        internal static Vector3 LongAxis(Vector3 min, Vector3 max, Vector3 attachScale)
        {
            // Absolute scale values let a mirrored (negative) attach scale still measure length.
            // Example: min (-0.1,-0.2,0), max (0.1,1.5,0.05), scale (1,1,1) gives stretched
            // (0.2,1.7,0.05), so the y axis is chosen.
            Vector3 stretched = Vector3.Scale(max - min,
                new Vector3(Math.Abs(attachScale.x), Math.Abs(attachScale.y),
                    Math.Abs(attachScale.z)));
            // Ties go to x first, then y.
            int axis = stretched.x >= stretched.y && stretched.x >= stretched.z ? 0
                : stretched.y >= stretched.z ? 1 : 2;
            Vector3 rod = Vector3.zero;
            // The sign points to the bound farther from the origin; in the example |1.5| ≥ |-0.2|
            // gives (0,1,0), and equal distances give +1.
            rod[axis] = Math.Abs(max[axis]) >= Math.Abs(min[axis]) ? 1f : -1f;
            return rod;
        }

        /// <summary>
        /// Per-axis local scale that gives each world axis the length <paramref name="scale"/>.
        /// </summary>
        internal static Vector3 Compensation(Vector3 worldX, Vector3 worldY, Vector3 worldZ,
            float scale) => new Vector3(scale / worldX.magnitude, scale / worldY.magnitude,
                scale / worldZ.magnitude);

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Scale must be strictly positive; offset and rotation only need to be finite.
        /// </summary>
        internal static bool ValidFit(Vector3 offset, Vector3 rotation, float scale) =>
            Finite(scale) && scale > 0f && Finite(offset.x) && Finite(offset.y) && Finite(offset.z)
            && Finite(rotation.x) && Finite(rotation.y) && Finite(rotation.z);

        internal static Vector3[] BoxVertices(Vector3 center, Vector3 size)
        {
            // Bits 0, 1 and 2 of i pick the x, y and z sides, with 0 for the minimum side; for
            // example i = 5 (binary 101) is center + (0.5·size.x, -0.5·size.y, 0.5·size.z).
            var vertices = new Vector3[8];
            for (int i = 0; i < 8; i++)
                vertices[i] = center + Vector3.Scale(size, new Vector3(
                    (i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f,
                    (i & 4) == 0 ? -0.5f : 0.5f));
            return vertices;
        }

        /// <summary>Renderers that appear only in lower LOD levels, never in any group's first
        /// level.</summary>
        internal static T[] LowerLodOnly<T>(T[][][] groups)
        {
            // Groups are indexed as group, LOD level, renderers; empty groups are skipped so g[0]
            // is never read out of range.
            var highest = new HashSet<T>(groups.Where(g => g.Length > 0)
                .SelectMany(g => g[0]));
            // Distinct drops renderers repeated across levels or groups before those in any first
            // level are removed.
            return groups.SelectMany(g => g.Skip(1)).SelectMany(renderers => renderers)
                .Distinct().Where(r => !highest.Contains(r)).ToArray();
        }

        /// <summary>Keep only rendered visuals and their transforms.</summary>
        internal static bool VisualComponent(string type)
        {
            // Compares full type names, so any type not listed, including subclasses, returns
            // false.
            switch (type)
            {
                case "UnityEngine.Transform":
                case "UnityEngine.RectTransform":
                case "UnityEngine.TrailRenderer":
                case "UnityEngine.MeshFilter":
                case "UnityEngine.MeshRenderer":
                case "UnityEngine.LineRenderer":
                case "UnityEngine.SkinnedMeshRenderer":
                case "UnityEngine.ParticleSystem":
                case "UnityEngine.SpriteRenderer":
                case "UnityEngine.ParticleSystemRenderer":
                case "UnityEngine.Light":
                    return true;
                default:
                    return false;
            }
        }

        internal static bool TryFit(string[] args, out string name, out Vector3 offset,
            out Vector3 rotation, out float? scale)
        {
            // Outputs are set first, so every failing return leaves them at these defaults.
            name = null; offset = rotation = Vector3.zero; scale = null;
            // Expects a name, three offset and three rotation values, and an optional scale: 7 or
            // 8 arguments in all.
            if (args == null || args.Length < 7 || args.Length > 8) return false;
            var values = new float[args.Length - 1];
            // The invariant culture makes '.' the decimal mark in any locale; NaN and infinity
            // text can parse, so they are rejected explicitly.
            for (int i = 0; i < values.Length; i++) if (!float.TryParse(args[i + 1],
                NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])
                || float.IsNaN(values[i]) || float.IsInfinity(values[i])) return false;
            // For example "Rod 0 0.5 0 90 0 0 1.2" gives scale 1.2 and would fail with 0 or -1 as
            // the last value; without that last value scale stays null.
            if (values.Length == 7 && values[6] <= 0f) return false;
            name = args[0]; offset = new Vector3(values[0], values[1], values[2]);
            rotation = new Vector3(values[3], values[4], values[5]);
            if (values.Length == 7) scale = values[6];
            return true;
        }

        /// <summary>
        /// Twelve triangles, two per face, indexing the corners from BoxVertices; the last row
        /// covers the max-x face.
        /// </summary>
        internal static readonly int[] BoxTriangles =
        {
            0, 2, 3, 0, 3, 1, // min z
            4, 5, 7, 4, 7, 6, // max z
            0, 1, 5, 0, 5, 4, // min y
            2, 6, 7, 2, 7, 3, // max y
            0, 4, 6, 0, 6, 2, // min x
            1, 3, 7, 1, 7, 5
        };
    }
}
