/*
 * Tests how requirement rows show amounts that include nearby chests. The constructor puts 1 resin
 * in the inventory, one chest near the bench and one near the player, and selects a recipe needing
 * 3 resin at the bench. A frame is then stepped so the rows are redrawn before they are read.
 * Recipe rows count around the station and building rows count around the player. The display and
 * crafting settings can turn this off.
 */
using TMPro;
using UnityEngine;
using Xunit;

namespace ChestReach.Tests
{
    /// <summary>A chest 19 m from the workbench (21 m from the player) and one 21 m from it (19 m from the player).</summary>
    public class DisplayTests : World
    {
        private readonly ItemDrop resin;

        public DisplayTests()
        {
            resin = Item("Resin");
            // A raised stack size lets 2,499,999 resin sit in a single chest stack.
            resin.m_itemData.m_shared.m_maxStackSize = 10000000;
            Give(resin, 1);
            Chest(-19f, (resin, 12344));
            Chest(21f, (resin, 2499999));
            // Standing at the bench makes recipe rows count chests around the bench. That reaches
            // the chest at -19 but not the one at 21.
            player.m_currentStation = bench;
            InventoryGui.instance.Show();
            InventoryGui.instance.m_selectedRecipe = Recipe(Item("Torch"), (resin, 3));
        }

        private static TMP_Text Amount(Transform row) => row.Find("res_amount").GetComponent<TMP_Text>();

        private static Transform RecipeRow => InventoryGui.instance.m_recipeRequirementList[0];

        [Fact]
        public void RowsReadAvailableOverNeededCountingTheChestsAroundTheStationOrThePlayer()
        {
            Frames.Step();
            TMP_Text amount = Amount(RecipeRow);
            // 12344 in the chest near the bench is abbreviated to 12k, and the row takes the
            // colour shown when chests cover the need.
            Assert.Equal("12k/3", amount.text);
            Assert.Equal(new Color(0.30f, 0.72f, 1.00f), amount.color);
            Assert.True(amount.enableAutoSizing);
            Assert.Equal(TextWrappingModes.NoWrap, amount.textWrappingMode);
            Assert.Equal("Resin\nIn inventory: 1 · In chests nearby: 12344", RecipeRow.GetComponent<UITooltip>().m_text);

            Piece wall = new GameObject("wood_wall").AddComponent<Piece>();
            wall.m_resources = new[] { new Piece.Requirement { m_resItem = resin, m_amount = 2 } };
            player.m_placeMode = true;
            player.m_selectedPiece = wall;
            // Building counts around the player instead, so the chest at 21 holding 2,499,999
            // shows as 2M over the 2 needed.
            Frames.Step();
            Assert.Equal("2M/2", Amount(Hud.instance.m_requirementItems[0]).text);
        }

        [Fact]
        public void WithTheDisplayOrCraftingOffTheRowsAreTheGames()
        {
            Set("07 Display", "ShowAvailableAmount", "false");
            Set("07 Display", "ShowCountsInTooltip", "false");
            Frames.Step();
            Assert.Equal("3", Amount(RecipeRow).text);
            Assert.Equal("Resin", RecipeRow.GetComponent<UITooltip>().m_text);

            // With crafting off, the 1 carried is short of 3, and the row takes the game's red.
            Set("02 Crafting", "Enabled", "false");
            Frames.Step();
            Assert.Equal(new Color(1f, 0f, 0f), Amount(RecipeRow).color);
        }
    }
}
