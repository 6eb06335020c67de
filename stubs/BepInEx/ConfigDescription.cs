// Stand-in for the plugin loader's (BepInEx's) config descriptions, written from the plugin's callers:
// ConfigDefinition (section and key), ConfigDescription (text and accepted values) and AcceptableValueRange<T>.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // A null section or key becomes an empty string here. BepInEx throws instead, and also
            // rejects surrounding whitespace and characters such as brackets or quotes.
            Section = section ?? "";
            Key = key ?? "";
        }

        public string Section { get; private set; }

        public string Key { get; private set; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return Section.GetHashCode() * 31 + Key.GetHashCode();
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes empty here, where BepInEx throws.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; private set; }

        public AcceptableValueBase AcceptableValues { get; private set; }
    }

    // Values an entry accepts; Clamp brings any value into them.
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("maxValue is below minValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; private set; }

        public T MaxValue { get; private set; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }
    }
}
