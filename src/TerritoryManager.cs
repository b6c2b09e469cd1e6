/*
 * Picks 5 of 13 fixed map locations as active drug zones and gives each a random radius, buyer
 * chance and colour. Each zone is drawn as a translucent radius blip. Process must be called
 * regularly: it rotates the zones when the in-game day of the month or the 6-hour shift changes,
 * and announces the new shift. GetCurrentTurf reports which active zone, if any, contains a
 * position.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace DealerGTAV
{
    public class Turf
    {
        public string Name { get; set; }
        public Vector3 Position { get; set; }
        public float Radius { get; set; }
        public BlipColor Color { get; set; }
        /// <summary>
        /// Higher values come with red zones and lower values with green ones; see RotateTurfs.
        /// </summary>
        public int BuyerChance { get; set; } // 0-100
        public Blip MapBlip { get; set; }

        public Turf(string name, Vector3 pos, float radius, BlipColor color, int chance)
        {
            Name = name;
            Position = pos;
            Radius = radius;
            Color = color;
            BuyerChance = chance;
        }
    }

    public class LocationDef
    {
        public string Name { get; set; }
        public Vector3 Position { get; set; }
        public LocationDef(string name, Vector3 pos)
        {
            Name = name;
            Position = pos;
        }
    }

    public class TerritoryManager
    {
        private List<LocationDef> allLocations;
        private List<Turf> activeTurfs;
        /// <summary>
        /// Both trackers start at -1 so the first Process call only records the current time and
        /// does not rotate the zones set up by the constructor.
        /// </summary>
        private int lastUpdateDay = -1;

        private int lastPeriod = -1;

        public TerritoryManager()
        {
            activeTurfs = new List<Turf>();
            allLocations = new List<LocationDef>
            {
                new LocationDef("Davis / Grove St", new Vector3(105, -1935, 20)),
                new LocationDef("Vespucci Beach", new Vector3(-1050, -1450, 4)),
                new LocationDef("Vinewood Blvd", new Vector3(250, 150, 100)),
                new LocationDef("Legion Square", new Vector3(150, -950, 30)),
                new LocationDef("Sandy Shores", new Vector3(1800, 3600, 34)),
                new LocationDef("Paleto Bay", new Vector3(100, 6400, 31)),
                new LocationDef("Grapeseed", new Vector3(2100, 4800, 41)),
                new LocationDef("Mirror Park", new Vector3(1100, -400, 67)),
                new LocationDef("Chumash", new Vector3(-3100, 1100, 20)),
                new LocationDef("Harmony", new Vector3(500, 2700, 42)),
                new LocationDef("Cypress Flats", new Vector3(1000, -2400, 28)),
                new LocationDef("Del Perro Pier", new Vector3(-1600, -1000, 13)),
                new LocationDef("Richman", new Vector3(-1300, 100, 50))
            };

            RotateTurfs();
        }

        public void Process()
        {
            int currentDay = Function.Call<int>(Hash.GET_CLOCK_DAY_OF_MONTH);
            int hour = Function.Call<int>(Hash.GET_CLOCK_HOURS);
            // Integer division splits the 24-hour day into four shifts. Example: hour 13 gives
            // 13/6 = 2, the afternoon shift.
            int currentPeriod = hour / 6; // 0=night, 1=morning, 2=afternoon, 3=evening

            // Rotate both daily and every 6-hour shift
            if (lastUpdateDay != -1 && (currentDay != lastUpdateDay || currentPeriod != lastPeriod))
            {
                RotateTurfs();
                string shift = currentPeriod == 0 ? "Night" : currentPeriod == 1 ? "Morning" : currentPeriod == 2 ? "Afternoon" : currentPeriod == 3 ? "Evening" : "Night";
                Notification.Show($"~y~{shift} Shift: ~w~New drug hotspots are active on the map.");
            }
            lastUpdateDay = currentDay;
            lastPeriod = currentPeriod;
        }

        /// <summary>
        /// Old blips and zones are cleared first so zones do not build up between rotations.
        /// </summary>
        private void RotateTurfs()
        {
            CleanUp();
            
            List<LocationDef> available = new List<LocationDef>(allLocations);
            Random rand = DealerMain.GlobalRandom;

            // Fisher–Yates shuffle: each position swaps with a random one at or after it, so every
            // order is equally likely and the first five form a random pick without repeats.
            for (int i = 0; i < available.Count; i++)
            {
                int j = i + rand.Next(available.Count - i);
                var temp = available[j];
                available[j] = available[i];
                available[i] = temp;
            }

            for (int i = 0; i < 5 && i < available.Count; i++)
            {
                LocationDef selected = available[i];
                // The roll splits the zones into three market tiers: 0–29 is red with a chance of
                // 70–94, 30–69 is yellow with 40–59, and 70–99 is green with 20–34.
                int marketRoll = rand.Next(100);
                int chance;
                BlipColor color;
                // Radius ranges from 250 to 399 metres.
                float radius = 250.0f + rand.Next(0, 150); 

                if (marketRoll < 30)
                {
                    chance = rand.Next(70, 95);
                    color = BlipColor.Red; 
                }
                else if (marketRoll < 70)
                {
                    chance = rand.Next(40, 60);
                    color = BlipColor.Yellow; 
                }
                else
                {
                    chance = rand.Next(20, 35);
                    color = BlipColor.Green;
                }

                Turf newTurf = new Turf(selected.Name, selected.Position, radius, color, chance);
                activeTurfs.Add(newTurf);
            }

            CreateBlips();
        }

        private void CreateBlips()
        {
            foreach (var t in activeTurfs)
            {
                t.MapBlip = World.CreateBlip(t.Position, t.Radius);
                t.MapBlip.Color = t.Color;
                // A partly transparent fill lets the map stay visible under overlapping zones.
                t.MapBlip.Alpha = 110; 
                t.MapBlip.Name = "Drug Zone: " + t.Name;
            }
        }

        /// <summary>
        /// Zones are checked in list order and the first one that contains the position is
        /// returned, so where zones overlap the one picked earlier wins; null means the position is
        /// outside every zone.
        /// </summary>
        public Turf GetCurrentTurf(Vector3 position)
        {
            foreach (var t in activeTurfs)
            {
                if (position.DistanceTo(t.Position) <= t.Radius)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// Also called from RotateTurfs, so it must leave the list empty and ready to be filled
        /// again.
        /// </summary>
        public void CleanUp()
        {
            foreach (var t in activeTurfs)
            {
                if (t.MapBlip != null && t.MapBlip.Exists()) t.MapBlip.Delete();
            }
            activeTurfs.Clear();
        }
    }
}
