/*
 * Spell visuals travel as a compact id "kind|prefab|key" plus a position, direction, radius,
 * duration and caster, broadcast by routed RPC to every peer, or handed straight to Handle when no
 * RPC layer is registered. Handle parses the id and builds a local, non-networked object.
 * Long-lived visuals are kept in Active under a caster-scoped key, so a repeat refreshes the
 * expiry instead of spawning twice. Update must run every frame to move followers, tick stateful
 * effects and destroy whatever expired or lost its caster. Darkness zones sit in Dark for
 * InDarkness queries, even on headless peers.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Jotunn.Utils;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Spells
{
    internal static class SpellFx
    {
        /// <summary>
        /// These strings bind handlers in Register, so every peer must use identical names for a
        /// broadcast to reach its handler.
        /// </summary>
        public const string RpcFx = "TW_SpellFx";
        public const string RpcEnd = "TW_SpellEnd";
        public const string RpcDispel = "TW_Dispel";

        // Visuals play where the spell is, not at the server. Vanilla prefabs are spawned with
        // networking disabled, so the server tells connected clients what to show and each
        // client spawns a local copy.
        private static readonly Dictionary<string, LocalVis> Active = new Dictionary<string, LocalVis>();
        /// <summary>
        /// Scratch list of keys to drop, reused by RPC_End, stop handling and Update: Active cannot
        /// be modified while a foreach walks it, so keys are collected first and removed
        /// afterwards.
        /// </summary>
        private static readonly List<string> Dead = new List<string>();
        /// <summary>
        /// Zones are stored under the bare key with no caster prefix; Update prunes them by expiry
        /// and InDarkness reads them.
        /// </summary>
        internal static readonly List<DarkZone> Dark = new List<DarkZone>();
        /// <summary>
        /// Holds prefab names already warned about, so each missing prefab logs once; spawn
        /// exceptions are recorded under an "ex:" prefix so they get their own single warning.
        /// </summary>
        private static readonly HashSet<string> MissingLogged = new HashSet<string>();
        /// <summary>
        /// True only between Register and Unregistered; while false, every send falls back to
        /// handling the id on this peer alone.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Gives each non-aura heal a distinct key ("heal~1", "heal~2", ...) so overlapping heals
        /// never overwrite each other in Active.
        /// </summary>
        private static int _healSeq;

        /// <summary>
        /// One live local visual. A non-None Follow makes Update track that network object, and
        /// whichever typed state field is set decides which per-effect tick Update runs for it.
        /// </summary>
        private sealed class LocalVis
        {
            public string Key;
            public GameObject Go;
            /// <summary>
            /// Time.time after which Update removes the visual; placed lights use positive
            /// infinity.
            /// </summary>
            public float Expire;
            public ZDOID Follow;
            /// <summary>
            /// Caster-relative offset for followers: x along the caster's right, y up, z along its
            /// forward.
            /// </summary>
            public Vector3 Offset;
            /// <summary>
            /// Point a loop visual with Lerp set glides towards.
            /// </summary>
            public Vector3 Target;
            public bool Lerp;
            /// <summary>
            /// Random phase of 0 to about 2π, so several followers do not bob in step.
            /// </summary>
            public float Phase;
            public int Nonce;
            public ShieldBubble.State Bubble;
            public MageArmorShell.State Shell;
            public BreathStream.State Breath;
            public HealFx.State Heal;
            public EntangleAura.Owner Aura;
            public EntangleAura.Held Held;
        }

        /// <summary>
        /// A gameplay darkness region: a sphere of Radius around Pos that lasts until Expire.
        /// </summary>
        internal sealed class DarkZone
        {
            public Vector3 Pos;
            public float Radius;
            public float Expire;
            public string Key;
        }

        /// <summary>
        /// Returns without setting _registered when no routed RPC instance exists yet, so sends
        /// stay local until Register is called again.
        /// </summary>
        internal static void Register()
        {
            var z = ZRoutedRpc.instance;
            if (z == null) return;
            z.Register<string, Vector3, Vector3, float, float, ZDOID>(RpcFx, RPC_Fx);
            z.Register<int, ZDOID>(RpcEnd, RPC_End);
            z.Register<ZDOID>(RpcDispel, RPC_Dispel);
            _registered = true;
            // A freshly (re)created session starts with nothing playing; anything left over is stale.
            Active.Clear();
            Dark.Clear();
        }

        /// <summary>
        /// From here on, sends are handled only on this peer.
        /// </summary>
        internal static void Unregistered() { _registered = false; }

        /// <summary>
        /// All exceptions are only logged, so a failing visual never breaks the spell logic that
        /// called it.
        /// </summary>
        private static void Send(string id, Vector3 pos, Vector3 dir, float radius, float duration, ZDOID caster)
        {
            try
            {
                var z = ZRoutedRpc.instance;
                if (z == null || !_registered) { Handle(id, pos, dir, radius, duration, caster); return; }
                z.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcFx, id, pos, dir, radius, duration, caster);
            }
            catch (Exception ex) { TWLog.Debug("[Spells] fx send failed: " + ex.Message); }
        }

        /// <summary>
        /// The key is empty, so one-shots are never tracked or stoppable; scale rides in radius and
        /// the particle advance in duration, clamped to zero or above.
        /// </summary>
        public static void OneShot(string prefab, Vector3 pos, Vector3 dir = default, float scale = 1f, float advance = 0f)
        {
            if (string.IsNullOrEmpty(prefab)) return;
            Send("fx|" + prefab + "|", pos, dir, scale, advance > 0f ? advance : 0f, ZDOID.None);
        }

        /// <summary>
        /// A repeat under the same key does not respawn; Handle moves the existing visual towards
        /// the new position.
        /// </summary>
        public static void Loop(string prefab, string key, Vector3 pos, float scale, float duration, ZDOID caster)
        {
            if (string.IsNullOrEmpty(prefab)) return;
            Send("loop|" + prefab + "|" + key, pos, Vector3.zero, scale, duration, caster);
        }

        /// <summary>
        /// The height rides in pos as a caster-relative offset (0, height, 0), not as a world
        /// point.
        /// </summary>
        public static void Follow(string prefab, string key, float scale, float duration, ZDOID caster, float height = 1f)
        {
            if (string.IsNullOrEmpty(prefab)) return;
            Send("follow|" + prefab + "|" + key, new Vector3(0f, height, 0f), Vector3.zero, scale, duration, caster);
        }

        /// <summary>
        /// The colour's r, g and b ride in pos and Handle rebuilds the colour from them; alpha is
        /// not sent.
        /// </summary>
        public static void Light(string key, float range, float duration, ZDOID caster, Color color)
        {
            Send("light||" + key, new Vector3(color.r, color.g, color.b), Vector3.zero, range, duration, caster);
        }

        /// <summary>
        /// The prefab segment is empty ("bubble||key"); Handle finds the caster and builds the
        /// bubble around it.
        /// </summary>
        public static void Bubble(string key, float duration, ZDOID caster)
        {
            Send("bubble||" + key, Vector3.zero, Vector3.zero, 0f, duration, caster);
        }

        public static void Shell(string key, float duration, ZDOID caster)
        {
            Send("shell||" + key, Vector3.zero, Vector3.zero, 0f, duration, caster);
        }

        /// <summary>
        /// The id "breath|prefab|breath|element" makes the key "breath" and puts the element in the
        /// fourth segment; halfAngle rides in pos.x, the aim in dir, range in radius and seconds in
        /// duration.
        /// </summary>
        public static void Breath(string prefab, string element, float seconds, float range, float halfAngle,
            Vector3 aim, ZDOID caster)
        {
            if (string.IsNullOrEmpty(prefab)) return;
            Send("breath|" + prefab + "|breath|" + element, new Vector3(halfAngle, 0f, 0f),
                aim, range, seconds, caster);
        }

        /// <summary>
        /// The style goes in the prefab segment, and the target is sent as the caster. Only the
        /// aura variant gets a key; Handle derives the tracking key itself in both cases.
        /// </summary>
        public static void Heal(string style, string variant, string vanilla, Vector3 pos, Vector3 dir, float radius,
            float duration, ZDOID target)
        {
            string key = variant == "aura" ? "healaura" : "";
            Send("heal|" + style + "|" + key + "|" + variant + "|" + vanilla, pos, dir, radius, duration, target);
        }

        /// <summary>Hail showering down around a point. count in dir.x, envelope in radius.</summary>
        public static void Scatter(string prefab, Vector3 center, float radius, int count = 12)
        {
            // Handle reads the count back from dir.x and clamps it to 1..24.
            if (string.IsNullOrEmpty(prefab)) return;
            Send("scatter|" + prefab + "|", center, new Vector3(count, 0f, 0f), radius, 0f, ZDOID.None);
        }

        public static void Roots(string key, Vector3 center, float radius, float duration, ZDOID caster)
        {
            Send("roots||" + key, center, Vector3.zero, radius, duration, caster);
        }

        /// <summary>Lightorb configuration replayed to a player who arrived after the cast; an RPC never reaches
        /// a peer that was not connected when it was sent.</summary>
        internal static void ReplayPlacedLight(long peer, string key, float range, Vector3 position)
        {
            // This goes only to the given peer and has no local fallback; with no session there is
            // nobody to replay it to.
            if (ZRoutedRpc.instance == null || !_registered) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcFx, "placed_light||" + key, position, Vector3.zero, range, 0f, ZDOID.None);
        }

        /// <summary>Keyed light with no caster: stays until it is stopped or placed again under the same key.</summary>
        public static void PlacedLight(string key, float range, Vector3 position)
        {
            // There is no caster, so the key reads "/key", and Handle ignores duration for this
            // kind.
            Send("placed_light||" + key, position, Vector3.zero, range, 0f, ZDOID.None);
        }

        /// <summary>A darkness zone. It emits no light; the smoke cloud is the only visual.</summary>
        public static void Darkness(string key, Vector3 pos, float radius, float duration)
        {
            // No caster is sent, and Handle stores the zone under the bare key.
            Send("dark||" + key, pos, Vector3.zero, radius, duration, ZDOID.None);
        }

        /// <summary>fade > 0 lets a bubble or shell play its closing fade instead of vanishing at once.</summary>
        public static void Stop(string key, float fade = 0f)
        {
            // A negative fade is clamped to zero, which removes the visual at once.
            Send("stop||" + key, Vector3.zero, Vector3.zero, 0f, fade > 0f ? fade : 0f, ZDOID.None);
        }

        /// <summary>
        /// With a caster, Handle stops only the visual under that caster's own key and leaves other
        /// casters' visuals under the same key alone.
        /// </summary>
        internal static void Stop(string key, ZDOID caster)
        {
            Send("stop||" + key, Vector3.zero, Vector3.zero, 0f, 0f, caster);
        }

        /// <summary>
        /// The style rides in the prefab segment; Handle builds the ice variant of the marker when
        /// it is "ice".
        /// </summary>
        internal static void Danger(string key, Vector3 pos, float radius, float duration, ZDOID caster, string style = "")
        {
            Send("danger|" + style + "|" + key, pos, Vector3.zero, radius, duration, caster);
        }

        /// <summary>
        /// Handle spawns the rain at once and never reads the duration for this kind; a style of
        /// "arrows" picks the arrow rain.
        /// </summary>
        internal static void Rain(string style, Vector3 pos, float radius)
        {
            Send("mountain_rain|" + style + "|", pos, Vector3.zero, radius, 0.45f, ZDOID.None);
        }

        /// <summary>
        /// With no session, RPC_End runs locally with sender 0.
        /// </summary>
        public static void EndNonce(int nonce, ZDOID caster)
        {
            try
            {
                if (ZRoutedRpc.instance != null && _registered)
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcEnd, nonce, caster);
                else RPC_End(0, nonce, caster);
            }
            catch (Exception ex) { TWLog.Debug("[Spells] end send failed: " + ex.Message); }
        }

        /// <summary>
        /// Each receiving peer clears the target's spell status through SpellStatus.DispelLocal.
        /// </summary>
        public static void Dispel(ZDOID target)
        {
            try
            {
                if (ZRoutedRpc.instance != null && _registered)
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcDispel, target);
                else RPC_Dispel(0, target);
            }
            catch (Exception ex) { TWLog.Debug("[Spells] dispel send failed: " + ex.Message); }
        }

        /// <summary>
        /// The try/catch keeps one malformed or failing id from throwing into RPC dispatch.
        /// </summary>
        private static void RPC_Fx(long sender, string id, Vector3 pos, Vector3 dir, float radius, float duration, ZDOID caster)
        {
            try { Handle(id, pos, dir, radius, duration, caster); }
            catch (Exception ex) { TWLog.Debug("[Spells] fx handler failed for '" + id + "': " + ex.Message); }
        }

        /// <summary>
        /// Handle builds something only for wall_of_fire or wall_of_stone with a positive duration;
        /// any other wall kind matches none of its branches.
        /// </summary>
        internal static void MountainWall(string kind, string key, Vector3 pos, Vector3 dir, float radius,
            float duration, ZDOID caster)
        {
            Send("mountain_wall|" + kind + "|" + key, pos, dir, radius, duration, caster);
        }

        /// <summary>
        /// Ends everything tagged with the nonce. For nonce 7 the suffix "#7" matches
        /// "&lt;caster&gt;/bolt#7" but not "bolt#17". The status entry goes first, then tracked
        /// visuals, and roots among them wind down rather than vanish.
        /// </summary>
        private static void RPC_End(long sender, int nonce, ZDOID caster)
        {
            try
            {
                SpellStatus.RemoveByNonce(nonce);
                var suffix = "#" + nonce;
                Dead.Clear();
                foreach (var kv in Active)
                    if (kv.Key.EndsWith(suffix, StringComparison.Ordinal)) Dead.Add(kv.Key);
                foreach (var k in Dead) FadeOrRemove(k);
                // Darkness zones keep bare keys, so the same suffix test applies to them directly.
                Dark.RemoveAll(d => d.Key != null && d.Key.EndsWith(suffix, StringComparison.Ordinal));
            }
            catch (Exception ex) { TWLog.Debug("[Spells] end handler failed: " + ex.Message); }
        }

        private static void RPC_Dispel(long sender, ZDOID target)
        {
            try { SpellStatus.DispelLocal(target, true); }
            catch (Exception ex) { TWLog.Debug("[Spells] dispel handler failed: " + ex.Message); }
        }

        /// <summary>
        /// Parses the id, drops what a headless peer cannot show, builds the caster-scoped key and
        /// then dispatches by kind. Each branch returns or ends on its own.
        /// </summary>
        internal static void Handle(string id, Vector3 pos, Vector3 dir, float radius, float duration, ZDOID caster)
        {
            if (string.IsNullOrEmpty(id)) return;
            var parts = id.Split('|');
            // Fewer than three segments is ignored; every sender in this class builds at least
            // three.
            if (parts.Length < 3) return;
            string kind = parts[0];
            string prefab = parts[1];
            string key = parts[2];
            // The trace hook sees every id before the headless filter.
            if (FxTools.TraceOn) FxTools.OnFx(kind, prefab, pos);
            // Without a graphics device there is nothing to show; only darkness zones, stops and
            // walls still matter there.
            bool headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            // Headless peers still keep darkness zones so InDarkness works, process stops so Dark
            // is pruned, and still build walls.
            if (headless && kind != "dark" && kind != "stop" && kind != "mountain_wall") return;
            // Caster-scoped: two casters showing the same key at once get their own visual, and
            // one caster's ending does not cancel the other's.
            string full = key.Length > 0 ? (caster.IsNone() ? "" : caster.ToString()) + "/" + key : "";
            // full reads "<caster>/key", or "/key" with no caster, and is empty when the key is
            // empty. A repeated danger marker is moved and its expiry extended; radius and style
            // apply only on first build.
            if (kind == "danger")
            {
                if (Active.TryGetValue(full, out var prev) && prev.Go != null)
                {
                    prev.Go.transform.position = pos;
                    prev.Expire = Time.time + duration;
                }
                else
                {
                    Active[full] = new LocalVis
                    {
                        Key = full,
                        Go = EncounterMarker.Build(pos, radius, prefab == "ice"),
                        Expire = Time.time + duration, Follow = ZDOID.None,
                    };
                }
                return;
            }
            // Rain is never tracked, so a stop cannot cancel it.
            if (kind == "mountain_rain")
            {
                SpellRain.Spawn(pos, radius, prefab == "arrows");
                return;
            }
            if (kind == "mountain_wall" && duration > 0f &&
                (prefab == "wall_of_fire" || prefab == "wall_of_stone"))
            {
                // A repeat under the same key only extends the wall; position and direction from
                // the repeat are ignored.
                if (Active.TryGetValue(full, out var prev) && prev.Go != null)
                { prev.Expire = Time.time + duration; return; }
                // The radius is clamped to 1..12 before building, so a radius of 20 builds the
                // same wall as 12.
                Active[full] = new LocalVis
                {
                    Key = full,
                    Go = MountainSpells.BuildWall(prefab, pos, dir, Mathf.Clamp(radius, 1f, 12f)),
                    Expire = Time.time + duration, Follow = ZDOID.None,
                };
                return;
            }
            if (kind == "roots")
            {
                // A roots id without a positive duration does nothing, not even a refresh.
                if (duration <= 0f) return;
                if (Active.TryGetValue(full, out var prev0) && prev0.Go != null)
                {
                    // Roots that have begun their wind-down are not refreshed.
                    if (prev0.Aura != null && prev0.Aura.Ending) return;
                    prev0.Expire = Time.time + duration;
                    return;
                }
                // If Spawn returns null, nothing is tracked and a later repeat tries again.
                var roots = EntangleRoots.Spawn(pos, radius);
                if (roots != null)
                {
                    // The aura component is kept so Update can tick it and FadeOrRemove can play
                    // its wind-down.
                    Active[full] = new LocalVis
                    {
                        Key = full, Go = roots, Expire = Time.time + duration,
                        Follow = ZDOID.None, Aura = roots.GetComponent<EntangleAura.Owner>()
                    };
                }
                return;
            }
            if (kind == "fx")
            {
                // A dir with sqrMagnitude under 0.001 counts as no direction, and a radius of zero
                // or less becomes scale 1. Duration is only the particle advance; the object is
                // destroyed after 6 seconds regardless.
                GameObject g = SpawnLocal(prefab, pos, dir.sqrMagnitude > 0.001f ? Quaternion.LookRotation(dir) : Quaternion.identity, radius > 0f ? radius : 1f);
                if (g != null && duration > 0f) AdvanceParticles(g, duration);
                if (g != null) UnityEngine.Object.Destroy(g, 6f);
                return;
            }
            if (kind == "heal")
            {
                // The fourth segment holds the variant; an empty string means a plain heal.
                string variant = parts.Length > 3 ? parts[3] : "";
                // The aura owns its per-caster key; each hit gets its own.
                string hk = variant == "aura" ? (caster.IsNone() ? "" : caster.ToString()) + "/healaura" : "heal~" + (++_healSeq);
                // An aura supersedes any heal aura this caster already has.
                if (variant == "aura") Remove(hk);
                // The fifth segment names the vanilla effect passed to HealFx.Begin.
                string vanilla = parts.Length > 4 ? parts[4] : "";
                var h = HealFx.Begin(prefab, variant, vanilla, pos, dir, radius, duration, caster);
                if (h != null)
                {
                    // The expiry is HealFx.Lifetime plus half a second of margin; Update drops the
                    // visual sooner if HealFx.Tick reports it finished.
                    Active[hk] = new LocalVis
                    {
                        Key = hk, Go = h.Root,
                        Expire = Time.time + HealFx.Lifetime(h) + 0.5f, Follow = ZDOID.None, Heal = h
                    };
                }
                return;
            }
            if (kind == "scatter")
            {
                // dir.x is the count and radius the envelope; each piece drops at its own
                // place and lingers for its own life.
                int count = Mathf.Clamp(Mathf.RoundToInt(dir.x), 1, 24);
                // The count is clamped to 1..24, so 30 spawns 24 pieces and 0 still spawns one.
                for (int i = 0; i < count; i++)
                {
                    // The radius is floored at 0.1, so even a zero radius spreads pieces slightly;
                    // each offset is uniform within the disc.
                    Vector2 off = UnityEngine.Random.insideUnitCircle * Mathf.Max(0.1f, radius);
                    Vector3 at = pos + new Vector3(off.x, 0f, off.y);
                    // A piece snaps to ground found near it; otherwise it keeps the centre's
                    // height.
                    if (SpellAim.GroundNear(at, out float gy, 3f, 12f)) at.y = gy;
                    GameObject g = SpawnLocal(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f), 1f);
                    if (g != null) UnityEngine.Object.Destroy(g, 6f);
                }
                return;
            }
            if (kind == "placed_light")
            {
                // Takes no duration: it stays until it is stopped or placed again.
                if (headless) return;
                // Removing first makes a re-place under the same key rebuild the orb at the new
                // spot rather than leave two.
                Remove(full);
                var orb0 = MakeLightOrb(new Color(1f, 0.96f, 0.82f), radius);
                orb0.transform.position = pos;
                // No Follow and no Lerp, so Update never moves it; only expiry by stop, Remove or
                // ClearAll ends it.
                Active[full] = new LocalVis { Key = full, Go = orb0, Expire = float.PositiveInfinity, Follow = ZDOID.None, Target = pos };
                return;
            }
            if (kind == "loop" || kind == "follow" || kind == "light")
            {
                // These kinds need a positive duration; zero or less is ignored, not treated as a
                // stop.
                if (duration <= 0f) return;
                // The held-entangle visual has its own owner that follows the caster.
                if (kind == "follow" && prefab == "tw_entangle_held")
                {
                    // The held visual needs a caster and the feature switched on.
                    if (caster.IsNone() || !EntangleAura.HeldEnabled) return;
                    // Whether an existing entry is refreshed depends on EntangleAuraRules, given
                    // whether that entry is a held visual.
                    if (Active.TryGetValue(full, out var prevHeld) && prevHeld.Go != null &&
                        EntangleAuraRules.RefreshesExisting(prevHeld.Held != null))
                    {
                        prevHeld.Expire = Time.time + duration;
                        return;
                    }
                    // Something else may still occupy the key: rebuilding over it would orphan a whole object.
                    Remove(full);
                    // The caster is looked up in the scene; an unloaded caster passes null to
                    // BeginHeld.
                    var casterObj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(caster) : null;
                    var heldOwner = EntangleAura.BeginHeld(casterObj != null ? casterObj.GetComponent<Character>() : null);
                    // When BeginHeld declines, nothing is tracked.
                    if (heldOwner == null) return;
                    Active[full] = new LocalVis
                    {
                        Key = full, Go = heldOwner.Root, Expire = Time.time + duration,
                        Follow = caster, Held = heldOwner
                    };
                    return;
                }
                // A repeat extends the expiry; a loop also glides to the new position instead of
                // jumping.
                if (Active.TryGetValue(full, out var prev) && prev.Go != null)
                {
                    prev.Expire = Time.time + duration;
                    if (kind == "loop") { prev.Target = pos; prev.Lerp = true; }
                    return;
                }
                GameObject go;
                // For a light, pos carries the colour, not a position.
                if (kind == "light") go = MakeLightOrb(new Color(pos.x, pos.y, pos.z), radius);
                else go = SpawnLocal(prefab, kind == "loop" ? pos : (caster.IsNone() ? pos : FollowPoint(caster, pos)), Quaternion.identity, radius > 0f ? radius : 1f);
                // A missing prefab leaves nothing tracked, so a later repeat tries again.
                if (go == null) return;
                // A follower's pos becomes its caster offset, while a loop has no offset and no
                // Follow and stays at its world point.
                var vis = new LocalVis
                {
                    Key = full, Go = go, Expire = Time.time + duration,
                    Follow = (kind == "loop") ? ZDOID.None : caster,
                    Offset = kind == "loop" ? Vector3.zero : pos, Target = pos, Phase = UnityEngine.Random.value * 6.28f
                };
                // A light replaces the offset, since its pos was the colour, with a fixed point
                // beside and above the caster.
                if (kind == "light") vis.Offset = new Vector3(0.55f, 2.2f, 0.25f);
                Active[full] = vis;
            }
            else if (kind == "bubble")
            {
                // Bubbles need a positive duration, a caster and the feature switched on.
                if (duration <= 0f || caster.IsNone() || !ShieldBubble.Enabled) return;
                if (Active.TryGetValue(full, out var prevB) && prevB.Go != null)
                {
                    // A fading bubble is replaced rather than refreshed.
                    if (prevB.Bubble != null && !prevB.Bubble.Fading)
                    { prevB.Expire = Time.time + duration; return; }
                    // The fading or stateless entry is removed so a fresh bubble is built under
                    // the same key.
                    Remove(full);
                }
                var casterObj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(caster) : null;
                // A null Character is passed when the caster is not loaded here; a null result
                // means nothing is tracked.
                var sheet = ShieldBubble.Spawn(casterObj != null ? casterObj.GetComponent<Character>() : null);
                if (sheet == null) return;
                Active[full] = new LocalVis
                {
                    Key = full, Go = sheet.Root, Expire = Time.time + duration,
                    Follow = caster, Bubble = sheet
                };
            }
            else if (kind == "shell")
            {
                if (duration <= 0f || caster.IsNone()) return;
                if (Active.TryGetValue(full, out var prevS) && prevS.Go != null)
                {
                    if (prevS.Shell != null && !prevS.Shell.Fading)
                    { prevS.Expire = Time.time + duration; return; }
                    Remove(full);
                }
                var shellCaster = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(caster) : null;
                var casterPlayer = shellCaster != null ? shellCaster.GetComponent<Player>() : null;
                // The shell shows only for a player caster and only if MageArmorShellRules accepts
                // the enabled flag, the local-only flag and whether the caster is this peer's
                // player.
                if (casterPlayer == null || !MageArmorShellRules.ShouldShow(
                        MageArmorShell.Enabled, MageArmorShell.LocalOnly,
                        casterPlayer == Player.m_localPlayer)) return;
                var shell = MageArmorShell.Spawn(casterPlayer, casterPlayer == Player.m_localPlayer);
                if (shell == null) return;
                Active[full] = new LocalVis
                {
                    Key = full, Go = shell.Marker, Expire = Time.time + duration,
                    Follow = caster, Shell = shell
                };
            }
            else if (kind == "breath")
            {
                if (duration <= 0f || caster.IsNone()) return;
                // The source is the caster rather than a world point and it points where they aim.
                // A new cast replaces this caster's previous one.
                Remove(full);
                var casterObj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(caster) : null;
                // The breath needs the caster loaded here as a Character; it is tracked by Follow
                // from then on.
                if (casterObj == null || casterObj.GetComponent<Character>() == null) return;
                // The element falls back to "Fire" when the fourth segment is missing; the half
                // angle comes back out of pos.x.
                var breath = BreathStream.Spawn(parts.Length > 3 ? parts[3] : "Fire",
                    prefab, duration, radius, pos.x, dir);
                if (breath == null) return;
                // The expiry is the BreathRules lifetime for the duration plus half a second of
                // margin.
                Active[full] = new LocalVis
                {
                    Key = full, Go = breath.Root, Follow = caster,
                    Expire = Time.time + BreathRules.Lifetime(duration) + 0.5f, Breath = breath
                };
            }
            else if (kind == "dark")
            {
                // Any zone and smoke under this key are replaced; a duration of zero or less
                // clears the zone without making a new one. The smoke is tracked under "dark/key",
                // apart from caster-scoped keys.
                Dark.RemoveAll(d => d.Key == key);
                Remove("dark/" + key);
                if (duration > 0f) Dark.Add(new DarkZone { Pos = pos, Radius = radius, Expire = Time.time + duration, Key = key });
                if (headless) return;
                // The smoke scale is half the radius with a floor of 1, so radius 8 gives scale 4
                // and radius 1 gives 1.
                GameObject g = SpawnLocal("vfx_Smoked", pos + Vector3.up * 0.5f, Quaternion.identity, Mathf.Max(1f, radius / 2f));
                // The smoke lasts at least one second, even when the duration only cleared the
                // zone.
                if (g != null) Active["dark/" + key] = new LocalVis { Key = "dark/" + key, Go = g, Expire = Time.time + Mathf.Max(1f, duration), Follow = ZDOID.None, Target = pos };
            }
            else if (kind == "stop")
            {
                // With a caster only the exact full key matches. Without one, a stop of "orb"
                // matches "A/orb", "B/orb", "/orb" and the smoke "dark/orb", as well as an entry
                // keyed exactly "orb".
                Dead.Clear();
                foreach (var kv in Active)
                    if ((!caster.IsNone() ? kv.Key == full : kv.Key.EndsWith("/" + key, StringComparison.Ordinal) || kv.Key == key))
                        Dead.Add(kv.Key);
                foreach (var k in Dead)
                {
                    // A bubble or shell given a fade closes over that time instead of vanishing.
                    if (duration > 0f && Active.TryGetValue(k, out var gone)
                        && gone.Bubble != null && gone.Go != null)
                    {
                        // The fade closes the bubble, and removal waits 0.1 s past the fade so it
                        // completes first.
                        ShieldBubble.BeginFade(gone.Bubble, duration);
                        gone.Expire = Time.time + duration + 0.1f;
                    }
                    else if (duration > 0f && Active.TryGetValue(k, out var gone2)
                        && gone2.Shell != null && gone2.Go != null)
                    {
                        MageArmorShell.BeginFade(gone2.Shell, duration);
                        gone2.Expire = Time.time + duration + 0.1f;
                    }
                    else FadeOrRemove(k);
                }
                // A stop also clears any darkness zone under the bare key, with or without a
                // caster.
                Dark.RemoveAll(d => d.Key == key);
            }
        }

        /// <summary>Plays a vanilla effect prefab once at a point, optionally advanced in time.</summary>
        internal static void PlayVanilla(string prefab, Vector3 pos, float advance)
        {
            // Plays on this peer only; nothing is broadcast.
            var go = SpawnLocal(prefab, pos, Quaternion.identity, 1f);
            if (go == null) return;
            if (advance > 0f) AdvanceParticles(go, advance);
            UnityEngine.Object.Destroy(go, 6f);
        }

        /// <summary>
        /// When the caster is not loaded, the offset is returned unchanged and ends up used as a
        /// world position.
        /// </summary>
        private static Vector3 FollowPoint(ZDOID caster, Vector3 offset)
        {
            var casterObj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(caster) : null;
            if (casterObj == null) return offset;
            return casterObj.transform.position + offset;
        }

        /// <summary>
        /// The orb's own point light supplies the colour and range; when the fireball prefab is
        /// missing, an empty object carries the light.
        /// </summary>
        private static GameObject MakeLightOrb(Color color, float range)
        {
            // The fireball's own lights are switched off; the orb carries the one light added here.
            var orb = SpawnLocal("Imp_fireball_projectile", Vector3.zero, Quaternion.identity, 0.35f);
            if (orb == null) orb = new GameObject("TW_LightOrb");
            else foreach (var prev in orb.GetComponentsInChildren<Light>(true)) prev.enabled = false;
            var light = orb.AddComponent<Light>();
            light.type = LightType.Point;
            // A near-black colour, with its largest component at 0.01 or less, becomes warm white;
            // range has a floor of 2.
            light.color = color.maxColorComponent > 0.01f ? color : new Color(1f, 0.96f, 0.82f);
            light.range = Mathf.Max(2f, range);
            light.intensity = 1.6f;
            light.shadows = LightShadows.None;
            return orb;
        }

        private static void AdvanceParticles(GameObject go, float seconds)
        {
            try
            {
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Simulate fast-forwards each system by the given seconds without restarting
                    // it, and Play then continues from that point.
                    ps.Simulate(seconds, false, false);
                    ps.Play(false);
                }
            }
            catch (Exception ex) { TWLog.Debug("[Spells] fx advance failed: " + ex.Message); }
        }

        // ZNetView.m_forceDisableInit is process-global, so a concurrent instantiation elsewhere in the
        // game must not inherit it while we hold it: set it only across Instantiate and restore it in a
        // finally.
        internal static GameObject SpawnLocal(string prefabName, Vector3 pos, Quaternion rot, float scale)
        {
            try
            {
                var scene = ZNetScene.instance;
                var prefab = scene != null ? scene.GetPrefab(prefabName) : null;
                // Names missing from ZNetScene are also looked up through ShieldBubble.
                if (prefab == null) prefab = ShieldBubble.PrefabByName(prefabName);
                if (prefab == null)
                {
                    // HashSet.Add is true only the first time, so each missing name warns once.
                    if (MissingLogged.Add(prefabName)) TWLog.Warn("[Spells] fx prefab '" + prefabName + "' is not in ZNetScene");
                    return null;
                }
                return SpawnLocal(prefab, pos, rot, scale);
            }
            catch (Exception ex) { ZNetView.m_forceDisableInit = false; if (MissingLogged.Add("ex:" + prefabName)) TWLog.Warn("[Spells] spawning fx '" + prefabName + "' failed: " + ex.Message); return null; }
        }

        // Instantiates a prefab object directly, including ones not registered in ZNetScene.
        internal static GameObject SpawnLocal(GameObject prefab, Vector3 pos, Quaternion rot, float scale)
        {
            // Initialisation is disabled only for this one Instantiate, so the copy never
            // registers a network object.
            ZNetView.m_forceDisableInit = true;
            GameObject go;
            try { go = UnityEngine.Object.Instantiate<GameObject>(prefab, pos, rot); }
            finally { ZNetView.m_forceDisableInit = false; }
            // The scale multiplies the prefab's own scale; 1 or anything zero or below leaves it
            // unchanged.
            if (scale > 0f && !Mathf.Approximately(scale, 1f)) go.transform.localScale = go.transform.localScale * scale;
            Strip(go);
            return go;
        }

        /// <summary>
        /// Destroys gameplay, AI, damage, drop, sync and timed-destruction behaviours, so the copy
        /// only looks like the prefab and its lifetime is set by this class.
        /// </summary>
        private static void Strip(GameObject go)
        {
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                if (mb is Aoe || mb is Projectile || mb is Character || mb is BaseAI || mb is Destructible
                    || mb is WearNTear || mb is SpawnAbility || mb is TimedDestruction
                    || mb is ZSyncTransform || mb is ZSyncAnimation || mb is ItemDrop)
                    UnityEngine.Object.Destroy(mb);
            }
        }

        /// <summary>
        /// A visual with an entangle aura starts its wind-down, and its expiry is capped to 0.55 s
        /// from now, never extended; everything else is removed at once.
        /// </summary>
        private static void FadeOrRemove(string key)
        {
            if (Active.TryGetValue(key, out var v) && v.Aura != null && v.Go != null)
            {
                EntangleAura.BeginEnd(v.Aura);
                // Let the roots play their wind-down, but no longer than that.
                float ended = Time.time + 0.5f + 0.05f;
                if (v.Expire > ended) v.Expire = ended;
                return;
            }
            Remove(key);
        }

        /// <summary>
        /// The shell state is disposed before its object is destroyed; an unknown key does nothing.
        /// </summary>
        private static void Remove(string key)
        {
            if (Active.TryGetValue(key, out var v))
            {
                if (v.Shell != null) MageArmorShell.Dispose(v.Shell);
                if (v.Go != null) UnityEngine.Object.Destroy(v.Go);
                Active.Remove(key);
            }
        }

        /// <summary>
        /// Per-frame pass. Expired or destroyed visuals are collected and removed after the loop,
        /// each stateful kind runs its own tick, and plain followers are placed relative to their
        /// caster.
        /// </summary>
        internal static void Update(float dt)
        {
            if (Active.Count > 0)
            {
                Dead.Clear();
                foreach (var kv in Active)
                {
                    var v = kv.Value;
                    // A Go destroyed elsewhere ends the entry as well.
                    if (v.Go == null || Time.time > v.Expire) { Dead.Add(kv.Key); continue; }
                    // The aura tick falls through; roots have no Follow and no Lerp, so nothing
                    // else moves them.
                    if (v.Aura != null) EntangleAura.Tick(v.Aura, Time.time, v.Expire);
                    if (v.Heal != null)
                    {
                        if (!HealFx.Tick(v.Heal)) Dead.Add(kv.Key);
                        continue;
                    }
                    if (!v.Follow.IsNone())
                    {
                        var casterObj2 = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(v.Follow) : null;
                        // A caster that has left the scene ends every visual that follows it.
                        if (casterObj2 == null) { Dead.Add(kv.Key); continue; }
                        if (v.Held != null)
                        {
                            if (!EntangleAura.TickHeld(v.Held, Time.time, v.Expire)) Dead.Add(kv.Key);
                            continue;
                        }
                        if (v.Shell != null)
                        {
                            if (!MageArmorShell.Alive(v.Shell)) Dead.Add(kv.Key);
                            continue;
                        }
                        if (v.Breath != null)
                        {
                            if (!BreathStream.Tick(v.Breath, casterObj2.GetComponent<Character>()))
                                Dead.Add(kv.Key);
                            continue;
                        }
                        if (v.Bubble != null)
                        {
                            if (!ShieldBubble.Tick(v.Bubble, casterObj2.GetComponent<Character>()))
                                Dead.Add(kv.Key);
                            continue;
                        }
                        // Followers bob by ±0.12 around their offset.
                        float bob = Mathf.Sin(Time.time * 2f + v.Phase) * 0.12f;
                        var o = v.Offset;
                        var t = casterObj2.transform;
                        v.Go.transform.position = t.position + t.right * o.x + Vector3.up * (o.y + bob) + t.forward * o.z;
                    }
                    else if (v.Lerp)
                    {
                        // Speed is 1.5 times FlamingSphereSpeed with a floor of 2 per second, so a
                        // setting of 4 moves 6 units a second towards a point 0.1 above the
                        // target.
                        v.Go.transform.position = Vector3.MoveTowards(v.Go.transform.position, v.Target + Vector3.up * 0.1f, Mathf.Max(2f, SpellCfg.FlamingSphereSpeed.Value * 1.5f) * dt);
                    }
                }
                // Remove disposes shells and destroys objects for everything collected above.
                foreach (var k in Dead) Remove(k);
            }
            // Zones are pruned even when Active is empty, which keeps InDarkness in step on
            // headless peers.
            if (Dark.Count > 0) Dark.RemoveAll(d => Time.time > d.Expire);
        }

        /// <summary>
        /// The test is a 3D sphere with its edge included, using squared distances.
        /// </summary>
        internal static bool InDarkness(Vector3 p)
        {
            for (int i = 0; i < Dark.Count; i++)
            {
                var d = Dark[i];
                if ((p - d.Pos).sqrMagnitude <= d.Radius * d.Radius) return true;
            }
            return false;
        }

        /// <summary>
        /// Shell states are disposed and objects destroyed before both collections are emptied.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (var kv in Active)
            {
                if (kv.Value.Shell != null) MageArmorShell.Dispose(kv.Value.Shell);
                if (kv.Value.Go != null) UnityEngine.Object.Destroy(kv.Value.Go);
            }
            Active.Clear();
            Dark.Clear();
        }
    }
}
