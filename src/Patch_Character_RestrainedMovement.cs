/*
 * Harmony postfix on Character.UpdateMotion. On the owning peer of a character with the rooted
 * status, it clears move direction, running and root motion, and passes a non-kinematic body's
 * velocity through EntangleRules.RestrainedVelocity.
 */
using HarmonyLib;

namespace FennoTia
{
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
    internal static class Patch_Character_RestrainedMovement
    {
        // Runs after UpdateMotion so a rooted character is held in place on its owner.
        private static void Postfix(Character __instance)
        {
            var nview = __instance.m_nview;
            // Peers without a valid view or ownership leave the character untouched.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            var seman = __instance.GetSEMan();
            if (seman == null || !seman.HaveStatusEffect(Spells.SpellStatus.H_Rooted)) return;
            __instance.SetMoveDir(UnityEngine.Vector3.zero);
            __instance.SetRun(false);
            __instance.m_rootMotion = UnityEngine.Vector3.zero;
            var body = __instance.m_body;
            if (body != null && !body.isKinematic) body.linearVelocity = Spells.EntangleRules.RestrainedVelocity(body.linearVelocity);
        }
    }
}
