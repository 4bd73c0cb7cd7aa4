/*
 * Tests which containers the chest index accepts and how it draws from them. Each case builds
 * containers at given x positions and reads Usable, the "usable" count parsed from the plugin's
 * status text. Settings are changed between reads, and the count is read again after each change.
 * The cases cover tombstones, privacy, carts, ships, world chests, excluded prefab names and
 * wards. They also check the draw order, removal on destroy and the master switch.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ChestReach.Tests
{
    public class ChestRuleTests : World
    {
        private readonly ItemDrop resin;

        public ChestRuleTests()
        {
            resin = Item("Resin");
        }

        /// <summary>
        /// Takes the number after "usable: " in the status text, which counts the chests near the
        /// player that pass every rule.
        /// </summary>
        private static int Usable() => int.Parse(Regex.Match(Status(), @"usable: (\d+)").Groups[1].Value);

        /// <summary>A chest on an object that is a T: a tombstone, a cart, a ship.</summary>
        private static Container On<T>(float x) where T : Component
        {
            GameObject go = new GameObject("storage");
            go.transform.position = new Vector3(x, 0f, 0f);
            go.AddComponent<ZNetView>();
            go.AddComponent<T>();
            return go.AddComponent<Container>();
        }

        [Fact]
        public void TombstonesGroupChestsAndThePrivateChestsOfOthersAreNeverUsed()
        {
            // Of the four containers only one should count. The tombstone, the group chest and the
            // private chest whose creator is 555 are the kinds left out.
            On<TombStone>(5f);
            Chest(6f, (resin, 1)).m_privacy = Container.PrivacySetting.Group;
            Container others = Chest(7f, (resin, 1));
            others.m_privacy = Container.PrivacySetting.Private;
            others.GetComponent<Piece>().m_creator = 555;
            Chest(8f, (resin, 1)).m_privacy = Container.PrivacySetting.Private;

            Assert.Equal(1, Usable());
        }

        [Fact]
        public void CartsShipsAndWorldChestsFollowTheirSettings()
        {
            On<Vagon>(5f);
            On<Ship>(6f);
            Piece<Container>("piece_chest_world", 7f, 0L);
            Assert.Equal(3, Usable());

            // Each kind has its own switch under "05 Chests", and with all three off none of the
            // three counts.
            Set("05 Chests", "IncludeCarts", "false");
            Set("05 Chests", "IncludeShips", "false");
            Set("05 Chests", "IncludeWorldChests", "false");
            Assert.Equal(0, Usable());
        }

        [Fact]
        public void ExcludedPrefabsMatchWithoutCaseOrTheCloneSuffix()
        {
            Chest("piece_chest_wood", 5f, (resin, 1));
            Chest("piece_chest_blackmetal", 6f, (resin, 1));
            Chest("piece_chest", 7f, (resin, 1));

            // The entries differ in case, carry spaces and end with a trailing comma, yet both
            // still match. That leaves only piece_chest usable.
            Set("05 Chests", "ExcludedPrefabs", "Piece_Chest_Wood; piece_chest_blackmetal ,");

            Assert.Equal(1, Usable());
        }

        [Fact]
        public void WardsAndChestsThatAnotherPeerHasOpenAreSkipped()
        {
            // The ward's 10 m radius around x=30 covers both chests at 22 and 24. The chest at 5
            // is skipped because another peer owns it and has it marked in use.
            Piece<PrivateArea>("guard_stone", 30f).m_radius = 10f;
            Chest(24f, (resin, 1)).m_checkGuardStone = true;
            Chest(22f, (resin, 1));
            Container open = Chest(5f, (resin, 1));
            OwnedByOther(open);
            open.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_inUse, 1);
            Assert.Equal(1, Usable());

            // Requiring ward access drops the one chest still counted, which lies inside the ward.
            Set("05 Chests", "RequireWardAccess", "true");
            Assert.Equal(0, Usable());
        }

        [Fact]
        public void TheNearestChestsAreEmptiedFirst()
        {
            ItemDrop torch = Item("Torch");
            Container far = Chest(15f, (resin, 3));
            Container near = Chest(5f, (resin, 3));

            // 4 resin are needed. The near chest gives all 3 and the far one gives the remaining
            // 1, leaving it 2.
            Craft(Recipe(torch, (resin, 4)));

            Assert.Equal(0, Count(near, resin));
            Assert.Equal(2, Count(far, resin));
        }

        [Fact]
        public void ADestroyedChestLeavesTheIndex()
        {
            Container chest = Chest(5f, (resin, 1));
            Object.Destroy(chest.gameObject);

            Assert.Contains("Chests loaded: 0;", Status());
        }

        [Fact]
        public void TheMasterSwitchTurnsItAllOff()
        {
            ItemDrop torch = Item("Torch");
            Container chest = Chest(5f, (resin, 3));
            // With the general switch off, the craft fails as it does without the plugin, since
            // the player carries no resin.
            Set("01 General", "Enabled", "false");

            Craft(Recipe(torch, (resin, 2)));

            Assert.Equal(0, Has(torch));
            Assert.Equal(3, Count(chest, resin));
        }
    }
}
