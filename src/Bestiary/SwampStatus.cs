/*
 * Lists the swamp status effects once as TWStatus.Def records and gives that one list to TWStatus
 * both to localize and to register them. Each public hash is computed from the same string as the
 * matching Def's Name, so a name change has to be made in both places.
 */
using System.Collections.Generic;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// The swamp creatures' status effects: Paralyzed (Ghoul) and its immunity, Engulfed
    /// (Gelatinous Cube), LeechBleed (Giant Leech) and Grappled (Shambling Mound).
    /// </summary>
    public static class SwampStatus
    {
        public static readonly int ParalyzedHash = "SE_TW_Paralyzed".GetStableHashCode();
        public static readonly int ParalyzeImmuneHash = "SE_TW_ParalyzeImmune".GetStableHashCode();
        public static readonly int EngulfedHash = "SE_TW_Engulfed".GetStableHashCode();
        public static readonly int LeechBleedHash = "SE_TW_LeechBleed".GetStableHashCode();
        public static readonly int GrappledHash = "SE_TW_Grappled".GetStableHashCode();

        /// <summary>
        /// The Ttl values equal the SwampCfg defaults (1, 3, 4, 6 and 1.5 s) but are written out
        /// here rather than read from it.
        /// </summary>
        private static readonly List<TWStatus.Def> Defs = new List<TWStatus.Def>
        {
            new TWStatus.Def { Name = "SE_TW_Paralyzed", Type = typeof(SE_TW_Paralyzed), Loc = "tw_se_paralyzed", English = "Paralyzed",
                               Tip = "A ghoul's touch: cannot move.", Ttl = 1f, Icon = "BoneFragments" },
            new TWStatus.Def { Name = "SE_TW_ParalyzeImmune", Type = typeof(SE_TW_ParalyzeImmune), Loc = "tw_se_paralyze_immune", English = "Paralysis immunity",
                               Tip = "Cannot be paralysed again yet.", Ttl = 3f, Hidden = true },
            new TWStatus.Def { Name = "SE_TW_Engulfed", Type = typeof(SE_TW_Engulfed), Loc = "tw_se_engulfed", English = "Engulfed",
                               Tip = "Inside a gelatinous cube: cannot move, acid burns. Hurt the cube to break free.", Ttl = 4f, Icon = "Ooze" },
            new TWStatus.Def { Name = "SE_TW_LeechBleed", Type = typeof(SE_TW_LeechBleed), Loc = "tw_se_leech_bleed", English = "Bleeding",
                               Tip = "A leech bite: damage over time, ignores armor.", Ttl = 6f, Icon = "Bloodbag" },
            new TWStatus.Def { Name = "SE_TW_Grappled", Type = typeof(SE_TW_Grappled), Loc = "tw_se_grappled", English = "Grappled",
                               Tip = "Held by vines: can barely move.", Ttl = 1.5f, Icon = "Guck" },
        };

        public static void AddLocalization() => TWStatus.AddLocalization(Defs);

        /// <summary>
        /// Registers from the same Defs list that AddLocalization uses, so the registered effects
        /// and their texts come from one source; "swamp" goes with the list to
        /// TWStatus.RegisterAll.
        /// </summary>
        public static void RegisterAll() => TWStatus.RegisterAll(Defs, "swamp");
    }
}
