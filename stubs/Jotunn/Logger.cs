// Plain stand-in for Jotunn's shared log, written from this project's calls.
// Lines go through the loader's log under the source name "Jotunn".
using BepInEx.Logging;

namespace Jotunn
{
    public static class Logger
    {
        private static readonly ManualLogSource Source = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        public static void LogFatal(object data) => Source.LogFatal(data);
        public static void LogError(object data) => Source.LogError(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
        public static void LogMessage(object data) => Source.LogMessage(data);
        public static void LogInfo(object data) => Source.LogInfo(data);
        public static void LogDebug(object data) => Source.LogDebug(data);
    }
}
