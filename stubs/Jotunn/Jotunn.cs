// Stand-in for Jotunn, the modding library, not its code: its plug-in id, the network
// compatibility attribute, and the item and recipe configs.
using System;
using BepInEx;
using UnityEngine;

namespace Jotunn
{
    /// <summary>
    /// Jotunn is a plug-in too; its managers start fresh when it loads.
    /// </summary>
    [BepInPlugin(ModGuid, "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        private void Awake()
        {
            Managers.PrefabManager.Instance = new Managers.PrefabManager();
            Managers.ItemManager.Instance = new Managers.ItemManager();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Minor
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
        }
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; }
        public int Amount { get; }
        public int AmountPerLevel { get; }
        public bool Recover { get; }
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public int MinStationLevel = 1;
        public int Amount = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
        public Sprite Icon;
    }
}
