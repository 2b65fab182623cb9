using UnityEngine;

namespace FennoTia.Bestiary.Npcs
{
    /// <summary>
    /// The range of looks an NPC is rolled from when it first spawns: body, skin tone, hair and
    /// beard. Empty or null lists leave that part as the player body has it.
    /// </summary>
    public sealed class HumanoidNpcLook
    {
        /// <summary>Chance (0-1) of the female body.</summary>
        public float FemaleChance = 0.5f;
        /// <summary>Skin colours as linear r,g,b multipliers.</summary>
        public Vector3[] SkinTones;
        /// <summary>Hair item names ("Hair1").</summary>
        public string[] MaleHair;
        public string[] FemaleHair;
        /// <summary>Beard item names ("Beard1"); the female body never gets one.</summary>
        public string[] MaleBeard;
        /// <summary>Hair colours; empty rolls a natural brown to blond.</summary>
        public Vector3[] HairColors;
    }
}
