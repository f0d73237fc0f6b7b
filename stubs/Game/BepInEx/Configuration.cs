// Stand-in for the BepInEx 5 configuration subset the plug-ins call: ConfigFile reading and writing the .cfg text, entries, acceptable values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] Invalid = { '=', '\n', '\r', '\t', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            if (!IsValid(section, key)) throw new ArgumentException($"Invalid config section or key: [{section}] {key}");
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        internal static bool IsValid(string section, string key)
            => section != null && section.Trim() == section && section.IndexOfAny(Invalid) < 0
               && !string.IsNullOrWhiteSpace(key) && key.Trim() == key && key.IndexOfAny(Invalid) < 0;

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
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

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
        public override string ToDescriptionString()
            => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => TomlTypeConverter.ConvertToString(a, typeof(T))));
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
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
        public override string ToDescriptionString()
            => "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
               + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    /// <summary>Text form of setting values: invariant culture, lower-case booleans, enum names, escaped strings.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum) return value.ToString();
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("No text form for config values of type " + valueType.Name);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s)
            => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length)
                {
                    sb.Append(s[i]);
                    continue;
                }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }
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
                throw new ArgumentException("The acceptable values are not of the setting's type " + settingType.Name);
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Sets the value from its text form; text that does not parse is logged and leaves the value as it was.</summary>
        public void SetSerializedValue(string value)
        {
            if (TryParse(value, out var parsed)) BoxedValue = parsed;
        }

        /// <summary>Takes a value read from the file at bind time, without raising SettingChanged.</summary>
        internal void LoadSerializedValue(string value)
        {
            if (TryParse(value, out var parsed)) SetSilently(parsed);
        }

        internal abstract void SetSilently(object value);

        private bool TryParse(string value, out object parsed)
        {
            try
            {
                parsed = TomlTypeConverter.ConvertToValue(value, SettingType);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                Chainloader.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
                parsed = null;
                return false;
            }
        }

        protected T ClampValue<T>(T value)
            => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        internal void WriteDescription(TextWriter writer)
        {
            if (Description.Description.Length > 0)
                writer.WriteLine("## " + Description.Description.Replace("\r\n", "\n").Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>Clamped to the acceptable values; a change raises SettingChanged here and on the file, which then saves when SaveOnConfigSet.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void SetSilently(object value) => _value = ClampValue((T)value);
    }

    /// <summary>
    /// A .cfg file: bound entries plus the values read for keys nobody has bound yet (orphans), which Bind adopts and
    /// Save writes back.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        // Single-# comment lines before the first section (such as a migration marker) are kept; ## lines are regenerated.
        private readonly List<string> _preamble = new List<string>();
        private bool _loading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public BepInPlugin OwnerMetadata { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            // This stub takes no lock and does not check up front that the setting type has a text
            // form, unlike BepInEx, which binds under a lock and rejects an unsupported type right
            // away; here such a type fails only later, when GetSerializedValue runs during Save.
            if (_entries.TryGetValue(configDefinition, out var existing))
            {
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException($"The setting {configDefinition} is already bound with type {existing.SettingType.Name}");
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            // A value already in the file wins over the default (clamped to the acceptable values).
            if (_orphans.TryGetValue(configDefinition, out var text))
            {
                _orphans.Remove(configDefinition);
                entry.LoadSerializedValue(text);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again: bound entries take its values, other keys are kept as orphans.</summary>
        public void Reload()
        {
            // Reload here raises no ConfigReloaded event when it finishes, unlike BepInEx's
            // ConfigFile, which raises that event after every reload.
            _loading = true;
            try
            {
                _orphans.Clear();
                _preamble.Clear();
                string section = null;
                var lines = File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : Array.Empty<string>();
                foreach (var raw in lines)
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#"))
                    {
                        if (section == null && !line.StartsWith("##")) _preamble.Add(line);
                        continue;
                    }
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    string key = equals > 0 ? line.Substring(0, equals).Trim() : "";
                    if (!ConfigDefinition.IsValid(section ?? "", key)) continue;
                    var definition = new ConfigDefinition(section ?? "", key);
                    string value = line.Substring(equals + 1).Trim();
                    if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else _orphans[definition] = value;
                }
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>Writes every bound entry with its comments and every orphaned value, grouped by section.</summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var writer = new StringWriter();
            // Keeping the single-# lines read before the first section is this stub's own
            // behaviour; BepInEx's Reload skips every # line, so its Save writes none of them
            // back.
            foreach (var line in _preamble) writer.WriteLine(line);
            if (OwnerMetadata != null)
            {
                writer.WriteLine($"## Settings file was created by plugin {OwnerMetadata.Name} v{OwnerMetadata.Version}");
                writer.WriteLine($"## Plugin GUID: {OwnerMetadata.GUID}");
                writer.WriteLine();
            }
            var all = _entries.Keys.Select(d => (Definition: d, Entry: _entries[d], Orphan: (string)null))
                .Concat(_orphans.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, Orphan: o.Value)));
            foreach (var section in all.GroupBy(x => x.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.WriteLine("[" + section.Key + "]");
                foreach (var item in section.OrderBy(x => x.Definition.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine();
                    item.Entry?.WriteDescription(writer);
                    writer.WriteLine(item.Definition.Key + " = " + (item.Entry?.GetSerializedValue() ?? item.Orphan));
                }
                writer.WriteLine();
            }
            File.WriteAllText(ConfigFilePath, writer.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// The file itself has no SettingChanged event in this stub, unlike BepInEx's ConfigFile,
        /// which raises its own SettingChanged for each changed entry before saving, so a handler
        /// can only subscribe per entry here.
        /// </summary>
        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && !_loading) Save();
        }
    }
}
