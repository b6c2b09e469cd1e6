/*
 * Hosts the mod's per-frame loop. On the first tick outside loading it checks once whether a
 * required native module is present; while that module is missing, it only repeats an error notice
 * every 15 seconds and runs nothing else. Once the module is found, InitializeMod loads the
 * config, builds the subsystems in dependency order and restores saved state. From then on, each
 * tick runs the autosave, every subsystem's Process and the courier sale cycle. On abort the state
 * is saved and each subsystem is cleaned up, and F5 toggles the inventory only after
 * initialization.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Native;
using GTA.UI;

namespace DealerGTAV
{
    public class DealerMain : Script
    {
        private UIMenu uiMenu;
        private PlayerInventory inventory;
        private Economy economy;
        private NPCDealer npcDealer;
        private TerritoryManager territoryManager;
        private WantedSystem wantedSystem;
        private StashManager stashManager;
        private Supplier supplier;
        /// <summary>
        /// Economy, NPCDealer, RVLabManager and the courier cycle all draw from this one shared
        /// generator.
        /// </summary>
        public static Random GlobalRandom = new Random();

        private int nextAutoSaveTime;
        private int nextCourierTick;
        private bool isInitialized = false;
        private int dependencyCheckTimer = 0;
        private bool hasCheckedDependency = false;

        private bool isDrugsEngineFound = false;

        /// <summary>
        /// Looks first among the modules loaded in the current process, then searches the base
        /// directory tree on disk. An exception in either step is swallowed and counts as not found
        /// for that step, and the method returns false when neither step finds the file.
        /// </summary>
        private bool CheckForDrugsEngine()
        {
            try
            {
                foreach (System.Diagnostics.ProcessModule module in System.Diagnostics.Process.GetCurrentProcess().Modules)
                {
                    if (module.ModuleName.Equals("DrugsEngine.asi", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch { }

            // Fallback to disk check
            try
            {
                // This runs at most once per script lifetime, because OnTick sets
                // hasCheckedDependency after the first call.
                string[] files = System.IO.Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "DrugsEngine.asi", System.IO.SearchOption.AllDirectories);
                return files.Length > 0;
            }
            catch { }

            return false;
        }

        public DealerMain()
        {
            
            this.Tick += new EventHandler(OnTick);
            this.KeyDown += new KeyEventHandler(OnKeyDown);
            this.Aborted += new EventHandler(OnAborted);
        }

        private void InitializeMod()
        {
            // The config must be loaded first, because the Economy constructor reads base prices
            // from ConfigManager.Config.
            ConfigManager.LoadConfig();

            territoryManager = new TerritoryManager();
            stashManager = new StashManager();
            inventory = new PlayerInventory();
            economy = new Economy();
            // The order follows the constructor arguments: UIMenu needs inventory, economy,
            // wantedSystem and stashManager, Supplier needs uiMenu, and NPCDealer needs supplier.
            wantedSystem = new WantedSystem(inventory);
            uiMenu = new UIMenu(inventory, economy, wantedSystem, stashManager);

            supplier = new Supplier(uiMenu);
            npcDealer = new NPCDealer(inventory, uiMenu, territoryManager, supplier);

            // The menu's save action writes the same two stores as the autosave and the abort
            // handler, but it shows a notification.
            uiMenu.OnSaveRequested = () =>
            {
                SaveManager.Save(inventory, supplier, showNotification: true, clients: uiMenu.GetClients());
                stashManager.SaveStashes();
            };
            
            // Load clears the list it is given and refills it, so restored clients reach the menu
            // only if GetClients returns the menu's own list.
            SaveManager.Load(inventory, supplier, clients: uiMenu.GetClients());
            stashManager.LoadStashes();
            // The first autosave happens 60 seconds of game time after loading.
            nextAutoSaveTime = Game.GameTime + 60000;

            GTA.UI.Notification.Show("Dealer Mod loaded!");
            isInitialized = true;
        }

        private void OnAborted(object sender, EventArgs e)
        {
            // Without this guard, an abort before initialization would call methods on subsystems
            // that are still null.
            if (!isInitialized) return;
            
            SaveManager.Save(inventory, supplier, showNotification: false, clients: uiMenu.GetClients());
            stashManager.SaveStashes();
            territoryManager.CleanUp();
            wantedSystem.CleanUp();
            stashManager.CleanUp();
            supplier.CleanUp();
            uiMenu.CleanUp();
        }

        private void ProcessCouriers()
        {
            if (inventory.CouriersHired <= 0) return;

            if (Game.GameTime > nextCourierTick)
            {
                int totalRevenue = 0;
                int soldAmount = 0;
                int arrests = 0;

                // The count is copied because arrests decrement CouriersHired inside the loop. An
                // arrested courier sells nothing this cycle and is gone for later cycles.
                int courierCount = inventory.CouriersHired;
                for (int i = 0; i < courierCount; i++)
                {
                    // 2% chance of arrest per courier cycle
                    if (GlobalRandom.Next(100) < 2)
                    {
                        arrests++;
                        inventory.CouriersHired--; // Permanent loss
                        continue;
                    }

                    // Try to find any drug to sell
                    foreach (var entry in inventory.GetAllDrugs().ToList())
                    {
                        if (entry.Value.Quantity > 0)
                        {
                            // Next(2, 4) returns 2 or 3, capped by the stock on hand; with 1 unit
                            // left, the courier sells 1.
                            int sellQty = Math.Min(entry.Value.Quantity, GlobalRandom.Next(2, 4));
                            if (inventory.RemoveDrug(entry.Key, sellQty))
                            {
                                int salePrice = economy.GetDrugPrice(entry.Key, sellQty, entry.Value.Quality);
                                // Example: a base sale price of 300 becomes (int)(300 * 0.9) =
                                // 270.
                                salePrice = (int)(salePrice * 0.9f); // 10% Commission
                                totalRevenue += salePrice;
                                soldAmount += sellQty;
                                break; // Move to next courier
                            }
                        }
                    }
                }

                if (totalRevenue > 0)
                {
                    Game.Player.Money += totalRevenue;
                    GTA.UI.Notification.Show($"~g~Couriers sold {soldAmount} drugs for ${totalRevenue} (10% commission).");
                }

                if (arrests > 0)
                {
                    GTA.UI.Notification.Show($"~r~WARNING: {arrests} of your couriers were arrested by the police!");
                }

                // The upper bound is exclusive, so the next cycle comes 35000 to 54999 ms later.
                nextCourierTick = Game.GameTime + GlobalRandom.Next(35000, 55000); // 35-55 seconds
            }
        }

        private void OnTick(object sender, EventArgs e)
        {
            // Nothing runs during loading screens, not even the dependency check.
            if (Game.IsLoading) return;

            if (!isInitialized)
            {
                if (!hasCheckedDependency)
                {
                    isDrugsEngineFound = CheckForDrugsEngine();
                    hasCheckedDependency = true;
                }

                if (!isDrugsEngineFound)
                {
                    if (Game.GameTime > dependencyCheckTimer)
                    {
                        GTA.UI.Notification.Show("~r~[DealerGTAV] ERROR: DrugsEngine.asi is missing!~n~~w~Mod logic is disabled.");
                        dependencyCheckTimer = Game.GameTime + 15000; 
                    }
                    return; // Completely skip initialization if engine is missing
                }

                // If we reach here, the engine is there, now we can initialize
                 InitializeMod();
            }

            // Autosave repeats every 60 seconds of game time and writes both the save file and the
            // stashes.
            if (Game.GameTime > nextAutoSaveTime)
            {
                SaveManager.Save(inventory, supplier, showNotification: false, clients: uiMenu.GetClients());
                stashManager.SaveStashes();
                nextAutoSaveTime = Game.GameTime + 60000;
            }
            // Every subsystem is ticked each frame in a fixed order after the autosave check.
            territoryManager.Process();
            wantedSystem.Process();
            supplier.Process();
            uiMenu.Process();
            npcDealer.Process();
            ProcessCouriers();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5 && isInitialized)
            {
                uiMenu.ToggleInventory();
            }
        }
    }
}
