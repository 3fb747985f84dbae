// Stand-in for BepInEx 5 (not BepInEx itself): plugin attributes, the plugin base class, the
// chainloader that loads plugins dependencies first, config files and console log sources.
// Chainloader.Start(assemblies, configPath) is the start's way in, where BepInEx's preloader would
// call it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal Type Type;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>As in BepInEx, the chainloader's entry for this plugin is read in the constructor.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            // A plugin missing from PluginInfos makes this indexer throw here, whereas BepInEx
            // builds a fresh PluginInfo for it. A class without BepInPlugin fails here with a null
            // reference, where BepInEx throws InvalidOperationException.
            Info = Chainloader.PluginInfos[metadata.GUID];
            Logger = new ManualLogSource(metadata.Name);
            // This stub only reads the .cfg file and never creates or writes it. BepInEx's Bind
            // saves the file with every bound entry and its default value.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; } = "";
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The object every plugin is added to; destroying it destroys the plugins.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Loads every [BepInPlugin] class of the given assemblies, each after the plugins it depends
        /// on; one whose hard dependency is missing is skipped with an error.
        /// </summary>
        public static void Start(IEnumerable<string> assemblyPaths, string configPath)
        {
            Paths.ConfigPath = configPath;
            PluginInfos.Clear();
            var found = new Dictionary<string, PluginInfo>();
            foreach (string path in assemblyPaths)
            {
                foreach (Type type in Assembly.LoadFrom(path).GetTypes())
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata != null && typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    {
                        found[metadata.GUID] = new PluginInfo
                        {
                            Metadata = metadata,
                            Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(),
                            Location = path,
                            Type = type,
                        };
                    }
                }
            }
            log.LogInfo($"{found.Count} plugins to load");
            // BepInEx also marks its manager object DontDestroyOnLoad; this stub does not.
            ManagerObject = new GameObject("BepInEx_Manager");
            var loaded = new HashSet<string>();
            foreach (PluginInfo info in found.Values)
            {
                Load(info, found, loaded, new HashSet<string>());
            }
            log.LogInfo("Chainloader startup complete");
        }

        private static bool Load(PluginInfo info, Dictionary<string, PluginInfo> found, HashSet<string> loaded, HashSet<string> visiting)
        {
            string guid = info.Metadata.GUID;
            if (loaded.Contains(guid))
            {
                return PluginInfos.ContainsKey(guid);
            }
            if (!visiting.Add(guid))
            {
                return false;
            }
            var missing = new List<string>();
            foreach (BepInDependency dependency in info.Dependencies)
            {
                bool present = found.TryGetValue(dependency.DependencyGUID, out PluginInfo other)
                    && Load(other, found, loaded, visiting);
                if (!present && dependency.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency))
                {
                    missing.Add(dependency.DependencyGUID);
                }
            }
            loaded.Add(guid);
            if (missing.Count > 0)
            {
                log.LogError($"Could not load [{info.Metadata.Name} {info.Metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                return false;
            }
            log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
            PluginInfos[guid] = info;
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(info.Type);
            return true;
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        /// <summary>Reads "[Section]" and "Key = value" lines; "#" starts a comment.</summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    values[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>A value in the file wins over the default; one that does not convert is ignored.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "." + key;
            if (entries.TryGetValue(id, out object bound))
            {
                return (ConfigEntry<T>)bound;
            }
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (values.TryGetValue(id, out string text))
            {
                try
                {
                    entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
                }
                catch (Exception)
                {
                }
            }
            entries[id] = entry;
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogDebug(object data) => Write("Debug", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>One console line per message, as BepInEx's console writes it.</summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
