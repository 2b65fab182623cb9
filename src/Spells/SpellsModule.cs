/*
 * Wires up the spell feature once. It sets up config and the spell subsystems, registers status
 * effects, damage handlers, the spellbook and the console commands, then hooks two Jotunn events
 * and creates the per-frame runner. Most steps run through Step, so a failing step is logged and
 * the rest still run. The Goodberry item is built when vanilla prefabs become available, and it
 * uses the status effect that registration already created. Console commands are SpellCommand
 * adapters around functions that return the text to print.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Spells
{
    public static class SpellsModule
    {
        public const string GoodberryPrefab = "TW_Goodberry";
        /// <summary>
        /// Set before any setup work, so a second Init call returns immediately even if the first
        /// one threw partway.
        /// </summary>
        private static bool _inited;

        public static void Init()
        {
            if (_inited) return;
            _inited = true;

            // These four calls are not wrapped in Step: an exception from them leaves Init, and
            // the steps below never run.
            SpellCfg.Init();
            SpellTuning.Init();
            MountainSpells.Init();
            SpellFocus.Init();
            Step("approved additions", SpellAdditions.Init);
            // Runs before the event hooks below, because RegisterGoodberry and AssignIcons read
            // the effects it creates.
            Step("status effects", SpellStatus.RegisterAll);
            Step("damage handlers", SpellHandlers.Register);
            Step("spellbook", SpellBook.Init);
            Step("commands", RegisterCommands);

            // Goodberry needs the vanilla Blueberries prefab to clone, so it waits for this event.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterGoodberry;
            ItemManager.OnItemsRegistered += OnItemsRegistered;
            Step("runner", SpellRunner.Create);

            TWLog.Info($"[Spells] {SpellData.All.Length} spells loaded");
        }

        private static void Step(string what, Action a)
        {
            // Logs the full exception under the step's label and carries on.
            try { a(); } catch (Exception e) { TWLog.Error($"[Spells] {what} failed: {e}"); }
        }

        /// <summary>
        /// Icons are assigned after items are registered, and StaffMelee's vanilla registration
        /// runs here too. AssignIcons skips icons already set, so if the event fires again nothing
        /// is overwritten.
        /// </summary>
        private static void OnItemsRegistered()
        {
            Step("staff melee", StaffMelee.RegisterVanilla);
            Step("icons", SpellStatus.AssignIcons);
        }

        /// <summary>
        /// A clone of Blueberries with the food fields zeroed and an on-eat status effect: the special
        /// item must not read as food.
        /// </summary>
        private static void RegisterGoodberry()
        {
            // Unsubscribes first, so only the first firing builds the item.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterGoodberry;
            try
            {
                var cfg = new ItemConfig { Name = "$tw_item_goodberry", Description = "$tw_item_goodberry_desc", Enabled = false };
                // Clones the vanilla Blueberries prefab under the TW_Goodberry name.
                var item = new CustomItem(GoodberryPrefab, "Blueberries", cfg);
                var drop = item.ItemDrop;
                // Without an ItemDrop, nothing is added and no strings are registered.
                if (drop == null) { TWLog.Warn("[Spells] Goodberry: no ItemDrop on the cloned prefab"); return; }
                var sd = drop.m_itemData.m_shared;
                sd.m_name = "$tw_item_goodberry";
                sd.m_description = "$tw_item_goodberry_desc";
                sd.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                // Every food value is zeroed, so eating it uses no food slot; the healing comes
                // only from the consume effect.
                sd.m_food = 0f; sd.m_foodStamina = 0f; sd.m_foodEitr = 0f; sd.m_foodBurnTime = 0f; sd.m_foodRegen = 0f;
                // This is null if the Goodberry effect wasn't created, and the item is then
                // registered without a consume effect.
                sd.m_consumeStatusEffect = SpellStatus.GoodberryEffect;
                sd.m_weight = 0.1f;
                ItemManager.Instance.AddItem(item);
                TWLog.Info("[Spells] item TW_Goodberry registered");

                TWLoc.Add(new Dictionary<string, string>
                {
                    ["tw_item_goodberry"] = "Goodberry",
                    ["tw_item_goodberry_desc"] = "A berry bursting with magic. Eaten, it heals over a few seconds and does not fill the food slots.",
                });
            }
            catch (Exception e) { TWLog.Error($"[Spells] Goodberry registration failed: {e}"); }
        }

        /// <summary>
        /// The third SpellCommand argument is the cheat flag: tw_focus and tw_power are registered
        /// as non-cheat, and the rest as cheat.
        /// </summary>
        private static void RegisterCommands()
        {
            var cm = CommandManager.Instance;
            cm.AddConsoleCommand(new SpellCommand("tw_focus",
                "tw_focus exportref: numeric clone-base reference. tw_focus fit <Name> <dx> <dy> <dz> <rx> <ry> <rz> [scale]: tune the held staff and save config.",
                false, FocusReference.Command, () => new List<string> { "exportref", "fit" }));
            cm.AddConsoleCommand(new SpellCommand("tw_cast", "tw_cast <spell>: cast a spell (same rules as the bar; debug).", true,
                CastCmd, SpellIds));
            cm.AddConsoleCommand(new SpellCommand("tw_fx",
                "tw_fx list|preview|timing|cast|survey: measure spell visual effects (dev; writes into BepInEx/FennoTia-dump). Run tw_fx for usage.",
                true, FxTools.Command, () => FxTools.Verbs.ToList()));
            cm.AddConsoleCommand(new SpellCommand("tw_learn", "tw_learn <spell>: add a spell to your known spells (cheat: ignores class, spell level and picks).", true,
                LearnCmd, SpellIds));
            cm.AddConsoleCommand(new SpellCommand("tw_pick", "tw_pick <spell>: spend a cantrip / spell pick on a spell of your class list (the character sheet does the same; debug).", true,
                PickCmd, PickIds));
            cm.AddConsoleCommand(new SpellCommand("tw_power",
                "tw_power <spell> [level]: the spell's value at skill 0 / 50 / 100 for your character (or at that character level), to balance by.", false,
                PowerCmd, SpellIds));
        }
        /// <summary>
        /// Tab-completion options: every spell id in SpellData.All.
        /// </summary>
        private static List<string> SpellIds() => SpellData.All.Select(s => s.Id).ToList();

        /// <summary>Only what can actually be spent now — offering a spell that answers "need a higher level" reads like the feature is broken.</summary>
        private static List<string> PickIds()
        {
            var c = CharacterApi.Local;
            // With no local character, completion falls back to the full spell list.
            if (c == null) return SpellIds();
            return SpellEngine.PickableFor(c, true).Concat(SpellEngine.PickableFor(c, false)).Select(x => x.Id).ToList();
        }
        /// <summary>
        /// Keeps only letters and digits, lowercased: "Fire Bolt" and "fire_bolt" both become
        /// "firebolt".
        /// </summary>
        private static string Norm(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        private static SpellDef Find(string[] args)
        {
            if (args == null || args.Length == 0) return null;
            // Arguments are joined without spaces, so "tw_cast fire bolt" matches too. A match on
            // either the id or the display name counts, and the first such spell in SpellData.All
            // wins.
            string n = Norm(string.Join("", args));
            return SpellData.All.FirstOrDefault(s => Norm(s.Id) == n || Norm(s.Name) == n);
        }
        private static string CastCmd(string[] args)
        {
            var s = Find(args);
            if (s == null) return "usage: tw_cast <spell>   (e.g. tw_cast fire_bolt)";
            // The out reason is what gets printed when the cast is refused.
            return SpellEngine.TryCast(s.Id, out var why) ? "Casting " + s.Name + "." : why;
        }
        private static string PickCmd(string[] args)
        {
            var s = Find(args);
            if (s == null)
            {
                var me = CharacterApi.Local;
                if (me == null || !me.Confirmed) return "usage: tw_pick <spell>   (create your character first)";
                // Without an argument, the usage text shows pending picks, how many can be spent
                // now, and the pickable ids.
                SpellEngine.SpendablePicks(me, out int cn, out int sn);
                return "usage: tw_pick <spell>   picks left: " + me.PendingCantripPicks + " cantrip(s), " + me.PendingSpellPicks + " spell(s) (" + cn + "+" + sn + " can be spent now). "
                       + "Pickable: " + string.Join(", ", PickIds());
            }
            // The message is returned whether or not the pick went through.
            SpellEngine.TryPick(s.Id, out var why);
            return why;
        }

        /// <summary>
        /// The spell's value at skill 0 / 50 / 100, for your character — or with `tw_power fireball 9` for
        /// what a character of that level would get, which is what you balance against.
        /// </summary>
        private static string PowerCmd(string[] args)
        {
            int atLevel = 0;
            var a = args ?? new string[0];
            // A trailing integer is read as a level only when there is more than one argument, and
            // it is clamped to 1..20. "tw_power fireball 9" gives level 9 and name "fireball";
            // "fireball 25" gives level 20.
            if (a.Length > 1 && int.TryParse(a[a.Length - 1], out var lv)) { atLevel = Mathf.Clamp(lv, 1, 20); a = a.Take(a.Length - 1).ToArray(); }
            var s = Find(a);
            if (s == null) return "usage: tw_power <spell> [level]   (e.g. tw_power fireball 9)";

            var me = CharacterApi.Local;
            bool confirmed = me != null && me.Confirmed;
            if (!confirmed) me = new CharacterRecord { Confirmed = true, Level = atLevel > 0 ? atLevel : 1, BaseStats = new[] { 10, 10, 10, 10 } };
            // Without an explicit level, the character's own level is used.
            if (atLevel <= 0) atLevel = me.Level;

            int home = Scaling.HomeLevelForSpellLevel(s.Level);
            bool heal = s.DamageType == DndDamage.Healing;
            // A value is only computed for spells with dice; the rest take the duration and DC
            // branch.
            bool dmg = s.DiceCount > 0 && s.DiceSides > 0;
            string who = "character level " + atLevel
                + " (tier x" + SpellFocus.TierScale(Player.m_localPlayer, me, s, atLevel).ToString("0.00")
                + ", home level " + home + ")"
                + " | MAG " + (CharacterApi.Mod(me, Stat.MAG) >= 0 ? "+" : "") + CharacterApi.Mod(me, Stat.MAG)
                + (confirmed ? " | your class bonuses included" : " | no character: MAG 10, no class bonuses");
            var sb = new System.Text.StringBuilder();
            sb.Append(s.Name).Append(": ").Append(s.Level == 0 ? "cantrip" : "level " + s.Level + " spell").Append(", ")
                .Append(SpellText.SkillName(s.Skill)).Append(" | ").Append(who);
            if (atLevel < home) sb.Append(" | not available at this level yet");
            sb.AppendLine();

            if (dmg)
            {
                // A spell without a damage type (Sleep's HP pool) prints no type.
                string rt = heal ? " HP" : s.DamageType == DndDamage.None ? "" : " " + s.DamageType.ToString().ToLowerInvariant();
                string note = HitNotes.TryGetValue(s.Id, out var n) ? "  (" + n + ")" : "";
                foreach (float f in new[] { 0f, 50f, 100f })
                {
                    float v = SpellMath.ValueFor(s, me, atLevel, f, 0f, !heal, false);
                    // Healing values also get the spell's heal bonus.
                    if (heal) v *= SpellEngine.HealBonus(s);
                    // For Sleep, the computed value is replaced by the size of its HP pool.
                    if (s.Id == "sleep") v = SpellPower.SleepPool(s, SpellCfg.SleepHpPerPoolPoint.Value, SpellFocus.TierScale(Player.m_localPlayer, me, s, atLevel), Scaling.Factor(f));
                    sb.Append("  skill ").Append(((int)f).ToString().PadLeft(3)).Append(": ")
                      .Append(Mathf.RoundToInt(v)).Append(rt);
                    // No DC is shown for spells without a save.
                    if (s.Save != SaveType.None) sb.Append("   save DC ").Append(SpellEngine.SpellDcFor(confirmed ? me : null, f));
                    // The hit note is shown only on the skill 100 line, and the other lines just
                    // end.
                    sb.AppendLine(f >= 100f ? note : "");
                }
                if (s.Id == "eldritch_blast") sb.AppendLine("  beams at this level: " + SpellPower.EldritchBeams(atLevel));
            }
            else
            {
                // Non-damage spells show only the duration multiplier at skill 0 and, when they
                // have a save, the DC at all three skill levels.
                sb.Append("  no damage / healing value; duration x")
                  .Append(SpellPower.DurationFactor(0f).ToString("0.0")).Append(" at skill 0, x1.0 at skill 100")
                  .Append(s.Save == SaveType.None ? "" : "; save DC " + SpellEngine.SpellDcFor(confirmed ? me : null, 0f) + " / " + SpellEngine.SpellDcFor(confirmed ? me : null, 50f) + " / " + SpellEngine.SpellDcFor(confirmed ? me : null, 100f) + " at skill 0 / 50 / 100")
                  .AppendLine();
            }
            // TrimEnd drops the final line break.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Short notes on how a spell's number applies (per dart, per tick and so on), printed
        /// after the skill 100 value.
        /// </summary>
        private static readonly Dictionary<string, string> HitNotes = new Dictionary<string, string>
        {
            ["magic_missile"] = "x3 darts", ["scorching_ray"] = "x3 rays", ["eldritch_blast"] = "per beam",
            ["moonbeam"] = "per tick (2 s)", ["flaming_sphere"] = "per tick (2 s)", ["spirit_guardians"] = "per tick (2 s)", ["spike_growth"] = "per tick (2 s) while moving",
            ["spiritual_weapon"] = "per strike (2 s)", ["mass_healing_word"] = "per ally (up to 6)",
            ["sleep"] = "HP of creatures put to sleep", ["hunters_mark"] = "extra per hit on the marked creature",
            ["shillelagh"] = "extra per Club hit",
        };
        private static string LearnCmd(string[] args)
        {
            var s = Find(args);
            if (s == null) return "usage: tw_learn <spell>";
            // The true argument is passed through to SpellBook.Learn, and the message it returns
            // is printed as is.
            SpellBook.Learn(s.Id, true, out var m);
            return m;
        }
    }

    /// <summary>
    /// Adapts a name, help text, cheat flag and string-returning function to Jotunn's
    /// ConsoleCommand.
    /// </summary>
    internal sealed class SpellCommand : Jotunn.Entities.ConsoleCommand
    {
        private readonly string _name, _help;
        private readonly bool _cheat;
        private readonly Func<string[], string> _run;
        private readonly Func<List<string>> _options;
        public SpellCommand(string name, string help, bool cheat, Func<string[], string> run, Func<List<string>> options = null)
        { _name = name; _help = help; _cheat = cheat; _run = run; _options = options; }
        public override string Name => _name;
        public override string Help => _help;
        public override bool IsCheat => _cheat;
        public override void Run(string[] args, Terminal context)
        {
            string msg;
            // An exception becomes an "error:" reply in the console, with the full trace going to
            // the log.
            try { msg = _run(args); }
            catch (Exception e) { msg = "error: " + e.Message; TWLog.Error($"[Spells] {_name} failed: {e}"); }
            // A null or empty result prints nothing.
            if (string.IsNullOrEmpty(msg)) return;
            // Prints to the terminal that ran the command, falling back to the global console.
            if (context != null) context.AddString(msg);
            else if (Console.instance != null) Console.instance.Print(msg);
        }
        /// <summary>
        /// Without an options function, null is returned rather than an empty list.
        /// </summary>
        public override List<string> CommandOptionList() => _options?.Invoke();
    }
}
