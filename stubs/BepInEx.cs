// Stand-in for BepInEx 5, the loader that hosts the plug-in, which can't be had here: the plug-in attributes, the
// plug-in base class with its settings file and console log, keyboard shortcuts, paths and the list of loaded plug-ins.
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>The game's folder is the host program's own.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Filled by whoever loads the plug-ins.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + source + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A value already in the file wins over the default at Bind; Save writes every bound entry under its section
    /// with its description as a comment; Reload reads the file back into the bound entries.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly string path;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        public ConfigFile(string path) { this.path = path; Read(); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            // BepInEx returns the entry already bound for the same section and key; this stub adds
            // a second entry, and Save then writes that key twice.
            entries.Add(entry);
            Load(entry);
            return entry;
        }

        public void Reload() { Read(); entries.ForEach(Load); }

        /// <summary>
        /// Only an explicit Save writes the file here: Bind and setting a Value never do, while
        /// BepInEx by default saves after each.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                    text.AppendLine("## " + entry.Description.Description).AppendLine(entry.Key + " = " + Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        void Read()
        {
            saved.Clear();
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(x => x.Trim()))
            {
                int split = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && split > 0) saved[section + "/" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
        }

        void Load(ConfigEntryBase entry)
        {
            if (!saved.TryGetValue(entry.Section + "/" + entry.Key, out string text)) return;
            Type type = entry.SettingType;
            // A value in the file that doesn't parse as the setting's type throws here and so from
            // Bind and Reload, where BepInEx logs it and keeps the default.
            entry.BoxedValue = type.IsEnum ? Enum.Parse(type, text) : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description) { Section = section; Key = key; Description = description; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description) : base(section, key, description) { Value = defaultValue; }
        public T Value
        {
            get => value;
            set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    /// <summary>Down in the frame its main key goes down with every modifier held; written as "F8 + LeftControl".</summary>
    public struct KeyboardShortcut
    {
        readonly KeyCode main;
        readonly KeyCode[] modifiers;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { main = mainKey; this.modifiers = modifiers; }
        /// <summary>
        /// Other modifier keys held at the same time don't stop it here; BepInEx's IsDown is false
        /// when a modifier key outside the shortcut is also held.
        /// </summary>
        public bool IsDown() => Input.GetKeyDown(main) && modifiers.All(Input.GetKey);
        public override string ToString() => string.Join(" + ", modifiers.Prepend(main));
        public static KeyboardShortcut Deserialize(string text)
        {
            // Text that doesn't parse throws in this stub; BepInEx logs an error and returns an
            // empty shortcut.
            KeyCode[] keys = text.Split('+').Select(x => Enum.Parse<KeyCode>(x.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
