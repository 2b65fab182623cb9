using System;
using System.Collections.Generic;
using FennoTia.Core;
using FennoTia.Spells;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FennoTia.Features
{
    /// <summary>
    /// The status effects the feature tiles turn on and the passives read: Rage, Reckless Attack,
    /// Action Surge, Divine Smite and Aura of Protection. Each is registered once with the game
    /// (Jotunn custom status effects, so ObjectDB knows them by name hash) and found on a
    /// character by its hash.
    /// </summary>
    internal static class FeatureStatus
    {
        public const string Rage = "SE_TWF_Rage", Reckless = "SE_TWF_Reckless", Surge = "SE_TWF_Surge",
            Smite = "SE_TWF_Smite", Aura = "SE_TWF_Aura";

        public static readonly int H_Rage = Rage.GetStableHashCode();
        public static readonly int H_Reckless = Reckless.GetStableHashCode();
        public static readonly int H_Surge = Surge.GetStableHashCode();
        public static readonly int H_Smite = Smite.GetStableHashCode();
        public static readonly int H_Aura = Aura.GetStableHashCode();

        private sealed class Def
        {
            public string Name, Loc, English, Tip, Icon;
            public Type Type;
        }

        private static readonly Def[] Defs =
        {
            new Def { Name = Rage, Type = typeof(SE_TWF_Rage), Loc = "tw_se_rage", English = "Rage", Icon = "TrophyBoar",
                      Tip = "More melee damage, less physical damage taken." },
            new Def { Name = Reckless, Type = typeof(StatusEffect), Loc = "tw_se_reckless", English = "Reckless Attack", Icon = "AxeBronze",
                      Tip = "More melee damage dealt, more damage taken." },
            new Def { Name = Surge, Type = typeof(StatusEffect), Loc = "tw_se_surge", English = "Action Surge", Icon = "MeadStaminaMedium",
                      Tip = "Weapon hits deal much more damage." },
            new Def { Name = Smite, Type = typeof(StatusEffect), Loc = "tw_se_smite", English = "Divine Smite", Icon = "Thunderstone",
                      Tip = "Melee hits add radiant damage and stagger harder." },
            new Def { Name = Aura, Type = typeof(SE_TWF_Aura), Loc = "tw_se_aura", English = "Aura of Protection", Icon = "ShieldBanded",
                      Tip = "Takes less damage." },
        };

        private static bool _registered;
        private static readonly Dictionary<string, StatusEffect> Created = new Dictionary<string, StatusEffect>();

        public static bool Has(Character c, int hash) => SpellStatus.Has(c, hash);

        public static T Get<T>(Character c, int hash) where T : StatusEffect
        {
            SEMan sem = c != null ? c.GetSEMan() : null;
            return sem != null ? sem.GetStatusEffect(hash) as T : null;
        }

        /// <summary>Turns the effect on (or renews it) for <paramref name="seconds"/>; 0 lasts until
        /// removed. Null when the game does not know the effect.</summary>
        public static StatusEffect Apply(Character c, int hash, float seconds)
        {
            SEMan sem = c != null ? c.GetSEMan() : null;
            StatusEffect se = sem != null ? sem.AddStatusEffect(hash, true) : null;
            if (se != null) se.m_ttl = seconds;
            return se;
        }

        internal static void Register()
        {
            if (_registered) return;
            _registered = true;
            var loc = new Dictionary<string, string>();
            int registered = 0;
            foreach (Def d in Defs)
            {
                try
                {
                    StatusEffect se = (StatusEffect)ScriptableObject.CreateInstance(d.Type);
                    se.name = d.Name;
                    se.m_name = "$" + d.Loc;
                    se.m_tooltip = "$" + d.Loc + "_tip";
                    // The tiles set the duration as they turn an effect on.
                    se.m_ttl = 0f;
                    se.m_startMessage = "";
                    se.m_stopMessage = "";
                    Created[d.Name] = se;
                    loc[d.Loc] = d.English;
                    loc[d.Loc + "_tip"] = d.Tip;
                    if (ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false))) registered++;
                    else TWLog.Warn("[Features] ItemManager.AddStatusEffect(" + d.Name + ") returned false");
                }
                catch (Exception e)
                {
                    TWLog.Error("[Features] creating status effect " + d.Name + " failed: " + e);
                }
            }
            TWLoc.Add(loc);
            TWLog.Info("[Features] registered " + registered + "/" + Defs.Length + " status effects");
            // The icons are the items', so they are looked up once the items are registered.
            ItemManager.OnItemsRegistered += AssignIcons;
        }

        /// <summary>Gives each effect without an icon the icon of its item; re-running is harmless.</summary>
        private static void AssignIcons()
        {
            foreach (Def d in Defs)
                if (Created.TryGetValue(d.Name, out StatusEffect se) && se.m_icon == null) se.m_icon = SpellEngine.IconByName(d.Icon);
        }
    }
}
