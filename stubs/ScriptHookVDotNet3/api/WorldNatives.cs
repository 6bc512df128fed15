// Stand-in for ScriptHookVDotNet v3 (GTA V script host API): the natives, each answered from the world by a handler in this table.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;
using GTA.Native;

namespace GTA
{
    public static partial class World
    {
        // The state of the game that the natives the scripts read answer from: a normal free-roam world (no mission,
        // outdoors, screen faded in, collision loaded, the player in control) until the stand-in's user (a test) changes it.
        public static bool MissionActive, LoadingScreen, PauseMenu, Cutscene, PlayerSwitch, BeingArrested;
        public static bool ScreenFadedIn, CollisionLoaded, PlayerControl;
        /// <summary>The interior at every point; 0 is outdoors.</summary>
        public static int Interior;

        /// <summary>Models loaded by Request until released, and the anim sets and particle assets requested until removed.</summary>
        internal static readonly HashSet<string> loadedModels = new HashSet<string>();
        static readonly HashSet<string> assets = new HashSet<string>();

        /// <summary>Whom each ped fights, from its combat task until it is given another task or its tasks are cleared.</summary>
        static readonly Dictionary<int, int> fights = new Dictionary<int, int>();

        sealed class Called { public Hash Hash; public object[] Args; }
        static readonly List<Called> calls = new List<Called>();

        static void ResetNatives()
        {
            MissionActive = LoadingScreen = PauseMenu = Cutscene = PlayerSwitch = BeingArrested = false;
            ScreenFadedIn = CollisionLoaded = PlayerControl = true;
            Interior = 0;
            loadedModels.Clear();
            assets.Clear();
            fights.Clear();
            lock (calls) calls.Clear();
        }

        /// <summary>Every native call is kept, the oldest dropped past 20000 (a marker is drawn every frame).</summary>
        internal static void Record(Hash hash, object[] args)
        {
            lock (calls)
            {
                if (calls.Count >= 20000) calls.RemoveRange(0, 10000);
                calls.Add(new Called { Hash = hash, Args = args });
            }
        }

        /// <summary>The arguments of each call of the native since Reset, in order, as the script passed them (stand-in only).</summary>
        public static List<object[]> Calls(Hash hash)
        {
            lock (calls) return calls.Where(c => c.Hash == hash).Select(c => c.Args).ToList();
        }

