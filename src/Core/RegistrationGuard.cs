namespace FennoTia.Core
{
    /// <summary>Keeps a prefab from being registered twice: once by this plug-in (the done flag)
    /// or already by the game or another mod (a prefab of that name exists).</summary>
    public static class RegistrationGuard
    {
        public static bool ShouldRegister(bool done, bool prefabExists)
        {
            return !done && !prefabExists;
        }

        public static bool PrefabExists(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return false;
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefabName) != null) return true;
            if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefabName) != null) return true;
            return Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabName) != null;
        }
    }
}
