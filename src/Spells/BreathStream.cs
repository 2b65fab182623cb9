using System;
using System.Collections.Generic;
using FennoTia.Core;
using FennoTia.Features;
using UnityEngine;

namespace FennoTia.Spells
{
    // The breath's body. While the caster channels, an element-tinted particle stream runs
    // from the mouth along the aim, and the element's effect prefab is dropped along it.
    internal static class BreathStream
    {
        /// <summary>
        /// Keyed by kind, so each kind logs once per process; the "mat:" keys give one line per
        /// prefab.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// Keyed by prefab and element; every stream with the same pair shares one tinted clone.
        /// </summary>
        private static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int TintId = Shader.PropertyToID("_TintColor");

        private static void LogOnce(string kind, string msg)
        {
            if (Logged.Add(kind)) TWLog.Debug("[Spells] breath: " + msg);
        }

        // The per-cast state the channel tick carries between heartbeats.
        internal sealed class State
        {
            public GameObject Root;        // the stream's transform: moved every beat
            public ParticleSystem Emitter; // our stream (null if the prefab has no particle material)
            public string Element;
            public string Prefab;
            public float Born;
            public float Seconds;
            public float Range;
            public Vector3 Announced;      // the announced aim: the fallback when there is no mouth
            public int Spawned;            // how many effect prefabs this stream has dropped
            public float NextSpawn;        // when the next effect prefab drops
            public bool Stopped;
        }

        // Builds the stream; null on a headless server or when building fails.
        internal static State Spawn(string element, string prefab, float seconds, float range, float halfAngle, Vector3 announcedAim)
        {
            // A headless server builds no stream: nobody there sees it.
            if (Headless.Active) return null;
            try
            {
                var st = new State
                {
                    Root = new GameObject("tw_breath"),
                    Element = BreathRules.LookElement(element),
                    Prefab = prefab, Born = Time.time,
                    Seconds = BreathRules.ClampSeconds(seconds),
                    Range = Mathf.Max(1f, range),
                    Announced = announcedAim
                };
                st.Emitter = BuildEmitter(st, halfAngle);
                return st;
            }
            catch (Exception ex) { LogOnce("spawn", "could not build the stream: " + ex.Message); return null; }
        }

        // The stream's heartbeat (called from every channel tick): follows the caster's mouth
        // and aim. Returns false once the stream's own life runs out.
        internal static bool Tick(State st, Character caster)
        {
            // A null state from a headless server or a failed build ends the stream on its first
            // beat.
            if (st == null || st.Root == null || caster == null) return false;
            float age = Time.time - st.Born;
            if (age > BreathRules.Lifetime(st.Seconds)) return false;
            try
            {
                // Runs before the drops below, so every effect prefab is placed from this beat's
                // mouth and aim.
                Where(caster, st, out Vector3 mouth, out Vector3 aim);
                st.Root.transform.SetPositionAndRotation(mouth, Quaternion.LookRotation(aim));
                float factor = BreathRules.EmitterFactor(age, st.Seconds);
                if (st.Emitter != null)
                {
                    var emission = st.Emitter.emission;
                    emission.rateOverTime = 90f * factor;
                    // Stop emitting only: the particles already out live on.
                    if (factor <= 0f && !st.Stopped)
                    {
                        // Stopped makes Stop run once, even though the factor stays at zero on
                        // later beats.
                        st.Stopped = true;
                        st.Emitter.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    }
                }
                // One effect prefab every 0.15s, spaced along the reach.
                while (age <= st.Seconds && age >= st.NextSpawn)
                {
                    st.NextSpawn += BreathRules.SpawnInterval;
                    // Post-increment: the first drop uses index 0.
                    float at = BreathRules.PrefabDistance(st.Spawned++, st.Range);
                    var fx = SpellFx.SpawnLocal(st.Prefab, mouth + aim * at, Quaternion.LookRotation(aim), 1f);
                    if (fx != null) UnityEngine.Object.Destroy(fx, 4f);
                    // A stall must not fire the whole backlog on one frame.
                    if (st.NextSpawn < age - 1f) break;
                }
            }
            catch (Exception ex) { LogOnce("tick", "stream update failed: " + ex.Message); return false; }
            return true;
        }

