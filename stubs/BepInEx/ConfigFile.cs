// Stand-in for the plugin loader's (BepInEx's) ConfigFile, written from the plugin's callers.
// One settings file (<ConfigPath>/<GUID>.cfg for a plugin). Bind returns the value saved in the file, else the
// default, kept within the entry's accepted values; a changed value saves the file. The file holds [Section]
// headings, then per entry an optional "## description" line and a "Key = Value" line (KeyCode and other enums
// by name, numbers and bools culture-invariant). Lines of entries nobody bound are kept as they were.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _saved = new Dictionary<ConfigDefinition, string>();
        private readonly List<ConfigDefinition> _savedOrder = new List<ConfigDefinition>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            SaveOnConfigSet = true;
            Reload();
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; private set; }

        public BepInPlugin OwnerMetadata { get; private set; }

        // Whether a changed value (and a new binding) saves the file at once.
        public bool SaveOnConfigSet { get; set; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public IEnumerable<ConfigDefinition> Keys
        {
            get { return _entries.Select(e => e.Definition).ToList(); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase found = Find(configDefinition);
            if (found != null)
            {
                var same = found as ConfigEntry<T>;
                if (same == null)
                {
                    throw new ArgumentException("The setting " + configDefinition + " is already bound with the type " + found.SettingType.Name + ".");
                }
                return same;
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            string text;
            object value;
            if (_saved.TryGetValue(configDefinition, out text) && TryParse(text, typeof(T), out value))
            {
                entry.Load(value);
            }
            _entries.Add(entry);
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            return TryGetEntry(new ConfigDefinition(section, key), out entry);
        }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            entry = Find(configDefinition) as ConfigEntry<T>;
            return entry != null;
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            return Find(key) != null;
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get
            {
                ConfigEntryBase entry = Find(key);
                if (entry == null)
                {
                    throw new KeyNotFoundException("No setting " + key + " is bound.");
                }
                return entry;
            }
        }

        public ConfigEntryBase this[string section, string key]
        {
            get { return this[new ConfigDefinition(section, key)]; }
        }

        // Reads the file again; bound entries take the values it holds.
        public void Reload()
        {
            _saved.Clear();
            _savedOrder.Clear();
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                if (!_saved.ContainsKey(definition))
                {
                    _savedOrder.Add(definition);
                }
                _saved[definition] = line.Substring(eq + 1).Trim();
            }
            foreach (ConfigEntryBase entry in _entries)
            {
                string text;
                object value;
                if (_saved.TryGetValue(entry.Definition, out text) && TryParse(text, entry.SettingType, out value))
                {
                    entry.Load(value);
                }
            }
        }

        // Writes every bound entry, and the saved lines of entries nobody bound, grouped by section.
        public void Save()
        {
            var lines = new Dictionary<ConfigDefinition, string>();
            var descriptions = new Dictionary<ConfigDefinition, string>();
            var order = new List<ConfigDefinition>();
            foreach (ConfigDefinition definition in _savedOrder)
            {
                if (Find(definition) == null)
                {
                    order.Add(definition);
                    lines[definition] = _saved[definition];
                }
            }
            foreach (ConfigEntryBase entry in _entries)
            {
                order.Add(entry.Definition);
                lines[entry.Definition] = entry.GetSerializedValue();
                descriptions[entry.Definition] = entry.Description.Description;
                _saved[entry.Definition] = lines[entry.Definition];
                if (!_savedOrder.Contains(entry.Definition))
                {
                    _savedOrder.Add(entry.Definition);
                }
            }

            var text = new StringBuilder();
            foreach (string section in order.Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.Append("[" + section + "]\n\n");
                foreach (ConfigDefinition definition in order.Where(d => d.Section == section))
                {
                    string description;
                    if (descriptions.TryGetValue(definition, out description) && !string.IsNullOrEmpty(description))
                    {
                        text.Append("## " + description.Replace("\r", "").Replace("\n", "\n## ") + "\n");
                    }
                    text.Append(definition.Key + " = " + lines[definition] + "\n\n");
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SettingChanged != null)
            {
                SettingChanged(this, new SettingChangedEventArgs(entry));
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        private ConfigEntryBase Find(ConfigDefinition definition)
        {
            foreach (ConfigEntryBase entry in _entries)
            {
                if (entry.Definition.Equals(definition))
                {
                    return entry;
                }
            }
            return null;
        }

        // A value as written in the file.
        internal static string ToText(object value, Type type)
        {
            if (value == null)
            {
                return "";
            }
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (type == typeof(float))
            {
                return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            }
            if (type == typeof(double))
            {
                return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            }
            var formattable = value as IFormattable;
            if (formattable != null && !type.IsEnum)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            return value.ToString();
        }

        // A value read from the file; false when the text does not fit the type.
        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            text = text ?? "";
            try
            {
                if (type == typeof(string))
                {
                    value = text;
                    return true;
                }
                if (type.IsEnum)
                {
                    object parsed;
                    if (Enum.TryParse(type, text, true, out parsed))
                    {
                        value = parsed;
                        return true;
                    }
                    return false;
                }
                if (type == typeof(bool))
                {
                    bool b;
                    if (bool.TryParse(text, out b))
                    {
                        value = b;
                        return true;
                    }
                    return false;
                }
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; private set; }
    }
}
