/*
 * Registers a console command that runs a fixed series of checks and returns one report of them.
 * Register adds the command. Run creates one Report and passes it through each check section in
 * turn. Section catches any exception, so a section that throws records a single FAIL and the
 * later sections still run. Most checks read live game singletons (ZNet, ZNetScene, ObjectDB, the
 * local player) and the mod's data tables, so they can only pass inside a loaded world. A second
 * small class reports whether a config entry is admin-only and escapes its serialized value so it
 * fits in a newline-separated list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using FennoTia.Bestiary;
using FennoTia.Features;
using FennoTia.Spells;
using UnityEngine;

namespace FennoTia.Core
{
    // `tw_selftest`: one command that checks every system the mod runs on - prefabs, status
    // effects, patches, the spell/class data, the character record - and prints one PASS/WARN/FAIL
    // report to the console and the BepInEx log.
    //
    // Run it right after every build; a PASS line is not a claim, it is a check that executed.
    internal static class SelfTest
    {
        /// <summary>
        /// Shared collector for every section. Each result goes through Line, which writes it into
        /// the StringBuilder that Run returns and also into the log, so the console text and the
        /// log hold the same lines.
        /// </summary>
        private sealed class Report
        {
            /// <summary>
            /// Only Ok, W and F change these three counters; Info lines are written but never
            /// counted, so section headers and informational dumps do not affect the summary
            /// totals.
            /// </summary>
            public int Pass;
            public int Warn;
            public int Fail;
            public readonly StringBuilder Sb = new StringBuilder();

            public void Ok(string m) { Pass++; Line("PASS", m); }
            public void W(string m) { Warn++; Line("WARN", m); }
            public void F(string m) { Fail++; Line("FAIL", m); }
            public void Info(string m) { Line("INFO", m); }

            /// <summary>
            /// Turns a boolean into a graded result: true becomes PASS, and false becomes WARN when
            /// warnOnly is set, otherwise FAIL. For example, Check(false, "x", true) increments
            /// Warn and writes "[WARN] x".
            /// </summary>
            public void Check(bool ok, string m, bool warnOnly = false)
            {
                if (ok) Ok(m);
                else if (warnOnly) W(m);
                else F(m);
            }

            private void Line(string tag, string m)
            {
                // The log copy carries the "[SelfTest]" prefix, which is the text the summary
                // tells the user to search for.
                Sb.AppendLine("[" + tag + "] " + m);
                TWLog.Info("[SelfTest] [" + tag + "] " + m);
            }
        }

        internal static void Register()
        {
            // A registration failure is logged instead of thrown, so a problem here cannot stop
            // the rest of plugin startup.
            try
            {
                CommandManager.Instance.AddConsoleCommand(new TwCommand("tw_selftest",
                    "Check every Icewindheim system and write a PASS/WARN/FAIL report to the console and the BepInEx log.",
                    false, Run));
            }
            catch (Exception e) { TWLog.Error("[SelfTest] register failed: " + e); }
        }

        /// <summary>
        /// The arguments are ignored. Sections run in this fixed order and all of them share r, so
        /// the counters add up across the whole run.
        /// </summary>
        private static string Run(string[] args)
        {
            var r = new Report();
            Section(r, "Environment", Environment);
            Section(r, "Harmony patches", Patches);
            Section(r, "Prefabs & items", Prefabs);
            Section(r, "Status effects", StatusEffects);
            Section(r, "Classes & races", ClassesRaces);
            Section(r, "Spells", SpellsCheck);
            Section(r, "Features", FeaturesCheck);
            Section(r, "Character", CharacterCheck);
            Section(r, "Scaling", ScalingCheck);
            Section(r, "Owlbear look assets", OwlbearAssetsCheck);

            // The summary is appended after the full report text and also logged once more on its
            // own line.
            string summary = $"Icewindheim self-test: {r.Pass} pass, {r.Warn} warn, {r.Fail} fail  " +
                             "(full report in BepInEx/LogOutput.log, search [SelfTest])";
            TWLog.Info("[SelfTest] " + summary);
            return r.Sb.ToString() + summary;
        }

        private static void Section(Report r, string name, Action<Report> body)
        {
            // The header is written with Info, so it appears in the report but is not counted.
            r.Info("--- " + name);
            try { body(r); }
            catch (Exception e)
            {
                // Anything the section recorded before it threw stays in the report. Only the
                // exception's type and message go into the report line, while the full exception,
                // including its stack trace, goes to the error log.
                r.F(name + ": threw " + e.GetType().Name + ": " + e.Message);
                TWLog.Error("[SelfTest] " + e);
            }
        }

        // The owlbear look depends on assets embedded in the DLL, so verify that they are
        // actually present before reporting the look as on.
        private static void OwlbearAssetsCheck(Report r)
        {
            // The empty list and the null error give both variables a value even when the resource
            // is null and the && short-circuits, so TryParse never runs.
            var meshes = new System.Collections.Generic.List<TwMeshData>();
            string error = null;
            byte[] twm = OwlbearAssets.ReadResource("Icewindheim.Owlbear.OwlbearHead.twm");
            bool parsed = twm != null && TwMeshData.TryParse(twm, out meshes, out error);
            // When the resource read returns null, no parse error exists, so the message falls
            // back to "resource missing".
            r.Check(parsed, "embedded OwlbearHead.twm parses" + (parsed ? "" : " (" + (error ?? "resource missing") + ")"));
            if (parsed)
            {
                // This needs at least two meshes, and every mesh must have vertices and indices.
                // The message lists each mesh's name and vertex count, whether the check passes or
                // not.
                r.Check(meshes.Count >= 2 && meshes.All(m => m.VertexCount > 0 && m.Indices.Length > 0),
                    meshes.Count + " owlbear meshes, " +
                    string.Join(", ", meshes.Select(m => m.Name + " " + m.VertexCount + " verts").ToArray()));
                // The mantle must carry skin weights and the head must carry none. The check fails
                // if either name is absent.
                r.Check(meshes.Any(m => m.Name == "OwlbearMantle" && m.Weights != null)
                        && meshes.Any(m => m.Name == "OwlbearHead" && m.Weights == null),
                    "head + mantle present: mantle skinned, head rigid");
                // A mesh counts as an accent when OwlbearRules.AccentBone returns a bone name for
                // it. The result is informational only and never fails the section.
                var accents = meshes.Where(m => OwlbearRules.AccentBone(m.Name) != null).ToList();
                r.Info("owlbear accents: " + accents.Count
                       + (accents.Count > 0 ? " (" + string.Join(", ", accents.Select(m => OwlbearRules.AccentBone(m.Name)).ToArray()) + ")" : ""));
            }

            int w, h;
            // w and h are compared only after IsPng succeeds, because the && short-circuits. Any
            // other size counts as a FAIL.
            bool pngOk = OwlbearAssets.IsPng(OwlbearAssets.ReadResource("Icewindheim.Owlbear.OwlbearHead_Atlas.png"), out w, out h);
            r.Check(pngOk && w == 256 && h == 256, "embedded owlbear atlas is a 256x256 PNG");

            // The null check comes before reading Value, so an unbound entry reports FAIL with
            // "off" instead of throwing.
            r.Check(Cfg.OwlbearLook != null, "OwlbearLook config bound (" + (Cfg.OwlbearLook != null && Cfg.OwlbearLook.Value ? "on" : "off") + ")");
            r.Check(Cfg.OwlbearBearFur != null, "OwlbearBearFur config bound (" + (Cfg.OwlbearBearFur != null && Cfg.OwlbearBearFur.Value ? "fur shown" : "fur hidden") + ")");
            float tr, tg, tb;
            bool tintBound = Cfg.OwlbearBodyTint != null;
            // The parsed colour components are discarded; only whether the tint string parses
            // matters. An unbound entry skips parsing and reports "unbound".
            bool tintParses = tintBound && OwlbearRules.ParseTint(Cfg.OwlbearBodyTint.Value, out tr, out tg, out tb);
            r.Check(tintBound && tintParses, "OwlbearBodyTint config bound and parses (" + (tintBound ? Cfg.OwlbearBodyTint.Value : "unbound") + ")");
            r.Check(Cfg.OwlbearAccents != null, "OwlbearAccents config bound (" + (Cfg.OwlbearAccents != null && Cfg.OwlbearAccents.Value ? "on" : "off") + ")");
        }

        private static void Environment(Report r)
        {
            r.Info($"Icewindheim {FennoTiaPlugin.PluginVersion}, Jotunn {Jotunn.Main.Version}, " +
                   $"Valheim {Version.CurrentVersion}");
            // A missing ZNet is a FAIL. A missing local player below is only a WARN, because of
            // the third argument, true.
            r.Check(ZNet.instance != null, "in a world (ZNet running)");
            // This uses Unity's implicit bool conversion on the ZNet object, so a destroyed
            // instance is treated like null here.
            if (ZNet.instance) r.Info($"server={ZNet.instance.IsServer()} dedicated={ZNet.instance.IsDedicated()} " +
                                      $"peers={ZNet.instance.GetPeers().Count}");
            r.Check(Player.m_localPlayer != null, "local player present", true);
            // The config passes only with more than 50 entries. A null file shows as 0 entries and
            // fails.
            r.Check(TWConfig.File != null && TWConfig.File.Count > 50,
                $"config loaded ({TWConfig.File?.Count ?? 0} entries)");
        }

        private static void Patches(Report r)
        {
            // Keeps only the patched methods whose patch info lists this plugin's GUID among its
            // owners. The "is" pattern also drops methods whose patch info is null.
            var our = Harmony.GetAllPatchedMethods()
                .Where(m => HarmonyLib.Harmony.GetPatchInfo(m) is HarmonyLib.Patches p
                            && p.Owners.Contains(FennoTiaPlugin.PluginGuid))
                .ToList();
            r.Check(our.Count >= 40, $"{our.Count} game methods patched by Icewindheim");
            // Spot-check that the patches applied at load time still resolved to their targets.
            string[] required =
            {
                "Character.Damage", "Character.RPC_Damage", "Character.ApplyDamage", "Player.OnSpawned",
                "Player.GetTotalFoodValue", "Player.RaiseSkill", "Player.UseHotbarItem", "BaseAI.IsEnemy",
                "Player.SetSleeping", "SEMan.AddStatusEffect",
            };
            // Names are built as "DeclaringType.Method", so all overloads of a method collapse
            // into one entry. Each required name only needs one patched overload to pass.
            var names = new HashSet<string>(our.Select(m => m.DeclaringType?.Name + "." + m.Name));
            foreach (string want in required) r.Check(names.Contains(want), "patched: " + want);
        }

        private static void Prefabs(Report r)
        {
            var scene = ZNetScene.instance;
            // Without the scene the section stops at this point, so no prefab or item checks are
            // recorded.
            if (scene == null) { r.F("ZNetScene missing"); return; }

            // The prefix match is ordinal and case-sensitive. Null prefabs are skipped before
            // their name is read.
            var ours = scene.m_prefabs.Where(p => p != null && p.name.StartsWith("TW_", StringComparison.Ordinal))
                .Select(p => p.name).ToList();
            r.Check(ours.Count >= 30, $"{ours.Count} TW_ prefabs registered");

            foreach (string npc in new[] { "TW_Bandit", "TW_Troll", "TW_Mimic", "TW_Owlbear", "TW_BlackPudding",
                "TW_GelatinousCube", "TW_Necromancer", "TW_PactHound" })
                r.Check(scene.GetPrefab(npc) != null, "prefab " + npc);

            var db = ObjectDB.instance;
            if (db == null) { r.F("ObjectDB missing"); return; }

            foreach (string item in new[] { "TW_Goodberry", "TW_GoodberryRestoring", "TW_SpellScroll",
                "TW_PotionHealing" })
                r.Check(db.GetItemPrefab(item) != null, "item " + item);

            // Each focus tier is checked twice: once for its item prefab and once for the staff
            // model that StaffVisuals resolves for it.
            foreach (var tier in SpellFocus.Tiers)
            {
                r.Check(db.GetItemPrefab(tier.Prefab) != null, "focus " + tier.Prefab);
                r.Check(StaffVisuals.Model(tier.Prefab) != null,
                    "staff model " + StaffModelRules.Prefab(tier.Prefab));
            }

            r.Check(db.GetItemPrefab("SurtlingCore") != null, "runtime SurtlingCore resolves");

            // The shield tiers name their prefabs directly; this guards against a rename
            // silently breaking the Holy Symbol.
            foreach (string pair in SpellFocus.ShieldTiers.Value.Split(','))
            {
                // Each comma-separated entry is read as prefab:rest, and only the trimmed text
                // before the first colon is looked up. For example, "A:1, B:2" checks "A" and then
                // "B".
                string prefab = pair.Split(':')[0].Trim();
                r.Check(db.GetItemPrefab(prefab) != null, "holy-symbol shield " + prefab);
            }
        }

        // Every visible SE_TW* needs an icon. Hidden effects are exempt.
        private static void StatusEffects(Report r)
        {
            // Status effects live in ObjectDB, so without it this section records one FAIL and
            // stops.
            var db = ObjectDB.instance;
            if (db == null) { r.F("ObjectDB missing"); return; }

            var ours = db.m_StatusEffects.Where(s => s != null && s.name.StartsWith("SE_TW", StringComparison.Ordinal)).ToList();
            r.Check(ours.Count >= 35, $"{ours.Count} SE_TW* status effects registered");

            // MissingVisibleIcon is true only when the effect is not hidden and has no icon; a
            // hidden effect never counts. A missing icon is reported as a WARN, not a FAIL.
            var missing = ours.Where(s => MissingVisibleIcon(s.m_hidden, s.m_icon != null)).Select(s => s.name).ToList();
            r.Check(missing.Count == 0, $"status effects without an icon: {missing.Count}" +
                                        (missing.Count > 0 ? " (" + string.Join(", ", missing) + ")" : ""), true);
        }

        // The assertion behind SelfTest's SE check: a visible (non-hidden) status effect whose
        // m_icon is null counts as missing its icon.
        internal static bool MissingVisibleIcon(bool hidden, bool iconPresent) => !hidden && !iconPresent;

        private static void ClassesRaces(Report r)
        {
            // The class and race counts must match exactly. A missing Dragonborn model is only a
            // WARN, and DragonModel's reason text is included in the message.
            r.Check(ClassData.Defs.Count == 12, $"{ClassData.Defs.Count} classes");
            r.Check(RaceData.Defs.Count == 10, $"{RaceData.Defs.Count} races");
            GameObject dragon = RaceLooks.DragonModel(out string why);
            r.Check(dragon != null, (dragon != null ? "race bundle: Dragonborn head model loaded" : "race bundle: " + why + " (Dragonborn fall back to the vanilla cut)"), true);
        }

        private static void SpellsCheck(Report r)
        {
            // The count check and the null return are separate, so a null list still records its
            // FAIL before the section exits.
            var all = SpellEngine.All;
            // Exactly 50 spells are expected (the 44 core spells and the six level 4-5 ones). When the list is null, the count shows as 0 and the
            // section returns before the per-spell checks.
            r.Check(all != null && all.Count == 50, $"{all?.Count ?? 0} spells");
            if (all == null) return;

            // Each spell with dice text also gets its own WARN line. The closing dice check is a
            // FAIL, so one offending spell produces one WARN and one FAIL.
            int noIcon = 0;
            int diceText = 0;
            int noTooltip = 0;
            foreach (var s in all)
            {
                // The exact accessors the action bar / hover tooltip use.
                if (SpellEngine.Icon(s.Id) == null) noIcon++;
                // A null tooltip is treated as empty and counted as missing. The dice check still
                // runs on it, together with the description.
                string tip = SpellEngine.Tooltip(s) ?? "";
                if (tip.Length == 0) noTooltip++;
                // Dice matches whole-word notation: "2d6" and "12d8" match, while "d20" (no
                // leading digit) and "x2d6y" (no word boundary) do not.
                if (Dice.IsMatch(tip) || Dice.IsMatch(s.Description ?? "")) { diceText++; r.W("dice text in " + s.Id); }
            }
            r.Check(noIcon == 0, $"spells without an icon: {noIcon}", true);
            r.Check(noTooltip == 0, $"spells without a tooltip: {noTooltip}");
            r.Check(diceText == 0, $"spells with dice notation: {diceText}");
        }

        private static void FeaturesCheck(Report r)
        {
            // Feature ids are gathered from every class level except "asi", plus every race trait.
            // The HashSet makes an id shared by several classes or races get checked only once.
            var ids = new HashSet<string>();
            foreach (var def in ClassData.Defs.Values)
                foreach (var feats in def.FeaturesByLevel.Values)
                    foreach (string id in feats) if (id != "asi") ids.Add(id);
            foreach (var race in RaceData.Defs.Values)
                foreach (string id in race.TraitIds) ids.Add(id);

            int undescribed = 0;
            foreach (string id in ids)
            {
                var info = FeatureRegistry.Describe(id);
                // A missing or empty description adds a WARN and skips the dice check for that id.
                // The summary after the loop turns any missing description into a FAIL.
                if (info == null || string.IsNullOrEmpty(info.Description)) { undescribed++; r.W("no description: " + id); continue; }
                if (Dice.IsMatch(info.Description)) r.W("dice text in feature " + id);
            }
            r.Check(undescribed == 0, $"{ids.Count} feature/trait ids described ({undescribed} missing)");
        }

        private static void CharacterCheck(Report r)
        {
            // With no record, or a record that is not yet confirmed, the section records a WARN
            // and returns before any character checks.
            var c = CharacterApi.Local;
            if (c == null) { r.W("no character record (not in game as a player?)"); return; }

            r.Info($"record: confirmed={c.Confirmed} race={c.Race} class={c.Class} level={c.Level} xp={c.Xp} " +
                   $"cap={CharacterApi.LevelCap()}");
            if (!c.Confirmed) { r.W("character not created yet - press K to create one, then run tw_selftest again"); return; }

            r.Check(c.SkillsSeeded, "starting skills applied");
            // KnownTo is enumerated once with Count just to get the number. Empty spell-bar slots
            // are printed as "-".
            int known = SpellEngine.KnownTo(c).Count();
            SpellEngine.SpendablePicks(c, out int cantrips, out int spells);
            r.Info($"known spells {known}, pending picks: {cantrips} cantrips / {spells} spells, " +
                   $"bar: {string.Join(",", c.SpellBar.Select(x => x ?? "-").ToArray())}");

            var p = Player.m_localPlayer;
            if (p != null)
            {
                r.Info($"armor {CharacterApi.WornArmorCategory(p)} proficient={CharacterApi.IsArmorProficient(p)}  " +
                       $"maxHP {p.GetMaxHealth():0} carry {p.GetMaxCarryWeight():0}");
                var active = FeatureRegistry.ActiveFor(c).ToList();
                r.Info("keys: " + (active.Count == 0 ? "(none for this class/race)"
                    : string.Join(", ", active.Select(a => a.Key + "=" + a.Name + " [" + a.UsesText + "]").ToArray())));
                // Groups the active features by Key, and any key used by two or more of them fails
                // the check. For example, two features bound to the same key are listed under
                // dupes.
                var dupes = active.GroupBy(a => a.Key).Where(g => g.Count() > 1).Select(g => g.Key.ToString()).ToList();
                r.Check(dupes.Count == 0, "one active feature per key" + (dupes.Count > 0 ? " (dupes: " + string.Join(",", dupes) + ")" : ""));
            }
            // The spell-point line appears only for a class and level whose maximum is above zero.
            if (SpellPoints.MaxFor(c.Class, c.Level) > 0)
                r.Info($"spell points: {SpellPoints.Current(c)}/{SpellPoints.MaxFor(c.Class, c.Level)}");
        }

        private static void ScalingCheck(Report r)
        {
            // The curve must start within 0.01 of 1.0 at level 1, and level 20 must be strictly
            // above level 5. Other values are printed but not checked.
            r.Check(Math.Abs(Scaling.TierAt(1) - 1f) < 0.01f && Scaling.TierAt(20) > Scaling.TierAt(5),
                $"tier curve 1.0 -> {Scaling.TierAt(5):0.00} (L5) -> {Scaling.TierAt(20):0.00} (L20)");
            r.Info($"skill floor {Scaling.Floor:0.00}, variance {Scaling.Variance:0.00}, power/dice point " +
                   $"{Scaling.PowerPerDicePoint:0.0}");
        }

        /// <summary>
        /// The \b anchors keep the pattern from matching dice notation embedded inside longer
        /// words. One compiled instance is shared by the spell and feature checks.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Dice =
            new System.Text.RegularExpressions.Regex(@"\b\d+d\d+\b", System.Text.RegularExpressions.RegexOptions.Compiled);
    }

    // Server customisation: anything that must be uniform across players is marked admin-only
    // (ConfigurationManagerAttributes with IsAdminOnly) so the server controls its value.
    internal static class ServerConfig
    {
        // True when the server controls this entry's value.
        internal static bool IsEnforced(ConfigEntryBase entry) =>
            entry?.Description?.Tags != null
            && entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly);

        // The serialized value with its backslashes and line breaks escaped, so a multi-line value survives being
        // shipped in a newline separated list.
        internal static string Value(ConfigEntryBase entry) =>
            entry.GetSerializedValue().Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
    }
}
