using System;
using System.Collections.Generic;
using FennoTia.Core;
using HarmonyLib;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// Keeps each creature's live spawn data in step with its config: a disabled creature (or a
    /// multiplier of 0) does not spawn naturally; otherwise the spawn chance and the maximum
    /// spawned are the catalog values times &lt;Id&gt;SpawnMultiplier. Re-applied whenever one of
    /// those entries changes.
    /// </summary>
    internal static class SpawnTuning
    {
        private struct Base
        {
            public float Chance;
            public int Max;
        }

        private static readonly List<CreatureDef> Tracked = new List<CreatureDef>();
        private static readonly Dictionary<SpawnSystem.SpawnData, Base> Bases = new Dictionary<SpawnSystem.SpawnData, Base>();

        /// <summary>Records the spawn data built for a creature, with its untuned values.</summary>
        internal static void Track(CreatureDef def, List<SpawnSystem.SpawnData> spawns)
        {
            if (def == null || spawns == null) return;
            foreach (SpawnSystem.SpawnData sd in spawns)
            {
                if (sd == null || Bases.ContainsKey(sd)) continue;
                Bases[sd] = new Base { Chance = sd.m_spawnChance, Max = sd.m_maxSpawned };
                def.LiveSpawns.Add(sd);
            }
            if (Tracked.Contains(def)) return;
            Tracked.Add(def);
            if (def.Enabled != null) def.Enabled.SettingChanged += (s, e) => Apply(false);
            if (def.SpawnMultiplier != null) def.SpawnMultiplier.SettingChanged += (s, e) => Apply(false);
        }

        /// <summary>Tunes every tracked spawn; with log, one line per creature.</summary>
        internal static void Apply(bool log)
        {
            foreach (CreatureDef def in Tracked)
            {
                bool allowed = def.SpawnsAllowed;
                float mult = def.SpawnMultiplier != null ? def.SpawnMultiplier.Value : 1f;
                foreach (SpawnSystem.SpawnData sd in def.LiveSpawns)
                {
                    if (!Bases.TryGetValue(sd, out Base b)) continue;
                    sd.m_enabled = allowed;
                    sd.m_spawnChance = b.Chance * mult;
                    // At least one may be alive while spawning is allowed at all.
                    sd.m_maxSpawned = Math.Max(1, Mathf.RoundToInt(b.Max * mult));
                }
                if (log && def.LiveSpawns.Count > 0)
                    TWLog.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "[Bestiary] spawns {0}: {1}, x{2:0.##} ({3} rule(s))",
                        def.Prefab, allowed ? "on" : "off", mult, def.LiveSpawns.Count));
            }
        }
    }

    /// <summary>
    /// Marks the creatures the spawn system places as natural spawns while it spawns them, so a
    /// leader knows in its Awake that it should bring its group (TWLeaderGroup.NaturalSpawn).
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    internal static class Patch_SpawnSystem_Spawn_Natural
    {
        private static void Prefix()
        {
            TWLeaderGroup.NaturalSpawn = true;
        }

        private static Exception Finalizer(Exception __exception)
        {
            TWLeaderGroup.NaturalSpawn = false;
            return __exception;
        }
    }
}
