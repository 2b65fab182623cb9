using BepInEx.Logging;

namespace FennoTia.Core
{
    /// <summary>The plug-in's log. Lines go to BepInEx's log source once the plug-in has set it;
    /// before that (or in tests) they go to standard output.</summary>
    public static class TWLog
    {
        public static ManualLogSource Source { get; set; }

        public static void Debug(string message)
        {
            if (Source != null) Source.LogDebug(message);
            else Fallback("Debug", message);
        }

        public static void Info(string message)
        {
            if (Source != null) Source.LogInfo(message);
            else Fallback("Info", message);
        }

        public static void Warn(string message)
        {
            if (Source != null) Source.LogWarning(message);
            else Fallback("Warning", message);
        }

        public static void Error(string message)
        {
            if (Source != null) Source.LogError(message);
            else Fallback("Error", message);
        }

        // System.Console, spelt out: under `using System;` the game's global Console class wins.
        private static void Fallback(string level, string message)
        {
            System.Console.WriteLine("[" + level + ": Icewindheim] " + message);
        }
    }
}
