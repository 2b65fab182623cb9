using System;
using System.Collections.Generic;
using FennoTia.Core;
using FennoTia.Features;
using UnityEngine;
using UnityEngine.Rendering;

namespace FennoTia.Spells
{
    /// <summary>
    /// The front end of the Mage Armor shell, in the way of ShieldBubble: the status effect announces,
    /// hides and ends it through SpellFx (kind "shell"); each receiver spawns it on the caster through a
    /// MageArmorShellDriver and SpellFx fades, ticks and disposes it.
    ///
    /// Missing art: the shell's shader "Icewindheim/MagicShell" comes with the plug-in's asset bundle, which
    /// is not in the repository. ShellMaterial asks for it by name (Shader.Find); under the stand-in that is a
    /// blank placeholder shader, so the material is a plain one and nothing is drawn.
    /// </summary>
    internal static class MageArmorShell
    {
        /// <summary>The render state of one shown shell.</summary>
        internal sealed class State
        {
            /// <summary>The object SpellFx tracks; it hangs under the caster, so it goes with them.</summary>
            public GameObject Marker;
            public float Born;
            /// <summary>NaN while not fading; otherwise the age at which the fade began.</summary>
            public float FadeAge = float.NaN;
            public float FadeSeconds;
            public bool Fading { get { return !float.IsNaN(FadeAge); } }
            /// <summary>Set by the driver when the fade has run out or a tick failed.</summary>
            public bool Done;
            /// <summary>The caster is the local player (for LocalOnly).</summary>
            public bool Local;
            public MageArmorShellDriver Driver;
        }

        private static readonly HashSet<string> Logged = new HashSet<string>();
        private static Material _material;

        internal static bool Enabled => SpellCfg.MageArmorShell != null && SpellCfg.MageArmorShell.Value;
        internal static bool LocalOnly => SpellCfg.MageArmorShellLocalOnly != null && SpellCfg.MageArmorShellLocalOnly.Value;
        internal static float Opacity =>
            SpellCfg.MageArmorShellOpacity != null ? SpellCfg.MageArmorShellOpacity.Value : MageArmorShellRules.DefaultOpacity;
        internal static string HelmMode =>
            SpellCfg.MageArmorHelm != null && SpellCfg.MageArmorHelm.Value != null ? SpellCfg.MageArmorHelm.Value : MageArmorHelmRules.Replace;
        internal static string HelmPrefabName =>
            SpellCfg.MageArmorHelmPrefab != null && !string.IsNullOrEmpty(SpellCfg.MageArmorHelmPrefab.Value)
                ? SpellCfg.MageArmorHelmPrefab.Value : "HelmetDrake";

        /// <summary>One key per wearer, shared by Announce, Hide and Ended.</summary>
        internal static string Key(Character c) { return "magearmorshell" + c.GetZDOID(); }

        /// <summary>Shows (or keeps showing) the wearer's shell for everyone; each viewer decides by its own
        /// settings whether it is drawn.</summary>
        internal static void Announce(Character c)
        {
            if (c == null) return;
            SpellFx.Shell(Key(c), MageArmorShellRules.Lifetime, c.GetZDOID());
        }

        /// <summary>The worn armour no longer allows the spell: the shell fades out.</summary>
        internal static void Hide(Character c)
        {
            if (c == null) return;
            SpellFx.Stop(Key(c), MageArmorShellRules.FadeOutSeconds);
        }

        /// <summary>The spell ended: the shell fades out.</summary>
        internal static void Ended(Character c)
        {
            if (c == null) return;
            SpellFx.Stop(Key(c), MageArmorShellRules.FadeOutSeconds);
        }

        /// <summary>Builds the shell on a receiving client; null when headless or there is no caster.</summary>
        internal static State Spawn(Player caster, bool local)
        {
            if (caster == null || Headless.Active) return null;
            MageArmorShellDriver driver = caster.GetComponent<MageArmorShellDriver>();
            if (driver == null) driver = caster.gameObject.AddComponent<MageArmorShellDriver>();
            var st = new State { Born = Time.time, Local = local, Driver = driver, Marker = new GameObject("TW_MageArmorShellMarker") };
            st.Marker.transform.SetParent(caster.transform, false);
            driver.Begin(st);
            return st;
        }

