/*
 * Each tick picks the nearest eligible pedestrian within 2.5 units of the player, marks it with a
 * cone above its head and shows a prompt. Pressing the context control then starts a trade, at
 * most once every 2 seconds. A trade attempt records the ped's handle with the time, so that ped
 * is skipped for about five minutes. It then makes the ped face the player and rolls against the
 * current turf's buyer chance, either opening the menu's trade screen or sending the ped away.
 * Handles older than five minutes are purged once a minute.
 */
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System.Drawing;

namespace DealerGTAV
{
    public class NPCDealer
    {
        private PlayerInventory inventory;
        private UIMenu uiMenu;
        private TerritoryManager territoryManager;
        private Ped currentTarget;
        private int nextInteractionTime;
        private Supplier supplier;
        private Dictionary<int, int> interactedPeds;
        private int nextCleanupTime;

        public NPCDealer(PlayerInventory inv, UIMenu menu, TerritoryManager territoryMgr, Supplier supplierInst)
        {
            inventory = inv;
            uiMenu = menu;
            territoryManager = territoryMgr;
            supplier = supplierInst;
            interactedPeds = new Dictionary<int, int>();
        }

        public void Process()
        {
            // Cleanup PedHandle dictionary over time
            if (Game.GameTime > nextCleanupTime)
            {
                List<int> toRemove = new List<int>();
                foreach (var entry in interactedPeds)
                {
                    // 300000 ms is five minutes since the trade attempt.
                    if (Game.GameTime > entry.Value + 300000) // 5 mins
                    {
                        toRemove.Add(entry.Key);
                    }
                }
                foreach (int key in toRemove) interactedPeds.Remove(key);
                nextCleanupTime = Game.GameTime + 60000;
            }

            Ped playerPed = Game.Player.Character;

            Ped[] nearbyPeds = World.GetNearbyPeds(playerPed, 2.5f); 

            currentTarget = null;
            // Starting at the search radius means only peds strictly closer than 2.5 units can be
            // picked.
            float closestDist = 2.5f;

            foreach (Ped ped in nearbyPeds)
            {
                // Peds approached within the cleanup window are ignored, whether they bought or
                // refused.
                if (interactedPeds.ContainsKey(ped.Handle)) continue;
                if (ped == playerPed) continue;
                if (supplier != null && ped == supplier.SupplierPed) continue; // Skip the supplier

                // Peds that are not human, dead, in a vehicle or fleeing are not offered a trade.
                if (ped.IsHuman && !ped.IsDead && !ped.IsInVehicle() && !ped.IsFleeing)
                {
                    float dist = Vector3.Distance(playerPed.Position, ped.Position);
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        currentTarget = ped;
                    }
                }
            }

            if (currentTarget != null)
            {
                // Both controls are disabled for this frame so the same key press doesn't also
                // trigger the game's own talk or context action.
                Game.DisableControlThisFrame(GTA.Control.Talk); 
                Game.DisableControlThisFrame(GTA.Control.Context);
                GTA.UI.Screen.ShowHelpTextThisFrame("Press ~INPUT_CONTEXT~ to talk to stranger.");
                
                var headPos = currentTarget.Bones[GTA.Bone.SkelHead].Position;
                World.DrawMarker(MarkerType.UpsideDownCone, 
                    headPos + new Vector3(0, 0, 0.4f), 
                    Vector3.Zero, Vector3.Zero, new Vector3(0.2f, 0.2f, 0.2f), 
                    System.Drawing.Color.FromArgb(200, 100, 255, 100));

                // The 2-second cooldown keeps one press from starting trades on consecutive
                // targets.
                if (Game.IsControlJustPressed(GTA.Control.Context) && Game.GameTime > nextInteractionTime)
                {
                    InitiateTrade(currentTarget, playerPed);
                    nextInteractionTime = Game.GameTime + 2000;
                }
            }
        }

        /// <summary>
        /// Returns true within 30 units of any of four fixed points, or when the player is in an
        /// interior and below Z = -20.
        /// </summary>
        private bool IsPlayerInAnyClub(Ped playerPed)
        {
            Vector3 pos = playerPed.Position;
            // Check specific known clubs
            if (pos.DistanceTo(new Vector3(129.5f, -1299f, 29.5f)) < 30f) return true; // La Fuente Blanca
            if (pos.DistanceTo(new Vector3(-1381f, -247f, 43f)) < 30f) return true;    // Avast Bro
            if (pos.DistanceTo(new Vector3(-564f, 275f, 83f)) < 30f) return true;      // Vanilla Unicorn
            if (pos.DistanceTo(new Vector3(-430f, 261f, 83f)) < 30f) return true;      // Chateau

            // Fallback: If indoors and low altitude, treat it as a club to prevent NPCs from TPing to the roof.
            int interiorId = Function.Call<int>(Hash.GET_INTERIOR_FROM_ENTITY, playerPed);
            // An interior id of 0 means the player is not inside any interior.
            if (interiorId != 0 && pos.Z < -20f) return true; 

            return false;
        }

        private void InitiateTrade(Ped ped, Ped playerPed)
        {
            // The handle is recorded before the buyer roll, so both accepted and refused peds are
            // skipped until the cleanup removes them.
            interactedPeds[ped.Handle] = Game.GameTime;

            // NPC stops to look at player
            ped.BlockPermanentEvents = true;

            // Only outside those areas are the ped's tasks cleared and the ped held still; inside
            // them its current tasks keep running.
            if (!IsPlayerInAnyClub(playerPed))
            {
                ped.Task.ClearAllImmediately();
                ped.Task.StandStill(100000); 
            }

            ped.Task.LookAt(playerPed, 100000);
            playerPed.Task.LookAt(ped, 100000);

            Turf curr = territoryManager.GetCurrentTurf(playerPed.Position);
            // A position outside every turf falls back to a 30% chance.
            int buyerChance = curr != null ? curr.BuyerChance : 30;

            // Next(100) returns 0 to 99, so a chance of 30 succeeds on 30 of 100 values; 100 or
            // more always succeeds, and 0 never does.
            if (DealerMain.GlobalRandom.Next(100) < buyerChance)
            {
                if (curr != null)
                {
                     GTA.UI.Notification.Show($"~g~Zone: {curr.Name} (Demand: {buyerChance}%)");
                }
                uiMenu.OpenTradeMenu(ped);
            }
            else
            {
                GTA.UI.Notification.Show("~w~Stranger: Sorry man, I don't do that stuff.");
                playerPed.Task.ClearLookAt();
                // On refusal the ped is released to react to events again and wanders off. On the
                // buy path it stays blocked and standing, and what happens next is left to the
                // trade menu.
                ped.BlockPermanentEvents = false; 
                ped.Task.WanderAround();
            }
        }
    }
}
