using System;
using System.IO;

namespace FennoTia.Core
{
    /// <summary>The plug-in was renamed from FennoTia to Icewindheim: a config file kept under the
    /// old GUID is copied to the new name once, while the new one is missing or empty.</summary>
    public static class ConfigFileMigration
    {
        public const string LegacyFileName = "telrivik.fennotia.cfg";
        public const string FileName = "telrivik.icewindheim.cfg";

        /// <summary>Returns true only when it copied.</summary>
        public static bool CopyLegacy(string configDir)
        {
            if (string.IsNullOrEmpty(configDir)) return false;
            string legacy = Path.Combine(configDir, LegacyFileName);
            string current = Path.Combine(configDir, FileName);
            try
            {
                if (!File.Exists(legacy)) return false;
                if (File.Exists(current) && new FileInfo(current).Length > 0) return false;
                File.Copy(legacy, current, true);
                return true;
            }
            catch (Exception e)
            {
                TWLog.Warn("[Config] could not copy " + LegacyFileName + " to " + FileName + ": " + e.Message);
                return false;
            }
        }
    }
}
