// Stand-in for BepInEx 5: plugin attributes and base class, config files in BepInEx's plain format,
// console logging, and the chainloader that the host calls to load a plugin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public static class Paths
    {
        // Host side: the game's folder; config files live in BepInEx/config under it.
        public static string GameRootPath { get; set; } = ".";
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; }

        // Host side: loads a plugin type as BepInEx does; null when a hard dependency is not loaded.
        public static BaseUnityPlugin Load(Type pluginType)
        {
            // Load order is the host's: BepInEx sorts plugins by their dependencies and checks
            // minimum versions, but this stub only refuses a plugin whose hard dependency has not
            // been loaded already.
            foreach (BepInDependency d in pluginType.GetCustomAttributes<BepInDependency>())
                if (d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID))
                {
                    Console.WriteLine($"[Error  :BepInEx] {pluginType.Name} needs {d.DependencyGUID}, which is not loaded.");
                    return null;
                }
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            var info = new PluginInfo { Metadata = pluginType.GetCustomAttribute<BepInPlugin>() };
            // A second load of the same GUID replaces this entry and adds another component, where
            // BepInEx loads one plugin per GUID.
            PluginInfos[info.Metadata.GUID] = info;
            return info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public record ConfigDefinition(string Section, string Key);

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags ?? Array.Empty<object>();
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts a minimum above the maximum, which BepInEx rejects with an exception.
        /// </summary>
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class SettingChangedEventArgs(ConfigEntryBase changedSetting) : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; } = changedSetting;
    }

    public abstract class ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = configFile;
        public ConfigDefinition Definition { get; } = definition;
        public ConfigDescription Description { get; } = description ?? new ConfigDescription("");
        public Type SettingType { get; } = settingType;
        public object DefaultValue { get; } = defaultValue;
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue);
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => _value = defaultValue;

        // Clamped to the acceptable values; a change is saved and raises ConfigFile.SettingChanged.
        public T Value
        {
            get => _value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public ICollection<ConfigEntryBase> Values => _entries.Values;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // The value saved in the file wins over the default; the file is written.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.Remove(definition, out string saved)) entry.SetSerializedValue(saved);
            Save();
            return entry;
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && eq > 0) _orphans[new ConfigDefinition(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public void Save()
        {
            // Unlike BepInEx, no header lines naming the plugin and no acceptable-value lines are
            // written.
            var text = new StringBuilder();
            foreach (var section in _entries.Keys.Concat(_orphans.Keys).GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigDefinition d in section)
                {
                    if (_entries.TryGetValue(d, out ConfigEntryBase e))
                    {
                        if (e.Description.Description.Length > 0) text.AppendLine("## " + e.Description.Description);
                        text.AppendLine("# Setting type: " + e.SettingType.Name);
                        text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(e.DefaultValue));
                    }
                    text.AppendLine($"{d.Key} = {(e != null ? e.GetSerializedValue() : _orphans[d])}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            Save();
        }
    }

    // The file's text for each value type, invariant culture: Color as hex RRGGBBAA, Vector3 as JSON.
    internal static class TomlTypeConverter
    {
        private static readonly JsonSerializerOptions Fields = new() { IncludeFields = true };

        public static string ConvertToString(object value) => value switch
        {
            bool b => b ? "true" : "false",
            Color c => string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(f => ((int)MathF.Round(Mathf.Clamp01(f) * 255f)).ToString("X2"))),
            Vector3 v => JsonSerializer.Serialize(v, Fields),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        public static object ConvertToValue(string text, Type type)
        {
            float Hex(int i) => Convert.ToInt32(text.TrimStart('#').Substring(i, 2), 16) / 255f;
            if (type == typeof(Color)) return new Color(Hex(0), Hex(2), Hex(4), text.TrimStart('#').Length >= 8 ? Hex(6) : 1f);
            if (type == typeof(Vector3)) return JsonSerializer.Deserialize<Vector3>(text, Fields);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    // A main key, then its modifiers: "Q + LeftShift".
    public struct KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        private readonly KeyCode[] _modifiers = modifiers ?? Array.Empty<KeyCode>();
        public KeyCode MainKey { get; } = mainKey;
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Enumerable.Empty<KeyCode>();

        // The main key went down this frame while every modifier is held.
        public bool IsDown() => Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => MainKey == KeyCode.None ? "" : string.Join(" + ", Modifiers.Prepend(MainKey));

        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws here, where BepInEx logs the error and returns an empty
            // shortcut.
            KeyCode[] keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Enum.Parse<KeyCode>).ToArray();
            return keys.Length == 0 ? default : new KeyboardShortcut(keys[0], keys[1..]);
        }
    }
}
