// Small working replacement of KydlCore's ModLog, not the real library.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;

namespace KydlCore.Common
{
    public static partial class ModLog
    {
        // Where the lines go: (level, text). The plug-in points it at its BepInEx log; default: standard output.
        public static Action<LogLevel, string> Sink;
        public static bool DebugOn;

        static readonly Dictionary<string, float> NextDue = new();

        static void Write(LogLevel level, string text)
        {
            if (Sink != null) Sink(level, text ?? "");
            else System.Console.Out.WriteLine("[" + level + "] " + text);
        }

        public static void Info(string text) => Write(LogLevel.Info, text);
        public static void Warn(string text) => Write(LogLevel.Warning, text);
        public static void Error(string text) => Write(LogLevel.Error, text);
        public static void Verbose(string text) { if (DebugOn) Write(LogLevel.Debug, text); }
        public static void VerboseWarn(string text) { if (DebugOn) Write(LogLevel.Warning, text); }

        public static bool Check(string label, double actual, double expected, double tol = 0, string unit = "")
        {
            bool ok = Math.Abs(actual - expected) <= Math.Abs(tol) || actual.Equals(expected);
            string u = string.IsNullOrEmpty(unit) ? "" : " " + unit;
            if (ok) Verbose("CHECK ok " + label + ": " + N(actual) + u);
            else Warn("CHECK MISMATCH " + label + ": " + N(actual) + u + ", expected " + N(expected) + u + (tol != 0 ? " +/- " + N(tol) : ""));
            return ok;
        }

        public static bool CheckRange(string label, double value, double min, double max, string unit = "")
        {
            bool ok = value >= min && value <= max;
            string u = string.IsNullOrEmpty(unit) ? "" : " " + unit;
            if (ok) Verbose("CHECK ok " + label + ": " + N(value) + u + " in " + N(min) + ".." + N(max));
            else Warn("CHECK OUT OF RANGE " + label + ": " + N(value) + u + ", expected " + N(min) + ".." + N(max) + u);
            return ok;
        }

        // True when the key has not written within its interval; does not use the slot up (Every does).
        public static bool IsDue(string key, double seconds) =>
            !NextDue.TryGetValue(key ?? "", out float next) || Time.time >= next || next - Time.time > seconds;

        public static bool Every(string key, double seconds, string text)
        {
            if (!IsDue(key, seconds)) return false;
            NextDue[key ?? ""] = Time.time + (float)seconds;
            Info(text);
            return true;
        }

        public static void Decision(string key, string decision, string detail) =>
            Verbose("[" + key + "] " + decision + (string.IsNullOrEmpty(detail) ? "" : " - " + detail));

        public static void State(string key, string from, string to, string detail) =>
            Info("[" + key + "] " + from + " -> " + to + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")"));

        static string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
