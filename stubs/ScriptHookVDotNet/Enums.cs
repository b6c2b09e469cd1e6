// Part of the script host stand-in (see Script.cs): the game's enumerations that the mod names.
using System;

namespace GTA
{
    /// <summary>
    /// The sprites here take the values 0 and 1, not the game's sprite numbers, so casts to int
    /// differ.
    /// </summary>
    public enum BlipSprite
    {
        PersonalVehicleCar,
        Weed
    }

    public enum BlipColor
    {
        Red = 1,
        Green = 2,
        Blue = 3,
        Yellow = 5
    }

    public enum MarkerType
    {
        UpsideDownCone,
        VerticalCylinder,
        ChevronUpx1
    }

    public enum VehicleSeat
    {
        None = -3,
        Driver = -1,
        Passenger = 0,
        LeftRear = 1,
        RightRear = 2
    }

    public enum EnterVehicleFlags
    {
        None = 0
    }

    public enum LeaveVehicleFlags
    {
        None = 0
    }

    [Flags]
    public enum AnimationFlags
    {
        Loop = 1,
        UpperBodyOnly = 16,
        AllowRotation = 32
    }

    public enum VehicleDoorIndex
    {
        Trunk
    }

    public enum WeaponHash
    {
        AssaultRifle
    }

    public enum Bone
    {
        SkelHead
    }
}
