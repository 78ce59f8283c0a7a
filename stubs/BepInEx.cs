// Stand-in for the BepInEx mod loader: the plugin attributes, the plugin base class with its config file and log,
// and the configuration types. The config does the real work: entries bound in a plugin's config are read from
// and written back to <Paths.ConfigPath>/<plugin GUID>.cfg, so a user's edit to that file applies at the next start.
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
        /// <summary>
        /// The Version argument is dropped here, while BepInEx's attribute keeps it as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are ignored, so nothing is recorded. BepInEx keeps them and skips any
        /// plugin whose dependency is missing or older than the minimum.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumVersion)
        {
        }
    }

    /// <summary>Folders the host gives the loader.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source)
        {
            _source = source;
        }

        /// <summary>
        /// Writes straight to the console, whereas BepInEx log sources pass each message to their
        /// registered log listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_source}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check that minValue is at most maxValue, while BepInEx's constructor throws
        /// an ArgumentException in that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        protected object ClampValue(object value) => Description.AcceptableValues?.Clamp(value) ?? value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T value, ConfigDescription description) : base(file, definition, description)
        {
            _value = (T)ClampValue(value);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, clamped)) return;
                _value = clamped;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>A plugin's settings, kept in one file: "[Section]" lines, "## description" lines and "Key = value" lines.</summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _unbound = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int split = line.IndexOf('=');
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#", StringComparison.Ordinal) && split > 0)
                {
                    var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    if (!_unbound.ContainsKey(definition)) _order.Add(definition);
                    _unbound[definition] = line.Substring(split + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key) || _unbound.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            bool fromFile = _unbound.Remove(configDefinition, out string text);
            // A file value that fails to parse throws out of Bind here, whereas BepInEx logs a
            // warning and keeps the default value.
            T value = fromFile ? (T)Parse(text, typeof(T)) : defaultValue;
            var entry = new ConfigEntry<T>(this, configDefinition, value, configDescription ?? new ConfigDescription(string.Empty));
            _entries[configDefinition] = entry;
            if (!fromFile)
            {
                _order.Add(configDefinition);
                Save();
            }
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            // Sections are written in first-seen order, with only description and value lines.
            // BepInEx sorts sections by name and also writes comment lines for the setting type
            // and default value.
            foreach (IGrouping<string, ConfigDefinition> section in _order.GroupBy(definition => definition.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigDefinition definition in section)
                {
                    _entries.TryGetValue(definition, out ConfigEntryBase entry);
                    if (!string.IsNullOrEmpty(entry?.Description.Description)) text.Append("## ").AppendLine(entry.Description.Description);
                    text.Append(definition.Key).Append(" = ").AppendLine(entry != null ? Write(entry.BoxedValue) : _unbound[definition]).AppendLine();
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static object Parse(string text, Type type) => type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        private static string Write(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
