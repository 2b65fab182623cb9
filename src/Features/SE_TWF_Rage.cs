using FennoTia.Core;
using UnityEngine;

namespace FennoTia.Features
{
    /// <summary>The Barbarian's rage. Its damage changes are read by the passives; from level 7
    /// Feral Instinct also makes the raging barbarian faster.</summary>
    internal sealed class SE_TWF_Rage : StatusEffect
    {
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            if (character == null || character != Player.m_localPlayer || MountainFeatures.InstinctSpeed == null) return;
            if (!CharacterApi.HasFeature(CharacterApi.Local, "feral_instinct")) return;
            speed *= 1f + MountainFeatures.InstinctSpeed.Value;
        }
    }
}
