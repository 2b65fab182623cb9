// Stand-in for BepInEx's Chainloader: the table of loaded plugins by GUID (a plugin enters it when it is created).
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
