using System;

namespace FennoTia.Core;

// Spell points: a character's slot table times the point cost of each spell level.
public static class SpellPoints
{
    /// <summary>
    /// Indexed by spell level. Index 0 is unused, so level 0 spells cost nothing.
    /// </summary>
    private static readonly int[] CostByLevel = { 0, 2, 3, 5, 6, 7, 9, 10, 11, 13 };

    // Spell levels from here up can be cast once per long rest.
    public const int OncePerRestFrom = 6;

    /// <summary>
    /// Levels outside 1-9 cost 0 rather than throwing.
    /// </summary>
    public static int Cost(int spellLevel)
        => spellLevel >= 1 && spellLevel <= 9 ? CostByLevel[spellLevel] : 0;

    /// <summary>
    /// Slots(cls, level) must have at least 10 entries indexed by spell level. Example: 4 first, 3
    /// second and 2 third-level slots give 4*2 + 3*3 + 2*5 = 27.
    /// </summary>
    public static int MaxFor(ClassId cls, int level)
    {
        int[] slots = SlotTables.Slots(cls, level);
        int total = 0;
        for (int lvl = 1; lvl <= 9; lvl++)
        {
            total += slots[lvl] * Cost(lvl);
        }
        return total;
    }

    public static int Max(Player player)
        => player == null ? 0 : MaxFor(CharacterApi.ClassOf(player), CharacterApi.LevelOf(player));

    // Current = current max minus what was spent, so a level change or a table tweak
    // can never strand spent points.
    public static int Current(Player player)
    {
        CharacterRecord r = RecordOf(player);
        return r == null ? 0 : Current(r);
    }

    // Spend points from the local player's character; other players have no record here.
    public static bool TrySpend(Player player, int points)
    {
        CharacterRecord r = RecordOf(player);
        if (r == null || !TrySpend(r, points))
        {
            return false;
        }
        if (points > 0)
        {
            CharacterStore.MarkDirty();
        }
        return true;
    }

    // Refund points, capped so current never exceeds the max.
    public static void Restore(Player player, int points)
    {
        CharacterRecord r = RecordOf(player);
        if (r != null && Restore(r, points))
        {
            CharacterStore.MarkDirty();
        }
    }

    // ----- pure core -----

    internal static int Current(CharacterRecord r)
        => r == null ? 0 : Math.Max(0, MaxFor(r.Class, r.Level) - Math.Max(0, r.SpellPointsUsed));

    /// <summary>
    /// All or nothing. Negative amounts fail, zero succeeds without change, and a shortfall leaves
    /// the record untouched. A negative stored total counts as 0.
    /// </summary>
    internal static bool TrySpend(CharacterRecord r, int points)
    {
        if (r == null || points < 0)
        {
            return false;
        }
        if (points == 0)
        {
            return true;
        }
        if (Current(r) < points)
        {
            return false;
        }
        r.SpellPointsUsed = Math.Max(0, r.SpellPointsUsed) + points;
        return true;
    }

    /// <summary>
    /// Returns false when nothing is spent, so callers skip MarkDirty. Clamped at 0: 5 used minus a
    /// refund of 7 leaves 0, so current never passes the max.
    /// </summary>
    internal static bool Restore(CharacterRecord r, int points)
    {
        if (r == null || points <= 0 || r.SpellPointsUsed <= 0)
        {
            return false;
        }
        r.SpellPointsUsed = Math.Max(0, r.SpellPointsUsed - points);
        return true;
    }

    // Everything recovered
    internal static void Refill(CharacterRecord r)
    {
        if (r != null)
        {
            r.SpellPointsUsed = 0;
        }
    }

    // Highest slot level the character has at all this level (0 = none: cast locked)
    internal static int HighestSpellLevel(CharacterRecord r)
        => r == null ? 0 : SlotTables.HighestSlotLevel(r.Class, r.Level);

