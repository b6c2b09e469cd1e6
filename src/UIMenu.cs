/*
 * Owns the LemonUI object pool and the dealer, trunk and darknet menus, and builds the trade,
 * supplier, client and RV lab managers on that same pool. Process must run every tick: it drives
 * the pool and the managers, then, while no menu is showing, offers a trunk stash prompt behind a
 * nearby vehicle. Each menu is rebuilt from scratch when it opens, so its items reflect the
 * inventory and money at that moment. The player's drugs live in the PlayerInventory passed in,
 * and each vehicle's stash is a separate PlayerInventory obtained from StashManager.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.UI;
using LemonUI;
using LemonUI.Menus;

namespace DealerGTAV
{
    public class UIMenu
    {
        /// <summary>
        /// Shared by every menu here and by the managers built in the constructor, so pool.HideAll
        /// hides all of them together.
        /// </summary>
        private ObjectPool pool;
        private NativeMenu dealerMenu;
        private NativeMenu trunkMenu;
        private NativeMenu darknetMenu;

        private PlayerInventory inventory;
        private Economy economy;
        private StashManager stashManager;
        private RVLabManager rvLabManager;
        private ClientManager clientManager;
        private TradeManager tradeManager;
        private SupplierManager supplierManager;

        /// <summary>
        /// Invoked by the Save Progress item; with no handler assigned, that item does nothing.
        /// </summary>
        public Action OnSaveRequested;

        /// <summary>
        /// Exposes the clients held by the ClientManager this class builds.
        /// </summary>
        public List<Client> GetClients()
        {
            return clientManager.Clients;
        }

        public UIMenu(PlayerInventory inv, Economy eco, WantedSystem ws, StashManager sm)
        {
            inventory = inv;
            economy = eco;
            stashManager = sm;

            pool = new ObjectPool();

            dealerMenu = new NativeMenu("Dealer", "INVENTORY & ACTIONS");
            trunkMenu = new NativeMenu("Trunk", "VEHICLE STORAGE");
            darknetMenu = new NativeMenu("Darknet", "HIDDEN SERVICES", "Buy ads and hire couriers.");

            // The managers share this class's pool. TradeManager is given the client manager so a
            // sale can add clients, and SupplierManager is given the RV lab manager.
            rvLabManager = new RVLabManager(inventory, pool);
            clientManager = new ClientManager(inventory, economy, pool);
            tradeManager = new TradeManager(pool, inventory, economy, ws, clientManager);
            supplierManager = new SupplierManager(pool, inventory, economy, rvLabManager);

            // Closing the trunk hides everything and returns to the dealer menu with fresh counts.
            // The trunk door is shut only when the player is on foot; in a vehicle the stash
            // vehicle is the current one and its door is left alone.
            trunkMenu.Closed += (sender, e) =>
            {
                pool.HideAll();
                dealerMenu.Visible = true;
                UpdateInventoryMenu();

                Vehicle stashVeh = Game.Player.Character.IsInVehicle() ? Game.Player.Character.CurrentVehicle : stashManager.GetNearbyVehicle(Game.Player.Character);
                if (stashVeh != null && !Game.Player.Character.IsInVehicle() && stashVeh.Doors.Contains(VehicleDoorIndex.Trunk))
                {
                    stashVeh.Doors[VehicleDoorIndex.Trunk].Close(false);
                }
            };

            pool.Add(dealerMenu);
            pool.Add(trunkMenu);
            pool.Add(darknetMenu);
        }

        /// <summary>
        /// Rebuilds the darknet menu and shows it. Every purchase checks the player's money before
        /// charging.
        /// </summary>
        private void UpdateDarknetMenu()
        {
            darknetMenu.Clear();

            // Disabled, so it only displays the balance. N0 adds group separators of the current
            // culture, for example 1234567 as $1,234,567.
            NativeItem bal = new NativeItem($"~g~Offshore Balance: ${Game.Player.Money:N0}", "Your available disposable income.");
            bal.Enabled = false;
            darknetMenu.Add(bal);

            NativeItem buyAds = new NativeItem("Buy Advertising Campaign", "$8500 - Dramatically increases phone orders for 10 minutes.");
            buyAds.Activated += (s, e) =>
            {
                // A campaign already running is refused before money is checked, so no charge is
                // taken.
                if (clientManager.IsAdsActive)
                {
                    Notification.Show("~y~Ads are already running!");
                    return;
                }

                if (Game.Player.Money >= 8500)
                {
                    Game.Player.Money -= 8500;
                    clientManager.TriggerAdCampaign();
                    darknetMenu.Visible = false;
                }
                else
                {
                    Notification.Show("~r~Not enough money! Need $8,500.");
                }
            };
            darknetMenu.Add(buyAds);

            // The label shows the courier count at build time. A successful hire rebuilds the
            // menu, so "Active: 2" becomes "Active: 3".
            NativeItem hireCourier = new NativeItem($"Hire Courier (Active: {inventory.CouriersHired})", "$5,000 - Passive worker. Sells drugs (10% cut), but can be caught by police.");
            hireCourier.Activated += (s, e) =>
            {
                if (Game.Player.Money >= 5000)
                {
                    Game.Player.Money -= 5000;
                    inventory.CouriersHired++;
                    Notification.Show("~g~Courier hired successfully!");
                    UpdateDarknetMenu();
                }
                else
                {
                    Notification.Show("~r~Not enough money! Need $5,000.");
                }
            };
            darknetMenu.Add(hireCourier);

            // Wholesale Stash Drop
            NativeItem wholesale = new NativeItem("Buy Wholesale Package", "$35,000 - Grants a dead drop with 100x of Weed, MDMA, LSD, Cocaine.");
            wholesale.Activated += (s, e) =>
            {
                // Money is checked before the active-drop test, so a player short of 35000 sees
                // the money message even when a drop is already active.
                if (Game.Player.Money >= 35000)
                {
                    if (!clientManager.HasActiveStashDrop)
                    {
                        Game.Player.Money -= 35000;
                        clientManager.OrderWholesaleStashDrop();
                        darknetMenu.Visible = false;
                    }
                    else
                    {
                        Notification.Show("~y~You already have an active stash drop on map!");
                    }
                }
                else
                {
                    Notification.Show("~r~Not enough money! Need $35,000.");
                }
            };
            darknetMenu.Add(wholesale);

            darknetMenu.Visible = true;
        }

        /// <summary>
        /// Rebuilds the dealer menu without showing it; callers set Visible themselves. Drug rows
        /// only display data, and the action items always follow them.
        /// </summary>
        public void UpdateInventoryMenu()
        {
            dealerMenu.Clear();

            var invData = inventory.GetAllDrugs();
            if (invData.Count == 0)
            {
                NativeItem none = new NativeItem("Inventory is Empty", "Go cook or buy some drugs.");
                none.Enabled = false;
                dealerMenu.Add(none);
            }
            else
            {
                foreach (var kvp in invData)
                {
                    DrugItem drug = kvp.Value;
                    // Example: a Weed entry with Quantity 12 and Quality 80 reads "Weed (x12)"
                    // with the description "Quality: 80%".
                    NativeItem invItem = new NativeItem($"{drug.Type} (x{drug.Quantity})", $"Quality: {drug.Quality}%");
                    dealerMenu.Add(invItem);
                }
            }

            int phoneContacts = clientManager.Clients.Count;
            NativeItem phoneItem = new NativeItem($"~c~Phone ({phoneContacts} contacts)", "Manage contacts and deliveries.");
            // Hides this menu before the phone menu opens, so the two are not on screen together.
            phoneItem.Activated += (s, e) =>
            {
                dealerMenu.Visible = false;
                clientManager.OpenPhoneMenu();
            };
            dealerMenu.Add(phoneItem);

            NativeItem darknetItem = new NativeItem("~p~Darknet Access", "Access underground services.");
            darknetItem.Activated += (s, e) =>
            {
                dealerMenu.Visible = false;
                UpdateDarknetMenu();
            };
            dealerMenu.Add(darknetItem);

            // The cheat and teleport items are added only when the loaded config has debug mode
            // on.
            if (ConfigManager.Config.DebugMode)
            {
                NativeItem cheatMoney = new NativeItem("~y~[DEV] Add $50,000", "Cheat button for debugging.");
                cheatMoney.Activated += (s, e) =>
                {
                    Game.Player.Money += 50000;
                    Notification.Show("~g~Cheat: Added $50,000.");
                };
                dealerMenu.Add(cheatMoney);

                NativeItem tpWaypoint = new NativeItem("~y~[DEV] Teleport to Waypoint", "Fast travel to your map marker.");
                tpWaypoint.Activated += (s, e) =>
                {
                    if (Game.IsWaypointActive)
                    {
                        Vector3 waypointPos = World.WaypointPosition;
                        float groundZ = World.GetGroundHeight(new Vector2(waypointPos.X, waypointPos.Y));
                        // A ground height of exactly 0 is treated as no ground found, so the
                        // entity goes to height 102. Otherwise it is placed 2 units above the
                        // ground.
                        if (groundZ == 0f) groundZ = 100f;

                        // In a vehicle, the vehicle itself is moved, so the player stays seated.
                        Entity entToTp = Game.Player.Character.IsInVehicle() ? (Entity)Game.Player.Character.CurrentVehicle : Game.Player.Character;
                        entToTp.Position = new Vector3(waypointPos.X, waypointPos.Y, groundZ + 2.0f);

                        Notification.Show("~g~Teleported to waypoint!");
                        pool.HideAll();
                    }
                    else
                    {
                        Notification.Show("~r~No waypoint set on the map!");
                    }
                };
                dealerMenu.Add(tpWaypoint);
            }

            NativeItem saveItem = new NativeItem("~g~Save Progress", "Save your drugs, skill and van.");
            saveItem.Activated += (s, e) =>
            {
                OnSaveRequested?.Invoke();
            };
            dealerMenu.Add(saveItem);
        }

        /// <summary>
        /// Builds the trunk menu for one vehicle: player items first, then trunk items, each with a
        /// typed-amount option and an all option. Every handler captures the quantity at build
        /// time, which is why each transfer calls this method again to rebuild with current counts.
        /// </summary>
        private void OpenTrunkMenu(Vehicle veh)
        {
            trunkMenu.Clear();
            PlayerInventory trunkInv = stashManager.GetStash(veh);
            string vehName = veh.LocalizedName;
            trunkMenu.Name = "STASH: " + vehName.ToUpper();

            NativeItem pInvTitle = new NativeItem("~b~--- PLAYER INVENTORY ---", "Click an item to move 1x to the trunk.");
            pInvTitle.Enabled = false;
            trunkMenu.Add(pInvTitle);

            var pInv = inventory.GetAllDrugs();
            foreach (var kvp in pInv)
            {
                // Entries with zero quantity get no items.
                if (kvp.Value.Quantity > 0)
                {
                    int maxQty = kvp.Value.Quantity;

                    NativeItem storeOP = new NativeItem($"> Store {kvp.Value.Type}", $"Quantity: {maxQty} | Quality: {kvp.Value.Quality}% | ~y~Press Enter to type amount");
                    storeOP.Activated += (s, e) =>
                    {
                        // Input is limited to 10 characters. Cancelled, empty or non-numeric input
                        // does nothing and shows no message.
                        string input = Game.GetUserInput(WindowTitle.FMMC_KEY_TIP10, "", 10);
                        if (!string.IsNullOrEmpty(input) && int.TryParse(input, out int amt))
                        {
                            // The amount must be between 1 and maxQty. With 12 held, 5 moves five,
                            // while 0 or 13 shows the invalid message.
                            if (amt > 0 && amt <= maxQty)
                            {
                                inventory.RemoveDrug(kvp.Key, amt);
                                // The moved units carry the player's quality for that drug into
                                // the trunk.
                                trunkInv.AddDrug(kvp.Key, amt, kvp.Value.Quality);
                                OpenTrunkMenu(veh);
                            }
                            else
                            {
                                Notification.Show("~r~Invalid amount entered!");
                            }
                        }
                    };
                    trunkMenu.Add(storeOP);

                    NativeItem storeAll = new NativeItem($"> Store ALL {kvp.Value.Type}", $"Instantly move all {maxQty} to trunk.");
                    storeAll.Activated += (s, e) =>
                    {
                        inventory.RemoveDrug(kvp.Key, maxQty);
                        trunkInv.AddDrug(kvp.Key, maxQty, kvp.Value.Quality);
                        OpenTrunkMenu(veh);
                    };
                    trunkMenu.Add(storeAll);
                }
            }

            NativeItem tInvTitle = new NativeItem("~y~--- TRUNK INVENTORY ---", "Click an item to take it from the trunk.");
            tInvTitle.Enabled = false;
            trunkMenu.Add(tInvTitle);

            var tInv = trunkInv.GetAllDrugs();
            // Stays true unless some trunk entry has a quantity above zero, because entries at
            // zero still count as empty.
            bool trunkEmpty = true;
            foreach (var kvp in tInv)
            {
                if (kvp.Value.Quantity > 0)
                {
                    trunkEmpty = false;
                    int maxQty = kvp.Value.Quantity;

                    NativeItem takeOP = new NativeItem($"> Take {kvp.Value.Type}", $"Quantity: {maxQty} | Quality: {kvp.Value.Quality}% | ~y~Press Enter to type amount");
                    takeOP.Activated += (s, e) =>
                    {
                        string input = Game.GetUserInput(WindowTitle.FMMC_KEY_TIP10, "", 10);
                        if (!string.IsNullOrEmpty(input) && int.TryParse(input, out int amt))
                        {
                            if (amt > 0 && amt <= maxQty)
                            {
                                trunkInv.RemoveDrug(kvp.Key, amt);
                                // Units taken from the trunk carry the trunk's quality for that
                                // drug into the player inventory.
                                inventory.AddDrug(kvp.Key, amt, kvp.Value.Quality);
                                OpenTrunkMenu(veh);
                            }
                            else
                            {
                                Notification.Show("~r~Invalid amount entered!");
                            }
                        }
                    };
                    trunkMenu.Add(takeOP);

                    NativeItem takeAll = new NativeItem($"> Take ALL {kvp.Value.Type}", $"Instantly take all {maxQty} to pocket.");
                    takeAll.Activated += (s, e) =>
                    {
                        trunkInv.RemoveDrug(kvp.Key, maxQty);
                        inventory.AddDrug(kvp.Key, maxQty, kvp.Value.Quality);
                        OpenTrunkMenu(veh);
                    };
                    trunkMenu.Add(takeAll);
                }
            }

            if (trunkEmpty)
            {
                NativeItem empty = new NativeItem("Trunk is empty", "");
                empty.Enabled = false;
                trunkMenu.Add(empty);
            }

            // The trunk is opened only when the player is on foot and the vehicle has a trunk
            // door; the Closed handler shuts it under the same conditions.
            if (!Game.Player.Character.IsInVehicle() && veh.Doors.Contains(VehicleDoorIndex.Trunk))
            {
                veh.Doors[VehicleDoorIndex.Trunk].Open(false, false);
            }

            stashManager.UpdateVehicleState(veh);
            trunkMenu.Visible = true;
        }

        public void OpenTradeMenu(Ped ped)
        {
            tradeManager.OpenTradeMenu(ped);
        }

        public void OpenSupplierMenu(Ped ped, Supplier supplier)
        {
            supplierManager.OpenSupplierMenu(ped, supplier);
        }

        /// <summary>
        /// Runs the pool and each manager every tick. The trunk prompt is offered only while none
        /// of the five menus is visible, so the context key cannot open the trunk over another
        /// menu.
        /// </summary>
        public void Process()
        {
            pool.Process();
            tradeManager.Process();
            rvLabManager.Process();
            clientManager.Process();

            if (!dealerMenu.Visible && !trunkMenu.Visible && !darknetMenu.Visible && !tradeManager.IsMenuVisible && !supplierManager.IsMenuVisible)
            {
                Ped p = Game.Player.Character;
                if (!p.IsInVehicle() && !p.IsDead)
                {
                    Vehicle v = stashManager.GetNearbyVehicle(p);
                    if (v != null && v.Exists() && !v.IsDead)
                    {
                        // Point 2.2 units behind the vehicle along its own axis; the prompt
                        // appears within 2 units of it. Help text shown this frame must be shown
                        // again each frame, so it vanishes as soon as the player steps away.
                        Vector3 rearPos = v.GetOffsetPosition(new Vector3(0f, -2.2f, 0f));
                        if (p.Position.DistanceTo(rearPos) < 2.0f)
                        {
                            Screen.ShowHelpTextThisFrame("Press ~INPUT_CONTEXT~ to open Trunk Stash");

                            if (Game.IsControlJustPressed(GTA.Control.Context))
                            {
                                OpenTrunkMenu(v);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the RV lab and client managers are cleaned up here.
        /// </summary>
        public void CleanUp()
        {
            rvLabManager.CleanUp();
            clientManager.CleanUp();
        }

        /// <summary>
        /// Hides the dealer menu if it is showing; otherwise rebuilds it first so the counts are
        /// current, then shows it.
        /// </summary>
        public void ToggleInventory()
        {
            if (dealerMenu.Visible)
            {
                dealerMenu.Visible = false;
            }
            else
            {
                UpdateInventoryMenu();
                dealerMenu.Visible = true;
            }
        }
    }
}
