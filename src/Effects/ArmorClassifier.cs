using System;
using System.Collections.Generic;
using System.Text;
using FennoTia.Core;
using FennoTia.Rules;
using UnityEngine;

namespace FennoTia.Effects;

/// <summary>Clothing / Leather / Heavy grading from actual pieces (<see cref="ArmorRules"/> has the
/// cutoffs). Reads <c>m_armor</c> / modifier fields off <see cref="ItemDrop.ItemData.SharedData"/>,
/// so every mod's gear is graded by what it actually is. Memoised per prefab name. Re-reads config
/// (overrides, metal keywords) whenever its text changes.</summary>
static class ArmorClassifier
{
    static readonly Dictionary<string, ArmorCategory> Cache = new(StringComparer.OrdinalIgnoreCase);
    static Dictionary<string, ArmorCategory> _overrides = new(StringComparer.OrdinalIgnoreCase);
    static string _overridesRaw = "";
    static string[] _metalKeywords = Array.Empty<string>();
    /// <summary>
    /// This starts as null so the first refresh always parses, even when the keyword text is empty.
    /// </summary>
    static string _metalRaw = null;

    static void RefreshConfig()
    {
        // Both override sources are joined into one string. A change to either clears the grade
        // cache, because cached grades depend on the overrides.
        var raw = CoreConfig.ArmorOverrides != null ? CoreConfig.ArmorOverrides.Value + ";" + ArmorFit.Categories?.Value : "";
        if (raw != _overridesRaw)
        {
            _overridesRaw = raw;
            _overrides = ArmorRules.ParseOverrides(raw);
            Cache.Clear();
        }
        // ArmorFit keywords take precedence over the core druid keywords.
        var metal = ArmorFit.MetalKeywords?.Value ?? CoreConfig.DruidMetalKeywords?.Value ?? "";
        if (metal != _metalRaw)
        {
            _metalRaw = metal;
            _metalKeywords = CoreConfig.ParseStringList(metal);
        }
    }

    /// <summary>Drop-prefab name — the stable identity (localised item names are not).</summary>
    internal static string PrefabName(ItemDrop.ItemData item)
    {
        if (item == null) return null;
        // Items without a drop prefab fall back to the shared name.
        return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared?.m_name;
    }

    internal static ArmorCategory Classify(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return ArmorCategory.None;
        return ClassifyPrefab(PrefabName(item), item.m_shared);
    }

    internal static ArmorCategory ClassifyPrefab(string name, ItemDrop.ItemData.SharedData shared)
    {
        // Config is refreshed before the cache lookup, so an edit applies on the next call.
        RefreshConfig();
        if (string.IsNullOrEmpty(name) || shared == null) return ArmorCategory.None;
        // The cache key is the name, compared case-insensitively. The stats of the first item
        // classified under a name decide that name's grade from then on.
        if (!Cache.TryGetValue(name, out var cat))
        {
            cat = ArmorRules.Classify(name, shared.m_armor, shared.m_movementModifier, shared.m_eitrRegenModifier, _overrides);
            Cache[name] = cat;
        }
        return cat;
    }

    internal static bool IsMetal(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        return IsMetalPrefab(PrefabName(item));
    }

    internal static bool IsMetalPrefab(string name)
    {
        RefreshConfig();
        return ArmorRules.IsMetal(name, _metalKeywords);
    }

    /// <summary>Worn grade: the heavier of chest and legs.</summary>
    internal static ArmorCategory Worn(Player p)
    {
        if (p == null) return ArmorCategory.None;
        // Helmet and shield do not affect the grade.
        return ArmorRules.Heaviest(Classify(p.m_chestItem), Classify(p.m_legItem));
    }

    static bool HasShield(Player p)
    {
        var l = p.m_leftItem;
        return l != null && l.m_shared != null && l.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
    }

