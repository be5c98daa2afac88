// Stand-in for BepInEx.Configuration: a working config file of bound entries, saved to and read from a .cfg file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Only null is rejected here; BepInEx also throws ArgumentException for a section or key
        /// with leading or trailing whitespace or with characters such as =, [, ], quotes,
        /// backslash, newline or tab.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => Equals(a, b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !Equals(a, b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            // A null array throws ArgumentException in this stub, where BepInEx throws
            // ArgumentNullException.
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                // Each failed parse creates and registers a new log source in Logger.Sources;
                // BepInEx logs this warning through one shared internal source.
                Logging.Logger.CreateLogSource("BepInEx").LogWarning(
                    $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null)
                return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // An enum marked Flags gets no extra line here, while BepInEx adds a note that several
            // values can be combined with commas.
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            // Here the entry's event is raised first, with EventArgs.Empty, and this first handler
            // forwards to the file, which raises its own event and may save before the entry's
            // other handlers run; in BepInEx the entry listens to the file's event instead, so
            // entry handlers receive SettingChangedEventArgs.
            SettingChanged += (sender, args) => OnSettingChanged(sender);
            _typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>Reads and writes values as the .cfg file holds them.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Types not special-cased fall to Convert.ChangeType here; BepInEx converts only types
        /// with a registered converter and throws for others, and it escapes more characters than
        /// the four below.
        /// </summary>
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return ((bool)value).ToString().ToLowerInvariant();
            if (valueType.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        private static string Escape(string text)
        {
            var builder = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': builder.Append(@"\\"); break;
                    case '\n': builder.Append(@"\n"); break;
                    case '\r': builder.Append(@"\r"); break;
                    case '\t': builder.Append(@"\t"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        private static string Unescape(string text)
        {
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\\' || i + 1 == text.Length)
                {
                    builder.Append(text[i]);
                    continue;
                }
                char next = text[++i];
                builder.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
            }
            return builder.ToString();
        }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly object _ioLock = new object();
        private readonly BepInPlugin _ownerMetadata;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Values read from the file whose setting nobody has bound yet.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public int Count => Entries.Count;
        public ICollection<ConfigDefinition> Keys => Entries.Keys;

        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntryBase this[ConfigDefinition key] => Entries[key];
        public ConfigEntryBase this[string section, string key] => Entries[new ConfigDefinition(section, key)];

        public bool ContainsKey(ConfigDefinition key) => Entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_ioLock)
            {
                // A setting already bound with another type throws InvalidOperationException here,
                // where BepInEx casts directly and throws InvalidCastException; BepInEx also
                // rejects a T with no registered converter.
                if (Entries.TryGetValue(configDefinition, out var existing))
                    return existing as ConfigEntry<T>
                        ?? throw new InvalidOperationException("The setting " + configDefinition + " is already bound with another type");
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string saved))
                {
                    entry.SetSerializedValue(saved);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    string value = line.Substring(split + 1).Trim();
                    if (Entries.TryGetValue(definition, out var entry))
                        entry.SetSerializedValue(value);
                    else
                        OrphanedEntries[definition] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
                if (_ownerMetadata != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                    writer.WriteLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                    writer.WriteLine();
                }
                var all = Entries.Select(pair => (pair.Key, Entry: pair.Value, Value: pair.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(pair => (pair.Key, Entry: (ConfigEntryBase)null, pair.Value)));
                foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + group.Key + "]");
                    foreach (var item in group)
                    {
                        writer.WriteLine();
                        item.Entry?.WriteDescription(writer);
                        writer.WriteLine(item.Key.Key + " = " + item.Value);
                    }
                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// Handler exceptions propagate from here and skip the save; BepInEx catches and logs each
        /// handler's exception, here and for ConfigReloaded, then goes on.
        /// </summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => Entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
