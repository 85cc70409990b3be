// Stand-in for BepInEx's configuration: a config file of "[Section]" / "Key = Value" entries,
// bound with defaults, kept in range and saved when set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are stored as given here, while BepInEx throws ArgumentException for
        /// names with leading or trailing whitespace or with characters such as '=', '[', ']',
        /// quotes or newlines.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check here that MinValue is below MaxValue, while BepInEx throws ArgumentException
        /// from this constructor when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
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

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Serialize(MinValue) + " to " + ConfigFile.Serialize(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// No check here that the AcceptableValues type matches settingType, while BepInEx throws
        /// ArgumentException when they differ.
        /// </summary>
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);

        // A value that does not parse leaves the entry as it is.
        public void SetSerializedValue(string value)
        {
            if (ConfigFile.TryParse(value, SettingType, out object parsed)) BoxedValue = parsed;
            else ConfigFile.Warn($"[{Definition.Section}] {Definition.Key}: '{value}' is not a {SettingType.Name}; kept {GetSerializedValue()}");
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        internal void WriteTo(StringBuilder text)
        {
            text.AppendLine();
            foreach (string line in Description.Description.Split('\n'))
                if (line.Trim().Length > 0) text.AppendLine("## " + line.TrimEnd('\r'));
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + ConfigFile.Serialize(DefaultValue));
            if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            text.AppendLine(Definition.Key + " = " + GetSerializedValue());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Changed(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        /// <summary>
        /// Fixed at true in this stub, while in BepInEx it can be set, so saving after every change
        /// can be turned off.
        /// </summary>
        public bool SaveOnConfigSet { get; } = true;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(key, out ConfigEntryBase found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        // A second Bind of the same key and type gives the entry already bound; the value saved in
        // the file, if any, replaces the default.
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing) && existing is ConfigEntry<T> same) return same;
            // Any T is accepted here, while BepInEx's Bind throws ArgumentException for a type its
            // TomlTypeConverter cannot convert.
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphans.TryGetValue(configDefinition, out string saved))
            {
                _loading = true;
                entry.SetSerializedValue(saved);
                _loading = false;
                _orphans.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            _loading = true;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                string value = line.Substring(equals + 1).Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else _orphans[definition] = value;
            }
            _loading = false;
        }

        // Sections and keys in name order; keys not bound (yet) are kept as they were read.
        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                text.AppendLine("## Plugin GUID: " + _owner.GUID);
                text.AppendLine();
            }
            var sections = _entries.Keys.Concat(_orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]");
                foreach (ConfigEntryBase entry in _entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                    entry.WriteTo(text);
                foreach (var orphan in _orphans.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                    text.AppendLine().AppendLine(orphan.Key.Key + " = " + orphan.Value);
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void Changed(ConfigEntryBase entry)
        {
            if (!_loading && SaveOnConfigSet) Save();
        }

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        internal void Warn(string message) => Log.LogWarning(message);

        /// <summary>
        /// Strings are written raw here, while BepInEx escapes them on save and unescapes them on
        /// load, so a string holding a newline stays one value there but spreads over several lines
        /// in this file.
        /// </summary>
        internal static string Serialize(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f when !(value is Enum) => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type == typeof(bool)) value = bool.Parse(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (FormatException) { return false; }
            catch (ArgumentException) { return false; }
            catch (OverflowException) { return false; }
        }
    }
}
