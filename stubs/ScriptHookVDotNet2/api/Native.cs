// Stand-in for ScriptHookVDotNet v2 (GTA V script host API): GTA.Native natives. Every call is recorded;
// the natives whose answers the mods read answer from the stand-in world.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GTA.Native
{
    public enum Hash : ulong
    {
        SET_PED_DIES_WHEN_INJURED = 0x5BA7919BED300023,
        SET_NEW_WAYPOINT = 1,
        GET_INTERIOR_AT_COORDS,
        IS_VALID_INTERIOR,
        HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY,
        PLAY_SOUND_FRONTEND,
        SET_PED_COMBAT_ATTRIBUTES,
        SET_PED_COMBAT_ABILITY,
        SET_PED_COMBAT_RANGE,
        GET_PLAYER_GROUP,
        SET_GROUP_SEPARATION_RANGE,
        SET_GROUP_FORMATION,
        SET_PED_AS_GROUP_MEMBER,
        SET_PED_NEVER_LEAVES_GROUP,
        TASK_VEHICLE_FOLLOW,
    }

    public class InputArgument
    {
        public object Value { get; }
        public InputArgument(object value) { Value = value; }
        public static implicit operator InputArgument(bool value) { return new InputArgument(value); }
        public static implicit operator InputArgument(int value) { return new InputArgument(value); }
        public static implicit operator InputArgument(float value) { return new InputArgument(value); }
        public static implicit operator InputArgument(string value) { return new InputArgument(value); }
        public override string ToString() { return Convert.ToString(Value, CultureInfo.InvariantCulture); }
    }

    public static class Function
    {
        /// <summary>Every native called, as "NAME(arg, ...)", for the host to inspect.</summary>
        public static readonly List<string> Calls = new List<string>();

        internal static void Record(string name, params object[] args)
        {
            Calls.Add(name + "(" + string.Join(", ", args) + ")");
        }

        static object Invoke(Hash hash, InputArgument[] arguments)
        {
            Record(Enum.IsDefined(typeof(Hash), hash) ? hash.ToString() : "0x" + ((ulong)hash).ToString("X16"), arguments);
            object[] a = Array.ConvertAll(arguments, x => x.Value);
            switch (hash)
            {
                case Hash.GET_INTERIOR_AT_COORDS: return 0;         // the plain world has no interiors
                case Hash.IS_VALID_INTERIOR: return false;
                case Hash.GET_PLAYER_GROUP: return World.PlayerGroup;
                case Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY:
                    Entity e = World.Entities.FirstOrDefault(x => x.Handle == (int)a[0]);
                    return e != null && e.LastDamagedBy != null && e.LastDamagedBy.Handle == (int)a[1];
                // Any native not listed here does nothing and gives null, so Call<T> yields
                // default(T), such as 0, false or null; in ScriptHookVDotNet the native runs in
                // the game and its real result comes back.
                default: return null;
            }
        }

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object r = Invoke(hash, arguments);
            return r == null ? default(T) : (T)r;
        }

        public static void Call(Hash hash, params InputArgument[] arguments) { Invoke(hash, arguments); }
    }
}
