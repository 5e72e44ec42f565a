// Stand-in for BepInEx.Logging: ManualLogSource writes "[Level:Source] text" to the console and keeps the same
// lines in ManualLogSource.Captured for the host and tests.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource : IDisposable
    {
    }

    public class ManualLogSource : ILogSource
    {
        /// <summary>Stand-in only: every line logged by any source, as printed.</summary>
        public static readonly List<string> Captured = new List<string>();
        static readonly object s_Lock = new object();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            string name = level == LogLevel.None ? "None" : level.ToString();
            string line = "[" + name + ":" + SourceName + "] " + data;
            lock (s_Lock) { Captured.Add(line); Console.WriteLine(line); }
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() { Logger.Sources.Remove(this); }
    }

    public static class Logger
    {
        public static ICollection<ILogSource> Sources { get; } = new List<ILogSource>();
        public static ManualLogSource CreateLogSource(string sourceName) { var s = new ManualLogSource(sourceName); Sources.Add(s); return s; }
    }
}
