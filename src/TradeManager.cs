/*
 * Runs a street deal with a stranger ped. OpenTradeMenu picks the drug the buyer wants and fills a
 * LemonUI menu with one offer per drug held. AttemptSell rolls whether the buyer accepts an offer.
 * An accepted sale removes one unit, pays the player, tries to add a client and plays a handshake,
 * then parks the buyer on a timer that Process finishes later. A refusal or cancel goes through
 * CloseTradeMenuAndFlee, which sends the buyer off calmly or makes it flee. currentBuyer and
 * isTradeActive are shared by every path and by the menu's Closed handler, which releases the
 * buyer only when no path has ended the trade first.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using LemonUI;
using LemonUI.Menus;
using Font = GTA.UI.Font;

namespace DealerGTAV
{
    public class TradeManager
    {
        private NativeMenu tradeMenu;
        private PlayerInventory inventory;
        private Economy economy;
        private WantedSystem wantedSystem;
        private ClientManager clientManager;

        /// <summary>
        /// Ped being negotiated with; set by OpenTradeMenu and set to null by the paths that end
        /// the deal.
        /// </summary>
        private Ped currentBuyer = null;
        /// <summary>
        /// Drug rolled for the current buyer; a matching offer is accepted 95 times in 100, any
        /// other offer 50 times in 100.
        /// </summary>
        private DrugType buyersWantedDrug;
        /// <summary>
        /// True from OpenTradeMenu until a path ends the deal. The Closed handler reads it to tell
        /// a menu the player simply dismissed apart from a close that code has already handled.
        /// </summary>
        private bool isTradeActive = false;

        /// <summary>
        /// Buyer left standing after a sale, so the handshake can play before the ped is released
        /// by Process.
        /// </summary>
        private Ped pendingWalkAwayPed = null;
        /// <summary>
        /// Game time in milliseconds after which Process releases pendingWalkAwayPed; set 2500
        /// ahead, the same length as the handshake animation.
        /// </summary>
        private int walkAwayTimer = 0;

        public TradeManager(ObjectPool pool, PlayerInventory inv, Economy eco, WantedSystem ws, ClientManager cm)
        {
            this.inventory = inv;
            this.economy = eco;
            this.wantedSystem = ws;
            this.clientManager = cm;

            tradeMenu = new NativeMenu("Stranger", "NEGOTIATING DEAL");
            pool.Add(tradeMenu);

            // With isTradeActive still true, the player dismissed the menu. The buyer gets its
            // events back and stops looking, but is given no task to leave.
            tradeMenu.Closed += (sender, e) =>
            {
                if (isTradeActive)
                {
                    isTradeActive = false;
                    Game.Player.Character.Task.ClearLookAt();
                    if (currentBuyer != null && currentBuyer.Exists())
                    {
                        currentBuyer.BlockPermanentEvents = false;
                        currentBuyer.Task.ClearLookAt();
                        currentBuyer = null;
                    }
                }
            };
        }

        public bool IsMenuVisible => tradeMenu.Visible;

        public void Process()
        {
            // Strict comparison: with a timer of 10000 the ped is released on the first tick where
            // GameTime is 10001 or more. A ped that no longer exists only has its reference
            // cleared.
            if (pendingWalkAwayPed != null && Game.GameTime > walkAwayTimer)
            {
                if (pendingWalkAwayPed.Exists())
                {
                    pendingWalkAwayPed.BlockPermanentEvents = false;
                    pendingWalkAwayPed.Task.ClearLookAt();

                    // Inside a club the ped just drops its tasks instead of wandering off.
                    if (IsPlayerInAnyClub(Game.Player.Character))
                    {
                        pendingWalkAwayPed.Task.ClearAll();
                    }
                    else
                    {
                        pendingWalkAwayPed.Task.WanderAround();
                    }
                }
                pendingWalkAwayPed = null;
                Game.Player.Character.Task.ClearLookAt();
            }
        }

        /// <summary>
        /// True when the ped is within 30 units of one of three fixed points, or is in an interior
        /// (nonzero interior handle) below a height of -20. This decides both the drug pool and how
        /// buyers leave.
        /// </summary>
        private bool IsPlayerInAnyClub(Ped playerPed)
        {
            Vector3 pPos = playerPed.Position;

            if (pPos.DistanceTo(new Vector3(129.5f, -1299f, 29.5f)) < 30f) return true; // Vanilla Unicorn
            if (pPos.DistanceTo(new Vector3(-1381f, -247f, 43f)) < 30f) return true; // TW Court
            if (pPos.DistanceTo(new Vector3(-564f, 275f, 83f)) < 30f) return true; // Bahama
            if (Function.Call<int>(Hash.GET_INTERIOR_FROM_ENTITY, playerPed) != 0 && pPos.Z < -20f) return true; // Hangar

            return false;
        }

        public void OpenTradeMenu(Ped ped)
        {
            isTradeActive = true;
            currentBuyer = ped;
            // Items from the previous buyer are removed before the menu is rebuilt.
            tradeMenu.Clear();

            Random rand = DealerMain.GlobalRandom;

            // In a club the wanted drug is drawn from three types only. Elsewhere it is drawn from
            // every DrugType value, each equally likely.
            if (IsPlayerInAnyClub(Game.Player.Character))
            {
                DrugType[] clubDrugs = new DrugType[] { DrugType.MDMA, DrugType.Meth, DrugType.Cocaine };
                buyersWantedDrug = clubDrugs[rand.Next(clubDrugs.Length)];
            }
            else
            {
                Array values = Enum.GetValues(typeof(DrugType));
                buyersWantedDrug = (DrugType)values.GetValue(rand.Next(values.Length));
            }
            tradeMenu.Name = $"Looking for: {buyersWantedDrug}";

            var inv = inventory.GetAllDrugs();
            // With no drugs, the single item ends the deal with a message and the buyer fleeing.
            if (inv.Count == 0)
            {
                NativeItem empty = new NativeItem("I have nothing to sell...", "You need drugs in your inventory.");
                empty.Activated += (sender, e) => CloseTradeMenuAndFlee("Stop wasting my time!", false);
                tradeMenu.Add(empty);
            }
            else
            {
                foreach (var kvp in inv)
                {
                    DrugType type = kvp.Value.Type;
                    int q = kvp.Value.Quality;
                    // The price for one unit at the held quality is computed once and captured by
                    // the item's handler. The sale pays exactly the amount the item text showed.
                    int priceInfo = economy.GetDrugPrice(type, 1, q);

                    NativeItem offerItem = new NativeItem($"Offer 1g of {type} (Q:{q})", $"Ask for ${priceInfo}");
                    offerItem.Activated += (sender, e) =>
                    {
                        AttemptSell(type, priceInfo);
                    };
                    tradeMenu.Add(offerItem);
                }

                // Lets the buyer leave calmly with no message.
                NativeItem noDeal = new NativeItem("Nevermind", "Walk away");
                noDeal.Activated += (sender, e) =>
                {
                    isTradeActive = false;
                    tradeMenu.Visible = false;
                    CloseTradeMenuAndFlee(null, true);
                };
                tradeMenu.Add(noDeal);
            }

            tradeMenu.Visible = true;
        }

        private void AttemptSell(DrugType typeOffered, int price)
        {
            Random rand = DealerMain.GlobalRandom;
            bool accept = false;

            // Example: if the buyer wants Meth, offering Meth fails only on rolls 95 to 99, while
            // offering anything else fails on rolls 50 to 99.
            if (typeOffered == buyersWantedDrug)
            {
                accept = rand.Next(100) < 95;
            }
            else
            {
                accept = rand.Next(100) < 50;
            }

            if (accept)
            {
                isTradeActive = false;
                // Stock is checked only after acceptance. If the unit is gone, the buyer walks
                // away and no money changes hands.
                if (!inventory.RemoveDrug(typeOffered, 1))
                {
                    Notification.Show("~r~You no longer have enough product.");
                    CloseTradeMenuAndFlee(null, true);
                    return;
                }

                Game.Player.Money += price;
                Notification.Show($"~g~Stranger: Yeah, I'll take it! (+${price})");

                clientManager.TryAddClient(typeOffered);
                // Loading the animation dictionary can yield the script for several frames, so the
                // lines below run after that wait.
                PlayHandshakeAnimation(Game.Player.Character, currentBuyer);

                tradeMenu.Visible = false;

                // The buyer is not released yet; Process does it 2500 ms later, once the handshake
                // has had time to play.
                if (currentBuyer != null)
                {
                    pendingWalkAwayPed = currentBuyer;
                    walkAwayTimer = Game.GameTime + 2500;
                    currentBuyer = null;
                }
            }
            else
            {
                isTradeActive = false;
                // On a refusal the buyer just leaves 80 times in 100. Otherwise it flees and a
                // crime is reported at the player's position.
                if (rand.Next(100) < 80)
                {
                    CloseTradeMenuAndFlee("~y~Stranger: Nah man, I'm not interested in that.", justWalkAway: true);
                }
                else
                {
                    CloseTradeMenuAndFlee("~r~Stranger: Get away from me! I'm calling the cops!");
                    wantedSystem.ReportCrime(Game.Player.Character.Position);
                }
            }
        }

        /// <summary>
        /// A null message shows nothing; justWalkAway picks calm leaving over clearing all tasks at
        /// once and fleeing from the player. The trade is ended first, so the Closed handler leaves
        /// the buyer to this method.
        /// </summary>
        private void CloseTradeMenuAndFlee(string message, bool justWalkAway = false)
        {
            isTradeActive = false;
            if (message != null) Notification.Show(message);
            tradeMenu.Visible = false;

            Game.Player.Character.Task.ClearLookAt();

            if (currentBuyer != null && currentBuyer.Exists())
            {
                currentBuyer.BlockPermanentEvents = false;

                if (justWalkAway)
                {
                    currentBuyer.Task.ClearLookAt();
                    if (IsPlayerInAnyClub(Game.Player.Character))
                    {
                        currentBuyer.Task.ClearAll();
                    }
                    else
                    {
                        currentBuyer.Task.WanderAround();
                    }
                }
                else
                {
                    // Clearing immediately stops any running animation, so the flee task starts at
                    // once.
                    currentBuyer.Task.ClearAllImmediately();
                    currentBuyer.Task.FleeFrom(Game.Player.Character);
                }
                currentBuyer = null;
            }
        }

        private void PlayHandshakeAnimation(Ped player, Ped npc)
        {
            string dict = "mp_ped_interaction";
            string animPlayer = "handshake_guy_a";
            string animNPC = "handshake_guy_b";

            Function.Call(Hash.REQUEST_ANIM_DICT, dict);
            // Waits at most 50 script yields for the dictionary. If it is still not loaded, the
            // handshake is skipped and the sale stands.
            for (int i = 0; i < 50 && !Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict); i++)
            {
                Script.Yield();
            }

            if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict))
            {
                // Both peds play for 2500 ms with blend speeds of 8 in and out, on the upper body
                // only, and may still rotate.
                player.Task.PlayAnimation(dict, animPlayer, 8.0f, -8.0f, 2500, AnimationFlags.Loop | AnimationFlags.UpperBodyOnly | AnimationFlags.AllowRotation, 0f);
                npc.Task.PlayAnimation(dict, animNPC, 8.0f, -8.0f, 2500, AnimationFlags.Loop | AnimationFlags.UpperBodyOnly | AnimationFlags.AllowRotation, 0f);
            }
        }
    }
}
