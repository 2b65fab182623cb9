// Stand-in for Jotunn's plugin class: its GUID and version, which dependent plugins name; and, stand-in only, the
// main-menu moment the host calls once the game has booted: Jotunn's patches applied, then the vanilla prefabs
// available, the custom items and status effects registered, the vanilla creatures available and the custom GUI.
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;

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

        private static Harmony _harmony;

        /// <summary>Stand-in only: the main-menu moment, in Jotunn's order.</summary>
        public static void MainMenu()
        {
            if (_harmony == null)
            {
                _harmony = new Harmony(ModGuid);
                _harmony.PatchAll(typeof(Main).Assembly);
            }
            PrefabManager.RaiseVanillaPrefabsAvailable();
            ItemManager.Instance.RegisterAll();
            CreatureManager.RaiseVanillaCreaturesAvailable();
            GUIManager.CreateCustomGUI();
        }
    }
}
