// The host example's start (the plug-in loaded as BepInEx loads it, the main menu, a world and the local player),
// run once. Engine and game state are static, so the tests run one at a time and
// each makes the character and creatures it needs.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FennoTia.Core;
using FennoTia.Effects;
using FennoTia.Rules;
using Icewindheim.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Icewindheim.Tests;

internal static class CoreHost
{
    public const float Frame = 1f / 30f;
    /// <summary>The line of the legacy config file written before the start.</summary>
    public const string LegacyLine = "TraderDiscountLimit = 0.2";

    private static readonly Lazy<bool> Started = new Lazy<bool>(Start);

    public static bool LegacyCopied { get; private set; }

    public static void Ensure() => _ = Started.Value;

    /// <summary>The living local player (after a death, frames run until the game respawns it).</summary>
    public static Player Local
    {
        get
        {
            Ensure();
            for (int i = 0; i < 400 && Player.m_localPlayer == null; i++) EngineLoop.Step(Frame);
            return Player.m_localPlayer;
        }
    }

    private static bool Start()
    {
        string root = Path.Combine(Path.GetTempPath(), "icewindheim-tests-" + Guid.NewGuid().ToString("N"));
        AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
        {
            try { Directory.Delete(root, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        };
        // A legacy config file from before the rename, which the plug-in's Awake copies in and reloads.
        string config = Path.Combine(root, "BepInEx", "config");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, ConfigFileMigration.LegacyFileName), "[Core]\n" + LegacyLine + "\n");
        Host.Start(root, false, "Tester");
        LegacyCopied = File.ReadAllText(Path.Combine(config, ConfigFileMigration.FileName)).Contains(LegacyLine);
        return true;
    }

    /// <summary>The named player turns to look at the point, through the host's /look verb on their client.</summary>
    public static void LookAt(string name, Player who, Vector3 at)
    {
        Vector3 d = (at - who.GetEyePoint()).normalized;
        Host.Execute(string.Format(System.Globalization.CultureInfo.InvariantCulture, "/as {0} /look {1} {2}", name,
            Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, Mathf.Asin(d.y) * Mathf.Rad2Deg));
    }

    /// <summary>A new confirmed character for the local player, as the sheet makes one: a fresh record from the
    /// store, filled in and confirmed. One frame lets the runner publish it and grant its spell picks.</summary>
    public static CharacterRecord NewCharacter(ClassId cls, RaceId race = RaceId.Human, int level = 1, int[] stats = null)
    {
        Player p = Local;
        // A player another test left downed, hurt or tired starts afresh.
        if (Downed.IsDowned(p)) Downed.TryRevive(p);
        // The tombstones of its earlier deaths would stand in the way of aim and sight.
        RemoveTombstones(p.GetPlayerID());
        p.UnequipAllItems();
        p.GetInventory().RemoveAll();
        p.m_customData.Remove(CharacterStore.SaveKey);
        CharacterStore.Load(p);
        CharacterRecord r = CharacterApi.Local;
        r.Class = cls;
        r.Race = race;
        r.Level = level;
        r.Xp = DndMath.XpForLevel(level);
        if (stats != null) r.BaseStats = stats;
        r.Confirmed = true;
        CharacterApi.MarkDirty();
        EngineLoop.Step(Frame);
        p.SetHealth(p.GetMaxHealth());
        p.AddStamina(p.GetMaxStamina());
        return r;
    }

    /// <summary>Removes the tombstones of that player's deaths.</summary>
    public static void RemoveTombstones(long playerId)
    {
        foreach (TombStone stone in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
        {
            if (stone.GetOwner() == playerId) ZNetScene.instance.Destroy(stone.gameObject);
        }
    }

    /// <summary>A creature from its ZNetScene prefab, three metres in front of the local player.</summary>
    public static Character Spawn(string prefab, int level = 1)
    {
        Player p = Local;
        GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab),
            p.transform.position + p.transform.forward * 3f, Quaternion.identity);
        Character c = go.GetComponent<Character>();
        if (level > 1) c.SetLevel(level);
        return c;
    }

    public static HitData Hit(float slash, Character attacker = null)
    {
        var hit = new HitData();
        hit.m_damage.m_slash = slash;
        if (attacker != null) hit.SetAttacker(attacker);
        return hit;
    }

    /// <summary>An item of a vanilla prefab, as the inventory holds one.</summary>
    public static ItemDrop.ItemData Item(string prefab)
    {
        GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = go;
        return item;
    }

    /// <summary>Runs a console line (cheats allowed) and returns the console's last line.</summary>
    public static string Run(string line)
    {
        Ensure();
        Console.instance.TryRunCommand(line, false, true);
        List<string> buffer = Console.instance.m_chatBuffer;
        return buffer.Count > 0 ? buffer[buffer.Count - 1] : "";
    }
}
