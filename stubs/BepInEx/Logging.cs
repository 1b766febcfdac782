// Stand-in for BepInEx's log sources (BepInEx is not available here): written from this project's calls.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Prints straight to standard output; BepInEx instead passes each entry to its registered
        /// log listeners.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level}: {SourceName}] {data}";
            lock (Logger.Lock) System.Console.Out.WriteLine(line);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        internal static readonly object Lock = new object();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
