// Stand-in for BepInEx: the plug-in base class, its attributes, its paths and the chainloader's plug-in table.
using System;
using System.Collections.Generic;
using System.IO;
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
        /// A malformed version string throws from new Version here; BepInEx leaves Version null
        /// instead.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = new Version(MinimumDependencyVersion);
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public Version MinimumVersion { get; protected set; }
    }

    /// <summary>The folders BepInEx works in. The host sets the root before it loads a plug-in.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");

        public static void SetRoot(string bepInExRootPath)
        {
            BepInExRootPath = bepInExRootPath;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no BepInPlugin attribute");
            // A new PluginInfo is always built and written into Chainloader.PluginInfos here;
            // BepInEx reuses the entry the chainloader already holds for this GUID and does not
            // register it from the constructor.
            Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            Bootstrap.Chainloader.PluginInfos[metadata.GUID] = Info;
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
    }
}
