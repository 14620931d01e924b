// Stand-in for the BepInEx loader's config file (reads and writes a simple .cfg), not the real BepInEx.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public partial class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private bool _loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        // Lines of the file that no Bind has claimed (yet), kept and written back on Save.
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException(configDefinition + " is bound as " + existing.SettingType.Name);
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            // This stub takes a value found in the file through Load, which raises no
            // SettingChanged. BepInEx applies it through SetSerializedValue, which raises the
            // event when the value differs from the default.
            if (OrphanedEntries.TryGetValue(configDefinition, out string text))
            {
                if (ConfigEntryBase.TryParse(text, typeof(T), out object parsed)) entry.Load((T)parsed);
                OrphanedEntries.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Reads the file again: bound entries take the file's values (raising SettingChanged), the rest become orphaned entries.
        public void Reload()
        {
            OrphanedEntries.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            _loading = true;
            try
            {
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[def] = value;
                }
            }
            finally { _loading = false; }
        }

        /// <summary>
        /// This stub writes no header naming the owning plug-in and its GUID, and no lines listing
        /// acceptable values, both of which BepInEx writes.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            var rows = _entries.Values.Select(e => (e.Definition, Entry: e, Value: e.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, o.Value)));
            foreach (var group in rows.GroupBy(r => r.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n");
                foreach (var row in group.OrderBy(r => r.Definition.Key, StringComparer.Ordinal))
                {
                    text.Append('\n');
                    if (row.Entry != null)
                    {
                        foreach (string d in row.Entry.Description.Description.Split('\n')) text.Append("## ").Append(d.TrimEnd('\r')).Append('\n');
                        text.Append("# Setting type: ").Append(row.Entry.SettingType.Name).Append('\n');
                        text.Append("# Default value: ").Append(ConfigEntryBase.Serialize(row.Entry.DefaultValue)).Append('\n');
                    }
                    text.Append(row.Definition.Key).Append(" = ").Append(row.Value).Append('\n');
                }
                text.Append('\n');
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(object sender)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs());
            if (SaveOnConfigSet && !_loading) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
