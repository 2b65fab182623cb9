// Stand-in for Jotunn's plugin class: its GUID and version, which dependent plugins name.
using BepInEx;
using BepInEx.Logging;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.30.2";

        /// <summary>The log source of Jotunn's managers.</summary>
        internal static readonly ManualLogSource Log = new ManualLogSource(ModName);
    }
}
