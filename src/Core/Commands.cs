/*
 * Registers the Core console commands with Jotunn's CommandManager: tw_armor, whose handler Armor
 * returns the text to print, and tw_equipment, which calls EquipmentGuide.Export. Armor either
 * prints the whole classification table or reports the local player's worn armor and proficiency,
 * which needs a loaded player and a confirmed character.
 */
using System;
using System.Collections.Generic;
using FennoTia.Effects;
using Jotunn.Managers;

namespace FennoTia.Core
{
    /// <summary>The Core console commands (no devcommands needed): tw_armor [all] and tw_equipment.</summary>
    public static class Commands
    {
        public static void Register()
        {
            // A failure while adding a command is logged, not thrown; if the first add fails,
            // tw_equipment is never added.
            try
            {
                CommandManager.Instance.AddConsoleCommand(new TwCommand("tw_armor",
                    "Your outfit's armor category and proficiency; 'tw_armor all' prints the armor classification table.",
                    false, Armor, () => new List<string> { "all" }));
                CommandManager.Instance.AddConsoleCommand(new TwCommand("tw_equipment",
                    "Write the Markdown equipment guide (armor and weapon proficiency by class) beside the BepInEx logs.",
                    false, args => EquipmentGuide.Export()));
            }
            catch (Exception e) { TWLog.Error("[Core] command registration failed: " + e); }
        }

        internal static string Armor(string[] args)
        {
            // 'all' matches in any case, so 'ALL' works too; any other argument falls through to
            // the player report.
            if (args != null && args.Length > 0 && string.Equals(args[0], "all", StringComparison.OrdinalIgnoreCase))
            {
                // The table is built from the ObjectDB items, which are empty until a world has
                // loaded.
                if (ObjectDB.instance == null || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0)
                    return "Equipment is not loaded yet. Enter a world first.";
                return ArmorClassifier.DumpTable();
            }
            Player p = Player.m_localPlayer;
            if (p == null) return "No player is loaded yet.";
            ArmorCategory worn = CharacterApi.WornArmorCategory(p);
            CharacterRecord r = CharacterApi.Local;
            // Proficiency depends on the class, so without a confirmed record only the worn
            // category is reported.
            if (r == null || !r.Confirmed)
                return "Armor: " + worn + ". No confirmed character, so no armor penalties apply.";
            ClassDef def = ClassData.Get(r.Class);
            bool proficient = CharacterApi.IsArmorProficient(p);
            string text = "Armor: " + worn + " (chest " + ArmorClassifier.Classify(p.m_chestItem) +
                          ", legs " + ArmorClassifier.Classify(p.m_legItem) + "). " + r.Class + ": " +
                          (proficient ? "proficient." : "NOT proficient: attacks and dodges cost more stamina" +
                          (def != null && def.Caster != CasterType.None ? " and your spells are weaker." : "."));
            if (def != null && def.NoMetalArmor) text += " Metal armor and shields count as non-proficient for a " + r.Class + ".";
            return text;
        }
    }
}
