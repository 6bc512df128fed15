// Stand-in for ScriptHookRDR2DotNet (RDR2 script host API): entities, weapons and World, over the plain world in Host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RDR2.Math;

namespace RDR2
{
    public abstract class Entity
    {
        public int Handle;
        public uint ModelHash;
        public Vector3 Position, Rotation;
        public float Heading, Scale = 1f;
        public int Health = 100, MaxHealth = 100;
        public bool OnFire;

        /// <summary>
        /// Built from Heading alone with Z always 0, so pitch and roll are ignored, unlike the
        /// game's forward vector, which follows the entity's full rotation.
        /// </summary>
        public Vector3 ForwardVector
        {
            get
            {
                double h = Heading * System.Math.PI / 180;
                return new Vector3(0f - (float)System.Math.Sin(h), (float)System.Math.Cos(h), 0f);
            }
        }

        public bool Exists() => Host.Entities.Contains(this);
        public void Delete() => Host.Entities.Remove(this);
    }

    public sealed class Ped : Entity
    {
        public readonly WeaponCollection Weapons = new WeaponCollection();
        public readonly int[] Cores = { 100, 100, 100 };
        public Ped CurrentMount;
        public bool IsInVehicle, IsHuman = true;
        public int CombatTarget;
        public uint Group;

        public bool IsOnMount => CurrentMount != null;
        public bool IsDead => Health <= 0;
        public void Kill() => Health = 0;
    }

    public sealed class Vehicle : Entity
    {
        public void PlaceOnGround() => Position.Z = Host.Ground;
    }

    public sealed class Prop : Entity { }

    public sealed class WeaponCollection
    {
        /// <summary>Rounds per weapon held, and loose rounds per ammo type.</summary>
        public readonly Dictionary<uint, int> Held = new Dictionary<uint, int>(), ByType = new Dictionary<uint, int>();
        public uint Current;

        public void Give(uint hash, int ammo) { Held.TryGetValue(hash, out int n); Held[hash] = n + ammo; }
        /// <summary>
        /// equipNow is ignored; selecting only changes Current.
        /// </summary>
        public bool Select(uint hash, bool equipNow) { if (!Held.ContainsKey(hash)) return false; Current = hash; return true; }
        /// <summary>
        /// Any nonzero hash counts as valid here, with no check against the game's weapons.
        /// </summary>
        public bool IsWeaponValid(uint hash) => hash != 0;
    }

    public static class World
    {
        public static WeatherType CurrentWeather { get; set; }

        public static Ped CreatePed(PedHash model, Vector3 position, float heading)
            => Host.Add(new Ped { ModelHash = (uint)model, Position = position, Heading = heading });
        public static Vehicle CreateVehicle(VehicleHash model, Vector3 position, float heading)
            => Host.Add(new Vehicle { ModelHash = (uint)model, Position = position, Heading = heading });
        public static Prop CreatePropNoOffset(Model model, Vector3 position, bool dynamic)
            => Host.Add(new Prop { ModelHash = (uint)model.Hash, Position = position });
        public static Ped[] GetAllPeds() => Host.Entities.OfType<Ped>().ToArray();
        public static Vehicle[] GetAllVehicles() => Host.Entities.OfType<Vehicle>().ToArray();

        public static float GetDistance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)System.Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
        }

        /// <summary>
        /// Always Host.Ground whatever the position, where the game gives the terrain height at
        /// that point.
        /// </summary>
        public static float GetGroundZ(Vector3 position) => Host.Ground;
        /// <summary>
        /// X and Y are kept as given and only Z drops to Host.Ground, whereas the game looks for a
        /// free spot nearby.
        /// </summary>
        public static Vector3 GetSafeCoordForPed(Vector3 position) => new Vector3(position.X, position.Y, Host.Ground);
        public static uint AddRelationshipGroup(string name) => Game.Joaat(name);
        public static void SetRelationshipBetweenGroups(eRelationshipType relationship, uint group1, uint group2)
            => Host.Relations[Host.Pair(group1, group2)] = (int)relationship;
    }

    /// <summary>
    /// Host side of the stand-in: the plain world that the API reads and changes (flat ground, the player,
    /// a few bystanders), and the record of the natives that only act inside the game.
    /// </summary>
    public static class Host
    {
        public const float Ground = 10f;
        public static readonly List<Entity> Entities = new List<Entity>();
        public static readonly List<string> Calls = new List<string>(), Subtitles = new List<string>(), Drawn = new List<string>();
        public static readonly Dictionary<int, int> Globals = new Dictionary<int, int>();
        public static readonly Dictionary<ulong, int> Relations = new Dictionary<ulong, int>();
        public static readonly HashSet<uint> Loaded = new HashSet<uint>();
        public static Ped Player;
        public static int Cash, Bounty, Hour;
        public static float TimeScale;
        public static bool Hud, Invincible, Mission;
        static int lastHandle;

        /// <summary>A new world: the player standing at the origin, three people and a dog within 45 m,
        /// one person and one wagon far away, and one wagon near.</summary>
        public static void Reset()
        {
            Entities.Clear(); Calls.Clear(); Subtitles.Clear(); Drawn.Clear();
            Globals.Clear(); Relations.Clear(); Loaded.Clear();
            Game.IsLoading = Game.IsScreenFadedOut = false;
            World.CurrentWeather = 0;
            Cash = 10000; Bounty = 0; Hour = 12; TimeScale = 1f;
            Hud = true; Invincible = Mission = false;
            Player = Add(new Ped { ModelHash = Game.Joaat("player"), Position = new Vector3(0f, 0f, Ground), Group = Game.Joaat("PLAYER") });
            Globals[35] = Player.Handle;
            Globals[79] = Globals[1935632] = (int)Player.ModelHash;
            Globals[1347633] = 0;
            Globals[11170] = 0;
            foreach (float x in new[] { 10f, 15f, 20f, 100f })
                Add(new Ped { ModelHash = Game.Joaat("townsfolk"), Position = new Vector3(x, 0f, Ground) });
            Add(new Ped { ModelHash = Game.Joaat("dog"), Position = new Vector3(0f, 12f, Ground), IsHuman = false });
            foreach (float y in new[] { -20f, 200f })
                Add(new Vehicle { ModelHash = Game.Joaat("wagon"), Position = new Vector3(0f, y, Ground) });
        }

        public static T Add<T>(T e) where T : Entity { e.Handle = ++lastHandle; Entities.Add(e); return e; }
        public static Entity Get(int handle) => Entities.Find(e => e.Handle == handle);
        public static void On<T>(int handle, Action<T> act) where T : Entity { if (Get(handle) is T e) act(e); }
        public static ulong Pair(uint group1, uint group2) => (ulong)group1 << 32 | group2;

        public static void Rec(string native, params object[] args)
            => Calls.Add(string.Join(" ", new[] { native }.Concat(args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture)))));
    }
}
