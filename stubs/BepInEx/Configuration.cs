// Stand-in for BepInEx's configuration (BepInEx.Configuration): a real .cfg file of sections
// and "Key = value" lines, read once, written back whenever an entry is bound or set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must be lower than maxValue.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; Description = description;
        }

        internal abstract void SetFromText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            _value = Clamp(defaultValue);
        }

        public override object BoxedValue => _value;

        public T Value
        {
            get => _value;
            set
            {
                var v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                // BepInEx's setter also raises SettingChanged on the entry and on the file; this
                // stub raises no event, and a change only saves the file.
                ConfigFile.OnEntrySet();
            }
        }

        private T Clamp(T value) =>
            Description?.AcceptableValues == null || value == null ? value : (T)Description.AcceptableValues.Clamp(value);

        internal override void SetFromText(string text)
        {
            // A stored value that does not parse as T keeps the default, as the loader does.
            if (ConfigFile.TryParse(text, typeof(T), out var parsed)) _value = Clamp((T)parsed);
        }
    }

    /// <summary>The .cfg file: stored values kept by section and key, including those not bound yet.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _stored = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            // Binding the same section and key again with another type fails at this cast with an
            // InvalidCastException, where BepInEx throws an ArgumentException; the stub also skips
            // BepInEx's check for characters not allowed in a section or key.
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_stored.TryGetValue((section, key), out var text)) entry.SetFromText(text);
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            _stored.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            foreach (var e in _entries)
                if (_stored.TryGetValue((e.Section, e.Key), out var text)) e.SetFromText(text);
        }

        internal void OnEntrySet()
        {
            if (SaveOnConfigSet) Save();
        }

        /// <summary>Writes every bound entry with its description, and keeps stored keys not bound yet.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            var sections = _entries.Select(e => e.Section).Concat(_stored.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var e in _entries.Where(e => e.Section == section))
                {
                    // BepInEx also writes a header naming the plug-in, and "# Setting type" and "#
                    // Default value" lines for each entry; this stub writes only the description
                    // lines.
                    if (e.Description.Description.Length > 0)
                        foreach (var d in e.Description.Description.Split('\n')) sb.Append("## ").Append(d).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Format(e.BoxedValue)).Append("\n\n");
                }
                foreach (var kv in _stored.Where(kv => kv.Key.Item1 == section && !_entries.Any(e => e.Section == section && e.Key == kv.Key.Item2)))
                    sb.Append(kv.Key.Item2).Append(" = ").Append(kv.Value).Append("\n\n");
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static string Format(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(bool)) value = bool.Parse(text);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
