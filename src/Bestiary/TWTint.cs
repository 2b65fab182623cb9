using System.Collections.Generic;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Colour pass for creature materials: swaps shared materials for tinted copies,
    /// cached per source material and multiplier.
    /// </summary>
    internal static class TWTint
    {
        /// <summary>
        /// Shared by all three tint paths. An entry whose material was destroyed compares equal to
        /// null and is rebuilt on its next use.
        /// </summary>
        private static readonly Dictionary<string, Material> Cache = new Dictionary<string, Material>();

        // A tinted copy of one shared material. The source is returned as is when it has no _Color.
        internal static Material Tinted(Material original, Color mul)
        {
            if (original == null || !original.HasProperty("_Color")) return original;
            // The "|owl|" part keeps these keys apart from the "id|r,g,b" keys of Apply and
            // ApplyNew. Channels are rounded to three decimals, so 0.9 and 0.9001 share one copy.
            string key = original.GetInstanceID() + "|owl|" + mul.r.ToString("0.###")
                + "," + mul.g.ToString("0.###") + "," + mul.b.ToString("0.###");
            if (!Cache.TryGetValue(key, out var mat) || mat == null)
            {
                mat = new Material(original) { name = original.name + "_TWOwl" };
                mat.SetColor("_Color", original.GetColor("_Color") * mul);
                Cache[key] = mat;
            }
            return mat;
        }

        // Renderers whose object name starts with "TW_Owl" are left untouched.
        public static bool Skips(string rendererObjectName) =>
            rendererObjectName != null && rendererObjectName.StartsWith("TW_Owl", System.StringComparison.Ordinal);

        // Apply a tint to every material not already tinted; renderers are written only when changed.
        public static int ApplyNew(GameObject root, Color mul)
        {
            // Returns the number of material slots swapped, not the number of renderers.
            if (root == null) return 0;
            int n = 0;
            // A multiplier of (0.9, 1, 1) gives the suffix "0.9,1,1".
            string ratio = mul.r.ToString("0.###") + "," + mul.g.ToString("0.###") + "," + mul.b.ToString("0.###");
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r is not SkinnedMeshRenderer && r is not MeshRenderer) continue;
                if (Skips(r.gameObject.name)) continue;
                var mats = r.sharedMaterials;
                var next = new Material[mats.Length];
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var mat = mats[i];
                    next[i] = mat;
                    if (mat == null) continue;
                    if (mat.name.EndsWith("_TW")) continue;                   // already tinted
                    if (!mat.HasProperty("_Color")) continue;
                    string key = mat.GetInstanceID() + "|" + ratio;
                    if (!Cache.TryGetValue(key, out var tinted) || tinted == null)
                    {
                        tinted = new Material(mat) { name = mat.name + "_TW" };   // a copy, not mat.color
                        tinted.SetColor("_Color", tinted.GetColor("_Color") * mul);
                        Cache[key] = tinted;
                    }
                    next[i] = tinted;
                    changed = true;
                    n++;
                }
                // Renderers with nothing new to tint are not written, so their material arrays
                // stay untouched.
                if (changed) r.sharedMaterials = next;
            }
            return n;
        }

        // Apply a tint to every material with a _Color; every renderer is written back.
        public static int Apply(GameObject root, Color mul)
        {
            // Unlike ApplyNew, a material already named _TW is tinted again. Its copy has its own
            // instance id, so a second pass multiplies once more: a 0.5 red multiplier applied
            // twice gives 0.25.
            if (root == null) return 0;
            int n = 0;
            string ratio = mul.r.ToString("0.###") + "," + mul.g.ToString("0.###") + "," + mul.b.ToString("0.###");
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r is not SkinnedMeshRenderer && r is not MeshRenderer) continue;
                if (Skips(r.gameObject.name)) continue;
                var mats = r.sharedMaterials;
                var next = new Material[mats.Length];
                for (int i = 0; i < mats.Length; i++)
                {
                    var mat = mats[i];
                    next[i] = mat;                                          // a null stays a null slot
                    if (mat == null || !mat.HasProperty("_Color")) continue;
                    string key = mat.GetInstanceID() + "|" + ratio;
                    if (!Cache.TryGetValue(key, out var tinted) || tinted == null)
                    {
                        tinted = new Material(mat) { name = mat.name + "_TW" };   // a copy, not a multiply of the original
                        tinted.SetColor("_Color", tinted.GetColor("_Color") * mul);
                        Cache[key] = tinted;
                    }
                    next[i] = tinted;
                    n++;
                }
                r.sharedMaterials = next;                                   // keeps null elements null
            }
            return n;
        }
    }
}
