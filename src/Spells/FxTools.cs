/*
 * Implements the tw_fx console subcommands that inspect visual effects on this client. Command
 * dispatches each verb. List and tour search ZNetScene's named prefabs. Preview, tour, timing and
 * survey spawn local copies in front of the player, and coroutines on a hidden DontDestroyOnLoad
 * runner destroy those copies again. Timing and survey run Measure, which samples particle counts,
 * light intensities and audio every frame, and both write their results under FennoTia-dump. The
 * cast verb opens a shared trace window before a dev cast, and while it is open the On* taps
 * append timestamped events to one shared list, which is summarized and written when the window
 * ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Spells
{
    // Client support for the tw_fx console command: effect preview, timing and traced casts.
    // A preview is a NON-NETWORKED copy shown on this peer only, and every preview instance is
    // destroyed again when it ends. Timing measures an equally disposable non-networked instance
    // and writes to FennoTia-dump/.
    //
    // `tw_fx cast <spell>` casts the REAL spell at the crosshair through
    // SpellEngine.TryCastDev, without cost, cooldown, focus or armor checks. Whatever
    // damage and statuses it deals are real. It needs the spell learned.
    internal static class FxTools
    {
        /// <summary>
        /// Returned by Command when no arguments are given or the verb is unknown. The 3 m in the
        /// text matches SpawnInFront and the 6 s matches WindowSeconds. The whole heal line is
        /// handled by HealFx.Preview.
        /// </summary>
        internal const string Usage =
            "tw_fx list <filter>      effect prefabs whose name contains the filter (full list in FennoTia-dump/fx_list_<filter>.txt)\n" +
            "tw_fx preview <prefab>   spawn an effect 3 m in front of you (removed when it ends)\n" +
            "tw_fx timing <prefab>    when does it become visible / peak? (appends to FennoTia-dump/fx_timing.txt)\n" +
            "tw_fx cast <spell id>    cast at the crosshair without cost, cooldown, focus or armor checks and trace effects, damage and statuses for 6 s\n" +
            "                         (FennoTia-dump/fx_cast_<spell>.txt); you must know the spell (tw_learn <spell> first)\n" +
            "tw_fx survey             timing of all spell effects, one after another, takes a few minutes (FennoTia-dump/fx_survey.md)\n" +
            "tw_fx heal <cure|self|mass|regen|restore|all>   play the healing visuals on you without healing anything: cure = ranged stream + column,\n" +
            "                         self = column, mass = ring + columns, regen = aura (6 s), restore = white-blue stream + column, all = every one in turn.\n" +
            "                         The stream goes to the nearest other character within 15 m, else to a point 6 m ahead.\n" +
            "tw_fx tour <filter> [s]  preview every matching effect in turn, s seconds each (default 4), numbered on screen\n" +
            "                         (FennoTia-dump/fx_tour_<filter>.txt lists the numbers); tw_fx tour stop ends it";

        /// <summary>
        /// Holds exactly the seven verbs that the switch in Command dispatches, in a different
        /// order.
        /// </summary>
        internal static readonly string[] Verbs = new string[] { "list", "preview", "timing", "cast", "survey", "tour", "heal" };

        // a preview is removed after this many seconds at the latest
        private const float MaxSeconds = 12f;

        // a timing run samples an effect for this many seconds at the most
        private const float TimingSeconds = 8f;

        // a cast is traced for this many seconds
        private const float WindowSeconds = 6f;

        // ================================================================ preview / timing

        private static bool _busy;

        /// <summary>
        /// Created lazily by GetRunner. Unity's null check there recreates it if its host object
        /// has been destroyed.
        /// </summary>
        private static Runner _runner;

        /// <summary>
        /// Shared cast trace window. CastCmd opens it, each On* tap asks Accepts, and TraceRoutine
        /// closes it after WindowSeconds. Relative turns unscaled times into seconds after the
        /// request. While it is Active, a second tw_fx cast is refused.
        /// </summary>
        private static readonly FxTimingRules.TraceWindow Window = new FxTimingRules.TraceWindow();

        /// <summary>
        /// Events of the current or last cast, in the order they were added. CastCmd clears the
        /// list at the start of each cast, and WriteCast, First and Count read it afterwards.
        /// </summary>
        private static readonly List<TraceEvent> Trace = new List<TraceEvent>(64);

        /// <summary>
        /// An empty component whose only job is to host coroutines, since a static class cannot
        /// start one itself.
        /// </summary>
        private sealed class Runner : MonoBehaviour { }

        // everything that can produce output on an effect prefab, its children included:
        // particle systems, lights and audio sources.
        private sealed class Parts
        {
            /// <summary>
            /// Measure relies on these arrays keeping the order they had when its PsRec, LightRec
            /// and AudioRec entries were added, so that index i means the same part in both places.
            /// </summary>
            public readonly ParticleSystem[] Ps;
            public readonly Light[] Lights;
            public readonly AudioSource[] Audio;
            /// <summary>
            /// The spawned instance's transform. PathOf stops climbing the hierarchy once it has
            /// added this name.
            /// </summary>
            public readonly Transform Root;

            public Parts(GameObject go)
            {
                Root = go.transform;
                // Passing true includes inactive children, so systems that switch on partway
                // through the effect are in the arrays from the start.
                Ps = go.GetComponentsInChildren<ParticleSystem>(true);
                Lights = go.GetComponentsInChildren<Light>(true);
                Audio = go.GetComponentsInChildren<AudioSource>(true);
            }

            // an effect is alive while anything is still producing output
            public bool Alive()
            {
                // A particle system counts as alive while it is emitting or still has live
                // particles, so a stopped emitter with fading particles keeps the effect alive.
                // Null entries, such as children destroyed meanwhile, are skipped.
                for (int i = 0; i < Ps.Length; i++)
                {
                    if (Ps[i] != null && (Ps[i].isPlaying || Ps[i].particleCount > 0))
                    {
                        return true;
                    }
                }
                for (int i = 0; i < Lights.Length; i++)
                {
                    // A light counts only when LightOn says it is enabled, active in the hierarchy
                    // and brighter than zero.
                    if (LightOn(Lights[i]))
                    {
                        return true;
                    }
                }
                for (int i = 0; i < Audio.Length; i++)
                {
                    if (Audio[i] != null && Audio[i].isPlaying)
                    {
                        return true;
                    }
                }
                // Nothing is playing, lit or sounding, so the callers treat the effect as
                // finished.
                return false;
            }

            public string PathOf(Component c)
            {
                // Builds the path upward from the component's object, prepending each parent name
                // and a slash. A component on Sparks under Burst under the root vfx_a gives
                // vfx_a/Burst/Sparks.
                StringBuilder sb = new StringBuilder(c.name);
                for (Transform t = c.transform.parent; t != null; t = t.parent)
                {
                    sb.Insert(0, '/');
                    sb.Insert(0, t.name);
                    // The root's name is added before the loop stops, so paths start at the
                    // spawned instance and climb no further.
                    if (t == Root)
                    {
                        break;
                    }
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// One record per particle system. The configured timing is read once at spawn. First (the
        /// first frame with particles), Peak and PeakT are then filled in by sampling, and NaN
        /// means that event was never seen.
        /// </summary>
        private sealed class PsRec
        {
            public string Path;
            public float DelayMin, DelayMax, Duration, Lifetime;
            public bool Loop;
            public string Bursts;       // "t(count) t(count)" or "none"
            public float First = float.NaN;
            public int Peak;
            public float PeakT = float.NaN;
        }

        private sealed class LightRec
        {
            public string Path;
            /// <summary>
            /// PeakI starts at 0 and only rises for a higher intensity, so PeakT stays NaN for a
            /// light that never lit.
            /// </summary>
            public float First = float.NaN, PeakI, PeakT = float.NaN;
        }

        private sealed class AudioRec
        {
            public string Path;
            /// <summary>
            /// Holds only the first time the source was seen playing; no peak is tracked for audio.
            /// </summary>
            public float First = float.NaN;
        }

        /// <summary>
        /// Everything one Measure run produces. Done is set last, or at once together with Missing
        /// when spawning fails. WriteSurvey treats a result that is absent or not Done as not
        /// measured. DestroyedAt stays NaN unless the instance disappeared by itself while it was
        /// being sampled.
        /// </summary>
        private sealed class FxResult
        {
            public string Prefab;
            public bool Done, Missing, HitCap, Projectile;
            public List<PsRec> Ps = new List<PsRec>();
            public List<LightRec> Lights = new List<LightRec>();
            public List<AudioRec> Audio = new List<AudioRec>();
            public FxTimingRules.Summary Sum;
            public float Observed, FrameMs;
            public int Samples;
            public float TimeScale = 1f;
            public float DestroyedAt = float.NaN;
        }

        /// <summary>
        /// One line of a cast trace. T is seconds since the cast request, as given by
        /// Window.Relative. Kind is cast, fx, damage, status or heal. Detail holds key=value pairs
        /// separated by semicolons.
        /// </summary>
        private struct TraceEvent
        {
            public float T;
            public string Kind;
            public string Detail;
        }

        private static bool LightOn(Light l)
        {
            return l != null && l.enabled && l.gameObject.activeInHierarchy && l.intensity > 0f;
        }

        /// <summary>
        /// Reduces a MinMaxCurve to a range. Constant gives equal min and max, and TwoConstants
        /// gives its two bounds. For curve modes the shape is not evaluated, so a curve with
        /// multiplier 2.5 reads as 0 to 2.5 whatever its keys.
        /// </summary>
        private static void ReadCurve(ParticleSystem.MinMaxCurve c, out float min, out float max)
        {
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    min = max = c.constant;
                    break;
                case ParticleSystemCurveMode.TwoConstants:
                    min = c.constantMin;
                    max = c.constantMax;
                    break;
                default:                // curves / random between two curves
                    min = 0f;
                    max = c.curveMultiplier;
                    break;
            }
        }

        /// <summary>
        /// Each burst becomes its time (F2) followed by its count range (Range) in parentheses, and
        /// the bursts are joined with spaces. A system with no bursts gives none.
        /// </summary>
        private static string BurstText(ParticleSystem ps)
        {
            ParticleSystem.EmissionModule em = ps.emission;
            int n = em.burstCount;
            if (n == 0)
            {
                return "none";
            }
            // GetBursts fills an array supplied by the caller, which is sized to burstCount so
            // that every burst is read.
            ParticleSystem.Burst[] bursts = new ParticleSystem.Burst[n];
            em.GetBursts(bursts);
            List<string> parts = new List<string>();
            for (int i = 0; i < n; i++)
            {
                float lo, hi;
                ReadCurve(bursts[i].count, out lo, out hi);
                parts.Add(FxTimingRules.F2(bursts[i].time) + "(" + FxTimingRules.Range(lo, hi) + ")");
            }
            return string.Join(" ", parts.ToArray());
        }

        // True while OnFx/OnDamage/OnStatus/OnHeal should record frames.
        internal static bool TraceOn { get { return Window.Active; } }

        internal static string Command(string[] a)
        {
            // Checked before anything else, so on a headless server every verb gets this refusal,
            // including a bare tw_fx.
            if (Headless.Active)
            {
                return "This visual command requires a graphics device and is unavailable on a headless server.";
            }
            if (a == null || a.Length == 0)
            {
                return Usage;
            }
            // All arguments after the verb are joined back with single spaces, so [tour, heal, 5]
            // gives rest "heal 5". A verb with no further arguments gets an empty rest.
            string rest = a.Length > 1
                ? string.Join(" ", a.Skip(1).ToArray()).Trim()
                : "";
            // Verbs are matched case-insensitively. An unknown verb returns the usage text rather
            // than an error.
            switch (a[0].ToLowerInvariant())
            {
                case "list":
                    return ListCmd(rest);
                case "preview":
                    return PreviewCmd(rest);
                case "timing":
                    return TimingCmd(rest);
                case "cast":
                    return CastCmd(rest);
                case "survey":
                    return SurveyCmd();
                case "tour":
                    return TourCmd(rest);
                case "heal":
                    return HealFx.Preview(rest);
                default:
                    return Usage;
            }
        }

        // ================================================================ shared

        private static string DumpDir()
        {
            // CreateDirectory does nothing if the folder already exists, so each writer can call
            // this right before it writes.
            string dir = Path.Combine(Paths.BepInExRootPath, "FennoTia-dump");
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static void Say(string text)
        {
            // Console output is best effort. Any exception from the console is swallowed so the
            // message still reaches the log below.
            try
            {
                if (Console.instance != null)
                {
                    Console.instance.Print(text);
                }
            }
            catch { }
            TWLog.Info("[Fx] " + text);
        }

        private static string Stamp()
        {
            // Local wall-clock time with invariant culture, used only as a header stamp in the
            // dump files.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        // every effect prefab whose name matches, sorted
        private static List<string> MatchingEffects(string filter)
        {
            List<string> names = new List<string>();
            // Reads the scene's registered prefabs directly. Both callers check ZNetScene.instance
            // first, because this line would throw without a loaded world.
            foreach (GameObject go in ZNetScene.instance.m_namedPrefabs.Values)
            {
                if (go == null || !FxTimingRules.MatchesFilter(go.name, filter))
                {
                    continue;
                }
                // The name test runs first with false. Only if that fails and the prefab has a
                // ParticleSystem below it (inactive children included) is the name tested again
                // with true, so names that already qualify skip the component lookup.
                if (FxTimingRules.LooksLikeEffect(go.name, false) ||
                    (go.GetComponentInChildren<ParticleSystem>(true) != null
                    && FxTimingRules.LooksLikeEffect(go.name, true)))
                {
                    names.Add(go.name);
                }
            }
            // Ordinal case-insensitive order gives the same sequence and tour numbering for the
            // same set of prefabs.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        private static string ListCmd(string filter)
        {
            if (ZNetScene.instance == null)
            {
                return "Load a world first.";
            }
            List<string> names = MatchingEffects(filter);
            // SafeName turns the filter into part of a file name, so each filter has its own list
            // file, which is overwritten on every run.
            string file = "fx_list_" + FxTimingRules.SafeName(filter) + ".txt";
            string wrote;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# tw_fx list '" + filter + "' " + Stamp() + ": " + names.Count + " effect prefab(s) (name starts with vfx_ / fx_ / sfx_, or has a ParticleSystem)");
                foreach (string n in names)
                {
                    sb.AppendLine(n);
                }
                File.WriteAllText(Path.Combine(DumpDir(), file), sb.ToString());
                wrote = "  -> FennoTia-dump/" + file;
            }
            catch (Exception e)
            {
                // A failed write only changes this trailing note; the console summary is still
                // returned.
                wrote = "  (could not write " + file + ": " + e.Message + ")";
            }
            // ListSummary is given ConsoleListLimit, while the file written above always holds
            // every matching name.
            return FxTimingRules.ListSummary(names, filter, FxTimingRules.ConsoleListLimit) + wrote;
        }

        // names are matched case-insensitively as a fallback, so "vfx_none" finds "vfx_None".
        // Return the registered name.
        private static string ResolvePrefab(string name)
        {
            ZNetScene zns = ZNetScene.instance;
            if (zns == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            // An exact, case-sensitive hit is returned unchanged before the slower scan.
            if (zns.GetPrefab(name) != null)
            {
                return name;
            }
            // A linear scan over all named prefabs. If several names differ only by case, the
            // first one in the dictionary's enumeration order wins.
            foreach (GameObject go in zns.m_namedPrefabs.Values)
            {
                if (go != null && string.Equals(go.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return go.name;
                }
            }
            return null;
        }

        // 3 m in front of the player at terrain height, facing away from them
        private static GameObject SpawnInFront(string prefab)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return null;
            }
            // Forward is flattened onto the horizontal plane, so looking up or down does not lift
            // the spawn point into the air or push it into the ground.
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            // When the flattened vector is almost zero (looking straight up or down, squared
            // length at most 0.001), world forward is used instead of normalizing a near-zero
            // vector.
            fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward;
            // For example, a player at (10, 40, 5) facing +x gives (13, 40, 5) before the ground
            // snap.
            Vector3 pos = p.transform.position + fwd * 3f;
            float ground;
            // If SpellAim.GroundNear reports a ground height, the point is put on it; otherwise it
            // stays at the player's height.
            if (SpellAim.GroundNear(pos, out ground, 3f, 12f))
            {
                pos.y = ground;
            }
            // LookRotation of the flattened direction the player faces, so the effect's forward
            // points away from them. The result may be null, and every caller checks for that.
            return SpellFx.SpawnLocal(prefab, pos, Quaternion.LookRotation(fwd), 1f);
        }

        private static Runner GetRunner()
        {
            // Unity's null check also catches a destroyed runner, so a lost host object is
            // recreated on demand.
            if (_runner == null)
            {
                GameObject go = new GameObject("TW_FxTools");
                // DontDestroyOnLoad keeps running previews, tours, timing runs and traces alive
                // across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<Runner>();
            }
            return _runner;
        }

        private static string PreviewCmd(string name)
        {
            if (name.Length == 0)
            {
                return "usage: tw_fx preview <prefab>   (tw_fx list <part> finds names)";
            }
            if (Player.m_localPlayer == null)
            {
                return "Load a character first.";
            }
            string prefab = ResolvePrefab(name);
            if (prefab == null)
            {
                return "'" + name + "' is not in ZNetScene (tw_fx list <part> finds names).";
            }
            // Previews have no busy guard, so several can run side by side, each in its own
            // coroutine.
            GetRunner().StartCoroutine(PreviewRoutine(prefab));
            return "Previewing " + prefab + " 3 m in front of you (removed when it ends, after " + MaxSeconds.ToString("0") + " s at the latest).";
        }

        private static IEnumerator PreviewRoutine(string prefab)
        {
            GameObject go = SpawnInFront(prefab);
            if (go == null)
            {
                Say("preview: could not spawn " + prefab);
                yield break;
            }
            Parts parts = new Parts(go);
            // Uses unscaled time, so a changed time scale or a pause does not stretch the
            // MaxSeconds cap.
            float t0 = Time.unscaledTime;
            // The loop also ends when the instance destroys itself. Otherwise
            // FxTimingRules.ShouldStop decides each frame from the elapsed time, whether any part
            // is still alive, and MaxSeconds.
            while (go != null)
            {
                if (FxTimingRules.ShouldStop(Time.unscaledTime - t0, parts.Alive(), MaxSeconds))
                {
                    break;
                }
                yield return null;
            }
            // Removes an instance that is still there, such as one whose looping system made the
            // run reach the cap.
            if (go != null)
            {
                UnityEngine.Object.Destroy(go);
            }
        }

        private static string TourCmd(string arg)
        {
            string filter;
            float seconds;
            bool stop;
            // ParseTour splits the argument into a filter, a per-effect duration and a stop flag.
            FxTimingRules.ParseTour(arg, out filter, out seconds, out stop);

            // Any running tour is stopped and its current effect removed, both for tour stop and
            // before a new tour starts, so only one tour runs at a time. A stop with no tour
            // running simply reports Tour stopped.
            if (stop || _tour != null)
            {
                if (_tour != null)
                {
                    GetRunner().StopCoroutine(_tour);
                }
                _tour = null;
                if (_tourGo != null)
                {
                    UnityEngine.Object.Destroy(_tourGo);
                }
                if (stop)
                {
                    return "Tour stopped.";
                }
            }
            // Once any old tour has ended, an empty filter only prints usage and starts nothing.
            if (filter.Length == 0)
            {
                return "usage: tw_fx tour <filter> [seconds]   e.g. tw_fx tour heal 5";
            }
            if (ZNetScene.instance == null || Player.m_localPlayer == null)
            {
                return "Load a character first.";
            }

            List<string> names = MatchingEffects(filter);
            if (names.Count == 0)
            {
                return "No effect prefab matches '" + filter + "'.";
            }

            // write the numbered list first, so the numbers on screen can be matched with names
            string file = "fx_tour_" + FxTimingRules.SafeName(filter) + ".txt";
            // The list is written before the coroutine starts so the numbers on screen can be
            // looked up at once. A write failure is reported, but the tour still runs.
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# tw_fx tour '" + filter + "' " + Stamp() + ": " + names.Count + " effect(s), " + seconds.ToString("0.#", CultureInfo.InvariantCulture) + " s each");
                for (int i = 0; i < names.Count; i++)
                {
                    // Numbers start at 1 and are separated from the name by a tab, matching the i
                    // + 1 shown in TourRoutine's label.
                    sb.AppendLine((i + 1) + "\t" + names[i]);
                }
                File.WriteAllText(Path.Combine(DumpDir(), file), sb.ToString());
            }
            catch (Exception e)
            {
                Say("tour: could not write " + file + ": " + e.Message);
            }

            // The handle is kept in _tour so that a later tour command can stop this coroutine.
            _tour = GetRunner().StartCoroutine(TourRoutine(names, seconds));
            return "Touring " + names.Count + " effect(s) matching '" + filter + "', " + seconds.ToString("0.#", CultureInfo.InvariantCulture) + " s each (numbers in FennoTia-dump/" + file + "). tw_fx tour stop ends it.";
        }

        // the running tour and its current effect, so 'tw_fx tour stop' and another tour can end it
        private static Coroutine _tour;
        /// <summary>
        /// TourCmd shares this field and destroys the effect in it when a tour is cut short.
        /// </summary>
        private static GameObject _tourGo;

        private static IEnumerator TourRoutine(List<string> names, float seconds)
        {
            for (int i = 0; i < names.Count; i++)
            {
                // The previous effect is destroyed before the next one spawns, so one tour effect
                // is shown at a time.
                if (_tourGo != null)
                {
                    UnityEngine.Object.Destroy(_tourGo);
                }
                if (Player.m_localPlayer == null)
                {
                    break;      // the character is gone (logout, death)
                }
                _tourGo = SpawnInFront(names[i]);
                // The third of 12 effects gives "3/12" followed by two spaces and the prefab name,
                // which is the same number used in the list file.
                string label = (i + 1) + "/" + names.Count + "  " + names[i];

                // on screen, so the number on it can be matched with the list in the file
                try
                {
                    // HUD errors are swallowed so that a missing or failing HUD does not end the
                    // tour.
                    if (MessageHud.instance != null)
                    {
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, label);
                    }
                }
                catch { }
                Say(
                    "tour " + label + (_tourGo == null ? " (could not spawn)" : "")
                );

                // A realtime wait, so the time each effect is shown does not depend on the game's
                // time scale.
                yield return new WaitForSecondsRealtime(seconds);
            }
            // Cleanup after the last effect, or after the break when the character is gone. A tour
            // stopped through StopCoroutine never reaches this point, which is why TourCmd does
            // its own cleanup.
            if (_tourGo != null)
            {
                UnityEngine.Object.Destroy(_tourGo);
            }
            _tourGo = null;
            _tour = null;
            Say("tour finished");
        }

        // ================================================================ timing / survey

        // spawns one non-networked copy in front of the player and samples it every frame
        private static IEnumerator Measure(string prefab, FxResult res)
        {
            // Projectile is read from the registered prefab before spawning and is reported in the
            // dump as projectile_prefab.
            ZNetScene zns = ZNetScene.instance;
            GameObject source = zns != null ? zns.GetPrefab(prefab) : null;
            res.Projectile = source != null && source.GetComponent<Projectile>() != null;
            GameObject go = SpawnInFront(prefab);
            // Spawn failure sets Missing and Done at once, so the waiting caller finishes and
            // reports it.
            if (go == null)
            {
                res.Missing = true;
                res.Done = true;
                yield break;
            }
            Parts parts = new Parts(go);
            // The time scale is stored once at the start, only to be shown in the dump next to the
            // unscaled times.
            res.TimeScale = Time.timeScale;
            // Static settings are recorded in the same order as parts.Ps, so res.Ps[i] belongs to
            // parts.Ps[i] in the sampling loop. The lights and audio loops below keep the same
            // alignment.
            foreach (ParticleSystem ps in parts.Ps)
            {
                ParticleSystem.MainModule main = ps.main;
                float delayMin, delayMax;
                ReadCurve(main.startDelay, out delayMin, out delayMax);
                float lifeMin, lifeMax;
                ReadCurve(main.startLifetime, out lifeMin, out lifeMax);
                res.Ps.Add(new PsRec
                {
                    Path = parts.PathOf(ps),
                    DelayMin = delayMin,
                    DelayMax = delayMax,
                    Duration = main.duration,
                    Loop = main.loop,
                    Lifetime = lifeMax,
                    Bursts = BurstText(ps)
                });
            }
            foreach (Light l in parts.Lights)
            {
                res.Lights.Add(new LightRec { Path = parts.PathOf(l) });
            }
            foreach (AudioSource au in parts.Audio)
            {
                res.Audio.Add(new AudioRec { Path = parts.PathOf(au) });
            }

            // Three parallel lists with one entry per sampled frame: time, summed particle count
            // and summed light intensity. A capacity of 600 covers 8 s at 75 frames per second
            // without growing.
            List<float> times = new List<float>(600);
            List<float> totalP = new List<float>(600);
            List<float> totalL = new List<float>(600);
            float t0 = Time.unscaledTime;
            while (true)
            {
                float t = Time.unscaledTime - t0;
                // An effect that destroys itself ends sampling early, and its time is kept in
                // DestroyedAt.
                if (go == null)
                {
                    res.DestroyedAt = t;
                    break;
                }
                float particles = 0f;
                float light = 0f;
                for (int i = 0; i < parts.Ps.Length; i++)
                {
                    ParticleSystem ps = parts.Ps[i];
                    // A destroyed child system is skipped for this frame, but i still indexes
                    // res.Ps, so the records stay aligned.
                    if (ps == null)
                    {
                        continue;
                    }
                    int count = ps.particleCount;
                    particles += count;
                    PsRec rec = res.Ps[i];
                    // First is set only once, on the first frame with particles. Peak keeps the
                    // highest count, and PeakT keeps the time that count was first reached,
                    // because a later equal count does not replace it.
                    if (count > 0 && float.IsNaN(rec.First))
                    {
                        rec.First = t;
                    }
                    if (count > rec.Peak)
                    {
                        rec.Peak = count;
                        rec.PeakT = t;
                    }
                }
                for (int i = 0; i < parts.Lights.Length; i++)
                {
                    Light l = parts.Lights[i];
                    // A light that is off, disabled or inactive counts as intensity 0, so it
                    // neither adds to the sum nor sets First.
                    float intensity = LightOn(l) ? l.intensity : 0f;
                    light += intensity;
                    LightRec rec = res.Lights[i];
                    if (intensity > 0f && float.IsNaN(rec.First))
                    {
                        rec.First = t;
                    }
                    if (intensity > rec.PeakI)
                    {
                        rec.PeakI = intensity;
                        rec.PeakT = t;
                    }
                }
                for (int i = 0; i < parts.Audio.Length; i++)
                {
                    AudioSource au = parts.Audio[i];
                    // Audio keeps only the first frame in which a source is playing.
                    if (au != null && au.isPlaying && float.IsNaN(res.Audio[i].First))
                    {
                        res.Audio[i].First = t;
                    }
                }
                times.Add(t);
                totalP.Add(particles);
                totalL.Add(light);
                // The frame is stored before the stop check, so the frame that ends a run through
                // ShouldStop is itself in the samples.
                bool alive = parts.Alive();
                if (FxTimingRules.ShouldStop(t, alive, TimingSeconds))
                {
                    // HitCap means the cap cut the run short while the effect was still producing
                    // output. An effect that was already dead when sampling stopped is not
                    // flagged.
                    res.HitCap = alive && t >= TimingSeconds;
                    break;
                }
                yield return null;
            }
            // Removes the instance if it outlived sampling, for example when the cap was reached.
            if (go != null)
            {
                UnityEngine.Object.Destroy(go);
            }
            // Summarize works on the three per-frame lists, which always have the same length
            // here.
            res.Sum = FxTimingRules.Summarize(times, totalP, totalL);
            res.Samples = times.Count;
            // Observed is the time of the last sample, not the cap.
            res.Observed = times.Count > 0 ? times[times.Count - 1] : 0f;
            // The average frame time over the sampled span. For example, 481 samples with the last
            // at 8.0 s give 8.0 / 480 × 1000, about 16.67 ms. Fewer than two samples give 0.
            res.FrameMs = times.Count > 1 ? res.Observed / (times.Count - 1) * 1000f : 0f;
            res.Done = true;
        }

        private static string TimingCmd(string name)
        {
            if (name.Length == 0)
            {
                return "usage: tw_fx timing <prefab>   (tw_fx list <part> finds names)";
            }
            if (Player.m_localPlayer == null)
            {
                return "Load a character first.";
            }
            // _busy is shared with the survey, so a timing run and a survey never overlap.
            if (_busy)
            {
                return "A timing run or survey is still in progress.";
            }
            string prefab = ResolvePrefab(name);
            if (prefab == null)
            {
                return "'" + name + "' is not in ZNetScene (tw_fx list <part> finds names).";
            }
            // Set before the coroutine starts and cleared in the finally block of TimingRoutine.
            _busy = true;
            GetRunner().StartCoroutine(TimingRoutine(prefab));
            return "Measuring " + prefab + " (up to " + TimingSeconds.ToString("0") + " s) ...";
        }

        private static IEnumerator TimingRoutine(string prefab)
        {
            try
            {
                FxResult res = new FxResult { Prefab = prefab };
                // Yielding on the nested coroutine waits until Measure has finished filling res.
                yield return GetRunner().StartCoroutine(Measure(prefab, res));
                AppendTimingBlock(res);
                Say(OneLine(res));
            }
            finally
            {
                // Clears the busy flag when the routine completes, even if writing or printing
                // threw.
                _busy = false;
            }
        }

        private static bool NoParticles(FxResult r)
        {
            // A NaN particle peak from Summarize is taken to mean that no particles were ever
            // counted.
            return float.IsNaN(r.Sum.ParticlePeak);
        }

        /// <summary>
        /// A Missing result returns before Sum is read, because Summarize never ran for it.
        /// </summary>
        private static string OneLine(FxResult r)
        {
            if (r.Missing)
            {
                return r.Prefab + ": could not be spawned (not in ZNetScene)";
            }
            return r.Prefab + ": visible " + FxTimingRules.F2(r.Sum.Visible) + " s, peak " + FxTimingRules.F2(r.Sum.Peak)
                + " s, light peak " + FxTimingRules.F2(r.Sum.LightPeak) + " s (" + r.Ps.Count + " particle systems, "
                + r.Lights.Count + " lights, " + r.Audio.Count + " audio; observed " + FxTimingRules.F2(r.Observed)
                + " s) -> FennoTia-dump/fx_timing.txt";
        }

        /// <summary>
        /// Appends one block per run to fx_timing.txt, so results from earlier runs and from every
        /// survey prefab collect in one file. A Missing result writes a short block and returns
        /// before Sum is used.
        /// </summary>
        private static void AppendTimingBlock(FxResult r)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("== " + r.Prefab + "   " + Stamp() + "   (times in s after the spawn, unscaled, sampled every frame: +-1 frame)");
                if (r.Missing)
                {
                    sb.AppendLine("missing: not in ZNetScene or could not be spawned");
                    sb.AppendLine();
                    File.AppendAllText(Path.Combine(DumpDir(), "fx_timing.txt"), sb.ToString());
                    return;
                }
                sb.AppendLine("summary: visible=" + FxTimingRules.F2(r.Sum.Visible)
                    + " peak=" + FxTimingRules.F2(r.Sum.Peak)
                    + " particle_peak=" + FxTimingRules.F2(r.Sum.ParticlePeak)
                    + " light_start=" + FxTimingRules.F2(r.Sum.LightStart)
                    + " light_peak=" + FxTimingRules.F2(r.Sum.LightPeak)
                    + " observed=" + FxTimingRules.F2(r.Observed)
                    + " samples=" + r.Samples
                    + " frame_ms=" + FxTimingRules.F2(r.FrameMs)
                    + " time_scale=" + FxTimingRules.F2(r.TimeScale)
                    + " hit_cap=" + (r.HitCap ? "yes" : "no")
                    + " destroyed_at=" + FxTimingRules.F2(r.DestroyedAt)
                    + " projectile_prefab=" + (r.Projectile ? "yes" : "no"));
                // The header lists the columns in the same order as each ps line written below.
                sb.AppendLine("particle_systems: " + r.Ps.Count + "   columns: ps | path | start_delay_s | duration_s | looping | bursts t(count) | lifetime_max_s | first_particles_s | peak_particles | peak_at_s");
                foreach (PsRec p in r.Ps)
                {
                    sb.AppendLine("ps | " + p.Path + " | " + FxTimingRules.Range(p.DelayMin, p.DelayMax) + " | " + FxTimingRules.F2(p.Duration)
                        + " | " + (p.Loop ? "yes" : "no") + " | " + p.Bursts + " | " + FxTimingRules.F2(p.Lifetime)
                        + " | " + FxTimingRules.F2(p.First) + " | " + p.Peak + " | " + FxTimingRules.F2(p.PeakT));
                }
                sb.AppendLine("lights: " + r.Lights.Count + "   columns: light | path | first_enabled_with_intensity_s | peak_intensity | peak_at_s");
                foreach (LightRec l in r.Lights)
                {
                    sb.AppendLine("light | " + l.Path + " | " + FxTimingRules.F2(l.First) + " | " + FxTimingRules.F2(l.PeakI) + " | " + FxTimingRules.F2(l.PeakT));
                }
                sb.AppendLine("audio: " + r.Audio.Count + "   columns: audio | path | first_playing_s");
                foreach (AudioRec au in r.Audio)
                {
                    sb.AppendLine("audio | " + au.Path + " | " + FxTimingRules.F2(au.First));
                }
                sb.AppendLine();
                File.AppendAllText(Path.Combine(DumpDir(), "fx_timing.txt"), sb.ToString());
            }
            catch (Exception e)
            {
                // A write error is printed rather than thrown, so a survey carries on to the next
                // prefab.
                Say("could not write fx_timing.txt: " + e.Message);
            }
        }

        private static string SurveyCmd()
        {
            if (Player.m_localPlayer == null || ZNetScene.instance == null)
            {
                return "Load a character first.";
            }
            if (_busy)
            {
                return "A timing run or survey is still in progress.";
            }
            _busy = true;
            GetRunner().StartCoroutine(SurveyRoutine());
            return "Survey started: it measures each effect one at a time (up to " + TimingSeconds.ToString("0") + " s each), stand still and keep the game running. Progress is printed here.";
        }

        private static IEnumerator SurveyRoutine()
        {
            try
            {
                // BuildSurvey is given a lookup from spell id to the spell's Vfx, which returns
                // null for an unknown id.
                List<FxTimingRules.SurveyEntry> entries = FxTimingRules.BuildSurvey(id =>
                {
                    SpellDef def = SpellData.Find(id);
                    return def != null ? def.Vfx : null;
                });
                // A prefab shared by several spells is measured only once; every entry that uses
                // it reads the same result later.
                List<string> prefabs = FxTimingRules.DistinctPrefabs(entries);
                Dictionary<string, FxResult> results = new Dictionary<string, FxResult>();
                Runner runner = GetRunner();
                for (int i = 0; i < prefabs.Count; i++)
                {
                    // Checked before each prefab. Breaking out here still writes the survey, with
                    // the remaining rows marked as not measured.
                    if (Player.m_localPlayer == null || ZNetScene.instance == null)
                    {
                        Say("survey stopped: the player or world is gone");
                        break;
                    }
                    string prefab = prefabs[i];
                    FxResult res = new FxResult { Prefab = prefab };
                    // The result is stored before the missing check, so WriteSurvey finds missing
                    // prefabs as Missing rather than as not measured.
                    results[prefab] = res;
                    if (ZNetScene.instance.GetPrefab(prefab) == null)
                    {
                        res.Missing = true;
                        res.Done = true;
                        Say("survey " + (i + 1) + "/" + prefabs.Count + ": " + prefab + " is missing");
                        continue;
                    }
                    Say("survey " + (i + 1) + "/" + prefabs.Count + ": " + prefab);
                    yield return runner.StartCoroutine(Measure(prefab, res));
                    AppendTimingBlock(res);
                    yield return new WaitForSecondsRealtime(FxTimingRules.SurveyGapSeconds);
                }
                WriteSurvey(entries, results);
            }
            finally
            {
                // Clears _busy however the survey ends, including when building the list throws.
                _busy = false;
            }
        }

        private static void WriteSurvey(List<FxTimingRules.SurveyEntry> entries, Dictionary<string, FxResult> results)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# Effect timing survey");
                sb.AppendLine();
                sb.AppendLine("Written by `tw_fx survey` on " + Stamp() + ". Times are seconds after the effect is spawned (unscaled time, sampled every frame, so +-1 frame).");
                sb.AppendLine("Visible = first particles or first light. Peak = highest summed particle count (the light peak when the effect has no particles). A '-' means it never happened; 'missing' means the prefab is not in ZNetScene.");
                sb.AppendLine();
                sb.AppendLine(FxTimingRules.SurveyHeader);
                foreach (FxTimingRules.SurveyEntry e in entries)
                {
                    FxResult r;
                    // Rows follow the entry order, not the measuring order. An entry whose prefab
                    // was never reached, or whose Measure did not finish, is written with NaN
                    // times and a note.
                    if (!results.TryGetValue(e.Prefab, out r) || !r.Done)
                    {
                        sb.AppendLine(FxTimingRules.SurveyRow(e.Spell, e.Prefab, float.NaN, float.NaN, float.NaN,
                            FxTimingRules.JoinNotes(new string[] { e.Role, "not measured (survey stopped early)" })));
                    }
                    else if (r.Missing)
                    {
                        sb.AppendLine(FxTimingRules.MissingRow(e.Spell, e.Prefab, e.Role));
                    }
                    else
                    {
                        // An effect counts as looping if any of its systems loops, and noLight is
                        // set when Summarize found no light start.
                        bool looping = r.Ps.Any(p => p.Loop);
                        bool noLight = float.IsNaN(r.Sum.LightStart);
                        sb.AppendLine(FxTimingRules.SurveyRow(e.Spell, e.Prefab, r.Sum.Visible, r.Sum.Peak, r.Sum.LightPeak,
                            FxTimingRules.Notes(e.Role, r.HitCap, looping, NoParticles(r), noLight, r.Projectile, r.DestroyedAt)));
                    }
                }
                // Overwrites the previous survey file.
                File.WriteAllText(Path.Combine(DumpDir(), "fx_survey.md"), sb.ToString());
                Say("survey done: " + entries.Count + " rows -> FennoTia-dump/fx_survey.md (details per prefab in fx_timing.txt)");
            }
            catch (Exception e)
            {
                Say("could not write fx_survey.md: " + e.Message);
            }
        }

        // ================================================================ tw_fx cast

        // e.g. "Thunderwave" for "tw_fx cast thunderwave" or "Thunderwave"
        private static SpellDef FindSpell(string text)
        {
            // Keeps only letters and digits and lowercases them, so "Thunder Wave", "thunder-wave"
            // and "thunderwave" all become thunderwave. Input with no letters or digits returns
            // null.
            string n = new string((text ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            if (n.Length == 0)
            {
                return null;
            }
            Func<string, string> norm = s => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            // Each spell's Id and Name are normalized the same way, and the first spell in
            // SpellData.All that matches either one wins.
            return SpellData.All.FirstOrDefault(s => norm(s.Id) == n || norm(s.Name) == n);
        }

        private static string CastCmd(string text)
        {
            SpellDef spell = FindSpell(text);
            if (spell == null)
            {
                return "usage: tw_fx cast <spell id>   (e.g. tw_fx cast thunderwave)";
            }
            Player caster = Player.m_localPlayer;
            if (caster == null)
            {
                return "Load a character first.";
            }
            // Only one trace can run at a time, because the taps all write into one shared list.
            if (Window.Active)
            {
                return "A cast trace is still running (" + WindowSeconds.ToString("0") + " s).";
            }
            // The window opens before the cast call, so effects, hits and statuses produced
            // synchronously inside TryCastDev are already recorded.
            Trace.Clear();
            float t0 = Time.unscaledTime;
            Window.Open(t0, WindowSeconds);

            // The wind-up after the config scale, written on the request line only. For example,
            // CastTime 1.5 with CastTimeScale 0.5 gives 0.75 s. Nothing here is timed from it.
            float windup = spell.CastTime * SpellCfg.CastTimeScale.Value;
            AddAt(t0, "cast",
                "request;spell=" + spell.Id + ";name=" + spell.Name
                + ";wind_up_s=" + FxTimingRules.F2(windup)
                + ";caster_pos=" + V(caster.transform.position));

            bool ok;
            string reason;
            // reason is only read when the call fails.
            ok = SpellEngine.TryCastDev(spell.Id, out reason);
            AddAt(Time.unscaledTime, "cast", "returned;ok=" + (ok ? "yes" : "no") + (ok ? "" : ";reason=" + reason));
            if (!ok)
            {
                // A failed cast closes the window at once and writes the file now with the reason,
                // so no coroutine is started.
                Window.Close();
                WriteCast(spell, t0, reason);
                return "Cast failed: " + reason + "  (tw_learn " + spell.Id + " first if you do not know the spell)";
            }

            // TraceRoutine keeps the window open until its end, WindowSeconds after t0, and then
            // writes the file.
            GetRunner().StartCoroutine(TraceRoutine(spell, t0));
            return "Dev cast of " + spell.Name + " (no cost, cooldown, focus or armor checks). Tracing " + WindowSeconds.ToString("0") + " s -> FennoTia-dump/fx_cast_" + FxTimingRules.SafeName(spell.Id) + ".txt";
        }

        private static IEnumerator TraceRoutine(SpellDef s, float start)
        {
            // Polls once per frame until unscaled time is past Window.End. Whether each event
            // falls inside the window is decided separately by Accepts in the taps.
            while (Time.unscaledTime <= Window.End)
            {
                yield return null;
            }
            // Given the current time, which is already past End here, so the taps stop recording
            // and a new cast can start.
            Window.CloseIfExpired(Time.unscaledTime);
            Say(WriteCast(s, start, null));
        }

        private static string V(Vector3 v)
        {
            return FxTimingRules.Vec(v.x, v.y, v.z);
        }

        private static void AddAt(float unscaledNow, string kind, string detail)
        {
            // Times are stored relative to the window start, so t_s in the file counts from the
            // cast request.
            Trace.Add(new TraceEvent { T = Window.Relative(unscaledNow), Kind = kind, Detail = detail });
        }

        /// <summary>
        /// Writes the trace to a file per spell, overwriting any earlier trace of that spell, and
        /// returns the console line.
        /// </summary>
        private static string WriteCast(SpellDef s, float start, string failure)
        {
            string file = "fx_cast_" + FxTimingRules.SafeName(s.Id) + ".txt";
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# tw_fx cast " + s.Id + " (" + s.Name + ")   " + Stamp());
                sb.AppendLine("# t_s = seconds (unscaled) after the cast request. The spell itself runs after its wind-up (wind_up_s on the request line), unless an InstantCast hook removed it.");
                sb.AppendLine("# fx = effect spawned on this peer (SpellFx); damage = Character.Damage(HitData) by you, amount = HitData total before the target's resistances;");
                sb.AppendLine("# status = SEMan.AddStatusEffect(hash) (anything adding one in the window, not only the spell); heal = Character.Heal.");
                sb.AppendLine("t_s\tevent\tdetail");
                foreach (TraceEvent e in Trace)
                {
                    sb.AppendLine(FxTimingRules.TraceLine(e.T, e.Kind, e.Detail));
                }
                string s1 = Summary(s, failure);
                // In the file each summary line is prefixed with #, while the console text
                // returned below joins the lines with "; ".
                sb.AppendLine("# " + s1.Replace("\n", "\n# "));
                File.WriteAllText(Path.Combine(DumpDir(), file), sb.ToString());
                return s1.Replace("\n", "; ") + " -> FennoTia-dump/" + file;
            }
            catch (Exception e)
            {
                // On a write failure only the error is returned. The trace stays in memory until
                // the next cast clears it.
                return "could not write " + file + ": " + e.Message;
            }
        }

        /// <summary>
        /// Returns the T of the first event of the given kind in list order, or NaN when there is
        /// none.
        /// </summary>
        private static float First(string kind)
        {
            foreach (TraceEvent e in Trace)
            {
                if (e.Kind == kind)
                {
                    return e.T;
                }
            }
            return float.NaN;
        }

        private static int Count(string kind)
        {
            int n = 0;
            foreach (TraceEvent e in Trace)
            {
                if (e.Kind == kind)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// A failed cast reports only the reason. Otherwise the summary gives the first time and
        /// the count for each kind, where the fx count includes every local spawn in the window.
        /// </summary>
        private static string Summary(SpellDef s, string failure)
        {
            if (failure != null)
            {
                return s.Name + ": cast failed (" + failure + ")";
            }
            return s.Name + ": first fx " + FxTimingRules.F2(First("fx")) + " s (" + Count("fx")
                + " spawns), first damage " + FxTimingRules.F2(First("damage")) + " s (" + Count("damage")
                + " hits), first status " + FxTimingRules.F2(First("status")) + " s (" + Count("status")
                + "), first heal " + FxTimingRules.F2(First("heal")) + " s (" + Count("heal") + ")";
        }

        // ================================================================ trace taps (called by patches)

        // SpellFx.SpawnLocal reports every local effect here. No cast in progress costs nothing:
        // the effect still spawns, only the timing is recorded while a window is open.
        internal static void OnFx(string kind, string prefab, Vector3 pos)
        {
            // Wrapped in try so that a tracing error never reaches SpellFx.SpawnLocal; it is
            // logged at debug level instead.
            try
            {
                float now = Time.unscaledTime;
                // Outside an open window the tap returns at once without recording anything.
                if (!Window.Accepts(now))
                {
                    return;
                }
                AddAt(now, "fx", "kind=" + kind + ";prefab=" + prefab + ";pos=" + V(pos));
            }
            catch (Exception e)
            {
                TWLog.Debug("[Fx] trace of an effect failed: " + e.Message);
            }
        }

        // Character.Damage postfix: the hit BEFORE resistances, and only when the caster dealt it
        internal static void OnDamage(Character target, HitData hit)
        {
            float now = Time.unscaledTime;
            // Only hits whose attacker is the local player are kept, so hits by other creatures
            // during the window are ignored.
            if (!Window.Accepts(now) || target == null || hit == null || hit.GetAttacker() != Player.m_localPlayer)
            {
                return;
            }
            HitData.DamageTypes d = hit.m_damage;
            List<string> types = new List<string>();
            // Only positive types are listed, so a hit with fire 12 and frost 0 lists fire alone.
            AddType(types, "damage", d.m_damage);
            AddType(types, "blunt", d.m_blunt);
            AddType(types, "slash", d.m_slash);
            AddType(types, "pierce", d.m_pierce);
            AddType(types, "chop", d.m_chop);
            AddType(types, "pickaxe", d.m_pickaxe);
            AddType(types, "fire", d.m_fire);
            AddType(types, "frost", d.m_frost);
            AddType(types, "lightning", d.m_lightning);
            AddType(types, "poison", d.m_poison);
            AddType(types, "spirit", d.m_spirit);
            AddAt(now, "damage",
                "target=" + Utils.GetPrefabName(target.gameObject)
                + ";amount=" + FxTimingRules.F2(hit.GetTotalDamage())
                + ";types=" + string.Join(",", types.ToArray())
                + ";target_pos=" + V(target.transform.position));
        }

        private static void AddType(List<string> list, string name, float v)
        {
            if (v > 0f)
            {
                list.Add(name + "=" + FxTimingRules.F2(v));
            }
        }

        // SEMan.AddStatusEffect (int) postfix
        internal static void OnStatus(SEMan sem, int hash, bool resetTime, int itemLevel, float skillLevel)
        {
            float now = Time.unscaledTime;
            // Hash 0 is ignored. Statuses added to any character are recorded, not only those from
            // the spell.
            if (!Window.Accepts(now) || sem == null || hash == 0)
            {
                return;
            }
            Character c = sem.m_character;
            // The name comes from ObjectDB when it is available; otherwise the word hash followed
            // by the number is used.
            StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(hash) : null;
            float dur;
            int dc;
            // skillLevel may carry a duration and DC packed by SpellMath. This tap cannot tell
            // whether it does, so it logs the raw value and the unpacked pair side by side under
            // the if_packed names.
            SpellMath.Unpack(skillLevel, out dur, out dc);
            AddAt(now, "status",
                "target=" + (c != null ? Utils.GetPrefabName(c.gameObject) : "?")
                + ";effect=" + (se != null ? se.name : "hash" + hash)
                + ";hash=" + hash
                + ";reset=" + (resetTime ? "yes" : "no")
                + ";item_level=" + itemLevel
                + ";skill_level_raw=" + FxTimingRules.F2(skillLevel)
                + ";if_packed_duration_s=" + FxTimingRules.F2(dur)
                + ";if_packed_dc=" + dc);
        }

        // Character.Heal postfix
        internal static void OnHeal(Character target, float hp)
        {
            float now = Time.unscaledTime;
            if (!Window.Accepts(now) || target == null)
            {
                return;
            }
            // amount is the hp value that was passed to Heal.
            AddAt(now, "heal", "target=" + Utils.GetPrefabName(target.gameObject) + ";amount=" + FxTimingRules.F2(hp));
        }
    }
}
