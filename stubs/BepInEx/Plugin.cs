// Stand-in for the BepInEx plug-in loader: plug-in base class, metadata attributes and the Chainloader.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // Version.Parse throws on malformed text, whereas BepInEx leaves Version null.
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Every dependency is treated as hard here; BepInEx also offers soft dependencies and a
        /// minimum version.
        /// </summary>
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Rooted at the current directory here; BepInEx roots it at the game's own folder.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Runs before Awake (AddComponent constructs the component first), as in BepInEx.
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Creates every plug-in found in the assemblies, each on its own GameObject, its
        // dependencies first. Plug-ins already loaded are skipped; one missing a dependency is not loaded.
        public static void Start(params Assembly[] assemblies)
        {
            var found = new Dictionary<string, Type>();
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()))
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta != null && !type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    found[meta.GUID] = type;
            }
            var visiting = new HashSet<string>();
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal))
                Load(guid, found, visiting);
        }

        private static bool Load(string guid, Dictionary<string, Type> found, HashSet<string> visiting)
        {
            if (PluginInfos.ContainsKey(guid)) return true;
            if (!found.TryGetValue(guid, out Type type) || !visiting.Add(guid)) return false;
            foreach (BepInDependency dep in type.GetCustomAttributes<BepInDependency>())
            {
                if (!Load(dep.DependencyGUID, found, visiting))
                {
                    Log.LogError($"Could not load [{guid}] because its dependency [{dep.DependencyGUID}] is missing or circular");
                    return false;
                }
            }
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            // BepInEx adds all plug-ins to one shared manager GameObject instead of one each.
            var go = new GameObject(meta.Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            var info = new PluginInfo { Metadata = meta };
            PluginInfos[guid] = info;
            info.Instance = (BaseUnityPlugin)go.AddComponent(type);
            return true;
        }
    }
}
