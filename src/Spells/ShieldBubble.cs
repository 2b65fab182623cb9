using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using FennoTia.Core;

namespace FennoTia.Spells
{
    // The dome shown around a shield bearer while the shield holds.
    //
    // This is a rendering system only.  Damage, the duration and what
    // absorbs it all belong to SE_Shield, which is left untouched.
    //
    // The visuals are borrowed from vanilla: the SE_Shield asset's own start,
    // hit and break effects are resolved at runtime, the dome being the start
    // effects attached to the bearer.
    internal static class ShieldBubble
    {
        /// <summary>
        /// Property ids are looked up once and reused for every material and tick.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int TintId = Shader.PropertyToID("_TintColor");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// A missing config entry counts as disabled.
        /// </summary>
        internal static bool Enabled => SpellCfg.ShieldBubble != null && SpellCfg.ShieldBubble.Value;

        /// <summary>
        /// One key per bearer's ZDOID, shared by Announce and Ended so the stop reaches the same
        /// bubble.
        /// </summary>
        internal static string Key(Character c) { return "shieldbubble" + c.GetZDOID(); }

        // Render state of one spawned bubble.
        internal sealed class State
        {
            public GameObject Root;
            public float Born;            // Time.time when the shield went up
            public float FadeSeconds;
            public bool Pop;
            public float Opacity;
            public Color Color;
            public readonly List<Mat> Mats = new List<Mat>();

            /// <summary>
            /// NaN in FadeAge means the fade has not begun; BeginFade sets it to seconds since
            /// Born.
            /// </summary>
            public bool Fading { get { return !float.IsNaN(FadeAge); } }
            public float FadeAge = float.NaN;
            public float BaseScale = 1f;  // fitted from the visual's bounds
        }

        // One material of the bubble and which colour channels it has, so the
        // hue, the transparency and the emission can each be driven where the
        // shader supports them.
        internal struct Mat
        {
            public Material M;
            public bool HasColor, HasTint, HasEmission;
        }

        /// <summary>
        /// Deduplicates log lines for the session: one per material/shader pair, and one per
        /// exception kind.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();

        // Resolved once from the vanilla asset, cached for the session.
        private static readonly List<GameObject> BubblePrefabs = new List<GameObject>();
        private static readonly List<string> HitNames = new List<string>();
        private static readonly List<string> BreakNames = new List<string>();
        private static readonly Dictionary<string, GameObject> ByName = new Dictionary<string, GameObject>();
        private static bool _resolved;

        private static void Resolve()
        {
            if (_resolved) return;
            ObjectDB odb = ObjectDB.instance;
            // Leaves _resolved unset while ObjectDB is not ready, so a later call tries again.
            if (odb == null || odb.m_StatusEffects == null || odb.m_StatusEffects.Count == 0) return;
            _resolved = true;  // tried once, whatever it yields
            try
            {
                var shields = new List<SE_Shield>();
                foreach (StatusEffect se in odb.m_StatusEffects)
                {
                    var shield = se as SE_Shield;
                    if (shield != null) shields.Add(shield);
                }
                foreach (SE_Shield s in shields)
                    TWLog.Info("[ShieldBubble] SE_Shield candidate: '" + s.name + "'");

                // Prefer the shield whose name mentions the staff; otherwise
                // take the only candidate, if there is just one.
                SE_Shield chosen = shields.Find(s => s.name != null && s.name.IndexOf("staff",
                    StringComparison.OrdinalIgnoreCase) >= 0);
                // Several candidates with no staff-named one yield no choice at all rather than a
                // guess.
                if (chosen == null && shields.Count == 1) chosen = shields[0];
                if (chosen == null)
                {
                    TWLog.Warn("[ShieldBubble] no Staff of Protection SE_Shield found (" + shields.Count +
                        " candidates): no bubble will be shown.");
                    return;
                }

                // Only start effects that attach to the character make a
                // bubble; free-floating ones are skipped.
                var bubbleNames = new List<string>();
                if (chosen.m_startEffects != null && chosen.m_startEffects.m_effectPrefabs != null)
                    foreach (EffectList.EffectData e in chosen.m_startEffects.m_effectPrefabs)
                    {
                        if (e == null || !e.m_enabled || !e.m_attach || e.m_prefab == null) continue;
                        BubblePrefabs.Add(e.m_prefab);
                        bubbleNames.Add(e.m_prefab.name);
                        // Effects sharing a prefab name overwrite each other; the last one wins.
                        ByName[e.m_prefab.name] = e.m_prefab;
                    }
                Collect(chosen.m_hitEffects, HitNames);
                Collect(chosen.m_breakEffects, BreakNames);
                TWLog.Info("[ShieldBubble] chose '" + chosen.name + "': bubble [" + string.Join(", ", bubbleNames.ToArray()) +
                    "], hit [" + string.Join(", ", HitNames.ToArray()) + "], break [" + string.Join(", ", BreakNames.ToArray()) + "]");
                if (BubblePrefabs.Count == 0)
                    TWLog.Warn("[ShieldBubble] '" + chosen.name + "' has no attached start effect: no bubble will be shown (flash and pop still work).");
            }
            catch (Exception e) { TWLog.Warn("[ShieldBubble] resolving the vanilla visuals failed: " + e.Message); }
        }

