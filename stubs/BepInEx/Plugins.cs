// Stand-in for the BepInEx plugin model and its chainloader: plugin attributes, paths, and the
// loading of plugin assemblies in dependency order, each plugin a component on its own object.
using System;
using System.Collections.Generic;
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }
        public static string PluginPath { get; private set; }
        internal static void SetRoot(string root)
        {
            BepInExRootPath = root;
            ConfigPath = Path.Combine(root, "config");
            CachePath = Path.Combine(root, "cache");
            PluginPath = Path.Combine(root, "plugins");
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A type without BepInPlugin fails here with a NullReferenceException. BepInEx throws
            // an exception that names the missing attribute.
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            // A plugin created outside the chainloader gets a PluginInfo without Instance or
            // Location here. BepInEx fills in both.
            Info = Chainloader.PluginInfos.Values.FirstOrDefault(p => p.Metadata.GUID == metadata.GUID)
                ?? new PluginInfo { Metadata = metadata, Dependencies = GetType().GetCustomAttributes<BepInDependency>() };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }


    public static class Chainloader
    {
        private static ManualLogSource log;
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Sets the loader's folder (config and cache below it) and its log output.</summary>
        public static void Initialize(string bepInExRoot, bool consoleOutput)
        {
            Paths.SetRoot(bepInExRoot);
            if (consoleOutput) BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
            log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
            ManualLogSource unity = BepInEx.Logging.Logger.CreateLogSource("Unity Log");
            Application.logMessageReceived += (message, trace, type) => unity.Log(
                type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, message);
        }

        /// <summary>Orders plugins so that dependencies come first (otherwise by GUID) and leaves
        /// out, with a log line, each plugin whose hard dependency is missing or left out.</summary>
        public static List<Type> ResolveLoadOrder(IEnumerable<Type> pluginTypes)
        {
            var byGuid = new SortedDictionary<string, Type>(StringComparer.Ordinal);
            // Duplicate GUIDs are settled silently in favour of the last type seen. BepInEx keeps
            // the highest version and warns about the rest.
            foreach (Type type in pluginTypes) byGuid[type.GetCustomAttribute<BepInPlugin>().GUID] = type;
            var ordered = new List<Type>();
            var state = new Dictionary<string, bool>();
            bool Visit(string guid)
            {
                if (state.TryGetValue(guid, out bool loaded)) return loaded;
                state[guid] = false;
                Type type = byGuid[guid];
                foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
                {
                    bool present = byGuid.ContainsKey(dependency.DependencyGUID) && Visit(dependency.DependencyGUID);
                    if (!present && dependency.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency))
                    {
                        BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                        log.LogError("Could not load [" + metadata.Name + " " + metadata.Version + "] because it has a missing hard dependency: " + dependency.DependencyGUID);
                        return false;
                    }
                }
                ordered.Add(type);
                return state[guid] = true;
            }
            foreach (string guid in byGuid.Keys) Visit(guid);
            return ordered;
        }

        /// <summary>Loads every plugin of these assemblies (all assemblies are loaded before the
        /// first Awake): each becomes a component of its own GameObject.</summary>
        public static void LoadPlugins(IEnumerable<Assembly> assemblies)
        {
            var types = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin), false));
            foreach (Type type in ResolveLoadOrder(types))
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                var info = new PluginInfo { Metadata = metadata, Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(), Location = type.Assembly.Location };
                PluginInfos[metadata.GUID] = info;
                log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                // Each plugin gets its own GameObject named by its GUID. BepInEx adds every plugin
                // to one shared manager object.
                var holder = new GameObject(metadata.GUID);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                // A plugin that fails here stays in PluginInfos with a null Instance. BepInEx
                // removes it and skips the plugins that depend on it.
                try { info.Instance = (BaseUnityPlugin)holder.AddComponent(type); }
                catch (Exception e) { log.LogError("Error loading [" + metadata.Name + "]: " + e); }
            }
            log.LogMessage("Chainloader startup complete");
        }
    }
}