        // Where the stream is: at the mouth when known, else the caster's center. The local
        // player aims with the targeting aim, others along their mouth's direction when it
        // is known, else the fallback toward the announced aim.
        private static void Where(Character caster, State st, out Vector3 mouth, out Vector3 aim)
        {
            var p = caster as Player;
            bool mouthLive = false;
            var look = caster.transform.forward;
            mouth = caster.GetCenterPoint();
            // For players, TryMouth's out values replace the center and the body's forward;
            // mouthLive picks which aim is used below.
            if (p != null) RaceLooksDriver.TryMouth(p, out mouth, out look, out mouthLive);
            if (p != null && p == Player.m_localPlayer) aim = Targeting.AimDirection(p);
            else if (mouthLive) aim = look;
            else aim = BreathRules.AimFallback(caster.transform.forward, st.Announced);
            // LookRotation needs a non-zero vector, so a near-zero aim falls back to world
            // forward.
            if (aim.sqrMagnitude < 1e-6f) aim = Vector3.forward;
        }

        // The element-tinted particle emitter on the root. Null (logged once) when the
        // prefab has no particle material: the prefab stream then plays alone.
        private static ParticleSystem BuildEmitter(State st, float halfAngle)
        {
            var mat = EmitterMaterial(st.Prefab, st.Element);
            if (mat == null)
            {
                LogOnce("mat:" + st.Prefab, "no particle material on '" + st.Prefab + "': the prefab stream plays without the emitter");
                return null;
            }
            var ps = st.Root.AddComponent<ParticleSystem>();
            // Stopped and cleared so the settings below go onto an idle, empty system; Play at the
            // end starts it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var tint = BreathRules.ColorOf(st.Element);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // World space: particles already out stay where they were emitted as the root follows
            // the mouth, so the stream trails.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = BreathRules.ParticleLife; // reach = speed x life
            // Reach is speed times life, so 0.8 of the range. Range 10 gives 13.3 m/s and 8 m in
            // 0.6s.
            main.startSpeed = st.Range * 0.8f / BreathRules.ParticleLife;
            main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            main.startColor = tint;
            main.gravityModifier = 0f;
            // At 90/s and 0.6s life about 54 are alive, far under this cap.
            main.maxParticles = 400;
            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = 90f;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            // Halfangle 30 gives 18 degrees; 100 clamps to 40, 2 to 3.
            shape.angle = Mathf.Clamp(halfAngle * 0.6f, 3f, 40f);
            shape.radius = 0.04f;
            // Fading out toward the end of the reach and growing a little along it.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // White keys leave the element tint from startColor showing; only alpha fades.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.6f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Multiplies startSize from 0.6 at birth to 1.5 at death.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.6f), new Keyframe(1f, 1.5f)));
            // Adding a ParticleSystem also adds its renderer, so this is not null.
            var renderer = st.Root.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = mat;
            ps.Play(true);
            return ps;
        }

        // The breath's puff material: the prefab's first particle material (an additive one
        // if that is missing), cloned and tinted to the element, cached per prefab+element.
        private static Material EmitterMaterial(string prefabName, string element)
        {
            string key = prefabName + "/" + element;
            // A destroyed cached material compares equal to null and is rebuilt.
            if (Mats.TryGetValue(key, out var cached) && cached != null) return cached;
            var zns = ZNetScene.instance;
            var go = zns != null ? zns.GetPrefab(prefabName) : null;
            if (go == null) go = ShieldBubble.PrefabByName(prefabName);
            if (go == null) return null;
            Material first = null, additive = null;
            bool haveFirst = false;
            foreach (var r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                var m = r != null ? r.sharedMaterial : null;
                // Only the first renderer counts as "first", even when its material is null; the
                // additive one then stands in.
                if (!haveFirst && r != null) { haveFirst = true; first = m; }
                // Once an additive material is found the search stops adding.
                if (m == null || additive != null) continue;
                var sh = m.shader != null ? m.shader.name : "";
                if (sh.IndexOf("dditive", StringComparison.OrdinalIgnoreCase) >= 0) additive = m;
            }
            var src = first != null ? first : additive;      // additive only as the fallback
            if (src == null) return null;
            // Cloned so tinting never changes the prefab's own material.
            var mat = new Material(src) { name = "tw_breath_" + key };
            var col = BreathRules.ColorOf(element);
            // _TintColor wins over _Color; with neither, the clone stays untinted.
            if (mat.HasProperty(TintId)) mat.SetColor(TintId, col); else if (mat.HasProperty(ColorId)) mat.SetColor(ColorId, col);
            Mats[key] = mat;
            return mat;
        }
    }
}
