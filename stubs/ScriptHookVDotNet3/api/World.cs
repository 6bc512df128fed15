// Stand-in for ScriptHookVDotNet v3 (GTA V script host API): the player, entities, weapons and the world.
using System;
using System.Collections.Generic;
using GTA.Math;
using GTA.Native;

namespace GTA
{
    public enum WeaponHash : uint
    {
        Unarmed = 2725352035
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

    public class Entity
    {
        static int nextHandle = 1;
        bool alive = true;
        Entity attachedTo;

        public Entity() { Handle = nextHandle++; World.entities.Add(this); }

        public int Handle { get; }
        public virtual Vector3 Position { get; set; }

        public bool Exists() { return alive; }
        public void Delete() { alive = false; World.entities.Remove(this); }
        public void AttachTo(Entity entity) { attachedTo = entity; }
        public bool IsAttachedTo(Entity entity) { return attachedTo != null && attachedTo == entity; }

        public override int GetHashCode() { return Handle; }
        public override bool Equals(object obj) { return obj is Entity e && e.Handle == Handle; }
        public static bool operator ==(Entity left, Entity right) { return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right); }
        public static bool operator !=(Entity left, Entity right) { return !(left == right); }
        public static implicit operator InputArgument(Entity value) { return new InputArgument(value); }
    }

    public sealed class Ped : Entity
    {
        public WeaponCollection Weapons { get; } = new WeaponCollection();
    }

    public sealed class Prop : Entity { }

    public sealed class Player
    {
        public Ped Character { get; } = new Ped();
    }

    public static class Game
    {
        public static Player Player { get; } = new Player();
    }

    public static class World
    {
        internal static readonly List<Entity> entities = new List<Entity>();

        /// <summary>Every bullet fired through ShootBullet, for the host runner to print.</summary>
        public static readonly List<string> Shots = new List<string>();

        public static Entity[] GetNearbyEntities(Vector3 position, float radius)
        {
            return entities.FindAll(e => e.Exists() && e.Position.DistanceTo(position) <= radius).ToArray();
        }

        public static void ShootBullet(Vector3 sourcePosition, Vector3 targetPosition, Ped owner, WeaponAsset weaponAsset, int damage, float speed = -1f)
        {
            Shots.Add(string.Format("ShootBullet {0} -> {1} {2} damage {3} speed {4}", sourcePosition, targetPosition, weaponAsset.Hash, damage, speed));
        }
    }
}

namespace GTA.UI
{
    public static class Notification
    {
        public static readonly List<string> Shown = new List<string>();
        public static void Show(string message) { Shown.Add(message); }
    }
}
