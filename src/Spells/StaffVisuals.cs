using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>
    /// The focus staves' models: one model per tier from the plug-in's item bundle replaces the look of the
    /// StaffShield clone. The held copy sits in the item's attach (what the hand shows), the dropped copy beside
    /// it (StaffDroppedVisual hides the attach on a drop and fits the colliders to the model). StaffModelFit
    /// fits each copy to the hand: the model's long axis onto the clone base's, metre-sized, plus the tier's
    /// FitOffset / FitRotation / FitScale, which <c>tw_focus fit</c> tunes and saves.
    ///
    /// Missing art: the models live in the "icewindheim_items" asset bundle, which is not in the repository.
    /// Its stand-in here is a blank placeholder per tier: a GameObject named after the bundle model (Staff_Wood
    /// ...) carrying a staff-sized box mesh with no texture and plain materials (one per palette slot, see
    /// StaffModelRules.Submeshes). Nothing is drawn; the bounds, hand fit and drop colliders work on it.
    /// </summary>
    internal static class StaffVisuals
    {
        const string ModelChild = "tw_staff_model";
        const string DropChild = "tw_staff_drop";

        /// <summary>Placeholder size: a 1.8 m rod, 6 cm thick, held 0.5 m above its foot.</summary>
        static readonly Vector3 PlaceholderSize = new Vector3(0.06f, 1.8f, 0.06f);
        static readonly Vector3 PlaceholderCenter = new Vector3(0f, 0.4f, 0f);

        /// <summary>The loaded bundle's models by model name; null until Init.</summary>
        static Dictionary<string, GameObject> _bundle;

        /// <summary>Rises whenever a fit changes; fitted copies and drops refit on a change.</summary>
        internal static int FitVersion { get; private set; }

        internal static string Usage =>
            "usage: tw_focus fit <Name> <dx> <dy> <dz> <rx> <ry> <rz> [scale]  (Name: "
            + string.Join(", ", SpellFocus.Tiers.Select(ShortName)) + "; offset in metres, rotation in degrees, scale > 0)";

        /// <summary>Loads the models and refits on any change of a Fit* config entry.</summary>
        internal static void Init()
        {
            if (_bundle != null) return;
            _bundle = LoadBundle();
            foreach (SpellFocus.TierConfig tier in SpellFocus.Tiers)
            {
                tier.FitOffset.SettingChanged += FitChanged;
                tier.FitRotation.SettingChanged += FitChanged;
                tier.FitScale.SettingChanged += FitChanged;
            }
            TWLog.Info("[Focus] staff models: " + _bundle.Count + " loaded");
        }

        static void FitChanged(object sender, EventArgs e) { FitVersion++; }

        /// <summary>The bundle model for a TW_Staff* item, or null.</summary>
        internal static GameObject Model(string itemPrefab)
        {
            string name = StaffModelRules.Prefab(itemPrefab);
            return _bundle != null && name != null && _bundle.TryGetValue(name, out GameObject model) ? model : null;
        }

        internal static SpellFocus.TierConfig Tier(string itemPrefab)
        {
            return SpellFocus.Tiers.FirstOrDefault(t => t.Prefab == itemPrefab);
        }

        /// <summary>
        /// Puts the tier's model onto the item prefab: the clone base's own renderers in the attach are switched
        /// off, a visual-only copy of the model goes into the attach, another beside it for the drop.
        /// False (the tinted clone stays) when the model or its palette is missing.
        /// </summary>
        internal static bool TryApply(GameObject itemPrefab, SpellFocus.TierConfig tier)
        {
            if (itemPrefab == null || tier == null) return false;
            string name = StaffModelRules.Prefab(tier.Prefab);
            GameObject model = Model(tier.Prefab);
            if (!StaffModelRules.UseModel(_bundle != null, model != null, model != null && PaletteOk(model, name)))
            {
                TWLog.Warn("[Focus] " + tier.Prefab + ": staff model " + name + " unavailable; the tinted clone stays.");
                return false;
            }
            Transform attach = itemPrefab.transform.Find("attach");
            if (attach == null)
            {
                TWLog.Warn("[Focus] " + tier.Prefab + ": the clone has no attach; the tinted clone stays.");
                return false;
            }

            // The clone base's staff, measured in the attach before it is switched off, is what the hand fit
            // matches: its long axis and its centre.
            Renderer[] original = attach.GetComponentsInChildren<Renderer>(true);
            bool hasRef = Measure(original, attach, out Bounds reference);
            foreach (Renderer r in original) r.enabled = false;

            GameObject held = VisualCopy(model, attach, tier.Prefab, hasRef, reference);

            Transform dropRoot = new GameObject(DropChild).transform;
            dropRoot.SetParent(itemPrefab.transform, false);
            dropRoot.localPosition = attach.localPosition;
            dropRoot.localRotation = attach.localRotation;
            dropRoot.localScale = attach.localScale;
            GameObject dropped = VisualCopy(model, dropRoot, tier.Prefab, hasRef, reference);

            StaffDroppedVisual drop = itemPrefab.GetComponent<StaffDroppedVisual>();
            if (drop == null) drop = itemPrefab.AddComponent<StaffDroppedVisual>();
            drop.Init(dropped, attach.gameObject);
            TWLog.Debug("[Focus] " + tier.Prefab + ": staff model " + name + " applied (" + held.name + ")");
            return true;
        }

        /// <summary>
        /// tw_focus fit: sets the named tier's FitOffset and FitRotation (and FitScale when given), saves the
        /// config and refits every copy.
        /// </summary>
        internal static string Fit(string[] args)
        {
            if (!StaffModelRules.TryFit(args, out string name, out Vector3 offset, out Vector3 rotation, out float? scale))
                return Usage;
            SpellFocus.TierConfig tier = SpellFocus.Tiers.FirstOrDefault(t => Matches(t, name));
            if (tier == null) return "Unknown staff '" + name + "'. " + Usage;
            float s = scale ?? tier.FitScale.Value;
            if (!StaffModelRules.ValidFit(offset, rotation, s)) return Usage;

            tier.FitOffset.Value = offset;
            tier.FitRotation.Value = rotation;
            tier.FitScale.Value = s;
            TWConfig.File.Save();
            FitVersion++;
            return string.Format(CultureInfo.InvariantCulture,
                "{0}: offset ({1:0.###}, {2:0.###}, {3:0.###}) m, rotation ({4:0.#}, {5:0.#}, {6:0.#})°, scale {7:0.###}; saved to the config.",
                tier.Name, offset.x, offset.y, offset.z, rotation.x, rotation.y, rotation.z, s);
        }

        /// <summary>The bounds of the model's meshes in <paramref name="frame"/>'s local space; false when the
        /// model has no mesh to measure.</summary>
        internal static bool BoundsIn(Transform model, Transform frame, out Bounds local)
        {
            local = default(Bounds);
            if (model == null || frame == null) return false;
            return Measure(model.GetComponentsInChildren<Renderer>(true), frame, out local);
        }

        static bool Measure(IEnumerable<Renderer> renderers, Transform frame, out Bounds local)
        {
            local = default(Bounds);
            bool any = false;
            Matrix4x4 toFrame = frame.worldToLocalMatrix;
            foreach (Renderer r in renderers)
            {
                Mesh mesh = MeshOf(r);
                if (mesh == null) continue;
                Bounds b = mesh.bounds;
                Matrix4x4 m = toFrame * r.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3(
                        (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 p = m.MultiplyPoint3x4(corner);
                    if (!any) { local = new Bounds(p, Vector3.zero); any = true; }
                    else local.Encapsulate(p);
                }
            }
            return any;
        }

        static Mesh MeshOf(Renderer r)
        {
            if (r == null) return null;
            if (r is SkinnedMeshRenderer skinned) return skinned.sharedMesh;
            if (!(r is MeshRenderer)) return null;
            MeshFilter filter = r.GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        /// <summary>The model carries its palette: a mesh with the tier's submesh count and a material in each
        /// of those slots.</summary>
        static bool PaletteOk(GameObject model, string name)
        {
            int want = StaffModelRules.Submeshes(name);
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                Mesh mesh = MeshOf(r);
                if (mesh == null || mesh.subMeshCount != want) continue;
                Material[] mats = r.sharedMaterials;
                if (mats.Length >= want && mats.Take(want).All(m => m != null)) return true;
            }
            return false;
        }

        /// <summary>A copy of the model with only its rendered visuals (and only its first LOD), fitted.</summary>
        static GameObject VisualCopy(GameObject model, Transform parent, string itemPrefab, bool hasRef, Bounds reference)
        {
            GameObject copy = UnityEngine.Object.Instantiate(model, parent, false);
            copy.name = ModelChild;
            copy.SetActive(true);

            // Renderers found only in lower LODs go first, while the groups still say which they are.
            LODGroup[] groups = copy.GetComponentsInChildren<LODGroup>(true);
            Renderer[][][] table = groups.Select(g => g.GetLODs().Select(l => l.renderers ?? new Renderer[0]).ToArray()).ToArray();
            foreach (Renderer r in StaffModelRules.LowerLodOnly(table))
            {
                if (r == null) continue;
                MeshFilter filter = r.GetComponent<MeshFilter>();
                UnityEngine.Object.DestroyImmediate(r);
                if (filter != null) UnityEngine.Object.DestroyImmediate(filter);
            }
            foreach (Component c in copy.GetComponentsInChildren<Component>(true))
                if (c != null && !StaffModelRules.VisualComponent(c.GetType().FullName))
                    UnityEngine.Object.DestroyImmediate(c);

            StaffModelFit fit = copy.AddComponent<StaffModelFit>();
            fit.Setup(itemPrefab, hasRef, hasRef ? reference.center : Vector3.zero,
                hasRef ? StaffModelRules.LongAxis(reference.min, reference.max, parent.lossyScale) : Vector3.up);
            fit.ApplyNow();
            return copy;
        }

        static string ShortName(SpellFocus.TierConfig t)
        {
            return t.Prefab.StartsWith("TW_Staff", StringComparison.Ordinal) ? t.Prefab.Substring("TW_Staff".Length) : t.Prefab;
        }

        /// <summary>"Wood", "Wood Staff", "TW_StaffWood" or "Staff_Wood", in any case.</summary>
        static bool Matches(SpellFocus.TierConfig t, string name)
        {
            return string.Equals(name, ShortName(t), StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, t.Name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, t.Prefab, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, StaffModelRules.Prefab(t.Prefab), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The stand-in for the item bundle: the blank placeholder models described above, kept under
        /// an inactive holder so they never wake.</summary>
        static Dictionary<string, GameObject> LoadBundle()
        {
            var models = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            GameObject holder = new GameObject("tw_staff_models");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            Shader shader = Shader.Find("Standard");
            foreach (SpellFocus.TierConfig tier in SpellFocus.Tiers)
            {
                string name = StaffModelRules.Prefab(tier.Prefab);
                if (name == null || models.ContainsKey(name)) continue;
                int slots = StaffModelRules.Submeshes(name);
                var mesh = new Mesh { name = name, vertices = StaffModelRules.BoxVertices(PlaceholderCenter, PlaceholderSize) };
                mesh.subMeshCount = slots;
                for (int i = 0; i < slots; i++) mesh.SetTriangles(StaffModelRules.BoxTriangles, i);
                mesh.RecalculateBounds();

                GameObject model = new GameObject(name);
                model.transform.SetParent(holder.transform, false);
                model.AddComponent<MeshFilter>().sharedMesh = mesh;
                var materials = new Material[slots];
                for (int i = 0; i < slots; i++) materials[i] = new Material(shader) { name = name + "_palette" };
                model.AddComponent<MeshRenderer>().sharedMaterials = materials;
                models[name] = model;
            }
            return models;
        }
    }
}
