/*
 * Turns a table of spell status-effect definitions into Valheim status effects and registers them
 * through Jotunn's ItemManager. RegisterAll also collects their localized names and tooltips, and
 * it must run first: it fills Created, which AssignIcons and GoodberryEffect both read later. The
 * remaining helpers act on a character's SEMan through the stable name hashes, and they pack
 * duration and save DC into the effect's skill level. RemoveByNonce, DispelLocal and the ZDO
 * counter in PassLegendary only touch characters whose network view this client owns. Failures are
 * caught and logged, so callers never see an exception from RegisterAll, Apply, RemoveLocal or
 * PassLegendary.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using FennoTia.Bestiary;
using FennoTia.Core;
using FennoTia.Features;
using UnityEngine;

namespace FennoTia.Spells
{
    /// <summary>Status-effect creation, registration, application, removal and the stable hash ids RPCs carry.</summary>
    internal static class SpellStatus
    {
        // Stable hashes referenced by name everywhere (server, clients, client RPC rebuilds).
        public static readonly int H_Bless          = "SE_TW_Bless".GetStableHashCode();
        public static readonly int H_ShieldOfFaith  = "SE_TW_ShieldOfFaith".GetStableHashCode();
        public static readonly int H_Barkskin       = "SE_TW_Barkskin".GetStableHashCode();
        public static readonly int H_Shield         = "SE_TW_Shield".GetStableHashCode();
        public static readonly int H_Light          = "SE_TW_Light".GetStableHashCode();
        public static readonly int H_Shillelagh     = "SE_TW_Shillelagh".GetStableHashCode();
        public static readonly int H_Rebuke         = "SE_TW_HellishRebuke".GetStableHashCode();
        public static readonly int H_MageArmor      = "SE_TW_MageArmor".GetStableHashCode();
        public static readonly int H_Haste          = "SE_TW_Haste".GetStableHashCode();
        public static readonly int H_Lethargy       = "SE_TW_Lethargy".GetStableHashCode();
        public static readonly int H_Invisible      = "SE_TW_Invisibility".GetStableHashCode();
        public static readonly int H_FaerieFire     = "SE_TW_FaerieFire".GetStableHashCode();
        public static readonly int H_Guided         = "SE_TW_Guided".GetStableHashCode();
        public static readonly int H_Corroded       = "SE_TW_Corroded".GetStableHashCode();
        public static readonly int H_Mocked         = "SE_TW_Mocked".GetStableHashCode();
        public static readonly int H_Mark           = "SE_TW_HuntersMark".GetStableHashCode();
        public static readonly int H_Silenced       = "SE_TW_Silenced".GetStableHashCode();
        public static readonly int H_NoHeal         = "SE_TW_NoHeal".GetStableHashCode();
        public static readonly int H_Slowed         = "SE_TW_Slowed".GetStableHashCode();
        /// <summary>
        /// The field is named Rooted, but it hashes the Restrained definition's name, so ApplyRoot
        /// adds and checks the SE_TW_Restrained effect.
        /// </summary>
        public static readonly int H_Rooted         = "SE_TW_Restrained".GetStableHashCode();
        public static readonly int H_Frightened     = "SE_TW_Frightened".GetStableHashCode();
        public static readonly int H_Held           = "SE_TW_Held".GetStableHashCode();
        public static readonly int H_Asleep         = "SE_TW_Asleep".GetStableHashCode();
        public static readonly int H_Incap          = "SE_TW_Incapacitated".GetStableHashCode();
        public static readonly int H_Goodberry      = "SE_TW_Goodberry".GetStableHashCode();

        /// <summary>
        /// One row per effect. Name is the Unity object name, the Created key and the string the
        /// hashes are built from. Loc is the localization key, Ttl the default duration in seconds,
        /// and IconSpell a spell id or icon name for AssignIcons.
        /// </summary>
        private sealed class Def
        {
            public string Name;
            public System.Type Type;
            public string Loc;
            public string English;
            public string Tip;
            public float Ttl;
            public string IconSpell;
            public bool Hidden;
        }

        /// <summary>
        /// Both RegisterAll and AssignIcons walk the table in this order. A Ttl of 28800 is 8 hours
        /// (28800 / 3600) and 3600 is one hour. An IconSpell that matches no spell, such as
        /// "Encumbered", is looked up by icon name instead.
        /// </summary>
        private static readonly List<Def> Defs = new List<Def>
        {
            new Def { Name = "SE_TW_DragonFear", Type = typeof(SE_TW_DragonFear), Loc = "tw_se_dragon_fear",
                      English = "Dragon Fear", Tip = "Move 35% slower and deal 25% less damage. MAG save resists.",
                      Ttl = 4f, IconSpell = "fear" },
            new Def { Name = "SE_TW_DeathWard", Type = typeof(SE_TW_DeathWard), Loc = "tw_se_death_ward",
                      English = "Death Ward", Tip = "The next lethal hit leaves you on 1 HP and consumes this ward.",
                      Ttl = 28800f, IconSpell = "death_ward" },
            new Def { Name = "SE_TW_Bless", Type = typeof(SE_TW_Bless), Loc = "tw_se_bless",
                      English = "Bless", Tip = "Deal more damage.", Ttl = 60f, IconSpell = "bless" },
            new Def { Name = "SE_TW_ShieldOfFaith", Type = typeof(SE_TW_ShieldOfFaith), Loc = "tw_se_shield_of_faith",
                      English = "Shield of Faith", Tip = "Take 20% less damage.", Ttl = 60f, IconSpell = "shield_of_faith" },
            new Def { Name = "SE_TW_Barkskin", Type = typeof(SE_TW_Barkskin), Loc = "tw_se_barkskin",
                      English = "Barkskin", Tip = "Take 25% less damage.", Ttl = 600f, IconSpell = "barkskin" },
            new Def { Name = "SE_TW_Shield", Type = typeof(SE_TW_Shield), Loc = "tw_se_shield",
                      English = "Shield", Tip = "Take 50% less damage.", Ttl = 6f, IconSpell = "shield" },
            new Def { Name = "SE_TW_Light", Type = typeof(SE_TW_Light), Loc = "tw_se_light",
                      English = "Light", Tip = "A glowing orb follows you.", Ttl = 3600f, IconSpell = "light" },
            new Def { Name = "SE_TW_Shillelagh", Type = typeof(SE_TW_Shillelagh), Loc = "tw_se_shillelagh",
                      English = "Shillelagh", Tip = "Your Club hits harder and uses MAG.", Ttl = 60f, IconSpell = "shillelagh" },
            new Def { Name = "SE_TW_HellishRebuke", Type = typeof(SE_TW_HellishRebuke), Loc = "tw_se_hellish_rebuke",
                      English = "Hellish Rebuke", Tip = "The next creature that hits you burns.", Ttl = 10f, IconSpell = "hellish_rebuke" },
            new Def { Name = "SE_TW_MageArmor", Type = typeof(SE_TW_MageArmor), Loc = "tw_se_mage_armor",
                      English = "Mage Armor", Tip = "Your armor counts as at least the magical minimum for your progression.",
                      Ttl = 28800f, IconSpell = "mage_armor" },
            new Def { Name = "SE_TW_Haste", Type = typeof(SE_TW_Haste), Loc = "tw_se_haste",
                      English = "Haste", Tip = "Faster movement, attacks and stamina regeneration.", Ttl = 60f, IconSpell = "haste" },
            new Def { Name = "SE_TW_Lethargy", Type = typeof(SE_TW_Lethargy), Loc = "tw_se_lethargy",
                      English = "Lethargy", Tip = "Slowed after the haste ran out.", Ttl = 3f, IconSpell = "Encumbered" },
            new Def { Name = "SE_TW_Invisibility", Type = typeof(SE_TW_Invisibility), Loc = "tw_se_invisibility",
                      English = "Invisible", Tip = "Monsters cannot see you until you attack or cast.", Ttl = 60f, IconSpell = "invisibility" },
            new Def { Name = "SE_TW_FaerieFire", Type = typeof(SE_TW_FaerieFire), Loc = "tw_se_faerie_fire",
                      English = "Faerie Fire", Tip = "Outlined in light: takes more damage.", Ttl = 60f, IconSpell = "light" },
            new Def { Name = "SE_TW_Guided", Type = typeof(SE_TW_Guided), Loc = "tw_se_guided",
                      English = "Guided", Tip = "The next hit deals extra damage.", Ttl = 6f, IconSpell = "guiding_bolt" },
            new Def { Name = "SE_TW_Corroded", Type = typeof(SE_TW_Corroded), Loc = "tw_se_corroded",
                      English = "Corroded", Tip = "Armor eaten away: takes more physical damage.", Ttl = 6f, IconSpell = "acid_splash" },
            new Def { Name = "SE_TW_Mocked", Type = typeof(SE_TW_Mocked), Loc = "tw_se_mocked",
                      English = "Mocked", Tip = "Deals less damage.", Ttl = 4f, IconSpell = "vicious_mockery" },
            new Def { Name = "SE_TW_HuntersMark", Type = typeof(SE_TW_HuntersMark), Loc = "tw_se_hunters_mark",
                      English = "Hunter's Mark", Tip = "Marked prey.", Ttl = 60f, IconSpell = "hunters_mark" },
            new Def { Name = "SE_TW_Silenced", Type = typeof(SE_TW_Silenced), Loc = "tw_se_silenced",
                      English = "Silenced", Tip = "Cannot cast spells.", Ttl = 6f, IconSpell = "counterspell" },
            new Def { Name = "SE_TW_NoHeal", Type = typeof(SE_TW_NoHeal), Loc = "tw_se_noheal",
                      English = "Withered", Tip = "Cannot regain health.", Ttl = 4f, IconSpell = "Bloodbag" },
            new Def { Name = "SE_TW_Slowed", Type = typeof(SE_TW_Slowed), Loc = "tw_se_slowed",
                      English = "Slowed", Tip = "Moves slower.", Ttl = 2f, IconSpell = "Frost" },
            new Def { Name = "SE_TW_Restrained", Type = typeof(SE_TW_Restrained), Loc = "tw_se_restrained",
                      English = "Restrained", Tip = "Cannot move.", Ttl = 12f, IconSpell = "entangle" },
            new Def { Name = "SE_TW_Frightened", Type = typeof(SE_TW_Frightened), Loc = "tw_se_frightened",
                      English = "Frightened", Tip = "Flees in terror.", Ttl = 10f, IconSpell = "fear" },
            new Def { Name = "SE_TW_Held", Type = typeof(SE_TW_Held), Loc = "tw_se_held",
                      English = "Held", Tip = "Paralysed.", Ttl = 10f, IconSpell = "hold_person" },
            new Def { Name = "SE_TW_Asleep", Type = typeof(SE_TW_Asleep), Loc = "tw_se_asleep",
                      English = "Asleep", Tip = "Sleeping until hurt.", Ttl = 20f, IconSpell = "sleep" },
            new Def { Name = "SE_TW_Goodberry", Type = typeof(SE_TW_Goodberry), Loc = "tw_se_goodberry",
                      English = "Goodberry", Tip = "Healing over time.", Ttl = 6f, IconSpell = "goodberry" },
        };

        /// <summary>
        /// Keyed by Def.Name. An entry is stored even when ItemManager rejects the effect, so the
        /// icon and Goodberry lookups still find it.
        /// </summary>
        private static readonly Dictionary<string, StatusEffect> Created = new Dictionary<string, StatusEffect>();

        /// <summary>True while the character is held, asleep, incapacitated or frightened.</summary>
        public static bool IsDisabled(Character c)
        {
            if (c == null) return false;
            SEMan m = c.GetSEMan();
            // With no effects at all, the four hash lookups below are skipped.
            if (m == null || m.GetStatusEffects().Count == 0) return false;
            return m.HaveStatusEffect(H_Held) || m.HaveStatusEffect(H_Asleep) || m.HaveStatusEffect(H_Incap) || m.HaveStatusEffect(H_Frightened);
        }

        /// <summary>The Goodberry status effect, or null when registration hasn't produced it.</summary>
        public static StatusEffect GoodberryEffect { get { StatusEffect s; return Created.TryGetValue("SE_TW_Goodberry", out s) ? s : null; } }

        internal static void RegisterAll()
        {
            // Seeded with the two save-feedback strings; ControlFeedback shows
            // "$tw_save_legendary" from PassLegendary. Each effect's name and tooltip are added to
            // the same map, and all of it is handed over at once at the end.
            Dictionary<string, string> loc = new Dictionary<string, string>
            {
                { "tw_save_success", "Saved" },
                { "tw_save_legendary", "Legendary Resistance" } // proper noun, same in FI
            };

            int registered = 0;
            foreach (Def d in Defs)
            {
                // Each definition has its own try, so one type that fails to build or register
                // doesn't stop the rest; that definition never reaches Created.
                try
                {
                    // d.Type must derive from StatusEffect, or the cast throws and the catch below
                    // logs it.
                    StatusEffect se = (StatusEffect)ScriptableObject.CreateInstance(d.Type);
                    se.name = d.Name;
                    // The "$" marks a localization token. For example, Loc "tw_se_bless" gives
                    // "$tw_se_bless" and "$tw_se_bless_tip", matching the keys added to loc just
                    // below.
                    se.m_name = "$" + d.Loc;
                    se.m_tooltip = "$" + d.Loc + "_tip";
                    se.m_ttl = d.Ttl;
                    // Start and stop messages are set to empty strings.
                    se.m_startMessage = "";
                    se.m_stopMessage = "";

                    loc[d.Loc] = d.English;
                    loc[d.Loc + "_tip"] = d.Tip;

                    // Only the Goodberry effect gets extra setup before it is stored.
                    SE_TW_Goodberry gb = se as SE_TW_Goodberry;
                    if (gb != null) gb.Configure();

                    // This is stored before AddStatusEffect, so a false return still leaves the
                    // effect usable by AssignIcons and GoodberryEffect.
                    Created[d.Name] = se;
                    // Only accepted effects are counted; with all 26 definitions accepted, the log
                    // line reads "registered 26/26".
                    if (ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false))) registered++;
                    else TWLog.Warn("[Spells] ItemManager.AddStatusEffect(" + d.Name + ") returned false");
                }
                catch (Exception e)
                {
                    TWLog.Error("[Spells] creating status effect " + d.Name + " failed: " + e);
                }
            }

            // Strings are added even for effects whose registration failed.
            TWLoc.Add(loc);
            TWLog.Info("[Spells] registered " + registered + "/" + Defs.Count + " status effects");
        }

        /// <summary>Assigns icons to effects that have none yet; re-running is harmless. Effects whose
        /// sprite isn't available stay without one.</summary>
        internal static void AssignIcons()
        {
            int hit = 0, miss = 0;
            foreach (Def d in Defs)
            {
                StatusEffect se;
                // Skips definitions that failed in RegisterAll.
                if (!Created.TryGetValue(d.Name, out se) || se == null) continue;
                // Icons that are already set are kept, which is what makes a second run change
                // nothing.
                if (se.m_icon != null) continue;

                Sprite sp = null;
                SpellDef gem = SpellEngine.Get(d.IconSpell);
                // A matching spell's own icon is tried first; otherwise IconSpell is looked up as
                // an icon name.
                sp = gem != null ? SpellEngine.Icon(gem.Id) : SpellEngine.IconByName(d.IconSpell);

                if (sp != null) { se.m_icon = sp; hit++; }
                else { miss++; TWLog.Debug("[Spells] no icon for " + d.Name + " (" + d.IconSpell + ")"); }
            }
            TWLog.Info("[Spells] status effect icons: " + hit + " assigned, " + miss + " missing");
        }

        /// <summary>
        /// Shows a localized popup above the target. It does nothing without a target or a
        /// Localization instance, and errors are logged at debug level only.
        /// </summary>
        internal static void ControlFeedback(Character target, string token)
        {
            try
            {
                if (target != null && Localization.instance != null)
                    FeatureUi.Popup(target.GetTopPoint(), Localization.instance.Localize(token), false);
            }
            catch (Exception e) { TWLog.Debug("[Spells] control feedback failed: " + e.Message); }
        }

        /// <summary>
        /// Returns a status text for the caller instead of throwing; the target must not be null,
        /// because GetSEMan is called before the try.
        /// </summary>
        internal static string ApplyRoot(Character target, float duration, int dc, int nonce)
        {
            SEMan sem = target.GetSEMan();
            // The hash must resolve in ObjectDB, which only happens after RegisterAll has
            // registered the effect.
            if (sem == null || ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(H_Rooted) == null)
            {
                TWLog.Warn("[Entangle] restraint status is unavailable; check status-effect registration.");
                return "FAILED: restraint not registered";
            }

            try
            {
                // The cast nonce rides as item level; duration and save DC are packed into the skill level.
                sem.AddStatusEffect(H_Rooted, true, nonce, SpellMath.Pack(duration, dc));
                // When this client doesn't own the target, the outcome can't be checked here, so
                // the call reports the request as sent.
                if (!target.m_nview.IsOwner()) return "restraint sent to target owner";
                // On the owner the result is visible at once. If the effect is missing on a boss,
                // it is reported as Legendary Resistance; on anyone else it is treated as a
                // rejection.
                if (sem.HaveStatusEffect(H_Rooted)) return "restrained";
                if (target.IsBoss()) return "Legendary Resistance";
                TWLog.Warn("[Entangle] owner rejected restraint on " + target.name);
                return "FAILED: owner rejected restraint";
            }
            catch (Exception e) { TWLog.Warn("[Entangle] applying restraint failed: " + e); return "FAILED: " + e.Message; }
        }

        /// <summary>
        /// dc defaults to 0. duration and dc are packed into the skill level, and rolls (the item
        /// level) is passed through unchanged. Dead or null targets are ignored, and failures are logged only
        /// at debug level.
        /// </summary>
        public static void Apply(Character target, int hash, float duration, int dc = 0, int rolls = 0)
        {
            // Dead targets are skipped before any SEMan access.
            if (target == null || target.IsDead()) return;
            try
            {
                SEMan sem = target.GetSEMan();
                if (sem == null) return;
                // With the default dc of 0, only the duration carries meaning in the packed skill
                // level.
                sem.AddStatusEffect(hash, true, rolls, SpellMath.Pack(duration, dc));
            }
            catch (Exception e) { TWLog.Debug("[Spells] applying effect failed: " + e.Message); }
        }

        public static bool Has(Character c, int hash)
        { if (c == null) return false; SEMan m = c.GetSEMan(); return m != null && m.HaveStatusEffect(hash); }

        /// <summary>The running SE_TW instance of a hash on a character, or null.</summary>
        public static SE_TW Get(Character c, int hash)
        { if (c == null) return null; SEMan m = c.GetSEMan(); return m != null ? m.GetStatusEffect(hash) as SE_TW : null; }

        /// <summary>
        /// The null-conditional calls make a null character, or one without an SEMan, a no-op.
        /// </summary>
        public static void RemoveLocal(Character c, int hash)
        { try { c?.GetSEMan()?.RemoveStatusEffect(hash, true); } catch (Exception e) { TWLog.Debug("[Spells] remove effect failed: " + e.Message); } }

        /// <summary>End every effect carrying this cast's nonce on the characters this client owns.</summary>
        internal static void RemoveByNonce(int nonce)
        {
            // A nonce of 0 counts as no cast and removes nothing.
            if (nonce == 0) return;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                // Only valid characters owned by this client are checked; other clients handle
                // their own.
                if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) continue;
                SEMan sem = c.GetSEMan();
                if (sem == null) continue;
                List<StatusEffect> list = sem.GetStatusEffects();
                for (int j = 0; j < list.Count; j++)
                {
                    SE_TW se = list[j] as SE_TW;
                    // Only SE_TW effects carry a nonce; other status effects are left alone.
                    if (se != null && se.Nonce == nonce) se.End();
                }
            }
        }

        /// <summary>Strip the target's effects on its owner. Players and tamed creatures are cleansed of
        /// harmful spell effects; anyone else loses its spell buffs and any shield status.</summary>
        internal static void DispelLocal(ZDOID id, bool buffsOnly = false)
        {
            // Resolves the network id to a live instance and returns unless this client owns it.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            Character t = go != null ? go.GetComponent<Character>() : null;
            if (t == null || t.m_nview == null || !t.m_nview.IsValid() || !t.m_nview.IsOwner()) return;
            SEMan sem = t.GetSEMan();
            if (sem == null) return;

            // Players and tamed creatures are cleansed unless buffsOnly is set. With buffsOnly,
            // even a player loses its buffs and shields, like any other target.
            bool cleanse = !buffsOnly && (t.IsPlayer() || t.IsTamed());
            List<StatusEffect> list = sem.GetStatusEffects();
            // Walks backwards because removing a shield shrinks the list being indexed.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                SE_TW se = list[i] as SE_TW;
                if (se != null)
                {
                    // A cleanse ends harmful SE_TW effects; otherwise buffs end. Either way,
                    // continue skips the shield check for that entry.
                    if (cleanse ? !se.IsBuff : se.IsBuff) { se.End(); continue; }
                }
                // Shield effects are stripped only by a hostile dispel, never by a cleanse.
                if (!cleanse)
                {
                    SE_Shield sh = list[i] as SE_Shield;
                    if (sh != null) sem.RemoveStatusEffect(sh, true);
                }
            }
        }

        /// <summary>Bosses shrug off hostile control a limited number of times, counted on their ZDO;
        /// once spent, the hostile effect lands.</summary>
        internal static bool PassLegendary(Character c)
        {
            // Returns true when the control effect should land and false when it is resisted; any
            // exception also lets it land.
            try
            {
                if (c == null || !c.IsBoss()) return true;
                ZNetView view = c.m_nview;
                if (view == null || !view.IsValid() || !view.IsOwner()) return true; // remote copy: no count to spend
                ZDO z = view.GetZDO();
                if (BossConfig.Bosses.ContainsKey(Utils.GetPrefabName(c.gameObject)) && BossConfig.For(c) == null)
                    return true; // no current boss stage: control always lands
                // The count lives on the boss's ZDO under "TW_lrUsed". With LegendaryResistances
                // set to 3, the first three calls return false and raise it to 3, and the fourth
                // returns true.
                int used = z.GetInt("TW_lrUsed", 0);
                if (used >= SpellCfg.LegendaryResistances.Value) return true;
                z.Set("TW_lrUsed", used + 1);
                ControlFeedback(c, "$tw_save_legendary");
                return false;
            }
            catch { return true; }
        }
    }
}
