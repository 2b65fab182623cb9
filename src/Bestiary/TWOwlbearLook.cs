using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using FennoTia.Core;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// What an Owlbear looks like: an owl mask worn openly over the bear head. A head mesh hangs from the
    /// Head bone, a rigged mantle mesh is skinned onto the head, neck and chest, and optional accent
    /// pieces ride on their own bones.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The mask uses a copy of the bear body's material with the atlas as its main texture and every
    /// other texture slot filled with a neutral texture.
    /// </para>
    /// <para>
    /// The mantle is a SkinnedMeshRenderer whose bindposes are measured from the pose the bear holds
    /// shortly after it appears. A ragdoll clone inherits the living bear's bindposes and accent
    /// placement when they exist, and measures its own pose otherwise.
    /// </para>
    /// </remarks>
    public sealed class TWOwlbearLook : MonoBehaviour
    {
        public const string HeadObjectName = "TW_OwlHead";
        public const string MantleObjectName = "TW_OwlMantle";
        public const string AccentObjectPrefix = "TW_OwlAccent_";

        /// <summary>Give the Animator this long to have written a pose before binding.</summary>
        private const float BindDelay = 0.5f;

        /// <summary>All living Owlbears carrying the look, so Info and Refresh can find them.</summary>
        internal static readonly List<TWOwlbearLook> Living = new List<TWOwlbearLook>();

        /// <summary>
        /// Shared by every bear: one copy per source material.
        /// </summary>
        private static readonly Dictionary<int, Material> Materials = new Dictionary<int, Material>();
        private static bool loggedProps;
        private static bool warnedOffset;
        private static bool warnedTint;

        [NonSerialized] private bool ragdollMode;
        [NonSerialized] private bool ready;
        [NonSerialized] private bool failed;
        [NonSerialized] private float startTime;

        [NonSerialized] private Transform head;
        [NonSerialized] private Transform neck;
        [NonSerialized] private Transform chest;
        [NonSerialized] private Material material;
        [NonSerialized] private Transform headObj;
        [NonSerialized] private SkinnedMeshRenderer mantle;
        [NonSerialized] private Mesh mantleMesh;
        [NonSerialized] private Animator animator;

        // config captured once per setup
        [NonSerialized] private float shrink = 0.02f;
        [NonSerialized] private float headScale = 1f;
        [NonSerialized] private float pitch;
        [NonSerialized] private Vector3 offset;
        [NonSerialized] private Vector3 headBaseScale = Vector3.one;

        // binding: the bindposes are kept so a ragdoll clone can inherit the already-measured mapping
        [NonSerialized] private Matrix4x4[] bindposes;
        [NonSerialized] private Matrix4x4[] inheritedBindposes;
        [NonSerialized] private readonly List<Accent> accents = new List<Accent>();
        [NonSerialized] private List<Accent> inheritedAccents;
        [NonSerialized] private string accentNote = "";

        // body: the hidden fur renderer and the tinted body with its original materials.
        // Restored when the look goes away.
        [NonSerialized] private Renderer bearFur;
        [NonSerialized] private SkinnedMeshRenderer tintedBody;
        [NonSerialized] private Material[] bodyOriginal;

        [NonSerialized] private string textureProps = "?";
        [NonSerialized] private string status = "starting";

        /// <summary>Name of the bear's body renderer, which supplies the material and takes the tint.</summary>
        internal const string BearBodyRenderer = "Asora";
        internal const string DefaultBodyTint = "1.00,0.85,0.62";

        /// <summary>
        /// Name of the bear's fur card renderer. It stays hidden unless OwlbearBearFur is true.
        /// </summary>
        internal const string BearFurRenderer = "Plane";

        /// <summary>Reads the head shrink, scale, pitch and offset from the config.</summary>
        private void ReadConfig()
        {
            shrink = Cfg.OwlbearHeadShrink != null ? Cfg.OwlbearHeadShrink.Value : 0.02f;
            headScale = Cfg.OwlbearHeadScale != null ? Cfg.OwlbearHeadScale.Value : 1f;
            pitch = Cfg.OwlbearHeadPitch != null ? Cfg.OwlbearHeadPitch.Value : 0f;
            string raw = Cfg.OwlbearHeadOffset != null ? Cfg.OwlbearHeadOffset.Value : "0,0,0";
            float ox, oy, oz;
            // warnedOffset is static, so a bad offset warns once per session.
            if (!OwlbearRules.ParseOffset(raw, out ox, out oy, out oz) && !warnedOffset)
            {
                warnedOffset = true;
                TWLog.Warn("[Owlbear] Bestiary/OwlbearHeadOffset '" + raw + "' is not 'x,y,z' in metres; using 0,0,0.");
            }
            offset = new Vector3(ox, oy, oz);
        }

        private void Start()
        {
            // A ragdoll is set up by InitRagdoll before its Start runs, so Start does nothing more
            // for it.
            if (ragdollMode) return;
            try
            {
                if (!Enabled || IsHeadless())
                {
                    failed = true;
                    status = "off (config or headless)";
                    // Disabling also runs OnDisable and Restore. ready is still false, so the head
                    // scale is not touched.
                    enabled = false; // plain Asora from here on
                    return;
                }
                startTime = Time.time;
                if (!Setup(null, null, null))
                {
                    enabled = false;
                    return;
                }
                // Only living bears that set up successfully join Living. Ragdolls never do, so
                // Info and Refresh ignore them.
                Living.Add(this);
            }
            catch (Exception e)
            {
                Fail("Start", e);
            }
        }

        internal static bool Enabled
        {
            // The look is on when the config entry is missing.
            get { return Cfg.OwlbearLook == null || Cfg.OwlbearLook.Value; }
        }

        /// <summary>
        /// Entry point for a ragdoll clone, called from StyleRagdoll with the living Owlbear's look.
        /// </summary>
        internal void InitRagdoll(TWOwlbearLook living)
        {
            ragdollMode = true;
            try
            {
                if (!Enabled || IsHeadless())
                {
                    failed = true;
                    enabled = false;
                    return;
                }
                startTime = Time.time;
                Material shared = living != null ? living.material : null;
                // Bindposes and accents are passed only when the living bear has bound. Otherwise
                // the ragdoll measures everything itself.
                if (!Setup(shared, living != null && living.bindposes != null ? living.bindposes : null, living != null && living.bindposes != null ? living.accents : null))
                {
                    enabled = false;
                    return;
                }
                // Inherit the living bone↔head mapping when we have one, otherwise measure the ragdoll's own pose.
                if (inheritedBindposes != null)
                {
                    BindWith(inheritedBindposes, "ragdoll (inherited)");
                    BindAccents(true);
                }
                else
                {
                    BindNow("ragdoll (fresh)");
                }
                Apply();
            }
            catch (Exception e)
            {
                Fail("InitRagdoll", e);
            }
        }
        /// <param name="givenMaterial">Material the ragdoll reuses so the clone matches the living bear; null otherwise.</param>
        private bool Setup(Material givenMaterial, Matrix4x4[] inherited, List<Accent> inheritedAcc)
        {
            if (!OwlbearArt.Ensure())
            {
                Fail("art", new Exception(OwlbearArt.Error));
                return false;
            }
            head = FindBone(transform, "Head");
            neck = FindBone(transform, "Neck");
            chest = FindBone(transform, "Chest");
            if (head == null || neck == null || chest == null)
            {
                Fail("bones", new Exception("missing bone(s): " + (head == null ? "Head " : "") + (neck == null ? "Neck " : "") + (chest == null ? "Chest" : "")));
                return false;
            }
            // A ragdoll reuses the living bear's material, so the clone matches it.
            material = givenMaterial;
            if (material == null)
            {
                SkinnedMeshRenderer body = FindRenderer(transform, BearBodyRenderer);
                if (body == null || body.sharedMaterial == null)
                {
                    Fail("material", new Exception("no 'Asora' renderer with a material"));
                    return false;
                }
                material = GetMaterial(body.sharedMaterial, out textureProps);
            }
            else if (givenMaterial != null)
            {
                textureProps = "(shared with the living bear)";
            }
            inheritedBindposes = inherited;
            inheritedAccents = inheritedAcc;
            ReadConfig();

            animator = GetComponentInChildren<Animator>();
            // Captured before Apply first shrinks the head. Restore puts this scale back.
            headBaseScale = head.localScale;
            HideBearFur();
            TintBody();

            int layer = head.gameObject.layer;
            GameObject fur = new GameObject(HeadObjectName);
            fur.layer = layer;
            headObj = fur.transform;
            headObj.SetParent(head, false);
            fur.AddComponent<MeshFilter>().sharedMesh = OwlbearArt.Head;
            fur.AddComponent<MeshRenderer>().sharedMaterial = material;

            GameObject piece = new GameObject(MantleObjectName);
            piece.layer = layer;
            piece.transform.SetParent(transform, false);
            mantle = piece.AddComponent<SkinnedMeshRenderer>();
            // The mantle stays hidden until bindposes are set, so it never draws with the
            // template's binding.
            mantle.enabled = false;
            mantle.sharedMaterial = material;
            mantle.updateWhenOffscreen = true;
            mantleMesh = UnityEngine.Object.Instantiate(OwlbearArt.MantleTemplate);
            mantleMesh.name = "TW_OwlbearMantle_inst";
            mantle.sharedMesh = mantleMesh;
            // The bone order must match the order of the bindposes measured in BindNow.
            mantle.bones = new[] { head, neck, chest };
            mantle.rootBone = neck;

            SetupAccents(layer);

            ready = true;
            status = ragdollMode ? "ragdoll" : "waiting to bind";
            Apply();
            return true;
        }

        private void LateUpdate()
        {
            // Apply runs every LateUpdate, after the Animator has written the pose. That way the
            // head shrink wins over any scale the animation writes that frame.
            if (!ready || failed) return;
            try
            {
                Apply();
                // The living bear binds once, a short while after it appeared.
                if (!ragdollMode && bindposes == null && Time.time - startTime >= BindDelay)
                {
                    // Binding only with a running Animator, or none at all, keeps a rest or frozen
                    // pose from being measured. If the Animator stays disabled, the bear keeps
                    // waiting.
                    if (animator == null || animator.enabled) BindNow("living");
                }
            }
            catch (Exception e)
            {
                Fail("LateUpdate", e);
            }
        }

        private void Apply()
        {
            if (head == null || headObj == null) return;
            // Shrinking the Head bone tucks the bear head inside the mask. The mask is a child of
            // that bone and shrinks with it, so the lines below divide by the head's lossy scale
            // to undo it. With a head lossy scale of 1 before the shrink and shrink 0.02, hr is
            // 0.02. A target world scale of 1 then gives the mask a local scale of 50.
            head.localScale = headBaseScale * shrink;
            // The floor avoids a division by zero when shrink is 0.
            float hr = Mathf.Max(1e-6f, head.lossyScale.x);
            float root = RootLossy();
            float target = OwlbearRules.WorldScale(root, headScale);
            // The offset is in metres. Dividing by the head's lossy scale keeps it in metres after
            // the shrink, along the head's axes.
            headObj.localPosition = offset / hr;
            headObj.localRotation = Quaternion.Euler(pitch, 0f, 0f);
            headObj.localScale = Vector3.one * (target / hr);
        }

        private float RootLossy()
        {
            return Mathf.Max(0.0001f, transform.lossyScale.x);
        }

        private void SetupAccents(int layer)
        {
            accentNote = "";
            if (!AccentsEnabled) { accentNote = "off (OwlbearAccents=false)"; return; }
            foreach (KeyValuePair<string, Mesh> a in OwlbearArt.Accents)
            {
                Transform bone = FindBone(transform, a.Key);
                if (bone == null)
                {
                    TWLog.Info("[Owlbear] accent '" + a.Key + "' skipped on " + name + ": bone not found");
                    // A missing bone is still recorded, so AccentSummary can report it as missing.
                    accents.Add(new Accent { BoneName = a.Key });
                    continue;
                }
                GameObject o = new GameObject(AccentObjectPrefix + a.Key);
                o.layer = layer;
                o.AddComponent<MeshFilter>().sharedMesh = a.Value;
                MeshRenderer r = o.AddComponent<MeshRenderer>();
                r.sharedMaterial = material;
                // Accents stay hidden until bound, so they never sit unparented at the root.
                r.enabled = false; // revealed once bound, so nothing floats
                accents.Add(new Accent { BoneName = a.Key, Bone = bone, Obj = o.transform, Renderer = r });
            }
        }

        /// <summary>
        /// Parent each piece to its bone. On a ragdoll clone the living bear's local placement is copied
        /// per bone name; otherwise each piece starts at the head's position and rotation at head scale.
        /// </summary>
        private void BindAccents(bool inherit)
        {
            float w = OwlbearRules.WorldScale(RootLossy(), headScale);
            foreach (Accent x in accents)
            {
                if (x.Obj == null || x.Bone == null) continue;
                Accent from = null;
                if (inherit && inheritedAccents != null)
                    foreach (Accent c in inheritedAccents) if (c.Bound && c.BoneName == x.BoneName) { from = c; break; }
                Transform t = x.Obj;
                t.SetParent(x.Bone, false);
                if (from != null)
                {
                    t.localPosition = from.LocalPos;
                    t.localRotation = from.LocalRot;
                    t.localScale = from.LocalScale;
                }
                else
                {
                    t.position = head.position;
                    t.rotation = head.rotation;
                    // Dividing by the bone's lossy scale gives the piece the same world scale w as
                    // the mask.
                    t.localScale = Vector3.one * (w / Mathf.Max(1e-6f, x.Bone.lossyScale.x));
                }
                x.LocalPos = t.localPosition;
                x.LocalRot = t.localRotation;
                x.LocalScale = t.localScale;
                x.Bound = true;
                x.Renderer.enabled = true;
            }
        }

        /// <summary>
        /// Measure each bone's bind transform from the CURRENT pose: the mask's world placement is the head's
        /// position and rotation at the configured world scale, expressed in each bone's local space.
        /// </summary>
        private void BindNow(string how)
        {
            float w = OwlbearRules.WorldScale(RootLossy(), headScale);
            Matrix4x4 bind = Matrix4x4.TRS(head.position, head.rotation, Vector3.one * w);
            Transform[] order = { head, neck, chest };
            Matrix4x4[] poses = new Matrix4x4[3];
            // Bindpose i is bone i's worldToLocal times the mask placement. At bind time, skinning
            // maps each vertex back to that placement, and afterwards the mesh follows each bone.
            // The order here must match mantle.bones, which is head, neck, chest.
            for (int i = 0; i < 3; i++) poses[i] = order[i].worldToLocalMatrix * bind;
            BindWith(poses, how);
            BindAccents(false);
        }

        private void BindWith(Matrix4x4[] poses, string how)
        {
            // The array is copied, so a ragdoll that inherited the living bear's array does not
            // share it.
            bindposes = (Matrix4x4[])poses.Clone();
            // mantleMesh is this bear's own instance, so the new bindposes leave the template and
            // other bears untouched.
            mantleMesh.bindposes = bindposes;
            // The bounds live in the neck's local space because the neck is the root bone.
            // Dividing by the neck's scale keeps the box about 4 m wide in the world. A neck lossy
            // scale of 0.5 gives e = 4 and a local box 8 wide.
            float nr = Mathf.Max(1e-4f, neck.lossyScale.x);
            float e = 2f / nr;
            mantle.localBounds = new Bounds(Vector3.zero, new Vector3(e * 2f, e * 2f, e * 2f));
            mantle.enabled = true;
            status = "bound (" + how + ")";
            TWLog.Info("[Owlbear] mantle bound: " + how + " on " + name);
        }
        private void Fail(string where, Exception e)
        {
            // Only the first failure is recorded and logged.
            if (failed) return;
            failed = true;
            status = "disabled: " + where + ": " + e.Message;
            TWLog.Warn("[Owlbear] look disabled on " + name + " (" + where + "): " + e.Message);
            // Disabling also runs OnDisable, which restores again; the cleared fields make that a
            // no-op.
            enabled = false; // stop retrying every frame
            Restore();
        }

        /// <summary>Undo the head and body edits while the look is disabled.</summary>
        private void OnDisable()
        {
            Restore();
        }

        /// <summary>Re-apply the fur and tint edits and show the pieces when the look is enabled again.</summary>
        private void OnEnable()
        {
            // Unity also calls OnEnable right after the component is added, before Start. ready is
            // false then, so nothing happens. The head shrink returns through Apply.
            if (ready && !failed)
            {
                HideBearFur();
                TintBody();
                ShowPieces(true);
            }
        }

        private void ShowPieces(bool on)
        {
            if (headObj != null) headObj.gameObject.SetActive(on);
            if (mantle != null) mantle.gameObject.SetActive(on);
            foreach (Accent x in accents) if (x.Obj != null) x.Obj.gameObject.SetActive(on);
        }

        private void OnDestroy()
        {
            Living.Remove(this);
            Restore();
            // The mask, mantle and accents belong to this component. The cached material is shared
            // and stays.
            if (headObj != null) UnityEngine.Object.Destroy(headObj.gameObject);
            if (mantle != null) UnityEngine.Object.Destroy(mantle.gameObject);
            foreach (Accent x in accents) if (x.Obj != null) UnityEngine.Object.Destroy(x.Obj.gameObject);
            accents.Clear();
            // The mantle mesh is this bear's own instance, so it is destroyed with the look.
            if (mantleMesh != null) UnityEngine.Object.Destroy(mantleMesh);
        }

        /// <summary>
        /// Put the head back and undo the body edits, on any way the look goes away. OnDisable,
        /// OnDestroy and Fail all land here.
        /// </summary>
        private void Restore()
        {
            // headBaseScale is only captured during Setup. Before ready it still holds
            // Vector3.one, which must not be written onto the head.
            if (head != null && ready) head.localScale = headBaseScale;
            // The mask, mantle and accents hide with the unshrunk head; OnEnable shows them again.
            ShowPieces(false);
            if (bearFur != null)
            {
                bearFur.enabled = true;
                // Each field is cleared after it is undone. A second Restore (Fail, then
                // OnDisable, then OnDestroy) does nothing, and OnEnable can apply the edits again.
                bearFur = null;
            }
            if (tintedBody != null)
            {
                tintedBody.sharedMaterials = bodyOriginal;
                tintedBody = null;
            }
        }

        /// <summary>
        /// Re-colour the bear's body with the configured tint, one tinted material per source material.
        /// A configured value that does not parse logs once at warning.
        /// </summary>
        private void TintBody()
        {
            // Never tint twice. A second pass would tint the tinted copies and overwrite
            // bodyOriginal with them.
            if (tintedBody != null) return;
            string text = BodyTintText;
            float r, g, b;
            // warnedTint is static, so a bad tint value warns once per session, not once per bear.
            if (!OwlbearRules.ParseTint(text, out r, out g, out b) && !warnedTint)
            {
                warnedTint = true; TWLog.Warn("[Owlbear] Bestiary/OwlbearBodyTint '" + text + "' is not 'r,g,b' (0 to 2 each); body tint off.");
            }
            // A tint of (1,1,1) leaves the body's materials untouched.
            if (OwlbearRules.IsIdentity(r, g, b)) return;
            SkinnedMeshRenderer body = FindRenderer(transform, BearBodyRenderer);
            if (body == null) { TWLog.Info("[Owlbear] no 'Asora' body renderer on " + name + " - nothing to tint"); return; }
            Material[] shared = body.sharedMaterials;
            Material[] sub = new Material[shared.Length];
            Color tint = new Color(r, g, b, 1f);
            bool any = false;
            for (int i = 0; i < shared.Length; i++)
            {
                Material m = shared[i];
                sub[i] = m;
                // Null slots, materials whose name ends in _TWOwl and shaders without _Color keep
                // the source material.
                if (m == null || m.name.EndsWith("_TWOwl", System.StringComparison.Ordinal) || !m.HasProperty("_Color")) continue;
                sub[i] = TWTint.Tinted(m, tint);
                any = true;
            }
            // If nothing was tinted, tintedBody stays null and Restore has nothing to put back.
            if (!any) return;
            bodyOriginal = shared;
            tintedBody = body;
            body.sharedMaterials = sub;
        }

        /// <summary>
        /// Hide Asora's fur cards (its Plane renderer) so the mask mounts straight to skin, unless they are
        /// explicitly requested.
        /// </summary>
        private void HideBearFur()
        {
            if (BearFurShown) return;
            SkinnedMeshRenderer fur = FindRenderer(transform, BearFurRenderer);
            if (fur == null) { TWLog.Info("[Owlbear] no 'Plane' fur renderer on " + name + " - nothing to hide"); return; }
            fur.enabled = false; // reversible and tied to the bear, unlike touching its shader
            bearFur = fur;
        }

        /// <summary>
        /// Whether the accent pieces are built. Defaults on when the config entry is missing.
        /// </summary>
        internal static bool AccentsEnabled { get { return Cfg.OwlbearAccents == null || Cfg.OwlbearAccents.Value; } }
        /// <summary>
        /// The fur cards stay hidden unless the entry exists and is true.
        /// </summary>
        internal static bool BearFurShown { get { return Cfg.OwlbearBearFur != null && Cfg.OwlbearBearFur.Value; } }

        /// <summary>
        /// Body colour multiplier, "r,g,b" 0 to 2 per channel. (1,1,1) is off.
        /// </summary>
        internal static string BodyTintText { get { return Cfg.OwlbearBodyTint != null ? Cfg.OwlbearBodyTint.Value : DefaultBodyTint; } }

        internal bool IsBound { get { return bindposes != null; } }
        internal Matrix4x4[] Bindposes { get { return bindposes; } }
        internal Material LookMaterial { get { return material; } }
        internal string Status { get { return status; } }
        internal string TextureProps { get { return textureProps; } }

        internal static bool IsHeadless()
        {
            return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
        }

        /// <summary>
        /// One dedicated flat normal for every normal slot, so they never fall back to anything odd.
        /// </summary>
        private static Texture2D flatNormal;

        private static Texture2D FlatNormal
        {
            get
            {
                if (flatNormal != null) return flatNormal;
                // The texture is linear (last argument true), so (0.5, 0.5, 1) is stored as is and
                // reads as a flat tangent-space normal. It is built once and shared.
                flatNormal = new Texture2D(1, 1, TextureFormat.RGBA32, false, true)
                {
                    name = "TW_OwlbearFlatNormal"
                };
                flatNormal.SetPixel(0, 0, new Color(0.5f, 0.5f, 1f, 1f));
                flatNormal.Apply(false, false);
                return flatNormal;
            }
        }

        internal static Transform FindBone(Transform root, string exactName)
        {
            // This returns the first depth-first match, inactive children included. Bone names
            // must be unique for the right one to be found.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == exactName) return t;
            return null;
        }

        private static SkinnedMeshRenderer FindRenderer(Transform root, string exactName)
        {
            foreach (SkinnedMeshRenderer r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.name == exactName) return r;
            return null;
        }

        /// <summary>
        /// A copy of the bear's material (cached per source material) with every texture slot but the main
        /// one filled with a flat normal or black, the listed floats, colours and keywords turned off, and
        /// the art atlas as its main texture.
        /// </summary>
        private static Material GetMaterial(Material source, out string props)
        {
            // The cache is keyed by the source material's instance ID, so bears sharing a body
            // material share one copy. A destroyed copy fails the null test and is rebuilt.
            int key = source.GetInstanceID();
            Material cached;
            if (Materials.TryGetValue(key, out cached) && cached != null)
            {
                props = string.Join(", ", cached.GetTexturePropertyNames());
                return cached;
            }
            cached = new Material(source) { name = "TW_OwlbearMat" };
            string[] names = cached.GetTexturePropertyNames();
            props = string.Join(", ", names);
            if (!loggedProps)
            {
                loggedProps = true;
                TWLog.Info("[Owlbear] bear shader '" + source.shader.name + "' texture slots: " + props);
                TWLog.Info("[Owlbear] bear material: " + DescribeMaterial(source, names));
            }

            // fill every other slot with a neutral texture
            foreach (string n in names)
            {
                // The main slot is skipped here because it gets the atlas below.
                if (n == "_MainTex") continue;
                Texture t = source.GetTexture(n);
                bool is2D = t != null && t.dimension == TextureDimension.Tex2D;
                // Only slots CanAssign2D allows are replaced; all others keep the source texture.
                if (OwlbearRules.CanAssign2D(n, t != null, is2D))
                    cached.SetTexture(n, OwlbearRules.IsNormalSlot(n) ? FlatNormal : Texture2D.blackTexture);
            }

            // switch off the shader's extra features
            foreach (string flag in OwlbearRules.OffFloats)
                if (cached.HasProperty(flag)) cached.SetFloat(flag, 0f);
            foreach (string c in OwlbearRules.ClearColors)
                if (cached.HasProperty(c)) cached.SetColor(c, Color.clear);
            foreach (string kw in OwlbearRules.OffKeywords) cached.DisableKeyword(kw);

            // the paintwork comes from OUR atlas
            cached.mainTexture = OwlbearArt.Atlas;
            if (cached.HasProperty("_MainTex")) cached.SetTexture("_MainTex", OwlbearArt.Atlas);
            // The colour copied from the bear is reset to white.
            if (cached.HasProperty("_Color")) cached.SetColor("_Color", Color.white);
            // These settings change the shared atlas itself, for everything that uses it.
            OwlbearArt.Atlas.filterMode = FilterMode.Point;
            OwlbearArt.Atlas.wrapMode = TextureWrapMode.Clamp;

            Materials[key] = cached;
            return cached;
        }

        /// <summary>Texture slots, logged floats and colours, and keywords of the source material.</summary>
        private static string DescribeMaterial(Material source, string[] names)
        {
            var sb = new StringBuilder();
            foreach (string n in names)
            {
                Texture t = source.GetTexture(n);
                sb.Append(n).Append('=').Append(t == null ? "none" : t.name + " " + t.width + "x" + t.height).Append("; ");
            }
            foreach (string f in OwlbearRules.LoggedFloats)
                if (source.HasProperty(f)) sb.Append(f).Append('=').Append(source.GetFloat(f).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append("; ");
            foreach (string c in OwlbearRules.LoggedColors)
                if (source.HasProperty(c)) sb.Append(c).Append('=').Append(source.GetColor(c).ToString()).Append("; ");
            sb.Append("keywords: ").Append(string.Join(" ", source.shaderKeywords));
            return sb.ToString();
        }

        /// <summary>
        /// Give a creature's ragdoll the look of the living Owlbear it came from. Returns whether the
        /// ragdoll carries the look.
        /// </summary>
        internal static bool StyleRagdoll(Character creature, Ragdoll ragdoll)
        {
            if (Headless.Active) return false;
            if (creature == null || ragdoll == null) return false;
            TWOwlbearLook living = creature.GetComponent<TWOwlbearLook>();
            if (living == null) return false;
            // A ragdoll that already carries the look is reported as styled, and no second
            // component is added.
            if (ragdoll.GetComponent<TWOwlbearLook>() != null) return true;
            TWOwlbearLook child = ragdoll.gameObject.AddComponent<TWOwlbearLook>();
            child.InitRagdoll(living);
            return true;
        }

        /// <summary>
        /// `tw_bestiary owlhead info`: the built asset, the config in force, and the state of the nearest living bear.
        /// </summary>
        internal static string Info(Vector3 from)
        {
            OwlbearArt.Ensure();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Owlbear look: " + (OwlbearArt.Error != null ? "ART ERROR " + OwlbearArt.Error : OwlbearArt.Stats));
            sb.AppendLine("  config: OwlbearLook=" + Enabled + ", scale " + (Cfg.OwlbearHeadScale != null ? Cfg.OwlbearHeadScale.Value : 1f) + ", offset '" + (Cfg.OwlbearHeadOffset != null ? Cfg.OwlbearHeadOffset.Value : "0,0,0") + "', pitch " + (Cfg.OwlbearHeadPitch != null ? Cfg.OwlbearHeadPitch.Value : 0f) + ", shrink " + (Cfg.OwlbearHeadShrink != null ? Cfg.OwlbearHeadShrink.Value : 0.02f));
            sb.AppendLine("  bear fur cards: " + (BearFurShown ? "shown (OwlbearBearFur=true)" : "hidden"));
            float tr, tg, tb;
            string tt = BodyTintText;
            bool tOk = OwlbearRules.ParseTint(tt, out tr, out tg, out tb);
            sb.AppendLine("  body tint: " + (tOk ? (OwlbearRules.IsIdentity(tr, tg, tb) ? "off (1,1,1)" : tt + " (Asora)") : "invalid '" + tt + "', off"));
            sb.AppendLine("  accents: " + (!AccentsEnabled ? "OwlbearAccents=false" : OwlbearArt.Accents.Count + " in the art (" + string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(OwlbearArt.Accents, x => x.Key))) + ")"));
            TWOwlbearLook best = null;
            float bd = float.MaxValue;
            foreach (TWOwlbearLook b in Living)
            {
                if (b == null) continue;
                // Compared as squared distances. The square root is taken only once, for display.
                float d = (b.transform.position - from).sqrMagnitude;
                if (d < bd) { bd = d; best = b; }
            }
            if (best == null)
            {
                sb.Append("  no living Owlbear with the look (spawn TW_Owlbear)");
                return sb.ToString();
            }
            sb.AppendLine("  nearest: " + best.name + ", " + Mathf.Sqrt(bd).ToString("0.0") + " m, state: " + best.status);
            sb.AppendLine("  accents on it: " + best.AccentSummary());
            sb.Append("  shader texture slots: " + best.textureProps);
            return sb.ToString();
        }

        private string AccentSummary()
        {
            if (accents.Count == 0) return accentNote != "" ? accentNote : "none";
            return string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(accents, a => a.BoneName + (a.Bone == null ? " (bone missing)" : a.Bound ? " (bound)" : " (waiting)"))));
        }
        /// <summary>
        /// `tw_bestiary owlhead refresh`: replaces the look on every living bear within the radius with a fresh one,
        /// which reads the config again and binds anew. Returns how many were replaced.
        /// </summary>
        internal static int Refresh(Vector3 from, float radius)
        {
            int count = 0;
            // A copy is iterated because replaced components leave Living on destroy and new ones
            // join it in Start.
            foreach (TWOwlbearLook b in new List<TWOwlbearLook>(Living))
            {
                if (b == null) continue;
                // Compared squared against radius squared. A bear exactly on the radius counts.
                if ((b.transform.position - from).sqrMagnitude > radius * radius) continue;
                GameObject go = b.gameObject;
                // Destroy takes effect at the end of the frame. The old component's OnDestroy
                // restores the head and body and removes its pieces. The new component reads the
                // config and binds on its own.
                UnityEngine.Object.Destroy(b);
                go.AddComponent<TWOwlbearLook>();
                count++;
            }
            return count;
        }
        private sealed class Accent
        {
            public string BoneName;
            public Transform Bone;
            public Transform Obj;
            public MeshRenderer Renderer;
            public bool Bound;
            public Vector3 LocalPos;
            public Vector3 LocalScale = Vector3.one;
            public Quaternion LocalRot = Quaternion.identity;
        }
    }
    /// <summary>
    /// Lets the attacker's creature behaviour adjust its outgoing hit after SEMan.ModifyAttack.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAttack))]
    internal static class Patch_SEMan_ModifyAttack
    {
        [HarmonyPostfix]
        private static void Postfix(SEMan __instance, ref HitData hitData)
        {
            try
            {
                Character attacker = __instance.m_character;
                if (attacker == null || hitData == null) return;
                TWCreature creature;
                // Only attackers with a TWCreature component are affected.
                if (!attacker.TryGetComponent<TWCreature>(out creature)) return;
                creature.ModifyOutgoing(hitData);
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed so a failure here never breaks the game's
                // attack.
                Safe.Log("SEMan.ModifyAttack postfix", e);
            }
        }
    }
    /// <summary>
    /// Tells the attacker's creature behaviour that its hit landed on another character.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Patch_Character_Damage
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null) return;
                Character attacker = hit.GetAttacker();
                // Self-damage is not reported as a landed hit.
                if (attacker == null || attacker == __instance) return;
                TWCreature creature;
                if (!attacker.TryGetComponent<TWCreature>(out creature)) return;
                creature.NotifyLanded(__instance, hit);
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed so the game's damage call always completes.
                Safe.Log("Character.Damage postfix", e);
            }
        }
    }
}
