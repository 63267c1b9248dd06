// Stand-in of BepInEx's ConfigFile: the settings of one plugin and their .cfg file. Bind gives the
// one entry of a section and key; the file is BepInEx's plain format ([Section] headers, "##"
// description lines, "# Setting type/Default value/Acceptable ..." lines, "Key = value"). Values of
// keys not bound yet are kept as orphans, written back on Save, and applied when bound.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly BepInPlugin _owner;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        bool _reloading;

        public string ConfigFilePath { get; }
        /// <summary>Save the file after every Bind and every changed value (on by default).</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            _owner = ownerMetadata;
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public int Count => _entries.Count;
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>The entry of this definition: the one bound before, or a new one taking the file's value if it had one.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            if (_entries.TryGetValue(configDefinition, out var existing))
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                    "The setting " + configDefinition + " is already bound with type " + existing.SettingType.Name);
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphans.TryGetValue(configDefinition, out var text))
            {
                _orphans.Remove(configDefinition);
                _reloading = true;
                try { entry.SetSerializedValue(text); } finally { _reloading = false; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again: values of bound keys go to their entries, the rest become orphans.</summary>
        public void Reload()
        {
            _orphans.Clear();
            _reloading = true;
            try
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                    else _orphans[def] = value;
                }
            }
            finally { _reloading = false; }
        }

        /// <summary>Writes every entry (with its description) and orphan, sections in order of name.</summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var w = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
            {
                if (_owner != null)
                {
                    w.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    w.WriteLine("## Plugin GUID: " + _owner.GUID);
                    w.WriteLine();
                }
                var all = _entries.Select(kv => new { kv.Key, Entry = kv.Value, Text = kv.Value.GetSerializedValue() })
                    .Concat(_orphans.Select(kv => new { kv.Key, Entry = (ConfigEntryBase)null, Text = kv.Value }));
                foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    w.WriteLine("[" + section.Key + "]");
                    foreach (var x in section)
                    {
                        w.WriteLine();
                        x.Entry?.WriteDescription(w);
                        w.WriteLine(x.Key.Key + " = " + x.Text);
                    }
                    w.WriteLine();
                }
            }
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && !_reloading) Save();
        }
    }
}
