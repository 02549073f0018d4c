// Stand-in for the BepInEx mod loader (BepInEx.Configuration): plain working replacement for running the plug-in outside the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file of "[Section]" headers and "Key = Value" lines. Values found in the file are used when an entry is
    /// bound; the file is written back with every bound entry (and the unbound ones it already had) on bind and on set.
    /// </summary>
    public class ConfigFile
    {
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
            => Bind(section, key, defaultValue, new ConfigDescription(string.Empty, null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description, null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Bind checks no type support here. BepInEx rejects a type its converter cannot handle
            // with an ArgumentException at bind time. This stub accepts any type, and only a value
            // read from the file can then fail, silently, below.
            foreach (ConfigEntryBase existing in entries)
                if (existing.Section == section && existing.Key == key)
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new ArgumentException("Setting " + section + "." + key + " is already bound with type " + existing.SettingType.Name);
                }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(string.Empty, null));
            if (fileValues.TryGetValue((section, key), out string text))
            {
                try { entry.SetFromFile(ConfigEntryBase.Parse<T>(text)); }
                catch (Exception) { /* an unreadable value keeps the default, as the loader does */ }
            }
            entries.Add(entry);
            // Binding always rewrites the file here, while BepInEx saves on bind only while its
            // SaveOnConfigSet option is on.
            Save();
            return entry;
        }

        private void Read()
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>Writes every entry to the file, grouped by section in name order.</summary>
        public void Save()
        {
            var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            List<string> Block(string name)
            {
                if (!sections.TryGetValue(name, out List<string> list)) sections[name] = list = new List<string>();
                return list;
            }
            var bound = new HashSet<(string, string)>();
            foreach (ConfigEntryBase entry in entries)
            {
                bound.Add((entry.Section, entry.Key));
                List<string> block = Block(entry.Section);
                if (!string.IsNullOrEmpty(entry.Description.Description))
                    foreach (string d in entry.Description.Description.Split('\n')) block.Add("## " + d.TrimEnd('\r'));
                block.Add("# Setting type: " + entry.SettingType.Name);
                block.Add("# Default value: " + ConfigEntryBase.Format(entry.DefaultValue));
                if (entry.Description.AcceptableValues != null) block.Add("# " + entry.Description.AcceptableValues.ToDescriptionString());
                block.Add(entry.Key + " = " + ConfigEntryBase.Format(entry.BoxedValue));
                block.Add(string.Empty);
            }
            foreach (KeyValuePair<(string, string), string> orphan in fileValues)
                if (!bound.Contains(orphan.Key)) { Block(orphan.Key.Item1).Add(orphan.Key.Item2 + " = " + orphan.Value); Block(orphan.Key.Item1).Add(string.Empty); }

            var text = new StringBuilder();
            if (owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                text.AppendLine("## Plugin GUID: " + owner.GUID);
                text.AppendLine();
            }
            foreach (KeyValuePair<string, List<string>> s in sections)
            {
                text.AppendLine("[" + s.Key + "]");
                text.AppendLine();
                foreach (string l in s.Value) text.AppendLine(l);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void EntryChanged() => Save();
    }

    /// <summary>Untyped view of an entry, used to write the file.</summary>
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }

        internal static string Format(object value)
        {
            if (value == null) return string.Empty;
            if (value is bool b) return b ? "true" : "false";
            // Strings are written as they are, so a value holding a newline splits across lines
            // and reads back cut short. BepInEx escapes backslashes and newlines in string values.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static T Parse<T>(string text)
        {
            Type t = typeof(T);
            if (t == typeof(string)) return (T)(object)text;
            if (t.IsEnum) return (T)Enum.Parse(t, text, true);
            return (T)Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>One bound setting. Setting Value clamps it to the acceptable values and writes the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                T clamped = Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                // Only the file is written here, while BepInEx also raises SettingChanged on the
                // entry and on the file when a value changes.
                ConfigFile.EntryChanged();
            }
        }

        public override object BoxedValue => value;

        internal void SetFromFile(T fromFile) => value = Clamp(fromFile);

        private T Clamp(T v)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            return acceptable == null ? v : (T)acceptable.Clamp(v);
        }
    }

    /// <summary>Text and allowed values of a setting.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    /// <summary>Rule that a setting's value must follow.</summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>Values between a minimum and a maximum, inclusive; others are clamped to the nearer end.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            // Equal minimum and maximum pass this check, and null bounds are not rejected, while
            // BepInEx throws for both.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be higher than minValue");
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

        public override string ToDescriptionString()
            => "Acceptable value range: From " + ConfigEntryBase.Format(MinValue) + " to " + ConfigEntryBase.Format(MaxValue);
    }
}
