// Stand-in for BepInEx 5's configuration, not the real one; it holds only what this project
// calls. The file is real: '[Section]' headers, '## ' descriptions, 'Key = value' lines. Lines
// that no Bind has claimed stay in the non-public OrphanedEntries and are written back on Save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// No check on the names here. BepInEx throws ArgumentException for a section or key
        /// holding characters its file format cannot keep, such as '=' or brackets.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type t) { ValueType = t; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Takes a minimum above the maximum without complaint; BepInEx throws ArgumentException
        /// for that.
        /// </summary>
        public AcceptableValueRange(T min, T max) : base(typeof(T)) { MinValue = min; MaxValue = max; }
        public override object Clamp(object v) { var x = (T)v; return x.CompareTo(MinValue) < 0 ? MinValue : x.CompareTo(MaxValue) > 0 ? MaxValue : x; }
        public override bool IsValid(object v) => Equals(Clamp(v), v);
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        /// <summary>
        /// An empty list is accepted here, and Clamp then fails on any invalid value. BepInEx
        /// throws in the constructor when no value is given.
        /// </summary>
        public AcceptableValueList(params T[] values) : base(typeof(T)) { AcceptableValues = values; }
        public override object Clamp(object v) => IsValid(v) ? v : AcceptableValues[0];
        public override bool IsValid(object v) => v is T x && AcceptableValues.Contains(x);
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty;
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
            // Only these three exception kinds are caught and logged here; BepInEx catches any
            // exception while parsing.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
            {
                BepInEx.Logging.Logger.CreateLogSource("BepInEx").LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value);
            }
        }
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription description)
            : base(file, def, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get { return _value; }
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type t)
        {
            if (value == null) return "";
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }
        public static object ConvertToValue(string s, Type t)
        {
            s = s.Trim();
            // Strings are taken as trimmed raw text here. BepInEx unescapes backslash sequences
            // when reading and escapes them when writing.
            if (t == typeof(string)) return s;
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            // As BepInEx does: the invariant culture with thousands separators allowed, so "0,5" reads as 5.
            if (t == typeof(float)) return float.Parse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
            if (t == typeof(double)) return double.Parse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
            // Every other type goes through Convert.ChangeType here. Types such as Color or
            // Vector3, which BepInEx converts, are not handled.
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _owner;
        private readonly object _ioLock = new object();

        /// <summary>File lines that no Bind has claimed yet: definition -> raw value.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);
        public IEnumerable<ConfigDefinition> Keys => _entries.Keys.ToArray();
        public int Count => _entries.Count;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, description);
        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T defaultValue, ConfigDescription description = null)
        {
            lock (_ioLock)
            {
                ConfigEntryBase existing;
                if (_entries.TryGetValue(def, out existing)) return (ConfigEntry<T>)existing;
                // Any T is bound here; BepInEx throws ArgumentException for a type its converter
                // does not support.
                var entry = new ConfigEntry<T>(this, def, defaultValue, description);
                _entries[def] = entry;
                string raw;
                if (OrphanedEntries.TryGetValue(def, out raw))
                {
                    entry.SetSerializedValue(raw);
                    OrphanedEntries.Remove(def);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    ConfigEntryBase entry;
                    if (_entries.TryGetValue(def, out entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[def] = value;
                }
            }
            SaveOnConfigSet = save;
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (_ioLock)
            {
                var sb = new StringBuilder();
                if (_owner != null) sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n').Append("## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
                var all = _entries.Select(kv => new { kv.Key, Entry = kv.Value, Raw = (string)null })
                    .Concat(OrphanedEntries.Select(kv => new { kv.Key, Entry = (ConfigEntryBase)null, Raw = kv.Value }));
                foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(group.Key).Append("]\n\n");
                    foreach (var x in group)
                    {
                        if (x.Entry != null)
                        {
                            foreach (string d in x.Entry.Description.Description.Split('\n')) sb.Append("## ").Append(d).Append('\n');
                            sb.Append("# Setting type: ").Append(x.Entry.SettingType.Name).Append('\n');
                            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(x.Entry.DefaultValue, x.Entry.SettingType)).Append('\n');
                            if (x.Entry.Description.AcceptableValues != null) sb.Append(x.Entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                            sb.Append(x.Key.Key).Append(" = ").Append(x.Entry.GetSerializedValue()).Append("\n\n");
                        }
                        else sb.Append(x.Key.Key).Append(" = ").Append(x.Raw).Append("\n\n");
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }
    }
}
