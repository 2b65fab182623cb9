// Stand-in for Jotunn's CreatureManager: raises OnVanillaCreaturesAvailable at the main menu; a custom creature added
// is registered into ZNetScene, and its spawn data join Jotunn's spawn list, which every SpawnSystem takes.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class CreatureManager
    {
        private static CreatureManager _instance;

        public static CreatureManager Instance => _instance ??= new CreatureManager();

        public static event Action OnVanillaCreaturesAvailable;

        private readonly List<CustomCreature> _creatures = new List<CustomCreature>();
        private SpawnSystemList _spawnList;

        public bool AddCreature(CustomCreature customCreature)
        {
            // Unlike Jotunn, which keeps a creature that is added before the game is up and
            // registers it once ZNetScene starts, this stub refuses the creature while
            // ZNetScene.instance is null.
            if (customCreature?.Prefab == null || ZNetScene.instance == null)
            {
                Main.Log.LogWarning("Custom creature " + customCreature + " has no prefab (or the game is not up)");
                return false;
            }
            if (GetCreature(customCreature.Prefab.name) != null)
            {
                Main.Log.LogWarning("Custom creature " + customCreature + " is already added");
                return false;
            }
            _creatures.Add(customCreature);
            ZNetScene scene = ZNetScene.instance;
            if (!scene.m_prefabs.Contains(customCreature.Prefab)) scene.m_prefabs.Add(customCreature.Prefab);
            scene.m_namedPrefabs[customCreature.Prefab.name.GetStableHashCode()] = customCreature.Prefab;
            SpawnList().m_spawners.AddRange(customCreature.Spawns);
            return true;
        }

        public CustomCreature GetCreature(string creatureName)
        {
            return _creatures.Find(c => c.Prefab != null && c.Prefab.name == creatureName);
        }

        private SpawnSystemList SpawnList()
        {
            if (_spawnList != null) return _spawnList;
            var go = new GameObject("Jotunn_SpawnList");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _spawnList = go.AddComponent<SpawnSystemList>();
            foreach (SpawnSystem system in SpawnSystem.m_instances)
            {
                if (!system.m_spawnLists.Contains(_spawnList)) system.m_spawnLists.Add(_spawnList);
            }
            return _spawnList;
        }

        internal static void RaiseVanillaCreaturesAvailable()
        {
            OnVanillaCreaturesAvailable?.Invoke();
        }
    }
}
