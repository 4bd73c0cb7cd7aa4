/*
 * Tests that placing a building piece draws its missing materials from nearby chests. The
 * constructor selects a wall costing 4 wood in place mode, Press simulates a left click followed
 * by one frame, and Placed counts the walls actually placed. The cases cover: the exact shortfall
 * taken from a chest, the station and DLC checks that still apply, an early open request to
 * another peer's chest, too little material overall, and free building.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ChestReach.Tests
{
    public class BuildingTests : World
    {
        private readonly ItemDrop wood;
        private readonly Piece wall;

        /// <summary>
        /// Marking the bench as a known station lets station checks pass, and selecting the wall in
        /// place mode makes a left click try to place it.
        /// </summary>
        public BuildingTests()
        {
            wood = Item("Wood");
            wall = new GameObject("wood_wall").AddComponent<Piece>();
            wall.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 4 } };
            wall.m_craftingStation = bench;
            player.m_knownStations[bench.m_name] = 1;
            player.m_placeMode = true;
            player.m_selectedPiece = wall;
        }

        /// <summary>
        /// A placed copy carries Unity's "(Clone)" suffix, so the template wall made in the
        /// constructor is never counted.
        /// </summary>
        private int Placed() => Object.FindObjectsOfType<Piece>().Count(p => p.name == "wood_wall(Clone)");

        /// <summary>
        /// The frame after the key press is what lets the click be seen.
        /// </summary>
        private void Press()
        {
            Input.Press(KeyCode.Mouse0);
            Frames.Step();
        }

        [Fact]
        public void APieceWhoseMaterialsAreInTheChestsIsListedAndPlacedWithWhatIsLacking()
        {
            // The wall needs 4 wood and 1 is carried, so the chest should give 3, leaving 10 - 3 =
            // 7 in it and nothing in the inventory.
            Give(wood, 1);
            Container chest = Chest(10f, (wood, 10));

            Assert.True(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
            Press();

            Assert.Equal(1, Placed());
            Assert.Equal(0, Has(wood));
            Assert.Equal(7, Count(chest, wood));
            Assert.Contains("TopLeft: From the chests: Wood x3", player.m_messages);
        }

        [Fact]
        public void APieceStillNeedsItsStationItsDlcAndItsKnownMaterials()
        {
            Chest(10f, (wood, 10));
            player.m_knownStations.Clear();
            Assert.False(player.HaveRequirements(wall, Player.RequirementMode.CanAlmostBuild));
            player.m_knownStations[bench.m_name] = 1;
            Assert.True(player.HaveRequirements(wall, Player.RequirementMode.CanAlmostBuild));
            Assert.False(player.HaveRequirements(wall, Player.RequirementMode.IsKnown));

            // The chest at x=10 is still only 15 m away, so CanBuild fails here because the
            // station is out of reach, and the NoWorkbench key then waives that.
            player.transform.position = new Vector3(25f, 0f, 0f);
            Assert.False(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
            ZoneSystem.instance.m_globalKeys.Add(GlobalKeys.NoWorkbench);
            Assert.True(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));

            wall.m_dlc = "dlc_one";
            Assert.False(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
            DLCMan.instance.m_installed.Add("dlc_one");
            Assert.True(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
        }

        [Fact]
        public void TheChestsASelectedPieceNeedsAreAskedForEarlyAndAPressWaitsForThem()
        {
            Container chest = Chest(10f, (wood, 10));
            OwnedByOther(chest);
            // With the piece only selected and no press yet, one open request to the other peer's
            // chest should be sent within 0.6 s.
            Frames.Run(0.6f);
            Assert.Single(ZRoutedRpc.s_sent, c => c.m_method == "RPC_RequestOpen");

            // The first press only reports the wait. After the grant, a second press places the
            // wall and takes all 4 wood from the chest, so 10 - 4 = 6.
            Press();
            Assert.Equal("Center: Taking materials from the chests nearby... press again", LastMessage);
            Assert.Equal(0, Placed());

            Answer(true);
            Frames.Step();
            Press();
            Assert.Equal(1, Placed());
            Assert.Equal(6, Count(chest, wood));
        }

        [Fact]
        public void TooLittleInTheInventoryAndTheChestsPlacesNothing()
        {
            Give(wood, 1);
            Container chest = Chest(10f, (wood, 1));

            // 1 carried plus 1 in the chest makes 2 of the 4 needed, so the message names the 2
            // still lacking and the chest keeps its one.
            Press();

            Assert.Equal("Center: Not enough in the chests nearby: Wood x2", LastMessage);
            Assert.Equal(0, Placed());
            Assert.Equal(1, Count(chest, wood));
        }

        [Fact]
        public void AFreeBuildLeavesTheChestsAlone()
        {
            Container chest = Chest(10f, (wood, 10));
            ZoneSystem.instance.m_globalKeys.Add(wall.FreeBuildKey());

            Press();

            Assert.Equal(1, Placed());
            Assert.Equal(10, Count(chest, wood));
        }
    }
}
