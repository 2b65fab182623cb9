using HarmonyLib;

namespace FennoTia.Bestiary.Npcs
{
    /// <summary>
    /// Faction rules for the Icewindheim humanoid NPCs (bandits, cultists, hags, goblins and
    /// bugbears): they are enemies of players, tamed creatures and player summons only; every
    /// other creature and they leave each other alone. Off with Bestiary/FactionRules.
    /// </summary>
    internal static class FactionRules
    {
        /// <summary>The goblins are clones, not humanoid builds, but they are folk all the same.</summary>
        internal const string GoblinGroup = "TW_Goblins";

        internal static bool IsNpc(Character c)
        {
            if (c == null || c.IsPlayer()) return false;
            TWCreature creature = c.GetComponent<TWCreature>();
            CreatureDef def = creature != null ? creature.Def : null;
            return def != null && (def.Kind == CreatureKind.Humanoid || def.Group == GoblinGroup);
        }

        internal static bool IsPlayerSide(Character c)
        {
            return c.IsPlayer() || c.IsTamed() || c.GetFaction() == Character.Faction.Players
                || c.GetFaction() == Character.Faction.PlayerSpawned;
        }

        /// <summary>The verdict for a pair with at least one NPC; null leaves the game's verdict.</summary>
        internal static bool? Decide(Character a, Character b)
        {
            if (a == null || b == null || a == b) return null;
            bool aNpc = IsNpc(a), bNpc = IsNpc(b);
            if (!aNpc && !bNpc) return null;
            // Two NPCs: the same group never fights; different bands ignore each other too.
            if (aNpc && bNpc) return false;
            return IsPlayerSide(aNpc ? b : a);
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
    internal static class Patch_BaseAI_IsEnemy_Factions
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (Cfg.FactionRulesEnabled == null || !Cfg.FactionRulesEnabled.Value) return;
            bool? verdict = FactionRules.Decide(a, b);
            if (verdict.HasValue) __result = verdict.Value;
        }
    }
}
