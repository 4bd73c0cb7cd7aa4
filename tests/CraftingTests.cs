/*
 * Tests that crafting takes whatever the inventory lacks from nearby chests. Recipes are built
 * from the shared items, and Craft runs them against a chest 12 m away. Chests owned by another
 * peer are answered through Answer while frames run. The cases cover: the exact shortfall, waiting
 * for a grant, a refusal or silence, and a chest emptied before completion. They also cover
 * upgrade and multi-craft costs, upgrader-only materials, one-ingredient recipes and free
 * crafting.
 */
using UnityEngine;
using Xunit;

namespace ChestReach.Tests
{
    public class CraftingTests : World
    {
        private readonly ItemDrop wood, resin, torch;

        public CraftingTests()
        {
            wood = Item("Wood");
            resin = Item("Resin");
            torch = Item("Torch");
        }

        [Fact]
        public void CraftTakesFromTheChestExactlyWhatTheInventoryLacks()
        {
            // The recipe needs 1 wood and 3 resin against 0 wood and 1 resin carried. So the chest
            // gives 1 wood and 3 - 1 = 2 resin, which leaves 2 wood and 3 resin in it. The message
            // lists the items in recipe order.
            Give(resin, 1);
            Container chest = Chest(12f, (resin, 5), (wood, 3));

            Craft(Recipe(torch, (wood, 1), (resin, 3)));

            Assert.Equal(1, Has(torch));
            Assert.Equal(0, Has(resin));
            Assert.Equal(3, Count(chest, resin));
            Assert.Equal(2, Count(chest, wood));
            Assert.Contains("TopLeft: From the chests: Wood x1, Resin x2", player.m_messages);
        }

        [Fact]
        public void ACraftWaitsForTheChestOfAnotherPeerAndCompletesWhenItIsGranted()
        {
            Container chest = Chest(12f, (resin, 5));
            OwnedByOther(chest);

            // No torch is made while the other peer's chest has not been granted.
            Craft(Recipe(torch, (resin, 2)), 2f);
            Assert.Equal(0, Has(torch));

            // One pending request is answered. Within 0.3 s the craft finishes and takes 2 of the
            // 5 resin.
            Assert.Equal(1, Answer(true));
            Frames.Run(0.3f);
            Assert.Equal(1, Has(torch));
            Assert.Equal(3, Count(chest, resin));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ARefusedOrSilentChestStopsTheCraftWithNothingTaken(bool refused)
        {
            Container chest = Chest(12f, (resin, 5));
            OwnedByOther(chest);

            Craft(Recipe(torch, (resin, 2)), 1.5f);
            // A refusal and no answer within 5 s both end the craft with the same message, and
            // nothing is moved.
            if (refused) { Answer(false); }
            Frames.Run(5f);

            Assert.Contains("Center: A chest nearby is in use or did not answer", player.m_messages);
            Assert.Equal(0, Has(torch));
            Assert.Equal(5, Count(chest, resin));
        }

        [Fact]
        public void AChestEmptiedAfterThePressLeavesTheCraftShortWithNothingTaken()
        {
            Container chest = Chest(12f, (resin, 3));
            Craft(Recipe(torch, (resin, 3)), 0f);
            // 2 of the 3 resin vanish after the craft began. When it completes, the recount finds
            // only 1 and reports the 2 missing rather than taking a partial amount.
            chest.GetInventory().RemoveItem("$item_resin", 2);
            Frames.Run(1.5f);

            Assert.Contains("Center: Not enough in the chests nearby: Resin x2", player.m_messages);
            Assert.Equal(0, Has(torch));
            Assert.Equal(1, Count(chest, resin));
        }

        [Fact]
        public void AnUpgradeCostsTheNextLevelAndAMultiCraftTheAmountTimesTheMultiplier()
        {
            ItemDrop iron = Item("Iron"), sword = Item("Sword");
            Container chest = Chest(12f, (iron, 20));
            // Upgrading the owned sword from quality 1 to 2 costs 3 iron, so 20 becomes 17. A
            // multi-craft of 2 then costs 5 x 2 = 10, so 17 becomes 7, and the upgraded sword plus
            // two new ones make 3.
            Recipe recipe = Recipe(sword, (iron, 5));
            recipe.m_resources[0].m_amountPerLevel = 3;
            ItemDrop.ItemData owned = Stack(sword, 1);
            player.GetInventory().AddItem(owned);
            owned = player.GetInventory().GetAllItems()[0];

            InventoryGui.instance.m_selectedUpgradeItem = owned;
            Craft(recipe);
            Assert.Equal(2, owned.m_quality);
            Assert.Equal(17, Count(chest, iron));

            InventoryGui.instance.m_selectedUpgradeItem = null;
            InventoryGui.instance.m_multiCraft = true;
            InventoryGui.instance.m_multiCraftAmount = 2;
            Craft(recipe);
            Assert.Equal(3, Has(sword));
            Assert.Equal(7, Count(chest, iron));
        }

        [Fact]
        public void UpgradeOnlyMaterialsCountOnlyAtAStationThatUpgrades()
        {
            ItemDrop stone = Item("Stone");
            Container chest = Chest(12f, (wood, 5), (stone, 5));
            Recipe recipe = Recipe(torch, (wood, 2), (stone, 1));
            recipe.m_resources[1].m_upgraderResource = true;

            // By hand the upgrade-only stone is not taken.
            Craft(recipe);
            // By hand, only the 2 wood is taken from the chest, 5 to 3.
            Assert.Equal(1, Has(torch));
            Assert.Equal((3, 5), (Count(chest, wood), Count(chest, stone)));

            // At a station that upgrades only the stone counts: the wood carried stays.
            Give(wood, 2);
            bench.m_upgrader = true;
            player.m_currentStation = bench;
            Craft(recipe);
            // The chest's wood stays at 3, so at an upgrading station no wood is used at all.
            Assert.Equal((2, 2), (Has(torch), Has(wood)));
            Assert.Equal((3, 4), (Count(chest, wood), Count(chest, stone)));
        }

        [Fact]
        public void ARecipeNeedingOneIngredientIsLeftToTheGame()
        {
            Container chest = Chest(12f, (resin, 5));
            Recipe recipe = Recipe(torch, (resin, 1), (wood, 1));
            // Such recipes are passed through untouched. With nothing carried the craft fails, and
            // the chest keeps its 5.
            recipe.m_requireOnlyOneIngredient = true;

            Craft(recipe);

            Assert.Equal(0, Has(torch));
            Assert.Equal(5, Count(chest, resin));
        }

        [Fact]
        public void NoCraftCostLeavesTheChestsAlone()
        {
            Container chest = Chest(12f, (resin, 5));
            // NoCraftCost makes the craft free, so the torch appears and nothing is taken from the
            // chest.
            ZoneSystem.instance.m_globalKeys.Add(GlobalKeys.NoCraftCost);

            Craft(Recipe(torch, (resin, 2)));

            Assert.Equal(1, Has(torch));
            Assert.Equal(5, Count(chest, resin));
        }
    }
}
