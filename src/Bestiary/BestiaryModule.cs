/*
 * Starts the Bestiary module in a fixed sequence. First it binds config and adds localization.
 * Then it defines the creature catalog and hooks creature building. Next it registers the console
 * commands and swamp hooks. Finally it subscribes loot drops to character deaths and clearing
 * Drained to long rests.
 */
using System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using FennoTia.Core;

namespace FennoTia.Bestiary
{
    // The Bestiary module's entry point.
    public static class BestiaryModule
    {
        public static void Init()
        {
            Cfg.Bind();
            BossConfig.Init();
            SwampCfg.Bind();
            TWStatus.AddLocalization();
            SwampStatus.AddLocalization();
            ScrollItem.AddLocalization();
            PotionItem.AddLocalization();
            Npcs.Cultists.AddLocalization();
            Catalog.Define();
            Npcs.Bandits.AddLocalization();
            CreatureBuilder.Hook();
            CommandManager.Instance.AddConsoleCommand(new BestiaryCommand());
            LootCommands.Register();
            SwampHooks.Register();
            // Each event subscription is wrapped on its own. If one fails, it logs a warning
            // naming the feature that is lost, and the rest of Init still completes.
            try
            {
                DamagePipeline.OnCharacterDied += LootTables.OnDied;
            }
            catch (Exception ex)
            {
                TWLog.Warn("[Bestiary] could not hook DamagePipeline.OnCharacterDied (no creature scroll/potion drops): " + ex.Message);
            }
            try
            {
                CharacterApi.OnLongRest += TWDrain.OnLongRest;
            }
            catch (Exception ex)
            {
                TWLog.Warn("[Bestiary] could not hook CharacterApi.OnLongRest (Drained will not clear on rest): " + ex.Message);
            }
            TWLog.Info($"[Bestiary] {Catalog.All.Count} creatures defined; registration happens at the first menu start");
        }

    }
}

namespace FennoTia.Bestiary
{
    /// <summary>
    /// A static hub that lets other code react when a scroll is read. Only RaiseScrollRead fires
    /// the event.
    /// </summary>
    public static class Loot
    {
        /// <summary>Raised when a scroll is read, with its spell id.</summary>
        public static event Action<string> OnScrollRead;
        /// <summary>
        /// The handler is copied to a local before the null check, so an unsubscribe between the
        /// check and the call cannot leave it null.
        /// </summary>
        internal static void RaiseScrollRead(string spellId) { Action<string> h = OnScrollRead; if (h != null) h(spellId); }
    }
}
