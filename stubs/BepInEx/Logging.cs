// Stand-in for BepInEx.Logging (ManualLogSource, LogLevel): every line goes to the static Logged event for the host to print.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        /// <summary>Host hook: (source name, level, text) for every line any source logs.</summary>
        public static event Action<string, LogLevel, string> Logged;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logged?.Invoke(SourceName, level, data?.ToString() ?? "null");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
