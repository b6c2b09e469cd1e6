/*
 * Runs the phone-contact side of dealing: it collects customers after sales, turns one of them
 * into a timed delivery order, and places a bought wholesale stash at a distant map point. Process
 * is the polling entry point. On each call it advances the stash drop, then ends an expired ad
 * campaign, and then either drives the single ActiveOrder through its states or, when there is no
 * order, decides whether a new call is due. OpenPhoneMenu rebuilds a LemonUI menu whose items lead
 * to the accept, delegate, decline and abort paths. Every way an order ends passes through
 * CleanupOrder, which clears ActiveOrder so calls can be scheduled again. All deadlines are
 * absolute Game.GameTime values in milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using LemonUI;
using LemonUI.Menus;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace DealerGTAV
{
    /// <summary>
    /// Holds at most one DeliveryOrder and at most one stash drop at a time. Both are advanced only
    /// from Process, so none of their timers fire unless Process keeps being called.
    /// </summary>
    public class ClientManager
    {
        // Named clients who buy from you
        private static string[] FirstNames = new string[] { 
            "Mike", "Tony", "Jake", "Carlos", "Dre", "Marcus", "Jerome", "Tyrell",
            "Vlad", "Chen", "Hector", "Big Boy", "Lil D", "Skinny Pete", "Combo", "Badger"
        };

        // Delivery locations
        private static Vector3[] DeliveryLocations = new Vector3[] {
            new Vector3(-47.5f, -1757.5f, 29.4f),
            new Vector3(126.5f, -1930.8f, 21.4f),
            new Vector3(-1193.5f, -1509.5f, 4.4f),
            new Vector3(1137.3f, -983.5f, 46.4f),
            new Vector3(-268.5f, -955f, 31.2f),
            new Vector3(373f, 323.5f, 103.6f),
            new Vector3(-1827.5f, 798.5f, 138.2f),
            new Vector3(2534.5f, 380.5f, 108.6f),
            new Vector3(-56.5f, 6438.5f, 31.4f),
            new Vector3(1660.5f, 4779.5f, 42f)
        };

        /// <summary>
        /// The 30-contact cap is checked only in TryAddClient. SetClients installs whatever list it
        /// receives.
        /// </summary>
        public List<Client> Clients { get; private set; }
        /// <summary>
        /// Null when no order exists. A StartTime of -1 marks an order that has been offered but
        /// not yet accepted.
        /// </summary>
        public DeliveryOrder ActiveOrder { get; private set; }

        private PlayerInventory inventory;
        private Economy economy;
        /// <summary>
        /// Shares the global Random instance instead of creating its own.
        /// </summary>
        private Random rnd = DealerMain.GlobalRandom;
        private ObjectPool pool;
        /// <summary>
        /// Registered with the pool once in the constructor. OpenPhoneMenu clears and refills this
        /// same instance on every open.
        /// </summary>
        private NativeMenu phoneMenu;

        /// <summary>
        /// Absolute Game.GameTime in ms. Process compares against it only while there is no
        /// ActiveOrder.
        /// </summary>
        private int nextCallAttemptTime;

        // --- Stash Location ---
        public Vector3 StashDropLocation;
        public Blip StashDropBlip;
        public Prop StashDropProp;
        /// <summary>
        /// Armed once, 10 s ahead, the first time the player is inside 150 m and no prop exists. It
        /// is disarmed only at 160 m or more or by CleanupStashDrop.
        /// </summary>
        private int stashSpawnDeadline;
        /// <summary>
        /// Keeps the deadline from being pushed forward on every tick while the prop model loads.
        /// </summary>
        private bool isWaitingForStashSpawn;

        // --- Ad Campaign ---
        public bool IsAdsActive;
        /// <summary>
        /// Only meaningful while IsAdsActive is true.
        /// </summary>
        private int adExpirationTime;

        /// <summary>
        /// True from OrderWholesaleStashDrop until CleanupStashDrop, and blocks a second drop from
        /// being ordered.
        /// </summary>
        public bool HasActiveStashDrop { get; private set; }

        /// <summary>
        /// The first call can only come after clients exist, because Process also requires
        /// Clients.Count &gt; 0.
        /// </summary>
        public ClientManager(PlayerInventory inv, Economy eco, ObjectPool p)
        {
            this.inventory = inv;
            this.economy = eco;
            this.pool = p;

            Clients = new List<Client>();

            phoneMenu = new NativeMenu("Phone", "CONTACTS");
            pool.Add(phoneMenu);

            // First client call after 1.5-3 minutes
            nextCallAttemptTime = Game.GameTime + rnd.Next(90000, 180000);
        }

        /// <summary>
        /// Rolls a 50% chance on each call. The new contact's preferred drug is the drug that was
        /// just sold.
        /// </summary>
        public void TryAddClient(DrugType boughtDrug)
        {
            // 50% chance to gain a new client
            if (rnd.Next(100) < 50)
            {
                // The cap is checked only after the chance roll succeeds, so a full list simply
                // wastes the roll.
                if (Clients.Count >= 30)
                    return;

                // Names are drawn at random, so repeats of a name are expected.
                string newName = FirstNames[rnd.Next(FirstNames.Length)];
                bool nameExists = Clients.Exists(c => c.Name == newName);
                
                // A repeated name gets the future list size appended. For example, if "Tony"
                // exists among 4 clients, the new contact is "Tony 5".
                if (nameExists)
                    newName += " " + (Clients.Count + 1).ToString();

                Client newClient = new Client(newName, boughtDrug);
                Clients.Add(newClient);

                Notification.Show("~b~New Contact! ~w~" + newName + " saved your number.");
                Notification.Show("~y~Check your Phone (F5 > Phone) for orders!");
            }
        }

        /// <summary>
        /// Picks the farthest of the fixed dealer spots and marks it with a routed green blip.
        /// Nothing is spawned here; the prop appears later in ProcessStashDrop once the player gets
        /// close.
        /// </summary>
        public void OrderWholesaleStashDrop()
        {
            if (HasActiveStashDrop)
            {
                Notification.Show("~y~You already have an active stash drop!");
                return;
            }

            // Rebuilt on every call. Only the one location chosen from it is kept, in
            // StashDropLocation.
            Vector3[] dealerLocations = new Vector3[] {
                new Vector3(1326f, 4317f, 38f),
                new Vector3(1730.8f, 3290.4f, 41.1f),
                new Vector3(815.1f, 2125.7f, 51.5f),
                new Vector3(-737.5f, 5595.6f, 41.6f),
                new Vector3(3373.4f, 5183f, 1.4f),
                new Vector3(-3149.3f, 1113.6f, 1.9f),
                new Vector3(-162.1f, 4274.6f, 42.1f),
                new Vector3(2853.4f, 1515.1f, 24.5f),
                new Vector3(2451.8f, 4955.5f, 45.4f)
            };

            // Pick the location farthest from the player
            Vector3 farthest = dealerLocations[0];
            // Starting at -1 lets the first spot always win the first comparison. Because the test
            // is strict, the earlier spot wins when two distances are equal.
            float maxDist = -1f;
            Vector3 playerPos = Game.Player.Character.Position;
            foreach (Vector3 loc in dealerLocations)
            {
                float d = World.GetDistance(playerPos, loc);
                if (d > maxDist)
                {
                    maxDist = d;
                    farthest = loc;
                }
            }
            
            StashDropLocation = farthest;

            StashDropBlip = World.CreateBlip(StashDropLocation);
            StashDropBlip.Sprite = (BlipSprite)351;
            StashDropBlip.Color = BlipColor.Green;
            StashDropBlip.Name = "Darknet Stash Drop";
            StashDropBlip.ShowRoute = true; // Draws the green road path
            HasActiveStashDrop = true;
            
            Notification.Show("~g~Payment secured. ~w~The stash coords have been sent to your GPS.");
        }

        /// <summary>
        /// Spawns the prop inside 150 m and deletes it at 160 m or beyond. Between 150 and 160 m
        /// neither happens, so a player standing near the edge does not cause a spawn and delete on
        /// alternate ticks. If no prop exists 10 s after the deadline is armed, the goods are
        /// granted directly instead.
        /// </summary>
        private void ProcessStashDrop()
        {
            if (!HasActiveStashDrop) return;

            Vector3 playerPos = Game.Player.Character.Position;
            float distToStash = World.GetDistance(playerPos, StashDropLocation);

            // Spawn the stash prop once the player is close
            if (distToStash < 150f && StashDropProp == null)
            {
                // Arms the 10 s window only on the first tick of an attempt.
                if (!isWaitingForStashSpawn)
                {
                    isWaitingForStashSpawn = true;
                    stashSpawnDeadline = Game.GameTime + 10000;
                }

                // Spawning took too long, hand over the goods directly
                if (Game.GameTime > stashSpawnDeadline)
                {
                    // Grants the same four AddDrug calls as a manual pickup, then ends the drop so
                    // this branch cannot run twice.
                    inventory.AddDrug(DrugType.Weed, 100, 90);
                    inventory.AddDrug(DrugType.MDMA, 100, 90);
                    inventory.AddDrug(DrugType.LSD, 100, 90);
                    inventory.AddDrug(DrugType.Cocaine, 100, 90);
                    CleanupStashDrop();
                    Notification.Show("~y~Stash was hidden too well. Goods transferred automatically.");
                    return;
                }

                // Requested on every tick until it is loaded. There is no blocking wait, so the
                // spawn may take several ticks and count against the deadline.
                Model stashModel = new Model("prop_suitcase_01e");
                if (!stashModel.IsLoaded)
                    stashModel.Request();

                if (stashModel.IsLoaded)
                {
                    // A ground height of exactly 0 is treated as "not found", and the stored Z is
                    // used instead.
                    float groundZ = World.GetGroundHeight(new Vector2(StashDropLocation.X, StashDropLocation.Y));
                    if (groundZ == 0f)
                        groundZ = StashDropLocation.Z;

                    // Spawned 1 m above the ground, then PLACE_OBJECT_ON_GROUND_PROPERLY settles
                    // it onto the surface.
                    Vector3 spawnPos = new Vector3(StashDropLocation.X, StashDropLocation.Y, groundZ + 1f);
                    StashDropProp = World.CreateProp(stashModel, spawnPos, true, false);
                    if (StashDropProp != null && StashDropProp.Exists())
                    {
                        // Persistent so the game keeps the prop while the player walks up to it.
                        StashDropProp.IsPersistent = true;
                        Function.Call(Hash.PLACE_OBJECT_ON_GROUND_PROPERLY, StashDropProp.Handle);
                        // Moves the blip onto the prop's final position, which can differ from the
                        // chosen location after ground placement.
                        if (StashDropBlip != null && StashDropBlip.Exists())
                            StashDropBlip.Position = StashDropProp.Position;
                    }
                }
            }

            // Despawn the prop when the player moves away
            if (distToStash >= 160f)
            {
                // Leaving resets the window, so returning starts a fresh 10 s deadline.
                isWaitingForStashSpawn = false;
                if (StashDropProp != null && StashDropProp.Exists())
                {
                    StashDropProp.Delete();
                    StashDropProp = null;
                }
            }

            // The marker and the pickup prompt exist only while the prop exists. Without a prop,
            // only the "searching" hint below can show.
            if (StashDropProp != null && StashDropProp.Exists())
            {
                World.DrawMarker(MarkerType.ChevronUpx1,
                    StashDropProp.Position + new Vector3(0, 0, 1.0f),
                    Vector3.Zero, Vector3.Zero,
                    new Vector3(0.5f, 0.5f, 0.5f),
                    Color.LawnGreen);

                // The pickup needs the player within 3 m of the prop itself, not of the stored
                // location.
                if (World.GetDistance(playerPos, StashDropProp.Position) < 3f)
                {
                    Screen.ShowHelpTextThisFrame("Press ~INPUT_CONTEXT~ to pickup the Wholesale Stash.");
                    if (Game.IsControlJustPressed(GTA.Control.Context))
                    {
                        inventory.AddDrug(DrugType.Weed, 100, 90);
                        inventory.AddDrug(DrugType.MDMA, 100, 90);
                        inventory.AddDrug(DrugType.LSD, 100, 90);
                        inventory.AddDrug(DrugType.Cocaine, 100, 90);
                        Notification.Show("~g~You picked up the wholesale stash!");
                        // Cleaned up before returning, so the blip and prop are gone and
                        // HasActiveStashDrop is false by the next tick.
                        CleanupStashDrop();
                        return;
                    }
                }
            }
            else if (distToStash < 4f)
            {
                // Shown while the player stands on the spot before the prop has loaded or spawned.
                Screen.ShowHelpTextThisFrame("Searching for stash...");
            }
        }

        /// <summary>
        /// Resets every stash field so a new drop can be ordered. It does nothing harmful when
        /// called with no active drop.
        /// </summary>
        public void CleanupStashDrop()
        {
            isWaitingForStashSpawn = false;
            if (StashDropProp != null && StashDropProp.Exists())
            {
                StashDropProp.Delete();
                StashDropProp = null;
            }
            if (StashDropBlip != null && StashDropBlip.Exists())
            {
                StashDropBlip.Delete();
                StashDropBlip = null;
            }
            HasActiveStashDrop = false;
        }

        /// <summary>
        /// Ignored while a campaign runs, so calling it again does not extend the 10 minutes.
        /// </summary>
        public void TriggerAdCampaign()
        {
            if (IsAdsActive) return;

            IsAdsActive = true;
            adExpirationTime = Game.GameTime + 600000; // 10 minutes
            // Pulls the next call to 5–15 s ahead. Process still needs at least one client and no
            // ActiveOrder before that call happens.
            nextCallAttemptTime = Game.GameTime + rnd.Next(5000, 15000);

            Notification.Show("~g~Darknet Ads Active for 10 minutes!~n~~w~A client will call soon.");
        }

        /// <summary>
        /// While an order exists, Process returns early and nextCallAttemptTime is left alone. If
        /// that time has already passed when the order ends, the next call fires on the very next
        /// Process.
        /// </summary>
        public void Process()
        {
            ProcessStashDrop();

            // Checked before the early return, so a campaign also ends during a delivery.
            if (IsAdsActive && Game.GameTime > adExpirationTime)
            {
                IsAdsActive = false;
                Notification.Show("~y~Your Darknet Ad Campaign has ended.");
            }

            // Check if we have an active order
            if (ActiveOrder != null)
            {
                ProcessActiveDelivery();
                return;
            }

            // Check if it's time for a new call
            if (Clients.Count > 0 && Game.GameTime > nextCallAttemptTime)
            {
                // Runs only when ActiveOrder is null, so a pending order is never overwritten.
                TriggerIncomingCall();
                // Next call in 30-60 seconds with ads, otherwise 4-8 minutes
                int minDelay = IsAdsActive ? 30000 : 240000;
                int maxDelay = IsAdsActive ? 60000 : 480000;
                // The upper bound of Random.Next is exclusive. Without ads, for example, the delay
                // is 240000–479999 ms.
                nextCallAttemptTime = Game.GameTime + rnd.Next(minDelay, maxDelay);
            }
        }

        /// <summary>
        /// Builds an order for one random client without asking the player. Quantity: loyalty 1
        /// gives 1 + (1..2) = 2–3 g, and loyalty 5 gives (1..5) + (1..2) = 2–7 g.
        /// </summary>
        private void TriggerIncomingCall()
        {
            // Pick a random client
            Client client = Clients[rnd.Next(Clients.Count)];

            // Generate order based on loyalty level
            int quantity = rnd.Next(1, client.LoyaltyLevel + 1) + rnd.Next(1, 3);
            
            // Get current quality of their preferred drug
            int quality = 100;
            // Prices use the quality of the stock on hand, or 100 when the player holds none of
            // that drug.
            var drugsInInv = inventory.GetAllDrugs();
            if (drugsInInv.ContainsKey(client.PreferredDrug))
                quality = drugsInInv[client.PreferredDrug].Quality;
            
            // A price for one unit, which is scaled below by quantity and markup.
            int basePrice = economy.GetDrugPrice(client.PreferredDrug, 1, quality);
            
            // Premium Pricing: Darknet clients pay 20-50% more than base market
            float markup = 1.2f + ((float)rnd.NextDouble() * 0.3f); // 1.20x to 1.50x markup
            // Truncated to int. For example, a base price of 30 for 3 g at a 1.3 markup gives 117,
            // and a 0.2 tip factor then gives a tip of 23.
            int totalPayment = (int)(basePrice * quantity * markup);
            
            // Tips scaling: 10-30% extra
            int tip = (int)(totalPayment * (0.1f + ((float)rnd.NextDouble() * 0.2f)));

            // Pick delivery spot
            Vector3 deliveryPoint = DeliveryLocations[rnd.Next(DeliveryLocations.Length)];

            // Calculate time limit based on distance from player
            float distToLoc = World.GetDistance(Game.Player.Character.Position, deliveryPoint);
            // For example, a spot 1000 m away gives 90000 + 45000 = 135000 ms, which is 135 s.
            int timeLimit = (int)(90000f + (distToLoc * 45f)); // 45ms per meter + 90s flat

            Notification.Show("~b~Incoming Call from " + client.Name + "!");
            Notification.Show($"~w~\"Yo, I need {quantity}g of {client.PreferredDrug}. I'll pay ${totalPayment}.\"");
            Notification.Show("~y~Accept via Phone menu (F5 > Phone)");

            // Stays pending until the phone menu resolves it. ProcessActiveDelivery ignores a
            // pending order, so new calls stay blocked until then.
            ActiveOrder = new DeliveryOrder
            {
                Client = client,
                Drug = client.PreferredDrug,
                Quantity = quantity,
                Payment = totalPayment,
                Tip = tip,
                Location = deliveryPoint,
                TimeLimit = timeLimit,
                StartTime = -1 // Not started yet
            };
        }

        /// <summary>
        /// A snapshot of the current state. Remaining time is calculated when the menu opens and is
        /// not refreshed while it stays visible. Item handlers reopen the menu to rebuild it after
        /// a change.
        /// </summary>
        public void OpenPhoneMenu()
        {
            phoneMenu.Clear();
            phoneMenu.Name = $"PHONE ({Clients.Count} contacts)";

            // Active order section
            if (ActiveOrder != null)
            {
                // A pending order offers accept, delegate and decline. An accepted order offers
                // only abort.
                if (ActiveOrder.StartTime == -1)
                {
                    // Pending, not accepted
                    NativeItem orderInfo = new NativeItem("~o~INCOMING: " + ActiveOrder.Client.Name,
                        $"Wants {ActiveOrder.Quantity}g {ActiveOrder.Drug} | ${ActiveOrder.Payment} (+${ActiveOrder.Tip} tip)");
                    orderInfo.Enabled = false;
                    phoneMenu.Add(orderInfo);

                    NativeItem acceptItem = new NativeItem("~g~Accept Order", "Start the delivery timer.");
                    acceptItem.Activated += (s, e) => { 
                        // Stock is checked only here. It is removed later, in CompleteDelivery,
                        // which handles the case where the stock is gone by then.
                        if (inventory.GetDrugQuantity(ActiveOrder.Drug) >= ActiveOrder.Quantity)
                        {
                            AcceptOrder(); 
                            phoneMenu.Visible = false; 
                        }
                        else
                        {
                            Notification.Show($"~r~You don't have {ActiveOrder.Quantity}g of {ActiveOrder.Drug}!");
                        }
                    };
                    phoneMenu.Add(acceptItem);

                    NativeItem delegateItem = new NativeItem("~b~Delegate to Courier", "Have a courier run this (10% cut, no tips).");
                    delegateItem.Activated += (s, e) => { 
                        // The courier path needs at least one hired courier and enough stock, in
                        // that order of checks.
                        if (inventory.CouriersHired <= 0) {
                            Notification.Show("~r~You don't have any couriers hired! (Hire in F5 > Darknet)");
                        } else if (inventory.GetDrugQuantity(ActiveOrder.Drug) >= ActiveOrder.Quantity) {
                            DelegateToCourier();
                            // Rebuilds the menu so it shows "No active orders" now that
                            // CleanupOrder has cleared ActiveOrder.
                            OpenPhoneMenu();
                        } else {
                            Notification.Show($"~r~You don't have {ActiveOrder.Quantity}g of {ActiveOrder.Drug}!");
                        }
                    };
                    phoneMenu.Add(delegateItem);

                    NativeItem declineItem = new NativeItem("~r~Decline Order", "Cancel this delivery.");
                    declineItem.Activated += (s, e) => { DeclineOrder(); OpenPhoneMenu(); };
                    phoneMenu.Add(declineItem);
                }
                else
                {
                    // Active delivery
                    int elapsed = Game.GameTime - ActiveOrder.StartTime;
                    // Integer division truncates to whole seconds, and the value goes negative
                    // once the order is overdue.
                    int remaining = (ActiveOrder.TimeLimit - elapsed) / 1000;
                    // More than 60 s is green, 31–60 s is yellow, and 30 s or less is red.
                    string timeColor = remaining > 60 ? "~g~" : (remaining > 30 ? "~y~" : "~r~");

                    NativeItem activeInfo = new NativeItem("~b~ACTIVE: Deliver to " + ActiveOrder.Client.Name,
                        $"{ActiveOrder.Quantity}g {ActiveOrder.Drug} | {timeColor}{remaining}s left");
                    activeInfo.Enabled = false;
                    phoneMenu.Add(activeInfo);

                    NativeItem abortItem = new NativeItem("~r~Abort Delivery", "Cancel (lose reputation).");
                    abortItem.Activated += (s, e) => { AbortDelivery(); OpenPhoneMenu(); };
                    phoneMenu.Add(abortItem);
                }

                // Disabled so the spacer is shown but cannot be selected.
                NativeItem spacer = new NativeItem("~w~─────────────", "");
                spacer.Enabled = false;
                phoneMenu.Add(spacer);
            }
            else
            {
                NativeItem noOrder = new NativeItem("~c~No active orders", "Wait for a client to call.");
                noOrder.Enabled = false;
                phoneMenu.Add(noOrder);
            }

            // Client list
            NativeItem header = new NativeItem($"~b~--- CONTACTS ({Clients.Count}/30) ---", "");
            header.Enabled = false;
            phoneMenu.Add(header);

            if (Clients.Count == 0)
            {
                NativeItem empty = new NativeItem("~c~No contacts yet", "Sell drugs to gain contacts.");
                empty.Enabled = false;
                phoneMenu.Add(empty);
            }
            else
            {
                foreach (var client in Clients)
                {
                    // Expects LoyaltyLevel in 0..5. For example, 3 gives ★★★☆☆.
                    string stars = new string('★', client.LoyaltyLevel) + new string('☆', 5 - client.LoyaltyLevel);
                    // A contact with a null name is listed with blank text.
                    NativeItem clientItem = new NativeItem(client.Name ?? "",
                        $"Prefers: {client.PreferredDrug} | Loyalty: {stars} | Buys: {client.TotalPurchases}");
                    clientItem.Enabled = false;
                    phoneMenu.Add(clientItem);
                }
            }

            phoneMenu.Visible = true;
        }

        /// <summary>
        /// The delivery clock starts here, not when the call arrived, so time spent waiting on the
        /// phone is not counted.
        /// </summary>
        private void AcceptOrder()
        {
            ActiveOrder.StartTime = Game.GameTime;

            // Create GTA blip for delivery location
            ActiveOrder.DeliveryBlip = World.CreateBlip(ActiveOrder.Location);
            ActiveOrder.DeliveryBlip.Sprite = (BlipSprite)351;
            ActiveOrder.DeliveryBlip.Color = BlipColor.Yellow;
            ActiveOrder.DeliveryBlip.Name = "Delivery: " + ActiveOrder.Client.Name;
            ActiveOrder.DeliveryBlip.IsShortRange = false;
            ActiveOrder.DeliveryBlip.ShowRoute = true;

            Notification.Show($"~g~Order accepted! Deliver to {ActiveOrder.Client.Name}.");
            Notification.Show("~y~Follow the yellow marker on your map!");
        }

        /// <summary>
        /// Completes the order at once without any driving. It pays 90% of Payment and never the
        /// tip; for example, 117 becomes 105 after truncation.
        /// </summary>
        private void DelegateToCourier()
        {
            if (ActiveOrder == null) return;

            // The stock is checked again here because RemoveDrug is the step that actually takes
            // the product.
            if (!inventory.RemoveDrug(ActiveOrder.Drug, ActiveOrder.Quantity)) {
                Notification.Show("~r~You no longer have enough product for the courier.");
                return;
            }

            int courierPayment = (int)(ActiveOrder.Payment * 0.90f); // 10% Courier cut
            Game.Player.Money += courierPayment;

            // Still counts as a delivered order
            ActiveOrder.Client.TotalPurchases++;
            // Every third purchase (3, 6, 9…) raises loyalty, and the raise stops at 5.
            if (ActiveOrder.Client.TotalPurchases % 3 == 0 && ActiveOrder.Client.LoyaltyLevel < 5)
                ActiveOrder.Client.LoyaltyLevel++;

            Notification.Show($"~g~Courier delivered {ActiveOrder.Quantity}g of {ActiveOrder.Drug} to {ActiveOrder.Client.Name}~n~~w~You received ~g~${courierPayment}~w~.");
            CleanupOrder();
        }

        /// <summary>
        /// Loyalty drops by 1 but never below 1.
        /// </summary>
        private void DeclineOrder()
        {
            if (ActiveOrder != null && ActiveOrder.Client != null)
            {
                ActiveOrder.Client.LoyaltyLevel = Math.Max(1, ActiveOrder.Client.LoyaltyLevel - 1);
                Notification.Show($"~y~{ActiveOrder.Client.Name} is disappointed. (-1 Loyalty)");
            }
            CleanupOrder();
        }

        /// <summary>
        /// Loyalty drops by 2 but never below 1. For example, 2 becomes 1 and 5 becomes 3.
        /// </summary>
        private void AbortDelivery()
        {
            if (ActiveOrder != null && ActiveOrder.Client != null)
            {
                ActiveOrder.Client.LoyaltyLevel = Math.Max(1, ActiveOrder.Client.LoyaltyLevel - 2);
                Notification.Show($"~r~{ActiveOrder.Client.Name} is pissed! (-2 Loyalty)");
            }
            CleanupOrder();
        }

        /// <summary>
        /// A state machine stored on the order. In state 0 the client is spawned and waits for a
        /// stopped car. In state 1 the client boards. In state 2 the client rides for a short time
        /// after payment. In state 3 the client gets out and is released.
        /// </summary>
        private void ProcessActiveDelivery()
        {
            if (ActiveOrder.StartTime == -1) return; // Not started yet

            Ped player = Game.Player.Character;
            int elapsed = Game.GameTime - ActiveOrder.StartTime;
            // Whole seconds. This value is also passed to CompleteDelivery to decide the tip.
            int remainingTime = (ActiveOrder.TimeLimit - elapsed) / 1000;

            // Wrap-up Phase
            if (ActiveOrder.DeliveryState == 3) 
            {
                // State 3 ends the order either when the client is out of the car or when the 8 s
                // timer set on entering state 3 has run out.
                if (ActiveOrder.ClientPed != null && ActiveOrder.ClientPed.Exists())
                {
                    if (!ActiveOrder.ClientPed.IsInVehicle())
                    {
                        ActiveOrder.ClientPed.Task.WanderAround();
                        ActiveOrder.ClientPed.BlockPermanentEvents = false; // Allow them to die normally
                        ActiveOrder.ClientPed.MarkAsNoLongerNeeded();       // Let GC clean them up
                        Notification.Show("~b~" + ActiveOrder.Client.Name + ":~w~ Thanks, see ya.");
                        // Cleared first, so that CleanupOrder does not touch the ped that has just
                        // been released.
                        ActiveOrder.ClientPed = null;
                        CleanupOrder();
                    }
                    else if (Game.GameTime > ActiveOrder.StateTimer)
                    {
                        // Timeout waiting for them to leave
                        CleanupOrder();
                    }
                }
                else
                {
                    // If the ped no longer exists, the order is simply ended.
                    CleanupOrder();
                }
                // Returns so that no timer, marker or expiry check runs after payment.
                return;
            }

            // Display timer on screen
            if (ActiveOrder.DeliveryState < 2)
            {
                // The on-screen timer, the expiry check and the marker exist only in states 0 and
                // 1. After payment the clock no longer matters.
                int minutes = remainingTime / 60;
                int seconds = remainingTime % 60;
                string timeColor = remainingTime > 60 ? "~g~" : (remainingTime > 30 ? "~y~" : "~r~");
                // The element is created and drawn anew on every call.
                new TextElement($"DELIVERY: {timeColor}{minutes:D2}:{seconds:D2}", new PointF(1260, 50), 0.6f,
                    Color.White, GTA.UI.Font.ChaletComprimeCologne, GTA.UI.Alignment.Right, true, true).Draw();

                // Time expired
                if (elapsed > ActiveOrder.TimeLimit)
                {
                    // Running out of time costs 2 loyalty, never below 1, and ends the order.
                    Notification.Show($"~r~Time's up! {ActiveOrder.Client.Name} is furious!");
                    ActiveOrder.Client.LoyaltyLevel = Math.Max(1, ActiveOrder.Client.LoyaltyLevel - 2);
                    CleanupOrder();
                    return;
                }

                // Visual marker
                Vector3 markerPos = ActiveOrder.ClientPed != null && ActiveOrder.ClientPed.Exists() 
                    ? ActiveOrder.ClientPed.Position - new Vector3(0, 0, 0.9f) : ActiveOrder.Location;
                // When the client has spawned, the marker is drawn at the client's position
                // lowered by 0.9 m. Otherwise it is drawn at the delivery location.
                World.DrawMarker(MarkerType.VerticalCylinder,
                    markerPos,
                    Vector3.Zero, Vector3.Zero,
                    new Vector3(1.5f, 1.5f, 1.0f),
                    Color.FromArgb(150, 255, 255, 0));
            }

            // Distance check
            float dist = World.GetDistance(player.Position, ActiveOrder.Location);

            // Spawn Client at destination once player is close
            if (ActiveOrder.ClientPed == null || !ActiveOrder.ClientPed.Exists())
            {
                // The client is spawned only within 80 m. If the ped disappears later, this block
                // runs again and respawns the client.
                if (dist < 80f)
                {
                    // The model is requested once and stored on the order. Each later tick only
                    // checks whether it has loaded.
                    if (ActiveOrder.clientModel == null)
                    {
                        ActiveOrder.clientModel = new Model("a_m_y_hipster_01");
                        ActiveOrder.clientModel.Request();
                    }
                    
                    if (ActiveOrder.clientModel.IsLoaded)
                    {
                        // Snaps the location to a street and then to a sidewalk, treating
                        // Vector3.Zero as "not found". Location is rewritten, so the 15 m and 30 m
                        // checks below measure from the spawn point.
                        Vector3 roadPos = World.GetNextPositionOnStreet(ActiveOrder.Location);
                        if (roadPos != Vector3.Zero)
                        {
                            Vector3 spawnPos = World.GetNextPositionOnSidewalk(roadPos);
                            ActiveOrder.Location = (spawnPos != Vector3.Zero ? spawnPos : roadPos) + new Vector3(0, 0, 1.0f);
                            if (ActiveOrder.DeliveryBlip != null) ActiveOrder.DeliveryBlip.Position = ActiveOrder.Location;
                        }

                        // If CreatePed fails, ClientPed stays null and the next tick tries again.
                        ActiveOrder.ClientPed = World.CreatePed(ActiveOrder.clientModel, ActiveOrder.Location);
                        if (ActiveOrder.ClientPed != null)
                        {
                            ActiveOrder.ClientPed.BlockPermanentEvents = true;
                            // Holds the client in place for 100 s while the player approaches.
                            ActiveOrder.ClientPed.Task.StandStill(100000);
                            ActiveOrder.clientModel.MarkAsNoLongerNeeded();
                        }
                    }
                }
            }

            if (ActiveOrder.ClientPed != null && ActiveOrder.ClientPed.Exists())
            {
                // Phase 1: Player must slow down close to the client
                if (ActiveOrder.DeliveryState == 0)
                {
                    // Boarding needs the player within 15 m, in a vehicle, at a speed below 0.5,
                    // with a free seat. Seats are tried in the order front passenger, right rear,
                    // left rear.
                    if (dist < 15f)
                    {
                        if (player.IsInVehicle())
                        {
                            Vehicle v = player.CurrentVehicle;
                            if (v.Speed < 0.5f)
                            {
                                // None serves as the "no free seat" value for the check below.
                                VehicleSeat seat = VehicleSeat.None;
                                if (v.IsSeatFree(VehicleSeat.Passenger)) seat = VehicleSeat.Passenger;
                                else if (v.IsSeatFree(VehicleSeat.RightRear)) seat = VehicleSeat.RightRear;
                                else if (v.IsSeatFree(VehicleSeat.LeftRear)) seat = VehicleSeat.LeftRear;

                                if (seat != VehicleSeat.None)
                                {
                                    // The -1 timeout and the 1.0 speed are passed through
                                    // unchanged to the enter-vehicle task.
                                    ActiveOrder.ClientPed.Task.EnterVehicle(v, seat, -1, 1.0f, EnterVehicleFlags.None);
                                    ActiveOrder.DeliveryState = 1;
                                    Screen.ShowSubtitle("~y~Client is getting into the vehicle...", 2500);
                                    
                                    // Add 45s for the client to get in
                                    ActiveOrder.TimeLimit += 45000;
                                }
                                else
                                {
                                    Screen.ShowHelpTextThisFrame("Clear a passenger seat for the client!");
                                }
                            }
                            else
                            {
                                Screen.ShowHelpTextThisFrame("Stop the vehicle completely to let the client in.");
                            }
                        }
                        else
                        {
                            Screen.ShowHelpTextThisFrame("Get in a vehicle to make the deal.");
                        }
                    }
                }
                // Phase 2: Client is entering the vehicle, wait for them to finish
                else if (ActiveOrder.DeliveryState == 1)
                {
                    // Break out if the client missed the car
                    if (dist > 30f)
                    {
                        // The 30 m limit is measured from the player to the delivery location, not
                        // to the client ped.
                        Screen.ShowSubtitle("~r~Client missed the car!", 2500);
                        ActiveOrder.ClientPed.Task.StandStill(100000);
                        ActiveOrder.DeliveryState = 0;
                        // The boarding time is taken back, so only a boarding that is under way
                        // extends the limit.
                        ActiveOrder.TimeLimit -= 45000;
                        return;
                    }

                    // Payment is settled once the client is seated in the player's current
                    // vehicle.
                    if (ActiveOrder.ClientPed.IsInVehicle(player.CurrentVehicle))
                    {
                        // On failure the client still moves on to state 2 and gets out after
                        // 0.5 s.
                        bool delivered = CompleteDelivery(remainingTime);
                        // Keep the client riding 2.5s after a successful deal, else a short delay
                        ActiveOrder.StateTimer = Game.GameTime + (delivered ? 2500 : 500);
                        // The state moves to 2 even after a failed sale, so the client always gets
                        // out again.
                        ActiveOrder.DeliveryState = 2;
                    }
                }
                // Phase 3: Payment Complete, keep client riding a short time before leaving
                else if (ActiveOrder.DeliveryState == 2)
                {
                    // When the ride timer expires, the client is told to leave and gets at most 8
                    // s in state 3.
                    if (Game.GameTime > ActiveOrder.StateTimer)
                    {
                        ActiveOrder.ClientPed.Task.LeaveVehicle(LeaveVehicleFlags.None);
                        ActiveOrder.DeliveryState = 3;
                        ActiveOrder.StateTimer = Game.GameTime + 8000; // 8s max wait to step out
                    }
                }
            }
        }

        /// <summary>
        /// Takes the product first. If that fails, it returns false with no payment and no purchase
        /// counted. On success it pays Payment plus the tip when more than half the time limit
        /// remained, and counts the purchase.
        /// </summary>
        private bool CompleteDelivery(int remainingSeconds)
        {
            // Remove drug from inventory
            if (!inventory.RemoveDrug(ActiveOrder.Drug, ActiveOrder.Quantity))
            {
                Notification.Show("~r~You no longer have enough product. The client is disappointed!");
                if (ActiveOrder.Client.LoyaltyLevel > 0) ActiveOrder.Client.LoyaltyLevel--;
                return false;
            }

            // The base payment was fixed when the call arrived, whatever the stock quality is now.
            int earnings = ActiveOrder.Payment;

            // Tip bonus if delivered with plenty of time left
            string tipMessage = "";
            // The tip is paid when more than half the current limit remains. That limit includes
            // the 45 s boarding bonus, e.g. 90 s left of 180 s earns it.
            if (remainingSeconds > (ActiveOrder.TimeLimit / 1000 / 2))
            {
                earnings += ActiveOrder.Tip;
                tipMessage = $" ~g~(+${ActiveOrder.Tip} tip!)";
            }

            // Money is credited directly to the player.
            Game.Player.Money += earnings;

            // Update client
            ActiveOrder.Client.TotalPurchases++;
            
            // Loyalty increases every 3 purchases
            if (ActiveOrder.Client.TotalPurchases % 3 == 0 && ActiveOrder.Client.LoyaltyLevel < 5)
            {
                // Uses the same every-third-purchase rule as the courier path, so both kinds of
                // delivery raise loyalty in the same way.
                ActiveOrder.Client.LoyaltyLevel++;
                Notification.Show($"~b~{ActiveOrder.Client.Name}'s loyalty increased! Now: {ActiveOrder.Client.LoyaltyLevel}/5");
            }

            Notification.Show($"~g~Delivery complete! +${earnings}{tipMessage}");

            return true;
        }

        /// <summary>
        /// Deletes the blip, releases the ped back to the game and clears ActiveOrder. It does
        /// nothing when ActiveOrder is null.
        /// </summary>
        private void CleanupOrder()
        {
            if (ActiveOrder != null)
            {
                if (ActiveOrder.DeliveryBlip != null && ActiveOrder.DeliveryBlip.Exists())
                    ActiveOrder.DeliveryBlip.Delete();
                
                if (ActiveOrder.ClientPed != null && ActiveOrder.ClientPed.Exists())
                {
                    ActiveOrder.ClientPed.BlockPermanentEvents = false;
                    ActiveOrder.ClientPed.MarkAsNoLongerNeeded();
                }
                
                ActiveOrder = null;
            }
        }

        /// <summary>
        /// Ends only the delivery order. The stash drop is cleared separately through
        /// CleanupStashDrop.
        /// </summary>
        public void CleanUp()
        {
            CleanupOrder();
        }

        /// <summary>
        /// Returns the live list, so any change the caller makes also changes this manager's
        /// contacts.
        /// </summary>
        public List<Client> GetClients()
        {
            return Clients;
        }

        /// <summary>
        /// A null argument becomes an empty list, so Clients is never null after this call.
        /// </summary>
        public void SetClients(List<Client> clients)
        {
            Clients = clients ?? new List<Client>();
        }
    }
}
