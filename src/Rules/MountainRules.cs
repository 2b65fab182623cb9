/*
 * Small pure helpers for a wall overlap test, damage absorption, shape-change gating, a cap
 * migration and a party multiplier.
 */
using System;

namespace FennoTia.Rules
{
    internal static class MountainRules
    {
        /// <summary>
        /// Box test in wall-local axes, widened by the body radius on both horizontal axes; height
        /// is limited to 4 with no padding.
        /// </summary>
        internal static bool InWall(float along, float depth, float height, float halfLength, float halfWidth, float bodyRadius)
            => Math.Abs(along) <= halfLength + bodyRadius && Math.Abs(depth) <= halfWidth + bodyRadius && Math.Abs(height) <= 4f;

        /// <summary>
        /// The pool soaks damage first and never goes negative. Example: pool 10 and damage 15
        /// leave pool 0 and return 5.
        /// </summary>
        internal static float Absorb(ref float pool, float damage)
        {
            damage = Math.Max(0f, damage);
            float used = Math.Min(Math.Max(0f, pool), damage);
            pool = Math.Max(0f, pool - used);
            return damage - used;
        }

        internal static bool CanShape(bool druid, int level, int cap, int formLevel, bool seen)
            => druid && seen && level >= formLevel && (formLevel < 7 || cap >= 7);

        internal static int MigrateCap(int revision, int cap) => revision < 1 && cap == 6 ? 9 : cap;

        internal static float PartyMultiplier(float baseline, float perExtra, int extraPlayers)
        {
            return Math.Max(.01f, baseline) * (1f + Math.Max(0f, perExtra) * Math.Max(0, extraPlayers));
        }
    }
}
