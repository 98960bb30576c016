// Replacement for the mod loader's configuration classes: a .cfg file of [Section] headers,
// "Key = value" lines and # comments, bound to typed entries that clamp, save and raise events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Unlike BepInEx, this record accepts any section and key without checks. BepInEx's
    /// ConfigDefinition throws on a null section or key, and on one holding characters such as '=',
    /// '[' or ']'.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key);

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check here that minValue is lower than maxValue. BepInEx's
        /// AcceptableValueRange throws an ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile configFile, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }

        /// <summary>Sets the value as given, without clamping.</summary>
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, T defaultValue, T value, ConfigDescription description)
            : base(configFile, typeof(T), defaultValue, description)
        {
            this.value = Clamp(value);
        }

        /// <summary>Sets the value clamped to the acceptable range.</summary>
        public T Value
        {
            get => value;
            set => Set(Clamp(value));
        }

        public override object BoxedValue
        {
            get => value;
            // In BepInEx, BoxedValue assigns through Value and so is clamped to the acceptable
            // range. In this stub it skips Clamp.
            set => Set((T)value);
        }

        private T Clamp(T candidate) =>
            Description.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);

        private void Set(T newValue)
        {
            if (EqualityComparer<T>.Default.Equals(value, newValue)) return;
            value = newValue;
            ConfigFile.OnSettingChanged(this);
        }
    }

    public sealed class ConfigFile : Dictionary<ConfigDefinition, ConfigEntryBase>
    {
        /// <summary>
        /// Values read from the file for keys that no entry is bound to. Save writes them back, so
        /// obsolete keys are never dropped; only Bind followed by Remove drops one.
        /// </summary>
        private readonly Dictionary<ConfigDefinition, string> unbound = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (!File.Exists(ConfigFilePath)) return;
            string section = string.Empty;
            foreach (string text in File.ReadAllLines(ConfigFilePath))
            {
                string line = text.Trim();
                int split = line.IndexOf('=');
                if (line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (split > 0)
                    unbound[new ConfigDefinition(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Returns the entry bound to the definition; a new entry takes the file's value, converted
        /// and clamped, or else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (TryGetValue(configDefinition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            T value = defaultValue;
            if (unbound.Remove(configDefinition, out string text))
            {
                // A file value that fails to convert is dropped silently here and the default
                // stays. BepInEx keeps the default too, but logs a warning that the value could
                // not be parsed.
                try { value = (T)TomlTypeConverter.ConvertToValue(text, typeof(T)); }
                catch (Exception) { }
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, defaultValue, value, configDescription ?? new ConfigDescription(string.Empty));
            Add(configDefinition, entry);
            return entry;
        }

        /// <summary>Writes every bound entry, with its description and default, and every unbound key.</summary>
        public void Save()
        {
            // This stub writes only the description, the default and the value of each entry.
            // BepInEx also writes a header naming the plug-in and "# Setting type" lines, plus "#
            // Acceptable value range" lines for ranged entries.
            StringBuilder text = new StringBuilder();
            IEnumerable<string> sections = Keys.Concat(unbound.Keys).Select(definition => definition.Section)
                .Distinct().OrderBy(section => section, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).AppendLine("]");
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in this.Where(pair => pair.Key.Section == section))
                {
                    text.AppendLine();
                    if (pair.Value.Description.Description.Length > 0) text.Append("## ").AppendLine(pair.Value.Description.Description);
                    text.Append("# Default value: ").AppendLine(TomlTypeConverter.ConvertToString(pair.Value.DefaultValue));
                    text.Append(pair.Key.Key).Append(" = ").AppendLine(TomlTypeConverter.ConvertToString(pair.Value.BoxedValue));
                }
                foreach (KeyValuePair<ConfigDefinition, string> pair in unbound.Where(pair => pair.Key.Section == section))
                    text.AppendLine().Append(pair.Key.Key).Append(" = ").AppendLine(pair.Value);
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }

    public static class TomlTypeConverter
    {
        /// <summary>Converts bool, int, float (invariant culture), string and KeyboardShortcut; throws on text it cannot convert.</summary>
        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return value;
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(int)) return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(value);
            // Only string, bool, int, float and KeyboardShortcut convert in this stub. BepInEx's
            // converter also handles enums, double and other types.
            throw new FormatException("No conversion to " + valueType.Name + ".");
        }

        internal static string ConvertToString(object value) => value switch
        {
            bool flag => flag ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
    }

    public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        private KeyCode[] Modifiers => modifiers ?? Array.Empty<KeyCode>();

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        /// <summary>The form the file holds: key names joined by " + ", main key first, or "None".</summary>
        public override string ToString() =>
            MainKey == KeyCode.None ? "None" : string.Join(" + ", Modifiers.Prepend(MainKey));

        /// <summary>
        /// Text that does not name a key throws here, and through Bind that leaves the default in
        /// place. BepInEx's KeyboardShortcut.Parse instead logs an error and returns
        /// KeyboardShortcut.Empty.
        /// </summary>
        internal static KeyboardShortcut Parse(string text)
        {
            KeyCode[] keys = text.Split('+').Select(name => Enum.Parse<KeyCode>(name.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys[1..]);
        }

        public bool Equals(KeyboardShortcut other) => ToString() == other.ToString();
        public override bool Equals(object other) => other is KeyboardShortcut shortcut && Equals(shortcut);
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