        internal static void BeginFade(State st, float seconds)
        {
            // A second fade while already fading is ignored, so the first timing stands.
            if (st == null || st.Fading) return;
            st.FadeAge = Time.time - st.Born;
            st.FadeSeconds = seconds;
        }

        internal static bool Alive(State st)
        {
            return st != null && !st.Done && st.Marker != null && st.Driver != null;
        }

        internal static void Dispose(State st)
        {
            if (st == null) return;
            if (st.Driver != null) st.Driver.End(st);
            st.Done = true;
            if (st.Marker != null) UnityEngine.Object.Destroy(st.Marker);
        }

        /// <summary>The shared shell material, built once from the shell shader; null (logged once) when the
        /// shader is missing or unusable here.</summary>
        internal static Material ShellMaterial()
        {
            if (_material != null) return _material;
            Shader shader = Shader.Find(MageArmorShellRules.ShaderName);
            if (shader == null || !MageArmorShellRules.ShaderUsable(shader.name, shader.isSupported))
            {
                LogOnce("shader", "shader '" + MageArmorShellRules.ShaderName + "' is missing or unsupported; no shell.");
                return null;
            }
            _material = new Material(shader) { name = MageArmorShellRules.MaterialName };
            return _material;
        }

        internal static void LogOnce(string key, string message)
        {
            if (Logged.Add(key)) TWLog.Warn("[MageArmorShell] " + message);
        }

