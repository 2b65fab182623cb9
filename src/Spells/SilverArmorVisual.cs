/*
 * Clones the mesh renderers of two item prefabs, and optionally a third, onto a character's
 * equipment rig, giving each cloned renderer a fresh tinted copy of a shared shell material. Build
 * looks up the prefabs and derives one body material from their armor textures. Attach then picks
 * a parent transform for each attach_ child, and CopyBranch recurses through that child's tree,
 * copying skinned or static meshes. Every created root and material is recorded so Dispose can
 * destroy them. HelmRenderers is the slice of Renderers added during the helm pass, and a second
 * Build without Dispose adds another set of clones because nothing is cleared first.
 */
using System.Collections.Generic;
using UnityEngine;
using FennoTia.Core;

namespace FennoTia.Spells
{
    /// <summary>Conjured wolf silver armor: mesh clones of the chest and legs prefabs'
    /// attach_* children (and optionally a helm) over copies of the shell material,
    /// masked by the armor's own textures. No Cloth, no collider, nothing when headless.</summary>
    internal sealed class SilverArmorVisual : System.IDisposable
    {
        internal const string ChestPrefab = "ArmorWolfChest";
        internal const string LegsPrefab = "ArmorWolfLegs";
        /// <summary>
        /// Set by Build only when at least one of the two armor textures exists, otherwise left
        /// null. It comes from MakeMaterial, so Dispose destroys it with the rest and resets the
        /// field.
        /// </summary>
        internal Material BodyMaterial;

        private readonly VisEquipment _vis;
        private readonly Material _shell;
        /// <summary>
        /// Holds every top-level clone object so Dispose can destroy each whole tree; the child
        /// objects CopyBranch creates are not listed because destroying a root takes its children
        /// with it.
        /// </summary>
        private readonly List<GameObject> _roots = new List<GameObject>();
        /// <summary>
        /// Every material made by MakeMaterial, BodyMaterial included; these instances are owned
        /// here and are destroyed explicitly, since destroying the GameObjects does not free them.
        /// </summary>
        private readonly List<Material> _materials = new List<Material>();
        /// <summary>
        /// Every renderer created by CopyBranch, in creation order: chest clones, then legs, then
        /// helm.
        /// </summary>
        internal readonly List<Renderer> Renderers = new List<Renderer>();
        internal readonly List<Renderer> HelmRenderers = new List<Renderer>();
        /// <summary>
        /// True once the helm pass produced at least one renderer; a helm prefab with no usable
        /// meshes leaves it false.
        /// </summary>
        internal bool HelmBuilt { get => HelmRenderers.Count > 0; }

        internal SilverArmorVisual(VisEquipment vis, Material shell)
        {
            _vis = vis;
            _shell = shell;
        }

        /// <summary>Build the chest and legs shell, and the helm when asked.</summary>
        internal void Build(bool helm = false, string helmPrefab = "HelmetDrake")
        {
            // Returns before anything is created, so a later Dispose has nothing to do.
            // m_bodyModel is required because skin clones borrow its bones, root bone, layer and
            // position.
            if (Headless.Active || _vis == null || _vis.m_bodyModel == null || ObjectDB.instance == null)
                return;
            var chest = ObjectDB.instance.GetItemPrefab(ChestPrefab);
            var legs = ObjectDB.instance.GetItemPrefab(LegsPrefab);
            // Both prefabs must exist; with either one missing, no material or clone is made, even
            // for the one that was found.
            if (chest == null || legs == null)
            {
                MageArmorShell.LogOnce("silver-prefabs", "Wolf silver-tier armor prefabs are missing; no conjured armor visual.");
                return;
            }
            // The armor's own chest/legs textures feed the masked body material.
            var chestTexture = ArmorTexture(chest, "_ChestTex");
            var legsTexture = ArmorTexture(legs, "_LegsTex");
            // masked is passed as true even when one texture is null; the per-slot flags that
            // MakeMaterial sets record which slot holds a real texture.
            if (chestTexture != null || legsTexture != null)
                BodyMaterial = MakeMaterial(chestTexture, legsTexture, true);
            // Chest and legs must be attached before the helm, because AttachHelm treats every
            // renderer added after its start index as part of the helm.
            Attach(chest);
            Attach(legs);
            if (helm)
                AttachHelm(helmPrefab);
        }

