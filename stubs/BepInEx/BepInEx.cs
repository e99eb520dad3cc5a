// Stand-in for BepInEx, the mod loader: the plug-in attributes and base class, settings kept in memory, a log source
// that writes to the console, and the loader's part (Chainloader) that adds each plug-in to one manager GameObject.
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// The GUID is dropped in this stub; BepInEx keeps it as the plug-in's GUID.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
            this.Version = Version;
        }

        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; } = new ConfigFile();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description) { }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public abstract object DefaultValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal T Default;
        public T Value { get; set; }
        public override object DefaultValue => Default;
    }

    /// <summary>A plug-in's settings, kept in memory with their defaults.</summary>
    public class ConfigFile
    {
        public List<ConfigEntryBase> Entries { get; } = new List<ConfigEntryBase>();

        /// <summary>
        /// Kept in memory only, unlike BepInEx, which also writes the entry to the plug-in's .cfg
        /// file and reads a saved value from it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Default = defaultValue, Value = defaultValue };
            Entries.Add(entry);
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource(string sourceName) { m_sourceName = sourceName; }

        public void LogInfo(object data) => System.Console.WriteLine($"[Info   :{m_sourceName}] {data}");
        public void LogWarning(object data) => System.Console.WriteLine($"[Warning:{m_sourceName}] {data}");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Logger = new ManualLogSource("BepInEx");

        /// <summary>Finds the BepInPlugin classes in the plug-in assemblies and adds each to one new manager GameObject.</summary>
        public static GameObject Start(params Assembly[] pluginAssemblies)
        {
            var manager = new GameObject("BepInEx_Manager");
            foreach (Type type in pluginAssemblies.SelectMany(assembly => assembly.GetTypes()))
            {
                var plugin = type.GetCustomAttribute<BepInPlugin>();
                if (plugin == null || !type.IsSubclassOf(typeof(BaseUnityPlugin)))
                    continue;
                Logger.LogInfo($"Loading [{plugin.Name} {plugin.Version}]");
                manager.AddComponent(type);
            }
            return manager;
        }
    }
}
