/*
 * Tests of the darknet services and couriers, run by typing commands into the console host: F5
 * opens the dealer menu, FrontendDown moves the selection and FrontendAccept picks an entry, and
 * the tests then check the printed output, the player's money and the blips. The order of the
 * darknet entries that these key presses rely on is ads, then courier, then wholesale package.
 * Seed calls replace the mod's random generator just before a roll, so that its outcome is fixed.
 */
using System.Linq;
using GTA;
using Xunit;

namespace DealerGTAV.Tests
{
    /// <summary>
    /// Darknet services (UIMenu.UpdateDarknetMenu, ClientManager) and couriers
    /// (DealerMain.ProcessCouriers).
    /// </summary>
    public class DarknetTests : HostTest
    {
        /// <summary>
        /// Opens the darknet from the dealer menu, with one kind of drug or none carried.
        /// </summary>
        private string OpenDarknet()
        {
            // FrontendDown 2 selects the third entry of the dealer menu; the phone, one entry
            // higher, is opened the same way with a single FrontendDown.
            return Run("key F5", "press FrontendDown 2", "press FrontendAccept");
        }

        [Fact]
        public void AdsBringACallWithinFifteenSeconds()
        {
            WriteSave(clients: "Mike:0:1");
            Start();
            // Money is set first, so that the darknet header shows the $50,000 balance.
            Assert.Contains("~g~Offshore Balance: $50,000", Run("money 50000") + OpenDarknet());

            Assert.Contains("Darknet Ads Active for 10 minutes!", Run("press FrontendDown", "press FrontendAccept"));
            // 50,000 − 41,500 = 8,500, the same price that ServicesSayHowMuchIsNeeded expects for
            // ads.
            Assert.Equal(41500, Game.Player.Money);
            Assert.Contains("Incoming Call from Mike!", Run("wait 15"));
            OpenDarknet();
            // A second purchase while ads still run is refused, and the money check below shows
            // that nothing is charged for it.
            Assert.Contains("Ads are already running!", Run("press FrontendDown", "press FrontendAccept"));
            Assert.Equal(41500, Game.Player.Money);
        }

        [Fact]
        public void WholesalePackageIsPickedUpAtTheFarthestDrop()
        {
            Start();
            Run("money 35000");
            OpenDarknet();
            Run("press FrontendDown 3", "press FrontendAccept");
            // The wholesale package takes exactly the $35,000 given, which leaves 0.
            Assert.Equal(0, Game.Player.Money);
            Blip drop = Assert.Single(Host.Blips, b => b.Name == "Darknet Stash Drop");
            Assert.Equal(BlipColor.Green, drop.Color);
            Assert.True(drop.ShowRoute);
            Assert.Equal(3373.4f, drop.Position.X); // the dealer spot farthest from the start

            Run("goto 3373.4 5083 1.4");
            // The blip's height goes from the drop spot's Z of 1.4 to 2.4.
            Assert.Equal(2.4f, drop.Position.Z, 3); // moved onto the suitcase
            Assert.Contains("[Help] Press ~INPUT_CONTEXT~ to pickup the Wholesale Stash.", Run("goto 3373.4 5183 1.4"));
            Assert.Contains("You picked up the wholesale stash!", Run("press Context"));
            Assert.False(drop.Exists());
            string menu = Run("key F5");
            foreach (string drug in new[] { "Weed", "Cocaine", "MDMA", "LSD" }) Assert.Contains(drug + " (x100) :: Quality: 90%", menu);
        }

        [Fact]
        public void ServicesSayHowMuchIsNeeded()
        {
            Start();
            Run("money 4999");
            OpenDarknet();
            Assert.Contains("Not enough money! Need $8,500.", Run("press FrontendDown", "press FrontendAccept"));
            Assert.Contains("Not enough money! Need $5,000.", Run("press FrontendDown", "press FrontendAccept"));
            Assert.Contains("Not enough money! Need $35,000.", Run("press FrontendDown", "press FrontendAccept"));
            Assert.Equal(4999, Game.Player.Money);
        }

        [Fact]
        public void HiredCourierSellsForNinetyPercent()
        {
            // One save entry: drug type 0, which the menu shows as Weed, 10 of it at quality 100.
            WriteSave("0:10:100");
            Start();
            Run("money 5000");
            OpenDarknet();
            Seed(0); // not arrested (72), sells 3 (81)
            string hired = Run("press FrontendDown 2", "press FrontendAccept");
            Assert.Contains("Courier hired successfully!", hired);
            Assert.Contains("Hire Courier (Active: 1)", hired);
            // Hiring spends the whole $5,000, so the balance afterwards is exactly the couriers'
            // earnings, and the expected message can be built from it.
            Assert.Contains($"~g~Couriers sold 3 drugs for ${Game.Player.Money} (10% commission).", hired);
            // The bounds are 90 × 0.9 × 0.9 = 72.9 and 90 × 1.1 × 0.9 = 89.1, cut to whole
            // dollars.
            Assert.InRange(Game.Player.Money, 72, 89); // 90% of 3 x $30 at 0.9 to 1.1
            // 10 − 3 sold = 7 left.
            Assert.Contains("Weed (x7)", Run("press FrontendCancel", "key F5"));
        }

        [Fact]
        public void ArrestedCourierIsLost()
        {
            WriteSave(couriers: 1);
            Start();
            Seed(35); // 1: arrested
            // After 56 seconds of game time the roll taken under seed 35 loses the one courier
            // from the save, and the darknet entry then counts 0.
            Assert.Contains("~r~WARNING: 1 of your couriers were arrested by the police!", Run("wait 56"));
            Assert.Contains("Hire Courier (Active: 0)", OpenDarknet());
        }
    }
}
