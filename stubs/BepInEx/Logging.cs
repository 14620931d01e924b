// Stand-in for the BepInEx loader's log source, not the real BepInEx.
using System;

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
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public partial class ManualLogSource
    {
        // Every line written by any source, after it went to the console.
        public static event Action<LogLevel, string> LineWritten;

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Console.Out.WriteLine(line);
            LineWritten?.Invoke(level, line);
        }
    }
}
