// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Bootstrap, BepInEx.Logging), not
// BepInEx itself: plugin attributes, a settings file a user can edit, a plugin folder loader and a console log.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
            Logger = new ManualLogSource(meta.Name);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static readonly List<Assembly> s_plugins = new List<Assembly>();

        /// <summary>Loads every .dll of the folder and creates each [BepInPlugin] class on a kept object (its Awake
        /// runs). Type.GetType("Type, Assembly") then finds the loaded plugin assemblies by name.</summary>
        public static void Start(string pluginDirectory)
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                s_plugins.FirstOrDefault(a => a.GetName().Name == new AssemblyName(args.Name).Name);
            s_plugins.AddRange(Directory.GetFiles(pluginDirectory, "*.dll").Select(Assembly.LoadFrom));
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Plugins are created in the order their types are found and BepInDependency is never
            // read here, unlike BepInEx, which orders plugins by dependency and skips one whose
            // hard dependency is missing.
            foreach (Type type in s_plugins.SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(BepInPlugin))))
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Instance = (BaseUnityPlugin)manager.AddComponent(type) };
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_name;
        public ManualLogSource(string name) { m_name = name; }
        public void LogInfo(object data) => System.Console.WriteLine("[Info   :" + m_name + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T m_min, m_max;
        /// <summary>
        /// A maximum below the minimum is accepted here, unlike BepInEx, which throws
        /// ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { m_min = minValue; m_max = maxValue; }
        public override object Clamp(object value) =>
            m_min.CompareTo(value) > 0 ? m_min : m_max.CompareTo(value) < 0 ? m_max : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        internal ConfigFile File;
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TypeDescriptor.GetConverter(BoxedValue.GetType()).ConvertToInvariantString(BoxedValue);
        public void SetSerializedValue(string value) =>
            BoxedValue = TypeDescriptor.GetConverter(BoxedValue.GetType()).ConvertFromInvariantString(value);
    }

    /// <summary>A value set at run time is clamped to its range and saved, as a config manager would.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;
        public T Value
        {
            get => m_value;
            set
            {
                m_value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                File?.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Reads the file if it exists and writes every bound setting back in "[Section]" / "Key = Value"
    /// form, the description as a comment, so a user can change a setting.</summary>
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            m_path = configPath;
            if (!System.IO.File.Exists(m_path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(m_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    m_read[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntryBase this[string section, string key] => m_entries.FirstOrDefault(e =>
            string.Equals(e.Section, section, StringComparison.OrdinalIgnoreCase) && string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding the same section and key twice adds a second entry in this stub, unlike
            // BepInEx, which returns the entry bound first.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription ?? new ConfigDescription("") };
            entry.Value = defaultValue;
            if (m_read.TryGetValue(section + "." + key, out string text))
            {
                try { entry.SetSerializedValue(text); }
                catch (Exception) { entry.Value = defaultValue; }
            }
            entry.File = this;
            m_entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase e in section)
                    lines.AddRange(new[] { "", "## " + e.Description.Description, e.Key + " = " + e.GetSerializedValue() });
                lines.Add("");
            }
            System.IO.File.WriteAllLines(m_path, lines);
        }
    }
}
