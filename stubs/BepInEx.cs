// Stand-in for the BepInEx 5 plugin loader (it can't run here): the members this plugin calls,
// own code written from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
    }

    /// <summary>Base of a plugin component. Config and Logger are made on first use from the
    /// class's BepInPlugin attribute, so the starter may set Paths.ConfigPath after construction
    /// but before Awake.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        private ConfigFile config;
        private ManualLogSource logger;

        private BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>(true);

        public ConfigFile Config
        {
            get { return config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), false); }
        }

        public ManualLogSource Logger
        {
            get { return logger ??= new ManualLogSource(Metadata.Name); }
        }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        /// <summary>Set by the program that starts the plugin.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>GUID to loaded plugin; filled by the starter.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Raised for every line logged: (level, text).</summary>
        public static event Action<string, string> Logged;

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }

        private void Write(string level, object data)
        {
            string text = data == null ? "" : data.ToString();
            // Writes to the console itself and raises the static Logged event. In BepInEx, a
            // ManualLogSource only raises its LogEvent, and the registered listeners do the
            // writing.
            Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + text);
            Logged?.Invoke(level, text);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // Any section and key are accepted here. BepInEx throws ArgumentException for names
            // with leading or trailing spaces or characters such as '=', '[' or ']', and
            // ArgumentNullException for null.
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section, StringComparison.Ordinal)
                && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return HashCode.Combine(StringComparer.Ordinal.GetHashCode(Section), StringComparer.Ordinal.GetHashCode(Key)); }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes empty text here, whereas BepInEx's ConfigDescription
            // throws ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues)
        {
            // A null or empty list is accepted here; BepInEx throws for both, so Clamp can always
            // fall back to the first value.
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value) { return IsValid(value) ? value : AcceptableValues[0]; }

        public override bool IsValid(object value)
        {
            return value is T t && Array.IndexOf(AcceptableValues, t) >= 0;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        /// <summary>Keeps a value to the acceptable values, if any.</summary>
        protected object Clamp(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = (T)Clamp(defaultValue);
        }

        public T Value
        {
            get { return value; }
            set
            {
                T kept = (T)Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, kept))
                {
                    return;
                }
                this.value = kept;
                ConfigFile.OnEntryChanged();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigEntryBase> order = new List<ConfigEntryBase>();
        private int holdSave;

        public string ConfigFilePath { get; }

        /// <summary>Keys read from the file that nothing has bound yet (reached by reflection).</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(ConfigFilePath))
            {
                Read();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigDefinition def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }

            ConfigEntry<T> entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            entries[def] = entry;
            order.Add(entry);

            // The file needs writing when the key is missing or its text differs from what a save
            // would write (unparseable, clamped, differently spelled).
            bool write = true;
            if (OrphanedEntries.TryGetValue(def, out string text))
            {
                OrphanedEntries.Remove(def);
                if (TryParse(typeof(T), text, out object parsed))
                {
                    holdSave++;
                    try { entry.Value = (T)parsed; }
                    finally { holdSave--; }
                }
                write = ToText(entry.Value) != text;
            }
            if (write)
            {
                Save();
            }
            return entry;
        }

        internal void OnEntryChanged()
        {
            if (holdSave == 0)
            {
                Save();
            }
        }

        public void Save()
        {
            // Writes no header; BepInEx opens a plugin's config file with comment lines naming the
            // plugin, its version and its GUID.
            StringBuilder sb = new StringBuilder();
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase e in order)
            {
                if (!sections.Contains(e.Definition.Section))
                {
                    sections.Add(e.Definition.Section);
                }
            }
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in order)
                {
                    if (e.Definition.Section != section)
                    {
                        continue;
                    }
                    if (e.Description.Description.Length > 0)
                    {
                        foreach (string line in e.Description.Description.Replace("\r", "").Split('\n'))
                        {
                            sb.Append("## ").Append(line).Append('\n');
                        }
                    }
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ToText(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null)
                    {
                        PropertyInfo list = e.Description.AcceptableValues.GetType().GetProperty("AcceptableValues");
                        if (list != null && list.GetValue(e.Description.AcceptableValues) is Array values)
                        {
                            List<string> parts = new List<string>();
                            foreach (object v in values)
                            {
                                parts.Add(ToText(v));
                            }
                            sb.Append("# Acceptable values: ").Append(string.Join(", ", parts)).Append('\n');
                        }
                    }
                    sb.Append(e.Definition.Key).Append(" = ").Append(ToText(e.BoxedValue)).Append("\n\n");
                }
            }

            List<string> orphanSections = new List<string>();
            foreach (ConfigDefinition def in OrphanedEntries.Keys)
            {
                if (!orphanSections.Contains(def.Section))
                {
                    orphanSections.Add(def.Section);
                }
            }
            foreach (string section in orphanSections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (KeyValuePair<ConfigDefinition, string> kv in OrphanedEntries)
                {
                    if (kv.Key.Section == section)
                    {
                        sb.Append(kv.Key.Key).Append(" = ").Append(kv.Value).Append('\n');
                    }
                }
                sb.Append('\n');
            }

            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        private static string ToText(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case Enum e: return e.ToString();
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        // Only bool, int and enum settings are bound here.
        private static bool TryParse(Type type, string text, out object value)
        {
            value = null;
            text = text.Trim();
            if (type == typeof(bool))
            {
                if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)) { value = true; return true; }
                if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase)) { value = false; return true; }
                return false;
            }
            if (type.IsEnum)
            {
                // A bare number that names no member is not taken.
                return Enum.TryParse(type, text, true, out value) && Enum.IsDefined(type, value);
            }
            bool ok = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i);
            value = i;
            return ok;
        }
    }
}
