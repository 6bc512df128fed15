// Stand-in for ScriptHookVDotNet v3 (GTA V script host API): the player, entities, weapons, blips and the world that holds them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace GTA
{
    public enum WeaponHash : uint
    {
        Pistol = 453432689,
        Grenade = 2481070269,
        StickyBomb = 741814745,
        RPG = 2982836145,
        GrenadeLauncher = 2726580491,
        HomingLauncher = 1672152130,
        PipeBomb = 3125143736,
        ProximityMine = 2874559379,
        Firework = 2138347493,
        MicroSMG = 324215364,
    }

    public struct WeaponAsset
    {
        public WeaponHash Hash;
        public WeaponAsset(WeaponHash hash) { Hash = hash; }
        public static implicit operator WeaponAsset(WeaponHash hash) { return new WeaponAsset(hash); }
    }

    public class Weapon
    {
        public WeaponHash Hash { get; internal set; }
        public int Ammo { get; set; }
    }

    public sealed class WeaponCollection
    {
        readonly Dictionary<WeaponHash, Weapon> owned = new Dictionary<WeaponHash, Weapon>();
        /// <summary>The weapon object in the ped's hand, null when unarmed (settable by the stand-in's user, who plays the player).</summary>
        public Prop CurrentWeaponObject { get; set; }

        public bool HasWeapon(WeaponHash weaponHash) { return owned.ContainsKey(weaponHash); }

        public Weapon Give(WeaponHash weaponHash, int ammoCount, bool equipNow, bool isAmmoLoaded)
        {
            if (!owned.TryGetValue(weaponHash, out Weapon w)) owned[weaponHash] = w = new Weapon { Hash = weaponHash };
            w.Ammo += ammoCount;
            return w;
        }

        public void Remove(WeaponHash weaponHash) { owned.Remove(weaponHash); }
        public void RemoveAll() { owned.Clear(); }
    }

    /// <summary>
    /// An entity exists in the world from its creation until it is deleted; its handle is never reused. It stays where it is
    /// put (the plain world has no physics): scripts move it through natives, the stand-in's user through its setters.
    /// </summary>
    public abstract class Entity
    {
        static int lastHandle;
        Entity attachedTo;
        Vector3 position;
        Quaternion rotation;
        Vector3 velocity;

        internal Entity(Model model, Vector3 position, float heading, int health)
        {
            Handle = ++lastHandle;
            Model = model;
            this.position = position;
            rotation = Quaternion.FromRotation(0, 0, heading);
            Health = MaxHealth = health;
            World.entities.Add(this);
        }

        public int Handle { get; }
        public Model Model { get; }
        public virtual Vector3 Position { get { return position; } set { position = value; } }
        /// <summary>The orientation; GetOffsetPosition and the direction vectors turn with it.</summary>
        public virtual Quaternion Quaternion { get { return rotation; } set { rotation = value; } }
        /// <summary>Metres per second; set by natives or by the stand-in's user (the plain world does not move the entity).</summary>
        public virtual Vector3 Velocity { get { return velocity; } set { velocity = value; } }
        public float Speed { get { return Velocity.Length(); } }
        public int Health { get; set; }
        public int MaxHealth { get; set; }
        public bool IsDead { get { return Health <= 0; } }
        /// <summary>Settable by the stand-in's user: the plain world has no water.</summary>
        public bool IsInWater { get; set; }
        public bool IsPersistent { get; set; }

        /// <summary>Degrees from north (+Y), growing counter-clockwise, of the horizontal forward direction.</summary>
        public float Heading
        {
            get
            {
                Vector3 f = ForwardVector;
                float h = (float)(System.Math.Atan2(-f.X, f.Y) * 180 / System.Math.PI);
                return h < 0 ? h + 360 : h;
            }
            set { Quaternion = Quaternion.Times(Quaternion.About(new Vector3(0, 0, 1), value - Heading), Quaternion); }
        }

        public Vector3 ForwardVector { get { return Quaternion.Rotate(new Vector3(0, 1, 0)); } }
        public Vector3 UpVector { get { return Quaternion.Rotate(new Vector3(0, 0, 1)); } }
        /// <summary>The world position of a point given in the entity's own axes (X right, Y forward, Z up).</summary>
        public Vector3 GetOffsetPosition(Vector3 offset) { return Position + Quaternion.Rotate(offset); }

        public bool Exists() { return World.entities.Contains(this); }
        public void Delete() { World.entities.Remove(this); }
        public void AttachTo(Entity entity) { attachedTo = entity; }
        public bool IsAttachedTo(Entity entity) { return attachedTo != null && attachedTo == entity; }
        /// <summary>A blip on the map that stays on the entity.</summary>
        public Blip AddBlip()
        {
            Blip blip = new Blip(Position, this);
            World.Blips.Add(blip);
            return blip;
        }

        public override int GetHashCode() { return Handle; }
        public override bool Equals(object obj) { return obj is Entity e && e.Handle == Handle; }
        public static bool operator ==(Entity left, Entity right) { return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right); }
        public static bool operator !=(Entity left, Entity right) { return !(left == right); }
        public static implicit operator InputArgument(Entity value) { return new InputArgument(value?.Handle ?? 0); }
    }

    public enum VehicleSeat { Driver, Passenger, LeftRear, RightRear }

    /// <summary>A ped in a vehicle is where the vehicle is, and turns and moves with it.</summary>
    public sealed class Ped : Entity
    {
        Vehicle vehicle;
        VehicleSeat seat;

        internal Ped(Model model, Vector3 position, float heading) : base(model, position, heading, 200) { }
        public WeaponCollection Weapons { get; } = new WeaponCollection();
        public int Armor { get; set; }
        /// <summary>Settable by the stand-in's user: the plain world has no water.</summary>
        public bool IsSwimming { get; set; }
        public RelationshipGroup RelationshipGroup { get; set; }

        public Vehicle CurrentVehicle
        {
            get
            {
                if (vehicle != null && !vehicle.Exists()) Leave();
                return vehicle;
            }
        }

        public override Vector3 Position
        {
            get { return CurrentVehicle?.Position ?? base.Position; }
            // Put somewhere else, the ped is out of its vehicle.
            set { Leave(); base.Position = value; }
        }
        public override Quaternion Quaternion { get { return CurrentVehicle?.Quaternion ?? base.Quaternion; } set { base.Quaternion = value; } }
        public override Vector3 Velocity { get { return CurrentVehicle?.Velocity ?? base.Velocity; } set { base.Velocity = value; } }

        public bool IsInVehicle() { return CurrentVehicle != null; }

        public void SetIntoVehicle(Vehicle vehicle, VehicleSeat seat)
        {
            Leave();
            if (vehicle.seats.TryGetValue(seat, out Ped other)) other.Leave();
            this.vehicle = vehicle;
            this.seat = seat;
            vehicle.seats[seat] = this;
        }

        /// <summary>Gets out at once, beside the vehicle on its left.</summary>
        internal void Leave()
        {
            if (vehicle == null) return;
            base.Position = vehicle.GetOffsetPosition(new Vector3(-2, 0, 0));
            base.Quaternion = vehicle.Quaternion;
            if (vehicle.seats.TryGetValue(seat, out Ped p) && p == this) vehicle.seats.Remove(seat);
            vehicle = null;
        }
    }

    public sealed class VehicleModCollection
    {
        public string LicensePlate { get; set; } = "";
    }

    public sealed class Vehicle : Entity
    {
        /// <summary>Who sits in each seat.</summary>
        internal readonly Dictionary<VehicleSeat, Ped> seats = new Dictionary<VehicleSeat, Ped>();

        internal Vehicle(Model model, Vector3 position, float heading) : base(model, position, heading, 1000) { }

        public VehicleModCollection Mods { get; } = new VehicleModCollection();
        /// <summary>The game's text label of the model's name (Game.GetLocalizedString gives the text).</summary>
        public string DisplayName { get { return Model.ToString().ToUpperInvariant(); } }
        public Ped Driver { get { return seats.TryGetValue(VehicleSeat.Driver, out Ped d) && d.CurrentVehicle == this ? d : null; } }

        /// <summary>A new ped of the model, seated; null unless the model is a ped.</summary>
        public Ped CreatePedOnSeat(VehicleSeat seat, Model model)
        {
            Ped p = World.CreatePed(model, Position, Heading);
            p?.SetIntoVehicle(this, seat);
            return p;
        }

        /// <summary>Upright on its wheels on the ground under it, heading kept.</summary>
        public void PlaceOnGround()
        {
            Quaternion = Quaternion.FromRotation(0, 0, Heading);
            Vector3 p = Position;
            Position = new Vector3(p.X, p.Y, World.GroundUnder(p, this) + Model.Size.Z / 2);
        }

        public void Repair() { Health = 1000; }
        public void Explode() { Health = 0; }
    }

    public sealed class Prop : Entity
    {
        internal Prop(Model model, Vector3 position, float heading) : base(model, position, heading, 1000) { }
        /// <summary>For a projectile: the weapon that fired or threw it, and its owner.</summary>
        internal WeaponHash ProjectileOf;
        internal Ped Owner;
    }

    public sealed class Player
    {
        internal Player(Ped character) { Character = character; }
        public Ped Character { get; }
        /// <summary>The player's number in the natives that take a player (0: the one player).</summary>
        public int Handle { get { return 0; } }
        /// <summary>Stars, 0..5; the plain world has no police to send.</summary>
        public int WantedLevel { get; set; }
    }

    public static class Game
    {
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        public static Player Player { get { World.Respawn(); return World.player; } }
        public static string Version { get { return "ScriptHookVDotNet3 stand-in"; } }
        /// <summary>Milliseconds of game time: real time since the world was made (World.Reset).</summary>
        public static int GameTime { get { return (int)clock.ElapsedMilliseconds; } }
        /// <summary>The text of a label: a vehicle's DisplayName gives its model name as a title; "NULL" for no label.</summary>
        public static string GetLocalizedString(string entry)
        {
            return string.IsNullOrEmpty(entry) ? "NULL" : entry.Substring(0, 1).ToUpperInvariant() + entry.Substring(1).ToLowerInvariant();
        }
    }

    public enum BlipSprite { Race, RaceFinish }
    public enum BlipColor { Yellow3, Red, Blue }

    public sealed class Blip
    {
        readonly Vector3 position;
        readonly Entity entity;

        internal Blip(Vector3 position, Entity entity) { this.position = position; this.entity = entity; }
        /// <summary>Where it was made, or where its entity is.</summary>
        public Vector3 Position { get { return entity?.Position ?? position; } }
        public BlipSprite Sprite { get; set; }
        public BlipColor Color { get; set; }
        public float Scale { get; set; }
        public string Name { get; set; }
        public bool ShowRoute { get; set; }
        public bool Exists() { return World.Blips.Contains(this); }
        public void Delete() { World.Blips.Remove(this); }
    }

    public enum Relationship { Companion, Respect, Like, Neutral, Dislike, Hate }

    /// <summary>A relationship group, by the hash of its name; the world keeps how each group stands to the others.</summary>
    public struct RelationshipGroup
    {
        internal RelationshipGroup(string name) { Hash = Model.HashOf(name); }
        public int Hash { get; }

        public void SetRelationshipBetweenGroups(RelationshipGroup targetGroup, Relationship relationship, bool bidirectionally)
        {
            World.relationships[(Hash, targetGroup.Hash)] = relationship;
            if (bidirectionally) World.relationships[(targetGroup.Hash, Hash)] = relationship;
        }

        /// <summary>Neutral until set; a group with itself is Companion.</summary>
        public Relationship GetRelationshipBetweenGroups(RelationshipGroup targetGroup)
        {
            if (targetGroup.Hash == Hash) return Relationship.Companion;
            return World.relationships.TryGetValue((Hash, targetGroup.Hash), out Relationship r) ? r : Relationship.Neutral;
        }
    }

    public enum IntersectFlags { Everything }

    public struct RaycastResult
    {
        public bool DidHit { get; internal set; }
        /// <summary>The entity hit, null for the ground.</summary>
        public Entity HitEntity { get; internal set; }
        public Vector3 HitPosition { get; internal set; }
    }

    /// <summary>
    /// The one place that holds the entities, blips, explosions and shots; natives answer from it (WorldNatives.cs).
    /// The ground is flat at Z 0, with the props standing on it as solid boxes of their model's size.
    /// </summary>
    public static partial class World
    {
        /// <summary>How long an explosion stays in the world, in milliseconds.</summary>
        const int ExplosionTime = 500;
        internal static readonly List<Entity> entities = new List<Entity>();
        /// <summary>The blips on the map, until deleted (stand-in only: readable by tests).</summary>
        public static readonly List<Blip> Blips = new List<Blip>();
        static readonly List<Explosion> explosions = new List<Explosion>();
        internal static Player player;
        internal static readonly Dictionary<(int, int), Relationship> relationships = new Dictionary<(int, int), Relationship>();
        static int diedAt = -1;
        static Vector3? restartAt;
        static float restartHeading;

        /// <summary>The explosion type each projectile weapon makes (GRENADE 0, GRENADELAUNCHER 1, STICKYBOMB 2, ROCKET 4, FIREWORK 38, PROXMINE 40, PIPEBOMB 43).</summary>
        internal static readonly Dictionary<WeaponHash, int> explosionOf = new Dictionary<WeaponHash, int>
        {
            [WeaponHash.Grenade] = 0, [WeaponHash.GrenadeLauncher] = 1, [WeaponHash.StickyBomb] = 2, [WeaponHash.RPG] = 4,
            [WeaponHash.HomingLauncher] = 4, [WeaponHash.Firework] = 38, [WeaponHash.ProximityMine] = 40, [WeaponHash.PipeBomb] = 43,
        };

        sealed class Explosion { public int Type; public Vector3 Position; public int Time; }

        public sealed class Shot
        {
            public Vector3 Source, Target;
            public Ped Owner;
            public WeaponHash Weapon;
            public int Damage;
            public float Speed;
        }

        /// <summary>Every bullet fired through ShootBullet, in order.</summary>
        public static readonly List<Shot> Shots = new List<Shot>();

        static World() { Reset(); }

        /// <summary>An empty free-roam world with the player ped at the origin, game time at 0 (stand-in only).</summary>
        public static void Reset()
        {
            entities.Clear();
            Blips.Clear();
            explosions.Clear();
            Shots.Clear();
            relationships.Clear();
            Shown.Clear();
            ResetNatives();
            diedAt = -1;
            restartAt = null;
            Game.clock.Restart();
            player = new Player(new Ped(new Model("player_zero"), new Vector3(), 0));
            player.Character.RelationshipGroup = AddRelationshipGroup("PLAYER");
        }

        /// <summary>The group of that name (the same group for the same name).</summary>
        public static RelationshipGroup AddRelationshipGroup(string groupName) { return new RelationshipGroup(groupName); }

        internal static Entity Find(int handle) { return entities.Find(e => e.Handle == handle); }

        /// <summary>
        /// The game's part when the player dies: 5 s of game time after the death is first seen, the player is alive again,
        /// on foot, at the restart point a script set (SET_RESTART_COORD_OVERRIDE) or else where it died.
        /// </summary>
        internal static void Respawn()
        {
            Ped me = player.Character;
            if (!me.IsDead) diedAt = -1;
            else if (diedAt < 0) diedAt = Game.GameTime;
            else if (Game.GameTime - diedAt >= 5000)
            {
                diedAt = -1;
                me.Health = 200;
                me.Position = restartAt ?? me.Position;
                if (restartAt != null) me.Heading = restartHeading;
            }
        }

        /// <summary>A projectile of the weapon at the position, in flight (stand-in only: the player's throw or shot).</summary>
        public static Prop CreateProjectile(Ped owner, WeaponHash weapon, Vector3 position)
        {
            return new Prop(default(Model), position, 0) { ProjectileOf = weapon, Owner = owner };
        }

        /// <summary>The projectile explodes where it is and is gone (stand-in only); returns the explosion type.</summary>
        public static int Explode(Prop projectile)
        {
            AddExplosion(explosionOf[projectile.ProjectileOf], projectile.Position);
            projectile.Delete();
            return explosionOf[projectile.ProjectileOf];
        }

        static object AddExplosion(int type, Vector3 position)
        {
            explosions.RemoveAll(e => Environment.TickCount - e.Time >= ExplosionTime);
            explosions.Add(new Explosion { Type = type, Position = position, Time = Environment.TickCount });
            return null;
        }

        public static Entity[] GetNearbyEntities(Vector3 position, float radius)
        {
            return entities.FindAll(e => e.Position.DistanceTo(position) <= radius).ToArray();
        }

        public static Ped[] GetNearbyPeds(Vector3 position, float radius)
        {
            return GetNearbyEntities(position, radius).OfType<Ped>().ToArray();
        }

        public static Vehicle[] GetNearbyVehicles(Vector3 position, float radius)
        {
            return GetNearbyEntities(position, radius).OfType<Vehicle>().ToArray();
        }

        /// <summary>Null unless the model is a vehicle.</summary>
        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading)
        {
            return model.IsVehicle ? new Vehicle(model, position, heading) : null;
        }

        /// <summary>Null unless the model is a ped.</summary>
        public static Ped CreatePed(Model model, Vector3 position, float heading)
        {
            return model.IsPed ? new Ped(model, position, heading) : null;
        }

        /// <summary>Null unless the model is a prop; placed on the ground, it stands on the surface under it.</summary>
        public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround)
        {
            if (!model.IsProp) return null;
            if (placeOnGround) position.Z = GroundUnder(position, null) + model.Size.Z / 2;
            return new Prop(model, position, 0);
        }

        public static Blip CreateBlip(Vector3 position)
        {
            Blip blip = new Blip(position, null);
            Blips.Add(blip);
            return blip;
        }

        /// <summary>The height of the surface under the point: a prop's top, or 0 for the ground.</summary>
        public static float GetGroundHeight(Vector3 position) { return GroundUnder(position, null); }

        internal static float GroundUnder(Vector3 position, Entity except)
        {
            RaycastResult r = Cast(position, new Vector3(position.X, position.Y, 0), e => e is Prop && e != except);
            return r.DidHit ? r.HitPosition.Z : 0;
        }

        /// <summary>The first entity box or ground the segment meets.</summary>
        public static RaycastResult Raycast(Vector3 source, Vector3 target, IntersectFlags options)
        {
            return Cast(source, target, e => true);
        }

        static RaycastResult Cast(Vector3 source, Vector3 target, Func<Entity, bool> which)
        {
            // Fraction of the segment where it meets the ground, if it goes down through Z 0.
            float best = source.Z >= 0 && target.Z <= 0 && source.Z > target.Z ? source.Z / (source.Z - target.Z) : float.MaxValue;
            Entity hit = null;
            foreach (Entity e in entities)
            {
                if (!e.Model.IsInCdImage || !which(e)) continue;
                // In the entity's own axes the box is an axis-aligned slab test.
                Quaternion back = e.Quaternion.Inverse();
                Vector3 from = back.Rotate(source - e.Position), d = back.Rotate(target - source), half = e.Model.Size * 0.5f;
                float enter = 0, leave = 1;
                float[] o = { from.X, from.Y, from.Z }, v = { d.X, d.Y, d.Z }, h = { half.X, half.Y, half.Z };
                for (int i = 0; i < 3 && enter <= leave; i++)
                {
                    if (System.Math.Abs(v[i]) < 1e-6f) { if (System.Math.Abs(o[i]) > h[i] + 1e-3f) enter = 2; continue; }
                    float t1 = (-h[i] - o[i]) / v[i], t2 = (h[i] - o[i]) / v[i];
                    enter = System.Math.Max(enter, System.Math.Min(t1, t2));
                    leave = System.Math.Min(leave, System.Math.Max(t1, t2));
                }
                if (enter <= leave && enter < best) { best = enter; hit = e; }
            }
            if (best > 1) return new RaycastResult();
            return new RaycastResult { DidHit = true, HitEntity = hit, HitPosition = source + (target - source) * best };
        }

        public static void ShootBullet(Vector3 sourcePosition, Vector3 targetPosition, Ped owner, WeaponAsset weaponAsset, int damage, float speed = -1f)
        {
            Shots.Add(new Shot { Source = sourcePosition, Target = targetPosition, Owner = owner, Weapon = weaponAsset.Hash, Damage = damage, Speed = speed });
            Shown.Add("shot", string.Format("{0} -> {1} {2} damage {3} speed {4}", sourcePosition, targetPosition, weaponAsset.Hash, damage, speed));
        }
    }
}
