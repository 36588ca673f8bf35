// Plain stand-in for BepInEx's logging (log sources and levels), written from this project's calls.
// Each line goes to the console with its level and source, e.g. "[Info   :Beyond] text".
using System;
using System.Collections.Generic;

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

    /// <summary>A named source of log lines, one per plug-in.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    /// <summary>
    /// The log: its sources, and the place every line is written. LineWritten lets the host see each
    /// finished line as well.
    /// </summary>
    public static class Logger
    {
        private static readonly object Gate = new object();

        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();

        public static event Action<string> LineWritten;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            lock (Gate) Sources.Add(source);
            return source;
        }

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = "[" + LevelName(level).PadRight(7) + ":" + source + "] " + (data?.ToString() ?? "null");
            lock (Gate) System.Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }

        private static string LevelName(LogLevel level)
        {
            if ((level & LogLevel.Fatal) != 0) return "Fatal";
            if ((level & LogLevel.Error) != 0) return "Error";
            if ((level & LogLevel.Warning) != 0) return "Warning";
            if ((level & LogLevel.Message) != 0) return "Message";
            if ((level & LogLevel.Info) != 0) return "Info";
            if ((level & LogLevel.Debug) != 0) return "Debug";
            return level.ToString();
        }
    }
}
