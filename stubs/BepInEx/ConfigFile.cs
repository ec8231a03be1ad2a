// Replacement of BepInEx's ConfigFile (working: writes and reads the .cfg file).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public partial class ConfigFile
{
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
    readonly Dictionary<ConfigDefinition, string> _orphans = new();
    readonly BepInPlugin _owner;
    readonly object _lock = new();

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public ICollection<ConfigDefinition> Keys => _entries.Keys;
    public ConfigEntryBase this[ConfigDefinition key] { get { lock (_lock) return _entries[key]; } }
    public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
        Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        lock (_lock)
        {
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException($"The setting {configDefinition} is already bound with type {existing.SettingType.Name}");
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphans.Remove(configDefinition, out string stored)) entry.SetSerializedValue(stored);
            if (SaveOnConfigSet) Save();
            return entry;
        }
    }

    public bool Remove(ConfigDefinition key)
    {
        lock (_lock) return _entries.Remove(key);
    }

    public void Reload()
    {
        lock (_lock)
        {
            _orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                _orphans[new ConfigDefinition(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            foreach (var pair in _entries)
                if (_orphans.Remove(pair.Key, out string stored)) pair.Value.SetSerializedValue(stored);
        }
    }

    public void Save()
    {
        lock (_lock)
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                sb.AppendLine("## Plugin GUID: " + _owner.GUID);
                sb.AppendLine();
            }
            var all = _entries.Select(p => (def: p.Key, entry: p.Value, value: p.Value.GetSerializedValue()))
                .Concat(_orphans.Select(p => (def: p.Key, entry: (ConfigEntryBase)null, value: p.Value)));
            foreach (var group in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + group.Key + "]");
                foreach (var (def, entry, value) in group)
                {
                    sb.AppendLine();
                    entry?.WriteDescription(sb);
                    sb.AppendLine(def.Key + " = " + value);
                }
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
    {
        if (SaveOnConfigSet) Save();
        SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
    }
}
