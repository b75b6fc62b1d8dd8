// Stand-in for BepInEx: the plug-in attributes, BaseUnityPlugin with its Config and Logger, the loader
// (Chainloader) that creates plug-ins on a manager object, and ConfigFile reading and writing the .cfg format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string processName) { ProcessName = processName; }
    }

    public static class Paths
    {
        /// <summary>
        /// Here ConfigPath has a public setter and defaults to BepInEx/config under the current
        /// directory. In BepInEx the setter is private, and BepInEx sets the path itself during
        /// startup.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The loader: creates each plug-in of an assembly as a component on the manager object.</summary>
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// This stub loads every attributed plug-in type of one assembly, in GetTypes order, onto
        /// an active manager object. BepInEx's Chainloader instead scans plug-in folders, orders
        /// plug-ins by their BepInDependency entries and skips those whose BepInProcess does not
        /// match; none of that happens here.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            return assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (BaseUnityPlugin)ManagerObject.AddComponent(t))
                .ToList();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Messages go straight to the console, with the level padded to seven characters; in
        /// BepInEx they pass through the registered log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Nothing checks the bounds here, whereas BepInEx's AcceptableValueRange throws an
        /// ArgumentException when minValue is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = Deserialize(value.Trim(), SettingType); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                Console.WriteLine($"[Warning:BepInEx] Config value of setting \"{Definition}\" could not be parsed and will be ignored: {value}");
            }
        }

        internal static string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            null => string.Empty,
            _ => value.ToString(),
        };

        internal static object Deserialize(string value, Type type)
        {
            if (type == typeof(string)) return value;
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(bool)) return bool.Parse(value);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(string.Empty));
            _entries[definition] = entry;
            if (_orphans.Remove(definition, out string value))
            {
                _reloading = true;
                try { entry.SetSerializedValue(value); }
                finally { _reloading = false; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && !_reloading) Save();
        }

        /// <summary>Reads the file again: bound settings take its values, the others are kept for their Bind.</summary>
        public void Reload()
        {
            string section = string.Empty;
            var values = new Dictionary<ConfigDefinition, string>();
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) values[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            _reloading = true;
            try
            {
                foreach (KeyValuePair<ConfigDefinition, string> pair in values)
                {
                    if (_entries.TryGetValue(pair.Key, out ConfigEntryBase entry)) entry.SetSerializedValue(pair.Value);
                    else _orphans[pair.Key] = pair.Value;
                }
            }
            finally { _reloading = false; }
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    if (!string.IsNullOrEmpty(entry.Description.Description)) text.Append("## ").AppendLine(entry.Description.Description);
                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(ConfigEntryBase.Serialize(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                }
            }
            // Unbound values are written after the bound ones, in sections of their own and
            // unsorted, so one section can appear twice. BepInEx writes orphaned values together
            // with the bound settings of the same section.
            foreach (IGrouping<string, KeyValuePair<ConfigDefinition, string>> section in _orphans.GroupBy(o => o.Key.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (KeyValuePair<ConfigDefinition, string> orphan in section) text.Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
