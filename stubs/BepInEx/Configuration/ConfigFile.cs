// Stand-in for BepInEx's ConfigFile: the settings of one .cfg file. Bind creates (or returns) an entry and takes
// its value from the file; Save writes BepInEx's format ([Section], "## description", "# Setting type", "# Default
// value", acceptable values, "Key = Value"); Reload reads the file back into the entries, keeping unbound values
// (orphans) for entries bound later.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly object _ioLock = new object();
        private readonly BepInPlugin _ownerMetadata;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly List<ConfigDefinition> _orphanOrder = new List<ConfigDefinition>();
        private bool _reloading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public int Count
        {
            get
            {
                lock (_ioLock)
                {
                    return _entries.Count;
                }
            }
        }

        public ICollection<ConfigDefinition> Keys
        {
            get
            {
                lock (_ioLock)
                {
                    return _order.ToList();
                }
            }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_ioLock)
            {
                return _entries.ContainsKey(key);
            }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get
            {
                lock (_ioLock)
                {
                    return _entries[key];
                }
            }
        }

        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> snapshot;
            lock (_ioLock)
            {
                snapshot = _order.Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, _entries[d])).ToList();
            }
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue,
                string.IsNullOrEmpty(description) ? null : new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntry<T> entry;
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                {
                    if (existing is ConfigEntry<T> same)
                    {
                        return same;
                    }
                    // A setting bound again with another type throws ArgumentException here, while
                    // BepInEx casts the stored entry and so throws InvalidCastException.
                    throw new ArgumentException("The setting " + configDefinition + " is already bound with type "
                        + existing.SettingType.Name + ", not " + typeof(T).Name);
                }
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                _order.Add(configDefinition);
                if (_orphans.TryGetValue(configDefinition, out string stored))
                {
                    _orphans.Remove(configDefinition);
                    _orphanOrder.Remove(configDefinition);
                    // Taking the stored value is loading, not a change by the plugin: no save of its own.
                    bool wasReloading = _reloading;
                    _reloading = true;
                    try
                    {
                        entry.SetSerializedValue(stored);
                    }
                    finally
                    {
                        _reloading = wasReloading;
                    }
                }
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        /// <summary>Reads the file again: bound entries take its values, the others are kept for a later Bind.</summary>
        public void Reload()
        {
            // Unlike BepInEx, this stub raises no ConfigReloaded event once the file has been
            // read.
            lock (_ioLock)
            {
                if (!File.Exists(ConfigFilePath))
                {
                    return;
                }
                var values = new List<KeyValuePair<ConfigDefinition, string>>();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0)
                    {
                        // A line without '=' is logged and skipped here, while BepInEx skips it
                        // without a warning.
                        Log.LogWarning("Config file " + ConfigFilePath + " has a line that is not \"Key = Value\": " + line);
                        continue;
                    }
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    try
                    {
                        values.Add(new KeyValuePair<ConfigDefinition, string>(new ConfigDefinition(section, key), value));
                    }
                    catch (ArgumentException e)
                    {
                        // A bad section or key name is logged and skipped here, while in BepInEx
                        // the exception from ConfigDefinition leaves Reload.
                        Log.LogWarning("Config file " + ConfigFilePath + " has an invalid setting name: " + e.Message);
                    }
                }

                _orphans.Clear();
                _orphanOrder.Clear();
                _reloading = true;
                try
                {
                    foreach (var pair in values)
                    {
                        if (_entries.TryGetValue(pair.Key, out ConfigEntryBase entry))
                        {
                            entry.SetSerializedValue(pair.Value);
                        }
                        else
                        {
                            if (!_orphans.ContainsKey(pair.Key))
                            {
                                _orphanOrder.Add(pair.Key);
                            }
                            _orphans[pair.Key] = pair.Value;
                        }
                    }
                }
                finally
                {
                    _reloading = false;
                }
            }
        }

        /// <summary>Writes every bound entry (with its comments) and every orphaned value to the file.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Sections are sorted ordinally here, and entries keep their bind order within a
                // section, while BepInEx sorts sections with the default string comparer.
                var sections = _order.Select(d => d.Section).Concat(_orphanOrder.Select(d => d.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal).ToList();
                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (_ownerMetadata != null)
                    {
                        writer.WriteLine("## Settings file was created by plugin " + _ownerMetadata.Name + " v" + _ownerMetadata.Version);
                        writer.WriteLine("## Plugin GUID: " + _ownerMetadata.GUID);
                    }
                    else
                    {
                        // With no owner metadata this stub still writes a header line, while
                        // BepInEx writes the header only when metadata is given.
                        writer.WriteLine("## Settings file");
                    }
                    writer.WriteLine();
                    foreach (string section in sections)
                    {
                        writer.WriteLine("[" + section + "]");
                        writer.WriteLine();
                        foreach (ConfigDefinition def in _order.Where(d => d.Section == section))
                        {
                            ConfigEntryBase entry = _entries[def];
                            entry.WriteDescription(writer);
                            writer.WriteLine(def.Key + " = " + entry.GetSerializedValue());
                            writer.WriteLine();
                        }
                        foreach (ConfigDefinition def in _orphanOrder.Where(d => d.Section == section))
                        {
                            writer.WriteLine(def.Key + " = " + _orphans[def]);
                            writer.WriteLine();
                        }
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !_reloading)
            {
                Save();
            }
        }
    }
}