        /// <summary>The helm clones the prefab's attach or attach_skin child: attach_skin goes
        /// through the body path; a plain attach hangs under the helmet joint at its own scale,
        /// shifted by the prefab's equipoffset when there is one.</summary>
        private void AttachHelm(string prefabName)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null)
            {
                MageArmorShell.LogOnce("helm-prefab", "Helm prefab '" + prefabName + "' is missing; no conjured helm (chest and legs still show).");
                return;
            }
            // Takes the first child named attach or attach_skin in hierarchy order, so a prefab
            // with both uses whichever comes first.
            Transform attach = null;
            foreach (Transform child in prefab.transform)
                if (child.name == "attach" || child.name == "attach_skin") { attach = child; break; }
            if (attach == null)
            {
                MageArmorShell.LogOnce("helm-attach", "Helm prefab '" + prefabName + "' has no attach child; no conjured helm.");
                return;
            }
            // Renderer count before the helm pass; everything added past this index belongs to the
            // helm.
            int first = Renderers.Count;
            if (attach.name == "attach_skin")
            {
                // Attach scans every attach_ child of the helm prefab, not only attach_skin, so
                // attach_<joint> children are cloned too.
                Attach(prefab);
            }
            else if (_vis.m_helmet != null)
            {
                var root = new GameObject("TW_MageArmorShell");
                _roots.Add(root);
                // Scale is set before parenting with worldPositionStays false, so it is kept as
                // the local scale under the helmet joint.
                root.transform.localScale = attach.localScale;
                root.transform.SetParent(_vis.m_helmet, false);
                root.transform.localPosition = Vector3.zero;
                root.transform.localRotation = Quaternion.identity;
                var eo = prefab.transform.Find("equipoffset");
                if (eo != null)
                {
                    // After the reset to identity, equipoffset's position and rotation, read in
                    // world space from the prefab asset, are added as local offsets.
                    root.transform.localPosition += eo.position;
                    root.transform.localRotation *= eo.rotation;
                }
                CopyBranch(attach, root.transform);
            }
            // Copies the new slice into HelmRenderers; when the skin path found nothing usable,
            // the slice is empty.
            for (int i = first; i < Renderers.Count; i++)
                HelmRenderers.Add(Renderers[i]);
            if (HelmRenderers.Count == 0)
                MageArmorShell.LogOnce("helm-renderers", "Helm prefab '" + prefabName + "' has no mesh renderers; no conjured helm.");
        }

        /// <summary>The armor material's texture for the property, or null when the item
        /// has none.</summary>
        private static Texture ArmorTexture(GameObject item, string property)
        {
            // A missing ItemDrop, a missing armor material, or a material without the property
            // each gives null rather than an error.
            var drop = item.GetComponent<ItemDrop>();
            var material = drop != null ? drop.m_itemData.m_shared.m_armorMaterial : null;
            return material != null && material.HasProperty(property) ? material.GetTexture(property) : null;
        }

        /// <summary>
        /// Each call makes and records a new copy of the shell material; CopyBranch calls it once
        /// per source material slot, so a mesh with three slots yields three copies.
        /// </summary>
        private Material MakeMaterial(Texture texture, Texture second, bool masked)
        {
            var material = new Material(_shell) { name = "TW_SilverMageArmor" };
            _materials.Add(material);
            material.SetColor("_Color", new Color(0.2f, 0.5f, 1f, 1f));
            material.SetFloat("_DstBlend", 10f);
            material.SetFloat("_FaceStrength", 0.8f);
            material.SetFloat("_RimStrength", 0.6f);
            material.SetFloat("_PatternStrength", 0f);
            material.SetFloat("_Push", 0.02f);
            // _HasArmorTex and _HasArmorTex2 record whether each slot received a real texture,
            // because an empty slot is filled with the built-in black texture.
            material.SetFloat("_UseArmorMask", masked ? 1f : 0f);
            material.SetTexture("_ArmorTex", texture != null ? texture : Texture2D.blackTexture);
            material.SetTexture("_ArmorTex2", second != null ? second : Texture2D.blackTexture);
            material.SetFloat("_HasArmorTex", texture != null ? 1f : 0f);
            material.SetFloat("_HasArmorTex2", second != null ? 1f : 0f);
            return material;
        }

        private void Attach(GameObject prefab)
        {
            // attach_skin follows the body model; attach_<joint> children follow that joint.
            foreach (Transform child in prefab.transform)
            {
                // Children without the attach_ prefix are skipped; the ordinal comparison keeps
                // the check independent of culture.
                if (!child.name.StartsWith("attach_", System.StringComparison.Ordinal))
                    continue;
                // Substring(7) strips the seven-character attach_ prefix, so attach_Head gives
                // joint Head and attach_skin gives skin.
                string joint = child.name.Substring(7);
                bool skin = joint == "skin";
                // Skin parts are placed beside the body model under its parent, while other parts
                // go under a same-named joint found depth-first in the visual hierarchy. A joint
                // name that is not found skips that child.
                Transform parent = skin
                    ? _vis.m_bodyModel.transform.parent
                    : Utils.FindChild(_vis.m_visual.transform, joint, Utils.IterativeSearchType.DepthFirst);
                if (parent == null)
                    continue;
                var root = new GameObject("TW_MageArmorShell");
                _roots.Add(root);
                root.transform.SetParent(parent, false);
                // Skin roots are moved onto the body model's world position so the bone-driven
                // mesh lines up with it.
                if (skin)
                    root.transform.position = _vis.m_bodyModel.transform.position;
                // Only the attach child's scale is copied; the root keeps zero local position and
                // identity rotation.
                root.transform.localScale = child.localScale;
                CopyBranch(child, root.transform);
            }
        }

        private void CopyBranch(Transform source, Transform destination)
        {
            // Every clone object takes the body model's layer, so camera culling masks treat the
            // shell like the body.
            destination.gameObject.layer = _vis.m_bodyModel.gameObject.layer;
            var skinned = source.GetComponent<SkinnedMeshRenderer>();
            Renderer created = null;
            Renderer original = null;
            // Skinned meshes are rebound to the body model's bones, which works only if the mesh's
            // bone indices match the body's bone array. A source with a Cloth component falls to
            // the static branch, and it yields a renderer there only if it also has a MeshFilter
            // and MeshRenderer.
            if (skinned != null && skinned.sharedMesh != null && source.GetComponent("Cloth") == null)
            {
                var renderer = destination.gameObject.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = skinned.sharedMesh;
                renderer.bones = _vis.m_bodyModel.bones;
                renderer.rootBone = _vis.m_bodyModel.rootBone;
                // The source's local bounds are copied and offscreen updates are on, so the clone
                // is not culled by stale bounds while the body animates.
                renderer.localBounds = skinned.localBounds;
                renderer.updateWhenOffscreen = true;
                created = renderer;
                original = skinned;
            }
            else
            {
                var filter = source.GetComponent<MeshFilter>();
                var renderer = source.GetComponent<MeshRenderer>();
                if (filter != null && filter.sharedMesh != null && renderer != null)
                {
                    destination.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    created = destination.gameObject.AddComponent<MeshRenderer>();
                    original = renderer;
                }
            }
            // Nodes with no usable mesh get no renderer, but their children are still walked
            // below.
            if (created != null)
            {
                var sources = original.sharedMaterials;
                var materials = new Material[sources.Length];
                for (int i = 0; i < sources.Length; i++)
                {
                    var sourceMaterial = sources[i];
                    // Each source slot's _MainTex becomes the mask; a null or texture-less slot
                    // gets an unmasked material, so the slot count still matches the source
                    // renderer.
                    var texture = sourceMaterial != null && sourceMaterial.HasProperty("_MainTex") ? sourceMaterial.GetTexture("_MainTex") : null;
                    materials[i] = MakeMaterial(texture, null, texture != null);
                }
                created.sharedMaterials = materials;
                // The overlay casts and receives no shadows and ignores light and reflection
                // probes.
                created.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                created.receiveShadows = false;
                created.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                created.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                Renderers.Add(created);
            }
            // Only children that are active themselves are copied, each with its own local
            // transform, so an inactive child and everything under it is skipped.
            foreach (Transform child in source)
            {
                if (!child.gameObject.activeSelf)
                    continue;
                var next = new GameObject("TW_MageArmorShell").transform;
                next.SetParent(destination, false);
                next.localPosition = child.localPosition;
                next.localRotation = child.localRotation;
                next.localScale = child.localScale;
                CopyBranch(child, next);
            }
        }

        /// <summary>Tear the conjured armor off: kill the clone roots and free the materials.</summary>
        public void Dispose()
        {
            // The null check skips roots already destroyed elsewhere, for example together with
            // their parent rig.
            foreach (var root in _roots)
            {
                if (root != null)
                {
                    // Deactivate before Destroy so the shell vanishes at once
                    // (Destroy alone lands at the end of the frame).
                    root.SetActive(false);
                    Object.Destroy(root);
                }
            }
            foreach (var material in _materials)
                if (material != null)
                    Object.Destroy(material);
            // Emptying the lists lets a later Build start from scratch and makes HelmBuilt read
            // false.
            _roots.Clear();
            _materials.Clear();
            Renderers.Clear();
            HelmRenderers.Clear();
            BodyMaterial = null;
        }
    }
}
