/*
 * Round-trip tests for persistence: a hand-written save or stash file is put in the scripts folder
 * before Start, changed through simulated menu input, and written back either by the in-game save
 * or by Host.Quit. A second Start in the same test then reads the files again. Courier sales
 * happen in the background while a test runs, so the host output is parsed to correct the expected
 * Weed count.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GTA;
using GTA.Math;
using Xunit;

namespace DealerGTAV.Tests
{
    /// <summary>
    /// Saving and restoring (SaveManager, StashManager) and unloading (DealerMain.OnAborted).
    /// </summary>
    public class SaveTests : HostTest
    {
        /// <summary>
        /// Units of Weed the couriers sold since the host started.
        /// </summary>
        private int SoldByCouriers()
        {
            // Sums every match, so several courier reports add up; for example, reports of 2 and 3
            // give 5. The caller adds the total read before Quit to the total read after the
            // restart, which relies on the output starting over with the new host.
            return Regex.Matches(Host.Output, @"Couriers sold (\d+) drugs").Cast<Match>().Sum(m => int.Parse(m.Groups[1].Value));
        }

        [Fact]
        public void SavedProgressIsRestoredOnTheNextStart()
        {
            // Sets 20 Weed, 4 Cocaine, a lab, one client, and fixed values for couriers, skill,
            // cooks and trust, each of which the second session checks in its menus.
            WriteScriptsFile("DealerSave.json", "{\"RawMaterials\":12,\"Drugs\":[{\"Type\":0,\"Quantity\":20,\"Quality\":70},{\"Type\":2,\"Quantity\":4,\"Quality\":90}],"
                + "\"HasRVLab\":true,\"Clients\":[{\"Name\":\"Mike\",\"PreferredDrug\":0,\"LoyaltyLevel\":3,\"TotalPurchases\":7}],\"CouriersHired\":2,"
                + "\"CookingSkill\":33,\"DailyCooksRemaining\":2,\"LastCookDay\":1,\"SupplierTrustLevel\":40}");
            Start();
            Vehicle car = Host.SpawnCar(new Vector3(10f, 10f, 70f));
            // Stands at the car's trunk and stores one Cocaine, which is why the restored
            // inventory shows 3 and the trunk later offers 1.
            Run("goto 10 7.8 70", "press Context", "input 1", "press FrontendDown 3", "press FrontendAccept", "press FrontendCancel");
            // Backing out to the dealer menu and choosing the entry above the first triggers the
            // save, which also writes the stash file.
            Assert.Contains("[Notification] ~g~Progress saved.", Run("press FrontendUp", "press FrontendAccept"));
            // A stash line begins with the car's plate, and the restore finds the respawned
            // vehicle by that plate.
            Assert.StartsWith(car.Mods.LicensePlate + ";", File.ReadAllText(ScriptsFile("DealerStashes.txt")));
            int sold = SoldByCouriers();
            Host.Quit();

            Start();
            string menu = Run("key F5");
            // Couriers sell Weed in both sessions: with 2 sold before Quit and 1 after, the menu
            // must read x17.
            Assert.Contains($"Weed (x{20 - sold - SoldByCouriers()}) :: Quality: 70%", menu);
            Assert.Contains("Cocaine (x3) :: Quality: 90%", menu);
            Assert.Contains("Mike (disabled) :: Prefers: Weed | Loyalty: ★★★☆☆ | Buys: 7", Run("press FrontendDown 2", "press FrontendAccept"));
            Assert.Contains("Hire Courier (Active: 2)", Run("press FrontendCancel", "key F5", "press FrontendDown 3", "press FrontendAccept"));
            Assert.Contains("TRUST LEVEL: 40%", Run("press FrontendCancel", "goto 124.9 -1298.5 29.2", "press Context"));
            string lab = Run("press FrontendCancel", "goto 1750 3290 41", "enter", "press Context");
            Assert.Contains("[Menu] RV Lab | SKILL: 33 | Cooks left: 2", lab);
            Assert.Contains("You have: 12 units", lab);

            // Exactly one vehicle carries the saved plate, so the stash car is spawned once, at
            // the saved position, with its blip on it.
            Vehicle stash = Assert.Single(World.GetAllVehicles(), v => v.Mods.LicensePlate == car.Mods.LicensePlate);
            Assert.Equal(new Vector3(10f, 10f, 70f), stash.Position);
            Assert.Equal(stash.Position, Assert.Single(Host.Blips, b => b.Name == "Stash Vehicle").Position);
            Assert.Contains("> Take Cocaine :: Quantity: 1 | Quality: 90%", Run("press FrontendCancel", "exit", "goto 10 7.8 70", "press Context"));
        }

        [Fact]
        public void StashWhoseVehicleCannotSpawnIsKeptInTheSave()
        {
            // The record names a plate whose vehicle cannot be spawned, and its fields are used as
            // they stand.
            WriteScriptsFile("DealerStashes.txt", "GONE0001;0;1,2,3;0;4;0:5:80\n");
            Start();
            Host.Quit();
            // The record must survive Start and Quit unchanged rather than being dropped along
            // with the missing car; Trim ignores the trailing newline.
            Assert.Equal("GONE0001;0;1,2,3;0;4;0:5:80", File.ReadAllText(ScriptsFile("DealerStashes.txt")).Trim());
        }

        [Fact]
        public void QuitSavesAndRemovesWhatTheModPlaced()
        {
            WriteSave("0:20:100", lab: true, clients: "Mike:0:1");
            Start();
            Run("wait 180", "key F5", "press FrontendDown", "press FrontendAccept", "press FrontendDown", "press FrontendAccept");
            Run("goto 5000 5000 0", "ped 5001 5000 0");
            Seed(18); // buys
            Run("press Context");
            Seed(79); // refuses and calls the cops
            Run("press FrontendAccept", "car 5010 5010 0", "goto 5010 5007.8 0", "press Context", "press FrontendDown 2", "press FrontendAccept");
            // Each prefix must have a live blip before Quit, so the empty blip list afterwards
            // shows that Quit removed them all.
            foreach (string name in new[] { "Drug Zone: ", "Police Report", "Stash Vehicle", "Wholesale Supplier", "My RV Lab", "Delivery: Mike" })
            {
                Assert.Contains(Host.Blips, b => b.Name.StartsWith(name));
            }
            Vehicle van = World.GetAllVehicles().Single(v => v.Model == new Model("journey"));
            Ped supplier = World.GetNearbyPeds(Game.Player.Character, 10000f).Single(p => p.Position == new Vector3(124.9f, -1300.9f, 29.2f));
            // Deleting the save here means the file found after Quit can only have been written by
            // Quit.
            File.Delete(ScriptsFile("DealerSave.json"));

            Host.Quit();
            Assert.True(File.Exists(ScriptsFile("DealerSave.json")));
            Assert.Empty(Host.Blips);
            Assert.False(van.Exists());
            Assert.False(supplier.Exists());
        }
    }
}
