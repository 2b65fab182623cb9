using System;
using FennoTia.Bestiary;
using FennoTia.Core;

namespace FennoTia.Spells
{
    /// <summary>
    /// Learning a spell without spending a pick: the cheat command, mods and scenarios, and the
    /// Wizard's spellbook, which copies a spell from a scroll that is read.
    /// </summary>
    internal static class SpellBook
    {
        public const string SpellbookFeature = "spellbook";
        private static bool _inited;

        public static void Init()
        {
            if (_inited) return;
            _inited = true;
            Loot.OnScrollRead += OnScrollRead;
        }

        /// <summary>A scroll was read: a caster with a spellbook copies its spell into it, unless
        /// the reading already taught it.</summary>
        private static void OnScrollRead(string spellId)
        {
            var r = CharacterApi.Local;
            if (r == null || !CharacterApi.HasFeature(r, SpellbookFeature) || SpellEngine.IsKnown(r, SpellEngine.Get(spellId))) return;
            Learn(spellId, false, out string message);
            SpellEngine.Notify(message);
        }

        /// <summary>
        /// Add a spell to the local character's known spells and the first free bar slot. No pick
        /// is spent. With <paramref name="cheat"/> the class list and the spell level are ignored;
        /// without, the spell must be on the class list and castable at the character's highest
        /// spell level.
        /// </summary>
        public static bool Learn(string spellId, bool cheat, out string message)
        {
            message = null;
            try
            {
                var r = CharacterApi.Local;
                if (r == null || !r.Confirmed) { message = "You have no character yet."; return false; }
                var def = SpellEngine.Get(spellId);
                if (def == null) { message = "Unknown spell."; return false; }
                if (SpellEngine.IsKnown(r, def)) { message = "You already know " + def.Name + "."; return false; }
                if (!cheat)
                {
                    if (def.Classes == null || !SpellRoster.OnPickList(r, def))
                    { message = def.Name + " is not on your class spell list."; return false; }
                    int highest = CharacterApi.HighestSlotLevel(r);
                    if (def.Level > highest)
                    { message = def.Name + " needs " + SpellPoints.Ordinal(def.Level) + "-level spells."; return false; }
                }

                SpellEngine.AddKnown(r, def);
                CharacterApi.MarkDirty();
                message = "Learned " + def.Name + ".";
                TWLog.Info("[Spells] learned " + def.Id + (cheat ? " (cheat)" : ""));
                return true;
            }
            catch (Exception e)
            {
                TWLog.Error("[Spells] Learn('" + spellId + "') failed: " + e);
                message = "Could not learn that spell.";
                return false;
            }
        }
    }
}
