/*
 * Draws a centred panel under Jotunn's front GUI canvas and, while it is open, holds Jotunn's
 * input block. An unconfirmed record gets the creation screen; a confirmed one gets three tabs.
 * Every button calls a handler that checks its input, changes the draft or the record, and ends in
 * Say, which stores the answer and redraws the whole content area from scratch. Creation choices
 * live in a static Draft tied to the local record until Confirm copies them over. Tick closes the
 * sheet on cancel or when the player or record is gone, and rebuilds when MarkDirty was called
 * from outside. Page indices survive redraws and are clamped while drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using FennoTia.Core;
using FennoTia.Features;
using FennoTia.Rules;
using FennoTia.Spells;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace FennoTia.UI
{
    /// <summary>
    /// The character sheet. Before the character is confirmed it is the creation screen: race,
    /// class, point buy within DndMath's budget and the class and race choices by ClassData's
    /// rules, then Confirm writes them into the record. Afterwards it has three tabs: Character
    /// (scores, ability points from level-ups, level and cap), Spells (spell picks through
    /// SpellEngine.TryPick, the known spells and the spell bar) and Features.
    /// </summary>
    internal static class CharacterSheet
    {
        /// <summary>
        /// Only used once the record is confirmed; before that Rebuild shows the creation screen
        /// and ignores it.
        /// </summary>
        private enum Tab
        {
            Character,
            Spells,
            Features,
        }

        /// <summary>The creation choices until Confirm writes them into the record.</summary>
        private sealed class Draft
        {
            /// <summary>
            /// The record this draft belongs to; EnsureDraft throws the draft away when the local
            /// record is a different object.
            /// </summary>
            public CharacterRecord For;
            public RaceId Race;
            public ClassId Class;
            /// <summary>
            /// Four point-buy scores indexed by (int)Stat, before any race bonus.
            /// </summary>
            public int[] Stats;
            /// <summary>
            /// Choice key to value; for invocations the value is a comma-joined list.
            /// </summary>
            public readonly Dictionary<string, string> Choices = new Dictionary<string, string>();
        }

        /// <summary>
        /// Fixed panel size in canvas units; ContentWidth leaves the 20-unit side margins that Open
        /// gives the content area.
        /// </summary>
        private const float Width = 940f;
        private const float Height = 720f;
        private const float ContentWidth = Width - 40f;

        /// <summary>
        /// Non-null exactly while the sheet is open; IsOpen is read from it.
        /// </summary>
        private static RectTransform _root;
        private static RectTransform _content;
        /// <summary>
        /// Whether this sheet holds an input block, so Close lifts it only once and never lifts a
        /// block it did not set.
        /// </summary>
        private static bool _blocked;
        /// <summary>
        /// Set by MarkDirty; the next Tick rebuilds and Rebuild clears it.
        /// </summary>
        private static bool _dirty;
        private static Tab _tab;
        private static Draft _draft;
        /// <summary>
        /// The last handler answer and whether it was a refusal; Rebuild shows it in red or green
        /// at the bottom.
        /// </summary>
        private static string _message;
        private static bool _messageBad;
        // The spell whose full text the Spells tab shows.
        private static string _detail;
        /// <summary>
        /// Zero-based page indices for the three paged lists; Page can push them past the last
        /// page, and DrawPaged clamps them back.
        /// </summary>
        private static int _pickPage;
        private static int _knownPage;
        private static int _featurePage;

        public static bool IsOpen => _root != null;

        /// <summary>The last answer of a sheet action (a refusal or what was done).</summary>
        internal static string Message => _message;

        // ------------------------------------------------------------------
        // Opening and closing
        // ------------------------------------------------------------------

        /// <summary>Opens the sheet at once; commands and UiApi go through UiController.RequestOpen.</summary>
        internal static void Open()
        {
            // Closing first means a second Open never stacks a second root or a second input
            // block.
            Close();
            CharacterRecord r = CharacterApi.Local;
            // Without the GUI canvas, a local player or a loaded record, the sheet stays closed
            // and nothing is reported.
            if (GUIManager.CustomGUIFront == null || Player.m_localPlayer == null || r == null)
                return;
            _root = UiKit.NewRect("TW_CharacterSheet", GUIManager.CustomGUIFront.transform);
            // Anchored and pivoted at the canvas centre at the fixed size.
            UiKit.Pin(_root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), 0f, 0f, Width, Height);
            UiKit.Stretch(UiKit.NewImage(_root, "Background", Palette.Panel).rectTransform, 0f, 0f, 0f, 0f);
            UiKit.TopLeft(UiKit.NewText(_root, "Title", "Character Sheet", 22, Palette.Beige).rectTransform, 20f, 14f, 400f, 30f);
            Button close = UiKit.NewButton(_root, "Close", 16, Close);
            UiKit.Pin(close.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), -16f, -12f, 110f, 32f);
            _content = UiKit.NewRect("Content", _root);
            // Insets of 20 on three sides and 56 at the top leave room for the title and the Close
            // button.
            UiKit.Stretch(_content, 20f, 56f, 20f, 20f);
            // An answer left from an earlier session is not shown again.
            _message = null;
            // Lifted in Close, which every way out goes through.
            GUIManager.BlockInput(true);
            _blocked = true;
            Rebuild();
        }

        public static void Close()
        {
            // The root may already be gone with its canvas; the input block is lifted anyway.
            UiKit.Drop(_root);
            _root = null;
            _content = null;
            // Also makes the Close at the start of Open harmless when no block is held.
            if (_blocked)
            {
                _blocked = false;
                GUIManager.BlockInput(false);
            }
        }

        /// <summary>The session's GUI is rebuilt: drop the sheet, its input block and the draft.</summary>
        public static void Destroy()
        {
            // Besides closing, resets the draft, the shown spell and the tab, so the next Open
            // starts fresh.
            Close();
            _draft = null;
            _detail = null;
            _tab = Tab.Character;
        }

        public static void MarkDirty()
        {
            _dirty = true;
        }

        public static void Tick()
        {
            // Does nothing while closed, so calling it on every update is cheap.
            if (!IsOpen)
                return;
            Player p = Player.m_localPlayer;
            // Escape closes the radial first when it is open over the sheet.
            if (p == null || CharacterApi.Local == null || (UiInput.CancelPressed() && !SpellRadial.IsOpen))
            {
                Close();
                return;
            }
            // Redraws once for any number of MarkDirty calls since the last Tick.
            if (_dirty)
                Rebuild();
        }

        // ------------------------------------------------------------------
        // Handlers (the buttons call these)
        // ------------------------------------------------------------------

        internal static void PickRace(RaceId race)
        {
            // An unknown race is ignored without a message; the draft is null only when no record
            // is loaded.
            Draft d = EnsureDraft();
            if (d == null || RaceData.Get(race) == null)
                return;
            d.Race = race;
            // Drops choices the new race no longer asks for and fills in defaults for new ones.
            SyncChoices(d);
            // Clears any old message and redraws.
            Say(null, false);
        }

        internal static void PickClass(ClassId cls)
        {
            Draft d = EnsureDraft();
            if (d == null || ClassData.Get(cls) == null)
                return;
            d.Class = cls;
            SyncChoices(d);
            Say(null, false);
        }

        /// <summary>One point-buy step up; refused past the score maximum or the budget.</summary>
        internal static bool Raise(Stat stat)
        {
            // The step is tried on a copy, so a refused step leaves the draft as it was.
            Draft d = EnsureDraft();
            if (d == null)
                return false;
            int i = (int)stat;
            if (d.Stats[i] >= RulesParams.PointBuyMax)
                return Say(UiText.StatName(stat) + " is at the point-buy maximum of " + RulesParams.PointBuyMax + ".", true);
            // The cost comes from PointBuySpent over all four scores, because one step may cost
            // more at higher scores; the check is whether the whole new array still fits the
            // budget.
            int[] next = (int[])d.Stats.Clone();
            next[i]++;
            int spent = DndMath.PointBuySpent(next);
            // The refusal names the score the step would reach and the total it would spend.
            if (spent > RulesParams.PointBuyBudget)
                return Say("Not enough points: " + UiText.StatName(stat) + " " + next[i] + " would spend " + spent + " of "
                           + RulesParams.PointBuyBudget + ".", true);
            d.Stats = next;
            return Say(null, false);
        }

        /// <summary>One point-buy step down; refused at the score minimum.</summary>
        internal static bool Lower(Stat stat)
        {
            Draft d = EnsureDraft();
            if (d == null)
                return false;
            int i = (int)stat;
            if (d.Stats[i] <= RulesParams.PointBuyMin)
                return Say(UiText.StatName(stat) + " is at the point-buy minimum of " + RulesParams.PointBuyMin + ".", true);
            // Lowering changes the draft in place; this method does no budget check, only the
            // minimum check above.
            d.Stats[i]--;
            return Say(null, false);
        }

        /// <summary>Sets a class or race choice; null clears an optional one.</summary>
        internal static bool Choose(string key, string value)
        {
            // Keys the current class and race do not ask for are refused with false and no
            // message.
            Draft d = EnsureDraft();
            if (d == null || !ChoiceKeys(d).Contains(key))
                return false;
            if (value == null)
            {
                // Clearing a required choice is refused with a message and the value is kept.
                if (!ClassData.IsChoiceOptional(d.Class, key))
                    return Say(UiText.Pretty(key) + " must be chosen.", true);
                d.Choices.Remove(key);
                return Say(null, false);
            }
            // An invocation joins the last one picked, so two stay picked.
            if (key == ClassData.KeyInvocations && d.Choices.TryGetValue(key, out string had))
                value = had.Split(',').Contains(value) ? had : had.Split(',').Last() + "," + value;
            // Validation runs on the joined string, so a two-pick value is checked as a whole.
            string error = ClassData.ValidateChoice(key, value);
            if (error != null)
                return Say(error, true);
            d.Choices[key] = value;
            return Say(null, false);
        }

        /// <summary>Checks the draft (race, class, point buy, choices) and writes it into the
        /// record, which then counts as created.</summary>
        internal static bool Confirm()
        {
            // Checks run in a fixed order (record, not yet confirmed, race, class, point buy,
            // choices), and the first failure is the only message shown.
            CharacterRecord r = CharacterApi.Local;
            if (r == null)
                return Say("No character is loaded yet.", true);
            if (r.Confirmed)
                return Say("Your character is already created.", true);
            // r was checked above, so EnsureDraft returns a draft here.
            Draft d = EnsureDraft();
            if (d.Race == RaceId.None || RaceData.Get(d.Race) == null)
                return Say("Choose a race.", true);
            if (d.Class == ClassId.None || ClassData.Get(d.Class) == null)
                return Say("Choose a class.", true);
            string error = DndMath.ValidatePointBuy(d.Stats);
            if (error != null)
                return Say(error, true);
            // A missing or empty value is allowed only for optional keys; each required key gets
            // its own prompt.
            List<string> keys = ChoiceKeys(d);
            foreach (string key in keys)
            {
                if (!d.Choices.TryGetValue(key, out string value) || string.IsNullOrEmpty(value))
                {
                    if (ClassData.IsChoiceOptional(d.Class, key))
                        continue;
                    return Say("Choose your " + UiText.Pretty(key).ToLowerInvariant() + ".", true);
                }
                // Stored values are checked again, because the draft may have copied them from the
                // record in EnsureDraft.
                error = ClassData.ValidateChoice(key, value);
                if (error != null)
                    return Say(error, true);
            }

            r.Race = d.Race;
            r.Class = d.Class;
            // Cloned so the record does not share the array with the draft.
            r.BaseStats = (int[])d.Stats.Clone();
            if (r.Choices == null)
                r.Choices = new Dictionary<string, string>();
            // Every known choice key is removed first, so choices of another class or race do not
            // linger; keys outside ChoiceOptions are kept.
            foreach (string key in ClassData.ChoiceOptions.Keys)
                r.Choices.Remove(key);
            foreach (string key in keys)
                if (d.Choices.TryGetValue(key, out string value) && !string.IsNullOrEmpty(value))
                    r.Choices[key] = value;
            // Set only after every field is written, so the record never counts as created with a
            // half-written draft.
            r.Confirmed = true;
            // The draft is dropped and the next look at the sheet opens on the Character tab.
            _draft = null;
            _tab = Tab.Character;
            string what = RaceData.Get(r.Race).Name + " " + ClassData.Get(r.Class).Name;
            TWLog.Info("[UI] character created: " + what + " [" + string.Join(" ", r.BaseStats) + "]");
            // Marks the record for saving; the core grants the creation spell picks and skills.
            CharacterApi.MarkDirty();
            UiApi.Toast("Welcome, level " + r.Level + " " + what + "!");
            return Say("Your " + what + " is created.", false);
        }

        /// <summary>Spends one ability point earned at a level-up on a score.</summary>
        internal static bool SpendPoint(Stat stat)
        {
            CharacterRecord r = CharacterApi.Local;
            if (r == null || !r.Confirmed)
                return Say("Create your character first.", true);
            // Points are spent one at a time; each call uses one pending point.
            if (r.PendingAsi <= 0)
                return Say("You have no ability points to spend.", true);
            int score = CharacterApi.Score(r, stat);
            // The cap is checked against the full score from CharacterApi.Score, not only against
            // the points added so far.
            if (score >= RulesParams.ScoreCap)
                return Say(UiText.StatName(stat) + " is already " + RulesParams.ScoreCap + ".", true);
            // A missing array or one not of length 4 is replaced by four zeros before the
            // increment.
            if (r.AsiStats == null || r.AsiStats.Length != 4)
                r.AsiStats = new int[4];
            r.AsiStats[(int)stat]++;
            r.PendingAsi--;
            // The record is marked for saving after each point.
            CharacterApi.MarkDirty();
            return Say(UiText.StatName(stat) + " is now " + CharacterApi.Score(r, stat) + ".", false);
        }

        /// <summary>Spends a spell pick on a spell.</summary>
        internal static bool Learn(string spellId)
        {
            // TryPick decides and supplies the message; the sheet only shows it.
            bool ok = SpellEngine.TryPick(spellId, out string message);
            if (ok)
                _detail = spellId;
            // Learn returns TryPick's result rather than Say's.
            Say(message, !ok);
            return ok;
        }

        private static void ShowTab(Tab tab)
        {
            _tab = tab;
            Say(null, false);
        }

        private static void ShowSpell(string spellId)
        {
            _detail = spellId;
            Say(null, false);
        }

        /// <summary>
        /// Clamped only at 0 here; the upper bound is applied in DrawPaged.
        /// </summary>
        private static void Page(ref int page, int delta)
        {
            page = Math.Max(0, page + delta);
        }

        // Records the answer and redraws an open sheet. Returns true unless it was a refusal.
        private static bool Say(string message, bool bad)
        {
            _message = message;
            _messageBad = bad;
            // With the sheet closed the answer is only stored, where Message can still read it.
            if (IsOpen)
                Rebuild();
            // The bool lets each handler return its outcome in one line.
            return !bad;
        }

        // ------------------------------------------------------------------
        // The draft
        // ------------------------------------------------------------------

        private static Draft EnsureDraft()
        {
            CharacterRecord r = CharacterApi.Local;
            if (r == null)
                return null;
            // Reused only for the same record object; a new local record gets a new draft.
            if (_draft != null && _draft.For == r)
                return _draft;
            // Starts from the record's race and class, which may still be None.
            _draft = new Draft { For = r, Race = r.Race, Class = r.Class };
            // A record's scores that fit the point buy are the start; otherwise every score is 8.
            _draft.Stats = r.BaseStats != null && DndMath.ValidatePointBuy(r.BaseStats) == null
                ? (int[])r.BaseStats.Clone()
                : new[] { RulesParams.PointBuyMin, RulesParams.PointBuyMin, RulesParams.PointBuyMin, RulesParams.PointBuyMin };
            // Only keys listed in ChoiceOptions are copied from the record.
            if (r.Choices != null)
                foreach (KeyValuePair<string, string> kv in r.Choices)
                    if (ClassData.ChoiceOptions.ContainsKey(kv.Key))
                        _draft.Choices[kv.Key] = kv.Value;
            // Trims choices that do not fit the race and class and adds defaults.
            SyncChoices(_draft);
            return _draft;
        }

        /// <summary>The choices the class and race ask for, the class's first.</summary>
        private static List<string> ChoiceKeys(Draft d)
        {
            // Class keys come first; a race key the class already asks for is not added twice.
            List<string> keys = new List<string>();
            ClassDef cd = ClassData.Get(d.Class);
            RaceDef rd = RaceData.Get(d.Race);
            if (cd != null && cd.ChoiceKeys != null)
                keys.AddRange(cd.ChoiceKeys);
            if (rd != null && rd.ChoiceKeys != null)
                foreach (string key in rd.ChoiceKeys)
                    if (!keys.Contains(key))
                        keys.Add(key);
            return keys;
        }

        // Choices the class and race no longer ask for go; new ones start at the suggested default.
        private static void SyncChoices(Draft d)
        {
            List<string> keys = ChoiceKeys(d);
            // Iterates over a copy of the keys, because removing from a dictionary while
            // enumerating it throws.
            foreach (string key in d.Choices.Keys.ToList())
                if (!keys.Contains(key))
                    d.Choices.Remove(key);
            // Only keys that have a default are filled; the others stay unset until chosen, and
            // Confirm refuses them unless they are optional.
            foreach (string key in keys)
                if (!d.Choices.ContainsKey(key) && ClassData.ChoiceDefaults.TryGetValue(key, out string value))
                    d.Choices[key] = value;
        }

        // ------------------------------------------------------------------
        // Drawing
        // ------------------------------------------------------------------

        private static void Rebuild()
        {
            // Cleared first, so a Rebuild called from Say also covers a pending MarkDirty.
            _dirty = false;
            if (_content == null)
                return;
            // Everything is torn down and drawn again at fixed positions; no element is updated in
            // place.
            UiKit.Clear(_content);
            CharacterRecord r = CharacterApi.Local;
            if (r == null)
            {
                AddText("No character is loaded yet.", 0f, 0f, ContentWidth, 30f, 16, Palette.Text);
                return;
            }
            // No tabs before creation; the draft screen is the whole sheet.
            if (!r.Confirmed)
                DrawCreation(EnsureDraft());
            else
            {
                // The button of the current tab is drawn as selected.
                AddButton("Character", 0f, 0f, 150f, 32f, delegate { ShowTab(Tab.Character); }, _tab == Tab.Character);
                AddButton("Spells", 160f, 0f, 150f, 32f, delegate { ShowTab(Tab.Spells); }, _tab == Tab.Spells);
                AddButton("Features", 320f, 0f, 150f, 32f, delegate { ShowTab(Tab.Features); }, _tab == Tab.Features);
                switch (_tab)
                {
                    case Tab.Spells:
                        DrawSpells(r);
                        break;
                    case Tab.Features:
                        DrawFeatures(r);
                        break;
                    default:
                        DrawCharacter(r);
                        break;
                }
            }
            // The answer line sits at a fixed place under every screen.
            if (!string.IsNullOrEmpty(_message))
                AddText(_message, 0f, 610f, ContentWidth, 30f, 15, _messageBad ? Palette.Bad : Palette.Good);
        }

        private static void DrawCreation(Draft d)
        {
            AddText("Create your character", 0f, 0f, ContentWidth, 28f, 20, Palette.Beige);
            AddText("Choose a race and a class, spend " + RulesParams.PointBuyBudget + " points on your ability scores ("
                    + RulesParams.PointBuyMin + "-" + RulesParams.PointBuyMax + " each), make your choices, then confirm.",
                0f, 28f, ContentWidth, 22f, 14, Palette.Grey);

            // Race
            RaceDef rd = RaceData.Get(d.Race);
            // With no race chosen yet, only a prompt is shown.
            AddText(rd == null ? "Race: choose one."
                    : "Race: " + rd.Name + " - " + rd.Summary + " Traits: "
                      + string.Join(", ", (rd.TraitIds ?? new string[0]).Select(UiText.FeatureName)) + ".",
                0f, 56f, ContentWidth, 40f, 15, Palette.Text);
            // Ordered by enum id and laid out five per row, 180 apart; race 7 is at x 360 in the
            // second row at y 134.
            List<RaceDef> races = RaceData.Defs.Values.OrderBy(x => x.Id).ToList();
            for (int i = 0; i < races.Count; i++)
            {
                // Copied to a local so each button's delegate keeps its own race.
                RaceId id = races[i].Id;
                AddButton(races[i].Name, (i % 5) * 180f, 100f + (i / 5) * 34f, 172f, 30f, delegate { PickRace(id); }, id == d.Race);
            }

            // Class
            ClassDef cd = ClassData.Get(d.Class);
            if (cd == null)
                AddText("Class: choose one.", 0f, 172f, ContentWidth, 60f, 15, Palette.Text);
            else
            {
                // The class's level-1 features, without "asi", or an empty list when the table has
                // no level 1.
                List<string> first = cd.FeaturesByLevel.TryGetValue(1, out string[] ids)
                    ? ids.Where(x => x != "asi").Select(UiText.FeatureName).ToList()
                    : new List<string>();
                AddText("Class: " + cd.Name + " - " + cd.Summary + "\nHit die d" + cd.HitDie + " | Armor: "
                        + UiText.ArmorText(cd.Armor) + " | " + UiText.CasterName(cd.Caster) + " | Level 1: "
                        + (first.Count > 0 ? string.Join(", ", first) : "-") + "\nSpells: " + SpellPickData.Describe(cd.Id),
                    0f, 172f, ContentWidth, 62f, 14, Palette.Text);
            }
            // Six class buttons per row, 150 apart, from y 236.
            List<ClassDef> classes = ClassData.Defs.Values.OrderBy(x => x.Id).ToList();
            for (int i = 0; i < classes.Count; i++)
            {
                ClassId id = classes[i].Id;
                AddButton(classes[i].Name, (i % 6) * 150f, 236f + (i / 6) * 34f, 144f, 30f, delegate { PickClass(id); }, id == d.Class);
            }

            // Point buy
            int spent = DndMath.PointBuySpent(d.Stats);
            AddText("Ability scores: " + spent + " of " + RulesParams.PointBuyBudget + " points spent ("
                    + (RulesParams.PointBuyBudget - spent) + " left)", 0f, 308f, ContentWidth, 24f, 16, Palette.Beige);
            for (int i = 0; i < 4; i++)
            {
                Stat stat = (Stat)i;
                // Race bonuses are read only where the race defines one at this index; the shown
                // total is clamped with ClampScore.
                int bonus = rd != null && rd.StatBonus != null && rd.StatBonus.Length > i ? rd.StatBonus[i] : 0;
                int total = DndMath.ClampScore(d.Stats[i] + bonus);
                // Scores in the class's PrimaryStats are marked with a star and drawn in gold.
                bool primary = cd != null && cd.PrimaryStats != null && Array.IndexOf(cd.PrimaryStats, stat) >= 0;
                float y = 334f + i * 34f;
                AddText(UiText.StatName(stat) + " " + d.Stats[i] + (bonus != 0 ? " " + UiText.Signed(bonus) + " race" : "")
                        + " = " + total + " (" + UiText.Signed(DndMath.Mod(total)) + ")" + (primary ? " *" : "") + "  "
                        + UiText.StatBlurb(stat), 0f, y + 4f, 620f, 26f, 15, primary ? Palette.Gold : Palette.Text);
                // Repeats Raise's checks on a copy, so the plus button is disabled exactly where
                // Raise would refuse.
                int[] next = (int[])d.Stats.Clone();
                next[i]++;
                bool canRaise = d.Stats[i] < RulesParams.PointBuyMax && DndMath.PointBuySpent(next) <= RulesParams.PointBuyBudget;
                // The minus button is enabled only above the minimum, matching Lower.
                AddButton(UiText.StatName(stat) + " -", 640f, y, 80f, 30f, delegate { Lower(stat); }, false,
                    d.Stats[i] > RulesParams.PointBuyMin);
                AddButton(UiText.StatName(stat) + " +", 730f, y, 80f, 30f, delegate { Raise(stat); }, false, canRaise);
            }

            // Choices
            float cy = 476f;
            foreach (string key in ChoiceKeys(d))
            {
                bool optional = ClassData.IsChoiceOptional(d.Class, key);
                // current stays null when the choice is unset; it then shows as "none".
                d.Choices.TryGetValue(key, out string current);
                AddText(UiText.Pretty(key) + ": "
                        + (string.IsNullOrEmpty(current) ? "none" : string.Join(", ", current.Split(',').Select(UiText.Pretty)))
                        + (optional ? " (optional)" : ""), 0f, cy + 4f, 240f, 26f, 15, Palette.Text);
                float x = 250f;
                foreach (string option in ClassData.AllowedValues(key))
                {
                    // Copied so each option button passes its own value.
                    string value = option;
                    // An option is marked selected when it appears in the comma-joined current
                    // value.
                    AddButton(UiText.Pretty(option), x, cy, 120f, 30f, delegate { Choose(key, value); },
                        (current ?? "").Split(',').Contains(option));
                    x += 126f;
                }
                // Optional choices get a button that clears them through Choose(key, null), marked
                // when nothing is chosen.
                if (optional)
                    AddButton("No " + UiText.Pretty(key).ToLowerInvariant(), x, cy, 150f, 30f, delegate { Choose(key, null); },
                        string.IsNullOrEmpty(current));
                cy += 36f;
            }

            // Enabled once race and class are set; Confirm reports the remaining checks itself.
            AddButton("Confirm", 0f, 560f, 200f, 36f, delegate { Confirm(); }, false,
                d.Race != RaceId.None && d.Class != ClassId.None);
        }

        private static void DrawCharacter(CharacterRecord r)
        {
            Player p = Player.m_localPlayer;
            ClassDef cd = ClassData.Get(r.Class);
            RaceDef rd = RaceData.Get(r.Race);
            string className = cd != null ? cd.Name : r.Class.ToString();
            string raceName = rd != null ? rd.Name : r.Race.ToString();
            AddText("Level " + r.Level + " " + raceName + " " + className, 0f, 44f, ContentWidth, 28f, 20, Palette.Beige);

            // XP toward the next level is shown only below the cap.
            int cap = CharacterApi.LevelCap();
            string boss = UiText.NextBossName();
            string progress = "XP " + r.Xp;
            if (r.Level < cap)
                progress += " / " + DndMath.XpForLevel(r.Level + 1) + " for level " + (r.Level + 1) + ".";
            else
                progress += ". Level cap " + cap + " reached" + (r.Level < UiText.ConfiguredMaxLevel() && boss != null
                    ? ": defeat " + boss + " to raise it." : ".");
            AddText(progress, 0f, 74f, ContentWidth, 22f, 15, Palette.Text);

            string line = "Proficiency " + UiText.Signed(DndMath.ProficiencyBonus(r.Level));
            if (cd != null)
                line += " | Hit die d" + cd.HitDie + " | Armor: " + UiText.ArmorText(cd.Armor) + " | " + UiText.CasterName(cd.Caster);
            AddText(line, 0f, 98f, ContentWidth, 22f, 15, Palette.Text);
            // Empty without a local player; the spell part below is joined with " | " only when
            // this part has text.
            line = p != null
                ? "Wearing: " + UiText.ArmorCategoryName(CharacterApi.WornArmorCategory(p))
                  + (CharacterApi.IsArmorProficient(p) ? " (proficient)" : " (not proficient: spells and stamina suffer)")
                : "";
            // Spell points and save DC appear only for a class with points at this level.
            int maxPoints = SpellPoints.MaxFor(r.Class, r.Level);
            if (maxPoints > 0)
                line += (line.Length > 0 ? " | " : "") + "Spell points " + SpellPoints.Current(r) + "/" + maxPoints
                        + " | Spell save DC " + DndMath.SpellSaveDc(r.Level, CharacterApi.Mod(r, Stat.MAG));
            AddText(line, 0f, 122f, ContentWidth, 22f, 15, Palette.Text);

            AddText("Ability scores" + (r.PendingAsi > 0
                    ? ": " + r.PendingAsi + " ability point" + (r.PendingAsi == 1 ? "" : "s") + " to spend" : ""),
                0f, 154f, ContentWidth, 24f, 16, r.PendingAsi > 0 ? Palette.Gold : Palette.Beige);
            for (int i = 0; i < 4; i++)
            {
                Stat stat = (Stat)i;
                int score = CharacterApi.Score(r, stat);
                int bonus = rd != null && rd.StatBonus != null && rd.StatBonus.Length > i ? rd.StatBonus[i] : 0;
                int asi = r.AsiStats != null && r.AsiStats.Length > i ? r.AsiStats[i] : 0;
                float y = 182f + i * 34f;
                // A missing base score is shown as 10.
                AddText(UiText.StatName(stat) + " " + score + " (" + UiText.Signed(DndMath.Mod(score)) + ")  base "
                        + (r.BaseStats != null && r.BaseStats.Length > i ? r.BaseStats[i] : 10)
                        + (bonus != 0 ? ", race " + UiText.Signed(bonus) : "") + (asi != 0 ? ", points " + UiText.Signed(asi) : "")
                        + "  " + UiText.StatBlurb(stat), 0f, y + 4f, 700f, 26f, 15, Palette.Text);
                // Raise buttons exist only while points are pending, and are disabled at the score
                // cap, matching SpendPoint.
                if (r.PendingAsi > 0)
                    AddButton("Raise " + UiText.StatName(stat), 720f, y, 150f, 30f, delegate { SpendPoint(stat); }, false,
                        score < RulesParams.ScoreCap);
            }

            float cy = 326f;
            // Choices are listed in ChoiceOptions order, each list value trimmed.
            if (r.Choices != null)
                foreach (string key in ClassData.ChoiceOptions.Keys)
                    if (r.Choices.TryGetValue(key, out string value) && !string.IsNullOrEmpty(value))
                    {
                        AddText(UiText.Pretty(key) + ": " + string.Join(", ", value.Split(',').Select(v => UiText.Pretty(v.Trim()))),
                            0f, cy, ContentWidth, 22f, 15, Palette.Text);
                        cy += 24f;
                    }
            if (rd != null)
            {
                AddText(rd.Name + ": " + rd.Summary, 0f, cy + 6f, ContentWidth, 40f, 14, Palette.Grey);
                cy += 46f;
            }
            if (cd != null)
            {
                AddText(cd.Name + ": " + cd.Summary, 0f, cy, ContentWidth, 40f, 14, Palette.Grey);
                cy += 46f;
            }
            // Points to the Spells tab when any picks wait.
            SpellEngine.SpendablePicks(r, out int cantrips, out int spells);
            if (cantrips + spells > 0)
                AddText("Spell picks waiting: " + SpellPickData.Describe(new PickCount(cantrips, spells)) + " (see Spells).",
                    0f, cy, ContentWidth, 22f, 15, Palette.Gold);
        }

        private static void DrawSpells(CharacterRecord r)
        {
            Player p = Player.m_localPlayer;
            int maxPoints = SpellPoints.MaxFor(r.Class, r.Level);
            int highest = CharacterApi.HighestSlotLevel(r);
            // The highest spell level is added only when it is above 0.
            string head = maxPoints > 0
                ? "Spell points " + SpellPoints.Current(r) + "/" + maxPoints + " | Spell save DC "
                  + DndMath.SpellSaveDc(r.Level, CharacterApi.Mod(r, Stat.MAG))
                  + (highest > 0 ? " | Up to " + SpellPoints.Ordinal(highest) + "-level spells" : "")
                : "Your class has no spell points.";
            AddText(head, 0f, 44f, ContentWidth, 22f, 15, Palette.Text);
            AddText(SpellPickData.Describe(r.Class), 0f, 66f, ContentWidth, 22f, 13, Palette.Grey);

            // Left: the picks, then the known spells.
            float y = 96f;
            // Cantrips are offered before spells when both picks wait.
            SpellEngine.SpendablePicks(r, out int cantrips, out int spells);
            if (cantrips + spells > 0)
            {
                AddText("Learn: " + SpellPickData.Describe(new PickCount(cantrips, spells)) + " to pick", 0f, y, 440f, 22f, 16, Palette.Gold);
                y += 26f;
                List<SpellDef> offer = new List<SpellDef>();
                if (cantrips > 0)
                    offer.AddRange(SpellEngine.PickableFor(r, true));
                if (spells > 0)
                    offer.AddRange(SpellEngine.PickableFor(r, false));
                // Five picks per page; y moves below the list and its page buttons.
                y = DrawPaged(offer, ref _pickPage, 5, y, "Picks", delegate(SpellDef s, float rowY)
                {
                    string id = s.Id;
                    AddButton("Learn " + s.Name, 0f, rowY, 220f, 28f, delegate { Learn(id); });
                    AddText(UiText.SpellMeta(s), 228f, rowY + 5f, 212f, 24f, 12, Palette.Grey);
                });
                y += 8f;
            }
            // The known list is always shown, five or six rows per page below the picks.
            List<SpellDef> known = SpellEngine.KnownTo(r).ToList();
            AddText("Known spells (" + known.Count + ")", 0f, y, 440f, 22f, 16, Palette.Beige);
            y += 26f;
            if (known.Count == 0)
                AddText("None yet.", 0f, y, 440f, 22f, 14, Palette.Grey);
            else
                DrawPaged(known, ref _knownPage, 6, y, "Known", delegate(SpellDef s, float rowY)
                {
                    string id = s.Id;
                    // The spell shown on the right is marked selected.
                    AddButton("About " + s.Name, 0f, rowY, 220f, 28f, delegate { ShowSpell(id); }, id == _detail);
                    AddText(UiText.SpellMeta(s), 228f, rowY + 5f, 212f, 24f, 12, Palette.Grey);
                });

            // Right: the chosen spell's text, then the spell bar.
            SpellDef detail = SpellEngine.Get(_detail);
            // Nothing is drawn on the right when Get gives no spell.
            if (detail != null)
            {
                // A null answer from PreviewFailure means the spell can be cast now; any other
                // answer is shown as the reason.
                string refusal = SpellEngine.PreviewFailure(p, r, detail);
                AddText(SpellEngine.Tooltip(detail, r), 460f, 96f, 440f, 330f, 13, Palette.Text);
                AddText(refusal == null ? "Ready to cast." : "Now: " + refusal, 460f, 430f, 440f, 22f, 14,
                    refusal == null ? Palette.Good : Palette.Bad);
            }
            AddText("Spell bar (keys " + UiInput.SlotKeyLabel(0) + "-" + UiInput.SlotKeyLabel(UiInput.BarSlots - 1)
                    + "; click a slot to choose its spell)", 460f, 460f, 440f, 22f, 14, Palette.Beige);
            // The number of buttons follows the record's spell bar, none when it is null.
            int slots = r.SpellBar != null ? r.SpellBar.Length : 0;
            for (int i = 0; i < slots; i++)
            {
                int slot = i;
                string id = r.SpellBar[i];
                // Two columns 222 apart, 30 down per row; slot index 3 is at x 682, y 516. A click
                // opens the radial for that slot.
                AddButton("Slot " + (i + 1) + ": " + (string.IsNullOrEmpty(id) ? "empty" : UiText.SpellName(id)),
                    460f + (i % 2) * 222f, 486f + (i / 2) * 30f, 216f, 26f, delegate { SpellRadial.OpenForSlot(slot); });
            }
        }

        private static void DrawFeatures(CharacterRecord r)
        {
            // The key of each feature that has a tile.
            Dictionary<string, string> keys = new Dictionary<string, string>();
            // If listing tiles fails, the features are still shown, only without key labels.
            try
            {
                foreach (ActiveBase tile in FeatureRegistry.ActiveFor(r))
                    keys[tile.Id] = UiInput.FeatureKeyLabel(tile.Key);
            }
            catch (Exception e) { TWLog.Debug("[UI] feature tiles unavailable: " + e.Message); }

            // "asi" entries are left out here as well.
            List<FeatureInfo> features = UiText.FeaturesFor(r).Where(f => f.Id != "asi").ToList();
            AddText("Your features (level " + r.Level + "); a feature with a key is used with it.", 0f, 44f, ContentWidth, 22f, 15, Palette.Beige);
            // Seven features per page, 70 high, leaving room for a two-line description.
            DrawPaged(features, ref _featurePage, 7, 72f, "Features", delegate(FeatureInfo f, float rowY)
            {
                // Level 0 entries are shown as race traits.
                string name = f.Name
                              + (f.Level > 0 ? " (level " + f.Level + ")" : " (race)")
                              + (keys.TryGetValue(f.Id, out string key) ? "  [" + key + "]" : "");
                AddText(name, 0f, rowY, ContentWidth, 22f, 16, Palette.Gold);
                AddText(f.Description, 12f, rowY + 22f, ContentWidth - 12f, 44f, 13, Palette.Text);
            }, 70f);
        }

        // One page of a list, with the page buttons under it; returns the y below.
        private static float DrawPaged<T>(List<T> items, ref int page, int pageSize, float y, string what,
            Action<T, float> row, float rowHeight = 32f)
        {
            // Ceiling division with at least one page: 13 items at 5 per page give 3 pages, and 0
            // items give 1.
            int pages = Math.Max(1, (items.Count + pageSize - 1) / pageSize);
            // Pulls an index that Page pushed too far, or one left from a longer list, back into
            // range.
            page = Mathf.Clamp(page, 0, pages - 1);
            foreach (T item in items.Skip(page * pageSize).Take(pageSize))
            {
                row(item, y);
                y += rowHeight;
            }
            if (pages > 1)
            {
                // The tag is copied so the button delegates keep it.
                string tag = what;
                // The page buttons are disabled at each end.
                AddButton("< " + tag, 0f, y, 110f, 26f, delegate { PageOf(tag, -1); }, false, page > 0);
                AddText((page + 1) + "/" + pages, 120f, y + 4f, 60f, 22f, 13, Palette.Grey);
                AddButton(tag + " >", 180f, y, 110f, 26f, delegate { PageOf(tag, 1); }, false, page < pages - 1);
                y += 32f;
            }
            return y;
        }

        /// <summary>
        /// Any tag other than "Picks" or "Known" moves the feature page.
        /// </summary>
        private static void PageOf(string what, int delta)
        {
            switch (what)
            {
                case "Picks":
                    Page(ref _pickPage, delta);
                    break;
                case "Known":
                    Page(ref _knownPage, delta);
                    break;
                default:
                    Page(ref _featurePage, delta);
                    break;
            }
            // Redraws with the new page and clears the message.
            Say(null, false);
        }

        /// <summary>
        /// x and y are offsets from the top left of the content area.
        /// </summary>
        private static Text AddText(string text, float x, float y, float width, float height, int size, Color color)
        {
            Text t = UiKit.NewText(_content, "Text", text, size, color);
            UiKit.TopLeft(t.rectTransform, x, y, width, height);
            return t;
        }

        private static Button AddButton(string label, float x, float y, float width, float height, UnityAction onClick,
            bool selected = false, bool interactable = true)
        {
            // Mark draws the selected state and turns clicks off when interactable is false.
            Button b = UiKit.NewButton(_content, label, 15, onClick);
            UiKit.TopLeft(b.transform as RectTransform, x, y, width, height);
            UiKit.Mark(b, selected, interactable);
            return b;
        }
    }
}
