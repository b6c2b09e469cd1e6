/*
 * Keeps a separate inventory for each vehicle, keyed by its trimmed licence plate, and writes the
 * loaded ones to a text file so they survive a restart. GetStash creates inventories on demand.
 * UpdateVehicleState decides from an inventory's contents whether the vehicle stays persistent, is
 * tracked and gets a map blip. SaveStashes only writes stashes that UpdateVehicleState has
 * tracked, so callers must run it after changing a stash. LoadStashes finds or respawns each saved
 * vehicle, rebuilds its inventory and runs UpdateVehicleState to restore the blip and tracking.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace DealerGTAV
{
    public class StashManager
    {
        /// <summary>
        /// Plate key to inventory; entries are created lazily by GetStash and are not removed when
        /// a stash empties.
        /// </summary>
        private Dictionary<string, PlayerInventory> vehicleStashes;
        /// <summary>
        /// One blip per plate; created when a stash gains contents and deleted when it empties.
        /// </summary>
        private Dictionary<string, Blip> stashBlips;
        /// <summary>
        /// Only vehicles in this map can be written by SaveStashes, because the save needs their
        /// current position, model and heading.
        /// </summary>
        private Dictionary<string, Vehicle> spawnedVehicles; // Track spawned vehicles for persistence
        private string saveFile = System.IO.Path.Combine("scripts", "DealerStashes.txt");
        /// <summary>
        /// Raw saved lines are kept unchanged so the next save can write them back; they are added
        /// by each LoadStashes call and never cleared here.
        /// </summary>
        private List<string> unloadedLines = new List<string>(); // Saved stashes whose vehicle could not be spawned

        public StashManager()
        {
            vehicleStashes = new Dictionary<string, PlayerInventory>();
            stashBlips = new Dictionary<string, Blip>();
            spawnedVehicles = new Dictionary<string, Vehicle>();
        }

        /// <summary>
        /// An empty string means no usable key; callers treat it as "ignore this vehicle".
        /// </summary>
        private string GetVehicleKey(Vehicle veh)
        {
            if (veh == null || !veh.Exists()) return "";
            // Key by License Plate.
            return veh.Mods.LicensePlate?.Trim() ?? "";
        }

        /// <summary>
        /// An unkeyable vehicle gets a fresh inventory that is not stored, so anything put into it
        /// is not kept.
        /// </summary>
        public PlayerInventory GetStash(Vehicle veh)
        {
            if (veh == null) return null;
            string key = GetVehicleKey(veh);
            if (string.IsNullOrEmpty(key)) return new PlayerInventory(); // Return empty invalid stash

            if (!vehicleStashes.ContainsKey(key))
            {
                vehicleStashes.Add(key, new PlayerInventory());
            }
            return vehicleStashes[key];
        }

        /// <summary>
        /// A stash counts as holding something when any drug quantity is above zero or RawMaterials
        /// is above zero. Example: 0 raw and one drug at quantity 3 keeps the vehicle persistent,
        /// tracked and blipped; all zeros reverses all three.
        /// </summary>
        public void UpdateVehicleState(Vehicle veh)
        {
            if (veh == null || !veh.Exists()) return;
            string key = GetVehicleKey(veh);
            if (string.IsNullOrEmpty(key)) return;

            PlayerInventory stash = GetStash(veh);
            bool hasContents = false;

            foreach (var kvp in stash.GetAllDrugs())
            {
                if (kvp.Value.Quantity > 0) hasContents = true;
            }
            if (stash.RawMaterials > 0) hasContents = true;

            if (hasContents)
            {
                // Keep the vehicle in the world
                veh.IsPersistent = true;
                // Re-pointing an existing key lets a respawned vehicle with the same plate replace
                // the stale reference.
                if (!spawnedVehicles.ContainsKey(key))
                {
                    spawnedVehicles.Add(key, veh);
                }
                else
                {
                    spawnedVehicles[key] = veh;
                }

                // Add Blip if not exists
                if (!stashBlips.ContainsKey(key))
                {
                    Blip b = veh.AddBlip();
                    b.Sprite = BlipSprite.PersonalVehicleCar; 
                    b.Color = BlipColor.Red;
                    b.Name = "Stash Vehicle";
                    b.IsShortRange = false;
                    stashBlips.Add(key, b);
                }
            }
            else
            {
                // Remove persistence if empty
                veh.IsPersistent = false; 
                
                // The blip may already be gone from the world, so the handle is checked before it
                // is deleted; the entry is removed either way.
                if (stashBlips.ContainsKey(key))
                {
                    if (stashBlips[key] != null && stashBlips[key].Exists())
                        stashBlips[key].Delete();
                    stashBlips.Remove(key);
                }
                if (spawnedVehicles.ContainsKey(key))
                {
                    spawnedVehicles.Remove(key);
                }
            }
        }

        /// <summary>
        /// Each line reads plate;modelHash;x,y,z;heading;raw;type:qty:quality|..., with numbers
        /// written in the invariant culture so a decimal comma cannot collide with the separators.
        /// Example: plate ABC, 12 raw and one drug of type 2, 5 units at 60 quality gives
        /// "ABC;hash;x,y,z;h;12;2:5:60". With no drugs the line ends in "12;".
        /// </summary>
        public void SaveStashes()
        {
            try
            {
                // Starting from the lines that could not be respawned keeps those stashes in the
                // file across sessions.
                List<string> lines = new List<string>(unloadedLines);
                foreach (var kvp in vehicleStashes)
                {
                    string plate = kvp.Key;
                    PlayerInventory stash = kvp.Value;

                    bool hasContents = false;
                    foreach (var drug in stash.GetAllDrugs()) { if (drug.Value.Quantity > 0) hasContents = true; }
                    if (stash.RawMaterials > 0) hasContents = true;

                    // Only save if it has contents AND we know where it is
                    if (hasContents && spawnedVehicles.ContainsKey(plate))
                    {
                        Vehicle veh = spawnedVehicles[plate];
                        if (veh != null && veh.Exists())
                        {
                            // Serialize Position, Model, Heading
                            string x = veh.Position.X.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            string y = veh.Position.Y.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            string z = veh.Position.Z.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            string posStr = $"{x},{y},{z}";
                            
                            string modelStr = veh.Model.Hash.ToString();
                            string headingStr = veh.Heading.ToString(System.Globalization.CultureInfo.InvariantCulture);

                            // Serialize Inventory (Plate;Model;Pos;Heading;RawMaterials;Drug1...|Drug2...)
                            string stashStr = stash.RawMaterials.ToString() + ";";
                            List<string> drugStrings = new List<string>();
                            foreach (var kvp2 in stash.GetAllDrugs())
                            {
                                if (kvp2.Value.Quantity > 0)
                                {
                                    drugStrings.Add($"{(int)kvp2.Value.Type}:{kvp2.Value.Quantity}:{kvp2.Value.Quality}");
                                }
                            }

                            if (drugStrings.Count > 0)
                            {
                                stashStr += string.Join("|", drugStrings);
                            }

                            lines.Add($"{plate};{modelStr};{posStr};{headingStr};{stashStr}");
                        }
                    }
                }
                // Overwrites the whole file each time, so stashes not tracked in spawnedVehicles
                // at save time are dropped from it; lines whose vehicle could not be spawned on
                // load are written back unchanged.
                System.IO.File.WriteAllLines(saveFile, lines);
            }
            catch (Exception ex)
            {
                // Any I/O failure is reported on screen instead of being thrown into the game
                // script.
                Notification.Show("~r~Error saving stashes: " + ex.Message);
            }
        }

        /// <summary>
        /// Each line is parsed in its own try block, so a malformed line is skipped without
        /// stopping the rest. Fewer than five fields, or a position without exactly three parts,
        /// also skips the line.
        /// </summary>
        public void LoadStashes()
        {
            try
            {
                if (!System.IO.File.Exists(saveFile)) return;

                string[] lines = System.IO.File.ReadAllLines(saveFile);
                foreach (var line in lines)
                {
                    try 
                    {
                        var parts = line.Split(';');
                        // Expecting at least: Plate, Model, Pos, Heading, RawMaterials
                        if (parts.Length < 5) continue;

                        string plate = parts[0].Trim();
                        // A non-numeric model hash throws here, and the per-line catch discards
                        // the line.
                        int modelHash = int.Parse(parts[1]);
                        
                        var posParts = parts[2].Split(',');
                        if (posParts.Length != 3) continue;
                        Vector3 pos = new Vector3(
                            float.Parse(posParts[0], System.Globalization.CultureInfo.InvariantCulture),
                            float.Parse(posParts[1], System.Globalization.CultureInfo.InvariantCulture),
                            float.Parse(posParts[2], System.Globalization.CultureInfo.InvariantCulture)
                        );
                        
                        float heading = float.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture);

                        // Find or Respawn Vehicle
                        Vehicle veh = null;

                        // 1. Try to find existing vehicle with this plate (if already loaded)
                        foreach (var v in World.GetAllVehicles())
                        {
                            // Matching on both model and trimmed plate reuses a vehicle that is
                            // still in the world instead of spawning a duplicate.
                            if (v.Model.Hash == modelHash && v.Mods.LicensePlate != null && v.Mods.LicensePlate.Trim() == plate)
                            {
                                veh = v;
                                break;
                            }
                        }

                        // 2. If not found, Spawn it
                        if (veh == null)
                        {
                            Model model = new Model(modelHash);
                            model.Request();
                            // Waits up to 1000 ms of game time for the model, yielding each frame
                            // so the game keeps running; if it still has not loaded, the line goes
                            // to unloadedLines.
                            int start = Game.GameTime;
                            while (!model.IsLoaded && Game.GameTime < start + 1000) Script.Yield();

                            if (model.IsLoaded)
                            {
                                veh = World.CreateVehicle(model, pos, heading);
                                model.MarkAsNoLongerNeeded(); // Standard practice
                            }
                        }

                        if (veh != null)
                        {
                            // The saved plate is applied again so that the new vehicle matches the
                            // dictionary key.
                            veh.Mods.LicensePlate = plate; // Ensure plate is set
                            veh.IsPersistent = true;

                            PlayerInventory stash = new PlayerInventory();
                            
                            // A bad raw-material field leaves RawMaterials at its default instead
                            // of rejecting the line.
                            if (int.TryParse(parts[4], out int raw)) stash.RawMaterials = raw;

                            // Field 5 is empty when the stash had no drugs, so it is only split
                            // when it has text; entries without exactly three colon-separated
                            // parts are skipped.
                            if (parts.Length > 5 && !string.IsNullOrWhiteSpace(parts[5]))
                            {
                                var drugItems = parts[5].Split('|');
                                foreach (var item in drugItems)
                                {
                                    if (!string.IsNullOrWhiteSpace(item))
                                    {
                                        var dParts = item.Split(':');
                                        if (dParts.Length == 3)
                                        {
                                            stash.AddDrug((DrugType)int.Parse(dParts[0]), int.Parse(dParts[1]), int.Parse(dParts[2]));
                                        }
                                    }
                                }
                            }

                            if (!vehicleStashes.ContainsKey(plate))
                            {
                                vehicleStashes.Add(plate, stash);
                            }
                            else
                            {
                                // A loaded stash replaces any in-memory inventory that already
                                // exists for the same plate.
                                vehicleStashes[plate] = stash;
                            }

                            // Restore State (Blip & Persistence)
                            UpdateVehicleState(veh);
                        }
                        else
                        {
                            unloadedLines.Add(line);
                        }
                    }
                    catch 
                    {
                        // Ignore specific line errors
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Saving must come first, because SaveStashes reads the dictionaries that are cleared
        /// afterwards.
        /// </summary>
        public void CleanUp()
        {
            SaveStashes();
            foreach (var b in stashBlips.Values)
            {
                if (b != null && b.Exists()) b.Delete();
            }
            stashBlips.Clear();
            spawnedVehicles.Clear();
            vehicleStashes.Clear();
        }

        // Helper to find vehicle closest to player (for "Secret Stash" logic)
        public Vehicle GetNearbyVehicle(Ped player)
        {
            Vehicle[] nearby = World.GetAllVehicles();
            Vehicle closest = null;
            float minDist = 4.0f;

            foreach (var v in nearby)
            {
                float dist = v.Position.DistanceTo(player.Position);
                if (dist < minDist)
                {
                    minDist = dist;
                    closest = v;
                }
            }
            return closest;
        }
    }
}