    /// <summary>Whether the class may wear what is equipped: the worn grade, a shield (needs
    /// <see cref="ArmorProf.Shields"/>), and no metal pieces for classes that forbid them.</summary>
    internal static bool IsProficient(Player p, ClassDef def)
    {
        if (p == null || def == null) return true;   // unconfirmed profile: no penalties
        if (!ArmorRules.IsProficient(def.Armor, Worn(p))) return false;
        if (HasShield(p) && (def.Armor & ArmorProf.Shields) == 0) return false;
        // The helmet counts toward the metal check but not the grade. The left item counts only
        // when it is a shield.
        if (def.NoMetalArmor &&
            (IsMetal(p.m_chestItem) || IsMetal(p.m_legItem) || IsMetal(p.m_helmetItem) ||
             (HasShield(p) && IsMetal(p.m_leftItem)))) return false;
        return true;
    }

    /// <summary>Cached proficiency of the local character for the hot paths; only a confirmed
    /// record can be penalised.</summary>
    internal static bool IsLocalProficientCached(Player p)
    {
        var rec = CharacterStore.Local;
        if (rec == null || !rec.Confirmed) return true;
        float now = Time.time;
        // A result is reused for up to 0.25 s while the store version and the same item references
        // are unchanged. A swap to another item instance is a miss.
        if (_cVersion == CharacterStore.Version && _cChest == p.m_chestItem && _cLegs == p.m_legItem &&
            _cHelm == p.m_helmetItem && _cLeft == p.m_leftItem && now - _cTime < 0.25f) return _cResult;
        _cVersion = CharacterStore.Version;
        _cChest = p.m_chestItem; _cLegs = p.m_legItem; _cHelm = p.m_helmetItem; _cLeft = p.m_leftItem;
        _cTime = now;
        return _cResult = IsProficient(p, ClassData.Get(rec.Class));
    }
    static int _cVersion = -1;
    static bool _cResult = true;
    /// <summary>
    /// -10 puts the first call outside the 0.25 s window, so it always computes.
    /// </summary>
    static float _cTime = -10f;
    static ItemDrop.ItemData _cChest, _cLegs, _cHelm, _cLeft;

    /// <summary>Logs the full prefab→grade table once config and ObjectDB are both up, so an
    /// unfamiliar set can be checked and correctly overridden.</summary>
    internal static void LogTableOnce()
    {
        // A missing LogArmorTable setting counts as enabled.
        if (_logged || CoreConfig.LogArmorTable != null && !CoreConfig.LogArmorTable.Value) return;
        if (ObjectDB.instance == null || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0) return;
        _logged = true;   // only once the table exists, or the one "load" emission is wasted
        try { TWLog.Info(DumpTable()); }
        catch (Exception e) { TWLog.Warn("[Armor] table dump failed: " + e.Message); }
    }
    static bool _logged;

    internal static string DumpTable()
    {
        RefreshConfig();   // the shown grades must be the ones the game uses
        var rows = new List<string>();
        foreach (var go in ObjectDB.instance.m_items)
        {
            if (go == null) continue;
            var drop = go.GetComponent<ItemDrop>();
            if (drop == null) continue;
            var shared = drop.m_itemData.m_shared;
            var type = shared.m_itemType;
            if (type != ItemDrop.ItemData.ItemType.Chest && type != ItemDrop.ItemData.ItemType.Legs &&
                type != ItemDrop.ItemData.ItemType.Helmet && type != ItemDrop.ItemData.ItemType.Shield) continue;

            string name = go.name;
            // Only chest and legs get a grade. Shields show "Shield" and helmets "-".
            string cat = type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs
                ? ArmorRules.Classify(name, shared.m_armor, shared.m_movementModifier, shared.m_eitrRegenModifier, _overrides).ToString()
                : type == ItemDrop.ItemData.ItemType.Shield ? "Shield" : "-";
            bool metal = ArmorRules.IsMetal(name, _metalKeywords);
            // Movement is shown as a percentage, for example -0.05 → -5%.
            rows.Add(string.Format("  {0,-7} {1,-34} {2,-7} armor={3,5:0.#} move={4,4:0}% eitr={5,4:0.##}{6}",
                type, name, cat, shared.m_armor, shared.m_movementModifier * 100f, shared.m_eitrRegenModifier,
                metal ? " metal" : ""));
        }
        rows.Sort(StringComparer.Ordinal);   // deterministic regardless of ObjectDB order

        var sb = new StringBuilder();
        sb.AppendLine($"[Armor] classification table ({rows.Count} pieces; override with Core/ArmorOverrides):");
        foreach (var r in rows) sb.AppendLine(r);
        return sb.ToString();
    }
}
