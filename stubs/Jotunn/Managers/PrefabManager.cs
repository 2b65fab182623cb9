// Stand-in for Jotunn's PrefabManager: finds a prefab by name among the game's registered prefabs.
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager _instance;

        public static PrefabManager Instance => _instance ??= new PrefabManager();

        public GameObject GetPrefab(string name)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab(name);
            }
            return prefab;
        }
    }
}
