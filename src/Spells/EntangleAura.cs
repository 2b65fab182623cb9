/*
 * Builds the client-side glow over an Entangle area and on the creatures it holds, leaving the
 * spell's own logic alone. Build hangs an Owner component on the roots visual: two manually fed
 * particle streams anchored at the root points, an optional point light, and emissive copies of
 * the root materials. Each frame Tick fades all of them together from the spell's age and
 * remaining time, and BeginEnd stops new particles while the fade continues. Per held creature,
 * BeginHeld makes a free-standing glow that TickHeld moves onto the body until the target dies,
 * vanishes or the spell expires. BindConfig has to run first for the settings to apply; until then
 * every setting reads as on, at default opacity.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Extensions;
using UnityEngine;

namespace FennoTia.Spells
{
    internal static class EntangleAura
    {
        /// <summary>
        /// Null until BindConfig runs; every read below treats a null entry as enabled.
        /// </summary>
        internal static ConfigEntry<bool> AuraOn;
        internal static ConfigEntry<bool> LightOn;
        internal static ConfigEntry<bool> HeldOn;
        internal static ConfigEntry<float> Opacity;
        /// <summary>
        /// Particles per second at full alpha, added into Owner's accumulators by Tick; HazeRate is
        /// also reused as the held-glow spark rate.
        /// </summary>
        private const float HazeRate = 10f;   // rising leaf-glow puffs
        private const float MoteRate = 14f;   // tiny rising sparks
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int TintId = Shader.PropertyToID("_TintColor");
        /// <summary>
        /// Per-particle start colours; the colour that shows is also scaled by the property-block
        /// tint and the colorOverLifetime fade from NewPs.
        /// </summary>
        private static readonly Color32 HazeColor = new Color32(64, 255, 115, 110);
        private static readonly Color32 MoteColor = new Color32(110, 255, 150, 230);
        /// <summary>
        /// Shared by every warning in this class, so after the first one the rest are dropped.
        /// </summary>
        private static bool _warned;

        internal static void BindConfig()
        {
            // The key strings match the Key* constants in EntangleAuraRules. The 0..1 range limits
            // the stored opacity, and Tick clamps it again through ClampOpacity.
            AuraOn = Core.TWConfig.Bind("Spells", "EntangleAura", true,
                "Show the soft green magical haze, rising motes, root glow and light over the area of an "
                + "Entangle spell. Off hides it for you; the spell itself is unchanged.");
            Opacity = Core.TWConfig.Bind("Spells", "EntangleAuraOpacity", 0.6f,
                "How strong the Entangle aura is (0 = invisible, 1 = full).",
                new AcceptableValueRange<float>(0f, 1f));
            LightOn = Core.TWConfig.Bind("Spells", "EntangleAuraLight", true,
                "Entangle aura: add one soft green point light over the area.");
            HeldOn = Core.TWConfig.Bind("Spells", "EntangleHeldGlow", true,
                "Show a green glow on creatures held by Entangle (the ones that failed their save) while they are held.");
        }

        private static void WarnOnce(string msg)
        {
            if (_warned) return;
            _warned = true;
            Core.TWLog.Warn("[Entangle] aura: " + msg);
        }

        /// <summary>
        /// Build the per-spell owner on the already-spawned roots visual.
        /// Particles degrade to glow+light if no particle material can be found.
        /// Returns null when the aura can't be built safely -- the spell still casts.
        /// </summary>
        internal static Owner Build(GameObject root, Vector3 center, Vector3[] points, float radius,
            MeshRenderer[] roots, Material[] sharedMaterials)
        {
            // Returns null on a headless instance or when the aura is switched off, so the caller
            // has to accept having no Owner.
            if (!EntangleAuraRules.ShouldBuildAura(Core.Headless.Active,
                AuraOn == null || AuraOn.Value)) return null;
            // Declared outside the try so that the catch block can remove whatever was built
            // before the failure.
            Owner o = null;
            GameObject child = null;
            try
            {
                // All our polish is parented under a separate child object; the owner component
                // lives on the visual itself.
                child = new GameObject("TW_EntangleAura");
                child.transform.SetParent(root.transform, false);
                // The Owner goes on the visual and not on the child, so destroying the visual also
                // runs Owner.OnDestroy and frees the material copies.
                o = root.AddComponent<Owner>();
                o.Born = Time.time;
                // The array is kept by reference, and every emitted particle starts at a random
                // entry of it.
                o.Points = points;
                o.Block = new MaterialPropertyBlock();

                // Haze lives 3 s with a faint 0.4 peak; motes live 2 s with a 0.9 peak. Tick feeds
                // particles only when both systems exist, so if either one fails, neither is fed.
                o.Haze = NewPs(child.transform, "haze", EntangleAuraRules.HazeMaxParticles, 3f, 0.4f, 0f, out o.HazeR);
                o.Motes = NewPs(child.transform, "motes", EntangleAuraRules.MoteMaxParticles, 2f, 0.9f, 0f, out o.MoteR);
                if (o.Haze == null || o.Motes == null)
                {
                    WarnOnce("no vanilla particle material found: only the root glow and light are shown.");
                }

                if (LightOn == null || LightOn.Value)
                {
                    var go = new GameObject("Light");
                    go.transform.SetParent(child.transform, false);
                    go.transform.position = center + Vector3.up * 1.2f;
                    var light = go.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.color = new Color(0.25f, 1f, 0.45f);
                    // At least 3 m; for example, radius 5 gives a range of 5.5.
                    light.range = Mathf.Max(3f, radius * 1.1f);
                    light.intensity = 0f; // ticked in
                    light.shadows = LightShadows.None;
                    o.Lamp = light;
                }

                // Root glow: per-instance emissive copies assigned to the root renderers.
                if (sharedMaterials != null && sharedMaterials.Length > 0 && roots != null)
                {
                    // Copies keep the glow from changing the shared TentaRoot materials that other
                    // objects use; one set is made per spell and shared by all of its roots.
                    var own = new Material[sharedMaterials.Length];
                    var ids = new int[sharedMaterials.Length];
                    for (var i = 0; i < own.Length; i++)
                    {
                        own[i] = new Material(sharedMaterials[i]) { name = "tw_entangle_root_glow" };
                        // Prefers _EmissionColor, then _EmissiveColor; -1 marks a slot whose
                        // shader has neither, and Tick never writes to that slot.
                        ids[i] = own[i].HasProperty("_EmissionColor")
                            ? Shader.PropertyToID("_EmissionColor")
                            : own[i].HasProperty("_EmissiveColor")
                                ? Shader.PropertyToID("_EmissiveColor") : -1;
                        if (ids[i] >= 0) own[i].EnableKeyword("_EMISSION");
                    }
                    o.OwnMats = own;
                    o.EmissionIds = ids;
                    for (var i = 0; i < roots.Length; i++)
                    {
                        if (roots[i] != null) roots[i].sharedMaterials = own;
                    }
                }

                if (o.Haze != null) o.Haze.Play(true);
                if (o.Motes != null) o.Motes.Play(true);
                // Tracing the first pass: age 0 gives fade-in 0 and an infinite time left gives
                // fade-out 1, so alpha is 0. The light and glow therefore start dark, and the
                // alpha > 0.01 check blocks any emission.
                Tick(o, Time.time, float.PositiveInfinity); // alpha 0 on the first pass
                return o;
            }
            catch (Exception ex)
            {
                // Destroying the child also removes the particle systems and light created under
                // it.
                if (child != null) UnityEngine.Object.Destroy(child);
                if (o != null) UnityEngine.Object.Destroy(o);
                WarnOnce("building the area aura failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>One per-frame pass on the main thread.
        /// now = Time.time; expire = the spell's visual expiry, +infinity at build.</summary>
        internal static void Tick(Owner o, float now, float expire)
        {
            // A missing Block means this Owner did not come through Build.
            if (o == null || o.Block == null) return;
            var age = now - o.Born;
            var left = expire - now;
            // The lower of the two ramps wins; for example, age 0.2 s gives fade-in 0.5, and 0.25
            // s left also gives 0.5.
            var alpha = EntangleAuraRules.Alpha(age, left);
            var opacity = EntangleAuraRules.ClampOpacity(Opacity != null ? Opacity.Value : EntangleAuraRules.DefaultOpacity);
            var pulse = EntangleAuraRules.Pulse(age);
            float dt = Time.deltaTime;

            if (o.Haze != null && o.Motes != null)
            {
                // For example, at full alpha, the default opacity 0.6 and a pulse of 0.85, the
                // tint alpha is 0.51.
                float a = alpha * opacity * pulse;
                var color = new Color(1f, 1f, 1f, a);
                o.Block.SetColor(TintId, color); // vanilla shaders differ: write both tints
                o.Block.SetColor(ColorId, color);
                o.HazeR.SetPropertyBlock(o.Block);
                o.MoteR.SetPropertyBlock(o.Block);

                // No emission while ending, on a zero-time pass or while invisible.
                if (!o.Ending && dt > 0f && alpha > 0.01f && o.Points != null && o.Points.Length > 0)
                {
                    // Fractional emissions carry over between frames. At 60 fps and alpha 1, haze
                    // gains about 0.167 per frame, so one puff comes every 6 frames. The cap of 4
                    // limits how many particles a long frame can release.
                    o.HazeAcc = Mathf.Min(o.HazeAcc + HazeRate * alpha * dt, 4f);
                    o.MoteAcc = Mathf.Min(o.MoteAcc + MoteRate * alpha * pulse * dt, 4f);
                    while (o.HazeAcc >= 1f)
                    {
                        o.HazeAcc--;
                        // The accumulator is decremented even when the system is at its cap, so
                        // skipped particles are dropped and not queued.
                        if (o.Haze.particleCount < EntangleAuraRules.HazeMaxParticles) EmitHaze(o);
                    }
                    while (o.MoteAcc >= 1f)
                    {
                        o.MoteAcc--;
                        if (o.Motes.particleCount < EntangleAuraRules.MoteMaxParticles) EmitMote(o);
                    }
                }
            }

            if (o.Lamp != null)
            {
                // At its peak this is 0.9 × 1 × 0.6 × 1.0 = 0.54.
                o.Lamp.intensity = EntangleAuraRules.LightIntensity * alpha * opacity * pulse;
            }

            if (o.OwnMats != null)
            {
                // For example, 0.45 × 1 × 0.6 × 1.0 = 0.27, which gives an emission colour of
                // (0.0675, 0.27, 0.1215).
                float r = EntangleAuraRules.RootGlow * alpha * opacity * pulse;
                var e = new Color(0.25f * r, 1f * r, 0.45f * r, 1f);
                for (var i = 0; i < o.OwnMats.Length; i++)
                {
                    if (o.OwnMats[i] != null && o.EmissionIds[i] >= 0)
                        o.OwnMats[i].SetColor(o.EmissionIds[i], e);
                }
            }
        }

        /// <summary>
        /// Only stops emission. The fade-out still depends on the caller passing the real expiry to
        /// Tick on every frame until the visual is destroyed.
        /// </summary>
        internal static void BeginEnd(Owner o)
        {
            if (o != null) o.Ending = true; // stop feeding everything; existing particles die out
        }

        /// <summary>
        /// Places a puff up to 0.9 m sideways from a random root point and 0.2 m up, drifting
        /// upward at 0.05 m/s with a random size from 1.6 to 2.4.
        /// </summary>
        private static void EmitHaze(Owner o)
        {
            var p = UnityEngine.Random.insideUnitCircle * 0.9f;
            var ep = new ParticleSystem.EmitParams();
            ep.position = o.Points[UnityEngine.Random.Range(0, o.Points.Length)]
                          + new Vector3(p.x, 0.2f, p.y);
            ep.velocity = new Vector3(0f, 0.05f, 0f);
            ep.startLifetime = 3f;
            ep.startSize = UnityEngine.Random.Range(1.6f, 2.4f);
            ep.startColor = HazeColor;
            o.Haze.Emit(ep, 1);
        }

        /// <summary>
        /// Speed is rise / 2 over a 2 s life, so a mote climbs about rise metres (0.5 to 1.5): a
        /// rise of 1 gives 0.5 m/s for 2 s, or 1 m.
        /// </summary>
        private static void EmitMote(Owner o)
        {
            var p = UnityEngine.Random.insideUnitCircle * 0.7f;
            var rise = UnityEngine.Random.Range(0.5f, 1.5f);
            var ep = new ParticleSystem.EmitParams();
            ep.position = o.Points[UnityEngine.Random.Range(0, o.Points.Length)]
                          + new Vector3(p.x, 0.1f, p.y);
            ep.velocity = new Vector3(0f, rise / 2f, 0f);
            ep.startLifetime = 2f;
            ep.startSize = UnityEngine.Random.Range(0.07f, 0.15f);
            ep.startColor = MoteColor;
            o.Motes.Emit(ep, 1);
        }

        // ----- held-target glow (a second visual following the frozen target) -----

        /// <summary>True = show a glow on each held target.</summary>
        internal static bool HeldEnabled
        {
            // A null HeldOn counts as enabled; headless instances never show the glow.
            get
            {
                return EntangleAuraRules.ShouldShowHeld(Core.Headless.Active,
                    HeldOn == null || HeldOn.Value);
            }
        }

        /// <summary>Held glow keyed per target ZDOID.</summary>
        internal static void AnnounceHeld(Character target, float remaining)
        {
            // Targets without a network id are skipped. The duration goes through HeldSeconds, so
            // 900 s becomes 600 and NaN becomes 0.1.
            if (target == null) return;
            var id = target.GetZDOID();
            if (id.IsNone()) return;
            SpellFx.Follow("tw_entangle_held", EntangleAuraRules.HeldKey(id.ToString()),
                1f, EntangleAuraRules.HeldSeconds(remaining), id, 1f);
        }

        /// <summary>
        /// Builds the same key as AnnounceHeld so that it stops that same visual.
        /// </summary>
        internal static void EndHeld(Character target)
        {
            if (target == null) return;
            var id = target.GetZDOID();
            if (id.IsNone()) return;
            SpellFx.Stop(EntangleAuraRules.HeldKey(id.ToString()), id);
        }

        /// <summary>Build the held glow around a creature. Returns null when the target is gone,
        /// the glow is disabled or no particle material can be found.</summary>
        internal static Held BeginHeld(Character ch)
        {
            if (ch == null || !HeldEnabled) return null;
            // Not parented to the creature; TickHeld moves it onto the body every frame instead.
            var go = new GameObject("TW_EntangleHeld"); // unparented
            try
            {
                // Clamped sizes: a collider radius of 5 becomes 3, and a NaN height becomes 1.8.
                var r = EntangleAuraRules.HeldRadius(ch.GetRadius());
                var hh = EntangleAuraRules.HeldHeight(ch.GetHeight());
                go.transform.position = ch.GetCenterPoint();
                var held = new Held { Root = go, Ch = ch, Born = Time.time,
                    Block = new MaterialPropertyBlock() };

                // The small negative gravity modifier makes the sparks drift slowly upward.
                var motes = NewPs(go.transform, "motes", EntangleAuraRules.HeldMoteMax, 1.4f, 0.9f, -0.05f, out held.MoteR);
                var glowPs = NewPs(go.transform, "glow", EntangleAuraRules.HeldGlowMax, 1.6f, 0.9f, 0f, out held.GlowR);
                // A missing material returns null with no warning, the same as when the glow is
                // disabled.
                if (motes == null || glowPs == null)
                {
                    UnityEngine.Object.Destroy(go);
                    return null;
                }
                // These settings override NewPs: held sparks use rate-based emission from a sphere
                // around the body instead of manual emits.
                var mainM = motes.main;
                mainM.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.5f);
                mainM.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.13f);
                mainM.startColor = new ParticleSystem.MinMaxGradient(new Color(0.45f, 1f, 0.6f, 1f),
                    new Color(0.25f, 1f, 0.45f, 1f));
                var emM = motes.emission;
                emM.enabled = true;
                emM.rateOverTime = HazeRate; // a gentle green spark trickle around the body
                var shapeM = motes.shape;
                shapeM.enabled = true;
                shapeM.shapeType = ParticleSystemShapeType.Sphere;
                shapeM.radius = r;

                // The glow sphere is sized from the creature's radius and height.
                var mainG = glowPs.main;
                // The sparks keep NewPs's world space and trail behind a moving creature, while
                // this glow moves with the root.
                mainG.simulationSpace = ParticleSystemSimulationSpace.Local; // follows the body
                mainG.startSpeed = 0f;
                // For example, a height of 1.8 gives sizes from 1.44 to 1.98.
                mainG.startSize = new ParticleSystem.MinMaxCurve(hh * 0.8f, hh * 1.1f);
                mainG.startColor = new Color(0.25f, 1f, 0.45f, 0.28f);
                var emG = glowPs.emission;
                emG.enabled = true;
                // With a 1.6 s lifetime, 3 per second keeps about 4.8 glow particles alive.
                emG.rateOverTime = 3f; // HeldGlowMax = 6 caps the population
                var shapeG = glowPs.shape;
                shapeG.enabled = true;
                shapeG.shapeType = ParticleSystemShapeType.Sphere;
                shapeG.radius = r * 0.4f;

                motes.Play(true);
                glowPs.Play(true);
                return held;
            }
            catch (Exception ex)
            {
                UnityEngine.Object.Destroy(go);
                WarnOnce("building the held glow failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>One per-frame pass for a held glow. Returns false once it must stop
        /// (target gone/dead or the spell expired) - the caller clears its reference.</summary>
        internal static bool TickHeld(Held h, float now, float expire)
        {
            // Never destroys Root; returning false leaves the cleanup to the caller.
            if (h == null || h.Root == null) return false;
            var gone = h.Ch == null;
            // The !gone guard keeps IsDead from being called on a missing character.
            if (EntangleAuraRules.HeldStops(!gone, !gone && h.Ch.IsDead(), now > expire)) return false;
            h.Root.transform.position = h.Ch.GetCenterPoint(); // mid-body, follows the target
            // Uses only the fade; unlike Tick, no opacity setting or pulse is applied.
            var a = EntangleAuraRules.Alpha(now - h.Born, expire - now);
            var color = new Color(1f, 1f, 1f, a);
            h.Block.SetColor(TintId, color);
            h.Block.SetColor(ColorId, color);
            if (h.MoteR != null) h.MoteR.SetPropertyBlock(h.Block);
            if (h.GlowR != null) h.GlowR.SetPropertyBlock(h.Block);
            return true;
        }

        /// <summary>
        /// Plain data for one held glow, created by BeginHeld and read by TickHeld.
        /// </summary>
        internal sealed class Held
        {
            public GameObject Root;
            public Character Ch;
            public float Born;
            public ParticleSystemRenderer MoteR;
            public ParticleSystemRenderer GlowR;
            public MaterialPropertyBlock Block;
        }

        // ----- helpers -----

        private static Gradient Fade(float a0, float a1, float a2)
        {
            // Keeps the colour white and sets alpha keys at 0, 35% and 100% of a particle's life;
            // this is multiplied with the start colour.
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(a0, 0f), new GradientAlphaKey(a1, 0.35f), new GradientAlphaKey(a2, 1f) });
            return g;
        }

        /// <summary>Looping, manually emitted camera-facing soft puffs (shared sparkle material),
        /// shadows off, no shape.</summary>
        private static ParticleSystem NewPs(Transform parent, string name, int maxParticles,
            float lifetime, float peakAlpha, float gravity, out ParticleSystemRenderer renderer)
        {
            // The renderer is null whenever the method returns null, so callers can test either
            // one.
            renderer = null;
            var mat = HealFx.Mat();
            // With no material from HealFx.Mat, nothing is created.
            if (mat == null) return null;
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before its modules are configured; Build and BeginHeld call Play
            // once setup is done.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            var m = ps.main;
            m.loop = true;
            m.playOnAwake = false;
            m.simulationSpace = ParticleSystemSimulationSpace.World; // the mist hangs in the area
            m.startLifetime = lifetime;
            m.gravityModifier = gravity;
            m.maxParticles = maxParticles;
            var e = ps.emission;
            e.enabled = true;
            e.rateOverTime = 0f;       // manually emitted only
            var s = ps.shape;
            s.enabled = false;
            var c = ps.colorOverLifetime;
            c.enabled = true;
            c.color = Fade(0f, peakAlpha, 0f);
            // The renderer is handed back so that callers can assign property blocks without
            // another lookup.
            renderer = r;
            return ps;
        }

        /// <summary>Per-spell owner on the visual GameObject. Cleanup destroys the
        /// per-instance glow materials.</summary>
        internal sealed class Owner : MonoBehaviour
        {
            /// <summary>
            /// Born is the start time for the fade and the pulse; the accumulators carry fractional
            /// emission counts; Ending stops emission.
            /// </summary>
            public float Born;
            public float HazeAcc;
            public float MoteAcc;
            public bool Ending;
            public Vector3[] Points;
            public ParticleSystem Haze;
            public ParticleSystem Motes;
            public ParticleSystemRenderer HazeR;
            public ParticleSystemRenderer MoteR;
            public Light Lamp;
            public Material[] OwnMats;
            public int[] EmissionIds;
            public MaterialPropertyBlock Block;

            /// <summary>
            /// Destroys only the material copies; particles and the light are GameObjects under the
            /// visual and go with it.
            /// </summary>
            private void OnDestroy()
            {
                if (OwnMats != null)
                {
                    for (var i = 0; i < OwnMats.Length; i++)
                    {
                        if (OwnMats[i] != null) UnityEngine.Object.Destroy(OwnMats[i]);
                    }
                }
                OwnMats = null;
            }
        }
    }
}
