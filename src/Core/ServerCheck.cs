/*
 * On a dedicated server, waits until the network scene and item database are populated, then logs
 * one pass/fail startup report per scene instance. Tick is meant to be called repeatedly and
 * returns early until every condition holds. The first time it sees a new populated scene it
 * starts a one-second delay, and on a later call after that delay it records the scene as checked
 * and runs Report. Report collects patch counters, spell, status and item counts, missing prefabs,
 * bundle files and server-enforced config into a ServerCheckSnapshot. Passed chooses the log
 * level, and the enforced values are then logged grouped by section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using FennoTia.Bestiary;
using FennoTia.Spells;
using UnityEngine;

namespace FennoTia.Core;

internal static class ServerCheck
{
    private static readonly string[] RequiredItems =
        { "TW_Goodberry", "TW_GoodberryRestoring", "TW_SpellScroll", "TW_PotionHealing" };
    /// <summary>
    /// These counters are copied into the snapshot. Passed needs at least one success and no
    /// failures.
    /// </summary>
    internal static int PatchesOk;
    internal static int PatchesFailed;
    /// <summary>
    /// checkedScene stops a repeat report for the same scene. pendingScene and readyAt hold the
    /// delay, and a different scene instance starts the cycle again.
    /// </summary>
    private static ZNetScene checkedScene;
    private static ZNetScene pendingScene;
    private static float readyAt;

    internal static void Tick()
    {
        var znet = ZNet.instance;
        ZNetScene scene = ZNetScene.instance;
        ObjectDB db = ObjectDB.instance;
        if (znet == null || !znet.IsServer() || !znet.IsDedicated()
            || scene == null || scene == checkedScene)
        {
            return;
        }
        if (db == null || db.m_items == null || db.m_items.Count == 0
            || scene.m_prefabs == null || scene.m_prefabs.Count == 0)
        {
            return;
        }
        if (pendingScene != scene)
        {
            pendingScene = scene;
            // Real time is used, so the one-second wait is counted from the first tick that sees
            // this scene populated.
            readyAt = Time.realtimeSinceStartup + 1f;
            return;
        }
        if (Time.realtimeSinceStartup < readyAt)
        {
            return;
        }
        // The scene is marked before Report runs, so an exception is logged once instead of being
        // retried on every tick.
        checkedScene = scene;
        try
        {
            Report(scene, db);
        }
        catch (Exception e)
        {
            TWLog.Error("[ServerCheck] FAIL: startup check could not finish: " + e);
        }
    }

    private static void Report(ZNetScene scene, ObjectDB db)
    {
        // Sorting by section and then key with ordinal comparison keeps the log order stable.
        // GroupBy below keeps that order.
        List<ConfigEntryBase> enforced = TWConfig.File
            .Select(pair => pair.Value)
            .Where(ServerConfig.IsEnforced)
            .OrderBy(e => e.Definition.Section, StringComparer.Ordinal)
            .ThenBy(e => e.Definition.Key, StringComparer.Ordinal)
            .ToList();
        // The four fixed prefab names plus the prefab of each spell focus tier.
        var requiredItems = RequiredItems.Concat(SpellFocus.Tiers.Select(t => t.Prefab)).ToArray();
        // A creature counts as missing when the scene has no prefab of that name. Creatures is the
        // catalog size minus these.
        var missingCreatures = Catalog.All
            .Where(c => scene.GetPrefab(c.Prefab) == null)
            .Select(c => c.Prefab)
            .ToArray();
        // Bundle files are looked for beside the plugin assembly. A null directory falls back to
        // "", which makes the paths relative.
        string pluginDir = Path.GetDirectoryName(typeof(FennoTiaPlugin).Assembly.Location) ?? "";
        // Status effects are counted by the "SE_TW" name prefix and items by "TW_". The two named
        // statuses are looked up by the stable hash of their names.
        var snapshot = new ServerCheckSnapshot
        {
            PatchesOk = PatchesOk,
            PatchesFailed = PatchesFailed,
            Spells = SpellEngine.All.Count,
            StatusEffects = db.m_StatusEffects.Count(
                e => e != null && e.name.StartsWith("SE_TW", StringComparison.Ordinal)),
            Items = db.m_items.Count(p => p != null && p.name.StartsWith("TW_", StringComparison.Ordinal)),
            MissingItems = requiredItems.Where(name => db.GetItemPrefab(name) == null).ToArray(),
            MissingStatuses = new[] { "SE_TW_DeathWard", "SE_TW_DragonFear" }
                .Where(name => db.GetStatusEffect(name.GetStableHashCode()) == null).ToArray(),
            Creatures = Catalog.All.Count - missingCreatures.Length,
            ExpectedCreatures = Catalog.All.Count,
            MissingCreatures = missingCreatures,
            RaceBundle = File.Exists(Path.Combine(pluginDir, "icewindheim_races")),
            ItemBundle = File.Exists(Path.Combine(pluginDir, "icewindheim_items")),
            EnforcedConfigs = enforced.Count,
            XpScale = ServerConfig.Value(CoreConfig.XpScale),
            BiomeXp = ServerConfig.Value(CoreConfig.BiomeXpPerIndex),
            MaxLevel = ServerConfig.Value(CoreConfig.MaxLevel),
        };
        if (snapshot.Passed)
        {
            TWLog.Info(snapshot.Summary());
        }
        else
        {
            TWLog.Error(snapshot.Summary());
        }
        foreach (var group in enforced.GroupBy(e => e.Definition.Section))
        {
            TWLog.Info("[ServerConfig] [" + group.Key + "] " + string.Join("; ",
                group.Select(e => e.Definition.Key + "=" + ServerConfig.Value(e))));
        }
    }
}

internal sealed class ServerCheckSnapshot
{
    internal int PatchesOk;
    internal int PatchesFailed;
    internal int Spells;
    internal int StatusEffects;
    internal int Items;
    internal string[] MissingItems = Array.Empty<string>();
    internal int Creatures;
    internal int ExpectedCreatures;
    internal string[] MissingCreatures = Array.Empty<string>();
    internal string[] MissingStatuses = Array.Empty<string>();
    internal bool RaceBundle;
    internal bool ItemBundle;
    internal int EnforcedConfigs;
    /// <summary>
    /// "?" shows in the summary for any config value that was not filled in.
    /// </summary>
    internal string XpScale = "?";
    internal string BiomeXp = "?";
    internal string MaxLevel = "?";

    /// <summary>
    /// Spells must be exactly 50. Status effects need at least 37 and items at least 11.
    /// ExpectedCreatures &gt; 0 makes an empty catalog fail.
    /// </summary>
    internal bool Passed => PatchesOk > 0
        && PatchesFailed == 0
        && Spells == 50
        && StatusEffects >= 37
        && Items >= 11
        && MissingItems.Length == 0
        && ExpectedCreatures > 0
        && Creatures == ExpectedCreatures
        && MissingCreatures.Length == 0
        && MissingStatuses.Length == 0
        && EnforcedConfigs > 0;

    /// <summary>
    /// Invariant culture keeps the numbers formatted the same on every server locale. The bundle
    /// flags report only whether the files exist.
    /// </summary>
    internal string Summary()
        => string.Format(CultureInfo.InvariantCulture,
            "[ServerCheck] {0}: Harmony {1} ok/{2} failed; spells {3}/50; status effects {4}; items {5}; " +
            "creatures {6}/{7}; bundles(files only, not loaded): races={8}, items={9}; config {10} server-enforced, " +
            "XpScale={11}, BiomeXpPerIndex={12}, MaxLevel={13}; missing items=[{14}], creatures=[{15}], statuses=[{16}]; " +
            "full enforced values follow as [ServerConfig]",
            Passed ? "PASS" : "FAIL", PatchesOk, PatchesFailed, Spells, StatusEffects, Items,
            Creatures, ExpectedCreatures, RaceBundle ? "found" : "missing",
            ItemBundle ? "found" : "missing", EnforcedConfigs, XpScale, BiomeXp, MaxLevel,
            string.Join(",", MissingItems), string.Join(",", MissingCreatures),
            string.Join(",", MissingStatuses));
}
