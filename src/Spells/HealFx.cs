/*
 * Turns heal events into short-lived particle visuals that exist only on each client. The sender
 * helpers (Target, Column, Revived, Pulse, Aura) pack an effect into a SpellFx.Heal call with a
 * style, a variant name and a few numbers. On the receiving side, Begin builds a State holding the
 * timing, the target and the particle systems. Each Tick call then re-finds the target, moves the
 * visuals, triggers the arrival once and returns false when the effect is over. Every particle
 * system shares one lazily built material and soft-dot texture, and Preview replays the same path
 * locally with ForceBuilt set.
 */
using System;
using System.Collections.Generic;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Spells
{
    // What healing SHOWS. It is built from vanilla particle materials, with no bundle, the same way as
    // ShieldBubble:
    //
    //  - STREAM, at range: a bright head flies from the caster's hand to the target. When it lands, a column is
    //    built on the target.
    //  - COLUMN, on the recipient: motes rise through them and a few sparks pop at chest height. It can start
    //    after a short delay.
    //  - PULSE, mass: one ring of particles fired once at the caster and expanding to the radius.
    //  - AURA, per tick: a slow veil that follows a character. It stops emitting when its time runs out and ends
    //    when they die.
    //
    // Begin and Tick never throw. A failure logs once (TWLog.Debug) and shows no visuals. The healing itself
    // happens regardless.
    internal static class HealFx
    {
        /// <summary>
        /// When true, Begin uses the Built mode instead of the configured one; Local sets it only
        /// for the duration of its own call.
        /// </summary>
        internal static bool ForceBuilt;
        /// <summary>
        /// Shared particle material, null until Mat succeeds; a failed build is not cached, so the
        /// next call tries again.
        /// </summary>
        private static Material _mat;
        private static Texture2D _dot;
        /// <summary>
        /// Kinds already logged; LogOnce relies on this set, so each kind is written at most once
        /// while the set lives, whatever its message.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// Property ids are looked up once here, so Mat can set colours without string lookups.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int TintId = Shader.PropertyToID("_TintColor");

        internal const string PreviewUsage =
            "tw_fx heal <cure|self|mass|regen|restore|all>   play the healing visuals on you (a stream goes to the "
            + "nearest other character within 15 m, else to a point 6 m ahead); nothing is healed";

        private static void LogOnce(string kind, string msg)
        {
            // HashSet.Add returns false for a kind that is already present, which keeps later
            // failures of the same kind silent.
            if (Logged.Add(kind)) TWLog.Debug("[Spells] heal fx: " + msg);
        }

        internal static HealVisualsMode CasterMode
        {
            // A missing config entry hands null to ParseMode, so HealFxRules alone picks the mode
            // in that case.
            get { return HealFxRules.ParseMode(SpellCfg.HealVisuals != null ? SpellCfg.HealVisuals.Value : null); }
        }

        internal static float ArrivalSeconds(bool self)
        {
            // Target treats a result that is not above zero as "no flight" and shows only a
            // column.
            return HealFxRules.StreamSeconds(CasterMode, self,
                SpellCfg.HealStreamSeconds != null ? SpellCfg.HealStreamSeconds.Value : HealFxRules.DefaultStreamSeconds);
        }

        internal static float PulseSeconds()
        {
            return HealFxRules.PulseSeconds(CasterMode,
                SpellCfg.HealPulseSeconds != null ? SpellCfg.HealPulseSeconds.Value : HealFxRules.DefaultPulseSeconds);
        }

        // Where the stream starts: the caster's right hand if it can be found, else a point in front of their centre.
        internal static Vector3 HandPoint(Character caster)
        {
            try
            {
                // Passing true also searches inactive children; a failed lookup is logged once and
                // falls through to the fallback point below.
                VisEquipment vis = caster.GetComponentInChildren<VisEquipment>(true);
                if (vis != null && vis.m_rightHand != null) return vis.m_rightHand.position;
            }
            catch (Exception e) { LogOnce("hand", "right hand lookup failed: " + e.Message); }
            return HealFxRules.FallbackStart(caster.GetCenterPoint(), caster.transform.forward);
        }

        // A heal that arrives: a stream from the caster to the target, or only a column when it is a self-cast or
        // the stream has no flight time.
        internal static void Target(Character caster, Character target, string spellId, string vanilla, float advance,
            float arrival)
        {
            // A missing caster or target shows nothing.
            if (caster == null || target == null) return;
            string style = HealFxRules.StyleFor(spellId);
            // Written as !(arrival > 0f) so a NaN arrival also takes the column path, because
            // every comparison with NaN is false.
            if (target == caster || !(arrival > 0f))
            {
                // A self-cast or instant heal starts its column at once, with zero delay.
                Column(target, style, vanilla, advance, 0f);
                return;
            }
            // The target's centre goes in the direction slot; Begin lands there when it cannot
            // find the target by its ZDOID. Advance and flight time ride in the radius and
            // duration slots.
            SpellFx.Heal(style, "stream", vanilla, HandPoint(caster), target.GetCenterPoint(), advance, arrival,
                target.GetZDOID());
        }

        // A column on the recipient; the start delay travels in the x of the direction.
        internal static void Column(Character target, string style, string vanilla, float advance, float startDelay)
        {
            if (target == null) return;
            // A negative delay is sent as 0; Begin also clamps the value to 0–5 s and maps NaN to
            // 0.
            SpellFx.Heal(style, "column", vanilla, target.transform.position,
                new Vector3(startDelay > 0f ? startDelay : 0f, 0f, 0f), advance, 0f, target.GetZDOID());
        }

        internal static void Revived(Character revived)
        {
            // With an empty vanilla name, flash mode has nothing to play, so a revive shows only
            // in built mode.
            Column(revived, "blue", "", 0f, 0f);
        }

        internal static void Pulse(Character caster, string style, float radius, float seconds)
        {
            // Skips a pulse with no duration, including a NaN one.
            if (caster == null || !(seconds > 0f)) return;
            SpellFx.Heal(style, "pulse", "", caster.transform.position, Vector3.zero, radius, seconds,
                caster.GetZDOID());
        }

        internal static void Aura(Character target, float seconds)
        {
            if (target == null || !(seconds > 0f)) return;
            // Auras always use the green style and send a zero radius.
            SpellFx.Heal("green", "aura", "", target.transform.position, Vector3.zero, 0f, seconds,
                target.GetZDOID());
        }

        // Builds the effect on a receiving client. `radius` carries the advance for a stream or column.
        internal static State Begin(string style, string variant, string vanilla, Vector3 pos, Vector3 dir,
            float radius, float duration, ZDOID target)
        {
            // A headless server builds nothing; callers get null.
            if (Headless.Active) return null;
            try
            {
                HealVisualsMode mode = ForceBuilt ? HealVisualsMode.Built : CasterMode;
                bool built = HealFxRules.ShowsBuilt(mode);
                // A flash needs both a mode that allows it and a named vanilla effect.
                bool flash = HealFxRules.ShowsFlash(mode) && !string.IsNullOrEmpty(vanilla);
                bool arrives = variant == "stream" || variant == "column";
                // Nothing to show: neither built visuals nor a flash on an arriving variant. Pulse
                // and aura are checked again below because they need built visuals.
                if (!built && !(flash && arrives)) return null;

                // Advance is kept only for stream and column, and only when positive; Start is the
                // stream's launch point.
                State st = new State
                {
                    Variant = variant,
                    Style = HealFxRules.NormalizeStyle(style),
                    Vanilla = vanilla,
                    Advance = radius > 0f && arrives ? radius : 0f,
                    Target = target,
                    Born = Time.time,
                    Built = built,
                    Flash = flash,
                    Start = pos,
                };
                // Every particle system of this effect is parented under Root, so destroying it in
                // the failure branches below also removes the children.
                st.Root = new GameObject("tw_heal_" + variant);
                // Resolve fills LastCenter and LastFeet only when the target is found, so each
                // case supplies its own fallback positions.
                bool found = Resolve(st);
                switch (variant)
                {
                    case "stream":
                        st.Seconds = duration > 0f ? duration : 0f;
                        if (!found)
                        {
                            // The target is unknown, so the stream lands at the point sent in dir,
                            // and the column's feet are 0.9 m below it.
                            st.LastCenter = dir;
                            st.LastFeet = dir - Vector3.up * 0.9f;
                        }
                        // Arrival happens after the flight, and the column then gets 1.7 s.
                        // Example: Born 100 and Seconds 0.6 give StartAt 100.6 and EndAt 102.3.
                        st.StartAt = st.Born + st.Seconds;
                        st.EndAt = st.StartAt + 1.5f + 0.2f;
                        // The flying head exists only in built mode with a real flight; in
                        // flash-only mode nothing flies and Arrive plays the flash at StartAt.
                        if (built && st.Seconds > 0f) st.Head = BuildHead(st);
                        break;
                    case "column":
                        if (!found)
                        {
                            // Without a target, the column sits at the sent position, with its
                            // centre 0.9 m above.
                            st.LastFeet = pos;
                            st.LastCenter = pos + Vector3.up * 0.9f;
                        }
                        // The start delay comes from dir.x, limited to 0–5 s. Example: 7 gives
                        // StartAt Born+5 and EndAt Born+6.7.
                        st.StartAt = st.Born + Mathf.Clamp(float.IsNaN(dir.x) ? 0f : dir.x, 0f, 5f);
                        st.EndAt = st.StartAt + 1.5f + 0.2f;
                        break;
                    case "pulse":
                        // A pulse has no flash form, so it needs built visuals.
                        if (!built)
                        {
                            UnityEngine.Object.Destroy(st.Root);
                            return null;
                        }
                        // These floors keep BuildRing's speed (radius / seconds) finite. Example:
                        // radius 10 over 0.8 s gives 12.5 m/s.
                        st.Seconds = Mathf.Max(0.05f, duration);
                        st.Radius = Mathf.Max(0.5f, radius);
                        st.LastFeet = pos;
                        st.StartAt = st.Born;
                        // The extra 0.3 s lets the last ring motes fade before Tick ends the
                        // effect.
                        st.EndAt = st.Born + st.Seconds + 0.3f;
                        st.Ring = BuildRing(st);
                        break;
                    case "aura":
                        // An aura follows a character, so it needs both built visuals and a found
                        // target.
                        if (!built || !found)
                        {
                            UnityEngine.Object.Destroy(st.Root);
                            return null;
                        }
                        st.Seconds = duration;
                        st.StartAt = st.Born;
                        // The 2.5 s tail outlasts the veil's longest mote lifetime (2.2 s), so
                        // motes fade out after emission stops.
                        st.EndAt = st.Born + st.Seconds + 2.5f;
                        st.Veil = BuildVeil(st);
                        break;
                    default:
                        // An unknown variant builds nothing.
                        UnityEngine.Object.Destroy(st.Root);
                        return null;
                }
                // Ring or Veil is null when the material could not be built; stream and column
                // still return a State, because the flash can play without particles.
                if ((variant == "pulse" && st.Ring == null) || (variant == "aura" && st.Veil == null))
                {
                    UnityEngine.Object.Destroy(st.Root);
                    return null;
                }
                return st;
            }
            catch (Exception e) { LogOnce("begin", "could not build the effect: " + e.Message); return null; }
        }

        internal static float Lifetime(State st)
        {
            // Never less than 0.1 s.
            return Mathf.Max(0.1f, st.EndAt - st.Born);
        }

        // Moves the effect along; false once it is over.
        internal static bool Tick(State st)
        {
            // A destroyed Root compares equal to null in Unity, so the effect also ends if its
            // objects were removed.
            if (st == null || st.Root == null) return false;
            float now = Time.time;
            if (now > st.EndAt) return false;
            try
            {
                // Resolving each tick refreshes LastCenter and LastFeet, so the stream and column
                // follow a moving target.
                bool found = Resolve(st);
                switch (st.Variant)
                {
                    case "stream":
                        if (!st.Arrived)
                        {
                            if (st.Head != null)
                            {
                                // The head is lerped towards the target's current centre, not
                                // where it stood at launch, so it chases a target that moves.
                                float t = HealFxRules.Progress(now - st.Born, st.Seconds);
                                st.Head.transform.position = Vector3.Lerp(st.Start, st.LastCenter, t);
                            }
                            // Arrive runs once; the Arrived flag blocks later ticks.
                            if (now >= st.StartAt) Arrive(st);
                        }
                        break;
                    case "column":
                        if (!st.Arrived && now >= st.StartAt) Arrive(st);
                        break;
                    case "aura":
                        // An aura ends early when its character is gone or dead.
                        if (!found || st.Ch == null || st.Ch.IsDead()) return false;
                        if (st.Veil != null)
                        {
                            st.Veil.transform.position = st.LastFeet;
                            // After Seconds, emission stops once; the motes already out finish
                            // their lifetime until EndAt.
                            if (!st.Stopped && now - st.Born >= st.Seconds)
                            {
                                st.Stopped = true;
                                st.Veil.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                            }
                        }
                        break;
                }
                // The column root is created in Arrive and then kept on the feet; without a
                // target, LastFeet stays at the fallback.
                if (st.ColumnRoot != null) st.ColumnRoot.position = st.LastFeet;
            }
            catch (Exception e) { LogOnce("tick", "update failed: " + e.Message); return false; }
            return true;
        }

        private static void Arrive(State st)
        {
            // Set first, so a later tick never arrives twice even if a step below throws.
            st.Arrived = true;
            if (st.Head != null)
            {
                // Zeroing the rate and stopping emission leaves the head's existing motes to fade
                // where they are.
                var emission = st.Head.emission;
                emission.rateOverTime = 0f;
                st.Head.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            // In a mode that shows both, the built column and the vanilla flash both play, and the
            // flash sits 0.2 m above the feet.
            if (st.Built) BuildColumn(st);
            if (st.Flash) SpellFx.PlayVanilla(st.Vanilla, st.LastFeet + Vector3.up * 0.2f, st.Advance);
        }

        // Finds the target character and refreshes where it stands.
        private static bool Resolve(State st)
        {
            // No target id (for example a preview stream with nobody nearby) means not found.
            if (st.Target.IsNone()) return false;
            // The scene lookup is done only until a character is found; after that the cached
            // reference is reused.
            if (st.Ch == null)
            {
                ZNetScene scene = ZNetScene.instance;
                GameObject go = scene != null ? scene.FindInstance(st.Target) : null;
                st.Ch = go != null ? go.GetComponent<Character>() : null;
            }
            if (st.Ch == null) return false;
            // Once set, Found stays true.
            st.Found = true;
            st.LastCenter = st.Ch.GetCenterPoint();
            st.LastFeet = st.Ch.transform.position;
            return true;
        }

        private static Color ToColor(HealColor c)
        {
            return new Color(c.R, c.G, c.B, c.A);
        }

        // The material every particle submits with, borrowed from the game solely for its rendering state (shader,
        // blend mode, depth writes). Its texture is replaced with the soft dot below, so nothing of the source's
        // own artwork appears. Several sources are probed because any one can be stripped; the result rides in a
        // static and is built once per load.
        private static readonly string[] MaterialSources =
        {
            "vfx_HealthUpgrade",
            "vfx_Potion_health_medium",
            "vfx_Potion_stamina_medium",
            "fx_shield_start",
        };

        // Softly tinted by the per-particle start colour (MinMaxGradient below).
        internal static Material Mat()
        {
            // Built once, then reused.
            if (_mat != null) return _mat;
            try
            {
                // Prefab lookup needs the scene; returning without caching lets a later call try
                // again.
                if (ZNetScene.instance == null) return null;
                Material src = null, fallback = null;
                foreach (string name in MaterialSources)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    // Prefabs the scene lacks are also looked up through ShieldBubble.
                    if (prefab == null) prefab = ShieldBubble.PrefabByName(name);
                    if (prefab == null) continue;
                    foreach (ParticleSystemRenderer r in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        Material m = r != null ? r.sharedMaterial : null;
                        if (m == null) continue;
                        // The first material seen in any source becomes the fallback if no
                        // additive one turns up.
                        if (fallback == null) fallback = m;
                        // Prefer an additive material: it glows over a dark scene rather than painting over it
                        // (read by shader name).
                        string sn = m.shader != null ? m.shader.name : "";
                        // The first additive material wins, and the search stops after the source
                        // where it was found.
                        if (src == null && sn.IndexOf("dditive", StringComparison.OrdinalIgnoreCase) >= 0) src = m;
                    }
                    if (src != null) break;
                }
                if (src == null) src = fallback;
                if (src == null)
                {
                    LogOnce("mat", "no vanilla particle material found: the built heal visuals are off");
                    return null;
                }
                // new Material(src) makes a copy, so the texture and colour changes below do not
                // touch the game's own material.
                Material m2 = new Material(src) { name = "tw_heal_mat" };
                m2.mainTexture = Dot();
                // Base colours set to white so the tint comes only from each particle's colour.
                if (m2.HasProperty(TintId)) m2.SetColor(TintId, Color.white);
                if (m2.HasProperty(ColorId)) m2.SetColor(ColorId, Color.white);
                _mat = m2;
                return _mat;
            }
            catch (Exception e) { LogOnce("mat", "building the material failed: " + e.Message); return null; }
        }

        // A soft round falloff, so each particle reads as a glowing mote rather than a hard circle: full
        // brightness falling to transparent at the rim.
        private static Texture2D Dot()
        {
            if (_dot != null) return _dot;
            const int n = 32;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "tw_heal_dot" };
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Pixel centres map to -1..1. Example: the centre pixel (15, 15) gives dx = dy
                    // = -0.03125, so d ≈ 0.044 and alpha ≈ 254.
                    float dx = ((x + 0.5f) / n) * 2f - 1f, dy = ((y + 0.5f) / n) * 2f - 1f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // At d ≥ 1, for instance in the corners, alpha is 0.
                    float f = Mathf.Clamp01(1f - d);
                    f = f * f * (3f - 2f * f); // smoothstep falloff
                    byte a = (byte)Mathf.RoundToInt(f * 255f);
                    px[y * n + x] = new Color32(255, 255, 255, a);
                }
            }
            t.SetPixels32(px);
            // No mipmaps are recalculated, and makeNoLongerReadable frees the CPU copy of the
            // pixels.
            t.Apply(false, true);
            _dot = t;
            return t;
        }

        /// <summary>
        /// Returns null when no material is available; every Build method checks for that.
        /// </summary>
        private static ParticleSystem NewPs(Transform parent, string name, Vector3 localPos, Quaternion localRot)
        {
            Material mat = Mat();
            if (mat == null) return null;
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // A freshly added system is stopped and cleared, so its modules, including duration,
            // can be set before the caller's Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        // Alpha over lifetime: `a0` at the start, `a1` at a third of the way, `a2` at the end, so a stream or mote
        // neither pops on nor cuts off.
        private static Gradient Fade(float a0, float a1, float a2)
        {
            // The middle alpha key sits at 35% of the particle's life.
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(a0, 0f), new GradientAlphaKey(a1, 0.35f), new GradientAlphaKey(a2, 1f) });
            return g;
        }

        // The stream's head: a dense ball of motes whose colours mix the style's core and edge, moved along the
        // flight by Tick.
        private static ParticleSystem BuildHead(State st)
        {
            ParticleSystem ps = NewPs(st.Root.transform, "stream", Vector3.zero, Quaternion.identity);
            if (ps == null) return null;
            Color core = ToColor(HealFxRules.Core(st.Style));
            Color edge = ToColor(HealFxRules.Edge(st.Style));
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // World space leaves motes where they were emitted as Tick moves the head, which draws
            // a trail.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.30f, 0.45f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.10f, 0.45f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
            main.startColor = new ParticleSystem.MinMaxGradient(core, edge);
            main.gravityModifier = 0f;
            // At 150 a second and up to 0.45 s each, about 68 motes are alive, under the 120 cap.
            main.maxParticles = 120;
            var emission = ps.emission; emission.enabled = true;
            emission.rateOverTime = 150f;
            var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.05f; // a dense ball of motes at the head
            var col = ps.colorOverLifetime; col.enabled = true;
            col.color = Fade(0.90f, 0.80f, 0f);
            var size = ps.sizeOverLifetime; size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(
                1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.3f)));
            ps.transform.position = st.Start;
            ps.Play(true);
            return ps;
        }

        // The column at the target: motes rising through them, plus a few sparks that pop and fade at chest height.
        // It follows the character's feet (Tick).
        private static void BuildColumn(State st)
        {
            Transform root = new GameObject("column").transform;
            root.SetParent(st.Root.transform, false);
            root.position = st.LastFeet;
            st.ColumnRoot = root;
            Color core = ToColor(HealFxRules.Core(st.Style));
            Color edge = ToColor(HealFxRules.Edge(st.Style));
            Color spark = ToColor(HealFxRules.Spark(st.Style));

            // Rotating -90° about X points the cone's axis up, so the motes rise.
            ParticleSystem sys = NewPs(root, "motes", Vector3.zero, Quaternion.Euler(-90f, 0f, 0f));
            if (sys != null)
            {
                var main = sys.main;
                main.loop = false;
                main.playOnAwake = false;
                // 0.35 s at 95 a second emits about 33 motes, under the cap of 60.
                main.duration = 0.35f;
                // Local space makes the motes move with the column root as Tick keeps it on the
                // feet.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.75f, 0.95f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(1.7f, 2.3f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.17f);
                main.startColor = new ParticleSystem.MinMaxGradient(core, edge);
                main.gravityModifier = 0f;
                main.maxParticles = 60;
                var emission = sys.emission; emission.enabled = true;
                emission.rateOverTime = 95f;
                var shape = sys.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 1.5f; shape.radius = 0.5f; shape.radiusThickness = 1f;
                var col = sys.colorOverLifetime; col.enabled = true;
                col.color = Fade(0f, 0.9f, 0f);
                var size = sys.sizeOverLifetime; size.enabled = true;
                size.size = new ParticleSystem.MinMaxCurve(
                    1f, new AnimationCurve(
                        new Keyframe(0f, 0.6f), new Keyframe(0.4f, 1f), new Keyframe(1f, 0.3f)));
                st.Motes = sys;
                sys.Play(true);
            }
            ParticleSystem flare = NewPs(root, "sparks", new Vector3(0f, 0.9f, 0f), Quaternion.identity);
            if (flare != null)
            {
                var main = flare.main;
                main.loop = false;
                main.playOnAwake = false;
                main.duration = 0.2f;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 0.9f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.35f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.24f);
                main.startColor = spark;
                // Slight negative gravity lets the sparks drift upward.
                main.gravityModifier = -0.05f;
                main.maxParticles = 12;
                var emission = flare.emission; emission.enabled = true;
                emission.rateOverTime = 0f;
                // One burst of 7 sparks, 0.05 s in.
                emission.SetBursts(new[] { new ParticleSystem.Burst(0.05f, (short)7) });
                var shape = flare.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.45f;
                var col = flare.colorOverLifetime; col.enabled = true;
                col.color = Fade(0f, 1f, 0f);
                var size = flare.sizeOverLifetime; size.enabled = true;
                size.size = new ParticleSystem.MinMaxCurve(
                    1f, new AnimationCurve(new Keyframe(0f, 0.3f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0f)));
                st.Sparks = flare;
                flare.Play(true);
            }
        }

        // A ring at the caster's feet expanding to the radius (the mass-healing word spreading outwards). Emitted
        // once, with a speed that carries it to the radius over the ring's lifetime.
        private static ParticleSystem BuildRing(State st)
        {
            ParticleSystem ps = NewPs(st.Root.transform, "ring", st.LastFeet + Vector3.up * 0.15f,
                Quaternion.Euler(-90f, 0f, 0f));
            if (ps == null) return null;
            Color core = ToColor(HealFxRules.Core(st.Style));
            Color edge = ToColor(HealFxRules.Edge(st.Style));
            // Mote count scales with the radius. Example: radius 10 gives 80; 2 gives 16, raised
            // to 32; 25 gives 200, capped at 160.
            int count = Mathf.Clamp(Mathf.RoundToInt(st.Radius * 8f), 32, 160);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 0.1f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = st.Seconds;
            // Each mote lives exactly Seconds, so this speed carries it about Radius metres out
            // from its 0.15 m start circle by the time it fades.
            main.startSpeed = st.Radius / st.Seconds;
            main.startSize = new ParticleSystem.MinMaxCurve(0.30f, 0.45f);
            main.startColor = new ParticleSystem.MinMaxGradient(core, edge);
            main.gravityModifier = 0f;
            // A margin of 8 above the burst keeps the cap from cutting it.
            main.maxParticles = count + 8;
            var emission = ps.emission; emission.enabled = true;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.15f;
            // Zero thickness emits from the circle's edge only, so the ring starts as a clean
            // line.
            shape.radiusThickness = 0f;
            shape.arc = 360f;
            var col = ps.colorOverLifetime; col.enabled = true;
            col.color = Fade(0.85f, 0.85f, 0f);
            ps.Play(true);
            return ps;
        }

        // A gentle, low, very transparent haze rising from the feet for the life of a heal over time. Tick keeps it
        // on the character's feet and stops it when the time is up.
        private static ParticleSystem BuildVeil(State st)
        {
            ParticleSystem ps = NewPs(st.Root.transform, "aura", st.LastFeet, Quaternion.Euler(-90f, 0f, 0f));
            if (ps == null) return null;
            Color core = ToColor(HealFxRules.Core(st.Style));
            Color edge = ToColor(HealFxRules.Edge(st.Style));
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.09f);
            // Edge-to-core blend, very gentle alpha staying under 0.4.
            main.startColor = new ParticleSystem.MinMaxGradient(core, edge);
            main.gravityModifier = 0f;
            main.maxParticles = 40;
            var emission = ps.emission; emission.enabled = true;
            // At 7 a second and up to 2.2 s each, about 15 motes are alive, under the cap of 40.
            emission.rateOverTime = 7f;
            var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 3f; shape.radius = 0.45f; shape.radiusThickness = 1f;
            var col = ps.colorOverLifetime; col.enabled = true;
            col.color = Fade(0f, 0.4f, 0f);
            ps.Play(true);
            return ps;
        }

        // The preview console command: plays the visuals locally, heals nothing.
        internal static string Preview(string what)
        {
            if (Headless.Active)
                return "This visual command requires a graphics device and is unavailable on a headless server.";
            Player p = Player.m_localPlayer;
            if (p == null) return "Load a character first.";
            // Null counts as empty, and matching ignores case and surrounding spaces.
            what = (what ?? "").Trim().ToLowerInvariant();
            switch (what)
            {
                case "cure":
                    PreviewStream(p, "green");
                    return "Cure Wounds at range (green-gold stream and column).";
                case "self":
                    PreviewColumn(p, p, "green", 0f);
                    return "Self-cast Cure Wounds (green-gold column).";
                case "mass":
                    PreviewMass(p);
                    return "Mass Healing Word (ring, then a column on you and nearby characters).";
                case "regen":
                    PreviewAura(p);
                    return "Cure Wounds regeneration aura on you (6 s).";
                case "restore":
                    PreviewStream(p, "blue");
                    return "Restoration (white-blue stream and column).";
                case "all":
                    // Each visual is scheduled with the delay passed first, from 0 to 11 s, so
                    // they play one after another.
                    SpellRunner.Schedule(0f, () => PreviewStream(p, "green"), null);
                    SpellRunner.Schedule(2.5f, () => PreviewColumn(p, p, "green", 0f), null);
                    SpellRunner.Schedule(5f, () => PreviewMass(p), null);
                    SpellRunner.Schedule(7.5f, () => PreviewAura(p), null);
                    SpellRunner.Schedule(11f, () => PreviewStream(p, "blue"), null);
                    return "Playing every healing visual in turn, about 14 s: cure, self, mass, regen, restore.";
                default:
                    return PreviewUsage;
            }
        }

        private static Character NearestOther(Player p, float range)
        {
            Character best = null;
            // Starting at range² admits only characters strictly inside the range; comparing
            // squared distances avoids a square root.
            float bestSq = range * range;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead()) continue;
                float sq = (c.transform.position - p.transform.position).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = c;
                }
            }
            return best;
        }

        // Plays a payload through the normal receiving path, always as the built visuals.
        private static void Local(string style, string variant, Vector3 pos, Vector3 dir, float radius, float duration,
            ZDOID target)
        {
            // The finally block resets the flag even if Handle throws, so normal heals keep the
            // configured mode.
            ForceBuilt = true;
            try
            {
                // The vanilla field of the payload is empty, so no flash plays; only built visuals
                // appear.
                SpellFx.Handle("heal|" + style + "||" + variant + "|", pos, dir, radius, duration, target);
            }
            finally
            {
                ForceBuilt = false;
            }
        }

        private static void PreviewStream(Player p, string style)
        {
            Character other = NearestOther(p, 15f);
            float seconds = HealFxRules.ClampStream(
                SpellCfg.HealStreamSeconds != null ? SpellCfg.HealStreamSeconds.Value : HealFxRules.DefaultStreamSeconds);
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            // Forward is flattened to the ground. A degenerate forward falls back to world
            // forward, giving a point 6 m ahead at 1.2 m height.
            Vector3 ahead = p.transform.position + (fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward) * 6f
                + Vector3.up * 1.2f;
            // With nobody in range, ZDOID.None makes Begin land the stream at the `ahead` point.
            Local(style, "stream", HandPoint(p), other != null ? other.GetCenterPoint() : ahead, 0f, seconds,
                other != null ? other.GetZDOID() : ZDOID.None);
        }

        private static void PreviewColumn(Player p, Character target, string style, float delay)
        {
            Local(style, "column", target.transform.position, new Vector3(delay, 0f, 0f), 0f, 0f, target.GetZDOID());
        }

        private static void PreviewMass(Player p)
        {
            float seconds = HealFxRules.ClampPulse(
                SpellCfg.HealPulseSeconds != null ? SpellCfg.HealPulseSeconds.Value : HealFxRules.DefaultPulseSeconds);
            // A 10 m ring, matching the 10 m range of the loop below.
            Local("green", "pulse", p.transform.position, Vector3.zero, 10f, seconds, p.GetZDOID());
            PreviewColumn(p, p, "green", 0f);
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead()) continue;
                float dist = Vector3.Distance(c.transform.position, p.transform.position);
                if (dist > 10f) continue;
                // Each nearby column is delayed by RingArrival, so it starts as the ring reaches
                // that character.
                PreviewColumn(p, c, "green", HealFxRules.RingArrival(seconds, dist, 10f));
            }
        }

        private static void PreviewAura(Player p)
        {
            // A fixed 6 s aura.
            Local("green", "aura", p.transform.position, Vector3.zero, 0f, 6f, p.GetZDOID());
        }

        /// <summary>
        /// Mutable record of one effect, written by Begin and then updated by Tick, Arrive and
        /// Resolve.
        /// </summary>
        internal sealed class State
        {
            public string Variant;
            public string Style;
            public string Vanilla;
            /// <summary>
            /// Passed to the vanilla flash when it plays.
            /// </summary>
            public float Advance;
            public ZDOID Target;
            /// <summary>
            /// Cached character found through Target; null until Resolve succeeds.
            /// </summary>
            public Character Ch;
            public bool Found;
            public Vector3 Start;
            public Vector3 LastCenter;
            /// <summary>
            /// Refreshed by Resolve each tick, or left at Begin's fallback when the target is
            /// unknown.
            /// </summary>
            public Vector3 LastFeet;
            public float Born;
            public float Seconds;
            /// <summary>
            /// Moment of arrival (stream) or column start; Arrive runs at the first tick at or
            /// after it.
            /// </summary>
            public float StartAt;
            /// <summary>
            /// After this moment Tick returns false.
            /// </summary>
            public float EndAt;
            public float Radius;
            public bool Built;
            public bool Flash;
            public bool Arrived;
            /// <summary>
            /// Set once the aura's emission has been stopped, so the stop happens only once.
            /// </summary>
            public bool Stopped;
            public GameObject Root;
            public ParticleSystem Head;
            public ParticleSystem Motes;
            public ParticleSystem Sparks;
            public ParticleSystem Ring;
            public ParticleSystem Veil;
            public Transform ColumnRoot;
        }
    }
}
