/*
 * Tests of the dealer menu and of the config file: DebugMode adds developer entries, and
 * configured prices reach the supplier menu and street offers. A config that cannot be read falls
 * back to defaults and is left as it is on disk.
 */
using System.IO;
using GTA;
using GTA.Math;
using Xunit;

namespace DealerGTAV.Tests
{
    /// <summary>
    /// The dealer menu (UIMenu) and the config (ConfigManager, Economy).
    /// </summary>
    public class MenuTests : HostTest
    {
        [Fact]
        public void DebugMenuAddsMoneyAndTeleportsToTheWaypoint()
        {
            WriteScriptsFile("dealer_config.json", "{\"DebugMode\":true}");
            Start();
            string menu = Run("key F5");
            Assert.Contains("[Menu] Dealer | INVENTORY & ACTIONS", menu);
            Assert.Contains("~y~[DEV] Add $50,000", menu);
            Assert.Contains("~y~[DEV] Teleport to Waypoint", menu);

            // FrontendDown 3 selects the fourth entry, "[DEV] Add $50,000"; the teleport entry is
            // the one below it.
            Run("press FrontendDown 3", "press FrontendAccept");
            Assert.Equal(50000, Game.Player.Money);
            Assert.Contains("No waypoint set on the map!", Run("press FrontendDown", "press FrontendAccept"));
            Run("waypoint 300 400 0", "press FrontendAccept");
            Assert.Equal(new Vector3(300f, 400f, 102f), Game.Player.Character.Position);

            // The car spawns 4 m from the player at 300 400 102, which is within Enter's 10 m. The
            // menu is opened again from its top, so the teleport entry is now FrontendDown 4 (3 +
            // 1).
            Run("waypoint 900 400 0", "car 300 404 102", "enter", "key F5", "press FrontendDown 4", "press FrontendAccept");
            Assert.True(Game.Player.Character.IsInVehicle());
            Assert.Equal(new Vector3(900f, 400f, 102f), Game.Player.Character.CurrentVehicle.Position);
        }

        [Fact]
        public void ConfiguredPricesReachOffersSupplierAndVan()
        {
            const string config = "{\"PriceWeedBase\":1000,\"PriceRawMaterials\":7,\"PriceRVLab\":1234}";
            WriteScriptsFile("dealer_config.json", config);
            WriteSave("0:5:100");
            Start();

            string supplier = Run("goto 124.9 -1298.5 29.2", "press Context");
            Assert.Contains("Buy Raw Materials (1 Unit) :: Stock: ", supplier);
            Assert.Contains("Price: $7 |", supplier);
            Assert.Contains("Buy RV Lab (Journey Van) :: Price: $1234", supplier);
            // The stranger stands 1 m east of the player, far from the supplier at 124.9 −1298.5.
            Run("press FrontendCancel", "goto 5000 5000 0", "ped 5001 5000 0");
            Seed(18);
            string offer = Run("press Context");
            int price = int.Parse(System.Text.RegularExpressions.Regex.Match(offer, @"Ask for \$(\d+)").Groups[1].Value);
            // The expected range is the configured Weed base of 1000 give or take 10%.
            Assert.InRange(price, 900, 1100);
            // A config that names only some keys is not rewritten with defaults, unlike the absent
            // config in LoadTests, which gets written.
            Assert.Equal(config, File.ReadAllText(ScriptsFile("dealer_config.json")));
        }

        [Fact]
        public void UnreadableConfigFallsBackToDefaults()
        {
            WriteScriptsFile("dealer_config.json", "{ not json");
            Start();

            Assert.Contains("~r~Failed to load Dealer config. Using defaults.", Host.Notifications);
            Assert.Equal("{ not json", File.ReadAllText(ScriptsFile("dealer_config.json")));
            Assert.Contains("Stock: ", Run("goto 124.9 -1298.5 29.2", "press Context"));
            // $10 is the default raw-materials price; the search runs over the whole output
            // because the previous Run already returned it.
            Assert.Contains("Price: $10 |", Host.Output);
            // DebugMode falls back to false, so the [DEV] entries are missing.
            Assert.DoesNotContain("[DEV]", Run("key F5"));
        }
    }
}
