// Replacement for BepInEx's settings (BepInEx.Configuration), as far as the mods use them: each plugin's settings
// file is written as "key = value" lines under [section] headers with the descriptions as comments, read back on
// the next start, values are clamped to their acceptable range, and a change raises SettingChanged and saves.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// This record accepts any section and key, whereas BepInEx's ConfigDefinition rejects ones
    /// holding characters such as '=', '[', ']', quotes or line breaks.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key);

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// There is no check here that MinValue is below MaxValue; BepInEx's constructor throws
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags are dropped in this stub, while BepInEx keeps them in the description's Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Text(BoxedValue);

        /// <summary>Reads the text as the setting's own type; text that is not one leaves the value as it was.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                value = value.Trim();
                BoxedValue = SettingType == typeof(string) ? value
                    : SettingType.IsEnum ? Enum.Parse(SettingType, value, true)
                    : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException or InvalidCastException)
            {
                Logging.Logger.Write(Logging.LogLevel.Warning, "Config", $"Could not read \"{value}\" for {Definition.Key}: {e.Message}");
            }
        }

        /// <summary>
        /// Strings are written and read back unchanged here, whereas BepInEx escapes backslashes,
        /// quotes and line breaks in them.
        /// </summary>
        internal static string Text(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => _value = Clamp(defaultValue);

        T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Changed();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public sealed class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = [];
        /// <summary>Values in the file that no setting is bound to yet.</summary>
        readonly Dictionary<ConfigDefinition, string> _orphans = [];
        readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var bound))
                return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.Remove(definition, out var saved))
                entry.SetSerializedValue(saved);
            Changed();
            return entry;
        }

        public void Reload()
        {
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                var eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var definition = new ConfigDefinition(section, line[..eq].Trim());
                var value = line[(eq + 1)..].Trim();
                if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else _orphans[definition] = value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
                text.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n");
            var all = _entries.Select(e => (e.Key, Entry: e.Value, Value: e.Value.GetSerializedValue()))
                .Concat(_orphans.Select(o => (o.Key, Entry: (ConfigEntryBase)null, o.Value)));
            foreach (var section in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append($"\n[{section.Key}]\n");
                foreach (var (definition, entry, value) in section)
                {
                    text.Append('\n');
                    if (entry != null)
                    {
                        foreach (var line in entry.Description.Description.Split('\n'))
                            text.Append("## ").Append(line).Append('\n');
                        text.Append($"# Setting type: {entry.SettingType.Name}\n# Default value: {ConfigEntryBase.Text(entry.DefaultValue)}\n");
                        if (entry.Description.AcceptableValues != null)
                            text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        else if (entry.SettingType.IsEnum)
                            text.Append($"# Acceptable values: {string.Join(", ", Enum.GetNames(entry.SettingType))}\n");
                    }
                    text.Append($"{definition.Key} = {value}\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void Changed()
        {
            if (SaveOnConfigSet) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
