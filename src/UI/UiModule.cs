/*
 * Wires the character sheet and HUD into the game once per process: Init sets up config and input,
 * subscribes to the GUI and character events, registers the tw_sheet console command and creates
 * the runner, unless the host is headless or in batch mode. A character change only marks the
 * sheet and HUD dirty, while a level-up posts a run of top-left feed notices built from class,
 * slot, spell and pick data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using FennoTia.Core;
using FennoTia.Features;
using FennoTia.Spells;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FennoTia.UI;

// -------------------------------------------------------------------------
// UiModule — the public surface into FennoTia.UI: one Init that wires the
// UI to the character events, and one console command to open the sheet.
// -------------------------------------------------------------------------
public static class UiModule
{
    private static bool _inited;

    public static void Init()
    {
        if (_inited)
            return;
        // The flag is set before the headless check, so on a headless host every later call also
        // returns at once instead of testing again.
        _inited = true;

        if (Application.isBatchMode || GUIManager.IsHeadless())
        {
            TWLog.Info("[UI] headless / batch mode: UI skipped");
            return;
        }

        UiConfig.Init();
        UiInput.Register();

        GUIManager.OnCustomGUIAvailable += OnGuiAvailable;
        CharacterApi.OnChanged += OnCharacterChanged;
        CharacterApi.OnLevelUp += OnLevelUp;

        CommandManager.Instance.AddConsoleCommand(new SheetCommand());
        UiRunner.Create();
    }

    // Tear down the session-scoped UI.
    private static void OnGuiAvailable()
    {
        // Each time the custom GUI becomes available, the radial menu, sheet and wild-shape picker
        // from before are torn down.
        SpellRadial.Destroy();
        CharacterSheet.Destroy();
        WildShapePicker.Close();
    }

    private static void OnCharacterChanged()
    {
        CharacterSheet.MarkDirty();
        TwHud.MarkDirty();
    }

    // -----------------------------------------------------------------
    // Console command — opens the character sheet.
    // -----------------------------------------------------------------
    private sealed class SheetCommand : ConsoleCommand
    {
        public override string Name => "tw_sheet";
        public override string Help => "Open the Icewindheim character sheet (it opens when the console is closed).";

        public override void Run(string[] args, Terminal context)
        {
            // Both the player object and the character record must exist; otherwise only a console
            // message is written.
            if (Player.m_localPlayer == null || CharacterApi.Local == null)
            {
                context?.AddString("No character is loaded yet.");
                return;
            }
            UiController.RequestOpen();
            context?.AddString("The character sheet opens as soon as the console is closed.");
        }
    }

    // -----------------------------------------------------------------
    // Level-up notice — the new features, the new spell slot levels and the
    // spells they unlock, then reminders for unspent ability points and
    // spell picks.
    // -----------------------------------------------------------------
    private static void OnLevelUp(int oldLevel, int newLevel)
    {
        try
        {
            // Everything runs inside one try, so a failing lookup logs an error and skips the
            // remaining notices instead of throwing out of the level-up event.
            CharacterRecord rec = CharacterApi.Local;
            if (rec == null)
                return;

            List<string> features = UiText.NewFeatureNames(CharacterApi.GetClassDef(rec.Class), oldLevel, newLevel);
            if (features.Count > 0)
                foreach (string line in WrapList("New: ", features, 44, 3))
                    UiApi.Notify(line);

            // Only a rise in the highest slot level posts anything: one line for the new level,
            // then one per unlock gained between the old and new slot levels among the spells the
            // character knows.
            int oldSlots = SlotTables.HighestSlotLevel(rec.Class, oldLevel);
            int newSlots = SlotTables.HighestSlotLevel(rec.Class, newLevel);
            if (newSlots > oldSlots)
            {
                UiApi.Notify("New: " + SpellPoints.Ordinal(newSlots) + "-level spells");
                foreach (SpellUnlock u in SpellUnlocks.GainedBetween(SpellEngine.KnownTo(rec).Select(s => s.Id), oldSlots, newSlots))
                    UiApi.Notify(UiText.SpellName(u.SpellId) + ": " + u.Text);
            }

            if (rec.PendingAsi > 0)
                UiApi.Notify("Press " + UiInput.SheetKeyLabel() + " to spend " + rec.PendingAsi + " ability point" + (rec.PendingAsi == 1 ? "" : "s"));

            int spells = 0, cantrips = 0;
            // A failing count is swallowed and leaves both at zero, so no pick reminder appears.
            try { SpellEngine.SpendablePicks(rec, out cantrips, out spells); } catch { }
            if (spells + cantrips > 0)
                UiApi.Notify("Press " + UiInput.SheetKeyLabel() + " to learn " + SpellPickData.Describe(new PickCount(cantrips, spells)));
            TwHud.MarkDirty();
        }
        catch (Exception e) { TWLog.Error("[UI] level-up notice failed: " + e.Message); }
    }

    // Split a name list into chat lines <= maxChars long and at most maxLines
    // lines. `prefix` goes on the first line; names past the last line are
    // dropped.
    internal static List<string> WrapList(string prefix, List<string> items, int maxChars, int maxLines)
    {
        // With prefix "New: ", maxChars 10 and names Alpha, Beta, Gamma: "New: Alpha, " is 12 long
        // but stays, since no line is flushed until its trimmed text outgrows the trimmed prefix;
        // "Beta, " overflows, flushing "New: Alpha,"; "Gamma" overflows "Beta, " likewise; the
        // result is "New: Alpha,", "Beta,", "Gamma".
        List<string> lines = new List<string>();
        string line = prefix;
        for (int i = 0; i < items.Count; i++)
        {
            string piece = items[i] + (i < items.Count - 1 ? ", " : "");
            if (line.Length + piece.Length > maxChars && line.Length > 0 && line.Trim().Length > prefix.Trim().Length)
            {
                lines.Add(line.TrimEnd());
                line = "";
                // Reaching maxLines returns at once, dropping the current name and every later
                // one.
                if (lines.Count >= maxLines)
                    return lines;
            }
            line += piece;
        }
        if (line.Trim().Length > 0 && lines.Count < maxLines)
            lines.Add(line.TrimEnd());
        return lines;
    }
}
