/*
 * Holds the player's drug stock as one merged DrugItem per type, along with counters for raw
 * materials, lab ownership, couriers, cooking skill and daily cooks. Other classes read and write
 * these counters directly. AddDrug merges new stock into an existing entry using a
 * quantity-weighted quality average, and RemoveDrug drops a type once it reaches zero. GetAllDrugs
 * hands out the live dictionary, which the courier loop and SaveManager iterate or clear.
 */
using System;
using System.Collections.Generic;

namespace DealerGTAV
{
    /// <summary>
    /// Saves store the value as an int, so members keep their order.
    /// </summary>
    public enum DrugType
    {
        Weed,
        Meth,
        Cocaine,
        MDMA,
        LSD
    }

    public class DrugItem
    {
        public DrugType Type { get; set; }
        public int Quantity { get; set; }
        public int Quality { get; set; } // 1 to 100. Base/Cut quality starts at 100.

        public DrugItem(DrugType type, int quantity, int quality = 100)
        {
            Type = type;
            Quantity = quantity;
            Quality = quality;
        }
    }

    public class PlayerInventory
    {
        private Dictionary<DrugType, DrugItem> inventory;

        public int RawMaterials { get; set; }
        public bool HasRVLab { get; set; }
        public int CouriersHired { get; set; }
        public int CookingSkill { get; set; } // 0 to 100
        /// <summary>
        /// It starts at 5, the same value RVLabManager restores on each new in-game day.
        /// </summary>
        public int DailyCooksRemaining { get; set; } = 5;
        public int LastCookDay { get; set; }

        public PlayerInventory()
        {
            inventory = new Dictionary<DrugType, DrugItem>();
        }

        public void AddDrug(DrugType type, int amount, int quality = 100)
        {
            if (amount <= 0) return;

            if (inventory.ContainsKey(type))
            {
                int oldQty = inventory[type].Quantity;
                int oldQual = inventory[type].Quality;

                int newQty = oldQty + amount;
                // Integer division truncates: 10 at quality 100 plus 10 at quality 50 gives 1500 /
                // 20 = 75, and 1 at 100 plus 2 at 51 gives 202 / 3 = 67.
                int newQual = ((oldQty * oldQual) + (amount * quality)) / newQty; // Weighted avg

                inventory[type].Quantity = newQty;
                inventory[type].Quality = newQual;
            }
            else
            {
                inventory.Add(type, new DrugItem(type, amount, quality));
            }
        }

        public bool RemoveDrug(DrugType type, int amount)
        {
            if (amount <= 0) return false;
            // Nothing is removed when the stock is short; the call removes the full amount or
            // returns false.
            if (inventory.ContainsKey(type) && inventory[type].Quantity >= amount)
            {
                inventory[type].Quantity -= amount;
                if (inventory[type].Quantity == 0)
                {
                    // Because the entry is dropped at zero, the next AddDrug of this type takes
                    // the incoming quality as is instead of averaging it with old stock.
                    inventory.Remove(type);
                }
                return true;
            }
            return false;
        }

        public int GetDrugQuantity(DrugType type)
        {
            if (inventory.ContainsKey(type))
                return inventory[type].Quantity;
            return 0;
        }

        public Dictionary<DrugType, DrugItem> GetAllDrugs()
        {
            // This is the live dictionary, not a copy, so changes made by callers alter the
            // inventory itself.
            return inventory;
        }

        public void Clear()
        {
            inventory.Clear();
        }
    }
}
