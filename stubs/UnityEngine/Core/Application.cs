// Stand-in for UnityEngine's Application: batch mode (set by the host), playing, and the data folders
// (under the current directory).
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        // Stand-in-only setter: the host example says whether it runs headless.
        public static bool isBatchMode { get; set; }

        // The stand-in only ever runs the player, never an editor.
        public static bool isPlaying => true;

        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Data");

        public static string persistentDataPath => Path.Combine(Directory.GetCurrentDirectory(), "PersistentData");

        // Stand-in-only setter: the host example may name the game build.
        public static string version { get; set; } = "1.0";
    }
}
