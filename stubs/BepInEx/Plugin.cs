// Stand-in for BepInEx's plug-in loading (BaseUnityPlugin, BepInPlugin, BepInDependency, PluginInfo, Paths, Chainloader): puts one plug-in class on a GameObject.
using System;
using System.Collections.Generic;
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = System.Version.TryParse(Version, out var v) ? v : null; }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; } = "";
        public static string PluginPath { get; internal set; } = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType().FullName + " lacks BepInPlugin");
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static GameObject manager;

        public static BaseUnityPlugin LoadPlugin(string dllPath, string configDir) => LoadPlugin(Assembly.LoadFrom(Path.GetFullPath(dllPath)), configDir);

        /// <summary>Host hook: adds the assembly's [BepInPlugin] class to the manager GameObject; its config is &lt;GUID&gt;.cfg in configDir and its Awake runs here.</summary>
        public static BaseUnityPlugin LoadPlugin(Assembly assembly, string configDir)
        {
            Paths.ConfigPath = Path.GetFullPath(configDir);
            Paths.PluginPath = Path.GetDirectoryName(assembly.Location);
            // The BepInEx chainloader scans a folder for plug-ins and skips any whose hard
            // dependencies are missing. This stub loads only the first plug-in class of one
            // assembly and never reads its BepInDependency attributes.
            Type type = assembly.GetTypes().FirstOrDefault(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin)))
                ?? throw new InvalidOperationException("no [BepInPlugin] class in " + assembly.GetName().Name);
            var meta = type.GetCustomAttribute<BepInPlugin>();
            var info = PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = assembly.Location };
            if (!manager) UnityEngine.Object.DontDestroyOnLoad(manager = new GameObject("BepInEx_Manager"));
            return info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
        }
    }
}
