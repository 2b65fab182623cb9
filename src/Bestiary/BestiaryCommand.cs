/*
 * Implements a console command whose first word picks one of several text reports: the creature
 * list, the drops table, a mesh export, the Owlbear-look tools, or one creature's details. Each
 * report is built as a string, and Run is the only place that prints. Run turns any exception into
 * an "error:" line and logs the full exception. Creature data is read from Catalog.All and
 * CreatureBuilder. The command keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using FennoTia.Core;

namespace FennoTia.Bestiary
{
    /// <summary>tw_bestiary: list every creature, show one creature's details,
    /// print the drops table, export a creature's mesh and inspect or rebuild
    /// the Owlbear look.</summary>
    internal sealed class BestiaryCommand : ConsoleCommand
    {
        public override string Name => "tw_bestiary";

        public override string Help =>
            "tw_bestiary: list the FennoTia creatures (TW_ prefabs) and whether they are enabled. " +
            "'tw_bestiary <name>' shows details, 'tw_bestiary drops' lists the drops, " +
            "'tw_bestiary exportmesh [prefab]' writes the nearest live one (default Bjorn) " +
            "as a modelling reference, 'tw_bestiary owlhead [info|refresh]' shows the " +
            "Owlbear look's state / rebuilds it on Owlbears within 40 m after a config change. " +
            "Spawn with: spawn TW_<Name> (devcommands).";

        public override bool IsCheat => false;

        /// <summary>
        /// The keywords "drops", "exportmesh" and "owlhead" are matched case-insensitively before
        /// anything else, so any other first word is treated as a creature name and passed to
        /// Detail.
        /// </summary>
        public override void Run(string[] args, Terminal context)
        {
            string text;
            try
            {
                if (args == null || args.Length == 0)
                {
                    text = List();
                }
                else if (string.Equals(args[0], "drops", StringComparison.OrdinalIgnoreCase))
                {
                    text = Drops();
                }
                else if (string.Equals(args[0], "exportmesh", StringComparison.OrdinalIgnoreCase))
                {
                    // A missing second or third word is passed as null, which leaves the choice of
                    // defaults to CreatureMeshExport.Export.
                    text = CreatureMeshExport.Export(args.Length > 1 ? args[1] : null,
                        args.Length > 2 ? args[2] : null);
                }
                else if (string.Equals(args[0], "owlhead", StringComparison.OrdinalIgnoreCase))
                {
                    text = OwlHead(args.Length > 1 ? args[1] : null);
                }
                else
                {
                    text = Detail(args[0]);
                }
            }
            catch (Exception ex)
            {
                // Only the message reaches the console; the log gets the whole exception with its
                // stack trace.
                text = "error: " + ex.Message;
                TWLog.Error($"[Bestiary] tw_bestiary failed: {ex}");
            }
            // A null or empty result prints nothing at all.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // Output goes to the terminal that issued the command first, then to the global
            // console. If neither exists, the text is dropped.
            if (context != null)
            {
                context.AddString(text);
            }
            else if (Console.instance != null)
            {
                Console.instance.Print(text);
            }
        }

        /// <summary>
        /// Completion offers the bare catalog ids, without the TW_ prefix. Detail accepts a name
        /// either with or without that prefix.
        /// </summary>
        public override List<string> CommandOptionList()
        {
            return Catalog.All.Select(d => d.Id).ToList();
        }

        private static string List()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Icewindheim bestiary ({Catalog.All.Count} creatures) - prefab, CR, max HP, damage multiplier, status");
            foreach (string line in CreatureBuilder.Describe())
            {
                sb.AppendLine("  " + line);
            }
            sb.Append("Details: tw_bestiary <name>.  Spawn: spawn TW_<Name> (devcommands).  " +
                "Loot: tw_scroll [spell_id], tw_potion [amount] (devcommands).");
            return sb.ToString();
        }

        /// <summary>The Owlbear look: `info` reports its state, `refresh`
        /// rebuilds it on live Owlbears within 40 m after a config change.</summary>
        private static string OwlHead(string sub)
        {
            // When there is no local player, the 40 m search is centred on Vector3.zero instead.
            Vector3 origin = Player.m_localPlayer != null
                ? Player.m_localPlayer.transform.position : Vector3.zero;
            if (string.Equals(sub, "refresh", StringComparison.OrdinalIgnoreCase))
            {
                // Refresh returns the number of Owlbears it rebuilt, and that number is echoed
                // back to the user.
                int n = TWOwlbearLook.Refresh(origin, 40f);
                return "Owlbear look rebuilt on " + n.ToString() + " Owlbear(s) within 40 m " +
                    "(config re-read; the new look appears next frame). " +
                    "Config: Bestiary/OwlbearHeadScale, OwlbearHeadOffset, " +
                    "OwlbearHeadPitch, OwlbearHeadShrink.";
            }
            // With no sub-word, info is the default. Any other word gets the usage line.
            if (sub == null || string.Equals(sub, "info", StringComparison.OrdinalIgnoreCase))
            {
                return TWOwlbearLook.Info(origin);
            }
            return "usage: tw_bestiary owlhead [info|refresh]";
        }

        private static string Drops()
        {
            // Lines are joined with a leading "\n" instead of AppendLine, so the output has no
            // trailing newline.
            StringBuilder sb = new StringBuilder(
                $"Icewindheim bestiary drops (final CharacterDrop lists; xN = amount, @N% = chance, scaled by star level)");
            foreach (string line in CreatureBuilder.DescribeAllDrops())
            {
                sb.Append("\n  ").Append(line);
            }
            return sb.ToString();
        }

        private static string Detail(string arg)
        {
            // The TW_ prefix is stripped case-insensitively before the id match. For example,
            // "tw_bjorn" becomes "bjorn", which then matches the id "Bjorn".
            string key = arg.StartsWith("TW_", StringComparison.OrdinalIgnoreCase) ? arg.Substring(3) : arg;
            CreatureDef def = Catalog.All.FirstOrDefault(x => string.Equals(x.Id, key, StringComparison.OrdinalIgnoreCase));
            if (def == null)
            {
                return "Unknown creature '" + arg + "'. Try: " +
                    string.Join(", ", Catalog.All.Select(x => x.Id).ToArray());
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{def.Prefab} - {def.DisplayName} (CR {CreatureBuilder.FormatCr(def.Cr)}, built from {def.Base ?? "-"})");
            // An unbound Enabled entry is shown as false, and an unbound SpawnMultiplier is shown
            // as "?".
            sb.AppendLine($"  registered: {def.Registered}, natural spawns enabled: {(def.Enabled != null && def.Enabled.Value)}, " +
                $"spawn multiplier {(def.SpawnMultiplier != null ? def.SpawnMultiplier.Value.ToString("0.##") : "?")}");
            // Bound config values take precedence over the definition's built-in Health and
            // DamageScale.
            sb.AppendLine($"  HP {((def.HealthCfg != null ? def.HealthCfg.Value : def.Health)).ToString("0")}, " +
                $"damage x{((def.DamageCfg != null ? def.DamageCfg.Value : def.DamageScale)).ToString("0.##")}, " +
                $"scale {def.Scale.ToString("0.##")}");
            sb.AppendLine("  vanilla: " + def.VanillaNote);
            sb.AppendLine("  mechanic: " + def.Mechanic);
            // With no spawn rules, the loop below adds nothing, so this note is the only spawn
            // line.
            if (def.Spawns.Length == 0)
            {
                sb.AppendLine("  spawns: none of its own (group member / console only)");
            }
            foreach (SpawnRule rule in def.Spawns)
            {
                sb.AppendLine("  spawn: " + rule.Describe());
            }
            sb.Append($"  config: Bestiary/{def.Id}Enabled, {def.Id}SpawnMultiplier, {def.Id}Health, {def.Id}DamageMultiplier");
            return sb.ToString();
        }
    }
}
