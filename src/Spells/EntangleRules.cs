/*
 * Constants and small pure helpers for Entangle: a key per cast, a velocity restraint, and a
 * sunflower layout for the roots.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Spells
{
    internal static class EntangleRules
    {
        internal const float ReplaySeconds = 2f, ContactSeconds = 0.1f, ContactHalfHeight = 4f;
        internal const int RootCount = 16;

        internal static string Key(int nonce) { return "entangle#" + nonce.ToString(); }

        internal static Vector3 RestrainedVelocity(Vector3 velocity)
        {
            // Preserve gravity while removing any horizontal escape impulse.
            return new Vector3(0f, velocity.y, 0f);
        }

        internal static Vector3 RootOffset(int index, int count, float radius)
        {
            // The square root spaces the roots evenly over the disc's area, and 2.3999631 rad is
            // the golden angle. For example, with radius 4 and 16 roots, root 0 sits about 0.71 m
            // from the centre.
            var distance = Mathf.Max(0f, radius) * Mathf.Sqrt((index + 0.5f) / Mathf.Max(1, count));
            var angle = index * 2.3999631f;
            return new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
        }
    }
}
