// Stand-in for BepInEx's Paths: the loader's folders, all under one run folder that the host chooses.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string _root;

        /// <summary>Stand-in only: the run folder (the game's root). Defaults to "&lt;current dir&gt;/run".</summary>
        public static void SetRoot(string rootDir)
        {
            _root = Path.GetFullPath(rootDir);
        }

        public static string GameRootPath
        {
            get
            {
                if (_root == null)
                {
                    _root = Path.Combine(Directory.GetCurrentDirectory(), "run");
                }
                return _root;
            }
        }

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}
