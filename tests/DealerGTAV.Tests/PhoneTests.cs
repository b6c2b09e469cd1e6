/*
 * Tests of the phone: street sales add contacts, and the saved client Mike calls with orders.
 * These orders can be accepted and delivered by car, declined, let run out, aborted or handed to a
 * hired courier, and each outcome is checked through the notifications, the money, the Delivery
 * blips and the star loyalty shown on the phone. Start(1) fixes the clients' generator; later Seed
 * calls affect only the other rolls.
 */
using System.Linq;
using System.Text.RegularExpressions;
using GTA;
using Xunit;

namespace DealerGTAV.Tests
{
    /// <summary>
    /// Contacts, orders and deliveries on the phone (ClientManager).
    /// </summary>
    public class PhoneTests : HostTest
    {
        /// <summary>
        /// Opens the phone from the dealer menu, with one kind of drug or none carried.
        /// </summary>
        private string OpenPhone()
        {
            // A single FrontendDown selects the second entry of the dealer menu, the phone.
            return Run("key F5", "press FrontendDown", "press FrontendAccept");
        }

        /// <summary>
        /// Sells one Weed to a stranger outside the zones.
        /// </summary>
        private string SellToStranger()
        {
            // The sale takes place at 5000 5000, with the buyer spawned 1 m east of the player.
            Run("goto 5000 5000 0", "ped 5001 5000 0");
            Seed(18); // buys
            Run("press Context");
            Seed(0); // accepts
            return Run("press FrontendAccept");
        }

        [Fact]
        public void StreetSaleGainsAContactListedOnThePhone()
        {
            // The save holds 5 Weed (type 0) at quality 80.
            WriteSave("0:5:80");
            Start(1);
            string before = OpenPhone();
            Assert.Contains("~c~No active orders", before);
            Assert.Contains("~c~No contacts yet", before);

            string name = Regex.Match(SellToStranger(), @"New Contact! ~w~(.+) saved your number\.").Groups[1].Value;
            Run("press FrontendCancel");
            string phone = OpenPhone();
            // A new contact starts with one star, no purchases and Weed as the preferred drug, the
            // drug that was sold.
            Assert.Contains($"{name} (disabled) :: Prefers: Weed | Loyalty: ★☆☆☆☆ | Buys: 0", phone);
        }
    
        [Fact]
        public void RepeatedNameGetsANumberAndThePhoneKeepsThirty()
        {
            // The save holds sixteen clients, one for each name listed, and each prefers Weed at
            // loyalty 1.
            string everyName = "Mike,Tony,Jake,Carlos,Dre,Marcus,Jerome,Tyrell,Vlad,Chen,Hector,Big Boy,Lil D,Skinny Pete,Combo,Badger";
            WriteSave("0:5:80", clients: string.Join(",", everyName.Split(',').Select(n => n + ":0:1")));
            Start(1);
            // With every listed name already taken, the new contact's name is expected to end in
            // 17.
            Assert.Matches(@"New Contact! ~w~[A-Za-z ]+ 17 saved your number\.", SellToStranger());
        }

        [Fact]
        public void PhoneKeepsAtMostThirtyContacts()
        {
            WriteSave("0:5:80", clients: string.Join(",", Enumerable.Range(1, 30).Select(i => "Client" + i + ":0:1")));
            Start(1);
            // With thirty contacts saved, the sale still goes through, but no contact is added.
            Assert.Contains("Yeah, I'll take it!", SellToStranger());
            Assert.DoesNotContain(Host.Notifications, n => n.Contains("New Contact!"));
        }

        /// <summary>
        /// Waits for Mike's call and accepts his order for Weed.
        /// </summary>
        private string AcceptCall()
        {
            // 180 seconds of game time is enough for Mike's first call.
            Assert.Contains("[Notification] ~b~Incoming Call from Mike!", Run("wait 180"));
            string phone = OpenPhone();
            Assert.Contains("~o~INCOMING: Mike", phone);
            Assert.Contains("~b~Delegate to Courier", phone);
            Assert.Contains("~r~Decline Order", phone);
            return Run("press FrontendDown", "press FrontendAccept");
        }

