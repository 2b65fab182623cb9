using System;
using Jotunn.Configs;
using UnityEngine;

namespace FennoTia.Bestiary.Npcs
{
    /// <summary>
    /// What HumanoidNpcBuilder makes of the player body: name, health, side, speeds, gear, look,
    /// drops, spawns and the AI it borrows. Every member is optional.
    /// </summary>
    public sealed class HumanoidNpcSpec
    {
        /// <summary>The new prefab's name.</summary>
        public string PrefabName;
        /// <summary>The character's name token ("$tw_bandit_name").</summary>
        public string NameToken;
        /// <summary>Max health; 0 keeps the player body's.</summary>
        public float Health;
        /// <summary>Characters of one group never fight each other.</summary>
        public string Group;
        public Character.Faction Faction = Character.Faction.PlainsMonsters;
        /// <summary>Walk and run speeds; 0 keeps the player body's.</summary>
        public float WalkSpeed;
        public float RunSpeed;
        /// <summary>Items given and equipped at spawn (armour, shields, a second weapon).</summary>
        public string[] AlwaysEquip;
        /// <summary>One of these weapons is given and equipped at spawn.</summary>
        public string[] RandomWeapons;
        public HumanoidNpcLook Look;
        public HumanoidNpcDrop[] Drops;
        public SpawnConfig[] SpawnConfigs;
        /// <summary>The prefab whose AI (and its tuning) the NPC copies; null means "Goblin".</summary>
        public string AiTemplate;
        /// <summary>Runs on the built humanoid before the gear is set.</summary>
        public Action<Humanoid> TuneCharacter;
        /// <summary>Runs last, on the finished prefab.</summary>
        public Action<GameObject> Finish;
    }
}
