/*
 * Builds and runs the supplier purchase menu. Each call to OpenSupplierMenu clears the menu and
 * rebuilds it from the supplier's current stock, trust and the player's cash. It offers raw
 * materials, one item per drug still in stock, and an RV lab if the player has none. Each purchase
 * asks for an amount, checks stock and cash, moves money and goods, raises TrustLevel (capped at
 * 100), plays a handshake and then reopens the menu so the figures shown are current.
 */
using System;
using LemonUI;
using LemonUI.Menus;
using GTA;
using GTA.Native;
using GTA.UI;

namespace DealerGTAV
{
    public class SupplierManager
    {
        private NativeMenu supplierMenu;
        private PlayerInventory inventory;
        private Economy economy;
        private RVLabManager rvLabManager;

        public SupplierManager(ObjectPool pool, PlayerInventory inv, Economy eco, RVLabManager rvm)
        {
            inventory = inv;
            economy = eco;
            rvLabManager = rvm;

            supplierMenu = new NativeMenu("Supplier", "WHOLESALE DRUGS", "Buy supply in bulk.");
            pool.Add(supplierMenu);
        }

        public bool IsMenuVisible => supplierMenu.Visible;

        public void OpenSupplierMenu(Ped ped, Supplier supplier)
        {
            supplierMenu.Clear();
            // The trust value is shown in the menu's name line so the player can see how it
            // affects prices.
            supplierMenu.Name = $"TRUST LEVEL: {supplier.TrustLevel}%";

            NativeItem cashInfo = new NativeItem($"~g~YOUR CASH: ${Game.Player.Money}");
            // Disabled so it cannot be activated; it only shows the player's cash.
            cashInfo.Enabled = false;
            supplierMenu.Add(cashInfo);

            if (supplier.RawMaterialsStock > 0)
            {
                // Each trust point takes 0.5% off the price. For raw materials the multiplier
                // never drops below 0.7, so trust 50 gives 0.75 of the configured price and trust
                // 100 stops at 0.7.
                float priceReduction = 1.0f - (supplier.TrustLevel / 200f);
                int rawCost = (int)(ConfigManager.Config.PriceRawMaterials * Math.Max(0.7f, priceReduction));

                NativeItem rawItem = new NativeItem("Buy Raw Materials (1 Unit)", $"Stock: {supplier.RawMaterialsStock} | Price: ${rawCost} | ~y~Press Enter");
                rawItem.Activated += (sender, e) =>
                {
                    // The typed amount is limited to 10 characters; an empty value or non-numeric
                    // text does nothing and shows no message.
                    string val = Game.GetUserInput(WindowTitle.EnterMessage20, "", 10);
                    if (!string.IsNullOrEmpty(val) && int.TryParse(val, out int amt))
                    {
                        if (amt > 0 && amt <= supplier.RawMaterialsStock)
                        {
                            int cost = amt * rawCost;
                            if (Game.Player.Money >= cost)
                            {
                                Game.Player.Money -= cost;
                                supplier.RawMaterialsStock -= amt;
                                inventory.RawMaterials += amt;
                                // Raw purchases add 1 trust whatever the amount bought.
                                supplier.TrustLevel += 1;
                                if (supplier.TrustLevel > 100) supplier.TrustLevel = 100;
                                
                                Notification.Show($"~g~Bought {amt} units of Raw Materials for ${cost}.");
                                PlayHandshakeAnimation(Game.Player.Character, ped);
                                // Reopening rebuilds the menu, so the new stock, cash and trust
                                // appear and emptied lines disappear.
                                OpenSupplierMenu(ped, supplier);
                            }
                            else Notification.Show("~r~Not enough cash!");
                        }
                        else Notification.Show("~r~Supplier doesn't have that much!");
                    }
                };
                supplierMenu.Add(rawItem);
            }

            foreach (var stock in supplier.CurrentStock)
            {
                // Lines with no stock left are not shown at all.
                if (stock.AvailableAmount > 0)
                {
                    float priceReduction = 1.0f - (supplier.TrustLevel / 200f);
                    // Unlike raw materials, drug prices have no floor: trust 100 gives half the
                    // economy's base price. Example: base 100 at trust 40 gives a multiplier of
                    // 0.8, so 80 per gram.
                    int wholesalePrice = (int)(economy.GetBasePrice(stock.Type) * priceReduction);

                    NativeItem buyItem = new NativeItem($"Buy {stock.Type} (1g)", $"Stock: {stock.AvailableAmount}g | Price: ${wholesalePrice} | Quality: {stock.Quality}% | ~y~Press Enter");

                    // The handler captures this stock object, so the deduction below changes the
                    // supplier's own list entry.
                    buyItem.Activated += (sender, e) =>
                    {
                        string val = Game.GetUserInput(WindowTitle.EnterMessage20, "", 10);
                        if (!string.IsNullOrEmpty(val) && int.TryParse(val, out int amt) && amt > 0)
                        {
                            if (amt <= stock.AvailableAmount)
                            {
                                int cost = amt * wholesalePrice;
                                if (Game.Player.Money >= cost)
                                {
                                    Game.Player.Money -= cost;
                                    stock.AvailableAmount -= amt;
                                    inventory.AddDrug(stock.Type, amt, stock.Quality);
                                    // Integer division: 9 g adds nothing, 10–19 g add 1, 25 g adds
                                    // 2.
                                    supplier.TrustLevel += (amt / 10); 
                                    if (supplier.TrustLevel > 100) supplier.TrustLevel = 100;

                                    Notification.Show($"~g~Bought {amt}g of {stock.Type} for ${cost}.");
                                    PlayHandshakeAnimation(Game.Player.Character, ped);
                                    OpenSupplierMenu(ped, supplier);
                                }
                                else Notification.Show("~r~Not enough cash.");
                            }
                            else Notification.Show("~r~Supplier doesn't have that much.");
                        }
                    };
                    supplierMenu.Add(buyItem);
                }
            }

            // After a purchase HasRVLab is true, so the rebuilt menu no longer lists the van.
            if (!inventory.HasRVLab)
            {
                int vanPrice = ConfigManager.Config.PriceRVLab; 
                NativeItem vanItem = new NativeItem($"~b~Buy RV Lab (Journey Van)", $"Price: ${vanPrice} | ~y~Mobile production lab");
                vanItem.Activated += (sender, e) =>
                {
                    if (Game.Player.Money >= vanPrice)
                    {
                        Game.Player.Money -= vanPrice;
                        inventory.HasRVLab = true;
                        supplier.TrustLevel += 10;
                        if (supplier.TrustLevel > 100) supplier.TrustLevel = 100;
                        
                        // The flag is set before PurchaseVan is called, so the inventory already
                        // shows the van as owned during that call.
                        rvLabManager.PurchaseVan();
                        Notification.Show("~g~You bought an RV Lab! Check your map!");
                        OpenSupplierMenu(ped, supplier);
                    }
                    else 
                        Notification.Show("~r~Not enough cash.");
                };
                supplierMenu.Add(vanItem);
            }

            supplierMenu.Visible = true;
        }

        /// <summary>
        /// Requests the handshake dictionary and yields up to 50 times while it loads. If it loads,
        /// both peds play their half of the handshake for 2.5 s on the upper body only; otherwise
        /// nothing plays.
        /// </summary>
        private void PlayHandshakeAnimation(Ped player, Ped npc)
        {
            string dict = "mp_ped_interaction";
            string anim1 = "handshake_guy_a";
            string anim2 = "handshake_guy_b";

            Function.Call(Hash.REQUEST_ANIM_DICT, dict);
            int limit = 0;
            while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict) && limit < 50) { Script.Yield(); limit++; }

            if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict))
            {
                player.Task.PlayAnimation(dict, anim1, 8f, -8f, 2500, AnimationFlags.Loop | AnimationFlags.UpperBodyOnly | AnimationFlags.AllowRotation, 0f);
                npc.Task.PlayAnimation(dict, anim2, 8f, -8f, 2500, AnimationFlags.Loop | AnimationFlags.UpperBodyOnly | AnimationFlags.AllowRotation, 0f);
            }
        }
    }
}
