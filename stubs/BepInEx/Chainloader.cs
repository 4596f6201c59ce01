// Stand-in for BepInEx's chain loader: finds the plug-ins in a folder, orders them by dependency,
// skips those whose hard dependency is missing and adds the rest to one kept manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Takes the folder as an argument, where BepInEx's own Start takes none and scans
        /// Paths.PluginPath.
        /// </summary>
        public static void Start(string pluginFolder)
        {
            var found = new Dictionary<string, Type>();
            // When two files give the same GUID, the file later in ordinal order wins here,
            // whereas BepInEx keeps the plug-in with the higher version.
            foreach (string file in Directory.GetFiles(pluginFolder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
                foreach (Type t in PluginTypes(file))
                    found[t.GetCustomAttribute<BepInPlugin>().GUID] = t;

            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var done = new HashSet<string>();
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Load(guid, found, done, new HashSet<string>());
        }

        // Dependencies load first; a missing or failed hard dependency skips the plug-in.
        static bool Load(string guid, Dictionary<string, Type> found, HashSet<string> done, HashSet<string> visiting)
        {
            if (PluginInfos.ContainsKey(guid)) return true;
            if (done.Contains(guid) || !found.ContainsKey(guid) || !visiting.Add(guid)) return false;
            Type t = found[guid];
            var meta = t.GetCustomAttribute<BepInPlugin>();
            var missing = new List<string>();
            foreach (BepInDependency d in t.GetCustomAttributes<BepInDependency>())
            {
                bool ok = Load(d.DependencyGUID, found, done, visiting);
                if (!ok && (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0) missing.Add(d.DependencyGUID);
            }
            done.Add(guid);
            if (missing.Count > 0)
            {
                log.LogError("Could not load [" + meta.Name + " " + meta.Version + "] because it has missing dependencies: " + string.Join(", ", missing));
                return false;
            }
            var info = new PluginInfo { Metadata = meta };
            PluginInfos[guid] = info;
            log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(t);
            return true;
        }

        static IEnumerable<Type> PluginTypes(string file)
        {
            Assembly a;
            try
            {
                AssemblyName name = AssemblyName.GetAssemblyName(file);
                a = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.FullName == name.FullName) ?? Assembly.LoadFrom(file);
            }
            catch (Exception) { return new Type[0]; }
            Type[] types;
            try { types = a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
            return types.Where(x => typeof(BaseUnityPlugin).IsAssignableFrom(x) && !x.IsAbstract && x.GetCustomAttribute<BepInPlugin>() != null);
        }
    }
}
