// Stand-in for BepInEx's chainloader: loads the plugin dlls of a folder in dependency order and adds
// each plugin component to one persistent GameObject, so its Awake runs as under BepInEx.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public static void Start(string pluginsDir)
        {
            var found = new List<PluginInfo>();
            foreach (string path in Directory.GetFiles(pluginsDir, "*.dll").OrderBy(p => p))
            {
                // A plugin the process already holds (a test referencing it) is reused, not loaded twice.
                string name = AssemblyName.GetAssemblyName(path).Name;
                Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                               ?? Assembly.LoadFrom(path);
                foreach (Type t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta != null)
                        found.Add(new PluginInfo { Metadata = meta, Location = path, Type = t });
                }
            }

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var byGuid = found.ToDictionary(p => p.Metadata.GUID);
            var done = new HashSet<string>();
            foreach (PluginInfo info in found)
                Load(info, byGuid, done);
        }

        // Loads the plugins this one depends on first; a missing hard dependency skips it.
        private static void Load(PluginInfo info, Dictionary<string, PluginInfo> byGuid, HashSet<string> done)
        {
            if (!done.Add(info.Metadata.GUID)) return;
            foreach (var dep in info.Type.GetCustomAttributes<BepInDependency>())
            {
                if (byGuid.TryGetValue(dep.DependencyGUID, out PluginInfo other))
                    Load(other, byGuid, done);
                else if (dep.Flags == BepInDependency.DependencyFlags.HardDependency)
                {
                    log.LogError($"Could not load [{info.Metadata.Name}]: missing dependency {dep.DependencyGUID}");
                    return;
                }
            }
            log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
            PluginInfos[info.Metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(info.Type);
        }
    }
}
