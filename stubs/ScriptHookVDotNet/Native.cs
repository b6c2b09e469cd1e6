// Part of the script host stand-in (see Script.cs): the native functions the mod calls, answered
// from the in-memory world. The world has no interiors and no ground to place objects on.
using System;
using System.Collections.Generic;

namespace GTA.Native
{
    public enum Hash
    {
        GET_CLOCK_HOURS,
        GET_CLOCK_DAY_OF_MONTH,
        GET_INTERIOR_FROM_ENTITY,
        HAS_ANIM_DICT_LOADED,
        IS_PLAYER_BEING_ARRESTED,
        PLACE_OBJECT_ON_GROUND_PROPERLY,
        REQUEST_ANIM_DICT
    }

    public sealed class InputArgument
    {
        internal InputArgument(object value)
        {
            Value = value;
        }

        internal object Value { get; }

        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(string value) => new InputArgument(value);
        public static implicit operator InputArgument(Entity value) => new InputArgument(value);
        public static implicit operator InputArgument(Player value) => new InputArgument(value);
    }

    public static class Function
    {
        private static readonly HashSet<string> animDicts = new HashSet<string>();

        public static void Call(Hash hash, params InputArgument[] arguments)
        {
            Invoke(hash, arguments);
        }

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            return (T)Convert.ChangeType(Invoke(hash, arguments), typeof(T));
        }

        private static object Invoke(Hash hash, InputArgument[] arguments)
        {
            switch (hash)
            {
                case Hash.GET_CLOCK_HOURS:
                    return World.CurrentDate.Hour;
                case Hash.GET_CLOCK_DAY_OF_MONTH:
                    return World.CurrentDate.Day;
                case Hash.GET_INTERIOR_FROM_ENTITY:
                    return 0;
                // The dictionary counts as loaded as soon as it is requested, where the game
                // streams it in over later frames.
                case Hash.REQUEST_ANIM_DICT:
                    animDicts.Add((string)arguments[0].Value);
                    return null;
                case Hash.HAS_ANIM_DICT_LOADED:
                    return animDicts.Contains((string)arguments[0].Value);
                case Hash.IS_PLAYER_BEING_ARRESTED:
                    return ((Player)arguments[0].Value).IsBeingArrested;
                // With no ground, placement always fails here and the object stays where it is.
                case Hash.PLACE_OBJECT_ON_GROUND_PROPERLY:
                    return false;
                default:
                    throw new NotSupportedException(hash.ToString());
            }
        }
    }
}
