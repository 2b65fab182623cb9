using FennoTia.Core;
using HarmonyLib;

namespace FennoTia.Bestiary
{
    /// <summary>
    /// The Drained stacks of Specters and Wraiths: added on a hit, lowering max HP (through the
    /// food total that max HP is made from), and cleared by a long rest.
    /// </summary>
    public static class TWDrain
    {
        /// <summary>Adds one Drained stack (up to the configured most).</summary>
        internal static void AddStack(Character target)
        {
            if (target == null || target.IsDead()) return;
            target.GetSEMan().AddStatusEffect(TWStatus.DrainedHash, false, 0, 0f);
        }

        /// <summary>A long rest clears every Drained stack of the local player.</summary>
        public static void OnLongRest()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (p.GetSEMan().RemoveStatusEffect(TWStatus.DrainedHash, true))
                TWLog.Info("[Bestiary] long rest cleared the Drained stacks");
        }
    }

    /// <summary>Each Drained stack takes its share off the player's max HP.</summary>
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class Patch_TWDrain_MaxHealth
    {
        private static void Postfix(Player __instance, ref float hp)
        {
            SE_TW_Drained drained = __instance.GetSEMan()?.GetStatusEffect(TWStatus.DrainedHash) as SE_TW_Drained;
            if (drained != null) hp *= drained.HealthFactor;
        }
    }
}
