// Stand-in for the BepInEx mod loader: plugin attributes and base class, the loader
// (Chainloader), a log that prints to the console, and config files that really read,
// write and reload their .cfg files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType) => (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
    }

    public static class Paths
    {
        /// <summary>Set by the host: the folder of the plugins' .cfg files.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = MetadataHelper.GetMetadata(GetType());
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static GameObject manager;

        /// <summary>Loads the plugins as the mod loader does: dependencies that are present first, each added to the manager object.</summary>
        public static void Start(IEnumerable<Type> plugins)
        {
            PluginInfos.Clear();
            if (manager != null) UnityEngine.Object.DestroyImmediate(manager);
            manager = new GameObject("BepInEx_Manager");
            var byGuid = plugins.ToDictionary(t => MetadataHelper.GetMetadata(t).GUID);
            foreach (var guid in byGuid.Keys) Load(guid, byGuid);
        }

        static void Load(string guid, Dictionary<string, Type> byGuid)
        {
            if (PluginInfos.ContainsKey(guid)) return;
            var info = PluginInfos[guid] = new PluginInfo();
            foreach (BepInDependency dependency in Attribute.GetCustomAttributes(byGuid[guid], typeof(BepInDependency)))
                if (byGuid.ContainsKey(dependency.DependencyGUID)) Load(dependency.DependencyGUID, byGuid);
            info.Instance = (BaseUnityPlugin)manager.AddComponent(byGuid[guid]);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Writes straight to the console, whereas BepInEx hands log events to its listeners, such
        /// as the console and the disk log.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        static readonly char[] InvalidCharacters = { '=', '\n', '\r', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            Check(section);
            Check(key);
            Section = section;
            Key = key;
        }

        static void Check(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (name.Trim() != name) throw new ArgumentException("Section and key names can't start or end with white space: \"" + name + "\"");
            if (name.IndexOfAny(InvalidCharacters) >= 0) throw new ArgumentException("Section and key names can't hold = \\ \" ' [ ] or line breaks: \"" + name + "\"");
        }

        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object obj) => obj is ConfigDefinition other && other.Section == Section && other.Key == Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, string description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Log.LogWarning("Value \"" + value + "\" of [" + Definition.Section + "] " + Definition.Key + " can't be read and is ignored: " + e.Message); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, T value, string description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        Dictionary<ConfigDefinition, string> fileValues;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            fileValues = Read();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            T value = defaultValue;
            if (fileValues.TryGetValue(definition, out var text))
            {
                try { value = (T)TomlTypeConverter.ConvertToValue(text, typeof(T)); }
                catch (Exception) { } // an unreadable value in the file: the default stands
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, value, description);
            entries[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Re-reads the file and sets every bound entry from it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reload()
        {
            fileValues = Read();
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                foreach (var entry in entries.Values.ToArray())
                    if (fileValues.TryGetValue(entry.Definition, out var text)) entry.SetSerializedValue(text);
            }
            finally { SaveOnConfigSet = save; }
        }

        Dictionary<ConfigDefinition, string> Read()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0)
                {
                    try { values[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim(); }
                    catch (ArgumentException) { } // a line no setting can have
                }
            }
            return values;
        }

        /// <summary>Writes every setting under its section; values in the file that nothing bound are kept.</summary>
        public void Save()
        {
            // BepInEx heads a plugin's file with lines naming the plugin, while this stub writes
            // no such lines and begins at the first section.
            var text = new StringBuilder();
            var all = entries.Keys.Concat(fileValues.Keys.Where(d => !entries.ContainsKey(d)));
            foreach (var section in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).AppendLine("]");
                foreach (var definition in section)
                {
                    text.AppendLine();
                    if (entries.TryGetValue(definition, out var entry))
                        text.Append("## ").AppendLine(entry.Description)
                            .Append("# Setting type: ").AppendLine(entry.SettingType.Name)
                            .Append("# Default value: ").AppendLine(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType))
                            .Append(definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue());
                    else text.Append(definition.Key).Append(" = ").AppendLine(fileValues[definition]);
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only string, bool, int, float and enums are handled here, and strings are taken as they
        /// stand. BepInEx also converts types such as double and long, and it escapes and unescapes
        /// strings.
        /// </summary>
        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return value;
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(int)) return int.Parse(value, CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return float.Parse(value, CultureInfo.InvariantCulture);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            throw new InvalidOperationException("Settings of type " + valueType.Name + " aren't supported.");
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(string) || valueType.IsEnum) return value.ToString();
            if (valueType == typeof(int) || valueType == typeof(float)) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Settings of type " + valueType.Name + " aren't supported.");
        }
    }
}
