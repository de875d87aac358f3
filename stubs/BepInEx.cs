// Stand-in for BepInEx 5, the mod loader that hosts the plug-in: plugin attributes and base
// class, config files with typed entries, log sources that print to the console, and the
// table of loaded plugins.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        /// <summary>Path of the plugin's DLL.</summary>
        public string Location { get; set; }
    }

    /// <summary>Folders the loader sets up; the host program may point them elsewhere.</summary>
    public static class Paths
    {
        public static string PluginPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    /// <summary>Base of a plugin: its info, config file and log source are ready before Awake.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out var known)
                ? known
                : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// The table is empty until the host program adds to it; in BepInEx the chainloader fills it as
    /// it loads each plugin.
    /// </summary>
    public static class Chainloader
    {
        /// <summary>Loaded plugins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Lines go straight to the console, while BepInEx hands each log event to its registered
        /// listeners, such as the console and the log file.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\u0000" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped in this stub, while BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
    }

    /// <summary>An inclusive range that values are clamped into.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be higher than minValue");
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

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file;
            Definition = def;
            SettingType = type;
            Description = desc ?? new ConfigDescription("");
            DefaultValue = defaultValue;
        }

        protected object ClampValue(object v) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Console.WriteLine($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}"); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        /// <summary>Raised when Value changes to something else.</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc)
        {
            value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                var v = (T)ClampValue(value);
                if (Equals(this.value, v)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// A settings file of [Section] headers and "Key = value" lines. Bind reads the stored value
    /// when there is one; Save writes every bound entry.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> stored = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Load();
            else if (saveOnInit) Save();
        }

        void Load()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#"))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) stored[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// There is no check that T can be written as text, while BepInEx throws when
        /// TomlTypeConverter has no converter for the type.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            entries[def] = entry;
            if (stored.TryGetValue(def, out var text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        /// <summary>
        /// Each entry gets one comment line with its description, while BepInEx also writes the
        /// setting type, default value and acceptable values above it.
        /// </summary>
        public void Save()
        {
            foreach (var kv in entries) stored[kv.Key] = kv.Value.GetSerializedValue();
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var w = new StreamWriter(ConfigFilePath))
                foreach (var sec in stored.GroupBy(kv => kv.Key.Section))
                {
                    w.WriteLine("[" + sec.Key + "]");
                    foreach (var kv in sec)
                    {
                        if (entries.TryGetValue(kv.Key, out var e)) w.WriteLine("# " + e.Description.Description.Replace("\n", " "));
                        w.WriteLine(kv.Key.Key + " = " + kv.Value);
                    }
                    w.WriteLine();
                }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Text form of setting values: invariant numbers, true/false, enum names.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            // Strings are stored and read back without escaping, while BepInEx escapes backslashes
            // and control characters in them and unescapes them on load.
            if (valueType == typeof(string)) return (string)value ?? "";
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return value;
            if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), true);
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
        }
    }
}
