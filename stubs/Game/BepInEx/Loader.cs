// Stand-in for the BepInEx 5 loader subset the plug-ins call: plug-in attributes, BaseUnityPlugin, PluginInfo, Paths, Chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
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
            // An unparsable version string throws here in this stub, whereas BepInEx does not
            // throw and leaves Version null.
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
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

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Plug-in type " + GetType().FullName + " has no BepInPlugin attribute.");
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info)) info.Instance = this;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// In this stub the game root is the working directory at start, unless SetGameRoot changes
        /// it; BepInEx takes it from the folder of the game's executable.
        /// </summary>
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        /// <summary>Stand-in only: the example points the loader at its game folder.</summary>
        public static void SetGameRoot(string path) => GameRootPath = Path.GetFullPath(path);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static bool _resolverAdded;

        internal static PluginInfo ToPluginInfo(Type type, BepInPlugin metadata) => new PluginInfo
        {
            Metadata = metadata,
            Dependencies = type.GetCustomAttributes<BepInDependency>().ToList()
        };

        /// <summary>
        /// Stand-in only: loads every plug-in found in the DLLs under Paths.PluginPath, each after the present plug-ins it
        /// depends on.
        /// </summary>
        public static void LoadPlugins()
        {
            string pluginsDir = Paths.PluginPath;
            PluginInfos.Clear();
            if (!_resolverAdded)
            {
                _resolverAdded = true;
                // Plug-ins that reference each other find their DLLs in the plugins folder.
                AssemblyLoadContext.Default.Resolving += (context, name) =>
                {
                    var file = Directory.Exists(Paths.PluginPath)
                        ? Directory.GetFiles(Paths.PluginPath, name.Name + ".dll", SearchOption.AllDirectories).FirstOrDefault()
                        : null;
                    return file == null ? null : context.LoadFromAssemblyPath(file);
                };
            }

            var found = new Dictionary<string, PluginInfo>();
            var types = new Dictionary<PluginInfo, Type>();
            var files = Directory.Exists(pluginsDir)
                ? Directory.GetFiles(pluginsDir, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                : Enumerable.Empty<string>();
            foreach (var file in files)
            {
                foreach (var type in PluginTypes(file))
                {
                    var info = ToPluginInfo(type, type.GetCustomAttribute<BepInPlugin>());
                    // Of two plug-ins with one GUID, this stub keeps the one in the first file by
                    // ordinal path order; BepInEx keeps the one with the highest version.
                    if (found.ContainsKey(info.Metadata.GUID))
                        Log.LogWarning("Skipping [" + info + "] because a plug-in with GUID " + info.Metadata.GUID + " was already found");
                    else
                    {
                        found[info.Metadata.GUID] = info;
                        types[info] = type;
                    }
                }
            }

            var order = new List<PluginInfo>();
            var visiting = new HashSet<string>();
            foreach (var guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid, found, visiting, order);

            foreach (var info in order)
            {
                // Only whether a hard dependency has been loaded is checked here; BepInEx also
                // checks the dependency's minimum version and any declared incompatibilities.
                var missing = info.Dependencies.FirstOrDefault(d =>
                    d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    Log.LogError("Could not load [" + info + "] because it has a missing dependency: " + missing.DependencyGUID);
                    continue;
                }
                Log.LogInfo("Loading [" + info + "]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    // The plug-in's constructor sets info.Instance, before its Awake runs.
                    var host = new GameObject(info.Metadata.GUID);
                    UnityEngine.Object.DontDestroyOnLoad(host);
                    // Each plug-in gets its own persistent host object named by its GUID in this
                    // stub; BepInEx adds every plug-in to one shared manager object.
                    host.AddComponent(types[info]);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError("Error loading [" + info + "]: " + (e.InnerException ?? e));
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        // Depth-first: a plug-in's present dependencies go into the order before it; a cycle is broken where it closes.
        private static void Visit(string guid, Dictionary<string, PluginInfo> found, HashSet<string> visiting, List<PluginInfo> order)
        {
            if (!found.TryGetValue(guid, out var info) || order.Contains(info) || !visiting.Add(guid)) return;
            foreach (var dep in info.Dependencies.Select(d => d.DependencyGUID).OrderBy(g => g, StringComparer.Ordinal))
                Visit(dep, found, visiting, order);
            order.Add(info);
        }

        private static Assembly AssemblyFor(string file)
        {
            var name = AssemblyName.GetAssemblyName(file).Name;
            // An assembly already loaded under the same name (the host's own, or a plug-in loaded before) is reused.
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(file);
        }

        private static IEnumerable<Type> PluginTypes(string file)
        {
            Type[] types;
            try
            {
                types = AssemblyFor(file).GetTypes();
            }
            catch (BadImageFormatException)
            {
                return Enumerable.Empty<Type>();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            return types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract
                && t.GetCustomAttribute<BepInPlugin>() != null);
        }
    }
}
