// Part of the script host stand-in (see Script.cs): the in-memory world and its clock. There is no
// terrain, road network or renderer: ground height reads 0, street lookups find nothing and markers
// are not drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA.Math;

namespace GTA
{
    public static class World
    {
        /// <summary>
        /// Where the player's ped stands when the world starts.
        /// </summary>
        internal static readonly Vector3 PlayerStart = new Vector3(0f, 0f, 70f);

        /// <summary>
        /// In-game date and time when the world starts.
        /// </summary>
        internal static readonly DateTime ClockStart = new DateTime(2026, 1, 1, 12, 0, 0);

        /// <summary>
        /// Milliseconds of game time per in-game minute.
        /// </summary>
        private const int MillisecondsPerGameMinute = 2000;

        private static readonly List<Entity> entities = new List<Entity>();
        private static readonly List<Blip> blips = new List<Blip>();
        private static int lastHandle;
        private static DateTime clock;
        private static int clockRemainder;

        internal static Vector3? Waypoint;
        internal static Random Random = new Random();

        public static DateTime CurrentDate
        {
            get => clock;
            set => clock = value;
        }

        /// <summary>
        /// Sets the hours, minutes and seconds only: whole days in the value are dropped and the
        /// date stays.
        /// </summary>
        public static TimeSpan CurrentTimeOfDay
        {
            get => clock.TimeOfDay;
            set => clock = clock.Date + new TimeSpan(value.Hours, value.Minutes, value.Seconds);
        }

        public static Vector3 WaypointPosition => Waypoint ?? Vector3.Zero;

        public static float GetDistance(Vector3 origin, Vector3 destination)
        {
            return origin.DistanceTo(destination);
        }

        public static Blip CreateBlip(Vector3 position)
        {
            return CreateBlip(position, 0f);
        }

        public static Blip CreateBlip(Vector3 position, float radius)
        {
            return Add(new Blip(position, radius, null));
        }

        public static Ped CreatePed(Model model, Vector3 position, float heading = 0f)
        {
            return model.IsValid ? Add(new Ped(model, position, heading)) : null;
        }

        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading = 0f)
        {
            return model.IsValid ? Add(new Vehicle(model, position, heading)) : null;
        }

        public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround)
        {
            return model.IsValid ? Add(new Prop(model, position)) : null;
        }

        /// <summary>
        /// Peds within the radius of the given ped, the ped itself left out.
        /// </summary>
        public static Ped[] GetNearbyPeds(Ped ped, float radius)
        {
            return entities.OfType<Ped>().Where(p => p != ped && p.Position.DistanceTo(ped.Position) <= radius).ToArray();
        }

        public static Vehicle[] GetAllVehicles()
        {
            return entities.OfType<Vehicle>().ToArray();
        }

        public static float GetGroundHeight(Vector2 position)
        {
            return 0f;
        }

        public static void DrawMarker(MarkerType type, Vector3 pos, Vector3 dir, Vector3 rot, Vector3 scale, Color color)
        {
        }

        public static Vector3 GetNextPositionOnStreet(Vector3 position)
        {
            return Vector3.Zero;
        }

        public static Vector3 GetNextPositionOnSidewalk(Vector3 position)
        {
            return Vector3.Zero;
        }

        internal static IEnumerable<Blip> Blips => blips;

        /// <summary>
        /// Empties the world and puts the player back at the start, with the clock at ClockStart.
        /// </summary>
        internal static void Reset()
        {
            entities.Clear();
            blips.Clear();
            lastHandle = 0;
            clock = ClockStart;
            clockRemainder = 0;
            Waypoint = null;
            Game.Reset(Add(new Ped(new Model("player_zero"), PlayerStart, 0f)));
            GTA.UI.Notification.Log.Clear();
            GTA.UI.Screen.Reset();
        }

        internal static void AdvanceClock(int milliseconds)
        {
            clockRemainder += milliseconds;
            clock = clock.AddMinutes(clockRemainder / MillisecondsPerGameMinute);
            clockRemainder %= MillisecondsPerGameMinute;
        }

        internal static int NextHandle()
        {
            return ++lastHandle;
        }

        internal static Blip Add(Blip blip)
        {
            blips.Add(blip);
            return blip;
        }

        internal static void Remove(Blip blip)
        {
            blips.Remove(blip);
        }

        private static T Add<T>(T entity) where T : Entity
        {
            entities.Add(entity);
            return entity;
        }

        internal static void Remove(Entity entity)
        {
            entities.Remove(entity);
        }
    }
}
