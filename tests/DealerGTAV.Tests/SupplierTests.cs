/*
 * Exercises the supplier and the lab through menu input. Purchases of raw materials and drugs
 * change cash, stock and a trust percentage, while failed purchases leave trust unchanged. Stock
 * and daily cooks are restored when the clock crosses midnight. The lab tests buy or load an RV
 * lab, enter the van at its fixed spot and cook, with Seed deciding whether a batch is ruined and
 * the game clock moving on per cook.
 */
using System.Linq;
using System.Text.RegularExpressions;
using GTA;
using Xunit;

namespace DealerGTAV.Tests
{
    /// <summary>
    /// The wholesale supplier (Supplier, SupplierManager) and the RV lab (RVLabManager).
    /// </summary>
    public class SupplierTests : HostTest
    {
        /// <summary>
        /// A point next to the supplier, close enough for the Context prompt.
        /// </summary>
        private const string AtSupplier = "goto 124.9 -1298.5 29.2";

        [Fact]
        public void SupplierSellsRawMaterialsAndDrugsForTrust()
        {
            Start(3);
            Assert.Single(Host.Blips, b => b.Name == "Wholesale Supplier");
            string menu = Run("money 10000", AtSupplier, "press Context");
            Assert.Contains("[Menu] Supplier | TRUST LEVEL: 0%", menu);
            Assert.Contains("YOUR CASH: $10000", menu);
            Assert.Contains("Buy Raw Materials (1 Unit) :: Stock: ", menu);
            Assert.Contains("Buy RV Lab (Journey Van) :: Price: $25000", menu);

            // 10 units cost $100, so $10 each, and the purchase raises trust from 0% to 1%.
            string raw = Run("input 10", "press FrontendDown", "press FrontendAccept");
            Assert.Contains("Bought 10 units of Raw Materials for $100.", raw);
            Assert.Contains("TRUST LEVEL: 1%", raw);
            Assert.Equal(9900, Game.Player.Money);

            // Last takes the offer line from the newest menu render, since one output can hold
            // earlier copies.
            Match offer = Regex.Matches(raw, @"Buy (\w+) \(1g\) :: Stock: (\d+)g \| Price: \$(\d+) \| Quality: (\d+)%").Cast<Match>().Last();
            int stock = int.Parse(offer.Groups[2].Value), price = int.Parse(offer.Groups[3].Value);
            // At least 10g must be in stock for the 10g purchase below to succeed.
            Assert.True(stock >= 10);
            string drug = Run("input 10", "press FrontendDown 2", "press FrontendAccept");
            // The cost is 10 times the listed price; for example, $15 a gram gives $150 and leaves
            // $9750 of $9900. Stock drops by 10, and trust rises one more point.
            Assert.Contains($"Bought 10g of {offer.Groups[1].Value} for ${10 * price}.", drug);
            Assert.Contains("TRUST LEVEL: 2%", drug);
            Assert.Contains($"Stock: {stock - 10}g", drug);
            Assert.Equal(9900 - 10 * price, Game.Player.Money);
            // The bought drug keeps the quality the supplier listed.
            Assert.Contains($"{offer.Groups[1].Value} (x10) :: Quality: {offer.Groups[4].Value}%", Run("press FrontendCancel", "key F5"));
        }

        [Fact]
        public void SupplierRefusesMoreThanStockOrCash()
        {
            // No money command runs here, so the player has no cash and even a single unit fails.
            Start(3);
            Run(AtSupplier, "press Context");

            // The raw-material messages end in "!" and the drug ones in ".", which tells the two
            // purchase paths apart.
            Assert.Contains("Supplier doesn't have that much!", Run("input 100000", "press FrontendDown", "press FrontendAccept"));
            Assert.Contains("Not enough cash!", Run("input 1", "press FrontendAccept"));
            Assert.Contains("Supplier doesn't have that much.", Run("input 100000", "press FrontendDown", "press FrontendAccept"));
            Assert.Contains("Not enough cash.", Run("input 1", "press FrontendAccept"));
            // Every failed purchase leaves trust at 0%.
            Assert.Contains("TRUST LEVEL: 0%", Run("press FrontendCancel", "press Context"));
        }

