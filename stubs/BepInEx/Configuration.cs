// Stand-in for BepInEx's configuration: a ConfigFile that reads its .cfg file when created and writes it
// whenever an entry is bound or set, entries that raise SettingChanged, and the value range check.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are taken as given here, unlike BepInEx, which throws ArgumentException
        /// for null, for leading or trailing whitespace and for characters such as '=', '[', ']' or
        /// a newline in either.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// A minimum that is not below the maximum is accepted here, unlike BepInEx, which throws
        /// ArgumentException when minValue is not lower than maxValue.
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

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal string Serialized() => Text(BoxedValue);

        internal static string Text(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        // A value that can't be read is logged as a warning and leaves the entry as it was.
        internal void SetSerialized(string text)
        {
            object value;
            try
            {
                value = SettingType.IsEnum ? Enum.Parse(SettingType, text) : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Log.LogWarning($"[{Definition.Section}] {Definition.Key} = {text} can't be read, so the entry keeps {Text(BoxedValue)}: {e.Message}");
                return;
            }
            BoxedValue = value;
        }

        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = Clamped(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamped(value);
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamped(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _read = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            lock (_entries)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
                entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                if (_read.TryGetValue(definition, out string text)) entry.SetSerialized(text);
                _entries[definition] = entry;
            }
            Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            lock (_entries)
            {
                _entries.TryGetValue(key, out ConfigEntryBase found);
                entry = found as ConfigEntry<T>;
                return entry != null;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) =>
            TryGetEntry(new ConfigDefinition(section, key), out entry);

        // Reads the file again; bound entries take the values it holds and raise SettingChanged when changed.
        public void Reload()
        {
            // Unlike BepInEx, no ConfigReloaded event is raised once the entries are updated,
            // since this stub declares none.
            Read();
            List<ConfigEntryBase> entries;
            lock (_entries) entries = _entries.Values.ToList();
            foreach (ConfigEntryBase entry in entries)
                if (_read.TryGetValue(entry.Definition, out string text)) entry.SetSerialized(text);
        }

        private void Read()
        {
            _read.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _read[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public void Save()
        {
            List<string> lines = new List<string>();
            lock (_entries)
            {
                // Only bound entries are written, so lines the file held for keys not yet bound
                // are lost at the first save. BepInEx keeps such orphaned entries and writes them
                // back.
                foreach (IGrouping<string, ConfigEntryBase> section in _entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key))
                {
                    lines.Add("[" + section.Key + "]");
                    foreach (ConfigEntryBase entry in section.OrderBy(e => e.Definition.Key))
                    {
                        lines.Add("");
                        lines.Add("## " + entry.Description.Description);
                        lines.Add("# Setting type: " + entry.SettingType.Name);
                        lines.Add("# Default value: " + ConfigEntryBase.Text(entry.DefaultValue));
                        if (entry.Description.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                        lines.Add(entry.Definition.Key + " = " + entry.Serialized());
                    }
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
