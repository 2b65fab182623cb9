// Stand-in for BepInEx's BaseUnityPlugin: a MonoBehaviour with its own config file and log source.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = BepInPlugin.Of(GetType());
            if (metadata == null)
            {
                throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no [BepInPlugin] attribute");
            }
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
            {
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
                // Unlike BepInEx, which only reads Chainloader.PluginInfos here, this stub stores
                // the new PluginInfo under the plugin's GUID.
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
