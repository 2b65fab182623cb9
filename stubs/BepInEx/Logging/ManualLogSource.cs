// Stand-in for BepInEx's logging: a named log source writing "[Level  :Source] message" to standard output and
// to <BepInEx root>/LogOutput.log (started fresh the first time a run writes to it, as BepInEx does).
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public class ManualLogSource
    {
        /// <summary>Stand-in only: the levels written out (BepInEx's default leaves Debug out).</summary>
        public static LogLevel EnabledLevels = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;

        private static readonly object _writeLock = new object();
        private static readonly HashSet<string> _startedFiles = new HashSet<string>();

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            if ((level & EnabledLevels) == 0)
            {
                return;
            }
            string line = string.Format("[{0,-7}:{1,10}] {2}", LevelName(level), SourceName, data);
            lock (_writeLock)
            {
                System.Console.Out.WriteLine(line);
                System.Console.Out.Flush();
                try
                {
                    string path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                    Directory.CreateDirectory(Paths.BepInExRootPath);
                    if (_startedFiles.Add(path))
                    {
                        File.WriteAllText(path, "");
                    }
                    File.AppendAllText(path, line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // The console line is out; a locked or unwritable log file must not break the caller.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        private static string LevelName(LogLevel level)
        {
            // The most severe flag names a combined level.
            foreach (LogLevel l in new[] { LogLevel.Fatal, LogLevel.Error, LogLevel.Warning, LogLevel.Message, LogLevel.Info, LogLevel.Debug })
            {
                if ((level & l) != 0)
                {
                    return l.ToString();
                }
            }
            return level.ToString();
        }
    }
}
