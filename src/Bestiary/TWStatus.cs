/*
 * Turns the five creature status effects, kept as data rows, into game assets in two steps.
 * AddLocalization files each row's display name under its Loc key and its tooltip under Loc plus
 * "_tip". RegisterAll builds a ScriptableObject of each row's Type and points m_name and m_tooltip
 * at those same keys with a leading "$". The public hashes are taken from the same strings as the
 * rows' Name fields. The internal overloads accept any Def list and a label for the log line.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using FennoTia.Core;
using FennoTia.Spells;
using UnityEngine;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// The creature status effects of the forest and plains creatures: Rally, Charmed, Rooted,
    /// Drained and BloodDrain. Each is added with AddStatusEffect(hash, reset, 0, seconds).
    /// </summary>
    public static class TWStatus
    {
        /// <summary>One effect: its name (the ObjectDB key), class, text, default time and icon.</summary>
        internal sealed class Def
        {
            public string Name;
            public Type Type;
            public string Loc;
            public string English;
            public string Tip;
            public float Ttl;
            /// <summary>A vanilla item whose icon the effect shows.</summary>
            public string Icon;
            /// <summary>
            /// A hidden effect gets no icon; no row below sets this, so it stays false.
            /// </summary>
            public bool Hidden;
        }

        /// <summary>
        /// Each hash is of the same string as a Def Name below; renaming one without the other
        /// leaves the hash pointing at no registered effect.
        /// </summary>
        public static readonly int RallyHash = "SE_TW_Rally".GetStableHashCode();
        public static readonly int CharmedHash = "SE_TW_Charmed".GetStableHashCode();
        public static readonly int RootedHash = "SE_TW_Rooted".GetStableHashCode();
        /// <summary>Lesser Restoration removes this name.</summary>
        public static readonly int DrainedHash = "SE_TW_Drained".GetStableHashCode();
        /// <summary>Lesser Restoration removes this name.</summary>
        public static readonly int BloodDrainHash = "SE_TW_BloodDrain".GetStableHashCode();

        private static readonly List<Def> Defs = new List<Def>
        {
            new Def { Name = "SE_TW_Rally", Type = typeof(SE_TW_Rally), Loc = "tw_se_rally", English = "Rallied",
                      Tip = "The captain's shout: deals more damage.", Ttl = 8f, Icon = "WolfFang" },
            new Def { Name = "SE_TW_Charmed", Type = typeof(SE_TW_Charmed), Loc = "tw_se_charmed", English = "Charmed",
                      Tip = "Beguiled by a dryad: moves slower.", Ttl = 3f, Icon = "Feathers" },
            new Def { Name = "SE_TW_Rooted", Type = typeof(SE_TW_Rooted), Loc = "tw_se_rooted", English = "Rooted",
                      Tip = "Held fast: can barely move.", Ttl = 1.5f, Icon = "Wood" },
            new Def { Name = "SE_TW_Drained", Type = typeof(SE_TW_Drained), Loc = "tw_se_drained", English = "Drained",
                      Tip = "Life force drained: lower max HP until a long rest.", Ttl = 0f, Icon = "WitheredBone" },
            new Def { Name = "SE_TW_BloodDrain", Type = typeof(SE_TW_BloodDrain), Loc = "tw_se_blood_drain", English = "Blood Drain",
                      Tip = "Losing blood: damage over time, ignores armor.", Ttl = 4f, Icon = "Bloodbag" },
        };

        public static void AddLocalization() => AddLocalization(Defs);

        public static void RegisterAll() => RegisterAll(Defs, "creature");

        internal static void AddLocalization(List<Def> defs)
        {
            Dictionary<string, string> loc = new Dictionary<string, string>();
            foreach (Def d in defs)
            {
                // Rows sharing a Loc key overwrite each other here, and the later row's text wins.
                loc[d.Loc] = d.English;
                loc[d.Loc + "_tip"] = d.Tip;
            }
            TWLoc.Add(loc);
        }

        /// <summary>
        /// Creates each effect and registers it with ObjectDB through Jotunn. Each one has its own
        /// try, so one failing type does not stop the rest.
        /// </summary>
        internal static void RegisterAll(List<Def> defs, string what)
        {
            int registered = 0;
            foreach (Def d in defs)
            {
                try
                {
                    StatusEffect se = (StatusEffect)ScriptableObject.CreateInstance(d.Type);
                    se.name = d.Name;
                    // The "$" marks a localization token, so the text shown is whatever
                    // AddLocalization filed under this key.
                    se.m_name = "$" + d.Loc;
                    se.m_tooltip = "$" + d.Loc + "_tip";
                    se.m_ttl = d.Ttl;
                    se.m_hidden = d.Hidden;
                    // Empty start and stop messages keep the effect from posting text when it
                    // begins or ends.
                    se.m_startMessage = "";
                    se.m_stopMessage = "";
                    // Icons are looked up by a vanilla item name, for example "Wood" for Rooted.
                    if (!d.Hidden) se.m_icon = SpellEngine.IconByName(d.Icon);
                    // Only effects Jotunn accepts are counted. A false return or a thrown
                    // exception leaves one out, so the summary below reads, for example, 4/5.
                    if (ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false))) registered++;
                    else TWLog.Warn("[Bestiary] ItemManager.AddStatusEffect(" + d.Name + ") returned false");
                }
                catch (Exception e)
                {
                    TWLog.Error("[Bestiary] creating status effect " + d.Name + " failed: " + e);
                }
            }
            TWLog.Info("[Bestiary] registered " + registered + "/" + defs.Count + " " + what + " status effects");
        }
    }
}