        /// <summary>
        /// Records enabled hit or break effects by name, for playing later through SpellFx.OneShot.
        /// </summary>
        private static void Collect(EffectList list, List<string> names)
        {
            if (list == null || list.m_effectPrefabs == null) return;
            foreach (EffectList.EffectData e in list.m_effectPrefabs)
            {
                if (e == null || !e.m_enabled || e.m_prefab == null) continue;
                names.Add(e.m_prefab.name);
                ByName[e.m_prefab.name] = e.m_prefab;
            }
        }

        internal static GameObject PrefabByName(string name)
        {
            Resolve();
            GameObject g;
            // Returns null for a null or unknown name.
            return name != null && ByName.TryGetValue(name, out g) ? g : null;
        }

        internal static void Announce(Character c)
        {
            try
            {
                // Not gated on the caster's Enabled: each receiver checks its own (SpellFx "bubble").
                if (c == null) return;
                SpellFx.Bubble(Key(c), ShieldBubbleRules.Lifetime, c.GetZDOID());
            }
            catch (Exception e) { TWLog.Debug("[ShieldBubble] announce failed: " + e.Message); }
        }
        // Duration expiry or absorbed damage.
        internal static void Ended(Character c, bool consumedByBlock)
        {
            try
            {
                if (c == null) return;
                // Only the hit that spent the buff cracks the dome.
                bool crack = consumedByBlock && Enabled;
                // Played before the stop, while the bearer's centre point is still current.
                if (crack) PlayBreak(c);
                SpellFx.Stop(Key(c), ShieldBubbleRules.EndFade(crack));
            }
            catch (Exception e) { TWLog.Debug("[ShieldBubble] end failed: " + e.Message); }
        }

        // The vanilla hit flash, played where the blow landed.
        internal static void PlayHit(Character target, HitData hit)
        {
            try
            {
                if (target == null || hit == null || !Enabled) return;
                Resolve();
                // Keep the character's centre when the hit carried no usable
                // position.
                Vector3 point = hit.m_point;
                if (!ShieldBubbleRules.UsableHitPoint(point.x, point.y, point.z))
                    point = target.GetCenterPoint();
                // Sparks face against the travel direction of the hit.
                Vector3 normal = -hit.m_dir;
                foreach (string n in HitNames)
                    SpellFx.OneShot(n, point, normal);
            }
            catch (Exception e) { TWLog.Debug("[ShieldBubble] hit flash failed: " + e.Message); }
        }

        // The vanilla break effects, played at the bearer when the buff
        // collapses.
        private static void PlayBreak(Character c)
        {
            Resolve();
            foreach (string n in BreakNames)
                SpellFx.OneShot(n, c.GetCenterPoint());
        }

