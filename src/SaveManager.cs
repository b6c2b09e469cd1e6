/*
 * Stores progress in a JSON file in the scripts folder using flat data classes. Save copies the
 * inventory counters, supplier trust, each drug entry and an optional client list into SaveData,
 * storing enums as ints, then serializes it and inserts line breaks by text replacement. Load
 * reverses this: it overwrites the counters, clears the drugs and re-adds them through AddDrug,
 * and rebuilds the clients in the caller's list. Save reports errors only when notifications are
 * requested. Load always shows its failure notice and keeps whatever it applied before the
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using GTA.UI;

namespace DealerGTAV
{
    [Serializable]
    public class DrugSaveData
    {
        /// <summary>
        /// Stored as the DrugType's int value, so reordering the enum members changes what existing
        /// saves mean.
        /// </summary>
        public int Type { get; set; }
        public int Quantity { get; set; }
        public int Quality { get; set; }
    }

    [Serializable]
    public class ClientSaveData
    {
        public string Name { get; set; }
        public int PreferredDrug { get; set; }
        public int LoyaltyLevel { get; set; }
        public int TotalPurchases { get; set; }
    }

    [Serializable]
    public class SaveData
    {
        public int RawMaterials { get; set; }
        public List<DrugSaveData> Drugs { get; set; } = new List<DrugSaveData>();
        public bool HasRVLab { get; set; }
        public List<ClientSaveData> Clients { get; set; } = new List<ClientSaveData>();
        public int CouriersHired { get; set; }
        public int CookingSkill { get; set; }
        public int DailyCooksRemaining { get; set; }
        public int LastCookDay { get; set; }
        public int SupplierTrustLevel { get; set; }
    }

    public static class SaveManager
    {
        private static string FilePath = Path.Combine("scripts", "DealerSave.json");
        /// <summary>
        /// One serializer instance is shared by Save and Load.
        /// </summary>
        private static JavaScriptSerializer serializer = new JavaScriptSerializer();

        public static void Save(PlayerInventory inventory, Supplier supplier, bool showNotification = true, List<Client> clients = null)
        {
            try
            {
                SaveData data = new SaveData
                {
                    RawMaterials = inventory.RawMaterials,
                    HasRVLab = inventory.HasRVLab,
                    CouriersHired = inventory.CouriersHired,
                    CookingSkill = inventory.CookingSkill,
                    DailyCooksRemaining = inventory.DailyCooksRemaining,
                    LastCookDay = inventory.LastCookDay,
                    SupplierTrustLevel = supplier.TrustLevel
                };

                foreach (var entry in inventory.GetAllDrugs())
                {
                    data.Drugs.Add(new DrugSaveData
                    {
                        Type = (int)entry.Value.Type,
                        Quantity = entry.Value.Quantity,
                        Quality = entry.Value.Quality
                    });
                }

                // With no client list given, the file's Clients array is written empty.
                if (clients != null)
                {
                    foreach (var c in clients)
                    {
                        data.Clients.Add(new ClientSaveData
                        {
                            Name = c.Name,
                            PreferredDrug = (int)c.PreferredDrug,
                            LoyaltyLevel = c.LoyaltyLevel,
                            TotalPurchases = c.TotalPurchases
                        });
                    }
                }

                string jsonString = serializer.Serialize(data);
                // Basic Pretty Print Injection
                jsonString = jsonString.Replace("{\"", "{\n  \"")
                                       .Replace(",\"", ",\n  \"")
                                       .Replace("}]", "}\n]")
                                       .Replace("[{", "[\n{")
                                       .Replace("}", "\n}");

                File.WriteAllText(FilePath, jsonString);
                if (showNotification)
                    Notification.Show("~g~Progress saved.");
            }
            catch (Exception e)
            {
                if (showNotification)
                    Notification.Show("~r~Failed to save progress: " + e.Message);
            }
        }

        public static void Load(PlayerInventory inventory, Supplier supplier, List<Client> clients = null)
        {
            try
            {
                // A missing or blank file returns before anything is assigned, so the inventory
                // keeps its constructor defaults.
                if (!File.Exists(FilePath)) return;

                string jsonString = File.ReadAllText(FilePath);
                if (string.IsNullOrWhiteSpace(jsonString)) return;

                SaveData data = serializer.Deserialize<SaveData>(jsonString);
                if (data == null) return;

                inventory.RawMaterials = data.RawMaterials;
                inventory.HasRVLab = data.HasRVLab;
                inventory.CouriersHired = data.CouriersHired;
                inventory.CookingSkill = data.CookingSkill;
                inventory.DailyCooksRemaining = data.DailyCooksRemaining;
                inventory.LastCookDay = data.LastCookDay;
                supplier.TrustLevel = data.SupplierTrustLevel;

                // This clears the live dictionary, so drugs held before the load are replaced and
                // not merged.
                inventory.GetAllDrugs().Clear();
                if (data.Drugs != null)
                {
                    foreach (var d in data.Drugs)
                    {
                        if (d.Quantity > 0)
                            inventory.AddDrug((DrugType)d.Type, d.Quantity, d.Quality > 0 ? d.Quality : 100);
                    }
                }

                if (clients != null)
                {
                    // The caller's list is emptied even when the file has no clients array.
                    clients.Clear();
                    if (data.Clients != null)
                    {
                        foreach (var cd in data.Clients)
                        {
                            Client newClient = new Client(cd.Name, (DrugType)cd.PreferredDrug);
                            // A loyalty of 0 or less is raised to 1.
                            newClient.LoyaltyLevel = cd.LoyaltyLevel > 0 ? cd.LoyaltyLevel : 1;
                            newClient.TotalPurchases = cd.TotalPurchases;
                            clients.Add(newClient);
                        }
                    }
                }
            }
            catch
            {
                // Values assigned before the exception stay in place, so a failure partway through
                // leaves a mix of loaded and existing state.
                Notification.Show("~r~Failed to load progress.");
            }
        }
    }
}
