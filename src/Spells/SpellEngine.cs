using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using FennoTia.Core;
using FennoTia.Features;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FennoTia.Spells
{
    /// <summary>
    /// The spellcasting engine: getting spells, paying for them, casting them, and the
    /// tooltip that tells the player what it will do.
    /// </summary>
    public static class SpellEngine
    {
        // ---- hooks ----------------------------------------------------------

        public static Func<SpellDef, int> ExtraTargets;
        public static Action<SpellDef> ExtraTargetsUnused;
        public static Func<SpellDef, bool> InstantCast;
        public static Func<SpellDef, float> HealMultiplier;
        public static Action<SpellDef, int> OnCast;

        // ---- access ---------------------------------------------------------

        public static IReadOnlyList<SpellDef> All => SpellData.All;

        /// <summary>
        /// Built on first use from SpellData.All and never rebuilt, so spells added to that list
        /// later are not found here. With duplicate ids, the last one wins.
        /// </summary>
        static Dictionary<string, SpellDef> _byId;

        public static SpellDef Get(string id)
        {
            // Null and empty ids return null before the cache is built.
            if (string.IsNullOrEmpty(id)) return null;
            if (_byId == null)
            {
                var d = new Dictionary<string, SpellDef>(StringComparer.Ordinal);
                foreach (var s in SpellData.All) d[s.Id] = s;
                _byId = d;
            }
            // Lookups are ordinal and case-sensitive.
            return _byId.TryGetValue(id, out var found) ? found : null;
        }

        public static IEnumerable<SpellDef> AvailableTo(CharacterRecord r)
        {
            var list = new List<SpellDef>();
            // If something throws partway, the error is logged and the spells gathered so far are
            // returned.
            try
            {
                // A missing or unconfirmed character gets an empty list, not null.
                if (r == null || !r.Confirmed) return list;
                foreach (var s in SpellData.All)
                    if (IsAvailable(r, s)) list.Add(s);
            }
            catch (Exception e) { TWLog.Error("[Spells] AvailableTo failed: " + e); }
            return list;
        }

        public static IEnumerable<SpellDef> KnownTo(CharacterRecord r)
        {
            var list = new List<SpellDef>();
            try
            {
                if (r == null || !r.Confirmed) return list;
                foreach (var s in SpellData.All)
                    if (IsKnown(r, s)) list.Add(s);
            }
            catch (Exception e) { TWLog.Error("[Spells] KnownTo failed: " + e); }
            return list;
        }

        internal static bool IsFreeSpell(CharacterRecord r, SpellDef s)
            => r != null && s != null && Array.IndexOf(SpellRoster.Granted(r.Class, r.Level), s.Id) >= 0;

        /// <summary>
        /// A spell is known three ways: granted by the roster at the character's class and level,
        /// granted by race, or picked and stored in KnownSpells.
        /// </summary>
        internal static bool IsKnown(CharacterRecord r, SpellDef s) =>
            r != null && s != null && (IsFreeSpell(r, s) || RacialFreeCast(r, s, out _) || (r.KnownSpells != null && r.KnownSpells.Contains(s.Id)));

        internal static bool IsAvailable(CharacterRecord r, SpellDef s)
        {
            if (!IsKnown(r, s)) return false;
            // Roster and racial grants can be cast whatever the character's slot level.
            if (IsFreeSpell(r, s) || RacialFreeCast(r, s, out _)) return true;
            // Cantrips are always castable once known. Other spells need a level at or below the
            // highest slot, so a level 3 spell with highest slot 2 is refused.
            return s.Level == 0 || s.Level <= CharacterApi.HighestSlotLevel(r);
        }

        /// <summary>
        /// 5E tiefling Infernal Legacy: Hellish Rebuke is granted, with a free casting tracked
        /// as a feature use.
        /// </summary>
        internal static bool RacialFreeCast(CharacterRecord r, SpellDef s, out string featureId)
        {
            featureId = null;
            // Only a tiefling with the infernal_legacy feature qualifies, and only for
            // hellish_rebuke.
            if (r == null || s == null || r.Race != RaceId.Tiefling || !CharacterApi.HasFeature(r, "infernal_legacy")) return false;
            if (s.Id == "hellish_rebuke") { featureId = "infernal_legacy"; return true; }
            return false;
        }

        /// <summary>The spells this character could be offered at a level-up screen.</summary>
        public static IEnumerable<SpellDef> PickableFor(CharacterRecord r, bool cantrip)
        {
            var list = new List<SpellDef>();
            try
            {
            if (r == null || r.Class == ClassId.None) return list;
            var highest = CharacterApi.HighestSlotLevel(r);
            foreach (var s in SpellData.All)
            {
                if (s.Classes == null || !SpellRoster.OnPickList(r, s)) continue;
                // The flag picks exactly one group: level 0 spells for cantrip picks, every other
                // level for spell picks.
                if (cantrip != (s.Level == 0)) continue;
                if (!cantrip && s.Level > highest) continue;
                // Roster grants and spells already picked are never offered again.
                if (IsFreeSpell(r, s)) continue;
                if (r.KnownSpells != null && r.KnownSpells.Contains(s.Id)) continue;
                list.Add(s);
            }
            // Ordered by level, then ordinally by name, so the list is stable between openings.
            list.Sort((a, b) => a.Level != b.Level ? a.Level.CompareTo(b.Level) : string.CompareOrdinal(a.Name, b.Name));
            }
            catch (Exception e) { TWLog.Error("[Spells] PickableFor failed: " + e); }
            return list;
        }

        /// <summary>How many lines of the pick screen are real: capped by the offer.</summary>
        public static void SpendablePicks(CharacterRecord r, out int cantrips, out int spells)
        {
            cantrips = 0; spells = 0;
            if (r == null || !r.Confirmed) return;
            // Pending picks are capped by what can actually be offered. For example, 3 pending
            // picks with 2 pickable spells shows 2. The stored pending count is not changed.
            if (r.PendingCantripPicks > 0) cantrips = Math.Min(r.PendingCantripPicks, PickableFor(r, true).Count());
            if (r.PendingSpellPicks > 0) spells = Math.Min(r.PendingSpellPicks, PickableFor(r, false).Count());
        }

        /// <summary>Adds the spell to the record's known spells and to the first empty slot of its bar.</summary>
        internal static void AddKnown(CharacterRecord r, SpellDef def)
        {
            // The list is created on first pick.
            if (r.KnownSpells == null) r.KnownSpells = new List<string>();
            r.KnownSpells.Add(def.Id);
            // The bar is kept at 8 slots. A null bar becomes 8 empty slots, and a longer bar
            // loses its entries past the eighth.
            if (r.SpellBar == null || r.SpellBar.Length != 8) Array.Resize(ref r.SpellBar, 8);
            if (Array.IndexOf(r.SpellBar, def.Id) < 0)
            {
                // With no empty slot, the spell is still learned but not placed on the bar.
                int free = Array.FindIndex(r.SpellBar, string.IsNullOrEmpty);
                if (free >= 0) r.SpellBar[free] = def.Id;
            }
        }

        /// <summary>
        /// Spend one pick on <paramref name="spellId"/>. Returns false with a reason if the
        /// character is no longer eligible.
        /// </summary>
        public static bool TryPick(string spellId, out string message)
        {
            message = null;
            try
            {
                var r = CharacterApi.Local;
                if (r == null || !r.Confirmed) { message = "You have no character yet."; return false; }
                var def = Get(spellId);
                if (def == null) { message = "Unknown spell."; return false; }

                bool cantrip = def.Level == 0;
                // These checks follow the same rules as PickableFor, so anything offered there
                // passes here.
                if ((cantrip ? r.PendingCantripPicks : r.PendingSpellPicks) <= 0)
                { message = cantrip ? "You have no cantrip picks left." : "You have no spell picks left."; return false; }
                if (def.Classes == null || !SpellRoster.OnPickList(r, def))
                { message = def.Name + " is not on your class spell list."; return false; }
                if (IsFreeSpell(r, def) || (r.KnownSpells != null && r.KnownSpells.Contains(def.Id)))
                { message = "You already know " + def.Name + "."; return false; }
                var highest = CharacterApi.HighestSlotLevel(r);
                if (!cantrip && def.Level > highest)
                { message = def.Name + " needs " + SpellPoints.Ordinal(def.Level) + "-level spells"
                    + (highest > 0 ? " (you can cast up to " + SpellPoints.Ordinal(highest) + ")." : "."); return false; }

                // Nothing is changed until every check above has passed.
                AddKnown(r, def);
                if (cantrip) r.PendingCantripPicks--; else r.PendingSpellPicks--;
                // Marks the record for saving after the pick.
                CharacterApi.MarkDirty();
                message = "Learned " + def.Name + ".";
                return true;
            }
            catch (Exception e) { TWLog.Error("[Spells] TryPick('" + spellId + "') failed: " + e); message = "Could not learn that spell."; return false; }
        }

        // ---- skills ---------------------------------------------------------

        /// <summary>The skill a spell's numbers run on. Unknown skills read as Elemental Magic.</summary>
        public static Skills.SkillType SkillTypeOf(SpellDef s) => s == null ? Skills.SkillType.ElementalMagic : SkillTypeOf(s.Skill);
        /// <summary>
        /// Blood maps to BloodMagic and Faith to Faith.Skill. Every other value reads as
        /// ElementalMagic.
        /// </summary>
        public static Skills.SkillType SkillTypeOf(SpellSkill s) => s == SpellSkill.Blood ? Skills.SkillType.BloodMagic
                                                        : s == SpellSkill.Faith ? Faith.Skill : Skills.SkillType.ElementalMagic;

        /// <summary>
        /// Save DC for a cast, from whoever is casting: the local player when asked about the
        /// local player, otherwise the caster's level and own skill.
        /// </summary>
        public static int SpellDcFor(Player p, Skills.SkillType skill)
        {
            try
            {
                // A null player means the local player.
                p = p ?? Player.m_localPlayer;
                float lvl = 0f;
                // If reading the skill throws, it counts as 0 and the DC is still computed.
                if (p != null) { try { lvl = p.GetSkillLevel(skill); } catch { lvl = 0f; } }
                // The local player's DC comes from its record, which includes the MAG modifier.
                // Any other player uses proficiency for its level and a modifier of 0.
                if (p == null || p == Player.m_localPlayer)
                    return SpellDcFor(CharacterApi.Local, lvl);
                return SpellPower.SaveDc(CharacterApi.ProficiencyBonus(CharacterApi.LevelOf(p)), 0, lvl);
            }
            catch (Exception e) { TWLog.Debug("[Spells] SpellDcFor failed: " + e.Message); return 8; }
        }

        /// <summary>
        /// Without a record, the DC is 8 plus the skill bonus alone.
        /// </summary>
        public static int SpellDcFor(CharacterRecord r, float skillLevel) =>
            r == null ? 8 + SpellPower.DcSkillBonus(skillLevel)
                      : SpellPower.SaveDc(CharacterApi.ProficiencyBonus(r.Level), CharacterApi.Mod(r, Stat.MAG), skillLevel);

        /// <summary>Healing bonus: 1 by default, replaceable by a HealMultiplier hook.</summary>
        internal static float HealBonus(SpellDef s)
        {
            // A negative hook result is clamped to 0. If the hook throws, the bonus is 1.
            try { return HealMultiplier != null ? Math.Max(0f, HealMultiplier(s)) : 1f; }
            catch (Exception e) { TWLog.Debug("[Spells] HealMultiplier hook failed: " + e.Message); return 1f; }
        }

        /// <summary>Everything SpellText substitutes, in one place so Tooltip and Describe agree.</summary>
        internal static SpellTextNumbers TextNumbers(SpellDef s, CharacterRecord r, int level)
        {
            var n = SpellTextNumbers.Home;
            n.Floor = Scaling.Floor;
            n.PerPoint = Scaling.PowerPerDicePoint;
            n.CantripPerPoint = Scaling.CantripPowerPerDicePoint;
            n.SleepHpPerPoint = SpellCfg.SleepHpPerPoolPoint.Value;
            n.RootSeconds = SpellCfg.RootSeconds.Value;
            // The tier is taken from the local player even when r is another character.
            n.Tier = SpellFocus.TierScale(Player.m_localPlayer, r, s, level);
            // Without a record, MagMod and Bonus keep their Home values.
            if (r != null)
            {
                var mag = CharacterApi.Mod(r, Stat.MAG);
                n.MagMod = mag;
                // Healing spells scale by HealBonus. Every other damage type scales by the class
                // damage bonus for that type.
                n.Bonus = SpellMath.MagFactor(mag) *
                          (s.DamageType == DndDamage.Healing ? HealBonus(s) : SpellMath.ClassDamageBonus(r, mag, s.DamageType));
            }
            return n;
        }

        /// <summary>The spell's full effect text: summary plus every number for r's level, tier and skill.</summary>
        public static string Tooltip(SpellDef s, CharacterRecord r)
        {
            if (s == null) return "";
            try
            {
                var sb = new System.Text.StringBuilder();
                // An unconfirmed record counts as no character for the DC and the unlock lines.
                bool confirmed = r != null && r.Confirmed;
                float skill = SkillFor(s, r);

                sb.Append(s.Name).Append('\n');
                sb.Append(s.Level <= 0 ? "Cantrip" : "Level " + s.Level + " spell").Append("  |  ")
                  .Append(SpellText.SkillName(s.Skill));
                if (s.Concentration) sb.Append("  |  Concentration");
                sb.Append('\n').Append(Describe(s, r)).Append('\n');

                if (s.Save != SaveType.None)
                    sb.Append("Save: ").Append(s.Save == SaveType.Physical ? "STR / DEX / CON" : "MAG")
                      .Append(", DC ").Append(SpellDcFor(confirmed ? r : null, skill)).Append('\n');

                // Resolved geometry, since class mechanics can change it.
                var meta = new List<string>();
                // Range and radius are only listed above these small thresholds. The values shown
                // are resolved for r, not the raw definition.
                if (s.Range > 0.5f) meta.Add("Range " + SpellText.Metres(SpellGeometry.Range(s, r)));
                if (s.Radius > 0.05f) meta.Add("Radius " + SpellText.Metres(SpellGeometry.Radius(s, r)));
                // Only cantrips show a cooldown line. Levelled spells show their spell-point cost
                // instead.
                if (s.Level <= 0 && s.Cooldown > 0.05f) meta.Add("Cooldown " + s.Cooldown.ToString("0.#") + " s");
                if (s.Level > 0) meta.Add("Costs " + SpellPoints.Cost(s.Level) + " spell points"
                                          + (s.Level >= 6 ? ", once per long rest" : ""));
                if (meta.Count > 0) sb.Append(string.Join("  |  ", meta)).Append('\n');

                // Roster and racial grants never get the "not castable yet" line.
                if (confirmed && s.Level > CharacterApi.HighestSlotLevel(r) && !IsFreeSpell(r, s)
                    && !RacialFreeCast(r, s, out _))
                    sb.Append("Not castable yet: needs ").Append(SpellPoints.Ordinal(s.Level)).Append("-level spells.").Append('\n');

                var unlocks = SpellUnlocks.TooltipLines(confirmed ? r : null, s.Id);
                if (unlocks.Count > 0)
                    sb.Append("Unlocks (as you gain spell levels):\n").Append(string.Join("\n", unlocks)).Append('\n');
                if (s.Classes != null && s.Classes.Length > 0)
                    sb.Append("Classes: ").Append(string.Join(", ", s.Classes.Select(c => c.ToString()))).Append('\n');

                // Every section ends with a newline, and TrimEnd removes the last one.
                return sb.ToString().TrimEnd();
            }
            catch (Exception e)
            {
                TWLog.Debug("[Spells] Tooltip failed: " + e.Message);
                // On failure the tooltip shows only the spell's name.
                return s.Name;
            }
        }

        /// <summary>Tooltip against the local character.</summary>
        public static string Tooltip(SpellDef s) => Tooltip(s, CharacterApi.Local);

        /// <summary>The spell's prose with its numbers filled in for the given character.</summary>
        public static string Describe(SpellDef s, CharacterRecord r)
        {
            if (s == null) return "";
            try
            {
                if (r == null) return s.Description ?? "";

                if (s.Id == "mage_armor")
                {
                    if (!r.Confirmed) return s.Description ?? "";
                    float bonus = MageArmor.Minimum(r, SkillFor(s, r));
                    // Worn armor is only read when r is the local record and a player exists.
                    // Otherwise it counts as 0.
                    float worn = Object.ReferenceEquals(r, CharacterApi.Local) && Player.m_localPlayer != null
                        ? Player.m_localPlayer.GetBodyArmor() : 0f;
                    // For anyone but the local player, the armor is assumed to fit.
                    bool fits = !Object.ReferenceEquals(r, CharacterApi.Local) || Player.m_localPlayer == null
                        || MageArmor.ArmorAllows(Player.m_localPlayer);
                    return MageArmor.Description(bonus, worn, fits) + " " + MageArmor.DurationText();
                }

                var n = TextNumbers(s, r, r.Level);
                n.Skill = SkillFor(s, r);
                if (s.DiceCount > 0 && s.DiceSides > 0)
                {
                    // Sleep shows an HP pool rather than a damage or healing value.
                    if (s.Id == "sleep") n.Pool = SpellPower.SleepPool(s, n.SleepHpPerPoint, n.Tier, Scaling.Factor(n.Skill));
                    else
                    {
                        var dealt = SpellMath.ValueFor(s, r, r.Level, n.Skill, 0f,
                            s.DamageType != DndDamage.Healing, false);
                        // HealBonus is applied here for healing. Damage is used as ValueFor
                        // returns it.
                        n.Value = s.DamageType == DndDamage.Healing ? dealt * HealBonus(s) : dealt;
                    }
                }
                return SpellText.Compose(s, SpellText.Prose(s.Id), n);
            }
            catch (Exception e) { TWLog.Debug("[Spells] Describe failed: " + e.Message); return s.Description ?? ""; }
        }

        /// <summary>A caster's own skill in the spell's column. 0 when there is no one to ask.</summary>
        internal static float SkillFor(SpellDef s, CharacterRecord r)
        {
            if (s == null || r == null) return 0f;
            var skill = SkillTypeOf(s);
            try
            {
                var p = Player.m_localPlayer;
                // Only the local character reads its live skill. Anyone else uses the starting
                // level for their race and class, or 0 if there is none.
                if (p != null && r == CharacterApi.Local) return p.GetSkillLevel(skill);
                return SkillData.StartingLevels(r.Race, r.Class).TryGetValue(skill, out int l) ? l : 0f;
            }
            catch { return 0f; }
        }

        // ---- cooldowns ------------------------------------------------------

        static readonly Dictionary<string, float> CooldownUntil = new Dictionary<string, float>();
        /// <summary>
        /// Negative infinity means the first Shillelagh cast is never held back by the training
        /// interval.
        /// </summary>
        static float _lastShillelaghTrain = float.NegativeInfinity;
        static float _gcdUntil, _cantripUntil, _castingUntil;

        public static float CooldownLeft(string spellId)
        {
            try
            {
                float now = Time.time;
                // The remaining time is the longest of three waits: the global cooldown, the
                // shared cantrip recovery and the spell's own cooldown. For example, 0.3 s of
                // global and 2.0 s of own cooldown gives 2.0.
                float left = Mathf.Max(0f, _gcdUntil - now);
                if (CantripRules.SharesRecovery(spellId)) left = Mathf.Max(left, _cantripUntil - now);
                if (spellId != null && CooldownUntil.TryGetValue(spellId, out float t)) left = Mathf.Max(left, t - now);
                return left;
            }
            catch { return 0f; }
        }

        /// <summary>The spell this character is holding up, for the bar and tooltips.</summary>
        public static string Concentrating => Concentration.SpellId;
        public static void EndConcentration() => Concentration.End("You stop concentrating.");

        // ---- icons ----------------------------------------------------------

        static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

        public static Sprite Icon(string spellId)
        {
            try
            {
                if (string.IsNullOrEmpty(spellId)) return null;
                // Only found icons are cached, so a miss is looked up again on the next call.
                if (Icons.TryGetValue(spellId, out var s) && s != null) return s;
                var def = Get(spellId);
                if (def == null) return null;
                var sprite = IconByName(def.IconFrom);
                if (sprite != null) Icons[spellId] = sprite;
                return sprite;
            }
            catch (Exception e) { TWLog.Debug("[Spells] Icon failed: " + e.Message); return null; }
        }

        /// <summary>First icon of a Valheim item by item name (prefab name), else its StatusEffect icon.</summary>
        internal static Sprite IconByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var odb = ObjectDB.instance;
            if (odb == null) return null;
            try
            {
                var item = odb.GetItemPrefab(name);
                if (item != null)
                {
                    var drop = item.GetComponent<ItemDrop>();
                    var icons = drop != null ? drop.m_itemData.m_shared.m_icons : null;
                    if (icons != null && icons.Length > 0 && icons[0] != null) return icons[0];
                }
                // If no item icon is found, the status effect with the same name, hashed with
                // GetStableHashCode, is tried.
                var status = odb.GetStatusEffect(name.GetStableHashCode());
                if (status != null && status.m_icon != null) return status.m_icon;
            }
            catch (Exception e) { TWLog.Debug("[Spells] IconByName(" + name + ") failed: " + e.Message); }
            return null;
        }

        internal static string LightKey(Character c)
            => "light" + (c != null ? c.GetZDOID().UserID : 0L);

        // ---- learning and casting -------------------------------------------

        /// <summary>
        /// Give the local character a spell, free (mods, scenario creators). The normal route
        /// is <see cref="TryPick"/>, which spends a pick and validates against the roster.
        /// </summary>
        public static bool LearnSpell(string spellId, out string message)
            => SpellBook.Learn(spellId, false, out message);

        /// <summary>
        /// Cast without the usual gates: no stamina, no recovery bookkeeping, no spell-point
        /// cost, no focus check.
        /// </summary>
        internal static bool TryCastDev(string spellId, out string failReason)
        {
            // The flag is only set for this synchronous call. The finally block clears it even if
            // the cast throws.
            _devCast = true;
            try { return TryCast(spellId, out failReason); }
            finally { _devCast = false; }
        }
        static bool _devCast;
        static CastCtx _devCtx;

        /// <summary>
        /// Cast a spell from the local character. True if the spell took hold or its cast
        /// time has started.
        /// </summary>
        public static bool TryCast(string spellId, out string failReason)
        {
            failReason = null;
            try { return TryCastInner(spellId, out failReason); }
            catch (Exception e)
            {
                TWLog.Error("[Spells] cast of '" + spellId + "' failed: " + e);
                failReason = "The spell fizzles.";
                return false;
            }
        }

        static bool TryCastInner(string spellId, out string fail)
        {
            fail = null;
            // Read once, so the whole of this cast sees one value.
            bool devCast = _devCast;

            var p = Player.m_localPlayer;
            var r = CharacterApi.Local;
            if (p == null || r == null || !r.Confirmed) { fail = "You have no character yet."; return false; }
            if (p.IsDead()) { fail = "You are dead."; return false; }
            if (Features.WildShape.Active(p)) { fail = "Revert from Wild Shape before casting."; return false; }

            var s = Get(spellId);
            if (s == null) { fail = "Unknown spell."; return false; }
            if (!IsAvailable(r, s)) { fail = "You do not know " + s.Name + "."; return false; }
            if (p.IsTeleporting() || p.InCutscene()) { fail = "You cannot cast now."; return false; }
            if (p.IsSleeping()) { fail = "You are asleep."; return false; }

            float now = Time.time;
            // The casting lock applies to dev casts too.
            if (now < _castingUntil) { fail = "You are already casting."; return false; }

            if (!devCast && CantripRules.SharesRecovery(s.Id) && now < _cantripUntil) { fail = "Cantrips are recovering."; return false; }
            if (!devCast && now < _gcdUntil) { fail = "Not ready yet."; return false; }
            if (!devCast && CooldownUntil.TryGetValue(s.Id, out float until) && now < until)
            { fail = s.Name + " is not ready (" + (until - now).ToString("0.0") + " s)."; return false; }

            // A concentration spell recast while it still holds is free: no spell points and
            // no new concentration.
            bool free = Concentration.SpellId == s.Id && SpellCasts.IsFreeRecast(s.Id);

            if (Core.Downed.IsDowned(p)) { fail = "You are downed."; return false; }
            // Focus is a gate: no focus, no spell.
            if (!devCast) fail = SpellFocus.Failure(p, r, s);
            if (fail != null) return false;

            // Stamina is checked before anything is spent and used once the cast is paid for.
            float stamina = devCast ? 0 : SpellCfg.StaminaBase.Value + SpellCfg.StaminaPerLevel.Value * s.Level;
            // Stamina is only checked here. It is spent after payment, so a refused payment costs
            // nothing.
            if (stamina > 0 && !p.HaveStamina(stamina)) { fail = "Not enough stamina."; return false; }

            var ctx = BuildContext(p, r, s, free);
            // Remembered so Refund can recognise this context as a dev cast.
            if (devCast) _devCtx = ctx;
            // Shape and feasibility before anything is spent.
            if (!(devCast && s.Id == "mage_armor") && !SpellCasts.Precheck(ctx, out var precheckFail)) { fail = precheckFail; return false; }
            string usedFeature = null;
            // Cantrips, free recasts and dev casts pay nothing.
            if (!devCast && !free && s.Level > 0)
            {
                // 5E tiefling Infernal Legacy: a free casting is used before spell points.
                if (RacialFreeCast(r, s, out var fid) && CharacterApi.FeatureUsesLeft(fid, 1) > 0
                    && CharacterApi.TrySpendFeature(fid, 1)) usedFeature = fid;
                else if (SpellPoints.TryPay(r, s.Level, s.Name, out fail)) CharacterApi.MarkDirty();
                else return false;
            }
            // Set after payment, so Refund knows which level was paid.
            ctx.Slot = s.Level; ctx.Free = free;

            // Stamina and cooldowns are spent before any cast time runs. Every failure after this
            // point goes through Refund.
            if (stamina > 0) p.UseStamina(stamina);
            if (!devCast)
            {
                _gcdUntil = now + SpellCfg.GlobalCooldown.Value;
                if (CantripRules.SharesRecovery(s.Id)) _cantripUntil = now + SpellCfg.CantripSharedCooldown.Value;
                // A negative cooldown counts as 0. The value is scaled, so a 4 s cooldown at scale
                // 0.5 lasts 2 s.
                CooldownUntil[s.Id] = now + Mathf.Max(0f, s.Cooldown) * SpellCfg.CooldownScale.Value;
            }

            float castTime = s.CastTime * SpellCfg.CastTimeScale.Value;
            // If the hook throws, the scaled cast time is kept.
            try { if (InstantCast != null && InstantCast(s)) castTime = 0f; }
            catch (Exception e) { TWLog.Debug("[Spells] InstantCast hook failed: " + e.Message); }

            // The animation makes the cast read correctly.
            SpellCasts.PlayCastAnimation(p, s);

            // Anything of 0.01 s or less resolves now, and the result of Finish is returned.
            if (castTime <= 0.01f)
                return Finish(ctx, stamina, usedFeature, out fail);

            // With a cast time, the spell only takes effect once it elapses.
            _castingUntil = now + castTime + 0.2f;
            SpellRunner.Schedule(castTime, () =>
            {
                _castingUntil = 0f;
                // If the local player changed or died during the cast time, the cast is refunded
                // and not run.
                if (Player.m_localPlayer != p || p.IsDead()) { Refund(ctx, stamina, usedFeature); return; }
                // The caller already got true, so a later miss can only be reported as a
                // notification.
                if (!Finish(ctx, stamina, usedFeature, out var miss)
                    && !string.IsNullOrEmpty(miss)) Notify(miss);
            }, () => { _castingUntil = 0f; Refund(ctx, stamina, usedFeature); });

            return true;
        }

        /// <summary>One cast's state, carried through to the end of its event.</summary>
        static CastCtx BuildContext(Player p, CharacterRecord r, SpellDef s, bool free)
        {
            var ctx = new CastCtx { P = p, R = r, S = s, Free = free,
                MagMod = CharacterApi.Mod(r, Stat.MAG), ConMod = CharacterApi.Mod(r, Stat.CON),
                Prof = CharacterApi.ProficiencyBonus(r.Level) };
            ctx.FocusScale = SpellFocus.TierScale(p, r, s, r.Level);
            // Skill comes from the live player, and the DC is then built from the record with that
            // skill.
            ctx.Skill = p.GetSkillLevel(ctx.SkillType);
            ctx.Dc = SpellDcFor(r, ctx.Skill);

            // Free recast joins the same concentration; a fresh one gets its own key so
            // it survives until its duration runs out.
            if (free && Concentration.Ctx != null) ctx.Nonce = Concentration.Nonce;
            else if (s.Concentration || s.Duration > 0f) ctx.Nonce = Concentration.NewNonce();
            return ctx;
        }

        /// <summary>
        /// The spell's moment: execute, take on concentration, train, tell the hooks.
        /// </summary>
        static bool Finish(CastCtx ctx, float stamina, string usedFeature, out string fail)
        {
            fail = null;
            var p = ctx.P;
            var s = ctx.S;

            bool ok;
            string reason = null;
            // An exception counts as a failed cast and is refunded like one.
            try { ok = SpellCasts.Run(ctx, out reason); }
            catch (Exception e) { TWLog.Error("[Spells] executing '" + s.Id + "' failed: " + e); ok = false; reason = "The spell fizzles."; }
            if (!ok)
            {
                Refund(ctx, stamina, usedFeature);
                fail = reason ?? "The spell fizzles.";
                return false;
            }

            try
            {
                // A free recast keeps the concentration already running.
                if (s.Concentration && !ctx.Free) Concentration.Begin(ctx);

                // Casting anything other than Invisibility ends the caster's own invisibility.
                if (s.Id != "invisibility")
                    SpellStatus.Get(p, SpellStatus.H_Invisible)?.End();

                // Set before training, so a projectile that lands later can still train through
                // Land.
                ctx.Finished = true;
                TryTrain(ctx);
                if (SpellCfg.LogCasts.Value)
                    TWLog.Info($"[Spells] {s.Name} slot {ctx.Slot} dc {ctx.Dc} free {ctx.Free} skill {ctx.Skill:0} level {ctx.R.Level} tier x{ctx.Tier:0.00}");
            }
            catch (Exception e) { TWLog.Debug("[Spells] post-cast failed: " + e.Message); }

            try { OnCast?.Invoke(s, ctx.Slot); }
            catch (Exception e) { TWLog.Debug("[Spells] OnCast hook failed: " + e.Message); }
            return true;
        }

        /// <summary>
        /// A projectile reached something: re-test training if the mode waits for it.
        /// </summary>
        internal static void Land(CastCtx ctx)
        {
            // If the projectile lands before Finish, the flag waits and the TryTrain in Finish
            // sees it.
            ctx.Landed = true;
            if (ctx.Finished) TryTrain(ctx);
        }

        /// <summary>
        /// Casting trains the spell's skill. Once per cast: once trained,
        /// <see cref="CastCtx.Trained"/> stops repeats.
        /// </summary>
        static void TryTrain(CastCtx ctx)
        {
            // Only the local record trains, and only once per cast.
            if (ctx.Trained || !ReferenceEquals(ctx.R, CharacterApi.Local)) return;
            if (!CantripRules.ShouldTrain(ctx.S.Level, ctx.S.Id, Scaling.CantripTrainOnlyOnHit,
                    ctx.Landed, Time.time, _lastShillelaghTrain, Scaling.ShillelaghTrainingInterval)) return;

            ctx.Trained = true;
            // The Shillelagh interval is measured from the last cast that actually trained.
            if (ctx.S.Id == "shillelagh") _lastShillelaghTrain = Time.time;
            Scaling.Train(ctx.P, ctx.SkillType, 1f);
        }

        /// <summary>
        /// Undo a cast that spent something and then failed. Refunds whatever the cast cost
        /// (feature use or spell points, stamina) and its cooldowns. If the local character
        /// changed mid-cast, nothing is refunded.
        /// </summary>
        static void Refund(CastCtx ctx, float stamina, string usedFeature)
        {
            // Dev casts spend nothing, so there is nothing to refund.
            if (ReferenceEquals(ctx, _devCtx)) { return; }
            try
            {
                var r = ctx.R;
                var cur = CharacterApi.Local;
                // With no local character, only the cooldowns are cleared. There is no one to give
                // points or stamina back to.
                if (cur == null)
                {
                    CooldownUntil.Remove(ctx.S.Id);
                    _gcdUntil = 0f;
                    return;
                }
                if (!ReferenceEquals(cur, r))
                {
                    // A different record only gets the refund if it is confirmed and has the same
                    // class and race.
                    if (!cur.Confirmed || cur.Class != r.Class || cur.Race != r.Race)
                    { TWLog.Debug("[Spells] refund skipped: the character changed"); return; }
                    r = cur;
                }

                // Free recasts and cantrips paid nothing, so there is nothing to give back.
                if (!ctx.Free && ctx.S.Level > 0)
                {
                    if (usedFeature != null)
                    {
                        // FeatureUses counts uses spent, so the refund lowers it by one and never
                        // below 0.
                        if (r.FeatureUses.TryGetValue(usedFeature, out int u) && u > 0)
                            r.FeatureUses[usedFeature] = u - 1;
                    }
                    else SpellPoints.Refund(r, ctx.S.Level);
                    CharacterApi.MarkDirty();
                }
                if (stamina > 0 && ctx.P != null) ctx.P.AddStamina(stamina);
                CooldownUntil.Remove(ctx.S.Id);
                // The global cooldown is cleared entirely, not set back to its value before the
                // cast.
                _gcdUntil = 0f;
                // _cantripUntil left: a refused cast does not refund the shared recovery
            }
            catch (Exception e) { TWLog.Debug("[Spells] refund failed: " + e.Message); }
        }

        /// <summary>
        /// Why a cast would be refused right now, for the tooltip: the gates TryCast checks,
        /// without spending anything or firing anything.
        /// </summary>
        internal static string PreviewFailure(Player p, CharacterRecord r, SpellDef s)
        {
            // These checks run in the order their messages should appear. Nothing is spent and no
            // hooks are called.
            if (r == null || s == null || !IsAvailable(r, s)) return "Spell is not available.";
            var focusBlock = SpellFocus.Failure(p, r, s);
            if (focusBlock != null) return focusBlock;
            if (s.Id == "mage_armor" && p != null && !MageArmor.ArmorAllows(p))
                return "Mage Armor needs robes, leather or no armor.";
            // A free recast spends nothing at all, so it must not block on spell points.
            if (s.Level > 0 && !(Concentration.SpellId == s.Id && SpellCasts.IsFreeRecast(s.Id)))
            {
                // Matches TryCast: an available racial free casting skips the spell-point check.
                if (!(RacialFreeCast(r, s, out var rfid) && CharacterApi.FeatureUsesLeft(rfid, 1) > 0))
                {
                    var noPoints = SpellPoints.CannotPay(r, s.Level, s.Name);
                    if (noPoints != null) return noPoints;
                }
            }
            // CooldownLeft includes the global cooldown, so this also shows while it runs.
            if (CooldownLeft(s.Id) > 0f) return "Spell is recovering.";
            // TryCast refuses the cast without enough stamina, so the tooltip says so.
            if (p != null && !p.HaveStamina(SpellCfg.StaminaBase.Value + SpellCfg.StaminaPerLevel.Value * s.Level)) return "Not enough stamina.";
            return null;
        }

        internal static void Notify(string text)
        {
            // Any failure of the notification UI is ignored.
            try { UI.UiApi.Notify(text); } catch { /* headless */ }
        }

        /// <summary>
        /// Drop everything the spells leave behind when the session resets: the aura
        /// effects, the summons, and all per-cast memory.
        /// </summary>
        internal static void ResetSession()
        {
            SpellCasts.ResetRiders();
            // Concentration is ended before the stores below are cleared. Passing null shows no
            // message.
            try { Concentration.End(null); } catch { /* ignore */ }
            CooldownUntil.Clear(); _cantripUntil = 0f; _lastShillelaghTrain = float.NegativeInfinity;
            _gcdUntil = 0f; _castingUntil = 0f;
            Concentration.Clear();
            SpellZones.Clear();
            SpellSummons.Clear();
            SpellRuntime.Reset();
            SpellFx.ClearAll();
            // Spell additions are applied again to the local player, which may be null here.
            SpellAdditions.OnSpawn(Player.m_localPlayer);
        }
    }
}