        /// <summary>
        /// The handler of each native gets the arguments as the script passed them (entities as handles) and returns the
        /// native's result; a native that is not in the table does nothing and answers default.
        /// </summary>
        internal static readonly Dictionary<Hash, Func<object[], object>> Natives = new Dictionary<Hash, Func<object[], object>>
        {
            // (x, y, z, projectile weapon, radius, owned by the player)
            [Hash.IS_PROJECTILE_TYPE_WITHIN_DISTANCE] = a => Projectiles(a[3], At(a, 0), F(a[4]), (bool)a[5] ? player.Character : null).Any(),
            // (ped, projectile weapon, distance, out position, out handle, p5): a projectile of the ped's within distance of it
            [Hash.GET_PROJECTILE_OF_PROJECTILE_TYPE_WITHIN_DISTANCE] = a =>
            {
                Ped ped = Find((int)a[0]) as Ped;
                Prop p = ped == null ? null : Projectiles(a[1], ped.Position, F(a[2]), ped).FirstOrDefault();
                if (p == null) return false;
                ((OutputArgument)a[3]).Result = p.Position;
                ((OutputArgument)a[4]).Result = p.Handle;
                return true;
            },
            // (explosion type, x, y, z, radius)
            [Hash.IS_EXPLOSION_IN_SPHERE] = a => explosions.Exists(e => e.Type == Convert.ToInt32(a[0])
                && Environment.TickCount - e.Time < ExplosionTime && e.Position.DistanceTo(At(a, 1)) <= F(a[4])),
            // (x, y, z, explosion type, ...)
            [Hash.ADD_EXPLOSION] = a => AddExplosion(I(a[3]), At(a, 0)),
            // (x, y, z, heading): where the player comes back after dying, until cleared
            [Hash.SET_RESTART_COORD_OVERRIDE] = a => { restartAt = At(a, 0); restartHeading = F(a[3]); return null; },
            [Hash.CLEAR_RESTART_COORD_OVERRIDE] = a => { restartAt = null; return null; },

            [Hash.GET_MISSION_FLAG] = a => MissionActive,
            [Hash.GET_IS_LOADING_SCREEN_ACTIVE] = a => LoadingScreen,
            [Hash.IS_PAUSE_MENU_ACTIVE] = a => PauseMenu,
            [Hash.IS_CUTSCENE_PLAYING] = a => Cutscene,
            [Hash.IS_PLAYER_SWITCH_IN_PROGRESS] = a => PlayerSwitch,
            [Hash.IS_PLAYER_BEING_ARRESTED] = a => BeingArrested,
            [Hash.IS_PLAYER_CONTROL_ON] = a => PlayerControl,
            [Hash.IS_SCREEN_FADED_IN] = a => ScreenFadedIn,
            [Hash.HAS_COLLISION_LOADED_AROUND_ENTITY] = a => CollisionLoaded,
            [Hash.GET_INTERIOR_AT_COORDS] = a => Interior,

            [Hash.REQUEST_ANIM_SET] = a => assets.Add((string)a[0]),
            [Hash.HAS_ANIM_SET_LOADED] = a => assets.Contains((string)a[0]),
            [Hash.REMOVE_ANIM_SET] = a => assets.Remove((string)a[0]),
            [Hash.REQUEST_NAMED_PTFX_ASSET] = a => assets.Add((string)a[0]),
            [Hash.HAS_NAMED_PTFX_ASSET_LOADED] = a => assets.Contains((string)a[0]),
            [Hash.REMOVE_NAMED_PTFX_ASSET] = a => assets.Remove((string)a[0]),

            // (model hash, ...)
            [Hash.IS_THIS_MODEL_A_CAR] = a => Model.Of(a[0]).Kind == "car",
            [Hash.IS_THIS_MODEL_A_BIKE] = a => Model.Of(a[0]).Kind == "bike",
            [Hash.GET_VEHICLE_CLASS_FROM_NAME] = a => Model.Of(a[0]).Kind == "boat" ? 14 : 0,
            // (model hash, out min, out max): the box's corners about the entity's position
            [Hash.GET_MODEL_DIMENSIONS] = a =>
            {
                Vector3 half = Model.Of(a[0]).Size * 0.5f;
                ((OutputArgument)a[1]).Result = -half;
                ((OutputArgument)a[2]).Result = half;
                return null;
            },

            // (entity, ...)
            [Hash.DOES_ENTITY_EXIST] = a => Find(I(a[0])) != null,
            [Hash.IS_PED_A_PLAYER] = a => I(a[0]) == player.Character.Handle,
            [Hash.IS_PED_HUMAN] = a => (Find(I(a[0])) as Ped)?.Model.Kind == "human",
            [Hash.GET_ENTITY_SPEED] = a => Find(I(a[0]))?.Speed ?? 0f,
            [Hash.GET_ENTITY_PITCH] = a => Find(I(a[0])) is Entity e ? (float)(System.Math.Asin(e.ForwardVector.Z) * 180 / System.Math.PI) : 0f,
            [Hash.GET_ENTITY_HEIGHT_ABOVE_GROUND] = a => Find(I(a[0])) is Entity e ? e.Position.Z - GroundUnder(e.Position, e) : 0f,
            [Hash.SET_ENTITY_COORDS] = a => On(a, e => e.Position = At(a, 1)),
            [Hash.SET_ENTITY_COORDS_NO_OFFSET] = a => On(a, e => e.Position = At(a, 1)),
            // (entity, pitch, roll, yaw, rotation order, p5)
            [Hash.SET_ENTITY_ROTATION] = a => On(a, e => e.Quaternion = Quaternion.FromRotation(F(a[1]), F(a[2]), F(a[3]))),
            [Hash.SET_ENTITY_VELOCITY] = a => On(a, e => e.Velocity = At(a, 1)),
            [Hash.SET_VEHICLE_FORWARD_SPEED] = a => On(a, e => e.Velocity = e.ForwardVector * F(a[1])),
            [Hash.PLACE_OBJECT_ON_GROUND_PROPERLY] = a => On(a, e => e.Position = new Vector3(e.Position.X, e.Position.Y, GroundUnder(e.Position, e) + e.Model.Size.Z / 2)),
            [Hash.CLEAR_PED_TASKS_IMMEDIATELY] = a => { fights.Remove(I(a[0])); return On(a, e => (e as Ped)?.Leave()); },
            // (ped, target ped, ...): a combat task; the others end it
            [Hash.TASK_COMBAT_PED] = a => fights[I(a[0])] = I(a[1]),
            [Hash.TASK_PUT_PED_DIRECTLY_INTO_MELEE] = a => fights[I(a[0])] = I(a[1]),
            [Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY] = a => fights.Remove(I(a[0])),
            [Hash.TASK_VEHICLE_CHASE] = a => fights.Remove(I(a[0])),
            [Hash.TASK_DRIVE_BY] = a => fights.Remove(I(a[0])),
            // (ped, target ped): fighting it, both alive
            [Hash.IS_PED_IN_COMBAT] = a => fights.TryGetValue(I(a[0]), out int t) && t == I(a[1])
                && Find(t)?.IsDead == false && Find(I(a[0]))?.IsDead == false,
            [Hash.TASK_LEAVE_ANY_VEHICLE] = a => On(a, e => (e as Ped)?.Leave()),
        };

        static int I(object value) { return Convert.ToInt32(value); }

        /// <summary>Does it to the entity whose handle is the first argument, if it exists.</summary>
        static object On(object[] a, Action<Entity> act)
        {
            Entity e = Find(I(a[0]));
            if (e != null) act(e);
            return null;
        }

        static float F(object value) { return Convert.ToSingle(value); }
        static Vector3 At(object[] a, int i) { return new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2])); }

        /// <summary>The projectiles of a weapon within radius of a point, of one owner or of anyone (owner null).</summary>
        static IEnumerable<Prop> Projectiles(object weapon, Vector3 position, float radius, Ped owner)
        {
            uint hash = (uint)Convert.ToInt64(weapon);
            return entities.OfType<Prop>().Where(p => (uint)p.ProjectileOf == hash && p.ProjectileOf != 0
                && (owner == null || p.Owner == owner) && p.Position.DistanceTo(position) <= radius);
        }
    }
}
