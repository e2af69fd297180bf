/*
 * Sets up the tent mod. It binds two config values, registers the Nomad Tent Kit item once the
 * game's prefabs are available, binds the kit's recipe to the workbench once items are registered,
 * and applies Harmony patches. The patches send kit use into TentManager.DeployTentFromKit, stop a
 * player from crafting a second kit, and limit tent beds and wards to the tent owner. They also
 * turn the tent ward's hover text and tap interaction into an upgrade menu and raise tent crafting
 * stations to the level their tier grants. Every frame, Update polls the pack-up hotkeys. Tent
 * pieces are recognised throughout by a non-empty tent GUID in their ZDO, which TentManager writes
 * when it spawns the tent.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;

namespace NomadTent
{
    /// <summary>
    /// Main plugin entry point for NomadTent.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("marcopogo.PlanBuild", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.melvozo.nomadtent";
        public const string PluginName = "NomadTent";
        public const string PluginVersion = "1.2.0";

        public static ConfigEntry<KeyCode> PackUpKey;
        public static ConfigEntry<float> TentRadius;

        private Harmony _harmony;

        /// <summary>
        /// Set first thing in Awake. Log reads Instance.Logger, so logging through Log before Awake
        /// has run would throw a null reference.
        /// </summary>
        public static Plugin Instance { get; private set; }
        public static BepInEx.Logging.ManualLogSource Log => Instance.Logger;

        private void Awake()
        {
            Instance = this;

            // Config Bindings
            PackUpKey = Config.Bind("Controls", "PackUpKey", KeyCode.Q,
                "Hotkey to pack up your pitched Nomad Tent when standing inside its radius (Shift + E also works).");
            // TentRadius is read when a tent spawns, as the radius of the tent ward.
            // TryPackUpNearestOwnedTent also reads it and adds 4 m to get its search range.
            TentRadius = Config.Bind("General", "TentRadius", 8.0f,
                "Radius in meters around the central Ward where pack-up and station protection apply.");

            // Custom Item & Recipe using Jotunn PrefabManager and ItemManager
            PrefabManager.OnVanillaPrefabsAvailable += RegisterNomadTentKit;
            // This handler stays subscribed until OnDestroy, so the recipe is bound again every
            // time the event fires. RegisterNomadTentKit unsubscribes itself after its first run.
            ItemManager.OnItemsRegistered += BindWorkbenchRecipe;

            // Harmony Patches
            _harmony = new Harmony(PluginGUID);
            // The Harmony instance must exist before ApplyPatchesSafely runs, because both the
            // attribute patches and the manual UseItem patch go through it.
            ApplyPatchesSafely();
        }

        private void ApplyPatchesSafely()
        {
            try
            {
                // PatchAll applies the attribute-marked patch classes in this assembly. A failure
                // is only logged as a warning, and the manual UseItem patch below is still
                // attempted.
                _harmony.PatchAll(typeof(TentMultiplayerPatches).Assembly);
            }
            catch (Exception ex)
            {
                Log.LogWarning($"[NomadTent] PatchAll encountered an issue: {ex.Message}");
            }

            // Robust UseItem patch across Valheim builds
            try
            {
                // Takes the first method named UseItem, whatever its overload. The prefix reads
                // the arguments through Harmony's __args array, so it does not depend on a
                // particular parameter list.
                var methodInfo = typeof(Humanoid).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "UseItem");

                if (methodInfo != null)
                {
                    // Prefix_HumanoidUseItem is internal static, so the NonPublic flag is needed
                    // to find it. Without it, prefix would be null and UseItem would stay
                    // unpatched.
                    var prefix = typeof(TentMultiplayerPatches).GetMethod(
                        nameof(TentMultiplayerPatches.Prefix_HumanoidUseItem),
                        BindingFlags.Static | BindingFlags.NonPublic);

                    if (prefix != null)
                    {
                        _harmony.Patch(methodInfo, prefix: new HarmonyMethod(prefix));
                        Log.LogInfo($"[NomadTent] Patched {methodInfo.DeclaringType?.Name}.{methodInfo.Name}({string.Join(", ", methodInfo.GetParameters().Select(p => p.ParameterType.Name))}).");
                    }
                }
                else
                {
                    Log.LogWarning("[NomadTent] Could not find UseItem method on Humanoid.");
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"[NomadTent] Failed to patch UseItem: {ex}");
            }
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterNomadTentKit;
            ItemManager.OnItemsRegistered -= BindWorkbenchRecipe;
            // UnpatchSelf removes every patch registered under this Harmony ID, both the PatchAll
            // ones and the manual UseItem prefix. The null check covers teardown before Awake
            // created the instance.
            _harmony?.UnpatchSelf();
        }

        private void Update()
        {
            // With no local player or no network scene there is nothing to pack up, and the tent
            // lookups below scan scene objects.
            if (Player.m_localPlayer == null || !ZNetScene.instance)
                return;

            // Keys pressed while the console, a text prompt, a menu, the map or the inventory is
            // open do not trigger pack-up.
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || InventoryGui.IsVisible())
                return;

            bool packUpKeyPressed = Input.GetKeyDown(PackUpKey.Value);
            
            // Shift + E check
            bool shiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // "Use" is the game's interact button. With either Shift key held it counts as the
            // second pack-up shortcut beside PackUpKey.
            bool eDown = ZInput.GetButtonDown("Use"); // Standard E keybind
            bool shiftEPressed = shiftDown && eDown;

            if (packUpKeyPressed || shiftEPressed)
            {
                // TryPackUpNearestOwnedTent does its own range and owner checks and returns
                // without a message when no tent ward is in range.
                TentManager.TryPackUpNearestOwnedTent(Player.m_localPlayer);
            }
        }

        private void RegisterNomadTentKit()
        {
            // If a NomadTentKit prefab already exists, registration returns at once, so a repeated
            // event cannot add the item twice.
            try
            {
                // Check if already registered
                if (PrefabManager.Instance.GetPrefab("NomadTentKit") != null) return;

                // Define the recipe
                ItemConfig itemConfig = new ItemConfig();
                itemConfig.Name = "Nomad Tent Kit";
                itemConfig.Description = "A compact, upgradeable nomadic shelter. Use to pitch camp; press Q or Shift+E inside to pack up with all stored gear.";
                // The station and level set here are reapplied to the ObjectDB recipe by
                // BindWorkbenchRecipe once items are registered.
                itemConfig.CraftingStation = CraftingStations.Workbench;
                itemConfig.MinStationLevel = 1;
                itemConfig.Amount = 1;
                // The third RequirementConfig argument is the extra amount per upgrade level. It
                // is zero here, and the kit has a maximum stack of 1.
                itemConfig.Requirements = new RequirementConfig[]
                {
                    new RequirementConfig("Wood", 20, 0, true),
                    new RequirementConfig("LeatherScraps", 10, 0, true),
                    new RequirementConfig("DeerHide", 5, 0, true),
                    new RequirementConfig("Stone", 5, 0, true)
                };

                // Load Icon (Attempt dynamic load from native prefab piece_bed02 icon, fallback to ShieldWood)
                GameObject bedPrefab = PrefabManager.Instance.GetPrefab("piece_bed02");
                // If piece_bed02 is missing or has no icon, itemConfig.Icon stays unset and the
                // kit keeps the icon of the ShieldWood item it is cloned from.
                if (bedPrefab != null && bedPrefab.TryGetComponent<Piece>(out var bedPiece) && bedPiece.m_icon != null)
                {
                    itemConfig.Icon = bedPiece.m_icon;
                }

                // Create and register item (Base off ShieldWood)
                CustomItem nomadTentItem = new CustomItem("NomadTentKit", "ShieldWood", itemConfig);
                var shared = nomadTentItem.ItemDrop.m_itemData.m_shared;
                // Consumable type routes use of the kit through Player.ConsumeItem, which
                // StationPatches intercepts to pitch the tent. A stack size of 1 keeps each kit a
                // separate item with its own custom-data payload.
                shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                shared.m_maxStackSize = 1;
                shared.m_weight = 1f;
                shared.m_movementModifier = 0f;
                shared.m_useDurability = false;
                shared.m_teleportable = true;

                ItemManager.Instance.AddItem(nomadTentItem);
                Plugin.Log.LogInfo("Nomad Tent Kit registered successfully.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Failed to register Nomad Tent Kit: {ex}");
            }
            finally
            {
                // The finally block unsubscribes whether registration succeeded or threw, so
                // registration is attempted once per run.
                PrefabManager.OnVanillaPrefabsAvailable -= RegisterNomadTentKit;
            }
        }

        private void BindWorkbenchRecipe()
        {
            try
            {
                // If ObjectDB or its recipe list is not ready yet, the method returns and tries
                // again the next time OnItemsRegistered fires.
                if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null) return;

                // Jotunn's prefab lookup is tried first, and ZNetScene is the fallback.
                GameObject workbenchPrefab = PrefabManager.Instance?.GetPrefab("piece_workbench") ?? ZNetScene.instance?.GetPrefab("piece_workbench");
                if (workbenchPrefab == null || !workbenchPrefab.TryGetComponent<CraftingStation>(out var workbenchStation))
                {
                    Plugin.Log.LogWarning("Could not find piece_workbench CraftingStation while binding NomadTentKit recipe.");
                    return;
                }

                foreach (var recipe in ObjectDB.instance.m_recipes)
                {
                    // Matches the kit recipe by the GameObject name of its item. Only the first
                    // match is bound, and the method returns right after it.
                    if (recipe != null && recipe.m_item != null && recipe.m_item.gameObject.name == "NomadTentKit")
                    {
                        recipe.m_craftingStation = workbenchStation;
                        recipe.m_minStationLevel = 1;
                        recipe.m_enabled = true;
                        Plugin.Log.LogInfo("Bound NomadTentKit recipe to piece_workbench.");
                        return;
                    }
                }
                Plugin.Log.LogWarning("NomadTentKit recipe not found in ObjectDB.m_recipes during BindWorkbenchRecipe.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Error binding NomadTentKit recipe: {ex}");
            }
        }

        /// <summary>
        /// Resolves the blueprint for a tier. For tier 3 it first tries
        /// "blueprints/NomadTent_T3.blueprint" in the plugin DLL's folder, then the embedded
        /// resource "NomadTent.blueprints.NomadTent_T3.blueprint". It returns null when neither
        /// exists, and every caller treats null or empty text as a failure.
        /// </summary>
        public static string LoadBlueprintText(int tier)
        {
            string fileName = $"NomadTent_T{tier}.blueprint";

            // Disk path
            string pluginPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // GetDirectoryName can return null, for example for an empty location. The path then
            // becomes relative to the working directory.
            string diskPath = Path.Combine(pluginPath ?? "", "blueprints", fileName);
            if (File.Exists(diskPath))
                return File.ReadAllText(diskPath);

            // Embedded resource fallback
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = "NomadTent.blueprints." + fileName;
            // The stream is disposed when the method returns. A null stream means no resource of
            // that name is embedded.
            using var stream = assembly.GetManifestResourceStream(resourceName);

            if (stream == null)
            {
                Log.LogError($"Missing embedded blueprint resource: {resourceName}");
                return null;
            }

            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }

    // --- HARMONY PATCHES ------------------------------------------------
    [HarmonyPatch]
    public static class TentMultiplayerPatches
    {
        /// <summary>
        /// Returning true lets the original UseItem run, returning false skips it. Non-players,
        /// calls without an ItemData argument and non-kit items pass through. For a kit the
        /// original is skipped even when DeployTentFromKit fails, and any exception falls back to
        /// running the original.
        /// </summary>
        internal static bool Prefix_HumanoidUseItem(Humanoid __instance, object[] __args)
        {
            try
            {
                var player = __instance as Player;
                if (player == null || __args == null)
                    return true;

                // The first ItemData among the call's arguments is taken as the item being used.
                ItemDrop.ItemData item = __args.OfType<ItemDrop.ItemData>().FirstOrDefault();
                if (item == null)
                    return true;

                string resolved = TentManager.ResolveItemPrefabName(item);
                string dropName = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";

                // The kit is recognised case-insensitively, either by its resolved prefab name or
                // by its drop prefab name.
                bool isNomadKit =
                    (!string.IsNullOrEmpty(resolved) && string.Equals(resolved, "NomadTentKit", StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(dropName) && string.Equals(dropName, "NomadTentKit", StringComparison.OrdinalIgnoreCase));

                if (!isNomadKit)
                    return true;

                // Handle bool args dynamically
                bool fromGui = __args.OfType<bool>().Any(b => b);

                Plugin.Log.LogInfo($"[NomadTent][UseItem] Intercepted kit (resolved='{resolved}', drop='{dropName}', fromGui={fromGui}).");

                // fromGui is true when any bool argument is true. In that case the inventory
                // window is closed before the tent is pitched.
                if (fromGui && InventoryGui.instance != null)
                {
                    InventoryGui.instance.Hide();
                }

                bool handled = TentManager.DeployTentFromKit(player, item);
                Plugin.Log.LogInfo($"[NomadTent][UseItem] DeployTentFromKit returned {handled}.");
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[NomadTent][UseItem] Exception: {ex}");
                return true;
            }
        }

        // Intercepted crafting to verify the kit may be crafted
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPrefix]
        private static bool Prefix_DoCrafting(InventoryGui __instance)
        {
            // m_craftRecipe is private, so it is read through reflection on each call. If the
            // field cannot be found, recipe is null, itemName resolves to "", and crafting
            // proceeds unchanged.
            var craftRecipeField = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
            var recipe = craftRecipeField?.GetValue(__instance) as Recipe;

            var recipeItem = recipe?.m_item;
            // The name comes from the recipe item's GameObject. Only when that is missing does it
            // fall back to ResolveItemPrefabName.
            string itemName = (recipeItem != null && recipeItem.gameObject != null)
                ? recipeItem.gameObject.name
                : TentManager.ResolveItemPrefabName(recipe?.m_item?.m_itemData);
            if (!string.IsNullOrEmpty(itemName) && string.Equals(itemName, "NomadTentKit", StringComparison.OrdinalIgnoreCase))
            {
                Player player = Player.m_localPlayer;
                // For example, a player who already carries a kit sees "You already have a Nomad
                // Tent Kit.", and DoCrafting is skipped, so no materials are taken and no item is
                // given.
                if (player != null && !TentManager.CanCraftOrAcquireKit(player, out string error))
                {
                    player.Message(MessageHud.MessageType.Center, error);
                    return false; // Skip consuming materials & giving item!
                }
            }
            return true;
        }

        // Intercepted Bed.Interact to enforce bed ownership
        [HarmonyPatch(typeof(Bed), "Interact")]
        [HarmonyPrefix]
        private static bool Prefix_BedInteract(Bed __instance, Humanoid human, bool repeat, bool alt, ref bool __result)
        {
            // Both alt and repeat interactions count as claiming the bed.
            bool isSpawnClaim = alt || repeat;
            // TryHandleBedOwnershipBlock returns true only for a bed belonging to a tent the
            // player does not own, after it has shown the message. The interaction then reports
            // false and vanilla Bed.Interact is skipped.
            if (TentManager.TryHandleBedOwnershipBlock(__instance, human, isSpawnClaim))
            {
                __result = false;
                return false;
            }
            return true;
        }

        // Intercepted PrivateArea.Interact to enforce ward ownership
        [HarmonyPatch(typeof(PrivateArea), "Interact")]
        [HarmonyPrefix]
        private static bool Prefix_PrivateAreaInteract(PrivateArea __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            if (human is Player player)
            {
                // CanPlayerControlTentWard returns true for wards that carry no tent GUID, so
                // ordinary wards are unaffected.
                if (!TentManager.CanPlayerControlTentWard(__instance, player, out string owner))
                {
                    player.Message(MessageHud.MessageType.Center, $"Only {owner} can control this tent ward.");
                    __result = false;
                    return false;
                }
            }
            return true;
        }
    }

    [HarmonyPatch]
    public static class StationPatches
    {
        // Using the kit from the inventory pitches the tent
        [HarmonyPatch(typeof(Player), "ConsumeItem")]
        [HarmonyPrefix]
        public static bool Player_ConsumeItem_Prefix(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
        {
            // The match is an exact, case-sensitive comparison of the drop prefab name. The caller
            // receives DeployTentFromKit's result, and the vanilla ConsumeItem never runs for a
            // kit.
            if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "NomadTentKit")
            {
                __result = TentManager.DeployTentFromKit(__instance, item);
                return false;
            }
            return true;
        }

        // Tent pieces get their special configuration when spawned
        [HarmonyPatch(typeof(Piece), "Awake")]
        [HarmonyPostfix]
        public static void Piece_Awake_Postfix(Piece __instance)
        {
            if (__instance == null)
                return;

            // Pieces loaded again from the world carry the tent GUID in their ZDO and get the tent
            // configuration reapplied here. On the first spawn, Awake runs before
            // SpawnTentStructure writes the GUID, so SpawnTentStructure applies the configuration
            // itself.
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
                return;

            if (!string.IsNullOrEmpty(nview.GetZDO().GetString(TentManager.KeyTentGuid, "")))
            {
                TentManager.ConfigurePieceIndestructibleAndLights(__instance.gameObject);
            }
        }

        // Hover text of the tent ward shows tier, owner and upgrade cost
        [HarmonyPatch(typeof(PrivateArea), "GetHoverText")]
        [HarmonyPrefix]
        public static bool PrivateArea_GetHoverText_Prefix(PrivateArea __instance, ref string __result)
        {
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
                return true;

            if (string.IsNullOrEmpty(nview.GetZDO().GetString(TentManager.KeyTentGuid, "")))
                return true;

            // The tier is clamped to 1..MaxTier, so a missing or corrupt value shows as tier 1.
            int tier = Mathf.Clamp(nview.GetZDO().GetInt(TentManager.KeyTentTier, 1), 1, TentTierConfig.MaxTier);
            string ownerName = nview.GetZDO().GetString(TentManager.KeyTentOwnerName, "Nomad");

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"<color=orange>Nomad Tent (Tier {tier}/{TentTierConfig.MaxTier})</color>");
            sb.AppendLine("Owner: " + ownerName);

            // At tier 3, for example, the five items from GetUpgradeCost(3) are listed under
            // "Upgrade to Tier 4". At MaxTier a completion line replaces the list.
            if (tier < TentTierConfig.MaxTier)
            {
                UpgradeRequirement[] cost = TentTierConfig.GetUpgradeCost(tier);
                sb.AppendLine($"[<color=yellow>E</color>] Upgrade to Tier {tier + 1}:");
                foreach (UpgradeRequirement req in cost)
                {
                    sb.AppendLine($"  • {req.Amount}x {req.DisplayName}");
                }
            }
            else
            {
                sb.AppendLine("<color=green>Max Tier Reached</color>");
            }

            // The pack-up key is shown by its KeyCode name, "Q" by default.
            sb.AppendLine($"[<color=yellow>{Plugin.PackUpKey.Value}</color> / <color=yellow>Shift+E</color>] Pack Up Tent");
            __result = sb.ToString();
            // Returning false replaces the vanilla ward hover text entirely, but only for tent
            // wards.
            return false;
        }

        // Interacting with the tent ward upgrades the tent
        [HarmonyPatch(typeof(PrivateArea), "Interact")]
        [HarmonyPrefix]
        public static bool PrivateArea_Interact_Prefix(PrivateArea __instance, Humanoid human, bool hold, ref bool __result)
        {
            // Hold interactions fall through to the original method.
            if (hold)
                return true;

            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
                return true;

            if (string.IsNullOrEmpty(nview.GetZDO().GetString(TentManager.KeyTentGuid, "")))
                return true;

            if (human is Player player)
            {
                TentManager.TryUpgradeTent(player, nview);
            }

            // For a tent ward the vanilla Interact is skipped, so a tap never toggles the ward.
            // TryUpgradeTent shows its own messages for a missing owner, missing materials or max
            // tier.
            __result = true;
            return false;
        }

        // Tent stations report at least the level granted by the tent tier
        [HarmonyPatch(typeof(CraftingStation), "GetLevel")]
        [HarmonyPostfix]
        public static void CraftingStation_GetLevel_Postfix(CraftingStation __instance, ref int __result)
        {
            if (__instance == null)
                return;

            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
                return;

            if (string.IsNullOrEmpty(nview.GetZDO().GetString(TentManager.KeyTentGuid, "")))
                return;

            // Mathf.Max below means a tier can only raise a station's level. For example, a tier 4
            // tent forge whose vanilla level is 1 reports Max(1, 5) = 5.
            int tier = Mathf.Clamp(nview.GetZDO().GetInt(TentManager.KeyTentTier, 1), 1, TentTierConfig.MaxTier);
            // Prefab names are lowercased before comparison. Tent stations with other prefab names
            // keep their vanilla level.
            string prefabName = Utils.GetPrefabName(__instance.gameObject).ToLowerInvariant();

            if (prefabName == "piece_workbench")
            {
                __result = Mathf.Max(__result, TentTierConfig.GetEffectiveWorkbenchLevel(tier));
                return;
            }
            if (prefabName == "forge")
            {
                __result = Mathf.Max(__result, TentTierConfig.GetEffectiveForgeLevel(tier));
                return;
            }
            if (prefabName == "piece_cauldron")
            {
                __result = Mathf.Max(__result, TentTierConfig.GetEffectiveCauldronLevel(tier));
                return;
            }
            if (prefabName == "blackforge")
            {
                __result = Mathf.Max(__result, TentTierConfig.GetEffectiveBlackForgeLevel(tier));
            }
        }

        // From Tier 5 the tent black forge repairs any damaged item
        [HarmonyPatch(typeof(InventoryGui), "CanRepair")]
        [HarmonyPostfix]
        public static void InventoryGui_CanRepair_Postfix(ItemDrop.ItemData item, ref bool __result)
        {
            // This only turns a vanilla "cannot repair" into "can repair". Results that are
            // already true are left alone.
            if (__result || item == null || Player.m_localPlayer == null)
                return;

            CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
            if (station == null)
                return;

            ZNetView nview = station.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
                return;

            if (string.IsNullOrEmpty(nview.GetZDO().GetString(TentManager.KeyTentGuid, "")))
                return;

            int tier = Mathf.Clamp(nview.GetZDO().GetInt(TentManager.KeyTentTier, 1), 1, TentTierConfig.MaxTier);
            string prefabName = Utils.GetPrefabName(station.gameObject).ToLowerInvariant();

            // For example, at tier 5 with the tent black forge as the current station, an item at
            // 40 of 100 durability becomes repairable.
            if (tier >= 5 && prefabName == "blackforge" && item.m_durability < item.GetMaxDurability())
            {
                __result = true;
            }
        }
    }

    // From Tier 5 the tent black forge also serves recipes of other stations
    [HarmonyPatch]
    public static class PlayerHaveRequirementsPatch
    {
        [HarmonyTargetMethod]
        public static MethodBase TargetMethod()
        {
            // Picks the first HaveRequirements overload whose first parameter is a Recipe and that
            // has at least three parameters. Harmony binds the postfix's recipe, discover and
            // qualityLevel parameters by name.
            return typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "HaveRequirements" && m.GetParameters().Length >= 3 && m.GetParameters()[0].ParameterType == typeof(Recipe));
        }

        [HarmonyPostfix]
        public static void Postfix(Player __instance, Recipe recipe, bool discover, int qualityLevel, ref bool __result)
        {
            // Runs only when the vanilla check failed and the recipe names a station. Recipes
            // without a station are left as they are.
            if (__result || recipe == null || recipe.m_craftingStation == null)
                return;

            CraftingStation station = __instance.GetCurrentCraftingStation();
            if (station == null)
                return;

            ZNetView nview = station.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
                return;

            if (string.IsNullOrEmpty(nview.GetZDO().GetString(TentManager.KeyTentGuid, "")))
                return;

            int tier = Mathf.Clamp(nview.GetZDO().GetInt(TentManager.KeyTentTier, 1), 1, TentTierConfig.MaxTier);
            if (tier < 5)
                return;

            if (Utils.GetPrefabName(station.gameObject).ToLowerInvariant() != "blackforge")
                return;

            string requiredStation = Utils.GetPrefabName(recipe.m_craftingStation.gameObject).ToLowerInvariant();
            // For example, at tier 5 a recipe needing forge level 6 passes, because
            // GetEffectiveForgeLevel(5) is 7, which is at least 6.
            int requiredLevel = recipe.GetRequiredStationLevel(qualityLevel);

            bool levelMet = false;
            if (requiredStation == "piece_workbench" && TentTierConfig.GetEffectiveWorkbenchLevel(tier) >= requiredLevel)
                levelMet = true;
            if (requiredStation == "forge" && TentTierConfig.GetEffectiveForgeLevel(tier) >= requiredLevel)
                levelMet = true;
            if (requiredStation == "blackforge" && TentTierConfig.GetEffectiveBlackForgeLevel(tier) >= requiredLevel)
                levelMet = true;
            // Recipes of the galdr table, piece_magetable, are served only from tier 6, whose
            // effective table level is 3.
            if (tier >= 6 && requiredStation == "piece_magetable" && TentTierConfig.GetEffectiveGaldrTableLevel(tier) >= requiredLevel)
                levelMet = true;

            if (!levelMet)
                return;

            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req.m_resItem == null)
                    continue;

                int amount = req.GetAmount(qualityLevel);
                // Each requirement with a positive amount is counted in the inventory by its
                // shared name. A single shortfall keeps the result false.
                if (amount > 0 && __instance.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true) < amount)
                    return;
            }

            __result = true;
        }
    }
}
