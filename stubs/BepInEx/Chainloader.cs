// Stand-in for the BepInEx mod loader (BepInEx.Bootstrap): plain working replacement for running the plug-in outside the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Finds the [BepInPlugin] classes of the given assemblies, starts them dependencies first, and adds each as a
    /// component of one persistent "BepInEx_Manager" object, so its Awake runs at once.
    /// </summary>
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Every plug-in started so far, by GUID.</summary>
        internal static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The object the plug-ins live on; made on the first load.
        private static GameObject manager;

        /// <summary>Loads each DLL (a missing or unreadable one is logged and skipped) and starts its plug-ins.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(params string[] dllPaths)
        {
            var assemblies = new List<Assembly>();
            foreach (string path in dllPaths)
            {
                string full = Path.GetFullPath(path);
                if (!File.Exists(full)) { Log.LogError("Plug-in DLL not found: " + full); continue; }
                try
                {
                    string name = AssemblyName.GetAssemblyName(full).Name;
                    // An assembly the program already holds under that name is used as is, so types are not loaded twice.
                    Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
                    assemblies.Add(loaded ?? Assembly.LoadFrom(full));
                }
                catch (Exception e) { Log.LogError("Could not load " + full + ": " + e.Message); }
            }
            return LoadPlugins(assemblies.ToArray());
        }

        /// <summary>Starts the plug-in classes of the given assemblies.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(params Assembly[] assemblies)
        {
            var found = new Dictionary<string, (Type type, BepInPlugin meta, BepInDependency[] deps, string location)>();
            foreach (Assembly assembly in assemblies)
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e)
                {
                    Log.LogError("Some types of " + assembly.GetName().Name + " could not be loaded: " + e.LoaderExceptions.FirstOrDefault()?.Message);
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (Type type in types)
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    if (meta == null) continue;
                    if (found.ContainsKey(meta.GUID) || PluginInfos.ContainsKey(meta.GUID))
                    {
                        Log.LogWarning("Skipping " + type.FullName + ": a plug-in with GUID " + meta.GUID + " is already loaded.");
                        continue;
                    }
                    var deps = (BepInDependency[])Attribute.GetCustomAttributes(type, typeof(BepInDependency));
                    found[meta.GUID] = (type, meta, deps, assembly.Location);
                }
            }
            Log.LogInfo(found.Count + " plug-in" + (found.Count == 1 ? "" : "s") + " to load");

            // Depth-first order: every dependency that is present starts before the plug-in needing it.
            var order = new List<string>();
            var visiting = new HashSet<string>();
            void Visit(string guid)
            {
                if (order.Contains(guid) || !visiting.Add(guid)) return;
                foreach (BepInDependency d in found[guid].deps.OrderBy(d => d.DependencyGUID, StringComparer.Ordinal))
                    if (found.ContainsKey(d.DependencyGUID)) Visit(d.DependencyGUID);
                order.Add(guid);
            }
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);

            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }

            var started = new List<BaseUnityPlugin>();
            foreach (string guid in order)
            {
                var p = found[guid];
                string missing = p.deps
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).FirstOrDefault();
                if (missing != null)
                {
                    Log.LogError("Could not load [" + p.meta.Name + " " + p.meta.Version + "] because it has a missing dependency: " + missing);
                    continue;
                }
                var info = new PluginInfo { Metadata = p.meta, Location = p.location };
                PluginInfos[guid] = info;
                Log.LogInfo("Loading [" + p.meta.Name + " " + p.meta.Version + "]");
                try
                {
                    manager.AddComponent(p.type);
                    if (info.Instance == null) throw new InvalidOperationException("the component was not created");
                    started.Add(info.Instance);
                }
                catch (Exception e)
                {
                    // As in the engine, a plug-in whose Awake threw stays loaded; one that was never created does not.
                    if (info.Instance != null) started.Add(info.Instance);
                    else PluginInfos.Remove(guid);
                    Log.LogError("Error loading [" + p.meta.Name + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
            return started;
        }
    }
}
