/*
 * Builds a Markdown guide to which classes are proficient with each piece of gear and writes it
 * into the BepInEx root folder. Export walks the loaded item catalog, keeping armor, weapons and
 * held tools that have icons. It turns each into an EquipmentRow, using ArmorClassifier for the
 * category and metal flag. Render sorts the rows, writes fixed explanatory sections plus class and
 * skill tables, and hands armor and non-armor rows to AppendTable. Classes decides proficiency per
 * row from ClassData and the armor and skill rules, and is reused for the per-skill summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using FennoTia.Effects;
using FennoTia.Rules;
using UnityEngine;

namespace FennoTia.Core
{
    /// <summary>
    /// One catalog item as the guide sees it; SkillLabel, when set, replaces the skill name in
    /// weapon tables.
    /// </summary>
    internal sealed class EquipmentRow
    {
        internal string Name;
        internal string Prefab;
        internal ItemDrop.ItemData.ItemType Type;
        internal Skills.SkillType Skill;
        internal string SkillLabel;
        internal ArmorCategory Category;
        internal bool Metal;
    }

    internal static class EquipmentGuide
    {
        /// <summary>
        /// An armor row passes the metal check unless the class bans metal and the item is flagged
        /// metal and is not a Shoulder item. Chest and legs also need category proficiency, and
        /// shields need the shield flag. Helmets and Shoulder items face only the metal check,
        /// while other rows use weapon-skill proficiency. Names are sorted ordinally.
        /// </summary>
        internal static string Classes(EquipmentRow row)
        {
            var names = ClassData.Defs.Values.Where(c =>
                EquipmentTags.IsArmor(row.Type)
                    ? (!c.NoMetalArmor || !row.Metal || row.Type == ItemDrop.ItemData.ItemType.Shoulder) &&
                      (row.Type != ItemDrop.ItemData.ItemType.Chest || ArmorRules.IsProficient(c.Armor, row.Category)) &&
                      (row.Type != ItemDrop.ItemData.ItemType.Legs || ArmorRules.IsProficient(c.Armor, row.Category)) &&
                      (row.Type != ItemDrop.ItemData.ItemType.Shield || (c.Armor & ArmorProf.Shields) != 0)
                    : StatEffects.IsSkillProficient(c, row.Skill))
                .Select(c => c.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            // A list matching every class collapses to "All classes"; no match gives an empty
            // cell.
            return names.Length == ClassData.Defs.Count ? "All classes" : string.Join(", ", names);
        }

        internal static string Render(IEnumerable<EquipmentRow> source, string provenance)
        {
            // Case-insensitive name order with an ordinal prefab tiebreak keeps the output order
            // stable between exports.
            var rows = source
                .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Prefab, StringComparer.Ordinal).ToArray();
            var b = new StringBuilder("# Icewindheim equipment guide\n\n");
            b.AppendLine(provenance + "\n");
            b.AppendLine("## How equipment works\n");
            b.AppendLine("Every class can equip every item. The class lists below show " +
                "**proficiency**, meaning use without the mod's proficiency penalties. Weapon " +
                "skills outside the class weapon list (magic, tools and thrown bombs, for example) " +
                "are unrestricted.\n");
            b.AppendLine("With default settings, a non-proficient weapon deals 75% damage and " +
                "earns 50% weapon-skill XP. Non-proficient armor increases stamina costs by 25%. " +
                "A caster's non-proficient armor gives about 64% of their proficient spell power " +
                "(0.70 / 1.10 after calibration). Servers can tune these values.\n");
            b.AppendLine("Your **heaviest chest or leg piece** sets your worn armor category. " +
                "Robes/clothing need no armor training. Helmets and capes do not change that " +
                "category; shields require shield proficiency separately. A helmet can therefore " +
                "say Headgear while a chest piece says Heavy.\n");
            b.AppendLine("**Metal / Non-metal in this guide is the mod's Druid metal flag**, determined by " +
                "prefab-name keywords, not recipe ingredients. By default a Druid loses armor " +
                "proficiency if a flagged metal chest, legs, helmet or shield is equipped. A cape or " +
                "weapon never triggers this restriction. For example, wolf armor and the " +
                "serpent-scale shield are Non-metal under the default rule even though their " +
                "recipes use metal. Cosmetic clothing with jewelry can also be Non-metal.\n");
            b.AppendLine("Each row describes that item on its own. Your other equipped items can " +
                "still make the whole outfit non-proficient. ArmorFit/Categories, Core/" +
                "ArmorOverrides and ArmorFit/DruidMetalKeywords can change these results; the " +
                "in-game description and `tw_equipment` export use the current server values. " +
                "Armor proficiency does not guarantee class features: Monk and Barbarian unarmored bonuses, for example, have their own outfit requirements.\n");
            b.AppendLine("## Class armor proficiency\n\n| Class | Armor training | Shields | Metal restriction |\n|---|---|---|---|");
            foreach (var c in ClassData.Defs.Values.OrderBy(c => c.Name, StringComparer.Ordinal))
            {
                // Only the three trained categories are listed; a class with none shows as
                // robes/clothing only.
                var armor = new[] { ArmorCategory.Light, ArmorCategory.Medium, ArmorCategory.Heavy }
                    .Where(a => ArmorRules.IsProficient(c.Armor, a));
                var training = string.Join(", ", armor);
                b.AppendLine("| " + c.Name + " | " +
                    (training.Length == 0 ? "Robes/clothing only" : training + "; plus robes/clothing") + " | " +
                    ((c.Armor & ArmorProf.Shields) != 0 ? "Yes" : "No") + " | " +
                    (c.NoMetalArmor ? "Non-metal armor and shields" : "None") + " |");
            }
            b.AppendLine("\n## Weapon proficiency by skill\n\n| Skill | Proficient classes |\n|---|---|");
            foreach (var skill in ClassData.AllWeaponSkills.OrderBy(s => s.ToString(), StringComparer.Ordinal))
            {
                // A synthetic one-handed weapon row sends Classes down the skill-proficiency
                // branch for each weapon skill.
                var sample = new EquipmentRow { Skill = skill, Type = ItemDrop.ItemData.ItemType.OneHandedWeapon };
                b.AppendLine("| " + skill + " | " + Classes(sample) + " |");
            }
            b.AppendLine("\nMagic and tool skills are unrestricted. Fists and claw weapons use Unarmed; " +
                "maces and sledges use Clubs; atgeirs use Polearms. A Druid may use metal weapons.\n");
            b.AppendLine("## Staff melee and Shillelagh\n");
            b.AppendLine("All seven Icewindheim focus staves (Wood, Finewood, Barkwood, Silver, Blackmetal, Yggdrasil and Ashwood) cast the selected mod spell with primary attack. Secondary attack, bound to **middle mouse** by default, performs a normal Club swing. It uses the vanilla Club's base damage, quality damage growth, stamina cost and animation, with no eitr or health cost. Every class is proficient with Clubs. Higher-tier focuses improve casting; they do not gain a higher melee damage tier.\n");
            b.AppendLine("Vanilla magic staves receive the same secondary swing only when they have no existing secondary attack. Their primary spells retain their original magic skill, damage and costs. An existing secondary action is preserved.\n");
            b.AppendLine("Cast **Shillelagh** to enchant melee hits from a Club or these swinging staves while the buff lasts. Those hits receive its blunt power bonus and use MAG in place of STR for the stat damage multiplier. "
                + "It does not enhance staff projectiles or other spell attacks, and does not teach Shillelagh to a class that cannot learn it.\n");
            // Armor rows go into one table and all others into the second, so each row appears
            // exactly once.
            AppendTable(b, "Armor and shields", rows.Where(r => EquipmentTags.IsArmor(r.Type)), true);
            AppendTable(b, "Weapons and held tools", rows.Where(r => !EquipmentTags.IsArmor(r.Type)), false);
            b.AppendLine("## Check your own game\n");
            b.AppendLine("Hover an armor item to see its current armor type and Druid metal flag. "
                + "`tw_armor` shows your whole outfit's category and proficiency; `tw_armor all` "
                + "prints the armor classification table. `tw_equipment` writes a fresh Markdown "
                + "guide beside the BepInEx logs, using the loaded item catalog and server "
                + "settings. No devcommands are needed.\n");
            return b.ToString();
        }

        /// <summary>
        /// Escapes pipes and flattens line breaks so a value cannot split a Markdown table row;
        /// null becomes empty. Example: A|B becomes A\|B.
        /// </summary>
        private static string Cell(string text)
        {
            return (text ?? "").Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");
        }

        private static void AppendTable(StringBuilder b, string title, IEnumerable<EquipmentRow> rows, bool armor)
        {
            b.AppendLine("## " + title + "\n");
            b.AppendLine("| Item | Prefab | " + (armor ? "Armor type / slot" : "Skill") +
                " | Metal flag | Proficient classes |\n|---|---|---|---|---|");
            foreach (var row in rows)
            {
                // Prefab names are wrapped in backticks. The armor column comes from TypeLabel and
                // the other from SkillLabel or the skill enum name; Export rows always show the
                // enum name, since SkillLabel is left unset.
                b.AppendLine("| " + Cell(row.Name) + " | `" + Cell(row.Prefab) + "` | " +
                    (armor ? EquipmentTags.TypeLabel(row.Type, row.Category) : Cell(row.SkillLabel ?? row.Skill.ToString())) +
                    " | " + (row.Metal ? "Metal" : "Non-metal") + " | " + Classes(row) + " |");
            }
            b.AppendLine();
        }

        internal static string Export()
        {
            // Before a world loads there is no item catalog, so a message is returned and nothing
            // is written.
            if (ObjectDB.instance?.m_items == null) return "Equipment is not loaded yet. Enter a world first.";
            var rows = new List<EquipmentRow>();
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                var shared = prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                // Items without icons are skipped.
                if (shared == null || shared.m_icons == null || shared.m_icons.Length == 0) continue;
                var type = shared.m_itemType;
                // Armor plus weapon, tool, torch and bow types count as gear; every other item
                // type is left out.
                var gear = EquipmentTags.IsArmor(type) ||
                    type == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                    type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                    type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft ||
                    type == ItemDrop.ItemData.ItemType.Tool ||
                    type == ItemDrop.ItemData.ItemType.Torch ||
                    type == ItemDrop.ItemData.ItemType.Bow;
                if (!gear) continue;
                rows.Add(new EquipmentRow {
                    Name = Localization.instance.Localize(shared.m_name), Prefab = prefab.name,
                    Type = type, Skill = shared.m_skillType,
                    Category = ArmorClassifier.ClassifyPrefab(prefab.name, shared),
                    Metal = ArmorClassifier.IsMetalPrefab(prefab.name) });
            }
            // Overwrites the file on each export, writing UTF-8 without a byte-order mark.
            var path = Path.Combine(Paths.BepInExRootPath, "Icewindheim-equipment.md");
            File.WriteAllText(path, Render(rows,
                "Loaded-game catalog for Icewindheim 0.2.0. Class and metal columns use the current configuration."),
                new UTF8Encoding(false));
            return "Equipment guide written: " + path + " (" + rows.Count + " items).";
        }
    }
}
