// Stand-in for the BepInEx loader: a .cfg file of [Section] headers, "##"/"#" comment lines and "Key = Value" lines.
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
        private readonly object _ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system");
            ConfigEntry<T> entry;
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return existing as ConfigEntry<T> ?? throw new ArgumentException($"{configDefinition} is already bound as {existing.SettingType}");
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                if (_orphans.TryGetValue(configDefinition, out string saved))
                {
                    Apply(entry, saved);
                    _orphans.Remove(configDefinition);
                }
                _entries[configDefinition] = entry;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// BepInEx raises ConfigReloaded when a reload ends, but this stub raises no event after
        /// reading the file.
        /// </summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                _orphans.Clear();
                var loaded = new List<KeyValuePair<ConfigEntryBase, string>>();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int equal = line.IndexOf('=');
                    if (equal < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, equal).Trim());
                    string value = line.Substring(equal + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) loaded.Add(new KeyValuePair<ConfigEntryBase, string>(entry, value));
                    else _orphans[definition] = value;
                }
                foreach (var pair in loaded) Apply(pair.Key, pair.Value);
            }
        }

        public void Save()
        {
            lock (_ioLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                using (var writer = new StreamWriter(ConfigFilePath, false, Encoding.UTF8))
                {
                    if (_owner != null)
                    {
                        writer.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                        writer.WriteLine("## Plugin GUID: " + _owner.GUID);
                        writer.WriteLine();
                    }
                    var sections = _entries.Keys.Concat(_orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                    foreach (string section in sections)
                    {
                        writer.WriteLine("[" + section + "]");
                        foreach (ConfigEntryBase entry in _entries.Values.Where(e => e.Definition.Section == section))
                        {
                            writer.WriteLine();
                            entry.Write(writer);
                        }
                        foreach (var orphan in _orphans.Where(o => o.Key.Section == section))
                        {
                            writer.WriteLine();
                            writer.WriteLine(orphan.Key.Key + " = " + orphan.Value);
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        // A value in the file that does not parse leaves the setting as it was, as the loader does.
        private static void Apply(ConfigEntryBase entry, string value)
        {
            try { entry.SetSerializedValue(value); }
            catch (Exception e) { Logging.Logger.Write(Logging.LogLevel.Warning, "BepInEx", $"Config value of {entry.Definition} is unreadable ({e.Message}), keeping {entry.GetSerializedValue()}"); }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (!_entries.TryGetValue(changedEntry.Definition, out ConfigEntryBase registered) || registered != changedEntry) return;
            // BepInEx saves first and then calls each handler separately, logging anything one
            // throws. Here the event comes first, and a throwing handler stops the remaining
            // handlers and the save.
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
