/*
 * Tests of the mod's start: on a first run it writes a default config file into the scripts
 * folder, and without DrugsEngine.asi next to the test binaries it keeps reporting the error and
 * writes nothing.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DealerGTAV.Tests
{
    public class LoadTests : HostTest
    {
        [Fact]
        public void FirstTickWritesDefaultConfigAndLoads()
        {
            Start();

            Assert.Contains("Dealer Mod loaded!", Host.Notifications);
            string config = File.ReadAllText(ScriptsFile("dealer_config.json"));
            Assert.Contains("\"PriceWeedBase\":30", config);
            Assert.Contains("\"PriceRVLab\":25000", config);
            Assert.Contains("\"DebugMode\":false", config);
        }

        [Fact]
        public void WithoutDrugsEngineTheModRepeatsItsErrorAndStaysOff()
        {
            string asi = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DrugsEngine.asi");
            // Renaming the shared file is possible only because HostTest turns off parallel test
            // runs; the finally block puts it back for the other tests.
            File.Move(asi, asi + ".off");
            try
            {
                Start();
                Run("key F5", "wait 16");
            }
            finally
            {
                File.Move(asi + ".off", asi);
            }

            Assert.Equal(2, Host.Notifications.Count(n => n.Contains("ERROR: DrugsEngine.asi is missing!")));
            Assert.DoesNotContain("Dealer Mod loaded!", Host.Notifications);
            // The host creates the game folder, so it exists but must stay empty: no config and no
            // save are written.
            Assert.Empty(Directory.GetFileSystemEntries(GameFolder));
        }
    }
}
