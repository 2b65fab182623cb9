// Stand-in for Jotunn's PrefabManager: finds a prefab by name among the game's registered prefabs, clones prefabs
// (kept under an inactive container, so a clone never wakes), and raises OnVanillaPrefabsAvailable at the main menu.
using System;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager _instance;

        public static PrefabManager Instance => _instance ??= new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        private GameObject _container;

        public GameObject GetPrefab(string name)
        {
            // Only ZNetScene and then ObjectDB are searched here, while Jotunn's GetPrefab also
            // finds the custom prefabs added to it and other loaded prefabs through its cache.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab(name);
            }
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject basePrefab = GetPrefab(baseName);
            if (basePrefab == null)
            {
                Main.Log.LogWarning("Failed to clone " + baseName + " as " + name + ": base prefab not found");
                return null;
            }
            return CreateClonedPrefab(name, basePrefab);
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseprefab)
        {
            if (_container == null)
            {
                _container = new GameObject("PrefabContainer");
                UnityEngine.Object.DontDestroyOnLoad(_container);
                _container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(baseprefab, _container.transform);
            clone.name = name;
            return clone;
        }

        internal static void RaiseVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }
    }
}