        [Fact]
        public void SupplierRestocksOnANewDay()
        {
            Start(3);
            string menu = Run("money 10000", AtSupplier, "press Context");
            string stock = Regex.Match(menu, @"Raw Materials \(1 Unit\) :: Stock: (\d+)").Groups[1].Value;
            // Buying the whole stock removes the raw-material entry from the menu.
            Run($"input {stock}", "press FrontendDown");
            Assert.DoesNotContain("Buy Raw Materials", Run("press FrontendAccept"));

            // Crossing midnight restocks the entry.
            Assert.Contains("Buy Raw Materials", Run("press FrontendCancel", "time 23:59", "wait 2", "press Context"));
        }

        /// <summary>
        /// Gets in the lab van at its spot and opens the lab menu.
        /// </summary>
        private string OpenLab()
        {
            // The lab menu opens only with the player inside the van at its fixed spot.
            return Run("goto 1750 3290 41", "enter", "press Context");
        }

        [Fact]
        public void BoughtVanCooksInItsLab()
        {
            WriteSave(raw: 30);
            Start(3);
            Run("money 30000", AtSupplier, "press Context");
            string bought = Run("press FrontendUp", "press FrontendAccept");
            Assert.Contains("You bought an RV Lab! Check your map!", bought);
            // The van costs $25000, leaving $5000 of $30000, and its blip sits at the lab spot.
            Assert.Equal(5000, Game.Player.Money);
            Assert.Equal(1750f, Assert.Single(Host.Blips, b => b.Name == "My RV Lab").Position.X);

            string lab = OpenLab();
            Assert.Contains("[Menu] RV Lab | SKILL: 0 | Cooks left: 5", lab);
            Assert.Contains("You have: 30 units", lab);
            Assert.Contains("Cook Weed ::", lab);
            Assert.Contains("~m~[LOCKED] Cook Cocaine", lab);
            Seed(0); // 72: not ruined
            // A cook fades the screen, turns 5 raw units into 25g of Weed, uses one of the five
            // daily cooks and advances the clock.
            string cooked = Run("press FrontendDown", "press FrontendAccept", "wait 2");
            Assert.Contains("[Screen] fading out", cooked);
            Assert.Matches(@"~g~Cooked 25g of Weed \(Quality: \d+%\)", cooked);
            Assert.Equal(14, World.CurrentDate.Hour);
            Assert.Contains("Cooks left: 4", cooked);
            Assert.Contains("You have: 25 units", cooked);
            Assert.Matches(@"Weed \(x25\)", Run("key F5"));
        }

        [Fact]
        public void LabRefusesLockedRecipesTirednessAndMissingMaterials()
        {
            WriteSave(raw: 27, lab: true);
            Start(3);
            OpenLab();
            // At skill 0 the Cocaine recipe is locked.
            Assert.Contains("Your Cooking Skill is too low for this!", Run("press FrontendDown 2", "press FrontendAccept"));

            Seed(1); // 24: ruined
            Assert.Contains("~r~Batch ruined!", Run("press FrontendUp", "press FrontendAccept", "wait 2"));
            Assert.Equal(13, World.CurrentDate.Hour);
            // Four more cooks use up the rest of the day's five.
            for (int i = 0; i < 4; i++) Run("press FrontendDown", "press FrontendAccept", "wait 2");
            Assert.Contains("Cooks left: 0", Host.Output);
            Assert.Contains("too tired to cook more today", Run("press FrontendDown", "press FrontendAccept"));

            // After midnight the count resets to 5. Each of the five cooks, ruined or not, used 5
            // units, so 27 dropped to 2, too few for another batch.
            Assert.Contains("Cooks left: 5", Run("press FrontendCancel", "time 23:59", "wait 2", "press Context"));
            Assert.Contains("Not enough Raw Materials!", Run("press FrontendDown", "press FrontendAccept"));
        }
    }
}
