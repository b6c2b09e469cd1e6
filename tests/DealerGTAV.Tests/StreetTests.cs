/*
 * Drives street dealing through the host. The player stands next to a spawned stranger, Seed fixes
 * the next random rolls, and the Context key opens or advances the talk. The rolls decide whether
 * the stranger buys, which drug they want, whether an offer is accepted and whether a refusal ends
 * in a police report. Drug zones are checked through their map blips, including their replacement
 * at a shift change, and the police tests follow a report through arrest or escape.
 */
using System.Linq;
using System.Text.RegularExpressions;
using GTA;
using Xunit;

namespace DealerGTAV.Tests
{
    /// <summary>
    /// Street deals (NPCDealer, TradeManager), drug zones (TerritoryManager) and the police
    /// (WantedSystem).
    /// </summary>
    public class StreetTests : HostTest
    {
        // Far from every drug zone and club.
        private const string Away = "goto 5000 5000 0";
        /// <summary>
        /// Spawned one unit east of the Away spot, close enough for the talk prompt.
        /// </summary>
        private const string Stranger = "ped 5001 5000 0";

        /// <summary>
        /// Opens a trade with a stranger outside the zones who wants Weed, with 5 Weed at 80% carried.
        /// </summary>
        private string OpenTrade()
        {
            WriteSave("0:5:80");
            Start();
            Assert.Contains("[Help] Press ~INPUT_CONTEXT~ to talk to stranger.", Run(Away, Stranger));
            Seed(18); // buys (12 < 30) and wants Weed
            return Run("press Context");
        }

        [Fact]
        public void AcceptedOfferSellsOneUnitForItsPrice()
        {
            string menu = OpenTrade();

            Assert.Contains("[Menu] Stranger | Looking for: Weed", menu);
            Assert.Contains("Nevermind", menu);
            // Outside every zone, no zone notice may appear.
            Assert.DoesNotContain(Host.Notifications, n => n.Contains("Zone:"));
            // The asking price is read from the offer line. That same number must appear in the
            // reply and as the player's whole cash, so the player starts with none.
            int price = int.Parse(Regex.Match(menu, @"Offer 1g of Weed \(Q:80\) :: Ask for \$(\d+)").Groups[1].Value);
            Seed(0); // accepts (72 < 95)
            Assert.Contains($"Yeah, I'll take it! (+${price})", Run("press FrontendAccept"));
            Assert.Equal(price, Game.Player.Money);
            Assert.Contains("Weed (x4)", Run("key F5"));
        }

        [Fact]
        public void StrangerAskedOnceIsLeftAloneForFiveMinutes()
        {
            WriteSave("0:5:80");
            Start();
            Run(Away, Stranger);
            Seed(0); // 72 is above the 30% demand outside the zones
            Assert.Contains("Stranger: Sorry man, I don't do that stuff.", Run("press Context"));

            // Right afterwards, the same stranger gives neither a prompt nor a reply.
            string again = Run("wait 1", "press Context");
            Assert.DoesNotContain("talk to stranger", again);
            Assert.DoesNotContain("Stranger", again);
            // Waiting 360 goes past the five-minute window, so the prompt returns.
            Assert.Contains("talk to stranger", Run("wait 360"));
        }

        [Fact]
        public void WithNothingToSellTheStrangerLeaves()
        {
            Start();
            Run(Away, Stranger);
            // The roll says the stranger buys, so the empty inventory is what produces the
            // "nothing to sell" line, and accepting it ends the talk.
            Seed(18);
            Assert.Contains("I have nothing to sell...", Run("press Context"));

            string end = Run("press FrontendAccept");
            Assert.Contains("Stop wasting my time!", end);
            Assert.Contains("[Menu] Stranger closed", end);
        }

        [Fact]
        public void RefusingStrangerMostlyJustWalksAway()
        {
            OpenTrade();
            Seed(10); // refuses (95) and walks away (75 < 80)
            Assert.Contains("Nah man, I'm not interested in that.", Run("press FrontendAccept"));
            // Walking away leaves no wanted level, no report blip and all 5 Weed, since the
            // refused unit is not taken.
            Assert.Equal(0, Game.Player.WantedLevel);
            Assert.DoesNotContain(Host.Blips, b => b.Name == "Police Report");
            Assert.Contains("Weed (x5)", Run("key F5"));
        }

        [Fact]
        public void FiveZonesAreReplacedAtEachShift()
        {
            Start();
            // Keeps the first shift's blips so they can be checked as removed after the change.
            Blip[] zones = Host.Blips.Where(b => b.Name.StartsWith("Drug Zone: ")).ToArray();
            Assert.Equal(5, zones.Length);
            Assert.Equal(5, Regex.Matches(Host.DescribeBlips(), @"'Drug Zone: [^']+' at .*, radius \d+").Count);

            // Moves the clock to one minute before 18:00 and waits past it, which starts the
            // evening shift.
            Run("time 17:59", "wait 2");
            Assert.Contains("~y~Evening Shift: ~w~New drug hotspots are active on the map.", Host.Notifications);
            Assert.All(zones, z => Assert.False(z.Exists()));
            // The old five are gone and five new ones exist, so zones are replaced rather than
            // added.
            Assert.Equal(5, Host.Blips.Count(b => b.Name.StartsWith("Drug Zone: ")));
        }

        [Fact]
        public void StrangerInsideZoneBuysWithItsDemand()
        {
            WriteSave("0:5:80");
            Start();
            Blip zone = Host.Blips.First(b => b.Name.StartsWith("Drug Zone: "));
            // The stranger spawns 1 unit from the zone's centre, inside its radius.
            Run(At("goto", zone.Position), At("ped", zone.Position, 1f));
            Seed(35); // 1, below the demand of any zone

            string talk = Run("press Context");
            // Substring(11) strips the 11-character "Drug Zone: " prefix, leaving the zone name
            // that the talk must show along with a percentage demand.
            Assert.Matches(@"Zone: " + Regex.Escape(zone.Name.Substring(11)) + @" \(Demand: \d+%\)", talk);
            Assert.Contains("[Menu] Stranger | Looking for: ", talk);
        }

        /// <summary>
        /// Has a refused buyer call the cops at the trade spot.
        /// </summary>
        private void GetReported()
        {
            OpenTrade();
            Seed(79); // refuses (99) and calls the cops (99)
            Assert.Contains("I'm calling the cops!", Run("press FrontendAccept"));
            // A report sets wanted level 1 and places its blip at the trade spot, whose X is 5000.
            Assert.Equal(1, Game.Player.WantedLevel);
            Blip report = Assert.Single(Host.Blips, b => b.Name == "Police Report");
            Assert.Equal(5000f, report.Position.X);
        }

        [Fact]
        public void ArrestAfterReportConfiscatesDrugsOnce()
        {
            GetReported();

            Assert.Contains("Busted! The police confiscated your drugs.", Run("arrest"));
            Assert.DoesNotContain(Host.Blips, b => b.Name == "Police Report");
            Assert.Contains("Inventory is Empty", Run("key F5"));
            // A second arrest at wanted 2, with no report pending, must not produce a second
            // confiscation notice.
            Run("wanted 2", "arrest");
            Assert.Single(Host.Notifications, n => n.Contains("confiscated"));
        }

        [Fact]
        public void LosingThePoliceEndsTheReport()
        {
            GetReported();

            // Dropping the wanted level to 0 ends the report, and the drugs are kept.
            Assert.Contains("You got away from the police.", Run("wanted 0"));
            Assert.DoesNotContain(Host.Blips, b => b.Name == "Police Report");
            Assert.Contains("Weed (x5)", Run("key F5"));
        }
    }
}
