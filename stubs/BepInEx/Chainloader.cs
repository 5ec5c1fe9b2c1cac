// Stand-in for BepInEx's chainloader (no BepInEx here): loads the plug-in assemblies of a folder in dependency order
// and adds each plug-in class to its own GameObject so that the frame loop runs it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>
        /// Maps each GUID straight to the plug-in instance, unlike BepInEx, whose PluginInfos holds
        /// PluginInfo records carrying metadata, location and the instance.
        /// </summary>
        public static Dictionary<string, BaseUnityPlugin> PluginInfos { get; } = new Dictionary<string, BaseUnityPlugin>();

        // Host API: every *.dll under the folder (recursive); an assembly already loaded in the process is reused.
        public static void LoadPlugins(string folder)
        {
            var found = new SortedDictionary<string, (BepInPlugin Metadata, BepInDependency[] Dependencies, Type Type)>(StringComparer.Ordinal);
            foreach (var path in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                AssemblyName name;
                try { name = AssemblyName.GetAssemblyName(path); }
                catch (BadImageFormatException) { continue; }
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name)
                    ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(path));
                if (assembly.GetReferencedAssemblies().All(reference => reference.Name != typeof(BaseUnityPlugin).Assembly.GetName().Name)) continue;
                foreach (var type in assembly.GetTypes())
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() is not { } metadata) continue;
                    if (found.ContainsKey(metadata.GUID) || PluginInfos.ContainsKey(metadata.GUID))
                        Log.LogWarning($"Skipping [{metadata.Name} {metadata.Version}]: another plug-in already has the id {metadata.GUID}");
                    else
                        found[metadata.GUID] = (metadata, type.GetCustomAttributes<BepInDependency>().ToArray(), type);
                }
            }

            var ordered = new List<string>();
            var visited = new HashSet<string>();
            void Visit(string guid)
            {
                if (!visited.Add(guid)) return;
                foreach (var dependency in found[guid].Dependencies)
                    if (found.ContainsKey(dependency.DependencyGUID)) Visit(dependency.DependencyGUID);
                ordered.Add(guid);
            }
            foreach (var guid in found.Keys) Visit(guid);

            foreach (var guid in ordered)
            {
                var (metadata, dependencies, type) = found[guid];
                var missing = dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                // Each plug-in gets its own GameObject named after its GUID, unlike BepInEx, which
                // adds every plug-in as a component of one shared manager object.
                var go = new GameObject(guid);
                try
                {
                    PluginInfos[guid] = (BaseUnityPlugin)go.AddComponent(type);
                }
                catch (Exception e)
                {
                    Log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {e}");
                    UnityEngine.Object.Destroy(go);
                }
            }
            Log.LogInfo($"{PluginInfos.Count} plugin(s) loaded");
        }
    }
}
