// Stand-in for BepInEx's chainloader (BepInEx is not available here): written from this project's calls and the host's needs.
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
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private class Candidate
        {
            public Type Type;
            public BepInPlugin Meta;
            public BepInDependency[] Dependencies;
            public string Location;
        }

        // Loads the stand-in assembly's own plug-ins (Jotunn) and every DLL in pluginsDir, then puts
        // each [BepInPlugin] class on its own GameObject in dependency order.
        public static void LoadPlugins(string pluginsDir)
        {
            foreach (var dead in PluginInfos.Where(p => p.Value.Instance == null).Select(p => p.Key).ToList())
                PluginInfos.Remove(dead);

            var assemblies = new List<Assembly> { typeof(Chainloader).Assembly };
            if (!string.IsNullOrEmpty(pluginsDir) && Directory.Exists(pluginsDir))
            {
                foreach (var path in Directory.GetFiles(pluginsDir, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
                {
                    try
                    {
                        var name = AssemblyName.GetAssemblyName(path).Name;
                        var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                                  ?? Assembly.LoadFrom(path);
                        if (!assemblies.Contains(asm)) assemblies.Add(asm);
                    }
                    catch (BadImageFormatException) { }
                    catch (Exception e) { Log.LogError($"Could not load {Path.GetFileName(path)}: {e.Message}"); }
                }
            }

            var found = new Dictionary<string, Candidate>();
            foreach (var asm in assemblies)
            {
                foreach (var type in TypesOf(asm).OrderBy(t => t.FullName, StringComparer.Ordinal))
                {
                    if (!type.IsClass || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    if (found.ContainsKey(meta.GUID) || PluginInfos.ContainsKey(meta.GUID))
                    {
                        if (!PluginInfos.ContainsKey(meta.GUID)) Log.LogWarning($"Skipping [{meta.Name} {meta.Version}]: GUID {meta.GUID} is used twice");
                        continue;
                    }
                    found[meta.GUID] = new Candidate
                    {
                        Type = type,
                        Meta = meta,
                        Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(),
                        Location = asm.Location
                    };
                }
            }

            var order = new List<Candidate>();
            var state = new Dictionary<string, int>();   // 1 = visiting, 2 = placed, 3 = skipped
            foreach (var guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid, found, state, order);

            foreach (var c in order)
            {
                Log.LogInfo($"Loading [{c.Meta.Name} {c.Meta.Version}]");
                var info = new PluginInfo { Metadata = c.Meta, Location = c.Location };
                PluginInfos[c.Meta.GUID] = info;
                try
                {
                    // Each plug-in gets its own GameObject here; BepInEx itself adds every plug-in
                    // component to one shared manager GameObject.
                    var go = new GameObject(c.Meta.Name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    info.Instance = (BaseUnityPlugin)go.AddComponent(c.Type);
                }
                catch (Exception e)
                {
                    Log.LogError($"Error loading [{c.Meta.Name} {c.Meta.Version}]: {e}");
                    if (info.Instance == null) PluginInfos.Remove(c.Meta.GUID);
                }
            }
        }

        private static bool Visit(string guid, Dictionary<string, Candidate> found, Dictionary<string, int> state, List<Candidate> order)
        {
            if (state.TryGetValue(guid, out int s)) return s == 2;
            var c = found[guid];
            state[guid] = 1;
            // Only presence is checked here: the MinimumVersion of a BepInDependency is ignored,
            // whereas BepInEx treats a dependency older than that version as missing.
            // BepInIncompatibility and BepInProcess are not checked either.
            foreach (var dep in c.Dependencies)
            {
                bool hard = (dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
                string d = dep.DependencyGUID;
                if (PluginInfos.ContainsKey(d)) continue;
                bool ok = false;
                if (found.ContainsKey(d))
                {
                    if (state.TryGetValue(d, out int ds) && ds == 1)
                        Log.LogWarning($"[{c.Meta.Name}] and {d} depend on each other");
                    else ok = Visit(d, found, state, order);
                }
                if (!ok && hard)
                {
                    Log.LogError($"Could not load [{c.Meta.Name} {c.Meta.Version}] because it needs {d}, which is missing or failed to load");
                    state[guid] = 3;
                    return false;
                }
            }
            state[guid] = 2;
            order.Add(c);
            return true;
        }

        private static IEnumerable<Type> TypesOf(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
            catch (Exception) { return new Type[0]; }
        }
    }
}
