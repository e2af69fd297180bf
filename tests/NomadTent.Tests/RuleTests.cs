/*
 * Checks the tier tables, kit payload parsing, restoring saved chests, owner checks and the
 * refusals to pitch. Each scenario begins with Start, so no state carries over from the one
 * before. B64 and Item assemble payloads by hand, with base64 names and fields separated by '|',
 * ':', ';' and ','.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;
using static NomadTent.Tests.Play;

namespace NomadTent.Tests
{
    /// <summary>
    /// The rules, branches and refusals that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        /// <summary>
        /// A comma-separated item entry whose third field is the stack size. The other fields are
        /// fixed.
        /// </summary>
        private static string Item(string prefab, int stack) => $"{B64(prefab)},,{stack},100,1,0,0,";

        /// <summary>
        /// Each row gives a tier, the length of its upgrade cost list, then the effective
        /// workbench, forge, cauldron, black forge and galdr table levels. Tiers 7 and 8 have no
        /// costs and equal levels, so the levels stop rising at tier 7.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 1, 0, 0, 0, 0)]
        [InlineData(1, 5, 1, 0, 0, 0, 0)]
        [InlineData(2, 5, 2, 1, 1, 0, 0)]
        [InlineData(3, 5, 3, 2, 2, 0, 0)]
        [InlineData(4, 5, 4, 5, 3, 0, 0)]
        [InlineData(5, 5, 4, 7, 4, 3, 0)]
        [InlineData(6, 6, 4, 7, 5, 4, 3)]
        [InlineData(7, 0, 4, 7, 6, 5, 4)]
        [InlineData(8, 0, 4, 7, 6, 5, 4)]
        public void TierTables(int tier, int costs, int workbench, int forge, int cauldron, int blackForge, int galdr)
        {
            Assert.Equal(costs, TentTierConfig.GetUpgradeCost(tier).Length);
            Assert.Equal((workbench, forge, cauldron, blackForge, galdr), (TentTierConfig.GetEffectiveWorkbenchLevel(tier),
                TentTierConfig.GetEffectiveForgeLevel(tier), TentTierConfig.GetEffectiveCauldronLevel(tier),
                TentTierConfig.GetEffectiveBlackForgeLevel(tier), TentTierConfig.GetEffectiveGaldrTableLevel(tier)));
        }

        [Fact]
        public void KitPayload_KeepsDecimalsUnderACommaCulture_UnknownPrefixGivesAFreshTent()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // This culture uses a comma as the decimal separator, so the round trip must keep 12.5
            // intact.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Start();
                Pitch();
                ItemDrop.ItemData sword = ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData.Clone();
                sword.m_durability = 12.5f;
                Piece<Container>("piece_chest_wood").GetInventory().AddItem(sword);
                // Packing with Q turns the chest contents into the kit's payload, and the next
                // line pitches from that kit.
                Key(KeyCode.Q);
                Use(Find(TentManager.KitPrefabName));
                // Single also proves that exactly one item came back.
                Assert.Equal(12.5f, Piece<Container>("piece_chest_wood").GetInventory().GetAllItems().Single().m_durability);
            }
            finally
            {
                // Restored in finally so that a failed assertion cannot leave the culture changed.
                CultureInfo.CurrentCulture = culture;
            }

            Start();
            Pitch($"V9|{B64("old")}|5|0|0|");
            ZDO ward = Piece<ZNetView>("guard_stone").GetZDO();
            // The unknown V9 prefix is ignored. The tent gets a new 32-character guid and tier 1
            // instead of the saved tier 5.
            Assert.Equal((32, 1), (ward.GetString(TentManager.KeyTentGuid).Length, ward.GetInt(TentManager.KeyTentTier)));
        }

        [Fact]
        public void Restore_MoreSavedChestsThanSpawnedShareOne_AndWhatDoesNotFitDropsAtThePlayer()
        {
            Player alice = Start();
            // Two saved chests: A holds one stack of 50 stone, and B holds ten stacks of 50 wood.
            string chests = $"{B64("A")}:1:{Item("Stone", 50)};|{B64("B")}:1:" + string.Concat(Enumerable.Repeat(Item("Wood", 50) + ";", 10)) + "|";
            Pitch($"V3|{B64("g")}|1|2|{chests}0|");
            Inventory chest = Piece<Container>("piece_chest_wood").GetInventory();
            // Both chests land in the one spawned chest: 50 stone and nine wood stacks, 450 in
            // all. The tenth wood stack does not fit.
            Assert.Equal((50, 450), (chest.CountItems("$item_stone"), chest.CountItems("$item_wood")));
            ItemDrop dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single();
            Assert.Equal(("Wood", 50), (dropped.m_itemData.m_dropPrefab.name, dropped.m_itemData.m_stack));
            // The stack that does not fit is dropped within a metre of the player.
            Assert.True(Vector3.Distance(alice.transform.position, dropped.transform.position) < 1f);
        }

        [Fact]
        public void Ownership_AnOwnerIdOfZeroRefusesEveryone()
        {
            Start();
            PrivateArea ward = Pitch();
            // Every tent piece gets an owner id of zero.
            Array.ForEach(Pieces(), v => v.GetZDO().Set(TentManager.KeyTentOwnerId, 0L));
            Key(KeyCode.Q);
            // Even Alice, who pitched the tent, is refused, while the messages still name her.
            Assert.Equal("Only Alice can pack up this Nomad Tent.", Message);
            Look("guard_stone");
            Interact();
            Assert.Equal("Only Alice can control this tent ward.", Message);
            Look("piece_bed02");
            Interact();
            Assert.Equal("Only Alice can use this bed.", Message);

            As("Bob");
            Key(KeyCode.Q);
            Assert.Equal("Only Alice can pack up this Nomad Tent.", Message);
            // Bob is refused as well, and all six tent pieces remain.
            Assert.Equal(6, Pieces().Length);
        }

        [Fact]
        public void Pitching_RefusedForASecondTent_NearAnotherTent_InsideAForeignWard_KitKept()
        {
            Start();
            Pitch();
            Pitch();
            Assert.Equal("You already have a pitched Nomad Tent. Pack it up first.", Message);
            // The refused pitch leaves the kit that Pitch gave in the inventory.
            Assert.Equal(1, Count(TentManager.KitPrefabName));

            As("Bob");
            GoTo(0f, 5f);
            Pitch();
            Assert.Equal("Too close to another pitched Nomad Tent.", Message);

            GoTo(40f, 0f);
            // Bob's own ward, which carries no tent guid, so Pieces does not count it.
            Build("guard_stone", new Vector3(45f, 31f, 0f));
            Look("guard_stone");
            Interact();
            Assert.Equal("Ward activated.", Message);
            As("Alice");
            // Alice packs up, which adds a second kit to the one kept from the refused pitch.
            Key(KeyCode.Q);
            GoTo(40f, -5f);
            Use(Find(TentManager.KitPrefabName));
            Assert.Equal("Blocked by a nearby Ward.", Message);
            // Both kits remain, and no tent pieces exist after the refusal inside Bob's ward.
            Assert.Equal((2, 0), (Count(TentManager.KitPrefabName), Pieces().Length));
        }
    }
}
