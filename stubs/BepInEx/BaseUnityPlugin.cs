// Stand-in for BepInEx 5 (plug-in base, metadata attributes, Paths, UnityInput, Chainloader.PluginInfos): small working replacement.
using System;
using System.Collections.Generic;
using System.IO;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Only HardDependency is defined in this stub; BepInEx also has SoftDependency.
        /// </summary>
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
            {
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName
                    + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            }
            Bootstrap.Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; } = Root();
        public static string ConfigPath { get; } = Path.Combine(BepInExRootPath, "config");
        public static string CachePath { get; } = Path.Combine(BepInExRootPath, "cache");

        /// <summary>
        /// Here the root is BEPINEX_ROOT or a temp folder, created on first use; BepInEx derives it
        /// from the game's folder.
        /// </summary>
        private static string Root()
        {
            var root = Environment.GetEnvironmentVariable("BEPINEX_ROOT");
            if (string.IsNullOrEmpty(root)) root = Path.Combine(Path.GetTempPath(), "RagnarokJobs", "BepInEx");
            Directory.CreateDirectory(root);
            return root;
        }
    }

    public sealed class UnityInput
    {
        public static UnityInput Current { get; } = new UnityInput();

        /// <summary>
        /// Always legacy Input here; BepInEx picks the legacy or the new input system.
        /// </summary>
        public bool GetKey(KeyCode key) => Input.GetKey(key);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
