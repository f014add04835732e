// Stand-in for BepInEx's plugin model, chainloader and logging, written from the plugin's calls: not the loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        // As under the loader, Info, Logger and Config exist before Awake runs.
        protected BaseUnityPlugin()
        {
            // A type without a BepInPlugin attribute still gets an instance here, named after its
            // type, unlike BepInEx, whose constructor throws when the attribute is missing.
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.Loading ?? new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Bootstrap.Chainloader.Loading = null;
            Info.Instance = this;
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), false);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Neither constructor keeps its arguments, unlike BepInEx, whose attribute exposes the
        /// dependency it names, so no dependency is ever checked here.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) {}
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) {}
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        internal static PluginInfo Loading;

        // Starts a plugin as the loader does: its PluginInfo is registered, then a persistent GameObject gets the component, so Awake runs.
        public static BaseUnityPlugin LoadPlugin(Type pluginType, string pluginFolder)
        {
            BepInPlugin meta = pluginType.GetCustomAttribute<BepInPlugin>() ?? throw new ArgumentException(pluginType + " has no BepInPlugin");
            PluginInfo info = new()
            {
                Metadata = meta,
                Location = Path.Combine(pluginFolder, Path.GetFileName(pluginType.Assembly.Location)),
            };
            PluginInfos[meta.GUID] = info;
            var host = new UnityEngine.GameObject(meta.Name);
            UnityEngine.Object.DontDestroyOnLoad(host);
            Loading = info;
            try { host.AddComponent(pluginType); }
            finally { Loading = null; }
            return info.Instance;
        }
    }
}

namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        // Every line printed, in order, for tests to read.
        public static readonly List<string> Lines = new();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            // Each line goes straight to the console and to Lines, unlike BepInEx, where the
            // source raises LogEvent and registered listeners decide the output.
            string line = $"[{level}:{SourceName}] {data}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
