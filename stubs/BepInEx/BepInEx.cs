/*
 * Stand-in for the BepInEx mod loader: the plug-in base class and attribute, the config file that
 * binds settings and saves them as text, and a log source that writes to the console.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx/config under the working folder, unless the host points it elsewhere.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false, info);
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
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Writes straight to the console in this stub, unlike BepInEx, which hands log events to
        /// its registered listeners.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Takes any pair in this stub; BepInEx's AcceptableValueRange throws when a bound is null
        /// or minValue is not below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            var typed = (T)value;
            return typed.CompareTo(MinValue) < 0 ? MinValue : typed.CompareTo(MaxValue) > 0 ? MaxValue : typed;
        }
        public override string ToDescriptionString() { return "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue); }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub, unlike BepInEx, which keeps them in the description's
        /// Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section; Key = key; DefaultValue = defaultValue; Description = description ?? new ConfigDescription("");
        }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description) : base(section, key, defaultValue, description) { Value = defaultValue; }

        /// <summary>
        /// A value outside the acceptable range is clamped into it.
        /// </summary>
        public T Value
        {
            get { return value; }
            // Setting a value in this stub raises no SettingChanged event and does not save the
            // file, both of which BepInEx does when SaveOnConfigSet is on.
            set { this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public sealed class ConfigFile
    {
        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>
        /// Values read from the file, by section and key, as text.
        /// </summary>
        readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int split = line.IndexOf('=');
                    if (split > 0) saved[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// A value saved before replaces the default; one that does not parse is left out. Binding
        /// a new setting saves the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // A key already bound with another type gets a second entry in this stub, where
            // BepInEx throws an ArgumentException.
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (saved.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception error) when (error is FormatException || error is OverflowException) { Debug.LogWarning("Config value " + key + " = " + text + " is not valid; the default is kept"); }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        internal static string Write(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes every bound setting, and every saved one that nothing bound, by section.
        /// </summary>
        public void Save()
        {
            foreach (var entry in entries) saved[(entry.Section, entry.Key)] = Write(entry.BoxedValue);
            var lines = new List<string>();
            if (owner != null) lines.Add("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
            foreach (var section in saved.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                lines.Add("");
                lines.Add("[" + section + "]");
                foreach (var pair in saved.Where(p => p.Key.Item1 == section))
                {
                    var entry = entries.FirstOrDefault(e => e.Section == section && e.Key == pair.Key.Item2);
                    lines.Add("");
                    if (entry != null)
                    {
                        lines.Add("## " + entry.Description.Description);
                        lines.Add("# Default value: " + Write(entry.DefaultValue));
                        if (entry.Description.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    lines.Add(pair.Key.Item2 + " = " + pair.Value);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
