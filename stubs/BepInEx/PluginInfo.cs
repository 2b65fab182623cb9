// Stand-in for BepInEx's PluginInfo: what the loader knows about one loaded plugin.
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }

        public override string ToString()
        {
            return Metadata.Name + " " + Metadata.Version;
        }
    }
}
