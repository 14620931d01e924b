// Stand-in for the BepInEx loader's plug-in base, attribute, info and paths, not the real BepInEx.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static partial class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Path.Combine(Environment.CurrentDirectory, "BepInEx"), "config");
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;
        private ManualLogSource _logger;
        private PluginInfo _info;

        public PluginInfo Info => _info ??= new PluginInfo
        {
            Metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin]"),
            Location = GetType().Assembly.Location
        };

        /// <summary>
        /// This stub creates the config on first use; BepInEx creates it in the plug-in's
        /// constructor.
        /// </summary>
        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true);

        protected ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Metadata.Name);
    }
}
