// Stand-in for ScriptHookVDotNet v3 (GTA V script host API): GTA.Native natives, answered by the handlers in World.Natives.
using System;

namespace GTA.Native
{
    public enum Hash : ulong
    {
        // Numbered by the stand-in: only their names matter to it.
        ACTIVATE_PHYSICS, ADD_EXPLOSION, CLEAR_PED_TASKS_IMMEDIATELY, CLEAR_RESTART_COORD_OVERRIDE, CONTROL_LANDING_GEAR,
        DOES_ENTITY_EXIST, DOES_EXTRA_EXIST, DRAW_MARKER, FREEZE_ENTITY_POSITION, GET_ENTITY_HEIGHT_ABOVE_GROUND,
        GET_ENTITY_PITCH, GET_ENTITY_SPEED, GET_INTERIOR_AT_COORDS, GET_IS_LOADING_SCREEN_ACTIVE,
        GET_MISSION_FLAG, GET_MODEL_DIMENSIONS, GET_NUM_VEHICLE_MODS, GET_VEHICLE_CLASS_FROM_NAME, GET_VEHICLE_LIVERY_COUNT,
        GET_WATER_HEIGHT_NO_WAVES, HAS_ANIM_SET_LOADED, HAS_COLLISION_LOADED_AROUND_ENTITY, HAS_ENTITY_COLLIDED_WITH_ANYTHING,
        HAS_NAMED_PTFX_ASSET_LOADED, IS_CUTSCENE_PLAYING, IS_ENTITY_A_MISSION_ENTITY, IS_PAUSE_MENU_ACTIVE, IS_PED_A_PLAYER,
        IS_PED_HUMAN, IS_PLAYER_BEING_ARRESTED, IS_PLAYER_CONTROL_ON, IS_PLAYER_SWITCH_IN_PROGRESS, IS_SCREEN_FADED_IN,
        IS_THIS_MODEL_A_BIKE, IS_THIS_MODEL_A_CAR, IS_THIS_MODEL_A_QUADBIKE, PLACE_OBJECT_ON_GROUND_PROPERLY,
        POP_OUT_VEHICLE_WINDSCREEN, REMOVE_ANIM_SET, REMOVE_NAMED_PTFX_ASSET, REQUEST_ANIM_SET, REQUEST_COLLISION_AT_COORD,
        REQUEST_NAMED_PTFX_ASSET, RESET_PED_MOVEMENT_CLIPSET, SET_ENTITY_COLLISION, SET_ENTITY_COORDS,
        SET_ENTITY_COORDS_NO_OFFSET, SET_ENTITY_DYNAMIC, SET_ENTITY_HAS_GRAVITY, SET_ENTITY_LOD_DIST, SET_ENTITY_ROTATION,
        SET_ENTITY_VELOCITY, SET_HELI_BLADES_FULL_SPEED, SET_PARTICLE_FX_NON_LOOPED_COLOUR, SET_PED_IS_DRUNK,
        SET_PED_MOVEMENT_CLIPSET, SET_PED_TO_RAGDOLL, SET_PLAYER_INVINCIBLE, SET_RESTART_COORD_OVERRIDE, SET_SUPER_JUMP_THIS_FRAME, SET_TIME_SCALE,
        SET_VEHICLE_BODY_HEALTH, SET_VEHICLE_COLOURS, SET_VEHICLE_DAMAGE, SET_VEHICLE_DOOR_BROKEN, SET_VEHICLE_ENGINE_HEALTH,
        SET_VEHICLE_ENGINE_ON, SET_VEHICLE_EXPLODES_ON_HIGH_EXPLOSION_DAMAGE, SET_VEHICLE_EXTRA, SET_VEHICLE_EXTRA_COLOURS,
        SET_VEHICLE_FORWARD_SPEED, SET_VEHICLE_LIGHTS, SET_VEHICLE_LIVERY, SET_VEHICLE_MOD, SET_VEHICLE_MOD_KIT,
        SET_VEHICLE_PETROL_TANK_HEALTH, SET_VEHICLE_TYRE_BURST, SET_VEHICLE_UNDRIVEABLE, SHAKE_GAMEPLAY_CAM, SMASH_VEHICLE_WINDOW,
        START_PARTICLE_FX_NON_LOOPED_AT_COORD, STOP_GAMEPLAY_CAM_SHAKING, TASK_LEAVE_ANY_VEHICLE, TASK_WANDER_STANDARD,
        USE_PARTICLE_FX_ASSET, _HAS_VEHICLE_ROCKET_BOOST, _SET_VEHICLE_ROCKET_BOOST_ACTIVE,
        // Peds' combat and tasks (the attacker and gang commands).
        IS_PED_IN_COMBAT, SET_PED_COMBAT_ATTRIBUTES, TASK_COMBAT_PED, TASK_DRIVE_BY, TASK_FOLLOW_TO_OFFSET_OF_ENTITY,
        TASK_PUT_PED_DIRECTLY_INTO_MELEE, TASK_VEHICLE_CHASE,
        IS_PROJECTILE_TYPE_WITHIN_DISTANCE = 0x34318593248C8FB2,
        GET_PROJECTILE_OF_PROJECTILE_TYPE_WITHIN_DISTANCE = 0x82FDE6A57EE4EE44,
        IS_EXPLOSION_IN_SPHERE = 0xAB0F816885B0E483,
    }

    public class InputArgument
    {
        /// <summary>The value as the script passed it; an entity is passed as its handle, as the host does.</summary>
        public object Value { get; }
        public InputArgument(object value) { Value = value; }
        public static implicit operator InputArgument(bool value) { return new InputArgument(value); }
        public static implicit operator InputArgument(int value) { return new InputArgument(value); }
        public static implicit operator InputArgument(float value) { return new InputArgument(value); }
        public static implicit operator InputArgument(string value) { return new InputArgument(value); }
        public static implicit operator InputArgument(Enum value) { return new InputArgument(value); }
        public static implicit operator InputArgument(OutputArgument value) { return new InputArgument(value); }
    }

    public class OutputArgument : IDisposable
    {
        /// <summary>Written by the native's handler.</summary>
        public object Result { get; set; }
        public T GetResult<T>() { return Result == null ? default(T) : (T)Result; }
        /// <summary>
        /// Does nothing here; the host's OutputArgument frees the native memory it holds.
        /// </summary>
        public void Dispose() { }
    }

    public static class Function
    {
        static object Invoke(Hash hash, InputArgument[] arguments)
        {
            object[] args = Array.ConvertAll(arguments, a => a?.Value);
            World.Record(hash, args);
            // A native with no handler does nothing here, so Call<T> gives default(T); the game
            // runs every native it has.
            return World.Natives.TryGetValue(hash, out Func<object[], object> handler) ? handler(args) : null;
        }

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object r = Invoke(hash, arguments);
            // The handler's result is unboxed straight to T, so its boxed type must be T exactly:
            // an int read as bool or float throws InvalidCastException, whereas the host converts
            // the native's raw return value.
            return r == null ? default(T) : (T)r;
        }

        public static void Call(Hash hash, params InputArgument[] arguments) { Invoke(hash, arguments); }
    }
}
