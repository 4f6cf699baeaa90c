// Stand-in for BepInEx.Configuration: ConfigFile (the .cfg file: [Section], "key = value", # comments; read back at the
// next start, values not bound yet kept as orphaned entries), ConfigEntry<T>, ConfigDefinition, ConfigDescription,
// AcceptableValueBase and the string conversion of setting values (TomlTypeConverter).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Leading or trailing spaces are trimmed away here, whereas BepInEx throws
            // ArgumentException for section or key names that have them.
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key) || (section + key).IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
                throw new ArgumentException($"Invalid setting name: [{section}] {key}");
            Section = section.Trim();
            Key = key.Trim();
        }

        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => obj is ConfigDefinition d && Equals(d);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a?.Equals(b) ?? b is null;
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes empty text in this stub, whereas BepInEx throws
            // ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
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
                // The warning goes straight to the console, so Logger.LogMessageReceived never
                // sees it. BepInEx sends this warning through its log system instead.
                Console.Error.WriteLine($"[Warning : BepInEx] Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description)) writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false)) writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            configFile.SettingChanged += (sender, e) => { if (e.ChangedSetting == this) SettingChanged?.Invoke(sender, e); };
            _value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>Setting a different value fires SettingChanged and saves the file when SaveOnConfigSet.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly object _ioLock = new object();
        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file whose settings are not bound (yet).</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            _owner = ownerMetadata;
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (_ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException($"The setting {configDefinition} has already been bound with type {existing.SettingType.Name}.");
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string stored))
                {
                    entry.SetSerializedValue(stored);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);
        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (_ioLock)
            {
                entry = Entries.TryGetValue(configDefinition, out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
                return entry != null;
            }
        }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_ioLock) return Entries[key]; } }
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        /// <summary>Reads the file: bound settings take its values, the others are kept as orphaned entries.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    ConfigDefinition def;
                    try { def = new ConfigDefinition(section, line.Substring(0, eq).Trim()); }
                    catch (ArgumentException) { continue; }
                    string value = line.Substring(eq + 1).Trim();
                    if (Entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[def] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every bound setting (with its description) and every orphaned value, by section.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
                if (_owner != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    writer.WriteLine($"## Plugin GUID: {_owner.GUID}");
                    writer.WriteLine();
                }
                var all = Entries.Select(e => (e.Key, Entry: e.Value, Value: (string)null))
                    .Concat(OrphanedEntries.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Value: o.Value)));
                foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine($"[{group.Key}]");
                    foreach (var item in group)
                    {
                        writer.WriteLine();
                        item.Entry?.WriteDescription(writer);
                        writer.WriteLine($"{item.Key.Key} = {item.Entry?.GetSerializedValue() ?? item.Value}");
                    }
                    writer.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
        }
    }

    /// <summary>Conversion of setting values to and from the file's text.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only these types and enums are covered, and there is no AddConverter for custom types.
        /// sbyte, ushort and the Unity types Color, Vector2, Vector3, Vector4 and Quaternion, which
        /// BepInEx converts, make CanConvert false here, so Bind throws ArgumentException for them.
        /// </summary>
        private static readonly Dictionary<Type, (Func<object, string> Write, Func<string, object> Read)> _converters = new Dictionary<Type, (Func<object, string>, Func<string, object>)>
        {
            [typeof(string)] = (o => Escape((string)o), s => Unescape(s.Length > 1 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s)),
            [typeof(bool)] = (o => (bool)o ? "true" : "false", s => bool.Parse(s)),
            [typeof(byte)] = (o => ((byte)o).ToString(CultureInfo.InvariantCulture), s => byte.Parse(s, CultureInfo.InvariantCulture)),
            [typeof(short)] = (o => ((short)o).ToString(CultureInfo.InvariantCulture), s => short.Parse(s, CultureInfo.InvariantCulture)),
            [typeof(int)] = (o => ((int)o).ToString(CultureInfo.InvariantCulture), s => int.Parse(s, CultureInfo.InvariantCulture)),
            [typeof(uint)] = (o => ((uint)o).ToString(CultureInfo.InvariantCulture), s => uint.Parse(s, CultureInfo.InvariantCulture)),
            [typeof(long)] = (o => ((long)o).ToString(CultureInfo.InvariantCulture), s => long.Parse(s, CultureInfo.InvariantCulture)),
            [typeof(ulong)] = (o => ((ulong)o).ToString(CultureInfo.InvariantCulture), s => ulong.Parse(s, CultureInfo.InvariantCulture)),
            [typeof(float)] = (o => ((float)o).ToString(NumberFormatInfo.InvariantInfo), s => float.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(double)] = (o => ((double)o).ToString(NumberFormatInfo.InvariantInfo), s => double.Parse(s, NumberFormatInfo.InvariantInfo)),
            [typeof(decimal)] = (o => ((decimal)o).ToString(NumberFormatInfo.InvariantInfo), s => decimal.Parse(s, NumberFormatInfo.InvariantInfo)),
        };

        public static bool CanConvert(Type type) => type.IsEnum || _converters.ContainsKey(type);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType.IsEnum) return value.ToString();
            return _converters.TryGetValue(valueType, out var c) ? c.Write(value) : throw new InvalidOperationException($"Cannot convert from type {valueType}");
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return _converters.TryGetValue(valueType, out var c) ? c.Read(value) : throw new InvalidOperationException($"Cannot convert to type {valueType.Name}");
        }

        /// <summary>
        /// Only backslash, newline, carriage return, tab and double quote are escaped here. BepInEx
        /// also escapes single quotes and other control characters such as null and form feed.
        /// </summary>
        private static string Escape(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t").Replace("\"", "\\\"");

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
