/*
 * Walks one trunk session from start to finish: part of the carried Weed is stored, an amount
 * larger than what is held is tried, everything is taken back, and the test returns to the dealer
 * menu. Along the way it checks that the car is persistent and has a blip only while the trunk
 * holds drugs.
 */
using GTA;
using Xunit;

namespace DealerGTAV.Tests
{
    /// <summary>
    /// The trunk stash (UIMenu.OpenTrunkMenu, StashManager).
    /// </summary>
    public class StashTests : HostTest
    {
        [Fact]
        public void TrunkStoresAndReturnsDrugsWithTheirQuality()
        {
            WriteSave("0:5:80");
            Start();
            Vehicle car = Host.SpawnCar(new GTA.Math.Vector3(10f, 10f, 70f));
            string menu = Run("goto 10 7.8 70", "press Context");
            Assert.Contains("[Help] Press ~INPUT_CONTEXT~ to open Trunk Stash", menu);
            Assert.Contains("[Menu] Trunk | STASH: SULTAN", menu);
            Assert.Contains("Trunk is empty", menu);

            // Storing 3 of the 5 leaves 2 carried and 3 in the trunk, both at 80% quality.
            string stored = Run("input 3", "press FrontendDown", "press FrontendAccept");
            Assert.Contains("> Store Weed :: Quantity: 2 | Quality: 80%", stored);
            Assert.Contains("> Take Weed :: Quantity: 3 | Quality: 80%", stored);
            Assert.True(car.IsPersistent);
            Assert.Equal(car.Position, Assert.Single(Host.Blips, b => b.Name == "Stash Vehicle").Position);

            // 9 exceeds what is held, so nothing moves.
            Assert.Contains("Invalid amount entered!", Run("input 9", "press FrontendDown", "press FrontendAccept"));
            // Taking all 3 back empties the trunk, which releases the car's persistence and
            // removes its blip.
            Assert.Contains("Trunk is empty", Run("press FrontendDown 4", "press FrontendAccept"));
            Assert.False(car.IsPersistent);
            Assert.DoesNotContain(Host.Blips, b => b.Name == "Stash Vehicle");

            string dealer = Run("press FrontendCancel");
            Assert.Contains("[Menu] Dealer | INVENTORY & ACTIONS", dealer);
            Assert.Contains("Weed (x5) :: Quality: 80%", dealer);
        }
    }
}
