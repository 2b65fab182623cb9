/*
 * Defines the bestiary's creature and drop data, a developer mesh-and-landmark export tool, an
 * ice-horn and tint look for dragons, drop-list helpers, and two loot console commands.
 * CreatureDef holds one creature's identity, config entries and spawn data, and DropSpec describes
 * one stack of its drops. DropRules turns an inherited CharacterDrop list into a replacement:
 * amounts scaled, trophies removed, extras appended. DropRules.Format prints a drop list as one
 * line. CreatureMeshExport finds the nearest live creature of a prefab and writes OBJ files,
 * textures and a landmarks text file, all in the head bone's frame. DragonAppearance builds its
 * horns once in Start, then refreshes visibility and tint about once a second from the boss config
 * and a networked flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using FennoTia.Core;
using FennoTia.Features;

namespace FennoTia.Bestiary;

/// <summary>
/// One creature of the bestiary: a near clone of an existing character (so its animations
/// and sounds exist), tinted, resized, with altered drops and its own spawn settings.
/// </summary>
internal sealed class CreatureDef
{
    public CreatureKind Kind;
    public string Id;
    public string DisplayName;

    /// <summary>Vanilla character prefab to clone.</summary>
    public string Base;
    public float Cr;
    public float Health;
    public Color? Tint;
    public Character.Faction? Faction;
    public string Group;
    public Action<GameObject> Customize;

    /// <summary>The creature's own drops.</summary>
    public DropSpec[] Drops;
    /// <summary>Drops this creature adds on top of its base prefab's own.</summary>
    public DropSpec[] ExtraDrops;
    /// <summary>This creature leads its group: a natural spawn of it brings companions along
    /// (TWLeaderGroup).</summary>
    public bool LeaderGroup;

    /// <summary>
    /// These stay null until config is bound; SpawnsAllowed reads a missing entry as "off".
    /// </summary>
    public ConfigEntry<bool> Enabled;
    public ConfigEntry<float> SpawnMultiplier;
    public ConfigEntry<float> HealthCfg;
    public ConfigEntry<float> DamageCfg;

    /// <summary>Scales the damage the creature deals; 1 is vanilla.</summary>
    public float DamageScale = 1f;

    /// <summary>Scales how hard the creature's hits push their target; 1 is vanilla.</summary>
    public float PushScale = 1f;

    /// <summary>Visual scale, applied to the prefab's transform (so the hit box scales too).</summary>
    public float Scale = 1f;

    /// <summary>Extra spawn arrangements for this creature.</summary>
    public SpawnRule[] Spawns = new SpawnRule[0];

    /// <summary>Balance reasoning, shown by the creature command.</summary>
    public string VanillaNote = "";

    /// <summary>One line describing what the creature does differently.</summary>
    public string Mechanic = "";

    /// <summary>Scales the amounts of the drop bill together, so a creature's whole payout can be
    /// trimmed or raised without renumbering every line. 1 leaves it exactly as written.</summary>
    public float DropAmountScale = 1f;

    /// <summary>Spawn arrangements built on behalf of this creature, tracked so they can be removed
    /// again.</summary>
    public readonly List<SpawnSystem.SpawnData> LiveSpawns = new List<SpawnSystem.SpawnData>();

    /// <summary>
    /// Derived names: an Id of "FrostWolf" gives the prefab "TW_FrostWolf" and the name key
    /// "tw_frostwolf_name".
    /// </summary>
    public string Prefab => "TW_" + Id;
    public string NameKey => "tw_" + Id.ToLowerInvariant() + "_name";
    public bool Registered;

    /// <summary>
    /// False when either entry is missing, the creature is disabled, or the multiplier is zero or
    /// negative, so a multiplier of 0 switches spawning off even while Enabled is true.
    /// </summary>
    public bool SpawnsAllowed
        => Enabled != null && Enabled.Value && SpawnMultiplier != null && SpawnMultiplier.Value > 0f;

    /// <summary>The cloned prefab; set once registered.</summary>
    public GameObject PrefabObject;
}

/// <summary>
/// One drop stack: prefab name, amount range, chance (0..1).
/// </summary>
internal sealed class DropSpec
{
    public string Prefab;
    public int Min = 1, Max = 1;
    public float Chance = 1f;
    public DropSpec(string prefab, int min, int max, float chance)
    {
        Prefab = prefab; Min = min; Max = max; Chance = chance;
    }
}

/// <summary>
/// Developer tooling that writes files under the BepInEx root. Nothing else in this document calls
/// it.
/// </summary>
internal static class CreatureMeshExport
{
    /// <summary>
    /// Used when the command gets no prefab name or a blank one.
    /// </summary>
    internal const string DefaultPrefab = "Bjorn";
    /// <summary>
    /// In metres, measured from the local player.
    /// </summary>
    internal const float SearchRadius = 40f;
    /// <summary>Dev tool. Dumps the meshes of the nearest live creature of a prefab, plus text
    /// landmarks (origin = the head joint), so a particle emitter can be placed against the
    /// real head. The frame is the head bone's own axes, metres, bone scale removed, x mirrored.
    /// Lists every bone's position, every renderer's material with its main texture, and the
    /// vertices bound to the head bone. Returns what was written.
    /// </summary>
    internal static string Export(string prefabName, string headBoneName)
    {
        // Baking meshes and reading textures need a graphics device, so a headless server returns
        // before touching any renderer.
        if (Core.Headless.Active)
        {
            return "This visual command requires a graphics device and is unavailable on a headless server.";
        }

        Player me = Player.m_localPlayer;
        if (me == null)
        {
            return "Load a character first.";
        }

        string prefab = string.IsNullOrEmpty(prefabName) ? DefaultPrefab : prefabName.Trim();
        // Candidates are non-player characters whose prefab name matches, ignoring case, sorted
        // nearest first. Because of that order, FirstOrDefault with the radius test returns the
        // nearest creature if it lies within 40 m, and null otherwise.
        Character target = Character.GetAllCharacters()
                                    .Where(c => c != null && !c.IsPlayer()
                                                && string.Equals(Utils.GetPrefabName(c.gameObject), prefab,
                                                    StringComparison.OrdinalIgnoreCase))
                                    .OrderBy(c => Vector3.Distance(c.transform.position, me.transform.position))
                                    .FirstOrDefault(c =>
                                        Vector3.Distance(c.transform.position, me.transform.position) <= SearchRadius);
        if (target == null)
        {
            return "No live '" + prefab + "' within " + SearchRadius.ToString("0")
                   + " m. Spawn one first (devcommands, spawn " + prefab + "), then run this again.";
        }

        // Prefers the "Visual" child so bones and renderers come from the model. Without that
        // child it searches the whole character.
        Transform root = target.transform.Find("Visual") ?? target.transform;
        Transform head = HeadBone(root, headBoneName);
        if (head == null)
        {
            return "No head bone found on " + prefab + " (pass its name: tw_bestiary exportmesh " + prefab
                   + " <bone>; the landmarks list every bone).";
        }

        string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "FennoTia-dump");
        Directory.CreateDirectory(dir);
        string stem = "creature_" + prefab.ToLowerInvariant();
        // The inverse of the head's pose with unit scale turns world points into head-local metres
        // with bone scale removed. A point 0.1 m along the head's right axis maps to (0.1, 0, 0)
        // before mirroring.
        Matrix4x4 toHead = Matrix4x4.TRS(head.position, head.rotation, Vector3.one).inverse;
        StringBuilder land = new StringBuilder();
        land.AppendLine("# FennoTia creature landmarks, written by tw_bestiary exportmesh " +
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        land.AppendLine("# Creature: " + prefab + " (" + target.name + "), level " + target.GetLevel()
                        + ", root scale " + ObjExport.V(target.transform.lossyScale));
        land.AppendLine("# Frame: origin = head joint (" + head.name
                        + "), axes = that bone's local axes, metres, bone scale removed. x mirrored like the OBJ.");
        land.AppendLine("# Pose: its current animation pose (stand near it while it idles).");
        land.AppendLine("head bone lossy scale: " + ObjExport.V(head.lossyScale));
        land.AppendLine("creature forward in the frame: " + ObjExport.V(ObjExport.Mirror(
            toHead.MultiplyVector(target.transform.forward).normalized)));
        land.AppendLine("creature up in the frame: " + ObjExport.V(ObjExport.Mirror(
            toHead.MultiplyVector(target.transform.up).normalized)));
        land.AppendLine("creature root (feet) in the frame: " + ObjExport.V(ObjExport.Mirror(
            toHead.MultiplyPoint3x4(target.transform.position))));
        List<string> written = new List<string>();
        // Caches one file name per texture, so a texture shared by several materials is dumped
        // once. A null value records a dump that failed.
        Dictionary<Texture, string> texFiles = new Dictionary<Texture, string>();
        List<SkinnedMeshRenderer> renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                                                  .Where(r => r.sharedMesh != null).ToList();
        // Counts only meshes that were actually written, so file indices stay consecutive when a
        // renderer is skipped.
        int ix = 0;
        foreach (SkinnedMeshRenderer smr in renderers)
        {
            // The temporary mesh is destroyed in finally, which covers the continue and exception
            // paths too.
            Mesh baked = new Mesh();
            try
            {
                smr.BakeMesh(baked);
                if (baked.vertexCount == 0)
                {
                    land.AppendLine("\n== " + smr.name + ": baking gave no vertices (mesh not readable?)");
                    continue;
                }

                // Baked vertices are relative to the renderer's transform. This matrix moves them
                // into the head frame, with scale left out as it is in toHead.
                Matrix4x4 toFrame = toHead * Matrix4x4.TRS(smr.transform.position,
                    smr.transform.rotation, Vector3.one);
                Vector3[] verts = baked.vertices.Select(v => ObjExport.Mirror(toFrame.MultiplyPoint3x4(v))).ToArray();
                Vector3[] normals = baked.normals.Select(v => ObjExport.Mirror(toFrame.MultiplyVector(v).normalized))
                                         .ToArray();
                // The source UVs are read only when the mesh is readable. Reading an unreadable
                // mesh's data is not allowed.
                Vector2[] uvs = BakedUvs(baked.uv, smr.sharedMesh.isReadable ? smr.sharedMesh.uv : null,
                    baked.vertexCount);
                List<int[]> faces = new List<int[]>();
                for (int s = 0; s < baked.subMeshCount; s++)
                {
                    faces.Add(baked.GetTriangles(s));
                }

                // Example: prefab "Bjorn" and renderer "Body (1)" as the first mesh give
                // "creature_bjorn_0_Body__1_.obj".
                string objFile = stem + "_" + (ix++) + "_" + SafeFileName(smr.name) + ".obj";
                File.WriteAllText(Path.Combine(dir, objFile),
                    ObjExport.Obj(stem + "_" + smr.name, verts, normals, uvs, faces));
                written.Add(objFile);

                land.AppendLine();
                land.AppendLine("== " + smr.name + " (" + objFile + ", " + verts.Length + " vertices, "
                                + (smr.enabled && smr.gameObject.activeInHierarchy ? "visible" : "hidden")
                                + ", readable " + smr.sharedMesh.isReadable + ")");
                land.AppendLine(ObjExport.BoxLine("all vertices", verts));
                land.AppendLine("uvs: " + (uvs.Length == verts.Length ? "written (vt)" : "none"));
                foreach (Material mat in smr.sharedMaterials)
                {
                    land.AppendLine(MaterialLine(mat, dir, stem, texFiles, written));
                }

                // BoneWeight indices point into this renderer's own bone array, so the head must
                // be found there and not in the scene hierarchy.
                int headIndex = Array.IndexOf(smr.bones, head);
                if (headIndex >= 0 && smr.sharedMesh.isReadable)
                {
                    BoneWeight[] weights = smr.sharedMesh.boneWeights;
                    // Math.Min keeps the index inside both arrays if the weights and vertices
                    // differ in length. A vertex counts as head-bound when its total weight on the
                    // head is at least 0.5.
                    List<Vector3> bound = Enumerable.Range(0, Math.Min(verts.Length, weights.Length))
                                                    .Where(v => Weight(weights[v], headIndex) >= 0.5f)
                                                    .Select(v => verts[v]).ToList();
                    land.AppendLine(ObjExport.BoxLine(
                        "head vertices (weight >= 0.5 on the head bone)", bound));
                }
                else
                {
                    land.AppendLine("head vertices: " + (headIndex < 0
                        ? "the head bone is not one of this mesh's bones" : "mesh not readable"));
                }
            }
            catch (Exception ex)
            {
                // A failure on one renderer is logged into the landmarks, and the loop moves on to
                // the next renderer.
                land.AppendLine("\n== " + smr.name + ": failed: " + ex.Message);
            }
            finally
            {
                UnityEngine.Object.Destroy(baked);
            }
        }

        land.AppendLine();
        land.AppendLine("== bones (position in the frame, name)");
        foreach (Transform bone in root.GetComponentsInChildren<Transform>(true))
        {
            // Indents two spaces per level of depth below root, capped at 20 spaces, so anything
            // deeper than 10 levels lines up at the cap.
            land.AppendLine(new string(' ', Math.Min(20, RaceLooks.Depth(bone, root) * 2))
                            + ObjExport.V(ObjExport.Mirror(toHead.MultiplyPoint3x4(bone.position)))
                            + "  " + bone.name);
        }

        string lmFile = stem + "_landmarks.txt";
        File.WriteAllText(Path.Combine(dir, lmFile), land.ToString());
        TWLog.Info("[Bestiary] exportmesh " + prefab + ": " + string.Join(", ", written) + " + " + lmFile
                   + " -> " + dir);
        // The message lists the written OBJ and PNG files, then the landmarks file that is always
        // written.
        return (written.Count == 0 ? "Wrote no mesh" : "Wrote " + string.Join(", ", written))
               + " and " + lmFile + " to " + dir + ". Local reference only, don't share or commit them.";
    }

    /// <summary>The creature's own head bone, picked the same way RaceLooks picks one for the races.</summary>
    internal static Transform HeadBone(Transform root, string configured)
    {
        Transform[] all = root.GetComponentsInChildren<Transform>(true);
        // Passes bone names and depths as two parallel lists. The returned index points into the
        // same array, and a negative index means no head bone was found.
        int pick = RaceLooks.PickHeadBone(all.Select(b => b.name).ToList(), all.Select(b => RaceLooks.Depth(b, root)).ToList(),
            configured);
        return pick >= 0 ? all[pick] : null;
    }

    /// <summary>UVs in source order, from the baked mesh when it carries them and from the source
    /// mesh when it does not.</summary>
    internal static Vector2[] BakedUvs(Vector2[] baked, Vector2[] source, int vertexCount)
    {
        // Each source must match the vertex count exactly. Example: no baked UVs and 500 source
        // UVs for 500 vertices returns the source. Zero vertices, or no match, gives an empty
        // array, which the landmarks report as "none".
        if (baked != null && baked.Length == vertexCount && vertexCount > 0) return baked;
        if (source != null && source.Length == vertexCount && vertexCount > 0) return source;
        return new Vector2[0];
    }

    private static string MaterialLine(Material mat, string dir, string stem,
        Dictionary<Texture, string> texFiles, List<string> written)
    {
        // Builds one landmarks line per material slot. A null slot still gets a line.
        if (mat == null)
        {
            return "material: none";
        }

        StringBuilder line = new StringBuilder("material: " + mat.name +
                                               ", shader " + (mat.shader != null ? mat.shader.name : "?"));
        if (mat.HasProperty("_Color"))
        {
            line.Append(", _Color " + mat.GetColor("_Color"));
        }

        Texture tex = mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
        if (tex == null)
        {
            line.Append(", no main texture");
            return line.ToString();
        }

        // The first time a texture is seen, it is dumped and the dump's own report is appended.
        // Later sightings only name the file.
        if (!texFiles.TryGetValue(tex, out string file))
        {
            file = stem + "_tex_" + SafeFileName(tex.name) + ".png";
            StringBuilder why = new StringBuilder();
            try
            {
                RaceLooks.DumpTexture(tex, Path.Combine(dir, file), why, "texture");
                written.Add(file);
            }
            catch (Exception ex)
            {
                why.Append("texture dump failed: " + ex.Message);
                // Stores null so later materials sharing this texture show "(failed)" and don't
                // try the dump again.
                file = null;
            }

            texFiles[tex] = file;
            line.Append(", " + why.ToString().Trim());
        }
        else
        {
            line.Append(", main texture " + tex.name + " -> " + (file ?? "(failed)"));
        }

        return line.ToString();
    }

    /// <summary>
    /// Sums the weight over all four influence slots. Example: bone 3 in slot 0 at 0.6 and in slot
    /// 2 at 0.1 gives 0.7 for bone 3.
    /// </summary>
    private static float Weight(BoneWeight w, int bone)
        => (w.boneIndex0 == bone ? w.weight0 : 0f) + (w.boneIndex1 == bone ? w.weight1 : 0f)
           + (w.boneIndex2 == bone ? w.weight2 : 0f) + (w.boneIndex3 == bone ? w.weight3 : 0f);

    /// <summary>
    /// Keeps letters, digits, '_' and '-' and turns every other character into '_'. Example: "Body
    /// (1)" becomes "Body__1_". A null or empty name becomes "mesh".
    /// </summary>
    private static string SafeFileName(string s)
    {
        StringBuilder b = new StringBuilder();
        foreach (char c in s ?? "")
        {
            b.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
        }

        return b.Length == 0 ? "mesh" : b.ToString();
    }
}

/// <summary>
/// Ice horns on a dragon's head bone and a frosted tint on its renderers, bluer once its
/// phase-two flag is set. For the boss dragon both apply only while a boss config exists.
/// </summary>
public sealed class DragonAppearance : MonoBehaviour
{
    private Character _c;
    /// <summary>
    /// Each renderer's property block as it was at Start, restored whenever the override is off.
    /// </summary>
    private readonly Dictionary<Renderer, MaterialPropertyBlock> _original
        = new Dictionary<Renderer, MaterialPropertyBlock>();
    private GameObject _horns;
    private Mesh _mesh;
    private Material _material;
    private Renderer[] _renderers;
    private float _next;
    private bool _boss;

    private void Start()
    {
        // A null graphics device type means a headless process. Update also stays off, since the
        // component is disabled.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            // no graphics device: nothing to render and no renderers to tint
            enabled = false;
            return;
        }

        _c = GetComponent<Character>();
        // Only the prefab named exactly "Dragon" takes the boss path, which sets the horn size and
        // the config check in Update.
        _boss = Utils.GetPrefabName(gameObject) == "Dragon";
        // Start runs once, so if the visual is not there yet, _renderers stays null and Update
        // returns at once for this instance from then on.
        GameObject visual = _c?.GetVisual();
        if (visual == null)
        {
            // model not built yet
            return;
        }

        _renderers = visual.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer r in _renderers)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            _original[r] = block;
        }

        Transform head = null;
        // Takes the first transform in hierarchy order named "head" or ending in "_head", ignoring
        // case.
        foreach (Transform t in visual.GetComponentsInChildren<Transform>(true))
        {
            if (t.name.Equals("head", StringComparison.OrdinalIgnoreCase) ||
                t.name.EndsWith("_head", StringComparison.OrdinalIgnoreCase))
            {
                head = t;
                break;
            }
        }

        if (head == null)
        {
            // Stops before building horns. _renderers is already set, so Update still tints.
            Core.TWLog.Warn("[Mountain] dragon head bone unavailable; retaining native horns.");
            return;
        }

        _horns = new GameObject("TW_IceHorns");
        _horns.transform.SetParent(head, false);
        _mesh = Horn();
        Shader shader = Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
        if (shader != null)
        {
            _material = new Material(shader) { color = new Color(0.72f, 0.9f, 1f) };
        }

        // Dividing by the head's world scale keeps the horns' world size fixed. Example: a
        // non-boss head at lossy scale 0.01 gets a local size of 0.22 / 0.01 = 22. The 0.01 floor
        // keeps a zero scale from dividing by zero.
        float size = (_boss ? 1.2f : 0.22f) /
                     Mathf.Max(0.01f, head.lossyScale.x);
        // side takes only -1 and 1, giving two horns mirrored across the head's x axis.
        for (int side = -1; side <= 1; side += 2)
        {
            GameObject horn = new GameObject("IceHorn");
            horn.transform.SetParent(_horns.transform, false);
            horn.transform.localPosition = new Vector3(side * size * 0.3f, size * 0.15f, 0f);
            horn.transform.localRotation = Quaternion.Euler(-25f, 0f, side * -20f);
            horn.transform.localScale = Vector3.one * size;
            horn.AddComponent<MeshFilter>().sharedMesh = _mesh;
            horn.AddComponent<MeshRenderer>().sharedMaterial = _material;
        }
    }

    private void Update()
    {
        // Also skips instances whose Start never found renderers, and runs only once _next has
        // passed.
        if (_c == null || _renderers == null || Time.time < _next)
        {
            return;
        }

        // 1 Hz: a phase flip while standing in range appears within the second
        _next = Time.time + 1f;
        // Non-boss dragons always get the override. The boss gets it only while BossConfig.For
        // returns a config for it.
        bool override_ = !_boss || BossConfig.For(_c) != null;
        if (_horns != null)
        {
            _horns.SetActive(override_);
        }
        // the ZDO is authoritative on whoever simulates this instance
        bool p2 = _c.m_nview != null && _c.m_nview.IsValid() &&
                  _c.m_nview.GetZDO().GetBool("TW_phase2", false);
        foreach (Renderer r in _renderers)
        {
            if (r == null)
            {
                continue;
            }

            if (!override_)
            {
                // The blocks captured at Start are put back, which removes any tint set earlier.
                r.SetPropertyBlock(_original[r]);
                continue;
            }

            // Reads the renderer's current block first, so only _Color changes and other
            // per-renderer properties stay.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            block.SetColor("_Color", p2 ? new Color(0.7f, 1.1f, 1.7f) : new Color(1.3f, 1.4f, 1.5f));
            r.SetPropertyBlock(block);
        }
    }

    /// <summary>
    /// A cone: 8 ring vertices of radius 0.16 at y = 0, an apex at (0, 1, -0.2) so the horn leans
    /// back, and a base centre. Each of the 8 sides adds one side triangle and one base-cap
    /// triangle, giving 8 × 2 × 3 = 48 indices.
    /// </summary>
    private static Mesh Horn()
    {
        Vector3[] v = new Vector3[10];
        int[] t = new int[48];
        for (int i = 0; i < 8; i++)
        {
            v[i] = new Vector3(Mathf.Cos(i * Mathf.PI / 4f) * 0.16f, 0f, Mathf.Sin(i * Mathf.PI / 4f) * 0.16f);
        }

        v[8] = new Vector3(0f, 1f, -0.2f);
        v[9] = Vector3.zero;
        for (int i = 0; i < 8; i++)
        {
            int j = i * 6;
            t[j] = i; t[j + 1] = 8; t[j + 2] = (i + 1) % 8;
            t[j + 3] = (i + 1) % 8; t[j + 4] = 9; t[j + 5] = i;
        }

        Mesh mesh = new Mesh { name = "TW_IceHorn", vertices = v, triangles = t };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Frees the mesh and material this component created, which are not tied to any asset.
    /// </summary>
    private void OnDestroy()
    {
        if (_mesh != null)
        {
            Destroy(_mesh);
        }

        if (_material != null)
        {
            Destroy(_material);
        }
    }
}

internal static class DropRules
{
    /// <summary>Scales an amount up by the factor, never below the original.</summary>
    public static int ScaleAmount(int amount, float scale)
    {
        // A scale at or below 1 and a non-positive amount come back unchanged, so drops can grow
        // but never shrink here.
        if (scale <= 1f || amount <= 0)
        {
            return amount;
        }

        // The small epsilon stops float error from pushing an exact product up. 2 × 1.5 gives 3,
        // not 4. 3 × 1.25 = 3.75 gives 4.
        return Math.Max(amount, (int)Math.Ceiling((double)amount * scale - 0.0001));
    }

    /// <summary>Copy of one inherited drop with both amounts scaled.</summary>
    public static CharacterDrop.Drop Copy(CharacterDrop.Drop d, float scale)
    {
        int min = ScaleAmount(d.m_amountMin, scale);
        // Scaling min and max separately can't reverse them, but clamping to min keeps min ≤ max
        // in any case.
        int max = Math.Max(min, ScaleAmount(d.m_amountMax, scale));
        // Builds a new Drop, so the inherited entries on the base prefab are never changed.
        return new CharacterDrop.Drop
        {
            m_prefab = d.m_prefab, m_amountMin = min, m_amountMax = max,
            m_chance = d.m_chance, m_onePerPlayer = d.m_onePerPlayer,
            m_levelMultiplier = d.m_levelMultiplier,
            m_levelMultiplierNotAmount = d.m_levelMultiplierNotAmount,
            m_dontScale = d.m_dontScale
        };
    }

    /// <summary>The replacement drop list: inherited drops scaled, trophies left out, followed by
    /// extras.</summary>
    public static List<CharacterDrop.Drop> Build(IList<CharacterDrop.Drop> inherited,
        float scale, IEnumerable<CharacterDrop.Drop> extras, Func<CharacterDrop.Drop, string> nameOf)
    {
        List<CharacterDrop.Drop> list = new List<CharacterDrop.Drop>();
        if (inherited != null)
        {
            foreach (CharacterDrop.Drop d in inherited)
            {
                if (d == null)
                {
                    continue;
                }

                string np = nameOf(d);
                // Trophies are dropped by name prefix, case-sensitive. A drop whose name is null
                // is kept.
                if (np != null && np.StartsWith("Trophy", StringComparison.Ordinal))
                {
                    continue;
                }

                list.Add(Copy(d, scale));
            }
        }

        if (extras != null)
        {
            // Extras are appended as given, so no scale is applied to them.
            list.AddRange(extras);
        }

        return list;
    }

    /// <summary>One line per drop, for the creature command: "IronScrap x1-3, TrophyWraith x1 @50%".</summary>
    public static string Format(IList<CharacterDrop.Drop> drops, Func<CharacterDrop.Drop, string> nameOf)
    {
        if (drops == null || drops.Count == 0)
        {
            return "(no drops)";
        }

        StringBuilder sb = new StringBuilder();
        foreach (CharacterDrop.Drop d in drops)
        {
            if (d == null)
            {
                continue;
            }

            if (sb.Length > 0)
            {
                sb.Append(", ");
            }

            sb.Append(nameOf(d) ?? "?").Append(" x").Append(d.m_amountMin);
            // A range is printed only when max exceeds min. Otherwise a single amount is shown.
            if (d.m_amountMax > d.m_amountMin)
            {
                sb.Append('-').Append(d.m_amountMax);
            }

            // Chances within 0.0001 of 1 print no percent. 0.5 prints "@50%" and 0.125 prints
            // "@12.5%".
            if (d.m_chance < 0.9999f)
            {
                sb.Append(" @").Append((d.m_chance * 100f).ToString("0.#", CultureInfo.InvariantCulture)).Append('%');
            }
        }

        // A list holding only null entries also gives "(no drops)".
        return sb.Length == 0 ? "(no drops)" : sb.ToString();
    }
}

internal static class LootCommands
{
    public static void Register()
    {
        CommandManager cm = CommandManager.Instance;
        // The lambda feeds the console's completion list with the spell ids from the loot pool.
        cm.AddConsoleCommand(new TwCommand("tw_scroll",
            "tw_scroll [spell_id]: give yourself a spell scroll (random when no id is given).", true,
            Scroll, () => LootTables.Pool().Select(kv => kv.Key).ToList()));
        cm.AddConsoleCommand(new TwCommand("tw_potion",
            "tw_potion [amount]: give yourself Potions of Healing.", true, Potion, null));
    }

    private static string Scroll(string[] args)
    {
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            return "Spawn into a world first.";
        }

        // A given id is trimmed and lower-cased before the check. With no argument, a random id is
        // picked from the loot tables.
        string spell = args != null && args.Length > 0
            ? args[0].Trim().ToLowerInvariant()
            : LootTables.RandomSpellId();
        if (!LootTables.IsKnownSpellId(spell))
        {
            return "Unknown spell id '" + spell + "'. Try: " +
                   string.Join(", ", LootTables.Pool().Select(kv => kv.Key).ToArray());
        }

        ItemDrop.ItemData data = LootTables.NewScroll(spell);
        if (data == null)
        {
            return "The scroll item is not registered.";
        }

        string verdict = Give(p, data);
        return verdict + " " + ScrollItem.DisplayName(data) + " (level " + LootTables.LevelOf(spell) + ")";
    }

    private static string Potion(string[] args)
    {
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            return "Spawn into a world first.";
        }

        int amount = 1;
        if (args != null && args.Length > 0)
        {
            // A failed parse leaves amount at 0, and the clamp then turns it into 1. "50" becomes
            // 10.
            int.TryParse(args[0], out amount);
        }

        ItemDrop.ItemData data = LootTables.NewPotion(Mathf.Clamp(amount, 1, 10));
        if (data == null)
        {
            return "The potion item is not registered.";
        }

        // Reports the stack size the new item actually carries, which can differ from the request
        // once clamped.
        return Give(p, data) + " Potion of Healing x" + data.m_stack;
    }

    private static string Give(Player p, ItemDrop.ItemData data)
    {
        if (p.GetInventory().AddItem(data))
        {
            return "Added:";
        }

        // When the inventory refuses the item, it drops 1.2 m in front of the player and 1 m up.
        ItemDrop.DropItem(data, 0, p.transform.position + p.transform.forward * 1.2f + Vector3.up, Quaternion.identity);
        return "Inventory full, dropped:";
    }
}
