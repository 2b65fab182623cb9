using System;
using System.Collections.Generic;

namespace FennoTia.Core;

/// <summary>Spell slot by caster type and level.</summary>
public static class SlotTables
{
    /// <summary>
    /// Clamps to 1-20 before making the 0-based index, so level 0 or below reads the level-1 row
    /// and anything above 20 reads the level-20 row.
    /// </summary>
    private static int Idx(int level) { return Math.Max(1, Math.Min(20, level)) - 1; }

    public static int PactSlotCount(int level) { return PactCount[Idx(level)]; }
    public static int PactSlotLevel(int level) { return PactLevel[Idx(level)]; }

    // Cached per caster type, class and level; cleared when the wizard extra slots change.
    private static readonly Dictionary<long, int[]> Cache = new Dictionary<long, int[]>();
    /// <summary>
    /// int.MinValue never equals a real setting, so the first call always syncs the cache.
    /// </summary>
    private static int _cacheExtra = int.MinValue;

    /// <summary>Slot counts per spell level (index 1-9) for a caster type and character level.</summary>
    public static int[] Slots(CasterType type, ClassId cls, int level)
    {
        // Build bakes the wizard extra slots into each array, so every cached entry is dropped
        // once that setting differs from the value the cache was built with.
        if (_cacheExtra != FennoTia.Rules.RulesParams.WizardExtraSlots) { Cache.Clear(); _cacheExtra = FennoTia.Rules.RulesParams.WizardExtraSlots; }
        // Key layout: caster type in bits 32 and up, class from bit 8, clamped level index (0-19)
        // in the low byte. For example, type 1, class 3, level 5 gives (1<<32)|(3<<8)|4 =
        // 4294968068. Levels above 20 share the level-20 key.
        long key = ((long)(int)type << 32) | ((long)(int)cls << 8) | (uint)Idx(level);
        // The cached array itself is returned and shared between callers, so callers must not
        // modify it.
        if (Cache.TryGetValue(key, out var v)) return v;
        var result = Build(type, cls, level);
        Cache[key] = result;
        return result;
    }

    private static int[] Build(CasterType type, ClassId cls, int level)
    {
        // Index 0 is unused so each index equals the spell level; arrays always have length 10.
        int[] slots = new int[10];
        switch (type)
        {
            case CasterType.Full: Copy(Full[Idx(level)], slots); break;
            case CasterType.Half: Copy(Half[Idx(level)], slots); break;
            // A pact caster has slots at one level only. For example, level 9 gives PactLevel[8]=5
            // and PactCount[8]=2, so slots[5]=2.
            case CasterType.Pact: slots[PactSlotLevel(level)] = PactSlotCount(level); break;
        }
        // The extra applies only to slot levels the wizard already has, so it never unlocks a
        // higher level. A negative setting lowers the counts instead.
        if (cls == ClassId.Wizard && FennoTia.Rules.RulesParams.WizardExtraSlots != 0)
            for (int l = 1; l <= 9; l++) if (slots[l] > 0) slots[l] += FennoTia.Rules.RulesParams.WizardExtraSlots;
        return slots;
    }

    /// <summary>
    /// Shifts by one: src[0] is the count of 1st-level slots and lands in dst[1].
    /// </summary>
    private static void Copy(int[] src, int[] dst) { for (int i = 0; i < src.Length && i + 1 < dst.Length; i++) dst[i + 1] = src[i]; }

    /// <summary>Convenience: derive the caster type from the class itself.</summary>
    public static int[] Slots(ClassId cls, int level)
    { var d = ClassData.Get(cls); return Slots(d != null ? d.Caster : CasterType.None, cls, level); }

    /// <summary>Highest slot level currently available, or 0.</summary>
    public static int HighestSlotLevel(ClassId cls, int level)
    {
        var s = Slots(cls, level);
        // Scans downward, so the first nonzero slot count found is the highest.
        for (int l = 9; l >= 1; l--) if (s[l] > 0) return l;
        return 0;
    }

    // Full caster L1..20: slots 1..9. Half caster (starts at 2): slots 1..5.
    private static readonly int[][] Full = new[]
    {
        new[] {2}, new[] {3}, new[] {4,2}, new[] {4,3}, new[] {4,3,2}, new[] {4,3,3}, new[] {4,3,3,1}, new[] {4,3,3,2},
        new[] {4,3,3,3,1}, new[] {4,3,3,3,2}, new[] {4,3,3,3,2,1}, new[] {4,3,3,3,2,1}, new[] {4,3,3,3,2,1,1}, new[] {4,3,3,3,2,1,1},
        new[] {4,3,3,3,2,1,1,1}, new[] {4,3,3,3,2,1,1,1}, new[] {4,3,3,3,2,1,1,1,1}, new[] {4,3,3,3,3,1,1,1,1}, new[] {4,3,3,3,3,2,1,1,1}, new[] {4,3,3,3,3,2,2,1,1}
    };
    /// <summary>
    /// Row 0 is empty: a half caster has no slots at character level 1.
    /// </summary>
    private static readonly int[][] Half = new[]
    {
        new int[0], new[] {2}, new[] {3}, new[] {3}, new[] {4,2}, new[] {4,2}, new[] {4,3}, new[] {4,3},
        new[] {4,3,2}, new[] {4,3,2}, new[] {4,3,3}, new[] {4,3,3}, new[] {4,3,3,1}, new[] {4,3,3,1},
        new[] {4,3,3,2}, new[] {4,3,3,2}, new[] {4,3,3,3,1}, new[] {4,3,3,3,1}, new[] {4,3,3,3,2}, new[] {4,3,3,3,2}
    };
    // Pact (Warlock): slot count and slot level by character level.
    private static readonly int[] PactCount = { 1, 2, 2, 2, 2,2,2,2,2,2, 3,3,3,3,3,3, 4,4,4,4 };
    private static readonly int[] PactLevel = { 1, 1, 2, 2, 3,3,4,4,5,5,5,5,5,5,5,5,5,5,5,5 };
}
