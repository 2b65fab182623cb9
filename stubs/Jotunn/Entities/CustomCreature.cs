// Stand-in for Jotunn's CustomCreature: a creature prefab (cloned from a vanilla creature, or given) and the natural
// spawn data made from its config, each spawning that prefab.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomCreature
    {
        public GameObject Prefab { get; set; }
        public List<SpawnSystem.SpawnData> Spawns { get; set; } = new List<SpawnSystem.SpawnData>();

        public CustomCreature(string name, string basePrefabName, CreatureConfig creatureConfig)
            : this(PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName), false, creatureConfig)
        {
        }

        public CustomCreature(GameObject creaturePrefab, bool fixReference, CreatureConfig creatureConfig)
        {
            Prefab = creaturePrefab;
            if (Prefab == null) return;
            Spawns = creatureConfig.GetSpawns();
            foreach (SpawnSystem.SpawnData spawn in Spawns) spawn.m_prefab = Prefab;
        }

        public override string ToString()
        {
            return Prefab != null ? Prefab.name : "(no prefab)";
        }
    }
}
