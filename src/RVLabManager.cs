/*
 * Runs the player's mobile lab. While HasRVLab is set, each tick resets the daily cook count on a
 * new in-game day, respawns the van if it is missing, and offers the lab menu while the player
 * sits in that van. The menu lists five recipes gated by cooking skill. Activating one spends a
 * daily cook and raw materials, then rolls for failure or for quality, may raise skill and adds
 * the product. After a cook, Process drives a small fade sequence: phase 1 waits, advances the
 * clock and fades in with the result, and phase 2 waits and reopens the menu. Other lab logic is
 * skipped until the sequence ends.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using LemonUI;
using LemonUI.Menus;

namespace DealerGTAV
{
    public class RVLabManager
    {
        private PlayerInventory inventory;
        private Vehicle currentVan;
        private ObjectPool pool;
        private NativeMenu labMenu;
        
        // Cooking Fade Setup
        private bool isHandlingCookFade;
        /// <summary>
        /// The game time after which the current fade phase moves on.
        /// </summary>
        private int fadeTimer;
        /// <summary>
        /// 0 when idle, 1 while waiting behind the fade-out, 2 while waiting after the fade-in.
        /// </summary>
        private int fadePhase;
        /// <summary>
        /// The in-game hours added once the fade-out ends: 1 after a failed cook, 2 after a
        /// successful one.
        /// </summary>
        private int cookTimeToAdd;
        private string lastCookMsg = "";
        /// <summary>
        /// PurchaseVan compares against this same cast to tell whether a model request is pending,
        /// and resets to it after spawning.
        /// </summary>
        private Model vanModel = (Model)(string)null;

        public RVLabManager(PlayerInventory inv, ObjectPool p)
        {
            inventory = inv;
            pool = p;
            labMenu = new NativeMenu("RV Lab", "PRODUCTION MENU");
            pool.Add(labMenu);
        }

        public void Process()
        {
            // Fade Transition Overrider
            if (isHandlingCookFade)
            {
                // The fade-out takes 500 ms and the timer is set 800 or 1000 ms out, so the clock
                // jumps only after the screen is dark.
                if (fadePhase == 1 && Game.GameTime > fadeTimer)
                {
                    World.CurrentDate = World.CurrentDate.AddHours(cookTimeToAdd);
                    GTA.UI.Screen.FadeIn(500);
                    GTA.UI.Notification.Show(lastCookMsg);
                    fadePhase = 2;
                    fadeTimer = Game.GameTime + 600;
                }
                else if (fadePhase == 2 && Game.GameTime > fadeTimer)
                {
                    isHandlingCookFade = false;
                    fadePhase = 0;
                    OpenLabMenu();
                }
                // Returning here keeps the daily reset, the van respawn and the prompt from
                // running during the fade.
                return;
            }
            if (!inventory.HasRVLab) return;

            // Reset daily cooks on a new day
            int today = World.CurrentDate.DayOfYear;
            // Any change of day resets the count, including a jump from day 365 to day 1, back to
            // 5 cooks.
            if (inventory.LastCookDay != today)
            {
                inventory.DailyCooksRemaining = 5;
                inventory.LastCookDay = today;
            }
            
            // A missing or deleted van triggers a respawn attempt on every tick until one
            // succeeds.
            if (currentVan == null || !currentVan.Exists())
            {
                PurchaseVan();
            }

            Ped playerPed = Game.Player.Character;
            if (playerPed.IsInVehicle())
            {
                Vehicle playerVeh = playerPed.CurrentVehicle;
                // The prompt appears only in this mod's own van, and only while that van is the
                // expected model.
                if (playerVeh == currentVan && playerVeh.Model == VehicleHash.Journey)
                {
                    GTA.UI.Screen.ShowHelpTextThisFrame("Press ~INPUT_CONTEXT~ to use the RV Lab.");
                    if (Game.IsControlJustPressed(GTA.Control.Context))
                    {
                        OpenLabMenu();
                    }
                }
            }
        }

        public void PurchaseVan()
        {
            // Returns early when a van already exists, so repeated calls never spawn a second one.
            if (currentVan != null && currentVan.Exists()) return;
            
            Vector3 spawnPos = new Vector3(1750f, 3290f, 41f); 

            // Only request the model once when buying
            if (vanModel == (Model)(string)null)
            {
                vanModel = new Model(VehicleHash.Journey);
                vanModel.Request();
            }

            if (vanModel.IsLoaded)
            {
                currentVan = World.CreateVehicle(vanModel, spawnPos, 190f);
                if (currentVan != null)
                {
                    currentVan.IsPersistent = true;
                    Blip vanBlip = currentVan.AddBlip();
                    if (vanBlip != null)
                    {
                        vanBlip.Sprite = (GTA.BlipSprite)225;
                        vanBlip.Color = BlipColor.Blue;
                        vanBlip.Name = "My RV Lab";
                        vanBlip.IsShortRange = false;
                    }
                }
                // The model is released once the vehicle exists, and the marker is reset so a
                // later respawn issues a fresh request.
                vanModel.MarkAsNoLongerNeeded();
                vanModel = (Model)(string)null;
            }
        }

        private void OpenLabMenu()
        {
            // The menu is rebuilt on every open, so the locks, skill and counts shown match the
            // current inventory.
            labMenu.Clear();
            labMenu.Name = $"SKILL: {inventory.CookingSkill} | Cooks left: {inventory.DailyCooksRemaining}";

            NativeItem matItem = new NativeItem("~b~Raw Materials", $"You have: {inventory.RawMaterials} units");
            matItem.Enabled = false;
            labMenu.Add(matItem);

            // Arguments are cost in raw materials, yield, required skill and description.
            labMenu.Add(CreateCookItem(DrugType.Weed, 5, 25, 0, "Skill: 0. Cost: 5 Raw. Yield: 25g."));
            labMenu.Add(CreateCookItem(DrugType.LSD, 8, 15, 20, "Skill: 20+. Cost: 8 Raw. Yield: 15g."));
            labMenu.Add(CreateCookItem(DrugType.MDMA, 10, 20, 40, "Skill: 40+. Cost: 10 Raw. Yield: 20g."));
            labMenu.Add(CreateCookItem(DrugType.Meth, 15, 25, 60, "Skill: 60+. Cost: 15 Raw. Yield: 25g."));
            labMenu.Add(CreateCookItem(DrugType.Cocaine, 25, 20, 80, "Skill: 80+. Cost: 25 Raw. Yield: 20g."));

            labMenu.Visible = true;
        }

        private NativeItem CreateCookItem(DrugType type, int cost, int yield, int reqSkill, string desc)
        {
            // The lock is fixed when the menu is built; reopening the menu after a cook picks up
            // newly reached skill levels.
            bool locked = inventory.CookingSkill < reqSkill;
            NativeItem item = new NativeItem(locked ? $"~m~[LOCKED] Cook {type}" : $"Cook {type}", desc);

            if (locked)
            {
                item.Activated += (sender, e) =>
                {
                    GTA.UI.Notification.Show("~r~Your Cooking Skill is too low for this!");
                };
            }
            else
            {
                item.Activated += (sender, e) =>
                {
                    // Out of daily cooks, nothing is spent; with too few materials, nothing is
                    // spent either, and no cook is used.
                    if (inventory.DailyCooksRemaining <= 0)
                    {
                        GTA.UI.Notification.Show("~r~You're too tired to cook more today. Wait until tomorrow.");
                        return;
                    }

                    if (inventory.RawMaterials >= cost)
                    {
                        inventory.DailyCooksRemaining--;
                        inventory.RawMaterials -= cost;
                        
                        Random r = DealerMain.GlobalRandom;
                        
                        // Failure Risk Logic: 40% base, reduced by skill above the requirement
                        int skillExcess = inventory.CookingSkill - reqSkill;
                        // Example: skill 50 on MDMA (requirement 40) gives an excess of 10 and a
                        // failure risk of 30%. At 40 or more above the requirement, risk is 0 and
                        // the cook never fails.
                        int failureRisk = Math.Max(0, 40 - skillExcess); 
                        
                        if (r.Next(100) < failureRisk)
                        {
                            // Failure! Materials lost.
                            if (r.Next(100) < 40) // 40% chance to learn from mistake
                            {
                                inventory.CookingSkill += 1;
                                lastCookMsg = $"~r~Batch ruined! Materials lost. ~b~(+1 Skill from mistake)";
                            }
                            else
                            {
                                lastCookMsg = $"~r~Batch ruined! All materials lost.";
                            }
                            // A failed cook uses a shorter fade (800 ms) and adds 1 hour, against
                            // 1000 ms and 2 hours on success; materials and the daily cook are
                            // already spent.
                            cookTimeToAdd = 1; 
                            GTA.UI.Screen.FadeOut(500);
                            isHandlingCookFade = true;
                            fadePhase = 1;
                            fadeTimer = Game.GameTime + 800;
                            labMenu.Visible = false;
                            return;
                        }
                        
                        // SUCCESS CALCULATION
                        // Base Quality rises by 1% for every 2 skill points above the requirement
                        
                        int baseMin = 50 + (skillExcess / 2); 
                        int baseMax = baseMin + 30; // Window of ~30%
                        
                        int actualYieldQual = r.Next(baseMin, baseMax + 1);
                        if (actualYieldQual > 100) actualYieldQual = 100;
                        if (actualYieldQual < 30) actualYieldQual = 30;

                        // Skill Up chance (60% after success)
                        bool skilledUp = false;
                        if (inventory.CookingSkill < 100 && r.Next(100) < 60)
                        {
                            // Random gain of 1 or 2
                            inventory.CookingSkill += r.Next(1, 3); 
                            if (inventory.CookingSkill > 100) inventory.CookingSkill = 100;
                            skilledUp = true;
                        }

                        // This merges the batch with existing stock of the same type using the
                        // weighted quality average.
                        inventory.AddDrug(type, yield, actualYieldQual);
                        
                        GTA.UI.Screen.FadeOut(500);
                        string skillPopup = skilledUp ? " ~b~(+1 Skill!)" : "";
                        lastCookMsg = $"~g~Cooked {yield}g of {type} (Quality: {actualYieldQual}%){skillPopup}";
                        cookTimeToAdd = 2;
                        isHandlingCookFade = true;
                        fadePhase = 1;
                        fadeTimer = Game.GameTime + 1000;
                        labMenu.Visible = false;
                    }
                    else
                    {
                        GTA.UI.Notification.Show("~r~Not enough Raw Materials!");
                    }
                };
            }
            return item;
        }

        /// <summary>
        /// The van is deleted along with its blip, so it does not stay in the world after the
        /// script stops.
        /// </summary>
        public void CleanUp()
        {
            if (currentVan != null && currentVan.Exists())
            {
                currentVan.AttachedBlip?.Delete();
                currentVan.Delete();
            }
        }
    }
}
