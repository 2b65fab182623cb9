using System;
using System.Globalization;
using FennoTia.Core;
using FennoTia.Effects;

namespace FennoTia.Spells
{
    /// <summary>
    /// Mage Armor against the game and the config: the armour floor for a character's progression (the
    /// MageArmor* lists in SpellCfg, one entry per biome), the armour rule, the tooltip prose and the
    /// duration on the world clock.
    /// </summary>
    internal static class MageArmor
    {
        /// <summary>The vanilla day length, used while the world's EnvMan is not there.</summary>
        const float VanillaDayLengthSec = 1200f;

        /// <summary>In-game hours Mage Armor lasts (config MageArmorHours).</summary>
        internal static float Hours => SpellCfg.MageArmorHours != null ? SpellCfg.MageArmorHours.Value : 8f;

        /// <summary>Real seconds of one in-game day.</summary>
        internal static float DayLengthSec =>
            EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : VanillaDayLengthSec;

        internal static float DurationSeconds() => MageArmorRules.DurationSeconds(Hours, DayLengthSec);

        /// <summary>The world clock in seconds; false while there is no world.</summary>
        internal static bool TryWorldNow(out double now)
        {
            ZNet net = ZNet.instance;
            now = net != null ? net.GetTimeSeconds() : 0.0;
            return net != null;
        }

        /// <summary>Robes, leather or no armour: the heavier of chest and legs is at most Light.</summary>
        internal static bool ArmorAllows(Player p)
        {
            return p != null && ArmorClassifier.Worn(p) <= ArmorCategory.Light;
        }

        /// <summary>The floor for a player: the local record for the local player, the published class and
        /// level for anyone else; the skill is the player's own in the spell's column.</summary>
        internal static float Minimum(Player p)
        {
            if (p == null) return 0f;
            CharacterRecord r = p == Player.m_localPlayer ? CharacterApi.Local : null;
            if (r == null || !r.Confirmed)
                r = new CharacterRecord { Confirmed = true, Class = CharacterApi.ClassOf(p), Level = CharacterApi.LevelOf(p) };
            return Minimum(r, p.GetSkillLevel(SpellEngine.SkillTypeOf(SpellData.Find("mage_armor"))));
        }

        /// <summary>
        /// The biome is the last one whose starting level the character has reached. Its anchor is scaled from
        /// MageArmorSkillFloor at skill 0 up to the full anchor at skill 100, raised by MageArmorPerSpellLevel
        /// for each highest spell level above one, and never above that biome's heavy armour cap.
        /// Example: level 5 (anchor 33, cap 42), skill 50, 3rd-level spells: 33 x 0.8 x 1.06 = 27.98.
        /// </summary>
        internal static float Minimum(CharacterRecord r, float skill)
        {
            if (r == null) return 0f;
            float[] levels = List(SpellCfg.MageArmorBiomeLevels?.Value);
            float[] anchors = List(SpellCfg.MageArmorAnchors?.Value);
            float[] caps = List(SpellCfg.MageArmorCaps?.Value);
            if (anchors.Length == 0) return 0f;

            int biome = 0;
            for (int i = 0; i < levels.Length; i++)
                if (r.Level >= levels[i]) biome = i;
            float anchor = anchors[Math.Min(biome, anchors.Length - 1)];

            float floor = SpellCfg.MageArmorSkillFloor != null ? SpellCfg.MageArmorSkillFloor.Value : 0.6f;
            float perLevel = SpellCfg.MageArmorPerSpellLevel != null ? SpellCfg.MageArmorPerSpellLevel.Value : 0.03f;
            int above = Math.Max(0, CharacterApi.HighestSlotLevel(r) - 1);

            float minimum = anchor * SpellPower.SkillFactor(float.IsNaN(skill) ? 0f : skill, floor) * (1f + perLevel * above);
            if (caps.Length > 0) minimum = Math.Min(minimum, caps[Math.Min(biome, caps.Length - 1)]);
            return Math.Max(0f, minimum);
        }

        /// <summary>The tooltip and spell prose for a floor against the worn armour.</summary>
        internal static string Description(float minimum, float wornArmor, bool fits)
        {
            string text = string.Format(CultureInfo.InvariantCulture,
                "While you wear robes, leather or no armor, your armor counts as at least {0:0} (worn: {1:0}).",
                minimum, wornArmor);
            if (!fits) text += " Your armor is too heavy: Mage Armor needs robes, leather or no armor.";
            return text;
        }

        internal static string DurationText()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "Lasts {0:0.#} in-game hours ({1:0} s), on the world clock.", Hours, DurationSeconds());
        }

        /// <summary>A comma list of numbers; entries that are not numbers are skipped.</summary>
        static float[] List(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return new float[0];
            string[] parts = raw.Split(',');
            var values = new System.Collections.Generic.List<float>(parts.Length);
            foreach (string part in parts)
                if (float.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                    values.Add(v);
            return values.ToArray();
        }
    }
}
