using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace NomadTent
{
    [Serializable]
    public class SavedStandItem
    {
        public string PrefabName;
        public int Stack;
        public int Quality;
        public float Durability;
        public int Variant;
        public long CrafterID;
        public string CrafterName;
        public string CustomDataBase64;
        public Vector3 LocalPosition;
    }

    /// <summary>
    /// The defaults give a fresh state tier 1, an empty chest string and non-null lists.
    /// </summary>
    [Serializable]
    public class TentSaveState
    {
        public string TentGuid;
        public int Tier = 1;
        public string ChestBase64 = "";
        public List<SavedStandItem> StandItems = new List<SavedStandItem>();
        public Vector3 TerrainOrigin;
        public List<float> SavedHeights = new List<float>();
    }

    /// <summary>
    /// Prefab names the item to charge, and DisplayName is the text shown in the ward's hover list.
    /// </summary>
    public struct UpgradeRequirement
    {
        public string Prefab;
        public int Amount;
        public string DisplayName;

        public UpgradeRequirement(string prefab, int amount, string displayName)
        {
            Prefab = prefab;
            Amount = amount;
            DisplayName = displayName;
        }
    }

    public static class TentTierConfig
    {
        public const int MaxTier = 7;

        /// <summary>
        /// Returns the cost of going from currentTier to currentTier + 1. Tier 7 and any value
        /// outside 1..6 return an empty array, never null.
        /// </summary>
        public static UpgradeRequirement[] GetUpgradeCost(int currentTier)
        {
            switch (currentTier)
            {
                case 1: // Upgrade to Tier 2
                    return new UpgradeRequirement[]
                    {
                        new UpgradeRequirement("RoundLog", 10, "Core Wood"),
                        new UpgradeRequirement("Bronze", 6, "Bronze"),
                        new UpgradeRequirement("TrollHide", 4, "Troll Hide"),
                        new UpgradeRequirement("Thistle", 8, "Thistle"),
                        new UpgradeRequirement("GreydwarfEye", 6, "Greydwarf Eyes")
                    };
                case 2: // Upgrade to Tier 3
                    return new UpgradeRequirement[]
                    {
                        new UpgradeRequirement("FineWood", 10, "Fine Wood"),
                        new UpgradeRequirement("Iron", 10, "Iron"),
                        new UpgradeRequirement("ElderBark", 4, "Ancient Bark"),
                        new UpgradeRequirement("SurtlingCore", 2, "Surtling Core"),
                        new UpgradeRequirement("Entrails", 4, "Entrails")
                    };
                case 3: // Upgrade to Tier 4
                    return new UpgradeRequirement[]
                    {
                        new UpgradeRequirement("Silver", 8, "Silver"),
                        new UpgradeRequirement("BlackMetal", 8, "Black Metal"),
                        new UpgradeRequirement("LinenThread", 4, "Linen Thread"),
                        new UpgradeRequirement("Tar", 4, "Tar"),
                        new UpgradeRequirement("LoxPelt", 2, "Lox Pelt")
                    };
                case 4: // Upgrade to Tier 5
                    return new UpgradeRequirement[]
                    {
                        new UpgradeRequirement("BlackMarble", 10, "Black Marble"),
                        new UpgradeRequirement("YggdrasilWood", 5, "Yggdrasil Wood"),
                        new UpgradeRequirement("Carapace", 4, "Carapace"),
                        new UpgradeRequirement("ScaleHide", 2, "Scale Hide"),
                        new UpgradeRequirement("Sap", 2, "Sap")
                    };
                case 5: // Upgrade to Tier 6
                    return new UpgradeRequirement[]
                    {
                        new UpgradeRequirement("Eitr", 6, "Refined Eitr"),
                        new UpgradeRequirement("FlametalNew", 6, "Flametal"),
                        new UpgradeRequirement("Blackwood", 6, "Ashwood"),
                        new UpgradeRequirement("AskHide", 2, "Asksvin Pelt"),
                        new UpgradeRequirement("CelestialFeather", 2, "Celestial Feather")
                    };
                case 6: // Upgrade to Tier 7
                    return new UpgradeRequirement[]
                    {
                        new UpgradeRequirement("TimberWood", 6, "Timberwood"),
                        new UpgradeRequirement("Bloodgold", 4, "Bloodgold"),
                        new UpgradeRequirement("MooseHide", 2, "Moose Hide"),
                        new UpgradeRequirement("SealPelt", 2, "Seal Pelt"),
                        new UpgradeRequirement("Nornathread", 2, "Nornathread"),
                        new UpgradeRequirement("Frostcore", 2, "Frostcore")
                    };
                default:
                    return Array.Empty<UpgradeRequirement>();
            }
        }

        // Maps tent tiers to effective crafting station levels
        public static int GetEffectiveWorkbenchLevel(int tier)
        {
            // Anything at or below 1, including 0 or negative tiers, gives level 1.
            if (tier <= 1) return 1;
            if (tier == 2) return 2;
            if (tier == 3) return 3;
            return 4; // Tier 4, 5, 6, 7 => Workbench Level 4
        }

        public static int GetEffectiveForgeLevel(int tier)
        {
            // A level of 0 below tier 2 leaves the vanilla level unchanged, because callers take
            // the maximum.
            if (tier < 2) return 0;
            if (tier == 2) return 1;
            if (tier == 3) return 2;
            // The jump goes from 2 at tier 3 straight to 5 at tier 4, then to 7 from tier 5 on.
            if (tier == 4) return 5;
            return 7;
        }

        /// <summary>
        /// From tier 2 the level is tier minus 1, so tier 5 gives 4 and tier 7 gives 6.
        /// </summary>
        public static int GetEffectiveCauldronLevel(int tier)
        {
            if (tier < 2) return 0;
            if (tier == 2) return 1;
            if (tier == 3) return 2;
            if (tier == 4) return 3;
            if (tier == 5) return 4;
            if (tier == 6) return 5;
            return 6;
        }

        // Black forge levels start at Tier 5
        public static int GetEffectiveBlackForgeLevel(int tier)
        {
            // Returning 0 means the tent adds nothing to a black forge before tier 5.
            if (tier < 5) return 0;
            if (tier == 5) return 3;
            if (tier == 6) return 4;
            return 5; // Fully upgraded
        }

        // Galdr table levels start at Tier 6
        public static int GetEffectiveGaldrTableLevel(int tier)
        {
            // Returning 0 means the tent adds nothing to a galdr table before tier 6.
            if (tier < 6) return 0;
            if (tier == 6) return 3;
            return 4;
        }
    }

    [Serializable]
    public class SavedItemData
    {
        public string PrefabName;
        public string SharedName;
        public int Stack;
        public float Durability;
        public int Quality;
        public int Variant;
        public long CrafterID;
        public string CrafterName;
        /// <summary>
        /// CustomDataKeys and CustomDataValues are parallel lists, so the entry at index i in each
        /// forms one pair, and both must be kept the same length.
        /// </summary>
        public List<string> CustomDataKeys = new List<string>();
        public List<string> CustomDataValues = new List<string>();
    }

    [Serializable]
    public class SavedContainerData
    {
        public string LocalPosKey;
        public List<SavedItemData> Items = new List<SavedItemData>();
    }

    [Serializable]
    public class SavedStandData
    {
        public string LocalPosKey;
        public string StandKind;
        public int SlotIndex;
        /// <summary>
        /// Rotation is stored as whole numbers per axis.
        /// </summary>
        public int RotX;
        public int RotY;
        public int RotZ;
        public SavedItemData Item;
    }

    /// <summary>
    /// Tier defaults to 1 and both lists start empty, so a fresh instance can be iterated without
    /// null checks.
    /// </summary>
    [Serializable]
    public class TentSaveData
    {
        public string TentGuid;
        public int Tier = 1;
        public List<SavedContainerData> Containers = new List<SavedContainerData>();
        public List<SavedStandData> Stands = new List<SavedStandData>();
    }
}