        [Fact]
        public void AcceptedOrderIsDeliveredByCarForPaymentAndTip()
        {
            // The save holds 20 Weed at quality 100, and Mike starts at loyalty 1.
            WriteSave("0:20:100", clients: "Mike:0:1");
            Start(1);
            string accepted = AcceptCall();
            Assert.Contains("Order accepted! Deliver to Mike.", accepted);
            Assert.Contains("[Text] DELIVERY: ~g~", accepted);
            // Regex.Match over the whole output reads the ordered grams (group 1) and the promised
            // pay (group 2).
            Match order = Regex.Match(Host.Output, @"I need (\d+)g of Weed\. I'll pay \$(\d+)\.");
            Blip blip = Assert.Single(Host.Blips, b => b.Name == "Delivery: Mike");
            Assert.Equal(BlipColor.Yellow, blip.Color);
            // The car spawns 3 m from the player's start at 0 0 70, which is close enough for
            // Enter.
            Run("car 0 3 70", "enter");

            string delivery = Run(At("goto", blip.Position), "wait 1");
            Assert.Contains("Client is getting into the vehicle...", delivery);
            Match paid = Regex.Match(delivery, @"Delivery complete! \+\$(\d+) ~g~\(\+\$(\d+) tip!\)");
            // The total paid is the promised pay plus the tip.
            Assert.Equal(int.Parse(order.Groups[2].Value) + int.Parse(paid.Groups[2].Value), int.Parse(paid.Groups[1].Value));
            // Money was never set in this test, so the whole balance is expected to be this
            // delivery's pay.
            Assert.Equal(int.Parse(paid.Groups[1].Value), Game.Player.Money);
            Assert.Contains("Mike:~w~ Thanks, see ya.", Run("wait 3"));
            Assert.False(blip.Exists());
            // The Weed left is the 20 in the save minus the grams ordered.
            Assert.Contains($"Weed (x{20 - int.Parse(order.Groups[1].Value)})", Run("key F5"));
        }
    
        [Fact]
        public void OrderNeedsTheDrugsAndDecliningCostsOneLoyalty()
        {
            // The save holds drug type 3 and no Weed, which Mike prefers, so the order cannot be
            // filled; he starts at loyalty 5.
            WriteSave("3:5:100", clients: "Mike:0:5");
            Start(1);
            Assert.Matches(@"You don't have \d+g of Weed!", AcceptCall());

            string declined = Run("press FrontendDown 2", "press FrontendAccept");
            Assert.Contains("Mike is disappointed. (-1 Loyalty)", declined);
            // Declining takes loyalty from 5 to 4 stars.
            Assert.Contains("Mike (disabled) :: Prefers: Weed | Loyalty: ★★★★☆", declined);
            Assert.DoesNotContain(Host.Blips, b => b.Name.StartsWith("Delivery: "));
        }

        [Fact]
        public void LateOrAbortedDeliveryCostsTwoLoyalty()
        {
            WriteSave("0:30:100", clients: "Mike:0:5");
            Start(1);
            AcceptCall();
            // After 400 seconds the delivery is late, which takes Mike from 5 to 3 stars.
            Assert.Contains("Time's up! Mike is furious!", Run("wait 400"));
            Assert.DoesNotContain(Host.Blips, b => b.Name.StartsWith("Delivery: "));
            string phone = OpenPhone();
            Assert.Contains("Loyalty: ★★★☆☆", phone);
            Assert.Contains("~o~INCOMING: Mike", phone); // his next call came meanwhile

            // The new call is accepted; the phone is then opened again, and its second entry
            // aborts that delivery, which takes loyalty from 3 to 1.
            Run("press FrontendDown", "press FrontendAccept");
            OpenPhone();
            string aborted = Run("press FrontendDown", "press FrontendAccept");
            Assert.Contains("Mike is pissed! (-2 Loyalty)", aborted);
            Assert.Contains("Loyalty: ★☆☆☆☆", aborted);
        }

        [Fact]
        public void DelegatedOrderNeedsACourierAndPaysNinetyPercentAtOnce()
        {
            WriteSave("0:30:100", clients: "Mike:0:1");
            Start(1);
            Run("wait 180");
            int payment = int.Parse(Regex.Match(Host.Output, @"I'll pay \$(\d+)\.").Groups[1].Value);
            // Delegating is tried before any courier is hired, and it is refused.
            Assert.Contains("You don't have any couriers hired!", Run("key F5", "press FrontendDown", "press FrontendAccept", "press FrontendDown 2", "press FrontendAccept"));

            // This hires a courier through the darknet (FrontendDown 2 from the dealer menu, then
            // FrontendDown 2 again), with the $5,000 it costs, and closes the menu.
            Run("press FrontendCancel", "money 5000", "key F5", "press FrontendDown 2", "press FrontendAccept", "press FrontendDown 2", "press FrontendAccept", "press FrontendCancel");
            Run("key F5", "press FrontendDown", "press FrontendAccept", "press FrontendDown 2");
            int before = Game.Player.Money;
            // The courier pays 90% of the promised pay, cut to whole dollars, for example
            // (int)(150 × 0.9) = 135.
            Assert.Contains($"You received ~g~${(int)(payment * 0.9f)}", Run("press FrontendAccept"));
            Assert.Equal(before + (int)(payment * 0.9f), Game.Player.Money);
            // The text after the last "Courier delivered" shows that the order has left the phone.
            Assert.Contains("~c~No active orders", Host.Output.Substring(Host.Output.LastIndexOf("Courier delivered")));
        }
    }
}