        // Builds the bubble locally from the resolved vanilla start effects.
        internal static State Spawn(Character caster)
        {
            // Headless instances render nothing, so no bubble is built.
            if (Headless.Active) return null;
            try
            {
                Resolve();
                if (BubblePrefabs.Count == 0 || caster == null) return null;
                Vector3 pos = caster.GetCenterPoint();
                var root = new GameObject("TW_ShieldBubble");
                root.transform.position = pos;
                var st = new State { Root = root, Born = Time.time,
                    Opacity = SpellCfg.ShieldBubbleOpacity.Value,
                    Color = SpellCfg.ShieldBubbleColor.Value };
                foreach (GameObject prefab in BubblePrefabs)
                {
                    GameObject g = SpellFx.SpawnLocal(prefab, pos, Quaternion.identity, 1f);
                    // Keeping world position means each child stays at the spawn point after
                    // parenting under the root.
                    if (g != null) g.transform.SetParent(root.transform, true);
                }
                // When no prefab spawned, the empty root is destroyed instead of being kept and
                // ticked.
                if (root.transform.childCount == 0) { UnityEngine.Object.Destroy(root); return null; }
                // Colliders are disabled so the dome never blocks movement or hits.
                foreach (Collider x in root.GetComponentsInChildren<Collider>(true)) x.enabled = false;
                // Emitters follow the hierarchy's scale, so scaling the root
                // sizes the whole dome.
                foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule mm = ps.main;
                    mm.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    mm.startColor = new ParticleSystem.MinMaxGradient(Tinted(st.Color, st.Opacity, 1f));
                }
                // Measured before any Apply sets localScale, so the extent is the dome's size at
                // scale 1.
                st.BaseScale = ShieldBubbleRules.FitScale(Extent(root),
                    ShieldBubbleRules.ClampRadius(SpellCfg.ShieldBubbleRadius.Value));
                // No shadows cast or received by the dome.
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                {
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    // Reading r.materials yields per-renderer instances, so tinting never changes
                    // the shared prefab materials.
                    foreach (Material m in r.materials)
                    {
                        if (m == null) continue;
                        string sh = m.shader != null ? m.shader.name : "(none)";
                        var one = new Mat { M = m, HasColor = m.HasProperty(ColorId),
                            HasTint = m.HasProperty(TintId), HasEmission = m.HasProperty(EmissionId) };
                        // one log line per material and shader
                        if (Logged.Add(m.name + "|" + sh))
                            TWLog.Info("[ShieldBubble] material '" + m.name + "' shader '" + sh +
                                "' (_Color " + one.HasColor + ", _TintColor " + one.HasTint + ", _EmissionColor " + one.HasEmission + ")");
                        st.Mats.Add(one);
                    }
                }
                // Starts invisible at 90% size; Tick's envelope grows it from there.
                Apply(st, 0f, st.BaseScale * ShieldBubbleRules.FadeInStartScale);
                return st;
            }
            catch (Exception e)
            {
                if (Logged.Add("spawn-ex"))
                    TWLog.Warn("[ShieldBubble] spawning the bubble failed: " + e.Message);
                return null;
            }
        }

        // Largest half-extent of everything the bubble renders.
        private static float Extent(GameObject root)
        {
            // The first renderer replaces this default box, which would otherwise stretch the
            // bounds to the world origin.
            Bounds b = new Bounds();
            bool any = false;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped, unless nothing else renders.
                if (r is ParticleSystemRenderer) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            // Falls back to particle renderers only when nothing else renders.
            if (!any)
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                {
                    if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                }
            if (!any) return 0f;
            // Extents of (1.2, 0.8, 1.5) give 1.5.
            return Mathf.Max(b.extents.x, Mathf.Max(b.extents.y, b.extents.z));
        }

        private static Color Tinted(Color c, float opacity, float envelope)
        {
            return new Color(c.r, c.g, c.b, ShieldBubbleRules.TintAlpha(c.a, opacity, envelope));
        }
        private static void Apply(State st, float envelope, float scale)
        {
            Color t = Tinted(st.Color, st.Opacity, envelope);
            float em = ShieldBubbleRules.EmissionScale(envelope);
            // Emission alpha is always 1; only the RGB follows the envelope.
            Color emCol = new Color(st.Color.r * em, st.Color.g * em, st.Color.b * em, 1f);
            foreach (Mat m in st.Mats)
            {
                if (m.M == null) continue;
                // Each channel is written only where the shader declares it.
                if (m.HasColor) m.M.SetColor(ColorId, t);
                if (m.HasTint) m.M.SetColor(TintId, t);
                if (m.HasEmission) m.M.SetColor(EmissionId, emCol);
            }
            st.Root.transform.localScale = Vector3.one * scale;
        }

        // The buff just ended: record when the fade began and how long it
        // lasts; Tick drives the fade from there.
        internal static void BeginFade(State st, float seconds)
        {
            // A second end while already fading is ignored, so the first fade timing stands.
            if (st == null || st.Fading) return;
            // Measured on the same clock as Tick's age, so Envelope compares like with like.
            st.FadeAge = Time.time - st.Born;
            st.FadeSeconds = seconds;
            st.Pop = ShieldBubbleRules.IsPop(seconds);
        }

        // One tick of a spawned bubble. Returns false once it has expired and
        // the caller should destroy Root.
        internal static bool Tick(State st, Character caster)
        {
            try
            {
                if (st == null || st.Root == null || caster == null) return false;
                // Follows the bearer every tick, since the root is not parented to them.
                st.Root.transform.position = caster.GetCenterPoint();
                float env, scale; bool done;
                ShieldBubbleRules.Envelope(Time.time - st.Born, st.FadeAge, st.FadeSeconds, st.Pop,
                    out env, out scale, out done);
                Apply(st, env, st.BaseScale * scale);
                return !done;
            }
            catch (Exception e)
            {
                // Warns once; returning false makes the caller destroy the bubble.
                if (Logged.Add("tick-ex"))
                    TWLog.Warn("[ShieldBubble] updating the bubble failed: " + e.Message);
                return false;
            }
        }
    }
}
