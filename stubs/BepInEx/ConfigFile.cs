// Stand-in for BepInEx's configuration: a file of sections and "Key = value" lines, entries bound
// with defaults and acceptable ranges, saved whenever an entry is bound or changes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check that the minimum is below the maximum here, unlike BepInEx, which throws an
        /// ArgumentException for such a range.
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

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;

        public ConfigFile ConfigFile { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }

        internal string Text { get { return Format(BoxedValue); } }

        // Invariant culture; booleans in lower case.
        internal static string Format(object v) { return v is bool ? v.ToString().ToLowerInvariant() : Convert.ToString(v, CultureInfo.InvariantCulture); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        public event EventHandler SettingChanged;

        // Kept within the acceptable range; a change is announced and saved.
        public T Value
        {
            get { return value; }
            set
            {
                T v = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (EqualityComparer<T>.Default.Equals(v, this.value)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }

        internal void Load(T v) { value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v; }
    }

    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file for keys not bound yet: section, key, text.
        readonly Dictionary<Tuple<string, string>, string> stored = new Dictionary<Tuple<string, string>, string>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            ConfigFilePath = configPath;
            this.owner = owner;
            if (File.Exists(configPath)) Read();
        }

        public string ConfigFilePath { get; }

        void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    stored[Tuple.Create(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // The stored value when present and parsable, else the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Only an entry of the same type is reused. Binding the same section and key with
            // another type adds a second entry in this stub, whereas BepInEx throws.
            var old = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (old != null) return old;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription ?? new ConfigDescription(""), ConfigFile = this, DefaultValue = defaultValue };
            entry.Load(defaultValue);
            string text;
            if (stored.TryGetValue(Tuple.Create(section, key), out text))
            {
                // A stored text that fails to convert silently leaves the default here, where
                // BepInEx logs a warning that the value is ignored.
                try { entry.Load((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text)); }
                catch (Exception) { }
                stored.Remove(Tuple.Create(section, key));
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
            text.AppendLine("## Plugin GUID: " + owner.GUID);
            var sections = entries.Select(e => e.Section).Concat(stored.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine().AppendLine("[" + section + "]");
                foreach (ConfigEntryBase e in entries.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    // Only the description and default are written per entry, whereas BepInEx also
                    // writes a setting type line and, for ranged entries, the acceptable value
                    // range.
                    text.AppendLine().AppendLine("## " + e.Description.Description);
                    text.AppendLine("# Default value: " + ConfigEntryBase.Format(e.DefaultValue));
                    text.AppendLine(e.Key + " = " + e.Text);
                }
                foreach (var kv in stored.Where(kv => kv.Key.Item1 == section)) text.AppendLine().AppendLine(kv.Key.Item2 + " = " + kv.Value);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
