/*
 * Tests feeding stations from a chest 5 m from them when the player uses them. Each case places
 * fires, smelters, ovens, fermenters, shields or ballistas at 30 and calls their use methods with
 * the player. The chest's counts are compared before and after. The cases cover one item per use,
 * the turn-off toggle, ore and fuel order, ammo choice, items the player carries, a full inventory
 * and waiting for another peer's chest.
 */
using UnityEngine;
using Xunit;

namespace ChestReach.Tests
{
    /// <summary>Stations 30 m from the player, with a chest 5 m from the station.</summary>
    public class StationTests : World
    {
        private readonly ItemDrop wood, coal;
        private readonly Container chest;

        public StationTests()
        {
            wood = Item("Wood");
            coal = Item("Coal");
            // The shared chest holds 5 wood and 5 coal.
            chest = Chest(35f, (wood, 5), (coal, 5));
        }

        /// <summary>
        /// Reads the fuel stored in the fire's ZDO, which is 0 when unset.
        /// </summary>
        private static float Fuel(Fireplace fire) => fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

        /// <summary>
        /// Every smelter built here burns coal and stands at 30.
        /// </summary>
        private Smelter Smelter()
        {
            Smelter smelter = Piece<Smelter>("smelter", 30f);
            smelter.m_fuelItem = coal;
            return smelter;
        }

        [Fact]
        public void AFireTakesOneFuelItemFromAChestNearIt()
        {
            Fireplace fire = Piece<Fireplace>("fire_pit", 30f);
            fire.m_fuelItem = wood;

            // The fire takes one wood: fuel becomes 1, the chest goes from 5 to 4, and no wood is
            // left in the inventory.
            Assert.True(fire.Interact(player, false, false));

            Assert.Equal(1f, Fuel(fire));
            Assert.Equal(4, Count(chest, wood));
            Assert.Equal(0, Has(wood));
        }

        [Fact]
        public void ABurningFireThatTurnsOffTakesFuelOnlyWithAltAndAFullOneNone()
        {
            Fireplace fire = Piece<Fireplace>("piece_brazier", 30f);
            fire.m_fuelItem = wood;
            fire.m_canTurnOff = true;
            fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 9f);

            // A plain use switches the burning fire off and takes nothing.
            fire.Interact(player, false, false);
            Assert.True(fire.m_off);
            Assert.Equal(5, Count(chest, wood));

            // An alt use adds one wood, so fuel goes from 9 to 10 and the chest from 5 to 4. The
            // second alt use finds the fire full, and the chest stays at 4.
            fire.Interact(player, false, true);
            Assert.Equal(10f, Fuel(fire));
            fire.Interact(player, false, true);
            Assert.Equal(4, Count(chest, wood));
        }

