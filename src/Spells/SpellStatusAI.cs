using HarmonyLib;

namespace FennoTia.Spells
{
    /// <summary>What the control statuses do to a creature's AI: held and incapacitated creatures stop, frightened
    /// ones flee, and invisible characters go unseen.</summary>
    internal static class SpellStatusAI
    {
        /// <summary>The character's ZDO carries the Invisibility flag.</summary>
        internal static bool Unseen(Character c)
        {
            ZNetView nv = c != null ? c.m_nview : null;
            return nv != null && nv.IsValid() && nv.GetZDO().GetInt(SE_TW_Invisibility.ZdoKey) == 1;
        }
    }

    /// <summary>Held or incapacitated: the creature stands and does nothing. Frightened: it runs from its target
    /// instead of attacking (with none, it cowers where it is). An invisible target is lost.</summary>
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    internal static class Patch_MonsterAI_UpdateAI_Control
    {
        private static bool Prefix(MonsterAI __instance, float dt)
        {
            if (SpellStatusAI.Unseen(__instance.m_targetCreature)) __instance.m_targetCreature = null;
            Character c = __instance.m_character;
            bool held = SpellStatus.Has(c, SpellStatus.H_Held) || SpellStatus.Has(c, SpellStatus.H_Incap);
            if (!held && !SpellStatus.Has(c, SpellStatus.H_Frightened)) return true;
            Character feared = __instance.m_targetCreature;
            if (!held && feared != null) __instance.Flee(dt, feared.transform.position);
            else __instance.StopMoving();
            return false;
        }
    }

    /// <summary>An invisible character is never the enemy a creature finds.</summary>
    [HarmonyPatch(typeof(MonsterAI), "FindEnemy")]
    internal static class Patch_MonsterAI_FindEnemy_Invisible
    {
        private static void Postfix(ref Character __result)
        {
            if (SpellStatusAI.Unseen(__result)) __result = null;
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSeeTarget))]
    internal static class Patch_BaseAI_CanSeeTarget_Invisible
    {
        private static void Postfix(Character target, ref bool __result)
        {
            if (__result && SpellStatusAI.Unseen(target)) __result = false;
        }
    }
}
