/*
 * Models a wholesale supplier: a persistent armed ped with a map blip at a fixed spot, and a
 * randomly generated stock list. TrustLevel drives how many drug types are offered, their quality
 * and the amounts. Process must be called every tick. It restocks when the in-game day of the
 * month changes, respawns the ped when it is missing or dead, and opens the purchase menu when the
 * player is within 3 m and presses the context control.
 */
using System;
using System.Collections.Generic;
using LemonUI;
using LemonUI.Menus;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace DealerGTAV
{
    /// <summary>
    /// One offered line of stock; the purchase menu lowers AvailableAmount directly on this object.
    /// </summary>
    public class SupplierStockItem
    {
        public DrugType Type { get; set; }
        public int AvailableAmount { get; set; }
        public int Quality { get; set; }
        public bool IsRawMaterial { get; set; }
    }

    public class Supplier
    {
        private Ped supplierPed;
        public Ped SupplierPed => supplierPed;
        private Blip supplierBlip;
        private UIMenu uiMenu;

        public int TrustLevel { get; set; }
        public List<SupplierStockItem> CurrentStock { get; private set; }
        public int RawMaterialsStock { get; set; } = 0;

        private Vector3 spawnLocation = new Vector3(124.9f, -1300.9f, 29.2f);
        private float heading = 110f;

        /// <summary>
        /// The value -1 makes the first Process call restock again, even though the constructor
        /// already restocked.
        /// </summary>
        private int lastRestockDay = -1;
        private Model pedModel = null;

        public Supplier(UIMenu menu)
        {
            uiMenu = menu;
            CurrentStock = new List<SupplierStockItem>();
            SpawnSupplier();
            Restock();
        }

        /// <summary>
        /// Worked example at TrustLevel 50: 3 draws (1 + 50/25), quality from 65 to 84, each amount
        /// 55–69 (5–19 plus 50), raw materials 120–149. Draws that repeat a drug type are skipped,
        /// so fewer than itemsCount items can appear.
        /// </summary>
        public void Restock()
        {
            CurrentStock.Clear();
            Random rand = DealerMain.GlobalRandom;

            int itemsCount = 1 + (TrustLevel / 25);
            // Caps the number of items at 5, which is reached at TrustLevel 100.
            if (itemsCount > 5) itemsCount = 5;

            Array drugTypes = Enum.GetValues(typeof(DrugType));

            for (int i = 0; i < itemsCount; i++)
            {
                DrugType dt = (DrugType)drugTypes.GetValue(rand.Next(drugTypes.Length));
                if (!CurrentStock.Exists(x => x.Type == dt && !x.IsRawMaterial))
                {
                    int baseQ = 40 + (TrustLevel / 2);
                    int quality = rand.Next(baseQ, baseQ + 20);
                    // Quality can pass 100 once TrustLevel is high (baseQ 90 at trust 100), so it
                    // is clamped.
                    if (quality > 100) quality = 100;

                    int amount = rand.Next(5, 20) + TrustLevel; 

                    CurrentStock.Add(new SupplierStockItem { Type = dt, AvailableAmount = amount, Quality = quality, IsRawMaterial = false });
                }
            }

            RawMaterialsStock = rand.Next(20, 50) + (TrustLevel * 2);
        }

        /// <summary>
        /// If the model has not finished loading, nothing spawns and pedModel keeps its pending
        /// request; Process keeps calling this method each tick until the ped exists.
        /// </summary>
        private void SpawnSupplier()
        {
            if (pedModel == null)
            {
                pedModel = new Model(361513884);
                pedModel.Request();
            }

            if (pedModel.IsLoaded && pedModel.IsValid)
            {
                supplierPed = World.CreatePed(pedModel, spawnLocation, heading);
                if (supplierPed != null)
                {
                    supplierPed.IsPersistent = true;
                    supplierPed.BlockPermanentEvents = true;
                    supplierPed.Weapons.Give(WeaponHash.AssaultRifle, 500, true, true); // Aggressive guard

                    supplierBlip = supplierPed.AddBlip();
                    supplierBlip.Sprite = BlipSprite.Weed;
                    supplierBlip.Color = BlipColor.Red;
                    supplierBlip.Name = "Wholesale Supplier";
                    supplierBlip.IsShortRange = false;

                    supplierPed.Task.PlayAnimation("amb@world_human_smoking@male@male_a@enter", "enter", 8f, -8f, -1, AnimationFlags.Loop, 0f);
                }
                // Releasing and clearing the model means a later respawn issues a fresh request.
                pedModel.MarkAsNoLongerNeeded();
                pedModel = null;
            }
        }

        public void Process()
        {
            int currentDay = World.CurrentDate.Day;
            // Compares the day of the month only, so the restock runs once for each change of
            // in-game day.
            if (currentDay != lastRestockDay)
            {
                lastRestockDay = currentDay;
                Restock();
            }

            // A missing or dead supplier is respawned; the old blip is removed and the dead ped
            // released first so neither piles up.
            if (supplierPed == null || !supplierPed.Exists() || supplierPed.IsDead)
            {
                if (supplierBlip != null && supplierBlip.Exists()) supplierBlip.Delete();
                if (supplierPed != null && supplierPed.Exists()) supplierPed.MarkAsNoLongerNeeded();
                SpawnSupplier();
                // Returns early so the proximity check never reads a missing or dead ped.
                return;
            }

            if (Game.Player.Character.Position.DistanceTo(supplierPed.Position) < 3.0f)
            {
                Screen.ShowHelpTextThisFrame("Press ~INPUT_CONTEXT~ to buy wholesale drugs.");
                if (Game.IsControlJustPressed(GTA.Control.Context)) // 'E' key
                {
                    uiMenu.OpenSupplierMenu(supplierPed, this); // pass ped for animation
                }
            }
        }

        public void CleanUp()
        {
            if (supplierBlip != null && supplierBlip.Exists()) supplierBlip.Delete();
            
            if (supplierPed != null && supplierPed.Exists())
            {
                supplierPed.IsPersistent = false;
                supplierPed.MarkAsNoLongerNeeded();
                supplierPed.Delete();
            }
        }
    }
}
