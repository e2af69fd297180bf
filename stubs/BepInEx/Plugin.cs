// Stand-in for BepInEx, the game's mod loader, not its code: plug-in attributes, the base class
// that gives each plug-in its config file and log, and Harmony's UnpatchSelf.
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(info);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class HarmonyExtensions
    {
        /// <summary>
        /// Removes every patch made under this instance's id.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_name;

        public ManualLogSource(string name) => m_name = name;

        /// <summary>
        /// Log lines go only to standard output here, unlike BepInEx, which hands them to its
        /// listeners, such as the console and the log file.
        /// </summary>
        public void LogInfo(object data) => System.Console.WriteLine($"[Info   :{m_name}] {data}");
        public void LogWarning(object data) => System.Console.WriteLine($"[Warning:{m_name}] {data}");
        public void LogError(object data) => System.Console.WriteLine($"[Error  :{m_name}] {data}");
    }
}
