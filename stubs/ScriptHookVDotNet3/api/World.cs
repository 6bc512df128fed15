// Stand-in for ScriptHookVDotNet v3 (GTA V script host API): the player, entities, weapons and the world that holds them.
using System;
using System.Collections.Generic;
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
    }

    /// <summary>An entity exists in the world from its creation until it is deleted; its handle is never reused.</summary>
    public abstract class Entity
    {
        static int lastHandle;
        Entity attachedTo;

        internal Entity(Vector3 position) { Handle = ++lastHandle; Position = position; World.entities.Add(this); }

        public int Handle { get; }
        public virtual Vector3 Position { get; set; }

        public bool Exists() { return World.entities.Contains(this); }
        public void Delete() { World.entities.Remove(this); }
        public void AttachTo(Entity entity) { attachedTo = entity; }
        public bool IsAttachedTo(Entity entity) { return attachedTo != null && attachedTo == entity; }

        public override int GetHashCode() { return Handle; }
        public override bool Equals(object obj) { return obj is Entity e && e.Handle == Handle; }
        public static bool operator ==(Entity left, Entity right) { return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right); }
        public static bool operator !=(Entity left, Entity right) { return !(left == right); }
        public static implicit operator InputArgument(Entity value) { return new InputArgument(value?.Handle ?? 0); }
    }

    public sealed class Ped : Entity
    {
        internal Ped(Vector3 position) : base(position) { }
        public WeaponCollection Weapons { get; } = new WeaponCollection();
    }

    public sealed class Prop : Entity
    {
        internal Prop(Vector3 position) : base(position) { }
        /// <summary>For a projectile: the weapon that fired or threw it, and its owner.</summary>
        internal WeaponHash ProjectileOf;
        internal Ped Owner;
    }

    public sealed class Player
    {
        internal Player(Ped character) { Character = character; }
        public Ped Character { get; }
    }

    public static class Game
    {
        public static Player Player { get { return World.player; } }
    }

    /// <summary>The one place that holds the entities, the explosions and the shots; natives answer from it (WorldNatives.cs).</summary>
    public static partial class World
    {
        /// <summary>How long an explosion stays in the world, in milliseconds.</summary>
        const int ExplosionTime = 500;
        internal static readonly List<Entity> entities = new List<Entity>();
        static readonly List<Explosion> explosions = new List<Explosion>();
        internal static Player player;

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

        /// <summary>An empty world with the player ped at the origin (stand-in only).</summary>
        public static void Reset()
        {
            entities.Clear();
            explosions.Clear();
            Shots.Clear();
            Shown.Lines.Clear();
            player = new Player(new Ped(new Vector3()));
        }

        internal static Entity Find(int handle) { return entities.Find(e => e.Handle == handle); }

        /// <summary>A projectile of the weapon at the position, in flight (stand-in only: the player's throw or shot).</summary>
        public static Prop CreateProjectile(Ped owner, WeaponHash weapon, Vector3 position)
        {
            return new Prop(position) { ProjectileOf = weapon, Owner = owner };
        }

        /// <summary>The projectile explodes where it is and is gone (stand-in only); returns the explosion type.</summary>
        public static int Explode(Prop projectile)
        {
            explosions.RemoveAll(e => Environment.TickCount - e.Time >= ExplosionTime);
            explosions.Add(new Explosion { Type = explosionOf[projectile.ProjectileOf], Position = projectile.Position, Time = Environment.TickCount });
            projectile.Delete();
            return explosions[explosions.Count - 1].Type;
        }

        public static Entity[] GetNearbyEntities(Vector3 position, float radius)
        {
            return entities.FindAll(e => e.Position.DistanceTo(position) <= radius).ToArray();
        }

        public static void ShootBullet(Vector3 sourcePosition, Vector3 targetPosition, Ped owner, WeaponAsset weaponAsset, int damage, float speed = -1f)
        {
            Shots.Add(new Shot { Source = sourcePosition, Target = targetPosition, Owner = owner, Weapon = weaponAsset.Hash, Damage = damage, Speed = speed });
            Shown.Add("shot", string.Format("{0} -> {1} {2} damage {3} speed {4}", sourcePosition, targetPosition, weaponAsset.Hash, damage, speed));
        }
    }
}