    // Why the spell cannot be paid for right now: no character, a slot level above the
    // highest available, the once-per-long-rest lock, or too few points.
    // Null = affordable; level 0 costs nothing.
    internal static string CannotPay(CharacterRecord r, int spellLevel, string spellName)
    {
        if (r == null)
        {
            return "You have no character yet.";
        }
        if (spellLevel <= 0)
        {
            return null;
        }
        string name = string.IsNullOrEmpty(spellName) ? "That spell" : spellName;
        int highest = HighestSpellLevel(r);
        // Checks run in order: level, then rest lock, then points. The first blocking reason is
        // the one reported.
        if (spellLevel > highest)
        {
            return name + " needs " + Ordinal(spellLevel) + "-level spells"
                + (highest > 0 ? " (you can cast up to " + Ordinal(highest) + ")." : ".");
        }
        if (spellLevel >= OncePerRestFrom && LockedUntilLongRest(r, spellLevel))
        {
            return "You have already cast a " + Ordinal(spellLevel) + "-level spell since your last long rest.";
        }
        int cost = Cost(spellLevel);
        int current = Current(r);
        if (current < cost)
        {
            return "Not enough spell points: " + name + " costs " + cost
                + ", you have " + current + ".";
        }
        return null;
    }

    // Spend for a cast, or explain
    internal static bool TryPay(CharacterRecord r, int spellLevel, string spellName, out string fail)
    {
        fail = CannotPay(r, spellLevel, spellName);
        if (fail != null)
        {
            return false;
        }
        if (spellLevel <= 0)
        {
            return true;
        }
        // The result is ignored because CannotPay has already confirmed that current covers the
        // cost.
        TrySpend(r, Cost(spellLevel));
        if (spellLevel >= OncePerRestFrom)
        {
            // Counts casts at levels 6-9, which LockedUntilLongRest then blocks. Refund undoes
            // one.
            r.SlotsUsed[spellLevel]++;
        }
        return true;
    }

    // Give back the points and the once-per-rest use of a cast
    internal static void Refund(CharacterRecord r, int spellLevel)
    {
        if (r == null || spellLevel <= 0 || spellLevel > 9)
        {
            return;
        }
        Restore(r, Cost(spellLevel));
        if (spellLevel >= OncePerRestFrom && r.SlotsUsed != null && r.SlotsUsed[spellLevel] > 0)
        {
            r.SlotsUsed[spellLevel]--;
        }
    }

    // Slot levels 6-9 are locked once one has been cast since the last long rest.
    internal static bool LockedUntilLongRest(CharacterRecord r, int spellLevel)
        => spellLevel >= OncePerRestFrom && spellLevel <= 9
            && r?.SlotsUsed != null && spellLevel < r.SlotsUsed.Length
            && r.SlotsUsed[spellLevel] > 0;

    // Arcane Recovery: restores level * ArcaneRecoveryPerLevel points (rounded),
    // once per day, for a Wizard with the feature. Returns the points restored
    // (0 when not eligible).
    public static float ArcaneRecoveryPerLevel = 1f;
    internal const string ArcaneRecoveryDayKey = "arcane_recovery_day";

    internal static int ArcaneRecovery(CharacterRecord r, int day)
    {
        if (r == null || r.Class != ClassId.Wizard || !CharacterApi.HasFeature(r, "arcane_recovery"))
        {
            return 0;
        }
        // day + 1 is stored, so a counter value of 0 never reads as used on day 0.
        if (r.Counters.TryGetValue(ArcaneRecoveryDayKey, out int usedDay) && usedDay == day + 1)
        {
            return 0;
        }
        int before = Current(r);
        // Math.Round rounds halves to even: level 5 at 0.5 per level gives 2.5, restored as 2.
        int points = (int)Math.Round(r.Level * Math.Max(0f, ArcaneRecoveryPerLevel));
        // With nothing spent, Restore fails and the day is not recorded, so recovery stays
        // available.
        if (points <= 0 || !Restore(r, points))
        {
            return 0;
        }
        r.Counters[ArcaneRecoveryDayKey] = day + 1;
        // Reports what was actually gained: with 3 points spent and 5 restored, this returns 3.
        return Current(r) - before;
    }

    internal static string Ordinal(int n)
    {
        // 11-13 take "th" in every hundred: 12th and 111th, but 22nd and 101st.
        int t = n % 100;
        if (t >= 11 && t <= 13)
        {
            return n + "th";
        }
        switch (n % 10)
        {
            case 1: return n + "st";
            case 2: return n + "nd";
            case 3: return n + "rd";
            default: return n + "th";
        }
    }

    private static CharacterRecord RecordOf(Player player)
    {
        // Only the local player has a record here. Anyone else yields 0 points and failed spends.
        if (player == null || player != Player.m_localPlayer)
        {
            return null;
        }
        return CharacterStore.Local;
    }
}
