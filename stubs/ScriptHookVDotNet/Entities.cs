// Part of the script host stand-in (see Script.cs): entities and blips. Each entity is one object
// for its life, so entities compare by reference; there is no damage or physics, so nothing dies
// and vehicles only move when placed.
using System;
using System.Collections.Generic;
using GTA.Math;

namespace GTA
{
    public abstract class Entity
    {
        private Vector3 position;
        private bool exists = true;
        private Blip blip;

        internal Entity(Model model, Vector3 position, float heading)
        {
            Handle = World.NextHandle();
            Model = model;
            this.position = position;
            Heading = heading;
        }

        public int Handle { get; }

        public Model Model { get; }

        public virtual Vector3 Position
        {
            get => position;
            set => position = value;
        }

        /// <summary>
        /// Degrees turned left from north (+Y).
        /// </summary>
        public float Heading { get; set; }

        public bool IsPersistent { get; set; }

        public bool IsDead => false;

        public Blip AttachedBlip => blip != null && blip.Exists() ? blip : null;

        public bool Exists()
        {
            return exists;
        }

        public virtual void Delete()
        {
            if (!exists) return;
            exists = false;
            AttachedBlip?.Delete();
            World.Remove(this);
        }

        public void MarkAsNoLongerNeeded()
        {
            IsPersistent = false;
        }

        public Blip AddBlip()
        {
            blip = World.Add(new Blip(Vector3.Zero, 0f, this));
            return blip;
        }

        /// <summary>
        /// X is to the right, Y to the front and Z up, turned by the heading.
        /// </summary>
        public Vector3 GetOffsetPosition(Vector3 offset)
        {
            double rad = Heading * System.Math.PI / 180.0;
            float cos = (float)System.Math.Cos(rad), sin = (float)System.Math.Sin(rad);
            return Position + new Vector3(offset.X * cos - offset.Y * sin, offset.X * sin + offset.Y * cos, offset.Z);
        }
    }

    public sealed class Prop : Entity
    {
        internal Prop(Model model, Vector3 position) : base(model, position, 0f)
        {
        }
    }

    public sealed class Ped : Entity
    {
        internal Ped(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
            Task = new TaskInvoker(this);
            Bones = new PedBoneCollection(this);
            Weapons = new WeaponCollection();
        }

        public TaskInvoker Task { get; }

        public PedBoneCollection Bones { get; }

        public WeaponCollection Weapons { get; }

        public bool BlockPermanentEvents { get; set; }

        public bool IsHuman => true;

        public bool IsFleeing { get; internal set; }

        public Vehicle CurrentVehicle { get; internal set; }

        /// <summary>
        /// A seated ped is where its vehicle is; placing it elsewhere takes it out.
        /// </summary>
        public override Vector3 Position
        {
            get => CurrentVehicle != null ? CurrentVehicle.Position : base.Position;
            set
            {
                CurrentVehicle?.Unseat(this);
                base.Position = value;
            }
        }

        public bool IsInVehicle()
        {
            return CurrentVehicle != null;
        }

        public bool IsInVehicle(Vehicle vehicle)
        {
            return vehicle != null && CurrentVehicle == vehicle;
        }

        public override void Delete()
        {
            CurrentVehicle?.Unseat(this);
            base.Delete();
        }
    }

    public sealed class Vehicle : Entity
    {
        private readonly Dictionary<VehicleSeat, Ped> occupants = new Dictionary<VehicleSeat, Ped>();

        internal Vehicle(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
            Doors = new VehicleDoorCollection();
            Mods = new VehicleModCollection();
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            char[] plate = new char[8];
            for (int i = 0; i < plate.Length; i++) plate[i] = chars[World.Random.Next(chars.Length)];
            Mods.LicensePlate = new string(plate);
        }

        public VehicleDoorCollection Doors { get; }

        public VehicleModCollection Mods { get; }

        public float Speed => 0f;

        /// <summary>
        /// The display name of the model, or "CARNOTFOUND" for a model without one.
        /// </summary>
        public string LocalizedName => Enum.IsDefined(typeof(VehicleHash), unchecked((VehicleHash)Model.Hash))
            ? unchecked((VehicleHash)Model.Hash).ToString() : "CARNOTFOUND";

        /// <summary>
        /// Every vehicle here has a driver seat and three passenger seats.
        /// </summary>
        public bool IsSeatFree(VehicleSeat seat)
        {
            return seat >= VehicleSeat.Driver && seat <= VehicleSeat.RightRear && !occupants.ContainsKey(seat);
        }

        internal bool Seat(Ped ped, VehicleSeat seat)
        {
            if (!IsSeatFree(seat)) return false;
            ped.CurrentVehicle?.Unseat(ped);
            occupants[seat] = ped;
            ped.CurrentVehicle = this;
            return true;
        }

