// Stand-in for the plugin loader's (BepInEx's) ConfigFile, written from the plugin's callers.
// One settings file (<ConfigPath>/<GUID>.cfg for a plugin). Bind returns the value saved in the file, else the
// default, kept within the entry's accepted values; a new binding or a changed value saves the file. The file holds
// [Section] headings, then per entry an optional "## description" line and a "Key = Value" line (KeyCode and other
// enums by name, numbers and bools culture-invariant). Lines of entries nobody bound are kept as they were.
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
        // The values read from the file, by setting, and the settings in the order the file holds them.
        private readonly Dictionary<ConfigDefinition, string> _saved = new Dictionary<ConfigDefinition, string>();
        private readonly List<ConfigDefinition> _savedOrder = new List<ConfigDefinition>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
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
        }

        public string ConfigFilePath { get; private set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var configDefinition = new ConfigDefinition(section, key);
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
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = Find(new ConfigDefinition(section, key)) as ConfigEntry<T>;
            return entry != null;
        }

        // Writes every bound entry, and the saved lines of entries nobody bound, grouped by section.
        public void Save()
        {
            var unbound = _savedOrder.Where(d => Find(d) == null).ToList();
            var text = new StringBuilder();
            foreach (string section in unbound.Select(d => d.Section).Concat(_entries.Select(e => e.Definition.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.Append("[" + section + "]\n\n");
                foreach (ConfigDefinition definition in unbound.Where(d => d.Section == section))
                {
                    text.Append(definition.Key + " = " + _saved[definition] + "\n\n");
                }
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Definition.Section == section))
                {
                    string description = entry.Description.Description;
                    if (description.Length > 0)
                    {
                        text.Append("## " + description.Replace("\r", "").Replace("\n", "\n## ") + "\n");
                    }
                    text.Append(entry.Definition.Key + " = " + entry.GetSerializedValue() + "\n\n");
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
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

        // A value as written in the file: bools in lower case, everything else as its invariant text (enums by name).
        internal static string ToText(object value)
        {
            if (value is bool b)
            {
                return b ? "true" : "false";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        // A value read from the file; false when the text does not fit the type.
        internal static bool TryParse(string text, Type type, out object value)
        {
            try
            {
                value = type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }
    }
}
