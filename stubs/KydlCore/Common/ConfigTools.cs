// Small working replacement of KydlCore's config helpers (ConfigTools, ConfigOrder), not the real library.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;

namespace KydlCore.Common
{
    public static partial class ConfigTools
    {
        // The raw "section<TAB>key<TAB>value" lines of the file as it is on disk, read before the binds.
        public static string[] Capture(ConfigFile config)
        {
            var lines = new List<string>();
            if (config == null || !File.Exists(config.ConfigFilePath)) return lines.ToArray();
            string section = "";
            foreach (string raw in File.ReadAllLines(config.ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    lines.Add(section + "\t" + line.Substring(0, line.IndexOf('=')).Trim() + "\t" + line.Substring(line.IndexOf('=') + 1).Trim());
            }
            return lines.ToArray();
        }

        // A number written with a decimal comma ("0,5") reads wrong or not at all; sets such entries from the captured text.
        public static int ApplyCommaFix(ConfigFile config, string[] captured)
        {
            int fixedCount = 0;
            foreach (string line in captured ?? new string[0])
            {
                string[] p = line.Split('\t');
                if (p.Length != 3 || p[2].IndexOf(',') < 0 || p[2].IndexOf('.') >= 0) continue;
                var def = new ConfigDefinition(p[0], p[1]);
                if (!config.ContainsKey(def)) continue;
                ConfigEntryBase e = config[def];
                if (e.SettingType != typeof(float) && e.SettingType != typeof(double) && e.SettingType != typeof(decimal)) continue;
                if (!double.TryParse(p[2].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) continue;
                e.BoxedValue = System.Convert.ChangeType(v, e.SettingType, CultureInfo.InvariantCulture);
                fixedCount++;
                ModLog.Info("ConfigTools: " + def + " = '" + p[2] + "' read with a decimal comma -> " + e.GetSerializedValue());
            }
            return fixedCount;
        }

        // Drops the lines of the file that no bind claims any more (removed or renamed settings) and saves.
        public static int DropRemoved(ConfigFile config)
        {
            var orphans = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(config, null) as IDictionary;
            if (orphans == null || orphans.Count == 0) return 0;
            int n = orphans.Count;
            ModLog.Info("ConfigTools: dropped " + n + " removed setting(s): " + string.Join(", ", orphans.Keys.Cast<object>().Select(k => k.ToString()).ToArray()));
            orphans.Clear();
            config.Save();
            return n;
        }
    }

    public static partial class ConfigOrder
    {
        internal sealed partial class FirstTag { }

        // A description whose entry is shown first in its settings page.
        public static ConfigDescription First(string description) => new ConfigDescription(description, null, new FirstTag());

        internal static bool IsFirst(ConfigEntryBase e) => e.Description.Tags != null && e.Description.Tags.Any(t => t is FirstTag);
    }
}
