/*
 * Plugin entry point: Awake first copies an older config file into place, reloading Config when a
 * copy happened. It then puts the logger and config into shared static holders and runs six module
 * initialisers in a fixed order, each one isolated. Harmony patches are applied class by class,
 * and the ok and failed counts are handed to ServerCheck. OnDestroy removes those patches under
 * the same Harmony id.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using FennoTia.Bestiary;
using FennoTia.Core;
using FennoTia.Features;
using FennoTia.Spells;
using FennoTia.UI;

namespace FennoTia
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public class FennoTiaPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "telrivik.icewindheim";
        public const string PluginName = "Icewindheim";
        public const string PluginVersion = "0.2.0";

        internal static FennoTiaPlugin Instance;

        private Harmony _harmony;

        private void Awake()
        {
            if (ConfigFileMigration.CopyLegacy(Paths.ConfigPath))
            {
                // Reload re-reads the file so the copied values are in Config before any module
                // reads it through TWConfig.File.
                Config.Reload();
                Logger.LogInfo("[Config] copied telrivik.fennotia.cfg to telrivik.icewindheim.cfg");
            }
            // These three assignments must come before the Init calls, since modules may use
            // Instance, TWLog or TWConfig while initialising.
            Instance = this;
            TWLog.Source = Logger;
            TWConfig.File = Config;

            TWLog.Info("Icewindheim " + PluginVersion + " starting (Jotunn " +
                       Jotunn.Main.Version + ")");

            Init("Faith", Faith.Register);
            Init("Core", CoreModule.Init);
            Init("Spells", SpellsModule.Init);
            Init("Features", FeaturesModule.Init);
            Init("UI", UiModule.Init);
            Init("Bestiary", BestiaryModule.Init);

            // Using PluginGuid as the Harmony id lets UnpatchAll(_harmony.Id) in OnDestroy remove only this
            // plugin's patches.
            _harmony = new Harmony(PluginGuid);
            // Patching runs only after every module's Init has been attempted, including any that
            // failed.
            PatchEachClass(_harmony, typeof(FennoTiaPlugin).Assembly);
            TWLog.Info("Icewindheim Awake complete");
        }

        /// <summary>Patch each [HarmonyPatch] class individually, so that one failing
        /// patch class does not keep the others from being applied.</summary>
        private static void PatchEachClass(Harmony harmony, Assembly asm)
        {
            int ok = 0;
            int skipped = 0;
            List<string> failed = new List<string>();
            foreach (Type type in AccessTools.GetTypesFromAssembly(asm))
            {
                // Lib.Harmony 2.4 gives an empty list, not null, for a type without patch attributes.
                if (!type.IsDefined(typeof(HarmonyAttribute), true)) continue;
                try
                {
                    List<MethodInfo> applied = harmony.CreateClassProcessor(type).Patch();
                    // A null result is passed over without being counted as ok, skipped or failed.
                    if (applied == null)
                    {
                        continue;
                    }
                    if (applied.Count == 0)
                    {
                        // Prepare() returned false: not a failure.
                        skipped++;
                        TWLog.Info("[Harmony] patch class " + type.FullName + " skipped (Prepare returned false)");
                    }
                    else
                    {
                        ok++;
                    }
                }
                catch (Exception e)
                {
                    failed.Add(type.FullName);
                    TWLog.Error($"[Harmony] patch class {type.FullName} FAILED to apply: {e}");
                }
            }
            // Example: 5 ok, 1 failed and 0 skipped gives "[Harmony] patch classes: 5 ok / 1
            // failed"; the skipped part is appended only when the count is above zero.
            string summary = $"[Harmony] patch classes: {ok} ok / {failed.Count} failed" +
                             (skipped > 0 ? $" / {skipped} skipped (Prepare)" : "");
            // Skipped classes are not reported to ServerCheck, only ok and failed counts.
            ServerCheck.PatchesOk = ok;
            ServerCheck.PatchesFailed = failed.Count;
            if (failed.Count == 0) { TWLog.Info(summary); }
            else { TWLog.Error(summary + " - failed: " + string.Join(", ", failed)); }
        }

        /// <summary>Isolate each module: one failing Register must not abort the whole Awake.</summary>
        private static void Init(string name, Action init)
        {
            try
            {
                // A throw is logged with the full exception and Awake moves on to the next module;
                // work the module did before throwing is not undone.
                init();
                TWLog.Info("[" + name + "] initialised");
            }
            catch (Exception e)
            {
                TWLog.Error($"[{name}] init failed: {e}");
            }
        }

        private void OnDestroy()
        {
            // The null check covers the case where Awake stopped before the Harmony instance was
            // created.
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}