        [Fact]
        public void ASmelterTakesFuelAndTheFirstOreAChestHoldsAndWhatItRefusesGoesBack()
        {
            ItemDrop copper = Item("Copper"), tin = Item("Tin");
            chest.GetInventory().AddItem(Stack(tin, 2));
            Smelter smelter = Smelter();
            smelter.m_maxFuel = 1;
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = copper });
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = tin });

            // The chest holds tin but no copper, so tin is the ore taken and queued. With maxFuel
            // 1 the second fuel add fails. Nothing of it stays with the player, and the chest
            // keeps 4 coal.
            Assert.True(smelter.OnAddOre(null, player, null));
            Assert.Equal(new[] { "$item_tin" }, smelter.m_queue);
            Assert.True(smelter.OnAddFuel(null, player, null));
            Assert.False(smelter.OnAddFuel(null, player, null));

            Assert.Equal(1, smelter.m_fuel);
            Assert.Equal(4, Count(chest, coal));
            Assert.Equal(1, Count(chest, tin));
            Assert.Equal(0, Has(coal));
        }

        [Fact]
        public void CookingStationsFermentersAndShieldsAreFedWhenTheyCanTakeIt()
        {
            ItemDrop meat = Item("Meat"), mead = Item("MeadBase");
            chest.GetInventory().AddItem(Stack(meat, 3));
            chest.GetInventory().AddItem(Stack(mead, 3));
            CookingStation cooking = Piece<CookingStation>("piece_oven", 30f);
            cooking.m_fuelItem = wood;
            cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = meat, m_to = meat, m_cookTime = 1f });
            // Without m_useFuel the oven refuses fuel.
            Assert.False(cooking.OnAddFuelSwitch(null, player, null));
            cooking.m_useFuel = true;
            Assert.True(cooking.OnAddFuelSwitch(null, player, null));
            Assert.True(cooking.OnInteract(player));
            // After the 1 s cook time a second interact runs. In all, one meat went in (3 to 2)
            // and one wood was used (5 to 4).
            Frames.Run(1.2f);
            cooking.OnInteract(player);
            Assert.Equal(4, Count(chest, wood));
            Assert.Equal(2, Count(chest, meat));

            Fermenter fermenter = Piece<Fermenter>("fermenter", 30f);
            fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = mead });
            Assert.True(fermenter.Interact(player, false, false));
            // The second use finds the fermenter busy, so only one mead is taken.
            Assert.False(fermenter.Interact(player, false, false));
            Assert.Equal(2, Count(chest, mead));

            ShieldGenerator shield = Piece<ShieldGenerator>("charred_shieldgenerator", 30f);
            shield.m_fuelItems.Add(coal);
            Assert.True(shield.OnAddFuel(null, player, null));
            Assert.Equal(4, Count(chest, coal));
        }

        [Fact]
        public void ABallistaTakesTheAmmoItHoldsOrWhenEmptyAnyItAllows()
        {
            ItemDrop iron = Item("BoltIron"), bone = Item("BoltBone");
            chest.GetInventory().AddItem(Stack(iron, 5));
            chest.GetInventory().AddItem(Stack(bone, 5));
            Turret loaded = Piece<Turret>("piece_turret", 30f), empty = Piece<Turret>("piece_turret", 31f);
            foreach (Turret t in new[] { loaded, empty })
            {
                t.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = iron });
                t.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = bone });
            }
            Give(bone, 1);
            // This first use takes the bone the player carries, which loads the turret.
            loaded.UseItem(player, null);

            // The loaded turret now draws the bone it holds from the chest, 5 to 4. The empty
            // turret takes iron, the first allowed ammo.
            Assert.True(loaded.UseItem(player, null));
            Assert.Equal(4, Count(chest, bone));
            Assert.True(empty.UseItem(player, null));
            Assert.Equal(4, Count(chest, iron));
        }

        [Fact]
        public void AFittingItemCarriedOrGivenIsLeftToTheGame()
        {
            Smelter smelter = Smelter();
            // The coal carried is used both times, once unchosen and once as the given item. So
            // fuel reaches 2 and the chest keeps all 5.
            Give(coal, 2);

            smelter.OnAddFuel(null, player, null);
            smelter.OnAddFuel(null, player, player.GetInventory().GetAllItems()[0]);

            Assert.Equal(2, smelter.m_fuel);
            Assert.Equal(5, Count(chest, coal));
        }

        [Fact]
        public void AFullInventoryLeavesTheChestAsItWas()
        {
            ItemDrop stone = Item("Stone");
            stone.m_itemData.m_shared.m_maxStackSize = 1;
            // 32 one-item stacks fill the inventory here, so no coal can be moved out and the
            // chest keeps 5.
            Give(stone, 32);

            Assert.False(Smelter().OnAddFuel(null, player, null));

            Assert.Equal("Center: No room in the inventory for Coal", LastMessage);
            Assert.Equal(5, Count(chest, coal));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AChestOfAnotherPeerHoldsTheUseUntilItIsGranted(bool granted)
        {
            OwnedByOther(chest);
            Smelter smelter = Smelter();

            // The first use fails while the other peer's chest is asked. A grant feeds 1 coal
            // within 0.1 s. No answer in 4 s leaves fuel at 0 and shows the in-use message.
            Assert.False(smelter.OnAddFuel(null, player, null));
            if (granted) { Answer(true); }
            Frames.Run(granted ? 0.1f : 4f);

            Assert.Equal(granted ? 1 : 0, smelter.m_fuel);
            Assert.Equal(granted ? 4 : 5, Count(chest, coal));
            Assert.Equal(!granted, player.m_messages.Contains("Center: A chest nearby is in use or did not answer"));
        }
    }
}
