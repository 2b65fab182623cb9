using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using FennoTia;
using FennoTia.Core;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Icewindheim.Tests;

// The start jobs: the plug-in's start (config, modules, Harmony), tw_selftest, the dedicated-server check, and the
// host example's verbs run as a player runs them, in a process of its own.
public class StartTests
{
    private static string StartLog()
    {
        CoreHost.Ensure();
        return File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
    }

    /// <summary>Runs the host example (the dll copied next to the tests) with the lines on standard input, in a
    /// process of its own; returns what it printed.</summary>
    private static string RunExample(string root, bool dedicated, params string[] lines)
    {
        string dll = Path.Combine(AppContext.BaseDirectory, "Icewindheim.Example.dll");
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = root,
        };
        foreach (string a in new[] { "exec", dll, "--root", root }) info.ArgumentList.Add(a);
        if (dedicated) info.ArgumentList.Add("--dedicated");
        using Process p = Process.Start(info);
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        foreach (string line in lines) p.StandardInput.WriteLine(line);
        p.StandardInput.Close();
        if (!p.WaitForExit(90000))
        {
            p.Kill(true);
            Assert.Fail("the host example did not end within 90 s:\n" + stdout.Result);
        }
        Assert.True(p.ExitCode == 0, "exit code " + p.ExitCode + ":\n" + stderr.Result + stdout.Result);
        return stdout.Result.Replace("\r\n", "\n");
    }

    private static string NewRoot()
    {
        string root = Path.Combine(Path.GetTempPath(), "icewindheim-start-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return root;
    }

    [Fact]
    public void PluginStart_WritesTheConfig_InitialisesEveryModule_AndAppliesEveryPatchClass()
    {
        string log = StartLog();
        string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "telrivik.icewindheim.cfg"));
        foreach (string section in new[] { "Core", "Spells", "Features", "UI", "Bestiary" })
        {
            Assert.Matches(@"(?m)^\[" + section + @"\]\r?$", cfg);
        }
        foreach (string module in new[] { "Faith", "Core", "Spells", "Features", "UI", "Bestiary" })
        {
            Assert.Contains("[" + module + "] initialised", log);
        }
        Assert.DoesNotContain("init failed", log);
        // One summary over the patch classes: every one applied, none failed and none reported skipped.
        Match summary = Regex.Match(log, @"(?m)\[Harmony\] patch classes: (\d+) ok / 0 failed\r?$");
        Assert.True(summary.Success, "no clean Harmony summary in the log");
        int patchClasses = typeof(FennoTiaPlugin).Assembly.GetTypes()
            .Count(t => t.IsDefined(typeof(HarmonyAttribute), true));
        Assert.Equal(patchClasses, int.Parse(summary.Groups[1].Value));
        Assert.DoesNotContain("[Harmony] patch class ", log);
    }

    [Fact]
    public void TwSelftest_ReportsNoFailure_ForACreatedCharacter()
    {
        CoreHost.NewCharacter(ClassId.Cleric, RaceId.Dwarf);
        string report = CoreHost.Run("tw_selftest");
        Assert.DoesNotContain("[FAIL]", report);
        Assert.Contains("[INFO] record: confirmed=True race=Dwarf class=Cleric", report);
        Assert.Contains("[PASS] starting skills applied", report);
        Assert.Contains("[PASS] status effects without an icon: 0", report);
        Assert.Matches(@"Icewindheim self-test: [1-9]\d* pass, \d+ warn, 0 fail", report);
    }

    [Fact]
    public void DedicatedServer_LogsOneServerCheckPass_ThenTheAdminOnlyConfig()
    {
        string root = NewRoot();
        try
        {
            string[] lines = RunExample(root, true, "/tick 3", "tw_selftest", "/quit").Split('\n');
            // An admin's tw_selftest on the server console fails nothing either (no local player: warnings).
            Assert.Contains(lines, l => Regex.IsMatch(l, @"^Icewindheim self-test: \d+ pass, \d+ warn, 0 fail"));
            Assert.DoesNotContain(lines, l => l.StartsWith("[FAIL]"));
            string[] checks = lines.Where(l => l.Contains("[ServerCheck]")).ToArray();
            Assert.True(checks.Length == 1, "ServerCheck lines:\n" + string.Join("\n", checks));
            Assert.Contains("[ServerCheck] PASS: Harmony ", checks[0]);
            // One line per section, in ordinal order, together holding as many values as the summary counts.
            Match[] config = lines.Select(l => Regex.Match(l, @"\[ServerConfig\] \[([^\]]+)\] (.*)$"))
                .Where(m => m.Success).ToArray();
            string[] sections = config.Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(sections.OrderBy(s => s, StringComparer.Ordinal), sections);
            Assert.Contains("Core", sections);
            Assert.Contains("Spells", sections);
            Assert.Contains("Bestiary", sections);
            int enforced = int.Parse(Regex.Match(checks[0], @"config (\d+) server-enforced").Groups[1].Value);
            Assert.Equal(enforced, config.Sum(m => m.Groups[2].Value.Split("; ").Length));
            Assert.Matches(@"; MaxLevel=\d+;", config[Array.IndexOf(sections, "Core")].Value);
            // The ability rules too, in the fresh config and enforced by the server.
            Assert.Contains("; UnarmoredMeleeBonus=0.1;", config[Array.IndexOf(sections, "Features")].Value);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    private static string[] ServerCheckLines() => StartLog().Split('\n').Where(l => l.Contains("[ServerCheck]")).ToArray();

    [Fact]
    public void ServerCheck_SkipsAListenServer_AndFailsWithTheReason_WhenARequiredItemIsMissing()
    {
        // The test host is a listen server with a local player: no check there, however long it runs.
        int before = ServerCheckLines().Length;
        EngineLoop.Run(2f, CoreHost.Frame);
        Assert.Equal(before, ServerCheckLines().Length);

        // The same world as a dedicated server, with one required item failed to register.
        ObjectDB db = ObjectDB.instance;
        int at = db.m_items.FindIndex(i => i != null && i.name == "TW_PotionHealing");
        GameObject potion = db.m_items[at];
        db.m_items.RemoveAt(at);
        ZNet.instance.m_dedicated = true;
        try
        {
            EngineLoop.Run(3f, CoreHost.Frame);
        }
        finally
        {
            ZNet.instance.m_dedicated = false;
            db.m_items.Insert(at, potion);
        }
        string[] lines = ServerCheckLines().Skip(before).ToArray();
        Assert.True(lines.Length == 1, "ServerCheck lines:\n" + string.Join("\n", lines));
        Assert.Contains("[ServerCheck] FAIL: ", lines[0]);
        Assert.Contains("missing items=[TW_PotionHealing], creatures=[], statuses=[]", lines[0]);
    }

    [Fact]
    public void HostVerbs_PlayTheGame_AndQuitSavesTheProfile_ForTheNextStart()
    {
        string root = NewRoot();
        try
        {
            string first = RunExample(root, false,
                "/look 90 -10", "/status", "/key K", "/click Dwarf", "/click Cleric", "/click Confirm", "/screen",
                "/click Nowhere", "/as Nobody", "/frob", "/tick abc", "/join Bob", "/as Bob", "/status", "/quit");
            Assert.Matches(@"(?m)^Player: health \d+(\.\d)?/\d+, stamina \d+", first);
            Assert.Matches(@"(?m)^position -?\d+(\.\d)? -?\d+(\.\d)? -?\d+(\.\d)?, looking 90 -10, biome Meadows", first);
            Assert.Contains("\nLevel 1 Dwarf Cleric\n", first);
            Assert.Contains("\nno visible button 'Nowhere'\n", first);
            Assert.Contains("\nno player Nobody\n", first);
            Assert.Contains("\nunknown verb /frob (", first);
            Assert.Contains("\nusage: /tick [seconds]\n", first);
            Assert.Contains("\nBob joined\n", first);
            Assert.Contains("\nplaying as Bob\n", first);
            // Bob is the local player now, and the first player stands beside him.
            Assert.Matches(@"(?m)^Bob: health ", first);
            Assert.Matches(@"(?m)^  Player \(Player\) \d+(\.\d)? m, health ", first);
            Assert.True(File.Exists(Path.Combine(root, "profiles", "Player.json")));

            string second = RunExample(root, false, "/key K", "/screen", "/key K",
                "spawn Boar", "devcommands", "spawn Boar", "/status", "/quit");
            Assert.Contains("\nLevel 1 Dwarf Cleric\n", second);
            Assert.DoesNotContain("Create your character", second);
            // Console lines go to the game's console as typed there: a cheat only after devcommands.
            Assert.Contains("'spawn' is a cheat: enable cheats with devcommands first.", second);
            Assert.Matches(@"(?m)^  Boar \(Boar\) \d+(\.\d)? m, health ", second);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
