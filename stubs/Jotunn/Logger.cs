// Small working replacement of Jotunn's Logger, not the real library.
using BepInEx.Logging;

namespace Jotunn
{
    public static partial class Logger
    {
        private static readonly ManualLogSource Source = new ManualLogSource("Jotunn");

        public static void LogWarning(object data) => Source.Log(LogLevel.Warning, data);
        public static void LogError(object data) => Source.Log(LogLevel.Error, data);
    }
}