        internal static void Break(string where, Exception ex)
        {
            LogOnce("break:" + where, where + " failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Rules: the local-only switch, the shader/opacity fallbacks,
    /// the memory clamp and the part selection.
    /// </summary>
    public static class MageArmorShellRules
    {
        /// <summary>
        /// Used whenever the opacity setting is NaN. At the 3x sweep flare, 0.25 gives 0.75.
        /// </summary>
        public const float DefaultOpacity = 0.25f;
        public const string MaterialName = "TW_MagicShell";
        public const string ShaderName = "Icewindheim/MagicShell";

        // The shader takes the sweep height in its own world space; the driver folds
        // the player's own y into the value it sends, so these stay height-relative.
        public const float Lifetime = 20f;
        public const float SweepSeconds = 0.5f;
        public const float SettleSeconds = 0.4f;
        public const float FadeOutSeconds = 0.6f;
        public const float SweepBoost = 3f;
        /// <summary>
        /// Sent once the sweep is over. It is a constant, so the driver's change check sends it
        /// once and then stops.
        /// </summary>
        public const float SweepNone = 100000f;

        public const float MinHeight = 0.5f;
        public const float MaxHeight = 50f;

        /// <summary>
        /// Seconds between announcements of a shell that stays shown.
        /// </summary>
        public const float ReannounceInterval = 8f;

        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        public static float Clamp01(float v)
        {
            // Math.Min and Math.Max pass NaN through, so NaN is caught first and maps to 0.
            return !float.IsNaN(v) ? Math.Max(0f, Math.Min(1f, v)) : 0f;
        }

        // smoothstep(0,1,t): 3t^2 - 2t^3, with t clamped to 0..1.
        static float Smooth(float t)
        {
            t = Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        public static float ClampOpacity(float v)
        {
            // NaN gives the default here, not the 0 that Clamp01 alone would return.
            return !float.IsNaN(v) ? Clamp01(v) : DefaultOpacity;
        }

        // A non-finite height is taken at the floor; never a degenerate volume.
        public static float ClampHeight(float h)
        {
            return Finite(h) ? Math.Max(MinHeight, Math.Min(MaxHeight, h)) : MinHeight;
        }

        public static float SweepY(float age, float feetY, float height, float width)
        {
            // A negative or non-finite width counts as 0. The band runs from one width below the
            // feet to one width above the top, so it enters and leaves whole. Example: feet 0,
            // height 1.8 and width 0.25 run from -0.25 to 2.05, and at age 0.25 s (t 0.5) the band
            // sits at 0.9.
            float w = Finite(width) ? Math.Max(0f, width) : 0f;
            float top = ClampHeight(height);
            float from = feetY - w;
            float to = feetY + top + w;
            // A NaN age starts at the bottom, and a negative age is clamped there too.
            return from + (to - from) * Smooth(float.IsNaN(age) ? 0f : age / SweepSeconds);
        }

        public static bool SweepDone(float age)
        {
            // A NaN age is never done, so SweepValue falls back to SweepY, which treats it as age
            // 0.
            return age >= SweepSeconds;
        }

        /// <summary>
        /// The value to send: the band's height while it is sweeping, then the sentinel
        /// that puts it out of range for good.
        /// </summary>
        public static float SweepValue(float age, float feetY, float height, float width)
        {
            return SweepDone(age) ? SweepNone : SweepY(age, feetY, height, width);
        }

        /// <summary>
        /// The build factor for a shell that is <paramref name="age"/> seconds old: it
        /// flares while sweeping and settles to the plain opacity.
        /// </summary>
        public static float BuildFactor(float age)
        {
            // A flat 3x while sweeping, then an ease down to 1x over SettleSeconds. Example: at
            // age 0.7 s, t is 0.5 and the factor is 3 - 2 * 0.5 = 2. From 0.9 s on it is 1.
            if (float.IsNaN(age) || age <= SweepSeconds) return SweepBoost;
            return SweepBoost + (1f - SweepBoost) * Smooth((age - SweepSeconds) / SettleSeconds);
        }

        /// <summary>
        /// The intensity multiplier: the build factor until the shell starts to fade,
        /// then the fade ramp.
        /// </summary>
        public static float Envelope(float age, float fadeAge, float fadeSeconds, out bool done)
        {
            done = false;
            // A NaN fade age means no fade has started.
            if (float.IsNaN(fadeAge)) return BuildFactor(age);
            // A zero or negative fade length ends the shell at once.
            float t = fadeSeconds > 0f ? (age - fadeAge) / fadeSeconds : 1f;
            if (t >= 1f) { done = true; return 0f; }
            // The fade starts from the factor frozen at fadeAge, so a fade begun mid-sweep falls
            // from the full flare. Example: t 0.5 leaves half of it.
            return BuildFactor(fadeAge) * OutCurve(t);
        }

        // smoothstep eased out: 1 at t = 0, falling to 0 at t >= 1.
        public static float OutCurve(float t)
        {
            // A negative t, before the fade age, clamps to 0 and keeps the full value.
            float k = Clamp01(t);
            float e = 1f - k;
            return e * e * (3f - 2f * e);
        }

        public static float Opacity(float setting, float factor)
        {
            // A NaN or negative factor gives 0. Example: setting 0.25 times factor 3 is 0.75,
            // while setting 0.5 times 3 clamps to 1.
            return Clamp01(ClampOpacity(setting) * Math.Max(0f, float.IsNaN(factor) ? 0f : factor));
        }

        /// <summary>Shown when enabled, except a local caster's shell while LocalOnly is on.</summary>
        public static bool ShouldShow(bool enabled, bool localOnly, bool casterIsLocal)
        {
            // With LocalOnly on, the local caster's own shell is the one hidden; everyone else's
            // still shows.
            return enabled && !(localOnly && casterIsLocal);
        }

        /// <summary>
        /// A shown shell is announced again once every
        /// <see cref="ReannounceInterval"/> seconds.
        /// </summary>
        public static bool ShouldReannounce(float sinceLast)
        {
            return sinceLast >= ReannounceInterval;
        }

        public static ShellAction NextAction(bool armorAllows, bool wasShown, float sinceLast)
        {
            // Hide is only sent for a shell that was shown; an unshown one needs nothing.
            if (!armorAllows) return wasShown ? ShellAction.Hide : ShellAction.None;
            if (wasShown && !ShouldReannounce(sinceLast)) return ShellAction.None;
            // A shell not yet shown is announced at once, whatever sinceLast says.
            return ShellAction.Announce;
        }

        // The shader has to be both supported here and the one we asked for.
        public static bool ShaderUsable(string shaderName, bool supported)
        {
            // This is an exact name match. A shader loaded under another name fails, and so does a
            // supported one with the wrong name.
            return supported && shaderName == ShaderName;
        }

        /// <summary>Slot pairing count: only as many as both ends carry.</summary>
        public static int SlotCount(int materialCount, int subMeshCount)
        {
            // Zero or negative on either side gives 0, which Include treats as nothing to draw.
            // Example: 3 materials on a 2-submesh mesh give 2 slots.
            if (materialCount <= 0 || subMeshCount <= 0) return 0;
            return Math.Min(materialCount, subMeshCount);
        }

        /// <summary>What the driver needs to know about a renderer to use it as a part.</summary>
        public static bool Include(ShellCandidate c)
        {
            // ChestOver, LegsOver and Other are never taken.
            if (c.Source != ShellSource.Body && c.Source != ShellSource.Armor
                                             && c.Source != ShellSource.RacePart) return false;
            if (!c.Enabled || !c.ActiveInHierarchy) return false;
            if (c.IsOwnShell) return false; // never wrap our own shell
            if (c.HasCloth) return false;   // a cloth must own its deformation
            // IsMeshRenderer is not consulted. A renderer of any other type fails here through its
            // zero counts.
            return SlotCount(c.MaterialCount, c.SubMeshCount) > 0;
        }

        /// <summary>
        /// A renderer that is off now but would be taken once switched on is watched,
        /// so switching it on triggers a rebuild.
        /// </summary>
        public static bool WatchWhenOff(ShellCandidate c)
        {
            // c is a copy, so forcing the flags leaves the caller's value alone. This only asks
            // whether Include would pass once the renderer is on. A renderer that is already on
            // and rejected is not watched.
            if (c.Enabled && c.ActiveInHierarchy) return false;
            c.Enabled = true;
            c.ActiveInHierarchy = true;
            return Include(c);
        }

        public static bool Mirror(bool sourceEnabled, bool sourceActive, bool shown)
        {
            return shown && sourceEnabled && sourceActive;
        }

        public static int Mix(int h, int v)
        {
            // This is unchecked int arithmetic, so overflow wraps rather than throws. Example:
            // Mix(2, 5) = 67.
            return h * 31 + v;
        }

        public static bool SignatureChanged(int[] previous, int[] now, int count)
        {
            // A missing or short array counts as changed, which forces a rebuild.
            if (previous == null || now == null || previous.Length < count || now.Length < count) return true;
            for (int i = 0; i < count; i++)
                if (previous[i] != now[i]) return true;
            return false;
        }
    }

    public enum ShellSource { Body, Armor, RacePart, ChestOver, LegsOver, Other }

    public struct ShellCandidate
    {
        public ShellSource Source;
        public bool Enabled;
        public bool ActiveInHierarchy;
        public bool IsOwnShell;
        public bool HasCloth;
        public int MaterialCount;
        public int SubMeshCount;
        public bool IsMeshRenderer;
    }

    public enum ShellAction { None, Announce, Hide }

    /// <summary>
    /// Mirrors the worn armour onto a copy of each part in the shader, with the mana
    /// colour and a single bright band of light that sweeps up the body (the "vortex").
    /// Mesh, bones and bounds are copied, so no coordinate conversion is involved;
    /// the driver only has to keep the copy dressed correctly.
    /// </summary>
    internal sealed class MageArmorShellDriver : MonoBehaviour
    {
        const string RaceAnchorName = "tw_racelook";

        /// <summary>
        /// Property IDs are looked up once, not per frame.
        /// </summary>
        static readonly int OpacityId = Shader.PropertyToID("_Opacity");
        static readonly int SweepYId = Shader.PropertyToID("_SweepY");

        readonly List<Link> _links = new List<Link>();
        readonly List<Renderer> _watch = new List<Renderer>();
        readonly List<Renderer> _sources = new List<Renderer>();

        // Everything on a part that could change what the copy looks like: the part's
        // renderers, their material and bound mesh, plus which sets are worn and on.
        int[] _sig = new int[10];
        /// <summary>
        /// Nine entries are filled and the tenth slot is spare. The two arrays swap roles on a
        /// change, so nothing is allocated per frame.
        /// </summary>
        int[] _sigNow = new int[10];
        /// <summary>
        /// Used until the first rebuild measures the body.
        /// </summary>
        float _height = 1.8f;
        float _bottomOffset;

        MaterialPropertyBlock _block;
        bool _blockDirty;
        /// <summary>
        /// -1 is below anything Opacity returns, and NaN never compares approximately equal. So the
        /// first frame after Begin always sends the block.
        /// </summary>
        float _lastOpacity = -1f;
        float _lastSweep = float.NaN;

        struct Link { public Renderer Shell; public Renderer Source; }

        Player _player;
        VisEquipment _vis;
        MageArmorShell.State _st;

        // The silver armour built over the body on each rebuild.
        SilverArmorVisual _silver;

        // Memo of the rebuild signature. Building and comparing are both pure, so
        // this changes nothing about when the shell refreshes; it only stops the work
        // being redone on frames where nothing the look depends on has moved.
        bool _haveSig;

        // Whether the worn hood is currently hidden under the shell.
        bool _hidesHelmet;

        void OnDestroy() { Teardown(); }

        internal bool HidesHelmet { get { return _hidesHelmet; } }

        void Awake()
        {
            _player = GetComponent<Player>();
            _vis = GetComponent<VisEquipment>();
        }

        internal void Begin(MageArmorShell.State st)
        {
            // Any copies from an earlier state are removed before the new state takes over.
            Teardown();
            _st = st;
            // Any value that must be forced on the first frame, so the shader never
            // runs with a cache left over from a previous effect instance.
            _lastOpacity = -1f;
            _lastSweep = float.NaN;
        }

        internal void End(MageArmorShell.State st)
        {
            // Only the state that began the shell can end it; a late End from an earlier cast is
            // ignored.
            if (!ReferenceEquals(_st, st)) return;
            Teardown();
            _st = null;
        }

        // Late, so the rebuild reads the finished animation pose and arrangement.
        void LateUpdate()
        {
            if (_st == null) return;
            try { Tick(); }
            catch (Exception ex)
            {
                // A failing tick stops the effect for good and marks it done, rather than throwing
                // again every frame.
                MageArmorShell.Break("the shell driver", ex);
                Teardown();
                if (_st != null) _st.Done = true;
                _st = null;
            }
        }

        void Tick()
        {
            MageArmorShell.State st = _st;
            if (_player == null || _vis == null || _player.m_visual == null) return;

            // Age in game time since the state was born; it drives both the sweep and the
            // envelope.
            float age = Time.time - st.Born;
            float factor;
            bool endedClean;
            factor = MageArmorShellRules.Envelope(age, st.FadeAge, st.FadeSeconds, out endedClean);
            // The fade has run out, so the copies go and the state is marked done.
            if (endedClean) { Teardown(); st.Done = true; return; }

            if (!MageArmorShellRules.ShouldShow(MageArmorShell.Enabled, MageArmorShell.LocalOnly, st.Local))
            {
                // Tears down only when something is left, so repeated hidden frames cost nothing.
                // The cleared signature makes the next shown frame rebuild.
                if (_links.Count > 0 || _haveSig) Teardown();
                return;
            }

            if (SignatureChanged()) Rebuild();
            if (_links.Count == 0)
            {
                // No shell on this frame → no hood is hidden.
                SetHidesHelmet(false);
                return;
            }

            // The race's teardown decision.
            SetHidesHelmet(MageArmorHelmRules.HidesWornHelmet(
                MageArmorShell.HelmMode,
                _vis.m_currentHelmetItemHash != 0,
                IsDragonborn(),
                true,
                st.Fading,
                _player.IsDead(),
                _silver != null && _silver.HelmBuilt));

            // A copy whose source went away is switched off the moment it stops
            // mirroring — it must not wait out the whole timer.
            for (int i = 0; i < _links.Count; i++)
            {
                Link l = _links[i];
                if (l.Shell == null) continue;
                bool keep = l.Source != null && l.Source.enabled && l.Source.gameObject.activeInHierarchy;
                if (l.Shell.enabled != keep) l.Shell.enabled = keep;
            }

            float opacity = MageArmorShellRules.Opacity(MageArmorShell.Opacity, factor);
            // The feet height is read afresh each frame and lowered by _bottomOffset, so the band
            // follows the player and starts at the lowest part. 0.25 is the band's width.
            float y = MageArmorShellRules.SweepValue(age, _player.transform.position.y + _bottomOffset,
                                                     _height, 0.25f);

            // The block only changes when the intensity or the sweep does; every link
            // shares it. A sweep that is parked out of range changes nothing, so it is
            // sent once more and then left alone.
            if (_blockDirty || !Mathf.Approximately(opacity, _lastOpacity)
                || !Mathf.Approximately(y, _lastSweep))
            {
                _lastOpacity = opacity;
                _lastSweep = y;
                _blockDirty = false;
                // Created once and reused for every later change.
                MaterialPropertyBlock block = _block ?? (_block = new MaterialPropertyBlock());
                // Cleared so the block carries only these two values.
                block.Clear();
                block.SetFloat(OpacityId, opacity);
                block.SetFloat(SweepYId, y);
                for (int i = 0; i < _links.Count; i++)
                {
                    Renderer r = _links[i].Shell;
                    if (r != null) r.SetPropertyBlock(block);
                }
            }
        }

        // A cheap fingerprint of everything the copy charts against. Comparing this per
        // frame is what lets the steady state cost almost nothing; it is only a memo, so
        // a stale match could never beat the full rebuild that the comparison gates.
        bool SignatureChanged()
        {
            int n = 0;
            _sigNow[n++] = _vis.m_modelIndex;
            _sigNow[n++] = _vis.m_currentChestItemHash;
            _sigNow[n++] = _vis.m_currentLegItemHash;
            _sigNow[n++] = _vis.m_currentHelmetItemHash;
            _sigNow[n++] = _vis.m_currentShoulderItemHash;
            _sigNow[n++] = _vis.m_currentUtilityItemHash;

            // The race body and its one worn instance each actually carries.
            SkinnedMeshRenderer body = _vis.m_bodyModel;
            // A missing body or mesh contributes 0.
            int bodyId = body != null && body.sharedMesh != null ? body.sharedMesh.GetInstanceID() : 0;
            bodyId = MageArmorShellRules.Mix(bodyId,
                _vis.m_helmetItemInstance != null ? _vis.m_helmetItemInstance.GetInstanceID() : 0);
            bodyId = Fold(bodyId, _vis.m_chestItemInstances);
            bodyId = Fold(bodyId, _vis.m_legItemInstances);
            bodyId = Fold(bodyId, _vis.m_shoulderItemInstances);
            bodyId = Fold(bodyId, _vis.m_utilityItemInstances);
            _sigNow[n++] = bodyId;

            // Race parts hang off the helmet's parent, and are only (re)created when a
            // look is applied — so watching the part count picks up a re-dress.
            Transform anchor = RaceAnchor();
            _sigNow[n++] = anchor != null ? MageArmorShellRules.Mix(anchor.GetInstanceID(), anchor.childCount) : 0;

            // The hood and its flavour: a mode change re-points the silver by name.
            bool wantHelm = WantHelm();
            // The helm prefab name enters through its string hash, so switching flavour forces a
            // rebuild.
            _sigNow[n++] = MageArmorShellRules.Mix(wantHelm ? 1 : 0, MageArmorShell.HelmPrefabName.GetHashCode());

            // The first call after a teardown always counts as changed.
            bool changed = !_haveSig || MageArmorShellRules.SignatureChanged(_sig, _sigNow, n);

            // Something that was off may have been switched on, which is not in the
            // signature. Checking only the watched renderers is far cheaper than
            // walking for new ones.
            if (!changed)
            {
                for (int i = 0; i < _watch.Count; i++)
                {
                    Renderer r = _watch[i];
                    if (r != null && r.enabled && r.gameObject.activeInHierarchy) { changed = true; break; }
                }
            }

            if (changed)
            {
                // The swap makes the new signature the stored one and reuses the old array as
                // scratch next frame.
                int[] t = _sig; _sig = _sigNow; _sigNow = t;
                _haveSig = true;
            }
            return changed;
        }

        bool IsDragonborn()
        {
            // The config entry may not exist yet; a null entry counts as off.
            return RaceLooks.Enabled != null && RaceLooks.Enabled.Value
                && RaceLooks.VisualRaceOf(_player) == RaceId.Dragonborn;
        }

        /// <summary>
        /// Applies the hood-hiding decision. Syncing runs only on a <b>change</b>,
        /// so the race looks driver refreshes the helmet once per switch.
        /// </summary>
        void SetHidesHelmet(bool hide)
        {
            if (_hidesHelmet == hide) return;
            _hidesHelmet = hide;
            try
            {
                // The flag is stored before the sync, so a failed sync is only logged and is not
                // retried until the next change.
                RaceLooksDriver d = _player != null ? _player.GetComponent<RaceLooksDriver>() : null;
                if (d != null) d.SyncHelmetNow();
            }
            catch (Exception ex) { TWLog.Debug("[MageArmorShell] helmet sync failed: " + ex.Message); }
        }

        static int Fold(int h, List<GameObject> list)
        {
            // A null list mixes -1 and an empty one mixes its count of 0, so the two differ.
            if (list == null) return MageArmorShellRules.Mix(h, -1);
            for (int i = 0; i < list.Count; i++)
                h = MageArmorShellRules.Mix(h, list[i] != null ? list[i].GetInstanceID() : 0);
            return MageArmorShellRules.Mix(h, list.Count);
        }

        bool WantHelm()
        {
            return MageArmorHelmRules.HelmShown(MageArmorShell.HelmMode,
                _vis.m_currentHelmetItemHash != 0, IsDragonborn(), true);
        }

        // The object the race look parts hang off, found by name under the helmet's
        // parent; the rebuild signature carries its part count so a re-dress triggers it.
        Transform RaceAnchor()
        {
            Transform parent = _vis.m_helmet != null ? _vis.m_helmet.parent : null;
            if (parent == null) return null;
            // Transform.Find with a plain name searches direct children only.
            return parent.Find(RaceAnchorName);
        }

        void Rebuild()
        {
            // This also disposes the previous silver armour.
            DestroyLinks();
            _sources.Clear();
            _watch.Clear();

            VisEquipment vis = _vis;
            SkinnedMeshRenderer body = vis.m_bodyModel;
            Material shared = MageArmorShell.ShellMaterial();
            // Without the material or the body nothing is built. The signature is already stored,
            // so this is not retried until the signature or a watched renderer changes.
            if (shared == null || body == null) return;

            // The armour is built first: its materials are the body shell's too.
            _silver = new SilverArmorVisual(vis, shared);
            _silver.Build(WantHelm(), MageArmorShell.HelmPrefabName);

            // Only when it actually has a look do we touch the stock body's materials.
            if (_silver.BodyMaterial != null) Consider(body, ShellSource.Body);

            // The bounds cover the copied sources and the half-helm in world space; the silver
            // body pieces are not measured.
            bool any = false;
            Bounds wb = default(Bounds);

            for (int s = 0; s < _sources.Count; s++)
            {
                Renderer src = _sources[s];
                Renderer shell = MakeShell(src, _silver.BodyMaterial);
                if (shell == null) continue;
                _links.Add(new Link { Shell = shell, Source = src });
                if (!any) { wb = src.bounds; any = true; }
                else wb.Encapsulate(src.bounds);
            }
            // The silver pieces are shown and hidden with the body.
            foreach (Renderer sr in _silver.Renderers)
                _links.Add(new Link { Shell = sr, Source = body });
            // The half-helm's copy belongs to the same cover.
            foreach (Renderer hr in _silver.HelmRenderers)
            {
                if (hr == null) continue;
                if (!any) { wb = hr.bounds; any = true; }
                else wb.Encapsulate(hr.bounds);
            }

            float feet = _player.transform.position.y;
            // The offset is never above the feet. Example: a lowest bound 0.1 below the feet and a
            // top 1.9 above give offset -0.1 and height 2.0. With nothing measured, the height is
            // 1.8 from the feet.
            _bottomOffset = any ? Mathf.Min(0f, wb.min.y - feet) : 0f;
            _height = MageArmorShellRules.ClampHeight(any
                ? wb.max.y - (feet + _bottomOffset)
                : 1.8f);
            // Forces the block onto the new renderers even when opacity and sweep are unchanged.
            _blockDirty = true;

            // The shells are extra renderers the game has not seen: the LODGroup has
            // to count them, or they stay out of the chain.
            if (_links.Count > 0) _player.UpdateLodgroup();
        }

        // Keep only what the decision table in MageArmorShellRules.Include
        // allows, and keep watching the rest: a renderer that is off, or awake but
        // not active, gets switched on later and would otherwise be missed.
        void Consider(Renderer r, ShellSource kind)
        {
            if (r == null) return;
            ShellCandidate c = Describe(r, kind);
            if (MageArmorShellRules.Include(c)) { _sources.Add(r); return; }
            if (MageArmorShellRules.WatchWhenOff(c)) _watch.Add(r);
        }

        static ShellCandidate Describe(Renderer r, ShellSource kind)
        {
            // The name test matches the name MakeShell gives every copy.
            ShellCandidate c = new ShellCandidate
            {
                Source = kind,
                Enabled = r.enabled,
                ActiveInHierarchy = r.gameObject.activeInHierarchy,
                IsOwnShell = r.gameObject.name == "TW_MageArmorShell",
            };
            if (r is SkinnedMeshRenderer skinned)
            {
                c.IsMeshRenderer = true;
                c.MaterialCount = r.sharedMaterials.Length;
                c.SubMeshCount = skinned.sharedMesh != null ? skinned.sharedMesh.subMeshCount : 0;
                // Cloth is looked up by type name.
                c.HasCloth = r.GetComponent("Cloth") != null;
            }
            else if (r is MeshRenderer)
            {
                c.IsMeshRenderer = true;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                c.MaterialCount = r.sharedMaterials.Length;
                c.SubMeshCount = mf != null && mf.sharedMesh != null ? mf.sharedMesh.subMeshCount : 0;
            }
            // Other renderer types keep zero counts and so fail Include.
            return c;
        }

        // Mirrors one renderer onto a new GameObject, so the original is never touched:
        // no material pushed onto the game's own renderer.
        static Renderer MakeShell(Renderer src, Material mat)
        {
            // Named before its transform is set, so a half-built copy can still be recognised.
            GameObject go = new GameObject("TW_MageArmorShell");
            try
            {
                // The same layer puts the copy under the same cameras and culling. Parenting with
                // no local offset sets it exactly on the source.
                go.layer = src.gameObject.layer;
                go.transform.SetParent(src.transform, false);

                int slots;
                Renderer made;
                if (src is SkinnedMeshRenderer skinned)
                {
                    slots = MageArmorShellRules.SlotCount(skinned.sharedMaterials.Length,
                                                          skinned.sharedMesh.subMeshCount);
                    SkinnedMeshRenderer copy = go.AddComponent<SkinnedMeshRenderer>();
                    copy.sharedMesh = skinned.sharedMesh;
                    // Sharing bones and root bone makes the copy follow the source's skinning
                    // every frame.
                    copy.bones = skinned.bones;
                    copy.rootBone = skinned.rootBone;
                    copy.localBounds = skinned.localBounds;
                    copy.updateWhenOffscreen = skinned.updateWhenOffscreen;
                    copy.quality = skinned.quality;
                    made = copy;
                }
                else
                {
                    MeshFilter sf = src.GetComponent<MeshFilter>();
                    Mesh mesh = sf.sharedMesh;
                    slots = MageArmorShellRules.SlotCount(src.sharedMaterials.Length, mesh.subMeshCount);
                    MeshFilter copy = go.AddComponent<MeshFilter>();
                    copy.sharedMesh = mesh;
                    made = go.AddComponent<MeshRenderer>();
                }

                // Every slot gets the one shell material, for as many slots as both the materials
                // and the submeshes have.
                Material[] mats = new Material[slots];
                for (int s = 0; s < slots; s++) mats[s] = mat;
                made.sharedMaterials = mats;
                // The copy neither casts nor receives shadows and ignores probes, so it adds no
                // shadow of its own.
                made.shadowCastingMode = ShadowCastingMode.Off;
                made.receiveShadows = false;
                made.lightProbeUsage = LightProbeUsage.Off;
                made.reflectionProbeUsage = ReflectionProbeUsage.Off;
                made.enabled = true;
                return made;
            }
            catch (Exception ex)
            {
                // The half-built copy goes with it.
                UnityEngine.Object.Destroy(go);
                // Logged once under one key, however many copies fail.
                MageArmorShell.LogOnce("make-ex", "copying a renderer failed (" + src.name + "): " + ex.Message);
                return null;
            }
        }

        void DestroyLinks()
        {
            foreach (Link l in _links)
            {
                if (l.Shell == null) continue;
                // Off first, in case the object outlives us by a frame.
                l.Shell.enabled = false;
                UnityEngine.Object.Destroy(l.Shell.gameObject);
            }
            _links.Clear();
            _silver?.Dispose();
            _silver = null;
        }

        void Teardown()
        {
            SetHidesHelmet(false);
            // So an expired driver cannot leave a worn hood hidden after it has gone.
            DestroyLinks();
            _watch.Clear();
            _sources.Clear();
            // Cleared so the next shown frame rebuilds from scratch.
            _haveSig = false;
        }
    }
}
