using BepInEx.Configuration;

namespace FennoTia.Core
{
    /// <summary>The plug-in's config file and one way to bind entries. An entry bound with
    /// <c>synced</c> is tagged admin-only: the server's value is enforced on every client (Jotunn
    /// syncs it) and ServerCheck lists it.</summary>
    public static class TWConfig
    {
        public static ConfigFile File { get; set; }

        public static ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description,
            bool synced = false)
        {
            return File.Bind(section, key, defaultValue, Describe(description, null, synced));
        }

        public static ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description,
            AcceptableValueBase acceptable, bool synced = false)
        {
            return File.Bind(section, key, defaultValue, Describe(description, acceptable, synced));
        }

        private static ConfigDescription Describe(string description, AcceptableValueBase acceptable, bool synced)
        {
            return new ConfigDescription(description, acceptable,
                new ConfigurationManagerAttributes { IsAdminOnly = synced });
        }
    }
}
