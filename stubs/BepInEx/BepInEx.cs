// Stand-in for the BepInEx mod loader: the plugin base class, its attributes and info, the chainloader's
// plugin table and load step, the paths it uses and its main-thread helper. Only what the plugin and the
// example host call.
using System;
using System.Collections.Generic;
using System.IO;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new System.Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    // A plugin that must load after another; the chainloader loads it after that plugin when it is present.
    // Only the order is kept here: an absent dependency is skipped, whatever its flags.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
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
        }

        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    public static class Paths
    {
        // Set by the host before plugins load: the folder that holds each plugin's .cfg file.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = Chainloader.Metadata(GetType());
            Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info);
            Info = info ?? new PluginInfo { Metadata = metadata };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    // Runs work handed over from other threads on the main thread, at the next Update.
    public class ThreadingHelper
    {
        private readonly List<Action> _pending = new List<Action>();

        public static ThreadingHelper Instance { get; } = new ThreadingHelper();

        public void StartSyncInvoke(Action action)
        {
            lock (_pending) _pending.Add(action);
        }

        // Called by whoever drives the game's frames.
        public void Update()
        {
            Action[] run;
            lock (_pending)
            {
                run = _pending.ToArray();
                _pending.Clear();
            }
            foreach (Action action in run) action();
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The load step: each plugin class found in the given assemblies is registered, created on the
        // manager object and so woken (Awake), in the given order, except that a plugin is loaded after those
        // of its dependencies that are among them; a dependency that is absent is skipped.
        public static void Start(IEnumerable<string> pluginPaths)
        {
            var found = new List<(Type type, string path)>();
            foreach (string path in pluginPaths)
                foreach (Type type in Assembly.LoadFrom(path).GetTypes())
                    if (!type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.IsDefined(typeof(BepInPlugin), false))
                        found.Add((type, path));
            var byGuid = new Dictionary<string, (Type type, string path)>();
            foreach (var plugin in found) byGuid[Metadata(plugin.type).GUID] = plugin;
            GameObject manager = new GameObject("BepInEx_Manager");
            var started = new HashSet<Type>();
            void Load((Type type, string path) plugin)
            {
                if (!started.Add(plugin.type)) return;
                foreach (BepInDependency dependency in plugin.type.GetCustomAttributes(typeof(BepInDependency), false))
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out var needed)) Load(needed);
                BepInPlugin metadata = Metadata(plugin.type);
                PluginInfo info = new PluginInfo { Metadata = metadata, Location = plugin.path };
                PluginInfos[metadata.GUID] = info;
                Console.WriteLine("[Info   :   BepInEx] Loading [" + metadata.Name + " " + metadata.Version + "]");
                info.Instance = (BaseUnityPlugin)manager.AddComponent(plugin.type);
            }
            foreach (var plugin in found) Load(plugin);
        }

        internal static BepInPlugin Metadata(Type type) => (BepInPlugin)type.GetCustomAttributes(typeof(BepInPlugin), false)[0];
    }
}
