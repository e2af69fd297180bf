/*
 * Holds the tent's data types and its whole life cycle. A kit item carries a serialized
 * TentSaveData in its custom data. DeployTentFromKit reads it, levels the ground, clears trees and
 * rocks, and spawns each blueprint piece with tent GUID, tier, owner and local-position key
 * written to its ZDOs, then refills containers and queues stand contents by matching those keys.
 * Upgrade and pack-up both snapshot and destroy the pieces through CollectAndDestroyTentPieces;
 * upgrade respawns the next tier in place, while pack-up writes the snapshot into a fresh kit.
 * Static dictionaries cache recent payloads, each owner's active tent and stand contents per
 * controller for the running process.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using BepInEx;
using HarmonyLib;
using System.Globalization;
using System.Linq;
using System.Text;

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
    /// FindUpgradeItemPrefab looks up Prefab first. DisplayName appears in hover text and messages
    /// and also serves as the fallback name when the prefab lookup fails.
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
        /// <summary>
        /// Tier values read from ZDOs or payloads are clamped to 1..MaxTier throughout, and each
        /// tier loads its own NomadTent_T{tier}.blueprint.
        /// </summary>
        public const int MaxTier = 7;

        /// <summary>
        /// Takes the current tier and returns the cost of reaching the next one. Tier 7, or any
        /// value outside 1..6, gets an empty array.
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
            // Workbench: tiers 1, 2 and 3 give levels 1, 2 and 3, and every tier from 4 up gives
            // level 4.
            if (tier <= 1) return 1;
            if (tier == 2) return 2;
            if (tier == 3) return 3;
            return 4; // Tier 4, 5, 6, 7 => Workbench Level 4
        }

        public static int GetEffectiveForgeLevel(int tier)
        {
            // Forge: below tier 2 the value is 0, which leaves the vanilla level in place under
            // Mathf.Max. Tiers 2, 3 and 4 give levels 1, 2 and 5, and tier 5 and up give level 7.
            if (tier < 2) return 0;
            if (tier == 2) return 1;
            if (tier == 3) return 2;
            if (tier == 4) return 5;
            return 7;
        }

        public static int GetEffectiveCauldronLevel(int tier)
        {
            // Cauldron: 0 below tier 2, then tiers 2 to 6 give levels 1 to 5, and tier 7 gives
            // level 6.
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
            // Black forge: 0 below tier 5, then tiers 5, 6 and 7 give levels 3, 4 and 5.
            if (tier < 5) return 0;
            if (tier == 5) return 3;
            if (tier == 6) return 4;
            return 5; // Fully upgraded
        }

        // Galdr table levels start at Tier 6
        public static int GetEffectiveGaldrTableLevel(int tier)
        {
            // Galdr table: 0 below tier 6, then level 3 at tier 6 and level 4 at tier 7.
            if (tier < 6) return 0;
            if (tier == 6) return 3;
            return 4;
        }
    }

    [Serializable]
    public class SavedItemData
    {
        /// <summary>
        /// Filled by SerializeItem from a live ItemData and turned back into one by
        /// BuildItemDataFromSaved. Custom data is kept as two parallel lists that are paired by
        /// index.
        /// </summary>
        public string PrefabName;
        public string SharedName;
        public int Stack;
        public float Durability;
        public int Quality;
        public int Variant;
        public long CrafterID;
        public string CrafterName;
        public List<string> CustomDataKeys = new List<string>();
        public List<string> CustomDataValues = new List<string>();
    }

    [Serializable]
    public class SavedContainerData
    {
        /// <summary>
        /// Holds the FormatPosKey string of the blueprint piece the container came from.
        /// RestoreAllContainers matches on it first.
        /// </summary>
        public string LocalPosKey;
        public List<SavedItemData> Items = new List<SavedItemData>();
    }

    [Serializable]
    public class SavedStandData
    {
        public string LocalPosKey;
        /// <summary>
        /// "ArmorStand" marks an armor stand, and any other value is treated as an item stand when
        /// matching controllers.
        /// </summary>
        public string StandKind;
        public int SlotIndex;
        public int RotX;
        public int RotY;
        public int RotZ;
        public SavedItemData Item;
    }

    [Serializable]
    public class TentSaveData
    {
        public string TentGuid;
        public int Tier = 1;
        /// <summary>
        /// Containers and Stands are what a packed kit carries between deployments, next to the
        /// GUID and tier.
        /// </summary>
        public List<SavedContainerData> Containers = new List<SavedContainerData>();
        public List<SavedStandData> Stands = new List<SavedStandData>();
    }

    public static class TentManager
    {
        public const string KitPrefabName = "NomadTentKit";
        /// <summary>
        /// The blueprint is turned -70 degrees about the vertical axis relative to the player's
        /// facing direction.
        /// </summary>
        private const float DoorYawOffset = -70.0f;
        /// <summary>
        /// On deploy, this radius is used for levelling, for clearing obstacles and for the ward
        /// access check. Upgrade and pack-up add 0.25 m per tier.
        /// </summary>
        private const float FootprintRadius = 6.0f;
        /// <summary>
        /// The tent anchor is placed 7.5 m in front of the player. The left nudge is 0, so it has
        /// no effect.
        /// </summary>
        private const float DeployForwardDistance = 7.5f;
        private const float LeftNudgeDistance = 0.0f;

        /// <summary>
        /// Stable hashes give every client the same integer keys. SpawnTentStructure writes all
        /// five keys to each ZNetView of each spawned piece.
        /// </summary>
        public static readonly int KeyTentGuid = "NomadTent_Guid".GetStableHashCode();
        public static readonly int KeyTentTier = "NomadTent_Tier".GetStableHashCode();
        public static readonly int KeyTentOwnerId = "NomadTent_OwnerId".GetStableHashCode();
        public static readonly int KeyTentOwnerName = "NomadTent_OwnerName".GetStableHashCode();
        public static readonly int KeyTentLocalPos = "NomadTent_LocalPos".GetStableHashCode();

        /// <summary>
        /// Payloads keyed by tent GUID, kept in memory only and lost when the process restarts.
        /// </summary>
        private static readonly Dictionary<string, string> RecentSavesByGuid = new Dictionary<string, string>();
        /// <summary>
        /// The payload most recently written to a kit in this process, used by ReadSaveDataFromItem
        /// as a last resort.
        /// </summary>
        private static string LastPackedSavePayload = "";
        /// <summary>
        /// Last known tent GUID per owner ID. It is set on deploy, upgrade and discovery, and
        /// cleared on pack-up.
        /// </summary>
        private static readonly Dictionary<long, string> KnownActiveTentByOwner = new Dictionary<long, string>();
        /// <summary>
        /// For each stand controller, a copy of the item shown in each slot. Entries are removed
        /// when the tent is collected.
        /// </summary>
        private static readonly Dictionary<DisplayOnlyStandController, Dictionary<int, SavedItemData>> TrackedDisplayItems =
            new Dictionary<DisplayOnlyStandController, Dictionary<int, SavedItemData>>();
        /// <summary>
        /// Saved stand contents waiting for their controller. Entries are handed out, and removed,
        /// by ConsumePendingStandRestoresFor.
        /// </summary>
        private static readonly Dictionary<DisplayOnlyStandController, List<SavedStandData>> PendingRestoresByController =
            new Dictionary<DisplayOnlyStandController, List<SavedStandData>>();

        /// <summary>
        /// Tries identities in order: the given player's ID, the local player's ID, the profile ID,
        /// then the network session ID. It returns 0 when all of them are 0.
        /// </summary>
        public static long ResolvePlayerId(Player player)
        {
            if (player != null)
            {
                long playerId = player.GetPlayerID();
                if (playerId != 0L)
                {
                    return playerId;
                }
            }

            if (Player.m_localPlayer != null && Player.m_localPlayer != player)
            {
                long localPlayerId = Player.m_localPlayer.GetPlayerID();
                if (localPlayerId != 0L)
                {
                    return localPlayerId;
                }
            }

            long profileId = Game.instance?.GetPlayerProfile()?.GetPlayerID() ?? 0L;
            if (profileId != 0L)
            {
                return profileId;
            }

            if (ZDOMan.instance != null)
            {
                try
                {
                    // GetSessionID is called through reflection. A missing method yields null and
                    // any exception is ignored, so the result falls through to 0.
                    var sessionMethod = typeof(ZDOMan).GetMethod("GetSessionID", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                    object result = sessionMethod?.Invoke(ZDOMan.instance, null);
                    if (result is long sessionId && sessionId != 0L)
                    {
                        return sessionId;
                    }
                }
                catch
                {
                }
            }

            // A result of 0 means no identity. DeployTentFromKit and TryPackUpNearestOwnedTent
            // refuse to act on it.
            return 0L;
        }

        public static string ResolvePlayerName(Player player)
        {
            if (player == null)
            {
                return "Player";
            }

            string name = player.GetPlayerName();
            // Blank names become "Player", and other names are trimmed.
            return string.IsNullOrWhiteSpace(name) ? "Player" : name.Trim();
        }

        private static bool IsKitItem(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }

            string prefabName = ResolveItemPrefabName(item);
            if (string.Equals(prefabName, KitPrefabName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (item.m_dropPrefab != null && string.Equals(item.m_dropPrefab.name, KitPrefabName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The last test matches "NomadTentKit" anywhere in the shared name, ignoring case.
            return (item.m_shared?.m_name ?? "").IndexOf(KitPrefabName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool PlayerHasKitInInventory(Player player)
        {
            if (player == null)
            {
                return false;
            }

            Inventory inv = player.GetInventory();
            if (inv == null)
            {
                return false;
            }

            foreach (var item in inv.GetAllItems())
            {
                // Only stacks above zero count as holding a kit.
                if (IsKitItem(item) && item.m_stack > 0)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool PlayerHasActiveTent(long playerId, out string activeGuid)
        {
            activeGuid = "";
            if (playerId == 0L)
            {
                return false;
            }

            // The first pass covers only loaded scene objects. Any piece of a tent owned by
            // playerId counts as a match.
            ZNetView[] views = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None);
            foreach (var view in views)
            {
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                if (zdo == null) continue;

                string guid = zdo.GetString(KeyTentGuid, "");
                if (string.IsNullOrEmpty(guid)) continue;

                long ownerId = zdo.GetLong(KeyTentOwnerId, 0L);
                if (ownerId == playerId)
                {
                    activeGuid = guid;
                    KnownActiveTentByOwner[playerId] = guid;
                    return true;
                }
            }

            if (ZDOMan.instance != null)
            {
                // The full ZDO scan through reflection runs only without ZNet or on the server.
                // Any exception there is swallowed and the search moves on to the cache.
                if (ZNet.instance == null || ZNet.instance.IsServer())
                {
                    try
                    {
                        var method = typeof(ZDOMan).GetMethod("GetAllZDOs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                        System.Collections.IEnumerable zdos = method?.Invoke(ZDOMan.instance, null) as System.Collections.IEnumerable;
                        if (zdos != null)
                        {
                            foreach (object zdoObj in zdos)
                            {
                                ZDO zdo = zdoObj as ZDO;
                                if (zdo == null || !zdo.IsValid()) continue;
                                
                                string guid = zdo.GetString(KeyTentGuid, "");
                                if (string.IsNullOrEmpty(guid)) continue;

                                long ownerId = zdo.GetLong(KeyTentOwnerId, 0L);
                                if (ownerId == playerId)
                                {
                                    activeGuid = guid;
                                    KnownActiveTentByOwner[playerId] = guid;
                                    return true;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // A cached GUID counts only while some loaded object still carries it, so a stale
            // cache entry alone never reports a tent.
            if (KnownActiveTentByOwner.TryGetValue(playerId, out string cachedGuid) && !string.IsNullOrEmpty(cachedGuid))
            {
                bool stillExists = views.Any(v => v != null && v.IsValid() && v.GetZDO().GetString(KeyTentGuid, "") == cachedGuid);
                if (stillExists)
                {
                    activeGuid = cachedGuid;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fails with a reason when the player is null, already carries a kit, or already owns a
        /// pitched tent. On success the reason is empty.
        /// </summary>
        public static bool CanCraftOrAcquireKit(Player player, out string reason)
        {
            reason = "";
            if (player == null)
            {
                reason = "Player not found.";
                return false;
            }

            if (PlayerHasKitInInventory(player))
            {
                reason = "You already have a Nomad Tent Kit.";
                return false;
            }

            long playerId = ResolvePlayerId(player);
            if (PlayerHasActiveTent(playerId, out _))
            {
                reason = "You already have a pitched Nomad Tent. Pack it up first.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Searches the object's parents first, then its children, including inactive ones. The
        /// first valid ZNetView with a tent GUID supplies the GUID, owner ID and owner name.
        /// </summary>
        public static bool TryGetTentOwnership(GameObject go, out string tentGuid, out long ownerId, out string ownerName)
        {
            tentGuid = "";
            ownerId = 0L;
            ownerName = "";

            if (go == null)
            {
                return false;
            }

            // First try from parents
            ZNetView[] parentViews = go.GetComponentsInParent<ZNetView>(true);
            foreach (var view in parentViews)
            {
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                string guid = zdo.GetString(KeyTentGuid, "");
                if (!string.IsNullOrEmpty(guid))
                {
                    tentGuid = guid;
                    ownerId = zdo.GetLong(KeyTentOwnerId, 0L);
                    ownerName = zdo.GetString(KeyTentOwnerName, "the owner");
                    return true;
                }
            }

            // Then from children
            ZNetView[] childViews = go.GetComponentsInChildren<ZNetView>(true);
            foreach (var view in childViews)
            {
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                string guid = zdo.GetString(KeyTentGuid, "");
                if (!string.IsNullOrEmpty(guid))
                {
                    tentGuid = guid;
                    ownerId = zdo.GetLong(KeyTentOwnerId, 0L);
                    ownerName = zdo.GetString(KeyTentOwnerName, "the owner");
                    return true;
                }
            }

            return false;
        }

        public static bool TryHandleBedOwnershipBlock(Bed bed, Humanoid user, bool isSpawnClaim)
        {
            if (bed == null)
            {
                return false;
            }

            Player player = user as Player;
            if (player == null)
            {
                return false;
            }

            if (!TryGetTentOwnership(bed.gameObject, out _, out long ownerId, out string ownerName))
            {
                return false;
            }

            long playerId = ResolvePlayerId(player);
            // An owner ID of 0 blocks every player, because no resolved ID matches it.
            if (ownerId == 0L || playerId != ownerId)
            {
                string ownerDisplay = string.IsNullOrWhiteSpace(ownerName) ? "another player" : ownerName;
                string action = isSpawnClaim ? "claim this bed" : "use this bed";
                player.Message(MessageHud.MessageType.Center, "Only " + ownerDisplay + " can " + action + ".");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true for a null ward or player, and for a ward that is not part of a tent. For a
        /// tent ward, ownerName is filled even when access is granted.
        /// </summary>
        public static bool CanPlayerControlTentWard(PrivateArea ward, Player player, out string ownerName)
        {
            ownerName = "";
            if (ward == null || player == null)
            {
                return true;
            }

            if (!TryGetTentOwnership(ward.gameObject, out _, out long ownerId, out string tentOwnerName))
            {
                return true;
            }

            ownerName = string.IsNullOrWhiteSpace(tentOwnerName) ? "another player" : tentOwnerName;
            long playerId = ResolvePlayerId(player);
            return ownerId != 0L && playerId == ownerId;
        }

        public static void RegisterDisplayedStandEntry(DisplayOnlyStandController controller, int slotIndex, SavedItemData itemData)
        {
            if (controller == null || itemData == null)
            {
                return;
            }

            if (!TrackedDisplayItems.TryGetValue(controller, out var byIndex))
            {
                byIndex = new Dictionary<int, SavedItemData>();
                TrackedDisplayItems[controller] = byIndex;
            }

            // A new record is stored, so later edits to itemData do not change it. Stack is 1,
            // durability 100 and quality at least 1, and custom data is not kept.
            byIndex[slotIndex] = new SavedItemData
            {
                PrefabName = itemData.PrefabName,
                SharedName = itemData.SharedName,
                Stack = 1,
                Durability = 100f,
                Quality = Mathf.Max(1, itemData.Quality),
                Variant = itemData.Variant,
                CrafterID = itemData.CrafterID,
                CrafterName = itemData.CrafterName ?? ""
            };
        }

        public static SavedItemData GetTrackedStandItem(DisplayOnlyStandController controller, int slotIndex)
        {
            if (controller == null)
            {
                return null;
            }

            if (TrackedDisplayItems.TryGetValue(controller, out var byIndex) &&
                byIndex.TryGetValue(slotIndex, out var item))
            {
                return item;
            }

            return null;
        }

        /// <summary>
        /// Returns a copy of the queued list and removes the entry, so each queued restore is
        /// handed out once. An unknown or null controller gets an empty list.
        /// </summary>
        public static List<SavedStandData> ConsumePendingStandRestoresFor(DisplayOnlyStandController controller)
        {
            var result = new List<SavedStandData>();
            if (controller == null)
            {
                return result;
            }

            if (PendingRestoresByController.TryGetValue(controller, out var stands))
            {
                result.AddRange(stands);
                PendingRestoresByController.Remove(controller);
            }

            return result;
        }

        public static bool IsTentPieceGameObject(GameObject go)
        {
            return TryGetTentOwnership(go, out _, out _, out _);
        }

        /// <summary>
        /// Order: identity and single-tent checks, placement maths, the nearby tent and ward check,
        /// terrain and obstacle work, spawn, and only after a successful spawn the cache update and
        /// kit removal. Every early return leaves the kit in the inventory.
        /// </summary>
        public static bool DeployTentFromKit(Player player, ItemDrop.ItemData kitItem)
        {
            if (player == null || kitItem == null || ZNetScene.instance == null)
            {
                return false;
            }

            long playerId = ResolvePlayerId(player);
            if (playerId == 0L)
            {
                player.Message(MessageHud.MessageType.Center, "Unable to verify player identity for tent placement.");
                return false;
            }

            if (PlayerHasActiveTent(playerId, out _))
            {
                player.Message(MessageHud.MessageType.Center, "You already have a pitched Nomad Tent. Pack it up first.");
                return false;
            }

            float radius = Plugin.TentRadius.Value;
            Vector3 forward = player.transform.forward;
            // Directions are flattened to the horizontal plane. If one is nearly vertical, it
            // falls back to the world axis so Normalize gets a usable vector.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.001f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();

            Vector3 right = player.transform.right;
            right.y = 0f;
            if (right.sqrMagnitude < 0.001f)
            {
                right = Vector3.right;
            }
            right.Normalize();

            TentSaveData saveData = ReadSaveDataFromItem(kitItem);
            if (string.IsNullOrEmpty(saveData.TentGuid))
            {
                // A kit without saved data gets a new GUID, formatted as 32 hex digits with no
                // hyphens.
                saveData.TentGuid = Guid.NewGuid().ToString("N");
            }
            saveData.Tier = Mathf.Clamp(saveData.Tier, 1, TentTierConfig.MaxTier);

            // The blueprint faces the player's direction, then turns by DoorYawOffset.
            Quaternion rotation = Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(0f, DoorYawOffset, 0f);

            Vector3 centerOffset = GetBlueprintHorizontalCenterOffset(saveData.Tier);
            // For example, a player at (100, 30, 50) facing +Z puts the anchor at (100, 30, 57.5).
            Vector3 baseOrigin = player.transform.position + forward * DeployForwardDistance - right * LeftNudgeDistance;
            float spawnHeight = player.transform.position.y;
            if (ZoneSystem.instance != null)
            {
                float waterLevel = ZoneSystem.instance.m_waterLevel;
                // If the player stands below the water level plus 0.35 m, the tent is raised. For
                // example, a player at y 29.9 with water at 30 gives a spawn height of 30.35.
                if (spawnHeight < waterLevel + 0.35f)
                {
                    spawnHeight = waterLevel + 0.35f;
                }
            }
            baseOrigin.y = spawnHeight;
            // The blueprint's floor centre, rotated like the tent, is where levelling, clearing
            // and the blocking checks are centred.
            Vector3 geometricCenter = baseOrigin + (rotation * centerOffset);
            geometricCenter.y = spawnHeight;

            // The blocking check runs before any terrain is changed. If it blocks, it has already
            // shown its message and nothing is modified.
            if (IsBlockedByWardOrExistingTent(player, geometricCenter, radius))
            {
                return false;
            }

            RaiseAndFlattenTerrain(geometricCenter, FootprintRadius, saveData.TentGuid);
            ClearNaturalObstacles(geometricCenter, FootprintRadius);

            bool spawned = SpawnTentStructure(player, baseOrigin, rotation, saveData);
            if (!spawned)
            {
                player.Message(MessageHud.MessageType.Center, "Failed to pitch Nomad Tent.");
                return false;
            }

            KnownActiveTentByOwner[playerId] = saveData.TentGuid;
            ConsumeKitItem(player, kitItem);
            player.Message(MessageHud.MessageType.Center, string.Format("Nomad Tent (Tier {0}) pitched!", saveData.Tier));
            return true;
        }

        private static void ConsumeKitItem(Player player, ItemDrop.ItemData kitItem)
        {
            if (player == null || kitItem == null)
            {
                return;
            }

            Inventory inv = player.GetInventory();
            if (inv == null)
            {
                return;
            }

            // Exactly one unit of this kit item is removed, after the tent has spawned.
            inv.RemoveItem(kitItem, 1);
        }

        /// <summary>
        /// Returns the XZ midpoint of the blueprint's bounding box, using only pieces at height
        /// 1.25 or lower when there are any. For example, floors spanning x -2..4 and z 0..6 give
        /// (1, 0, 3). It falls back to all pieces, and returns zero when no blueprint loads.
        /// </summary>
        private static Vector3 GetBlueprintHorizontalCenterOffset(int tier)
        {
            string text = Plugin.LoadBlueprintText(tier);
            if (string.IsNullOrEmpty(text))
            {
                return Vector3.zero;
            }

            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            int floorCount = 0;

            float minXAll = float.MaxValue;
            float maxXAll = float.MinValue;
            float minZAll = float.MaxValue;
            float maxZAll = float.MinValue;
            int allCount = 0;

            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
                    continue;

                // A blueprint line holds semicolon-separated fields: the prefab name, then a field
                // not read here, then x, y and z at indices 2 to 4.
                string[] parts = line.Split(';');
                if (parts.Length < 5)
                    continue;

                float x = ParseFloat(parts[2]);
                float y = ParseFloat(parts[3]);
                float z = ParseFloat(parts[4]);

                if (x < minXAll) minXAll = x;
                if (x > maxXAll) maxXAll = x;
                if (z < minZAll) minZAll = z;
                if (z > maxZAll) maxZAll = z;
                allCount++;

                // Only pieces at height 1.25 or lower are treated as floor or foundation for the
                // centre.
                if (y <= 1.25f) // only use structural floors/foundations
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (z < minZ) minZ = z;
                    if (z > maxZ) maxZ = z;
                    floorCount++;
                }
            }

            if (floorCount > 0)
            {
                return new Vector3((minX + maxX) * 0.5f, 0f, (minZ + maxZ) * 0.5f);
            }

            if (allCount > 0)
            {
                return new Vector3((minXAll + maxXAll) * 0.5f, 0f, (minZAll + maxZAll) * 0.5f);
            }

            return Vector3.zero;
        }

        private static bool IsBlockedByWardOrExistingTent(Player player, Vector3 center, float radius)
        {
            ZNetView[] views = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None);
            foreach (var view in views)
            {
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                if (zdo == null) continue;

                string guid = zdo.GetString(KeyTentGuid, "");
                if (string.IsNullOrEmpty(guid)) continue;

                // Any loaded object tagged with a tent GUID closer than 9 m blocks the spot,
                // whether it is a wall, a chest or the ward.
                if (Vector3.Distance(center, view.transform.position) < 9f)
                {
                    player.Message(MessageHud.MessageType.Center, "Too close to another pitched Nomad Tent.");
                    return true;
                }
            }

            // The ward check uses FootprintRadius, not the configured TentRadius.
            bool wardBlocked = !PrivateArea.CheckAccess(center, FootprintRadius, true, true);
            if (wardBlocked)
            {
                player.Message(MessageHud.MessageType.Center, "Blocked by a nearby Ward.");
                return true;
            }

            return false;
        }

        public static void RaiseAndFlattenTerrain(Vector3 center, float radius, string tentGuid = "")
        {
            try
            {
                // The name carries the tent GUID, so levelling the same tent again replaces its
                // modifier instead of stacking a second one.
                string goName = string.IsNullOrEmpty(tentGuid) ? "NomadTent_TerrainModifier" : "NomadTent_TerrainModifier_" + tentGuid;
                GameObject tmod = GameObject.Find(goName);
                if (tmod != null)
                {
                    // Unity destroys the object at the end of the frame, so for the rest of this
                    // frame the old modifier still exists next to the new one.
                    UnityEngine.Object.Destroy(tmod);
                }

                GameObject go = new GameObject(goName);
                go.transform.position = center;
                TerrainModifier terrain = go.AddComponent<TerrainModifier>();
                terrain.m_level = true;
                terrain.m_levelRadius = radius;
                terrain.m_levelOffset = 0f;
                terrain.m_smooth = true;
                // With a radius of 6 m, ground is levelled over 6 m, smoothed over 8 m and painted
                // as dirt over 6 m.
                terrain.m_smoothRadius = radius + 2f;
                terrain.m_smoothPower = 0.85f;
                terrain.m_paintCleared = true;
                terrain.m_paintType = TerrainModifier.PaintType.Dirt;
                terrain.m_paintRadius = radius;
                terrain.m_playerModifiction = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Terrain leveling warning: " + ex.Message);
            }
        }
        
        public static void RestoreTerrain(Vector3 center, float radius, string tentGuid = "")
        {
            try
            {
                if (!string.IsNullOrEmpty(tentGuid))
                {
                    // Only the GUID-named modifier is removed. Without a GUID, this method only
                    // resets grass.
                    GameObject tmod = GameObject.Find("NomadTent_TerrainModifier_" + tentGuid);
                    if (tmod != null)
                    {
                        UnityEngine.Object.Destroy(tmod);
                    }
                }

                if (ClutterSystem.instance != null)
                {
                    // Grass is reset 1 m beyond the radius.
                    ClutterSystem.instance.ResetGrass(center, radius + 1f);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Terrain restore warning: " + ex.Message);
            }
        }

        private static void ClearNaturalObstacles(Vector3 center, float radius)
        {
            // Every collider within the radius is examined. Trees, logs and free-standing
            // destructibles are removed, and everything else stays.
            Collider[] colliders = Physics.OverlapSphere(center, radius);
            foreach (var col in colliders)
            {
                if (col == null) continue;

                TreeBase tree = col.GetComponentInParent<TreeBase>();
                if (tree != null)
                {
                    ZNetView znv = tree.GetComponent<ZNetView>();
                    if (znv != null && znv.IsValid())
                    {
                        // The local client claims ownership before calling Destroy on the
                        // networked object.
                        znv.ClaimOwnership();
                        znv.Destroy();
                    }
                    continue;
                }

                TreeLog log = col.GetComponentInParent<TreeLog>();
                if (log != null)
                {
                    ZNetView znv = log.GetComponent<ZNetView>();
                    if (znv != null && znv.IsValid())
                    {
                        znv.ClaimOwnership();
                        znv.Destroy();
                    }
                    continue;
                }

                Destructible dest = col.GetComponentInParent<Destructible>();
                // Destructibles belonging to a built piece or to a character are skipped, so
                // buildings and creatures are never cleared.
                if (dest != null && dest.GetComponentInParent<Piece>() == null && dest.GetComponentInParent<Character>() == null)
                {
                    ZNetView znv = dest.GetComponent<ZNetView>();
                    if (znv != null && znv.IsValid())
                    {
                        znv.ClaimOwnership();
                        znv.Destroy();
                    }
                }
            }
        }

        private static DisplayOnlyStandController EnsureDisplayStandController(GameObject hostGo, string posKey, bool isArmorStand)
        {
            if (hostGo == null)
            {
                return null;
            }

            // An existing controller on the object itself, then its children, then its parents, is
            // reused. A new one is added only when none is found.
            DisplayOnlyStandController controller =
                hostGo.GetComponent<DisplayOnlyStandController>() ??
                hostGo.GetComponentInChildren<DisplayOnlyStandController>(true) ??
                hostGo.GetComponentInParent<DisplayOnlyStandController>();

            if (controller == null)
            {
                controller = hostGo.AddComponent<DisplayOnlyStandController>();
            }

            if (!string.IsNullOrEmpty(posKey))
            {
                controller.LocalPosKey = posKey;
            }

            controller.IsArmorStand = isArmorStand;
            // Sockets are captured while the vanilla stand components are still untouched, and
            // only then are those components neutralised.
            controller.CaptureStandSocketsFromVanillaComponents();
            controller.NeutralizeVanillaStandComponents();
            return controller;
        }

        private static void AssignTentOwnerToBed(Bed bed, long ownerId, string ownerName)
        {
            if (bed == null || ownerId == 0L)
            {
                return;
            }

            ZNetView znv = bed.GetComponent<ZNetView>() ?? bed.GetComponentInParent<ZNetView>();
            if (znv != null && znv.IsValid())
            {
                znv.ClaimOwnership();
                // The owner is written into the bed's ZDO first. Then a SetOwner(long, string)
                // method, if the bed has one, is invoked by reflection, and any exception from it
                // is ignored.
                znv.GetZDO().Set(ZDOVars.s_owner, ownerId);
                znv.GetZDO().Set(ZDOVars.s_ownerName, ownerName ?? "");
            }

            try
            {
                var setOwnerMethod = typeof(Bed).GetMethod(
                    "SetOwner",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                    null,
                    new[] { typeof(long), typeof(string) },
                    null
                );
                setOwnerMethod?.Invoke(bed, new object[] { ownerId, ownerName ?? "" });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Spawns every blueprint line for the tier at the anchor. It tags each ZNetView, sets up
        /// wards, beds, containers and stands, and then restores saved contents. It returns false
        /// only when the blueprint text is missing; lines with unknown prefabs are skipped.
        /// </summary>
        private static bool SpawnTentStructure(Player player, Vector3 anchorPos, Quaternion anchorRot, TentSaveData saveData)
        {
            string text = Plugin.LoadBlueprintText(saveData.Tier);
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            long playerId = ResolvePlayerId(player);
            string playerName = ResolvePlayerName(player);

            var spawnedContainers = new List<KeyValuePair<string, Container>>();
            var spawnedStandControllers = new List<KeyValuePair<string, DisplayOnlyStandController>>();

            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
                    continue;

                string[] parts = line.Split(';');
                // Lines need nine fields: prefab name, one field not read here, position x, y and
                // z, then rotation x, y, z and w.
                if (parts.Length < 9)
                    continue;

                string prefabName = parts[0].Trim();
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("Blueprint prefab '" + prefabName + "' not found in ZNetScene; skipping.");
                    continue;
                }

                Vector3 localPos = new Vector3(ParseFloat(parts[2]), ParseFloat(parts[3]), ParseFloat(parts[4]));
                Quaternion localRot = new Quaternion(ParseFloat(parts[5]), ParseFloat(parts[6]), ParseFloat(parts[7]), ParseFloat(parts[8]));

                // Local coordinates are turned by the anchor rotation. For example, with the
                // anchor turned 90 degrees about the vertical axis, a local position of (2, 0, 0)
                // lands 2 m along world -Z from the anchor.
                Vector3 worldPos = anchorPos + (anchorRot * localPos);
                Quaternion worldRot = anchorRot * localRot;

                GameObject go = UnityEngine.Object.Instantiate(prefab, worldPos, worldRot);
                // The key comes from the blueprint's local position, not the world position. Saved
                // contents can therefore find the same spot after a move or upgrade, provided the
                // next tier has a piece at that local position.
                string posKey = FormatPosKey(localPos);

                ZNetView[] views = go.GetComponentsInChildren<ZNetView>(true);
                foreach (var view in views)
                {
                    if (view == null || !view.IsValid()) continue;
                    // Ownership is claimed before the tent keys are written to each ZDO.
                    view.ClaimOwnership();
                    ZDO zdo = view.GetZDO();
                    zdo.Set(KeyTentGuid, saveData.TentGuid);
                    zdo.Set(KeyTentTier, saveData.Tier);
                    zdo.Set(KeyTentOwnerId, playerId);
                    zdo.Set(KeyTentOwnerName, playerName);
                    zdo.Set(KeyTentLocalPos, posKey);
                }

                ZNetView rootViewForWard = go.GetComponent<ZNetView>();
                if (rootViewForWard != null && rootViewForWard.IsValid())
                {
                    PrivateArea pa = go.GetComponent<PrivateArea>();
                    if (pa != null)
                    {
                        // A tent ward covers the configured TentRadius and is switched on as it
                        // spawns.
                        pa.m_radius = Plugin.TentRadius.Value;
                        rootViewForWard.GetZDO().Set(ZDOVars.s_enabled, true);
                    }
                }

                foreach (Bed bed in go.GetComponentsInChildren<Bed>(true))
                {
                    AssignTentOwnerToBed(bed, playerId, playerName);
                }

                // Only the first container found in each spawned object is recorded for restoring.
                Container container = go.GetComponentInChildren<Container>();
                if (container != null)
                {
                    spawnedContainers.Add(new KeyValuePair<string, Container>(posKey, container));
                }

                foreach (ItemStand stand in go.GetComponentsInChildren<ItemStand>(true))
                {
                    DisplayOnlyStandController handoff = EnsureDisplayStandController(stand.gameObject, posKey, false);
                    if (handoff != null)
                    {
                        spawnedStandControllers.Add(new KeyValuePair<string, DisplayOnlyStandController>(posKey, handoff));
                    }
                }

                foreach (ArmorStand stand in go.GetComponentsInChildren<ArmorStand>(true))
                {
                    DisplayOnlyStandController handoff = EnsureDisplayStandController(stand.gameObject, posKey, true);
                    if (handoff != null)
                    {
                        spawnedStandControllers.Add(new KeyValuePair<string, DisplayOnlyStandController>(posKey, handoff));
                    }
                }

                // The configuration runs after the ZDO keys are written, on every spawned object.
                ConfigurePieceIndestructibleAndLights(go);
            }

            // Contents are restored only after all pieces exist, so the matching sees every
            // container and stand.
            RestoreAllContainers(player, saveData.Containers, spawnedContainers);
            QueueStandRestores(saveData.Stands, spawnedStandControllers);

            return true;
        }

        private static void RestoreAllContainers(Player player, List<SavedContainerData> savedContainers, List<KeyValuePair<string, Container>> spawnedContainers)
        {
            if (savedContainers == null || savedContainers.Count == 0)
            {
                return;
            }

            HashSet<Container> usedContainers = new HashSet<Container>();

            foreach (var saved in savedContainers)
            {
                if (saved == null || saved.Items == null || saved.Items.Count == 0)
                {
                    continue;
                }

                // Each saved container goes first to an unused container with the same position
                // key, then to any unused container, and finally to the first container, even if
                // that one is already used.
                Container targetContainer =
                    spawnedContainers.FirstOrDefault(kvp => kvp.Key == saved.LocalPosKey && !usedContainers.Contains(kvp.Value)).Value ??
                    spawnedContainers.FirstOrDefault(kvp => !usedContainers.Contains(kvp.Value)).Value ??
                    spawnedContainers.FirstOrDefault().Value;

                if (targetContainer != null)
                {
                    usedContainers.Add(targetContainer);
                    RestoreContainerInventory(player, targetContainer, saved);
                }
                else
                {
                    // When the new tent has no containers at all, the saved items are dropped at
                    // the player.
                    foreach (var item in saved.Items)
                    {
                        DropSavedItemAtPlayer(player, item);
                    }
                }
            }
        }

        private static void QueueStandRestores(List<SavedStandData> savedStands, List<KeyValuePair<string, DisplayOnlyStandController>> spawnedControllers)
        {
            if (savedStands == null || savedStands.Count == 0 || spawnedControllers == null || spawnedControllers.Count == 0)
            {
                return;
            }

            foreach (var savedStand in savedStands)
            {
                if (savedStand == null || savedStand.Item == null)
                {
                    continue;
                }

                bool expectsArmor = savedStand.StandKind == "ArmorStand";
                DisplayOnlyStandController targetController =
                    spawnedControllers.FirstOrDefault(kvp => kvp.Key == savedStand.LocalPosKey && kvp.Value.IsArmorStand == expectsArmor).Value ??
                    spawnedControllers.FirstOrDefault(kvp => kvp.Value.IsArmorStand == expectsArmor).Value;

                if (targetController != null)
                {
                    if (!PendingRestoresByController.TryGetValue(targetController, out var list))
                    {
                        list = new List<SavedStandData>();
                        PendingRestoresByController[targetController] = list;
                    }
                    list.Add(savedStand);
                }
            }
        }

        /// <summary>
        /// For each spawned object, Piece components are flagged as not removable and then
        /// destroyed. WearNTear is given huge health, exemptions from roof and support wear, and is
        /// disabled. Fireplaces are given infinite fuel.
        /// </summary>
        public static void ConfigurePieceIndestructibleAndLights(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            foreach (Piece piece in go.GetComponentsInChildren<Piece>(true))
            {
                if (piece == null)
                {
                    continue;
                }

                piece.m_canBeRemoved = false;
                UnityEngine.Object.Destroy(piece);
            }

            foreach (WearNTear wnt in go.GetComponentsInChildren<WearNTear>(true))
            {
                if (wnt == null)
                {
                    continue;
                }

                wnt.m_noRoofWear = true;
                wnt.m_noSupportWear = true;
                wnt.m_health = 999999f;
                wnt.enabled = false;
            }

            foreach (Fireplace fire in go.GetComponentsInChildren<Fireplace>(true))
            {
                if (fire == null)
                {
                    continue;
                }

                fire.m_infiniteFuel = true;
                ZNetView znv = fire.GetComponent<ZNetView>() ?? fire.GetComponentInParent<ZNetView>();
                if (znv != null && znv.IsValid())
                {
                    znv.ClaimOwnership();
                    // The ZDO fuel is set to the maximum, and a TentLightFuelKeeper is attached
                    // once per fireplace, reused when one is already there.
                    znv.GetZDO().Set(ZDOVars.s_fuel, fire.m_maxFuel);
                }

                TentLightFuelKeeper keeper = fire.gameObject.GetComponent<TentLightFuelKeeper>();
                if (keeper == null)
                {
                    keeper = fire.gameObject.AddComponent<TentLightFuelKeeper>();
                }

                keeper.ApplyFullInfiniteFuel();
            }
        }

        /// <summary>
        /// Looks req.Prefab up in ObjectDB first. Failing that, it tries the display name with
        /// spaces removed as a prefab name, e.g. "Fine Wood" becomes "FineWood", then scans
        /// case-insensitively over prefab names and over shared names without a leading $.
        /// Returns null when nothing matches.
        /// </summary>
        private static GameObject FindUpgradeItemPrefab(UpgradeRequirement req)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(req.DisplayName))
            {
                return null;
            }

            string clean = req.DisplayName.Trim();
            string noSpace = clean.Replace(" ", "");

            GameObject direct = ObjectDB.instance.GetItemPrefab(req.Prefab) ?? ObjectDB.instance.GetItemPrefab(noSpace);
            if (direct != null)
            {
                return direct;
            }

            string searchLower = clean.ToLowerInvariant();
            string noSpaceLower = noSpace.ToLowerInvariant();

            // Scan all item prefabs for a match
            foreach (GameObject itemGo in ObjectDB.instance.m_items)
            {
                if (itemGo == null) continue;
                ItemDrop drop = itemGo.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;

                string prefabNameLower = itemGo.name.ToLowerInvariant();
                string sharedName = drop.m_itemData.m_shared.m_name ?? "";
                string sharedNameClean = (sharedName.StartsWith("$")) ? sharedName.Substring(1) : sharedName;
                string sharedNameLower = sharedNameClean.ToLowerInvariant();

                if (prefabNameLower == searchLower || prefabNameLower == noSpaceLower ||
                    sharedNameLower == searchLower || sharedNameLower == noSpaceLower)
                {
                    return itemGo;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs only for the owner and below MaxTier. It checks materials, confirms the next
        /// blueprint loads, takes the materials, snapshots and destroys the current tent, then
        /// spawns the next tier at the ward's position and rotation with the same GUID.
        /// </summary>
        public static void TryUpgradeTent(Player player, ZNetView wardZnv)
        {
            if (player == null || wardZnv == null || !wardZnv.IsValid())
            {
                return;
            }

            string tentGuid = wardZnv.GetZDO().GetString(KeyTentGuid, "");
            if (string.IsNullOrEmpty(tentGuid))
            {
                return;
            }

            long playerId = ResolvePlayerId(player);
            long ownerId = wardZnv.GetZDO().GetLong(KeyTentOwnerId, 0L);
            string ownerName = wardZnv.GetZDO().GetString(KeyTentOwnerName, "the owner");

            if (ownerId == 0L || playerId != ownerId)
            {
                player.Message(MessageHud.MessageType.Center, "Only " + ownerName + " can upgrade this Nomad Tent.");
                return;
            }

            int currTier = Mathf.Clamp(wardZnv.GetZDO().GetInt(KeyTentTier, 1), 1, TentTierConfig.MaxTier);
            if (currTier >= TentTierConfig.MaxTier)
            {
                player.Message(MessageHud.MessageType.Center, "Nomad Tent is already at Maximum Tier!");
                return;
            }

            UpgradeRequirement[] cost = TentTierConfig.GetUpgradeCost(currTier);
            Inventory inv = player.GetInventory();

            // Check materials
            foreach (var req in cost)
            {
                GameObject prefab = FindUpgradeItemPrefab(req);
                // A requirement whose item cannot be found is skipped in both the check and the
                // removal, so it costs nothing.
                if (prefab == null) continue;

                string itemSharedName = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                // Materials are counted by shared name. The first shortfall stops the upgrade
                // before anything is removed.
                if (inv.CountItems(itemSharedName) < req.Amount)
                {
                    player.Message(MessageHud.MessageType.Center, string.Format("Missing upgrade materials ({0}x {1}).", req.Amount, req.DisplayName));
                    return;
                }
            }

            // The next tier's blueprint must load before anything is taken or destroyed.
            if (string.IsNullOrEmpty(Plugin.LoadBlueprintText(currTier + 1)))
            {
                player.Message(MessageHud.MessageType.Center, "Failed to upgrade Nomad Tent.");
                return;
            }

            // Consume materials
            foreach (var req in cost)
            {
                GameObject prefab = FindUpgradeItemPrefab(req);
                if (prefab == null) continue;

                string itemSharedName = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                inv.RemoveItem(itemSharedName, req.Amount);
            }

            // The ward's transform becomes the anchor for the next tier.
            Vector3 anchorPos = wardZnv.transform.position;
            Quaternion anchorRot = wardZnv.transform.rotation;

            // The snapshot is taken at the current tier and then retagged as the next one, so
            // containers and stands are restored into the new blueprint.
            TentSaveData saveData = CollectAndDestroyTentPieces(tentGuid, currTier, player);
            saveData.Tier = currTier + 1;

            float spawnHeight = anchorPos.y;
            if (ZoneSystem.instance != null)
            {
                float waterLevel = ZoneSystem.instance.m_waterLevel;
                if (spawnHeight < waterLevel + 0.35f)
                {
                    spawnHeight = waterLevel + 0.35f;
                }
            }
            anchorPos.y = spawnHeight;

            Vector3 centerOffset = GetBlueprintHorizontalCenterOffset(saveData.Tier);
            Vector3 geometricCenter = anchorPos + (anchorRot * centerOffset);
            geometricCenter.y = spawnHeight;

            // The levelling radius grows with tier. For example, tier 3 gives 6 + 0.75 = 6.75 m.
            float radius = FootprintRadius + (saveData.Tier * 0.25f);
            RaiseAndFlattenTerrain(geometricCenter, radius, tentGuid);
            ClearNaturalObstacles(geometricCenter, radius);

            SpawnTentStructure(player, anchorPos, anchorRot, saveData);
            KnownActiveTentByOwner[playerId] = tentGuid;
            player.Message(MessageHud.MessageType.Center, string.Format("Nomad Tent upgraded to Tier {0}!", saveData.Tier));
        }

        public static void TryPackUpNearestOwnedTent(Player player)
        {
            if (player == null || ZNetScene.instance == null)
            {
                return;
            }

            long playerId = ResolvePlayerId(player);
            if (playerId == 0L)
            {
                return;
            }

            // With the default radius of 8 m, tent wards up to 12 m away are considered, and the
            // closest one wins.
            float checkRadius = Plugin.TentRadius.Value + 4.0f;
            PrivateArea[] allWards = UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None);

            PrivateArea closestWard = null;
            float closestDist = float.MaxValue;
            foreach (var ward in allWards)
            {
                if (ward == null) continue;
                ZNetView wardZnv = ward.GetComponent<ZNetView>();
                if (wardZnv == null || !wardZnv.IsValid()) continue;

                string guid = wardZnv.GetZDO().GetString(KeyTentGuid, "");
                if (string.IsNullOrEmpty(guid)) continue;

                float dist = Vector3.Distance(player.transform.position, ward.transform.position);
                if (dist <= checkRadius && dist < closestDist)
                {
                    closestDist = dist;
                    closestWard = ward;
                }
            }

            if (closestWard == null)
            {
                return;
            }

            ZNetView targetZnv = closestWard.GetComponent<ZNetView>();
            string tentGuid = targetZnv.GetZDO().GetString(KeyTentGuid, "");
            long ownerId = targetZnv.GetZDO().GetLong(KeyTentOwnerId, 0L);
            string ownerName = targetZnv.GetZDO().GetString(KeyTentOwnerName, "the owner");
            int tier = Mathf.Clamp(targetZnv.GetZDO().GetInt(KeyTentTier, 1), 1, TentTierConfig.MaxTier);

            // The ownership check happens after choosing the closest ward. If that ward belongs to
            // someone else, the method stops even if one of the player's own tents is also in
            // range.
            if (ownerId == 0L || playerId != ownerId)
            {
                player.Message(MessageHud.MessageType.Center, "Only " + ownerName + " can pack up this Nomad Tent.");
                return;
            }

            Vector3 targetAnchorPos = closestWard.transform.position;

            TentSaveData saveData = CollectAndDestroyTentPieces(tentGuid, tier, player);
            // Terrain is restored around the ward using the same tier-based radius as upgrades.
            RestoreTerrain(targetAnchorPos, FootprintRadius + (tier * 0.25f), tentGuid);

            if (KnownActiveTentByOwner.TryGetValue(playerId, out string cachedGuid) && cachedGuid == tentGuid)
            {
                KnownActiveTentByOwner.Remove(playerId);
            }

            // The new kit is a clone of the kit prefab's item data with the snapshot written into
            // it. If it does not fit in the inventory, it is dropped 1 m above the player.
            GameObject kitPrefab = ObjectDB.instance.GetItemPrefab(KitPrefabName);
            if (kitPrefab != null)
            {
                ItemDrop.ItemData newKitData = kitPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                newKitData.m_stack = 1;
                WriteSaveDataToItem(newKitData, saveData);

                Inventory inv = player.GetInventory();
                if (inv == null || !inv.AddItem(newKitData))
                {
                    ItemDrop.DropItem(newKitData, 1, player.transform.position + Vector3.up * 1.0f, Quaternion.identity);
                }
            }

            player.Message(MessageHud.MessageType.Center, string.Format("Packed up Nomad Tent (Tier {0})!", tier));
        }

        /// <summary>
        /// Snapshots and destroys every loaded object that carries this tent GUID. Container items
        /// and stand entries are gathered first, and destruction runs last.
        /// </summary>
        private static TentSaveData CollectAndDestroyTentPieces(string tentGuid, int tier, Player player = null)
        {
            var saveData = new TentSaveData { TentGuid = tentGuid, Tier = tier };
            ZNetView[] allViews = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => v != null && v.IsValid() && v.GetZDO().GetString(KeyTentGuid, "") == tentGuid).ToArray();

            // Container.Save is looked up once by reflection and invoked per container to write
            // its inventory into the ZDO. If the method is not found, the call is skipped.
            var containerSaveMethod = typeof(Container).GetMethod("Save", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            var visitedStandControllers = new HashSet<DisplayOnlyStandController>();

            foreach (var view in allViews)
            {
                string posKey = view.GetZDO().GetString(KeyTentLocalPos, "");

                foreach (Container c in view.GetComponentsInChildren<Container>(true))
                {
                    if (c == null) continue;

                    ZNetView cView = c.GetComponent<ZNetView>() ?? view;
                    if (cView != null && cView.IsValid())
                    {
                        cView.ClaimOwnership();
                    }

                    containerSaveMethod?.Invoke(c, null);

                    var itemsList = new List<ItemDrop.ItemData>();
                    Inventory inv = c.GetInventory();
                    if (inv != null)
                    {
                        itemsList.AddRange(inv.GetAllItems());
                    }

                    // If the live inventory is empty, the items are read from the container's ZDO
                    // instead.
                    if (itemsList.Count == 0 && cView != null && cView.IsValid())
                    {
                        TryReadItemsFromContainerZdo(cView.GetZDO(), itemsList);
                    }

                    var savedContainer = new SavedContainerData { LocalPosKey = posKey };
                    foreach (var itemData in itemsList)
                    {
                        SavedItemData sItem = SerializeItem(itemData);
                        if (sItem != null)
                        {
                            savedContainer.Items.Add(sItem);
                        }
                    }

                    // Containers with nothing in them are not recorded.
                    if (savedContainer.Items.Count > 0)
                    {
                        saveData.Containers.Add(savedContainer);
                    }
                }

                foreach (DisplayOnlyStandController stand in view.GetComponentsInChildren<DisplayOnlyStandController>(true))
                {
                    if (stand == null || visitedStandControllers.Contains(stand))
                    {
                        continue;
                    }

                    visitedStandControllers.Add(stand);
                    List<SavedStandData> standSaves = stand.CollectDisplayedEntries();
                    if (standSaves.Count > 0)
                    {
                        saveData.Stands.AddRange(standSaves);
                    }

                    // Tracking data for each collected controller is dropped, so a later
                    // collection cannot save it twice.
                    TrackedDisplayItems.Remove(stand);
                    PendingRestoresByController.Remove(stand);
                }
            }

            // Fallback: collect any tent-owned controllers still carrying tracked stand data.
            foreach (var pair in TrackedDisplayItems.ToList())
            {
                if (pair.Key == null || visitedStandControllers.Contains(pair.Key))
                {
                    continue;
                }

                // The fallback collects only controllers that still sit on tent objects and were
                // not already handled in the first loop.
                if (!IsTentPieceGameObject(pair.Key.gameObject))
                {
                    continue;
                }

                visitedStandControllers.Add(pair.Key);
                List<SavedStandData> standSaves = pair.Key.CollectDisplayedEntries();
                if (standSaves.Count > 0)
                {
                    saveData.Stands.AddRange(standSaves);
                }

                TrackedDisplayItems.Remove(pair.Key);
                PendingRestoresByController.Remove(pair.Key);
            }

            // Destruction comes after all saving, so no container or stand is read after its
            // object is gone.
            foreach (var view in allViews)
            {
                if (view == null || !view.IsValid()) continue;
                view.ClaimOwnership();
                view.Destroy();
            }

            return saveData;
        }

        private static void TryReadItemsFromContainerZdo(ZDO zdo, List<ItemDrop.ItemData> output)
        {
            if (zdo == null || output == null)
            {
                return;
            }

            string payload = zdo.GetString(ZDOVars.s_items, "");
            if (string.IsNullOrEmpty(payload))
            {
                return;
            }

            try
            {
                ZPackage itemsPackage = new ZPackage(payload);
                // The saved package is loaded into a temporary 6 by 4 inventory just to get the
                // item list. Any failure is logged and leaves output unchanged.
                Inventory tempInventory = new Inventory("TempCapture", null, 6, 4);
                tempInventory.Load(itemsPackage);
                output.AddRange(tempInventory.GetAllItems());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Failed to read container ZDO items: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the drop prefab's name when it has one. Otherwise it searches ObjectDB by the
        /// shared name, and returns "" when nothing matches.
        /// </summary>
        public static string ResolveItemPrefabName(ItemDrop.ItemData item)
        {
            if (item == null) return "";

            if (item.m_dropPrefab != null)
            {
                string name = item.m_dropPrefab.name;
                if (!string.IsNullOrEmpty(name)) return name;
            }

            string shared = item.m_shared?.m_name ?? "";
            GameObject prefab = FindPrefabByNameOrShared(shared);
            return prefab != null ? prefab.name : "";
        }

        /// <summary>
        /// Tries a direct ObjectDB lookup first, then scans prefab names and shared names
        /// case-insensitively, with and without a leading "$". For example, "$item_wood" is also
        /// compared as "item_wood".
        /// </summary>
        private static GameObject FindPrefabByNameOrShared(string nameOrShared)
        {
            if (string.IsNullOrEmpty(nameOrShared) || ObjectDB.instance == null)
            {
                return null;
            }

            GameObject direct = ObjectDB.instance.GetItemPrefab(nameOrShared);
            if (direct != null)
            {
                return direct;
            }

            string raw = nameOrShared.Trim();
            string clean = raw.StartsWith("$") ? raw.Substring(1) : raw;
            string lower = raw.ToLowerInvariant();
            string cleanLower = clean.ToLowerInvariant();

            // Scan all item prefabs for a match
            foreach (GameObject itemGo in ObjectDB.instance.m_items)
            {
                if (itemGo == null) continue;

                if (itemGo.name.ToLowerInvariant() == lower || itemGo.name.ToLowerInvariant() == cleanLower)
                {
                    return itemGo;
                }

                ItemDrop drop = itemGo.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                {
                    string shared = drop.m_itemData.m_shared.m_name ?? "";
                    string sharedClean = shared.StartsWith("$") ? shared.Substring(1) : shared;

                    if (shared.ToLowerInvariant() == lower || sharedClean.ToLowerInvariant() == cleanLower)
                    {
                        return itemGo;
                    }
                }
            }

            return null;
        }

        private static SavedItemData SerializeItem(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return null;
            }

            var sItem = new SavedItemData
            {
                PrefabName = ResolveItemPrefabName(item),
                SharedName = item.m_shared?.m_name ?? "",
                Stack = item.m_stack,
                Durability = item.m_durability,
                Quality = item.m_quality,
                Variant = item.m_variant,
                CrafterID = item.m_crafterID,
                CrafterName = item.m_crafterName ?? ""
            };

            // Every custom-data entry is copied into the two lists in the same order, so key and
            // value share an index.
            if (item.m_customData != null)
            {
                foreach (var kvp in item.m_customData)
                {
                    sItem.CustomDataKeys.Add(kvp.Key);
                    sItem.CustomDataValues.Add(kvp.Value);
                }
            }

            return sItem;
        }

        private static ItemDrop.ItemData BuildItemDataFromSaved(SavedItemData sItem)
        {
            if (sItem == null || ObjectDB.instance == null)
            {
                return null;
            }

            // The prefab name is preferred. The shared name is used only when the prefab name is
            // empty.
            GameObject prefab = FindPrefabByNameOrShared(!string.IsNullOrEmpty(sItem.PrefabName) ? sItem.PrefabName : sItem.SharedName);
            if (prefab == null)
            {
                return null;
            }

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null)
            {
                return null;
            }

            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = Mathf.Max(1, sItem.Stack);
            // A stack below 1 becomes 1. A durability of 0 or less keeps the prefab's default.
            // Quality below 1 becomes 1.
            data.m_durability = (sItem.Durability > 0f) ? sItem.Durability : data.m_durability;
            data.m_quality = Mathf.Max(1, sItem.Quality);
            data.m_variant = sItem.Variant;
            data.m_crafterID = sItem.CrafterID;
            data.m_crafterName = sItem.CrafterName ?? "";

            if (sItem.CustomDataKeys != null && sItem.CustomDataValues != null)
            {
                // Only as many custom-data pairs as the shorter list holds are restored.
                int count = Mathf.Min(sItem.CustomDataKeys.Count, sItem.CustomDataValues.Count);
                for (int i = 0; i < count; i++)
                {
                    data.m_customData[sItem.CustomDataKeys[i]] = sItem.CustomDataValues[i];
                }
            }

            return data;
        }

        private static void RestoreContainerInventory(Player player, Container container, SavedContainerData saved)
        {
            if (container == null || saved == null || saved.Items == null)
            {
                return;
            }

            Inventory inventory = container.GetInventory();
            if (inventory == null)
            {
                foreach (var item in saved.Items)
                {
                    DropSavedItemAtPlayer(player, item);
                }
                return;
            }

            foreach (var sItem in saved.Items)
            {
                ItemDrop.ItemData itemData = BuildItemDataFromSaved(sItem);
                // An item that cannot be rebuilt or does not fit is dropped at the player instead
                // of being lost.
                if (itemData == null || !inventory.AddItem(itemData))
                {
                    DropSavedItemAtPlayer(player, sItem);
                }
            }

            // Save is invoked after refilling so the container's ZDO holds the restored items.
            var saveMethod = typeof(Container).GetMethod("Save", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            saveMethod?.Invoke(container, null);
        }

        private static void DropSavedItemAtPlayer(Player player, SavedItemData sItem)
        {
            if (player == null || sItem == null || ObjectDB.instance == null)
            {
                return;
            }

            ItemDrop.ItemData data = BuildItemDataFromSaved(sItem);
            if (data != null)
            {
                ItemDrop.DropItem(data, data.m_stack, player.transform.position + Vector3.up * 0.5f, Quaternion.identity);
            }
        }

        private static string EncodeField(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Base64 output contains none of the separators |, :, , or ;, so encoded fields cannot
            // break the payload layout. An empty input stays empty.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s));
        }

        private static string DecodeField(string b64)
        {
            // Malformed Base64 decodes to "" instead of throwing.
            if (string.IsNullOrEmpty(b64)) return "";
            try
            {
                byte[] bytes = Convert.FromBase64String(b64);
                return System.Text.Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return "";
            }
        }

        private static string SerializeSaveData(TentSaveData data)
        {
            if (data == null) return "";
            var sb = new StringBuilder();
            // The layout is "V3|guid|tier|containerCount|" followed by one fragment per container,
            // then "standCount|" and one fragment per stand. Inside a container fragment, items
            // are separated by ";" and item fields by ",". Stand items are written without custom
            // data.
            sb.Append("V3|");
            sb.Append(EncodeField(data.TentGuid ?? "")).Append("|");
            sb.Append(data.Tier).Append("|");

            var containers = data.Containers ?? new List<SavedContainerData>();
            sb.Append(containers.Count).Append("|");
            foreach (var c in containers)
            {
                var items = c?.Items ?? new List<SavedItemData>();
                sb.Append(EncodeField(c?.LocalPosKey ?? "")).Append(":");
                sb.Append(items.Count).Append(":");
                foreach (var item in items)
                {
                    sb.Append(EncodeField(item?.PrefabName ?? "")).Append(",");
                    sb.Append(EncodeField(item?.SharedName ?? "")).Append(",");
                    sb.Append(item?.Stack ?? 1).Append(",");
                    // Invariant culture keeps the decimal point a "." so a "," in the number
                    // cannot split item fields.
                    sb.Append((item?.Durability ?? 100f).ToString(CultureInfo.InvariantCulture)).Append(",");
                    sb.Append(item?.Quality ?? 1).Append(",");
                    sb.Append(item?.Variant ?? 0).Append(",");
                    sb.Append(item?.CrafterID ?? 0L).Append(",");
                    sb.Append(EncodeField(item?.CrafterName ?? ""));
                    // Custom data follows as key and value field pairs.
                    for (int k = 0; k < (item?.CustomDataKeys?.Count ?? 0) && k < (item.CustomDataValues?.Count ?? 0); k++)
                    {
                        sb.Append(",").Append(EncodeField(item.CustomDataKeys[k])).Append(",").Append(EncodeField(item.CustomDataValues[k]));
                    }
                    sb.Append(";");
                }
                sb.Append("|");
            }

            var stands = data.Stands ?? new List<SavedStandData>();
            sb.Append(stands.Count).Append("|");
            foreach (var s in stands)
            {
                var item = s?.Item;
                sb.Append(EncodeField(s?.LocalPosKey ?? "")).Append(":");
                sb.Append(EncodeField(s?.StandKind ?? "ItemStand")).Append(":");
                sb.Append(s?.SlotIndex ?? 0).Append(":");
                sb.Append(s?.RotX ?? 0).Append(",");
                sb.Append(s?.RotY ?? 0).Append(",");
                sb.Append(s?.RotZ ?? 0).Append(":");
                sb.Append(EncodeField(item?.PrefabName ?? "")).Append(",");
                sb.Append(EncodeField(item?.SharedName ?? "")).Append(",");
                sb.Append(item?.Stack ?? 1).Append(",");
                sb.Append((item?.Durability ?? 100f).ToString(CultureInfo.InvariantCulture)).Append(",");
                sb.Append(item?.Quality ?? 1).Append(",");
                sb.Append(item?.Variant ?? 0).Append(",");
                sb.Append(item?.CrafterID ?? 0L).Append(",");
                sb.Append(EncodeField(item?.CrafterName ?? "")).Append("|");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Accepts V3 and V2 payloads, which share the container layout and differ in the stand
        /// layout. Anything else, or an exception, yields whatever was parsed so far or a default
        /// TentSaveData with tier 1.
        /// </summary>
        private static TentSaveData DeserializeSaveData(string payload)
        {
            var data = new TentSaveData();
            if (string.IsNullOrEmpty(payload) || (!payload.StartsWith("V3|") && !payload.StartsWith("V2|")))
            {
                return data;
            }

            bool isV3 = payload.StartsWith("V3|");

            try
            {
                string[] fragments = payload.Split('|');
                // For example, "V3|Z3VpZA==|2|0|0|" splits into six fragments. The tier is 2, and
                // the container count and stand count are both 0.
                if (fragments.Length < 5) return data;

                data.TentGuid = DecodeField(fragments[1]);
                data.Tier = int.TryParse(fragments[2], out int tier) ? tier : 1;

                int containerCount = int.TryParse(fragments[3], out int cc) ? cc : 0;

                int fragIndex = 4;
                // Each container fills one fragment, so fragIndex moves forward one per container.
                // Fragments without two colons are skipped but still use up their slot.
                for (int i = 0; i < containerCount && fragIndex < fragments.Length; i++, fragIndex++)
                {
                    string container = fragments[fragIndex];
                    int colon1 = container.IndexOf(':');
                    if (colon1 < 0) continue;
                    int colon2 = container.IndexOf(':', colon1 + 1);
                    if (colon2 < 0) continue;

                    var savedContainer = new SavedContainerData
                    {
                        LocalPosKey = DecodeField(container.Substring(0, colon1))
                    };

                    string itemsStr = container.Substring(colon2 + 1);
                    if (!string.IsNullOrEmpty(itemsStr))
                    {
                        string[] itemParts = itemsStr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string itemPart in itemParts)
                        {
                            string[] bits = itemPart.Split(',');
                            if (bits.Length < 8) continue;

                            var item = new SavedItemData
                            {
                                PrefabName = DecodeField(bits[0]),
                                SharedName = DecodeField(bits[1]),
                                Stack = int.TryParse(bits[2], out int st) ? st : 1,
                                Durability = ParseFloat(bits[3]),
                                Quality = int.TryParse(bits[4], out int q) ? q : 1,
                                Variant = int.TryParse(bits[5], out int variant) ? variant : 0,
                                CrafterID = long.TryParse(bits[6], out long crId) ? crId : 0L,
                                CrafterName = DecodeField(bits[7])
                            };
                            // Custom data starts at field 8 as key/value pairs, and an unpaired
                            // trailing field is ignored.
                            for (int k = 8; k + 1 < bits.Length; k += 2)
                            {
                                item.CustomDataKeys.Add(DecodeField(bits[k]));
                                item.CustomDataValues.Add(DecodeField(bits[k + 1]));
                            }
                            savedContainer.Items.Add(item);
                        }
                    }

                    data.Containers.Add(savedContainer);
                }

                // The stand count comes right after the last container fragment.
                int standCount = (fragIndex < fragments.Length && int.TryParse(fragments[fragIndex], out int sc)) ? sc : 0;
                fragIndex++;

                for (int i = 0; i < standCount && fragIndex < fragments.Length; i++, fragIndex++)
                {
                    string standPart = fragments[fragIndex];

                    if (isV3)
                    {
                        // A V3 stand fragment reads "pos:kind:slot:rx,ry,rz:item". A fragment with
                        // fewer than three colons is skipped.
                        int c1 = standPart.IndexOf(':');
                        int c2 = c1 >= 0 ? standPart.IndexOf(':', c1 + 1) : -1;
                        int c3 = c2 >= 0 ? standPart.IndexOf(':', c2 + 1) : -1;
                        int c4 = c3 >= 0 ? standPart.IndexOf(':', c3 + 1) : -1;
                        if (c3 < 0) continue;

                        string localPosKey = DecodeField(standPart.Substring(0, c1));
                        string standKind = DecodeField(standPart.Substring(c1 + 1, c2 - c1 - 1));
                        int slot = int.TryParse(standPart.Substring(c2 + 1, c3 - c2 - 1), out int sl) ? sl : 0;

                        int rX = 0, rY = 0, rZ = 0;
                        string itemPayload;
                        // The rotation segment is optional. A single integer in it is read as the
                        // Y rotation, and X and Z stay 0.
                        if (c4 >= 0)
                        {
                            string rotPayload = standPart.Substring(c3 + 1, c4 - c3 - 1);
                            if (rotPayload.Contains(","))
                            {
                                string[] r = rotPayload.Split(',');
                                rX = r.Length > 0 && int.TryParse(r[0], out int val0) ? val0 : 0;
                                rY = r.Length > 1 && int.TryParse(r[1], out int val1) ? val1 : 0;
                                rZ = r.Length > 2 && int.TryParse(r[2], out int val2) ? val2 : 0;
                            }
                            else if (int.TryParse(rotPayload, out int legacyRY))
                            {
                                rY = legacyRY;
                            }
                            itemPayload = standPart.Substring(c4 + 1);
                        }
                        else
                        {
                            itemPayload = standPart.Substring(c3 + 1);
                        }

                        string[] bits = itemPayload.Split(',');
                        if (bits.Length < 8) continue;

                        data.Stands.Add(new SavedStandData
                        {
                            LocalPosKey = localPosKey,
                            StandKind = standKind,
                            SlotIndex = slot,
                            RotX = rX,
                            RotY = rY,
                            RotZ = rZ,
                            Item = new SavedItemData
                            {
                                PrefabName = DecodeField(bits[0]),
                                SharedName = DecodeField(bits[1]),
                                Stack = int.TryParse(bits[2], out int st) ? st : 1,
                                Durability = ParseFloat(bits[3]),
                                Quality = int.TryParse(bits[4], out int q) ? q : 1,
                                Variant = int.TryParse(bits[5], out int variant) ? variant : 0,
                                CrafterID = long.TryParse(bits[6], out long crId) ? crId : 0L,
                                CrafterName = DecodeField(bits[7])
                            }
                        });
                    }
                    else
                    {
                        // A V2 stand fragment reads "pos:item" and is loaded as an ItemStand in
                        // slot 0 with no rotation.
                        int colon = standPart.IndexOf(':');
                        if (colon < 0) continue;
                        string standKey = DecodeField(standPart.Substring(0, colon));
                        string itemPayload = standPart.Substring(colon + 1);
                        string[] bits = itemPayload.Split(',');
                        if (bits.Length < 8) continue;

                        data.Stands.Add(new SavedStandData
                        {
                            LocalPosKey = standKey,
                            StandKind = "ItemStand",
                            SlotIndex = 0,
                            RotX = 0,
                            RotY = 0,
                            RotZ = 0,
                            Item = new SavedItemData
                            {
                                PrefabName = DecodeField(bits[0]),
                                SharedName = DecodeField(bits[1]),
                                Stack = int.TryParse(bits[2], out int st) ? st : 1,
                                Durability = ParseFloat(bits[3]),
                                Quality = int.TryParse(bits[4], out int q) ? q : 1,
                                Variant = int.TryParse(bits[5], out int variant) ? variant : 0,
                                CrafterID = long.TryParse(bits[6], out long crId) ? crId : 0L,
                                CrafterName = DecodeField(bits[7])
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Failed to deserialize saveData payload: " + ex.Message);
            }

            return data;
        }

        /// <summary>
        /// Payloads are looked up in this order: the kit's own NomadTent_Data, then the in-memory
        /// copy keyed by its NomadTent_GuidRef, then, for a kit that has a NomadTent_GuidRef, the
        /// payload most recently written by WriteSaveDataToItem in this process. With none of
        /// these, a default TentSaveData is returned, so a fresh kit pitches a new tent.
        /// </summary>
        private static TentSaveData ReadSaveDataFromItem(ItemDrop.ItemData item)
        {
            string rawPayload = "";

            if (item != null && item.m_customData != null && item.m_customData.TryGetValue("NomadTent_Data", out string b) && !string.IsNullOrEmpty(b))
            {
                rawPayload = b;
            }
            else if (item != null && item.m_customData != null && item.m_customData.TryGetValue("NomadTent_GuidRef", out string guid) && !string.IsNullOrEmpty(guid))
            {
                if (RecentSavesByGuid.TryGetValue(guid, out string cached) && !string.IsNullOrEmpty(cached))
                {
                    rawPayload = cached;
                }
            }

            if (string.IsNullOrEmpty(rawPayload) && !string.IsNullOrEmpty(LastPackedSavePayload) && item != null && item.m_customData != null && item.m_customData.ContainsKey("NomadTent_GuidRef"))
            {
                rawPayload = LastPackedSavePayload;
            }

            if (string.IsNullOrEmpty(rawPayload))
            {
                return new TentSaveData();
            }

            return DeserializeSaveData(rawPayload);
        }

        /// <summary>
        /// Stores the payload on the kit. It also caches the payload by GUID and as the latest
        /// payload, which ReadSaveDataFromItem falls back to when a packed kit lacks its own data.
        /// </summary>
        private static void WriteSaveDataToItem(ItemDrop.ItemData item, TentSaveData data)
        {
            if (item == null || data == null)
            {
                return;
            }

            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }

            string payload = SerializeSaveData(data);
            item.m_customData["NomadTent_Data"] = payload;
            if (!string.IsNullOrEmpty(data.TentGuid))
            {
                item.m_customData["NomadTent_GuidRef"] = data.TentGuid;
                RecentSavesByGuid[data.TentGuid] = payload;
            }
            LastPackedSavePayload = payload;
        }

        private static float ParseFloat(string s)
        {
            // Invariant culture with a "." decimal point is expected, and unparsable text yields
            // 0.
            return float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float val) ? val : 0f;
        }

        private static string FormatPosKey(Vector3 pos)
        {
            // Two decimals per axis. For example, (1.234, 0, -2.5) becomes "1.23_0.00_-2.50".
            return string.Format(CultureInfo.InvariantCulture, "{0:F2}_{1:F2}_{2:F2}", pos.x, pos.y, pos.z);
        }
    }
}
