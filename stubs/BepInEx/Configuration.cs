// Stand-in for BepInEx.Configuration: ConfigFile.Bind keeps entries in memory (and reads/writes a simple .cfg file
// when the file has a path); setting Value raises the entry's and the file's SettingChanged events.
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
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() ^ (Key ?? "").GetHashCode() * 31;
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => ReferenceEquals(a, b) || !ReferenceEquals(a, null) && a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped here; BepInEx keeps them in the description's Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description ?? ""; AcceptableValues = acceptableValues; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>
        /// The value type is discarded here; BepInEx's AcceptableValueBase keeps it as ValueType.
        /// </summary>
        protected AcceptableValueBase(Type valueType) { }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The changed entry is discarded here, unlike BepInEx, which exposes it as ChangedSetting.
        /// </summary>
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = configDescription ?? ConfigDescription.Empty;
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
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Console.WriteLine("[Warning:BepInEx] Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value); }
        }
        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
        internal abstract void RaiseChanged(object sender);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_Value;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            m_Value = ClampValue(defaultValue);
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => m_Value;
            set
            {
                value = ClampValue(value);
                if (Equals(m_Value, value)) return;
                m_Value = value; OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal override void RaiseChanged(object sender) => SettingChanged?.Invoke(sender, EventArgs.Empty);
    }

    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_Entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> m_Orphans = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public BepInPlugin OwnerMetadata { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>
        /// A null path is accepted here and only means nothing is read or saved; BepInEx's
        /// ConfigFile throws ArgumentNullException.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath; OwnerMetadata = ownerMetadata;
            if (configPath != null && File.Exists(configPath)) Reload(); else if (saveOnInit && configPath != null) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            if (m_Entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            m_Entries[configDefinition] = entry;
            if (m_Orphans.TryGetValue(configDefinition, out var raw)) { entry.SetSerializedValue(raw); m_Orphans.Remove(configDefinition); }
            // Saving here needs the file to exist already, so Bind never creates a new file;
            // BepInEx saves whenever SaveOnConfigSet is true.
            if (SaveOnConfigSet && ConfigFilePath != null && File.Exists(ConfigFilePath)) Save();
            return entry;
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            changedEntry.RaiseChanged(sender);
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            // As in Bind, a change is saved only to a file that already exists, unlike BepInEx,
            // which saves whenever SaveOnConfigSet is set.
            if (SaveOnConfigSet && ConfigFilePath != null && File.Exists(ConfigFilePath)) Save();
        }

        public void Reload()
        {
            if (ConfigFilePath == null || !File.Exists(ConfigFilePath)) { return; }
            string section = "";
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('='); if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim()); var val = line.Substring(eq + 1).Trim();
                if (m_Entries.TryGetValue(def, out var e)) e.SetSerializedValue(val); else m_Orphans[def] = val;
            }
        }

        public void Save()
        {
            if (ConfigFilePath == null) return;
            var dir = Path.GetDirectoryName(ConfigFilePath); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            if (OwnerMetadata != null) sb.Append("## Settings file was created by plugin ").Append(OwnerMetadata.Name).Append(" v").Append(OwnerMetadata.Version).Append("\n## Plugin GUID: ").Append(OwnerMetadata.GUID).Append("\n\n");
            foreach (var group in m_Entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description.Description)) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append("\n# Default value: ").Append(TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        public ConfigEntryBase this[ConfigDefinition key] { get => m_Entries[key]; set => throw new InvalidOperationException("Directly setting a config entry is not supported"); }
        public ConfigEntryBase this[string section, string key] => m_Entries[new ConfigDefinition(section, key)];
        public ICollection<ConfigDefinition> Keys => m_Entries.Keys;
        public ICollection<ConfigEntryBase> Values => m_Entries.Values;
        public int Count => m_Entries.Count;
        public bool IsReadOnly => false;
        public bool ContainsKey(ConfigDefinition key) => m_Entries.ContainsKey(key);
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) => m_Entries.TryGetValue(key, out value);
        public bool Remove(ConfigDefinition key) => m_Entries.Remove(key);
        public void Clear() => m_Entries.Clear();
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Directly adding a config entry is not supported");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)m_Entries).Contains(item);
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) => ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)m_Entries).CopyTo(array, arrayIndex);
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => m_Entries.Remove(item.Key);
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => m_Entries.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// Unity vectors and quaternions are not convertible here, though BepInEx's
        /// TomlTypeConverter supports them.
        /// </summary>
        public static bool CanConvert(Type type) => type == typeof(string) || type == typeof(bool) || type.IsEnum || type.IsPrimitive || type == typeof(decimal)
            || type == typeof(UnityEngine.Color);
        public static string ConvertToString(object value, Type valueType)
        {
            if (value == null) return "";
            if (valueType == typeof(string)) return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum) return value.ToString();
            if (value is UnityEngine.Color c) return UnityEngine.ColorUtility.ToHtmlStringRGBA(c);
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }
        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return value.Replace("\\n", "\n").Replace("\\\\", "\\");
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(UnityEngine.Color)) return UnityEngine.ColorUtility.TryParseHtmlString("#" + value.TrimStart('#'), out var c) ? c : throw new FormatException("bad color");
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}
