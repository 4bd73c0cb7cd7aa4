/*
 * Tests item repair and area repair of building pieces. Worn fills the inventory with separate
 * damaged axes at the bench. Damaged places a piece whose synced health is lowered, and Whole
 * checks that health against the piece's full health. Item repair goes through the repair button.
 * Area repair goes through the key and runs over the following frames.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ChestReach.Tests
{
    public class RepairTests : World
    {
        private ItemDrop.ItemData[] Worn(int count)
        {
            ItemDrop axe = Item("Axe");
            // A stack size of 1 gives each axe its own slot, so count separate items become worn.
            axe.m_itemData.m_shared.m_maxStackSize = 1;
            Give(axe, count);
            ItemDrop.ItemData[] items = player.GetInventory().GetAllItems().ToArray();
            foreach (ItemDrop.ItemData item in items) { item.m_durability = 10f; }
            player.m_currentStation = bench;
            return items;
        }

        private static int Repaired(ItemDrop.ItemData[] items) => items.Count(i => i.m_durability == i.m_shared.m_maxDurability);

        /// <summary>
        /// Health 10 in the piece's ZDO marks it as damaged, and the creator defaults to Me.
        /// </summary>
        private static WearNTear Damaged(float x, long creator = Me)
        {
            WearNTear piece = Piece<WearNTear>("wood_wall", x, creator);
            piece.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, 10f);
            return piece;
        }

        /// <summary>
        /// The piece is whole when its synced health equals its full health. A missing value reads
        /// as 0, so the piece counts as not whole.
        /// </summary>
        private static bool Whole(WearNTear piece) => piece.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, 0f) == piece.m_health;

        private static void PressRepairKey()
        {
            // Semicolon is the default AreaRepairKey written to the settings file.
            Input.Press(KeyCode.Semicolon);
            Frames.Step();
        }

        [Fact]
        public void OnePressOfTheRepairButtonRepairsEveryItem()
        {
            ItemDrop.ItemData[] items = Worn(3);

            InventoryGui.instance.OnRepairPressed();

            Assert.Equal(3, Repaired(items));
            Assert.Equal("Center: Items repaired: 3", LastMessage);
        }

        [Fact]
        public void WithRepairAllOffOneItemIsRepairedAndWithNothingWornTheGameAnswers()
        {
            ItemDrop.ItemData[] items = Worn(2);
            // With RepairAll off, one press repairs only one of the two worn axes.
            Set("06 Repair", "RepairAll", "false");

            InventoryGui.instance.OnRepairPressed();
            Assert.Equal(1, Repaired(items));

            Set("06 Repair", "RepairAll", "true");
            // Both axes at 100 durability leave nothing to repair, so the game's own message is
            // shown.
            items[0].m_durability = items[1].m_durability = 100f;
            InventoryGui.instance.OnRepairPressed();
            Assert.Equal("Center: No more items to repair", LastMessage);
        }

        [Fact]
        public void TheKeyRepairsThePiecesAroundThePlayerNearestFirstThreeAFrame()
        {
            WearNTear[] pieces = { Damaged(9f), Damaged(5f), Damaged(6f), Damaged(7f) };
            WearNTear far = Damaged(60f);

            // The pieces at 5, 6 and 7 m are repaired first. The one at 9 waits for the next
            // frame, and the one at 60 is never repaired.
            PressRepairKey();
            Frames.Step();
            Assert.Equal(new[] { false, true, true, true }, pieces.Select(Whole));
            Frames.Step();

            Assert.Equal("Center: Pieces repaired: 4", LastMessage);
            Assert.True(Whole(pieces[0]));
            Assert.False(Whole(far));
        }

        [Fact]
        public void WholePiecesForeignWardsAndStationsOutOfReachAreSkipped()
        {
            // Skipped here: the whole piece at 5, the piece with creator 0 at 6, the piece inside
            // the ward at 30, and the piece at 8 whose forge is 200 m away. Only the last of these
            // is counted as needing a station.
            Piece<WearNTear>("wood_wall", 5f);
            Damaged(6f, 0L);
            Piece<PrivateArea>("guard_stone", 30f).m_radius = 5f;
            Damaged(30f);
            CraftingStation forge = Piece<CraftingStation>("forge", 200f);
            forge.m_name = "$piece_forge";
            Damaged(8f).GetComponent<Piece>().m_craftingStation = forge;

            PressRepairKey();
            Assert.Equal("Center: Nothing to repair nearby; 1 need a crafting station that reaches you", LastMessage);

            // NoWorkbench lifts the station need, so the piece at 8 is repaired while the others
            // stay skipped.
            ZoneSystem.instance.m_globalKeys.Add(GlobalKeys.NoWorkbench);
            PressRepairKey();
            Frames.Step();
            Assert.Equal("Center: Pieces repaired: 1", LastMessage);
        }

        [Fact]
        public void TheKeyDoesNothingWhileTheConsoleIsOpen()
        {
            WearNTear piece = Damaged(5f);
            Console.instance.m_visible = true;

            PressRepairKey();
            Frames.Step();

            Assert.False(Whole(piece));
        }
    }
}
