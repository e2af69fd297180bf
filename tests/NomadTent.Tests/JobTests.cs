/*
 * Checks each tent feature end to end against the stubbed game, one fact per job. Every test
 * begins with Start, then acts as the player through the statically imported Play helpers such as
 * Give, Build, Look, Interact, Key, Craft, Use and Pitch. It then reads back Message, item counts
 * and the tent's pieces with the ZDO keys TentManager defines. Engine.Step advances frames where a
 * result is checked only later, such as after an upgrade or a re-pitch. Several tests call Start
 * again midway to check a second case on another tent.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using static NomadTent.Tests.Play;

namespace NomadTent.Tests
{
    /// <summary>
    /// One test for each job in JOBS.md, in its order.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Prefab name of the tent kit, used both to find the kit item and to count it.
        /// </summary>
        private const string Kit = TentManager.KitPrefabName;

        /// <summary>
        /// Harmony reports every method whose patch owners include the plugin's GUID, named as
        /// Type.Method and sorted by name, so the comparison with an expected array doesn't depend
        /// on the order the patches were applied.
        /// </summary>
        private static string[] PatchedByPlugin() => Harmony.GetAllPatchedMethods()
            .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGUID)).Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();

        [Fact]
        public void Job01_LoadsWithConfigAndPatches_UnloadsCleanly()
        {
            var log = new StringWriter();
            // System.Console is spelled out because the global Console class from the stubs would
            // otherwise be chosen.
            TextWriter stdout = System.Console.Out;
            // Output is captured only while Start runs, to find the patch log line; the finally
            // restores the real writer so that a throwing Start doesn't leave later output
            // swallowed.
            System.Console.SetOut(log);
            try
            {
                Start();
            }
            finally
            {
                System.Console.SetOut(stdout);
            }
            // The first Start writes the defaults to the config file: Q as the pack-up key and a
            // tent radius of 8.
            string config = File.ReadAllText(ConfigPath);
            Assert.Contains("PackUpKey = Q", config);
            Assert.Contains("TentRadius = 8", config);
            Assert.Contains("Patched Humanoid.UseItem(Inventory, ItemData, Boolean)", log.ToString());
            // The plugin must patch exactly these ten game methods; an extra patch or a lost one
            // both fail the check.
            Assert.Equal(new[] { "Bed.Interact", "CraftingStation.GetLevel", "Humanoid.UseItem", "InventoryGui.CanRepair", "InventoryGui.DoCrafting",
                "Piece.Awake", "Player.ConsumeItem", "Player.HaveRequirements", "PrivateArea.GetHoverText", "PrivateArea.Interact" }, PatchedByPlugin());

            // Editing the file and restarting with keepConfig shows that values are read back from
            // it: the key becomes G and the pitched ward's radius becomes 5 instead of 8.
            File.WriteAllText(ConfigPath, config.Replace("PackUpKey = Q", "PackUpKey = G").Replace("TentRadius = 8", "TentRadius = 5"));
            Start(keepConfig: true);
            Assert.Equal(KeyCode.G, Plugin.PackUpKey.Value);
            Assert.Equal(5f, Pitch().m_radius);

            // Unity applies Object.Destroy only at the end of the frame, so a step runs before
            // checking that every patch is gone.
            Object.Destroy(Plugin.Instance);
            Engine.Step();
            Assert.Empty(PatchedByPlugin());
            // The private static event field of Jotunn's ItemManager is null only when no handler
            // is still subscribed, so after unload nothing, the plugin included, listens for item
            // registration.
            Assert.Null(typeof(ItemManager).GetField("OnItemsRegistered", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
        }

        [Fact]
        public void Job02_KitAndRecipeAreRegistered()
        {
            Start();
            ItemDrop.ItemData.SharedData kit = ObjectDB.instance.GetItemPrefab(Kit).GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(ItemDrop.ItemData.ItemType.Consumable, kit.m_itemType);
            Assert.Equal(ItemDrop.ItemData.ItemType.Shield, ObjectDB.instance.GetItemPrefab("ShieldWood").GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType);
            Assert.Equal((1, 1f, true), (kit.m_maxStackSize, kit.m_weight, kit.m_teleportable));
            // Same rather than Equal: the kit must reuse the bed piece's own sprite object as its
            // first icon.
            Assert.Same(ZNetScene.instance.GetPrefab("piece_bed02").GetComponent<Piece>().m_icon, kit.m_icons[0]);

            // Single fails if the kit recipe was registered twice or not at all.
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == Kit);
            Assert.Same(ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>(), recipe.m_craftingStation);
            Assert.Equal(1, recipe.m_minStationLevel);
            // Resources are compared as name and amount in this order, so reordering the recipe
            // also fails the test.
            Assert.Equal(new[] { "Wood 20", "LeatherScraps 10", "DeerHide 5", "Stone 5" }, recipe.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount}"));
        }

        [Fact]
        public void Job03_CraftsOneKit_RefusedWhileOneIsCarriedOrPitched()
        {
            Start();
            // Each material is given at twice the kit's cost, so one craft leaves exactly half:
            // wood 40 to 20, scraps 20 to 10, hide 10 to 5, stone 10 to 5.
            Give("Wood", 40);
            Give("LeatherScraps", 20);
            Give("DeerHide", 10);
            Give("Stone", 10);
            // Height 31 puts pieces just above the stub world's water level of 30, and the tests
            // build at this height throughout.
            Build("piece_workbench", new Vector3(0f, 31f, 3f));
            // Using the workbench makes it the player's current station, which the kit recipe
            // names.
            Look("piece_workbench");
            Interact();

            Craft(Kit);
            Assert.Equal((1, 20, 10, 5, 5), (Count(Kit), Count("Wood"), Count("LeatherScraps"), Count("DeerHide"), Count("Stone")));
            // A second craft while the kit is still carried is refused and takes no wood.
            Craft(Kit);
            Assert.Equal("You already have a Nomad Tent Kit.", Message);
            Assert.Equal((1, 20), (Count(Kit), Count("Wood")));

            // Pitching uses up the kit, so its count drops to 0, yet the pitched tent still blocks
            // crafting another.
            Use(Find(Kit));
            Craft(Kit);
            Assert.Equal("You already have a pitched Nomad Tent. Pack it up first.", Message);
            Assert.Equal((0, 20), (Count(Kit), Count("Wood")));
        }

        [Fact]
        public void Job04_PitchesTierOneAheadOfThePlayer()
        {
            Player alice = Start();
            // The ward ends up at z 7.5 with radius 8. The tree at z 30 is 22.5 away and survives.
            // The tree at z 9 (1.5 away), the log (2.5) and the rock (about 3.6) lie inside and
            // get cleared.
            GameObject farTree = Build("Beech1", new Vector3(0f, 31f, 30f));
            Build("Beech1", new Vector3(0f, 31f, 9f));
            Build("Beech_log", new Vector3(2f, 31f, 6f));
            Build("Rock_4", new Vector3(-1f, 31f, 11f));

            PrivateArea ward = Pitch();

            Assert.Equal("Nomad Tent (Tier 1) pitched!", Message);
            Assert.Equal(0, Count(Kit));
            // Vectors are compared as Unity prints them, rounded, so float noise below that
            // precision does not fail the check.
            Assert.Equal(new Vector3(0f, 31f, 7.5f).ToString(), ward.transform.position.ToString());
            // All six pieces of a tier 1 tent carry the same 32-character guid, tier 1 and Alice
            // as owner, and each has its own local position.
            ZDO[] zdos = Pieces().Select(v => v.GetZDO()).ToArray();
            string guid = zdos[0].GetString(TentManager.KeyTentGuid);
            Assert.Equal(6, zdos.Length);
            Assert.Equal(32, guid.Length);
            Assert.All(zdos, z => Assert.Equal((guid, 1, alice.GetPlayerID(), "Alice"), (z.GetString(TentManager.KeyTentGuid), z.GetInt(TentManager.KeyTentTier),
                z.GetLong(TentManager.KeyTentOwnerId), z.GetString(TentManager.KeyTentOwnerName))));
            Assert.Equal(6, zdos.Select(z => z.GetString(TentManager.KeyTentLocalPos)).Distinct().Count());
            Assert.Equal((8f, true), (ward.m_radius, ward.IsEnabled()));
            // The tent bed belongs to the owner at once, without any interaction.
            Assert.Equal(alice.GetPlayerID(), Piece<Bed>("piece_bed02").GetOwner());
            // Only the far tree survives; no log or destructible is left anywhere.
            Assert.Equal(new Object[] { farTree.GetComponent<TreeBase>() }, Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None));
            Assert.Empty(Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None));
            Assert.Empty(Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None));
            // The tent's ground change lives on a GameObject named after its guid, which Job07
            // checks is removed on pack-up.
            Assert.NotNull(GameObject.Find("NomadTent_TerrainModifier_" + guid));
        }

        [Fact]
        public void Job05_WardHoverShowsTierOwnerCostsAndKey()
        {
            Player alice = Start();
            Pitch();
            Look("guard_stone");
            string text = alice.GetHoverObject().GetComponentInParent<Hoverable>().GetHoverText();
            // The tier is shown out of 7, along with the next tier's cost and both pack-up keys in
            // yellow tags.
            Assert.Contains("Nomad Tent (Tier 1/7)", text);
            Assert.Contains("Owner: Alice", text);
            Assert.Contains("Upgrade to Tier 2:", text);
            Assert.Contains("10x Core Wood", text);
            Assert.Contains("[<color=yellow>Q</color> / <color=yellow>Shift+E</color>] Pack Up Tent", text);

            alice = Start();
            // At tier 7 there is no next tier, so the cost line gives way to Max Tier Reached.
            Pitch(Tier(7));
            Look("guard_stone");
            text = alice.GetHoverObject().GetComponentInParent<Hoverable>().GetHoverText();
            Assert.Contains("Nomad Tent (Tier 7/7)", text);
            Assert.Contains("Max Tier Reached", text);
        }

        [Fact]
        public void Job06_UpgradesInPlaceKeepingContents_RefusedWhenShortOrAtMax()
        {
            Start();
            // The sword takes hotbar slot 1, so key 1 can put it on the stand before the upgrade.
            Give("SwordBronze");
            PrivateArea ward = Pitch();
            Vector3 place = ward.transform.position;
            string guid = ward.GetComponent<ZNetView>().GetZDO().GetString(TentManager.KeyTentGuid);
            // A stone in the chest and the displayed sword are set up to check that both survive
            // the rebuild.
            Piece<Container>("piece_chest_wood").GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData.Clone());
            Look("itemstand");
            Key(KeyCode.Alpha1);
            // The full tier 1 to 2 cost is given except for one RoundLog, which the refusal
            // reports as 10x Core Wood.
            UpgradeRequirement[] cost = TentTierConfig.GetUpgradeCost(1);
            foreach (UpgradeRequirement req in cost)
            {
                Give(req.Prefab, req.Prefab == "RoundLog" ? req.Amount - 1 : req.Amount);
            }

            Look("guard_stone");
            Interact();
            Assert.Equal("Missing upgrade materials (10x Core Wood).", Message);
            // A refused upgrade takes nothing: 9 logs and all 6 eyes remain.
            Assert.Equal((9, 6), (Count("RoundLog"), Count("GreydwarfEye")));

            Give("RoundLog");
            // An empty tier 2 blueprint beside the plugin's assembly makes the upgrade fail; the
            // finally deletes it so the next Interact can succeed.
            string emptyBlueprint = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "blueprints", "NomadTent_T2.blueprint");
            Directory.CreateDirectory(Path.GetDirectoryName(emptyBlueprint));
            File.WriteAllText(emptyBlueprint, "");
            try
            {
                Interact();
            }
            finally
            {
                File.Delete(emptyBlueprint);
            }
            Assert.Equal("Failed to upgrade Nomad Tent.", Message);
            // A failed upgrade also keeps every material and the six tier 1 pieces.
            Assert.Equal((10, 6, 6), (Count("RoundLog"), Count("GreydwarfEye"), Pieces().Length));

            Interact();
            Engine.Step(5);
            Assert.Equal("Nomad Tent upgraded to Tier 2!", Message);
            Assert.All(cost, req => Assert.Equal(0, Count(req.Prefab)));
            // Tier 2 has nine pieces, all with the old guid and tier 2; the ward stays where it
            // stood, and the chest's stone and the stand's sword carry over.
            Assert.Equal(9, Pieces().Length);
            Assert.All(Pieces(), v => Assert.Equal((guid, 2), (v.GetZDO().GetString(TentManager.KeyTentGuid), v.GetZDO().GetInt(TentManager.KeyTentTier))));
            Assert.Equal(place.ToString(), Piece<PrivateArea>("guard_stone").transform.position.ToString());
            // $item_stone is the stone's shared name, a token that the stub Localization leaves as
            // it is.
            Assert.Equal(1, Piece<Container>("piece_chest_wood").GetInventory().CountItems("$item_stone"));
            Assert.NotNull(Piece<Transform>("itemstand").Find("attach").Find("NomadTent_DisplayVisual_0"));

            Start();
            Pitch(Tier(7));
            Look("guard_stone");
            Interact();
            Assert.Equal("Nomad Tent is already at Maximum Tier!", Message);
        }

        [Fact]
        public void Job07_PacksUpIntoAKit_WithQOrShiftE_NotWhileAScreenIsOpen()
        {
            Player alice = Start();
            string guid = Pitch().GetComponent<ZNetView>().GetZDO().GetString(TentManager.KeyTentGuid);
            // While the inventory screen is open, Q does nothing and the tent keeps its six
            // pieces.
            InventoryGui.instance.Show();
            Key(KeyCode.Q);
            InventoryGui.instance.Hide();
            Assert.Equal(6, Pieces().Length);

            Key(KeyCode.Q);
            // Packing removes every piece and the ground modifier. It gives back a kit whose data
            // is in the V3 format and refers to the old guid.
            Assert.Equal("Packed up Nomad Tent (Tier 1)!", Message);
            Assert.Empty(Pieces());
            Assert.Null(GameObject.Find("NomadTent_TerrainModifier_" + guid));
            ItemDrop.ItemData kit = Find(Kit);
            Assert.StartsWith("V3|", kit.m_customData["NomadTent_Data"]);
            Assert.Equal(guid, kit.m_customData["NomadTent_GuidRef"]);

            // After re-pitching, the inventory is loaded with 32 stacks of 50 stone. The next
            // pack-up then leaves the kit on the ground, as the only ItemDrop, within 1.5 of the
            // player.
            Use(kit);
            for (int i = 0; i < 32; i++)
            {
                Give("Stone", 50);
            }
            // Shift+E is the second pack-up binding shown in the ward's hover text.
            Key(KeyCode.LeftShift, KeyCode.E);
            Assert.Equal("Packed up Nomad Tent (Tier 1)!", Message);
            ItemDrop dropped = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single();
            Assert.Equal(Kit, dropped.m_itemData.m_dropPrefab.name);
            Assert.True(Vector3.Distance(alice.transform.position, dropped.transform.position) < 1.5f);
        }

        [Fact]
        public void Job08_PackedKitPitchesWithChestItemsAndDisplays_V2Too()
        {
            Start();
            Give("SwordBronze");
            Pitch();
            // The crafter name holds |, : and the comma, which the V2 data below uses as
            // separators, plus a semicolon. Every field and the custom rune entry must still come
            // back unchanged after packing.
            ItemDrop.ItemData sword = ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData.Clone();
            (sword.m_stack, sword.m_durability, sword.m_quality, sword.m_crafterID, sword.m_crafterName) = (1, 40f, 3, 77L, "Bo|b:,;");
            sword.m_customData["rune"] = "fire";
            Piece<Container>("piece_chest_wood").GetInventory().AddItem(sword);
            Look("itemstand");
            // Key 1 displays the sword and R turns it 90° about Y before Q packs the tent.
            Key(KeyCode.Alpha1);
            Key(KeyCode.R);
            Key(KeyCode.Q);

            Use(Find(Kit));
            // Re-pitching the packed kit restores the chest item and the display, checked after
            // five frames.
            Engine.Step(5);
            ItemDrop.ItemData back = Piece<Container>("piece_chest_wood").GetInventory().GetAllItems().Single();
            Assert.Equal((1, 40f, 3, 77L, "Bo|b:,;", "fire"), (back.m_stack, back.m_durability, back.m_quality, back.m_crafterID, back.m_crafterName, back.m_customData["rune"]));
            Look("itemstand");
            // The rotation survives packing as (0°/90°/0°).
            Assert.Contains("[Displaying: SwordBronze (0°/90°/0°)]", Player.m_localPlayer.GetHoverObject().GetComponentInParent<Hoverable>().GetHoverText());
            // Bob pitches a tent at (60, 60). The two tents get distinct guids, and only Alice's
            // chest holds anything.
            As("Bob");
            GoTo(60f, 60f);
            Pitch();
            Assert.Equal(2, Pieces().Select(v => v.GetZDO().GetString(TentManager.KeyTentGuid)).Distinct().Count());
            Assert.Single(Pieces().Select(v => v.GetComponent<Container>()), c => c != null && c.GetInventory().GetAllItems().Count > 0);

            Start();
            // b64 turns text into base64 so that legacy V2 kit data can be written by hand.
            string b64(string s) => System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s));
            // The hand-written V2 data gives guid old and tier 2 and holds one display entry. The
            // tent keeps that guid and tier and shows the display on the stand.
            Pitch($"V2|{b64("old")}|2|0|1|{b64("2.50_0.00_2.50")}:{b64("Bow")},,1,100,1,0,0,|");
            Engine.Step(5);
            Assert.Equal(("old", 2), (Pieces()[0].GetZDO().GetString(TentManager.KeyTentGuid), Pieces()[0].GetZDO().GetInt(TentManager.KeyTentTier)));
            Assert.NotNull(Piece<Transform>("itemstand").Find("attach").Find("NomadTent_DisplayVisual_0"));
        }

        [Fact]
        public void Job09_TentBedServesOnlyItsOwner()
        {
            Start();
            Pitch();
            As("Bob");
            // Bob's use, alt claim and hold each get the tent's refusal naming Alice. The stub Bed
            // would stay silent on hold and name no owner, so these messages come from the patched
            // Bed.Interact.
            Look("piece_bed02");
            Interact();
            Assert.Equal("Only Alice can use this bed.", Message);
            Interact(alt: true);
            Assert.Equal("Only Alice can claim this bed.", Message);
            Interact(hold: true);
            Assert.Equal("Only Alice can claim this bed.", Message);

            Player alice = As("Alice");
            GameObject bed = Look("piece_bed02");
            // For Alice the bed sets her profile's spawn point to the bed's position.
            Assert.True(Interact());
            Assert.Equal("Spawn point set.", Message);
            Assert.Equal(bed.transform.position, alice.m_profile.m_customSpawnPoint);
        }

        [Fact]
        public void Job10_OnlyTheOwnerControlsTheTentWard()
        {
            Start();
            PrivateArea ward = Pitch();
            As("Bob");
            // Bob carries the full upgrade cost, so the refusal comes from ownership, not
            // materials.
            foreach (UpgradeRequirement req in TentTierConfig.GetUpgradeCost(1))
            {
                Give(req.Prefab, req.Amount);
            }
            Look("guard_stone");
            Interact();
            Assert.Equal("Only Alice can control this tent ward.", Message);
            // Nothing changes: the ward stays enabled, the tent stays at tier 1 and Bob keeps all
            // 6 eyes. The stub ward's own refusal text differs, so the message comes from the
            // plugin's patch.
            Assert.Equal((true, 1, 6), (ward.IsEnabled(), ward.GetComponent<ZNetView>().GetZDO().GetInt(TentManager.KeyTentTier), Count("GreydwarfEye")));
        }

        [Fact]
        public void Job11_TentPiecesArePermanentAndFiresFull_AlsoAfterReload()
        {
            Player alice = Start();
            Pitch();
            // The same checks run twice, the second time after ZNetScene.Reload, so the tent's
            // changes must hold for reloaded objects too.
            for (int pass = 0; pass < 2; pass++)
            {
                Engine.Step(2);
                // Tent pieces have no Piece component and a disabled WearNTear, and the chest
                // cannot be removed.
                Assert.All(Pieces(), v => Assert.Equal((null, false), (v.GetComponent<Piece>(), v.GetComponent<WearNTear>().enabled)));
                Look("piece_chest_wood");
                Assert.False(alice.RemovePiece());
                Fireplace fire = Piece<Fireplace>("fire_pit");
                // Without infinite fuel, the stub fire would lose a third of a unit each second
                // from its start of 3. After 500 frames the tent fire is instead infinite and at
                // its maximum of 10.
                Engine.Step(500);
                Assert.Equal((true, fire.m_maxFuel), (fire.m_infiniteFuel, fire.GetFuel()));
                Assert.NotNull(fire.GetComponent<TentLightFuelKeeper>());
                ZNetScene.instance.Reload();
            }
        }

        [Fact]
        public void Job12_TentStationsReportTheTierLevel_OthersTheirOwn()
        {
            Start();
            Pitch(Tier(4));
            // At tier 4 the tent's forge reports level 5, the workbench 4 and the cauldron 3. A
            // forge built apart keeps the stub's base level 1.
            Look("forge");
            Interact();
            Assert.Equal("Forge (level 5)", Message);
            Assert.Equal((4, 3), (Piece<CraftingStation>("piece_workbench").GetLevel(), Piece<CraftingStation>("piece_cauldron").GetLevel()));
            Assert.Equal(1, Build("forge", new Vector3(40f, 31f, 0f)).GetComponent<CraftingStation>().GetLevel());

            Start();
            // At tier 5 the tent's black forge reports level 3.
            Pitch(Tier(5));
            Assert.Equal(3, Piece<CraftingStation>("blackforge").GetLevel());
        }

        [Fact]
        public void Job13_TentBlackForgeRepairsAnyDamagedItemFromTierFive()
        {
            Start();
            ItemDrop.ItemData helmet = Give("HelmetLeather");
            // A black forge built outside any tent repairs nothing here, so the helmet stays at
            // 50.
            Build("blackforge", new Vector3(0f, 31f, -3f));
            Look("blackforge");
            Interact();
            helmet.m_durability = 50f;
            InventoryGui.instance.RepairItems();
            Assert.Equal(50f, helmet.m_durability);

            Pitch(Tier(5));
            // Next to the tier 5 tent, its black forge repairs the same helmet to its full 100.
            GoTo(0f, 8f);
            Look("blackforge");
            Interact();
            InventoryGui.instance.RepairItems();
            Assert.Equal(100f, helmet.m_durability);
        }

        [Fact]
        public void Job14_TentBlackForgeCraftsOtherStationsRecipes()
        {
            Player alice = Start();
            Recipe sword = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "SwordBronze");
            Recipe cape = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "CapeFeather");
            Pitch(Tier(5));
            Look("blackforge");
            Interact();
            Assert.False(alice.HaveRequirements(sword, false, 1));
            Give("Bronze", 8);
            Give("Wood", 2);
            Give("CelestialFeather", 4);
            Give("Eitr", 2);
            Assert.False(alice.HaveRequirements(cape, false, 1));
            Craft("SwordBronze");
            // The black forge crafts another station's recipe and takes all 8 bronze.
            Assert.Equal((1, 0), (Count("SwordBronze"), Count("Bronze")));

            // Setting the forge's tier in its ZDO to 6 is enough for the cape, so the check reads
            // the tier on every call.
            Piece<ZNetView>("blackforge").GetZDO().Set(TentManager.KeyTentTier, 6);
            Assert.True(alice.HaveRequirements(cape, false, 1));
        }

        [Fact]
        public void Job15_StandsDisplayHotbarItemsByKind()
        {
            Player alice = Start();
            // Hotbar slots follow the order given: 1 sword, 2 cooked meat, 3 deer trophy, 4
            // helmet, 5 chest, 6 legs, 7 cape, 8 shield.
            foreach (string item in new[] { "SwordBronze", "CookedMeat", "TrophyDeer", "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeFeather", "ShieldWood" })
            {
                Give(item);
            }
            Pitch(Tier(3));
            Look("itemstand");
            Key(KeyCode.Alpha1);
            Assert.Equal("Displayed SwordBronze from slot 1.", Message);
            Assert.NotNull(Piece<Transform>("itemstand").Find("attach").Find("NomadTent_DisplayVisual_0"));
            // Displaying does not take the item, so the sword is still in the inventory.
            Assert.Equal(1, Count("SwordBronze"));
            Hoverable stand = alice.GetHoverObject().GetComponentInParent<Hoverable>();
            Assert.Equal("Display Stand", stand.GetHoverName());
            Assert.Contains("[Displaying: SwordBronze (0°/0°/0°)]", stand.GetHoverText());
            // Using the stand only shows the key help.
            Interact();
            Assert.Equal("Press 1-8 to display, or Rotate: R (Y), Shift+R (X), Ctrl+R (Z).", Message);
            Key(KeyCode.Alpha2);
            Assert.Equal("That item cannot be displayed on this stand.", Message);

            // The trophy stand takes only trophies: the sword in slot 1 is refused and the deer
            // trophy in slot 3 is shown.
            Look("trophystand");
            Key(KeyCode.Alpha1);
            Assert.Equal("That item cannot be displayed on this stand.", Message);
            Key(KeyCode.Alpha3);
            Assert.Equal("Trophy Display Stand", alice.GetHoverObject().GetComponentInParent<Hoverable>().GetHoverName());
            Assert.Equal("Displayed TrophyDeer from slot 3.", Message);

            Look("ArmorStand");
            // Keys 4, 5, 6, 7, 1 and 8 put the helmet, chest, legs, cape, sword and shield on the
            // armor stand. Each visual is numbered by its socket's place in the list below, from 0
            // for the helmet to 5 for the left hand.
            foreach (KeyCode key in new[] { KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha1, KeyCode.Alpha8 })
            {
                Key(key);
            }
            Transform armor = Piece<Transform>("ArmorStand");
            string[] sockets = { "helmet", "chest", "legs", "shoulders", "right_hand", "left_hand" };
            Assert.All(Enumerable.Range(0, 6), i => Assert.NotNull(armor.Find(sockets[i]).Find("NomadTent_DisplayVisual_" + i)));
            // Food fits no armor stand slot; once the meat is removed, slot 2 is reported empty
            // instead.
            Key(KeyCode.Alpha2);
            Assert.Equal("That item does not fit any slot on this Armor Stand.", Message);
            alice.GetInventory().RemoveItem(Find("CookedMeat"), 1);
            Key(KeyCode.Alpha2);
            Assert.Equal("Hotbar slot 2 is empty.", Message);
        }

        [Fact]
        public void Job16_RotatesTheDisplayedItemAboutEachAxis()
        {
            Player alice = Start();
            Give("SwordBronze");
            Pitch(Tier(2));
            Look("itemstand");
            // R with nothing displayed is refused.
            Key(KeyCode.R);
            Assert.Equal("Nothing displayed to rotate.", Message);
            Key(KeyCode.Alpha1);
            // R, Shift+R and Ctrl+R each add 90° about Y, X and Z. The hover shows X/Y/Z, and the
            // visual's local rotation equals Euler(90, 90, 90).
            Key(KeyCode.R);
            Key(KeyCode.LeftShift, KeyCode.R);
            Key(KeyCode.LeftControl, KeyCode.R);
            Assert.Equal("Rotated Z (90°).", Message);
            Assert.Contains("(90°/90°/90°)", alice.GetHoverObject().GetComponentInParent<Hoverable>().GetHoverText());
            Quaternion turned = Piece<Transform>("itemstand").Find("attach").Find("NomadTent_DisplayVisual_0").localRotation;
            Assert.Equal(Quaternion.Euler(90f, 90f, 90f).ToString(), turned.ToString());

            Look("ArmorStand");
            // On the armor stand R rotates nothing: the last message is still the display one and
            // the visual keeps the identity rotation.
            Key(KeyCode.Alpha1);
            Key(KeyCode.R);
            Assert.Equal("Displayed SwordBronze from slot 1.", Message);
            Assert.Equal(Quaternion.identity.ToString(), Piece<Transform>("ArmorStand").Find("right_hand").Find("NomadTent_DisplayVisual_4").localRotation.ToString());
        }
    }
}
