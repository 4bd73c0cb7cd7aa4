using Xunit;

namespace ChestReach.Tests
{
    public class CraftingTests : World
    {
        [Fact]
        public void CraftTakesFromTheChestExactlyWhatTheInventoryLacks()
        {
            ItemDrop wood = Item("Wood"), resin = Item("Resin"), torch = Item("Torch");
            Give(resin, 1);
            Container chest = Chest(12f, (resin, 5), (wood, 3));

            Craft(Recipe(torch, (wood, 1), (resin, 3)));

            Assert.Equal(1, Has(torch));
            Assert.Equal(0, Has(resin));
            Assert.Equal(3, Count(chest, resin));
            Assert.Equal(2, Count(chest, wood));
            Assert.Contains("TopLeft: From the chests: Wood x1, Resin x2", player.m_messages);
        }
    }
}
