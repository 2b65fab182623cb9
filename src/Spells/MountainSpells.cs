/*
 * Runs death ward, stone and fire walls, and sphere-impact spells. Death ward is a status that
 * WardDamage spends to shrink a lethal blow so the target keeps 1 health. Walls must be aimed at
 * ground, and stone must also be clear of living creatures. Walls and ice storm become zones:
 * Replay refreshes wall visuals at most once a second, and Tick slows enemies in the storm and
 * burns anything inside a fire wall. BuildWall makes the visual, either particles for fire or six
 * cubes for stone, each with its own material freed by OwnedMaterial.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace FennoTia.Spells
{
    internal static class MountainSpells
    {
        internal static bool IsWall(string id) { return id == "wall_of_fire" || id == "wall_of_stone"; }
        /// <summary>
        /// Init must run before a ward can stop any blow, since it registers WardDamage as a final
        /// damage step under the key 480.
        /// </summary>
        internal static void Init() { Core.DamagePipeline.AddFinal(480, "tw.death_ward", WardDamage); }
        internal static readonly int WardHash = "SE_TW_DeathWard".GetStableHashCode();
        private static void WardDamage(Character target, HitData hit, ref float damage)
        {
            // Only reacts to blows that would empty the target's health, that is damage >= current
            // health.
            if (target == null || damage < target.GetHealth() || target.IsDead()) return;
            var se = target.GetSEMan()?.GetStatusEffect(WardHash) as SE_TW_DeathWard;
            if (se == null || se.IsDone()) return;
            // Ending the effect makes the ward single-use. At 30 health a 50-point blow becomes
            // 29, leaving 1.
            se.End(); damage = Mathf.Max(0f, target.GetHealth() - 1f);
            SpellStatus.ControlFeedback(target, "Death Ward");
        }
        internal static bool Precheck(CastCtx c, out string why)
        {
            // Non-wall spells pass with no reason set.
            why = null; if (!IsWall(c.S.Id)) return true;
            Vector3 p = SpellAim.Compute(c.P, c.Range, false, false).Point;
            if (!SpellAim.GroundNear(p, out _, 2f, 8f)) { why = "Aim at ground to raise a wall."; return false; }
            if (c.S.Id == "wall_of_stone")
            {
                // Wall forward is the flat caster-to-point direction, or the caster's facing when
                // the point is nearly underfoot. r is its horizontal right axis.
                Vector3 f = p - c.P.transform.position; f.y = 0f;
                f = f.sqrMagnitude > 0.01f ? f.normalized : c.P.transform.forward;
                Vector3 r = Vector3.Cross(Vector3.up, f);
                foreach (var e in Character.GetAllCharacters())
                {
                    if (e == null || e.IsDead()) continue;
                    Vector3 d = e.transform.position - p;
                    // Each living creature's offset is projected onto the wall's side, forward and
                    // height axes before the overlap test.
                    if (Rules.MountainRules.InWall(Vector3.Dot(d, r), Vector3.Dot(d, f), d.y, c.Radius, 0.5f, e.GetRadius()))
                    { why = "The wall must be clear of creatures."; return false; }
                }
            }
            return true;
        }
        internal static bool Cast(CastCtx c)
        {
            if (c.S.Id == "death_ward")
            {
                // Wards the aimed character if there is one, otherwise the caster.
                Character u = SpellAim.Compute(c.P, c.Range, false, true).Target ?? c.P;
                SpellStatus.Apply(u, WardHash, c.S.Duration, 0, 0);
                SpellFx.OneShot(c.S.Vfx, u.GetCenterPoint(), Vector3.zero); return true;
            }
            Vector3 pos = SpellAim.Compute(c.P, c.Range, false, false).Point;
            // Snaps to ground height when ground is found, otherwise keeps the raw aim point.
            if (SpellAim.GroundNear(pos, out float gy, 2f, 8f)) pos.y = gy;
            if (IsWall(c.S.Id))
            {
                Vector3 f = pos - c.P.transform.position; f.y = 0f;
                if (f.sqrMagnitude < 0.01f) f = c.P.transform.forward;
                // The nonce in the key gives each cast its own zone. Direction is set here because
                // Replay and Tick read it.
                var z = SpellZones.Add(c.S.Id, c, pos, c.Radius, c.Duration, c.S.Id + "#" + c.Nonce, false, null); z.Direction = f.normalized;
                // Replay runs straight away, so the visual starts with the cast, still under its
                // one-second gate.
                Replay(z); return true;
            }
            // Ice storm and arrow volley show rain first and pass a 0.4 delay to AtImpact, while
            // the others pass 0.
            bool after = c.S.Id == "ice_storm" || c.S.Id == "arrow_volley";
            if (after) SpellFx.Rain(c.S.Id == "arrow_volley" ? "arrows" : "ice", pos, c.Radius);
            SpellCasts.AtImpact(c, after ? 0.4f : 0f, delegate
            {
                // The callback may run later, so a caster who died or vanished meanwhile deals
                // nothing.
                if (c.P == null || c.P.IsDead()) return;
                SpellFx.Scatter(c.S.Vfx, pos, c.Radius, 12);
                foreach (var t in SpellAim.EnemiesInSphere(c.P, pos, c.Radius, true))
                {
                    // Ice storm splits damage 60% cold and 40% bludgeoning, and flame strike
                    // splits it evenly between fire and radiant. Other spells deal plain damage
                    // with a downward direction.
                    if (c.S.Id == "ice_storm") MixedHit(c, t, Core.DndDamage.Cold, Core.DndDamage.Bludgeoning, 0.6f);
                    else if (c.S.Id == "flame_strike") MixedHit(c, t, Core.DndDamage.Fire, Core.DndDamage.Radiant);
                    else SpellCasts.Hurt(c, t, SpellMath.Damage(c, 0f), Vector3.down);
                }
                // The lingering ice storm zone is what lets Tick keep slowing enemies.
                if (c.S.Id == "ice_storm") SpellZones.Add(c.S.Id, c, pos, c.Radius, c.Duration, c.S.Id + "#" + c.Nonce);
            });
            return true;
        }
        private static void MixedHit(CastCtx c, Character target, Core.DndDamage first, Core.DndDamage second, float firstShare = 0.5f)
        {
            // A save halves the total before the split. 20 damage, saved, with share 0.6 gives 6
            // cold and 4 bludgeoning.
            float half = SpellMath.Damage(c, 0f) * (SpellMath.TargetSaves(c, target) ? .5f : 1f);
            var h = SpellMath.MakeHit(c, first, half * firstShare, target.GetCenterPoint());
            SpellMath.SetDamage(ref h.m_damage, second, half * (1f - firstShare), ref h.m_pushForce);
            SpellMath.ApplyAttackMods(c, h); target.Damage(h); SpellEngine.Land(c);
        }
        internal static void Replay(Zone z)
        {
            // Limits visual refreshes to one per second per zone.
            if (!IsWall(z.Kind) || Time.time < z.NextFxMove) return;
            z.NextFxMove = Time.time + 1f;
            // Passes the smaller of 2.5 s and the zone's remaining time.
            SpellFx.MountainWall(z.Kind, z.Key, z.Pos, z.Direction, z.Radius, Mathf.Min(2.5f, z.Until - Time.time), z.C.P.GetZDOID());
        }
        internal static void Tick(Zone z)
        {
            // Every tick, each enemy in the storm sphere gets the slowed status for 2.6 s.
            if (z.Kind == "ice_storm")
                foreach (var t in SpellAim.EnemiesInSphere(z.C.P, z.Pos, z.Radius, true))
                    SpellStatus.Apply(t, SpellStatus.H_Slowed, 2.6f, 0, 40);
            if (z.Kind != "wall_of_fire") return;
            Vector3 r = Vector3.Cross(Vector3.up, z.Direction);
            // Searches 3 m past the radius, then keeps only those InWall places in the wall, using
            // the offset as the hit direction.
            foreach (var t in SpellAim.EnemiesInSphere(z.C.P, z.Pos, z.Radius + 3f, false))
            {
                Vector3 d = t.transform.position - z.Pos;
                if (Rules.MountainRules.InWall(Vector3.Dot(d, r), Vector3.Dot(d, z.Direction), d.y, z.Radius, 2f, t.GetRadius()))
                    SpellCasts.Hurt(z.C, t, SpellMath.Damage(z.C, 0f), d, 0f);
            }
        }
        internal static GameObject BuildWall(string kind, Vector3 pos, Vector3 dir, float halfLength)
        {
            bool stone = kind == "wall_of_stone";
            // A null graphics device means no rendering, so fire walls return a bare root and
            // stone blocks lose their renderers.
            bool headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            GameObject root = new GameObject("TW_" + kind);
            root.transform.position = pos;
            root.transform.rotation = Quaternion.LookRotation(dir.sqrMagnitude > .01f ? dir : Vector3.forward);
            if (!stone)
            {
                if (headless) return root;
                ParticleSystem ps = root.AddComponent<ParticleSystem>();
                // The new system is stopped and cleared while it is configured, and Play starts it
                // at the end.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main; main.loop = true; main.startLifetime = 1.2f; main.startSpeed = 2.4f;
                main.startSize = new ParticleSystem.MinMaxCurve(.20f, .60f);
                main.startColor = new Color(1f, .35f, .025f, .80f); main.maxParticles = 240;
                var emission = ps.emission; emission.rateOverTime = 120f;
                var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Box;
                // The emitter box spans the full wall length, twice halfLength, and stays thin on
                // the other axes.
                shape.scale = new Vector3(halfLength * 2f, 0.1f, 0.4f); shape.rotation = new Vector3(-90f, 0f, 0f);
                var vel = ps.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.Local; vel.y = 2f;
                var col = ps.colorOverLifetime; col.enabled = true;
                Gradient gradient = new Gradient();
                gradient.SetKeys(new[] { new GradientColorKey(new Color(1f, .8f, .15f), 0f), new GradientColorKey(new Color(1f, .1f, .01f), 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(.8f, .15f), new GradientAlphaKey(0f, 1f) });
                col.color = gradient;
                Shader sh = Shader.Find("Sprites/Default");
                if (sh != null)
                {
                    // Each wall gets its own material, which OwnedMaterial destroys along
                    // with the wall.
                    Material tm = new Material(sh);
                    ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = tm;
                    root.AddComponent<OwnedMaterial>().Material = tm;
                }
                ps.Play(); return root;
            }
            // The six blocks tile the length. Each is halfLength/3 wide with its centre at
            // (i+0.5)·halfLength/3 − halfLength, so halfLength 3 gives centres −2.5 to 2.5.
            for (int i = 0; i < 6; i++)
            {
                GameObject b = GameObject.CreatePrimitive(PrimitiveType.Cube);
                b.transform.SetParent(root.transform, false); b.transform.localPosition = new Vector3((i + .5f) * halfLength / 3f - halfLength, 1.5f, 0f);
                // Blocks are 3 m tall with a centre height of 1.5, so they rest on the root, and
                // they sit on the piece layer.
                b.transform.localScale = new Vector3(halfLength / 3f, 3f, stone ? .65f : .15f); b.layer = LayerMask.NameToLayer("piece");
                if (!stone) UnityEngine.Object.Destroy(b.GetComponent<Collider>());
                Renderer r = b.GetComponent<Renderer>();
                if (headless) UnityEngine.Object.Destroy(r);
                else {
                    // Copies the stone wall prefab's material when it is loaded, otherwise uses a
                    // grey Standard material. Each block owns its copy.
                    Material src = ZNetScene.instance?.GetPrefab("stone_wall_4x2")?.GetComponentInChildren<MeshRenderer>()?.sharedMaterial;
                    Shader reliable = Shader.Find("Standard");
                    if (src != null || reliable != null)
                    {
                        Material m = src != null ? new Material(src) : new Material(reliable) { color = new Color(.48f, .52f, .58f) };
                        r.sharedMaterial = m; b.AddComponent<OwnedMaterial>().Material = m;
                    }
                }
            }
            return root;
        }
    }
    /// <summary>
    /// A material made with new Material is not freed with its object, so this component destroys
    /// the one it holds when it is destroyed.
    /// </summary>
    sealed class OwnedMaterial : MonoBehaviour
    {
        internal Material Material;
        void OnDestroy() { if (Material != null) Destroy(Material); }
    }
}