        /// <summary>
        /// Puts the ped down beside the vehicle, on the side of its seat.
        /// </summary>
        internal void Unseat(Ped ped)
        {
            foreach (var entry in occupants)
            {
                if (entry.Value != ped) continue;
                occupants.Remove(entry.Key);
                ped.CurrentVehicle = null;
                bool left = entry.Key == VehicleSeat.Driver || entry.Key == VehicleSeat.LeftRear;
                ped.Position = GetOffsetPosition(new Vector3(left ? -1.5f : 1.5f, 0f, 0f));
                return;
            }
        }

        public override void Delete()
        {
            foreach (Ped ped in new List<Ped>(occupants.Values)) Unseat(ped);
            base.Delete();
        }
    }

    public sealed class Blip
    {
        private Vector3 position;
        private bool exists = true;

        internal Blip(Vector3 position, float radius, Entity entity)
        {
            this.position = position;
            Radius = radius;
            Entity = entity;
        }

        /// <summary>
        /// The entity the blip follows, or null for a blip at fixed coordinates.
        /// </summary>
        internal Entity Entity { get; }

        /// <summary>
        /// Radius in metres of an area blip; 0 for a point.
        /// </summary>
        internal float Radius { get; }

        public BlipSprite Sprite { get; set; }

        public BlipColor Color { get; set; }

        public string Name { get; set; } = "";

        public int Alpha { get; set; } = 255;

        public bool ShowRoute { get; set; }

        public bool IsShortRange { get; set; }

        public Vector3 Position
        {
            get => Entity != null ? Entity.Position : position;
            set => position = value;
        }

        public bool Exists()
        {
            return exists;
        }

        public void Delete()
        {
            exists = false;
            World.Remove(this);
        }
    }

    public sealed class TaskInvoker
    {
        private readonly Ped ped;

        internal TaskInvoker(Ped ped)
        {
            this.ped = ped;
        }

        public void ClearAll()
        {
            ped.IsFleeing = false;
        }

        public void ClearAllImmediately()
        {
            ped.IsFleeing = false;
        }

        public void StandStill(int duration)
        {
            ped.IsFleeing = false;
        }

        public void WanderAround()
        {
            ped.IsFleeing = false;
        }

        public void FleeFrom(Ped other)
        {
            ped.IsFleeing = true;
        }

        public void LookAt(Ped other, int duration)
        {
        }

        public void ClearLookAt()
        {
        }

        public void PlayAnimation(string animDict, string animName, float blendInSpeed, float blendOutSpeed, int duration, AnimationFlags flags, float playbackRate)
        {
        }

        public void EnterVehicle(Vehicle vehicle, VehicleSeat seat, int timeout, float speed, EnterVehicleFlags flags)
        {
            ped.IsFleeing = false;
            vehicle.Seat(ped, seat);
        }

        public void LeaveVehicle(LeaveVehicleFlags flags)
        {
            ped.CurrentVehicle?.Unseat(ped);
        }
    }

    /// <summary>
    /// The head, the only bone Bone names, 0.65 m above the ped's origin.
    /// </summary>
    public sealed class PedBone
    {
        private readonly Ped ped;

        internal PedBone(Ped ped)
        {
            this.ped = ped;
        }

        public Vector3 Position => ped.Position + new Vector3(0f, 0f, 0.65f);
    }

    public sealed class PedBoneCollection
    {
        private readonly Ped ped;

        internal PedBoneCollection(Ped ped)
        {
            this.ped = ped;
        }

        public PedBone this[Bone bone] => new PedBone(ped);
    }

    /// <summary>
    /// Weapons are not modelled: nothing here fires them.
    /// </summary>
    public sealed class WeaponCollection
    {
        public void Give(WeaponHash weapon, int ammoCount, bool equipNow, bool isAmmoLoaded)
        {
        }
    }

    /// <summary>
    /// Doors are not modelled: opening or closing one changes nothing here.
    /// </summary>
    public sealed class VehicleDoor
    {
        public void Open(bool loose, bool instantly)
        {
        }

        public void Close(bool instantly)
        {
        }
    }

    /// <summary>
    /// Every vehicle here has all the doors VehicleDoorIndex names.
    /// </summary>
    public sealed class VehicleDoorCollection
    {
        public bool Contains(VehicleDoorIndex index)
        {
            return Enum.IsDefined(typeof(VehicleDoorIndex), index);
        }

        public VehicleDoor this[VehicleDoorIndex index] => new VehicleDoor();
    }

    public sealed class VehicleModCollection
    {
        public string LicensePlate { get; set; }
    }
}
