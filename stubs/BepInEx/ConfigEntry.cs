// Stand-in for the plugin loader's (BepInEx's) config entries, written from the plugin's callers.
// A ConfigEntry<T> holds one bound setting; setting Value keeps it within the accepted values, raises
// SettingChanged and saves the file it belongs to.
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; private set; }

        public ConfigDefinition Definition { get; private set; }

        public ConfigDescription Description { get; private set; }

        public Type SettingType { get; private set; }

        public abstract object BoxedValue { get; }

        // Takes a value read from the file, without raising SettingChanged or saving.
        internal abstract void Load(object value);

        // The value as written in the file.
        public string GetSerializedValue()
        {
            return ConfigFile.ToText(BoxedValue);
        }

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get
            {
                return _value;
            }
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(clamped, _value))
                {
                    return;
                }
                _value = clamped;
                if (SettingChanged != null)
                {
                    SettingChanged(this, EventArgs.Empty);
                }
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
        }

        internal override void Load(object value)
        {
            _value = (T)ClampValue(value);
        }
    }
}
