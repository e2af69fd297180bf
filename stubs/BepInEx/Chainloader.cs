// Stand-in for BepInEx, the game's mod loader, not its code: at the game's start it puts the
// plug-in classes of the given assemblies on one GameObject, each after the plug-ins it needs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, BaseUnityPlugin> PluginInfos = new Dictionary<string, BaseUnityPlugin>();

        /// <summary>
        /// A plug-in whose hard dependency is not loaded is left out, with an error.
        /// </summary>
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            PluginInfos.Clear();
            var manager = new GameObject("BepInEx_Manager");
            List<Type> pending = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin))).ToList();
            while (pending.Count > 0)
            {
                Type next = pending.FirstOrDefault(t => HardDependencies(t).All(PluginInfos.ContainsKey)) ?? pending[0];
                pending.Remove(next);
                string guid = next.GetCustomAttribute<BepInPlugin>().GUID;
                string missing = HardDependencies(next).FirstOrDefault(d => !PluginInfos.ContainsKey(d));
                if (missing != null)
                {
                    System.Console.WriteLine($"[Error  :BepInEx] {guid} needs {missing}, which is not loaded; skipped.");
                    continue;
                }
                PluginInfos[guid] = (BaseUnityPlugin)manager.AddComponent(next);
            }
        }

        private static IEnumerable<string> HardDependencies(Type plugin) => plugin.GetCustomAttributes<BepInDependency>()
            .Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency).Select(d => d.DependencyGUID);
    }
}
