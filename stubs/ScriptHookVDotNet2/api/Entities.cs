// Stand-in for ScriptHookVDotNet v2 (GTA V script host API): entities, peds, vehicles, tasks, weapons, blips and models
// of the plain stand-in world. Nothing moves on its own: tasks act at once or are only remembered.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA.Math;
using GTA.Native;

namespace GTA
{
    /// <summary>
    /// Members are numbered from 1 here, whereas in the real library each WeaponHash value is the
    /// game's hash of the weapon name, so the numbers do not carry over.
    /// </summary>
    public enum WeaponHash : uint { Pistol = 1, MicroSMG, SMG, AssaultRifle, CarbineRifle, SpecialCarbine, CombatMG, MG, SniperRifle, HeavySniper, MarksmanRifle }
    public enum BlipColor { Red = 1, Green = 2, Blue = 3 }
    public enum BlipSprite { }
    public enum VehicleSeat { Any = -2, Driver = -1 }
    public enum VehicleLockStatus { None, Unlocked }
    public enum VehicleToggleMod { Turbo, XenonHeadlights }
    public enum VehicleWindowTint { LightSmoke }
    public enum VehicleWheelType { SUV }
    public enum VehicleNeonLight { Left, Right, Front, Back }
    /// <summary>
    /// Numbered here from Engine = 0, which does not match the real library, whose values follow
    /// the game's mod slot numbers.
    /// </summary>
    public enum VehicleMod
    {
        Engine, Brakes, Transmission, Suspension, Armor, Spoilers, FrontBumper, RearBumper, SideSkirt, Exhaust, Grille, Hood,
        Fender, RightFender, Roof, FrontWheels, BackWheels, Horns, Trim, Ornaments, Dashboard, DialDesign, Seats, SteeringWheels,
        Speakers, Trunk, EngineBlock, AirFilter, Struts, ArchCover, Aerials, Tank, Windows, Livery
    }

    public abstract class Entity
    {
        static int nextHandle = 1;
        bool exists = true;
        Blip blip;
        Vector3 position;

        protected Entity(Vector3 position, int health)
        {
            Handle = nextHandle++;
            this.position = position;
            Health = MaxHealth = health;
            World.Entities.Add(this);
        }

        public int Handle { get; }
        public virtual Vector3 Position { get { return position; } set { position = value; } }
        public float Heading { get; set; }
        public Vector3 ForwardVector { get { double h = Heading * System.Math.PI / 180; return new Vector3(-(float)System.Math.Sin(h), (float)System.Math.Cos(h), 0f); } }
        public Vector3 RightVector { get { double h = Heading * System.Math.PI / 180; return new Vector3((float)System.Math.Cos(h), (float)System.Math.Sin(h), 0f); } }
        public int Health { get; set; }
        public int MaxHealth { get; set; }
        public bool IsDead { get { return Health <= 0; } }
        public bool IsPersistent { get; set; }
        public Blip CurrentBlip { get { return blip != null && blip.Exists() ? blip : null; } }
        /// <summary>The entity that last damaged this one, for HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY.</summary>
        public Entity LastDamagedBy { get; private set; }

        public bool Exists() { return exists; }

        public Blip AddBlip() { return blip = new Blip(); }

        public void Delete()
        {
            exists = false;
            World.Entities.Remove(this);
            CurrentBlip?.Remove();
        }

        public void MarkAsNoLongerNeeded() { IsPersistent = false; }

        /// <summary>Host side: damage dealt to this entity by another one (the runner's kill command).</summary>
        public void TakeDamage(int amount, Entity attacker)
        {
            Health = System.Math.Max(0, Health - amount);
            LastDamagedBy = attacker;
        }
    }

    public sealed class Ped : Entity
    {
        Vehicle vehicle;
        Ped combatTarget;

        public Ped(Vector3 position) : base(position, 200) { Task = new Tasks(this); }

        public WeaponCollection Weapons { get; } = new WeaponCollection();
        public Tasks Task { get; }
        public int Accuracy { get; set; }
        public int RelationshipGroup { get; set; }
        public int Armor { get; set; }
        public bool CanSufferCriticalHits { get; set; }
        public bool CanBeDraggedOutOfVehicle { get; set; }
        public bool IsInjured { get { return IsDead; } }
        public bool IsPlayer { get { return this == Game.Player.Character; } }
        public bool IsGoingIntoCover { get { return false; } }
        public bool IsGettingIntoAVehicle { get { return false; } }   // entering takes no time here
        public bool IsStopped { get { return true; } }                // nobody walks on their own here
        public bool IsInCombat { get { return combatTarget != null && combatTarget.Exists() && !combatTarget.IsDead && !IsDead; } }
        public Vehicle CurrentVehicle { get { return vehicle != null && vehicle.Exists() ? vehicle : null; } }
        public VehicleSeat SeatIndex { get; private set; }

        /// <summary>A ped in a vehicle is where the vehicle is; placing it elsewhere takes it out.</summary>
        public override Vector3 Position
        {
            get { return CurrentVehicle != null ? CurrentVehicle.Position : base.Position; }
            set { vehicle = null; base.Position = value; }
        }

        public bool IsInVehicle() { return CurrentVehicle != null; }
        /// <summary>
        /// Always false here; the game reports whether the ped is in cover.
        /// </summary>
        public bool IsInCover() { return false; }
        public bool IsInCombatAgainst(Ped target) { return IsInCombat && combatTarget == target; }

        public void SetIntoVehicle(Vehicle target, VehicleSeat seat)
        {
            if (seat == VehicleSeat.Any)
                seat = Enumerable.Range(-1, target.PassengerSeats + 1).Select(i => (VehicleSeat)i).FirstOrDefault(target.IsSeatFree);
            if (seat == VehicleSeat.Any || !target.IsSeatFree(seat)) return;
            vehicle = target;
            SeatIndex = seat;
        }

        internal void Fight(Ped target) { combatTarget = target; }
        internal void LeaveVehicle() { if (vehicle != null) { base.Position = vehicle.Position + vehicle.RightVector * -2f; vehicle = null; } }
    }

    public sealed class Tasks
    {
        readonly Ped ped;
        internal Tasks(Ped ped) { this.ped = ped; }

        public void FightAgainst(Ped target) { ped.Fight(target); }
        /// <summary>
        /// The position and duration are ignored and the ped only stops fighting, whereas in the
        /// game the ped runs away from that point.
        /// </summary>
        public void FleeFrom(Vector3 position, int duration) { ped.Fight(null); }
        public void ClearAll() { ped.Fight(null); }
        public void EnterVehicle(Vehicle vehicle, VehicleSeat seat) { ped.SetIntoVehicle(vehicle, seat); }
        public void LeaveVehicle() { ped.LeaveVehicle(); }
    }

    public sealed class Vehicle : Entity
    {
        public Vehicle(Vector3 position) : base(position, 1000) { }

        public float Speed { get; set; }
        /// <summary>
        /// Fixed at three for every vehicle, where the game's count depends on the model.
        /// </summary>
        public int PassengerSeats { get { return 3; } }
        public Ped[] Occupants { get { return World.Entities.OfType<Ped>().Where(p => p.CurrentVehicle == this).ToArray(); } }
        public Ped[] Passengers { get { return Occupants.Where(p => p.SeatIndex >= 0).ToArray(); } }
        public Ped Driver { get { return Occupants.FirstOrDefault(p => p.SeatIndex == VehicleSeat.Driver); } }
        public VehicleLockStatus LockStatus { get; set; }
        public bool NeedsToBeHotwired { get; set; }
        public bool EngineRunning { get; set; }
        public Color CustomPrimaryColor { get; set; }
        public Color CustomSecondaryColor { get; set; }
        public VehicleWindowTint WindowTint { get; set; }
        public VehicleWheelType WheelType { get; set; }
        public string NumberPlate { get; set; }
        public float DirtLevel { get; set; }
        public Color NeonLightsColor { get; set; }
        public Color TireSmokeColor { get; set; }
        public bool CanTiresBurst { get; set; }
        public bool IsAxlesStrong { get; set; }

        public bool IsSeatFree(VehicleSeat seat) { return Occupants.All(p => p.SeatIndex != seat); }
        // A plain vehicle has no body parts to fit, and nothing shows its extras and lights.
        public void InstallModKit() { }
        public int GetModCount(VehicleMod mod) { return 0; }
        public void SetMod(VehicleMod mod, int index, bool variations) { }
        public void ToggleMod(VehicleToggleMod mod, bool on) { }
        public void SetNeonLightsOn(VehicleNeonLight light, bool on) { }
    }

    public sealed class Weapon
    {
        public int Ammo { get; set; }
        public bool InfiniteAmmo { get; set; }
    }

    public sealed class WeaponCollection
    {
        readonly Dictionary<WeaponHash, Weapon> owned = new Dictionary<WeaponHash, Weapon>();

        /// <summary>
        /// equipNow and isAmmoLoaded are ignored, whereas the real Give also equips the weapon when
        /// equipNow is set.
        /// </summary>
        public Weapon Give(WeaponHash weaponHash, int ammoCount, bool equipNow, bool isAmmoLoaded)
        {
            if (!owned.TryGetValue(weaponHash, out Weapon w)) owned[weaponHash] = w = new Weapon();
            w.Ammo += ammoCount;
            return w;
        }

        public void RemoveAll() { owned.Clear(); }
    }

    public sealed class Blip
    {
        bool exists = true;

        internal Blip() { World.Blips.Add(this); }

        public BlipColor Color { get; set; }
        public BlipSprite Sprite { get; set; }
        public float Scale { get; set; }
        public bool IsShortRange { get; set; }
        public string Name { get; set; }
        public bool IsFlashing { get; set; }
        public int Alpha { get; set; }

        public bool Exists() { return exists; }
        public void Remove() { exists = false; World.Blips.Remove(this); }
    }

    public sealed class PedGroup
    {
        public PedGroup(int handle) { Handle = handle; }
        public int Handle { get; }
        public void Remove(Ped ped) { Function.Record("REMOVE_PED_FROM_GROUP", ped.Handle, Handle); }
    }

    public struct Model
    {
        /// <summary>
        /// Only the name is kept, and IsLoaded and Request go by it, whereas the real Model(string)
        /// turns the name into the game's hash.
        /// </summary>
        public Model(string name) { Name = name; }

        public string Name { get; }
        public bool IsLoaded { get { return World.LoadedModels.Contains(Name); } }

        /// <summary>Any named model is there to load; the timeout is never needed.</summary>
        public bool Request(int timeout)
        {
            if (!string.IsNullOrEmpty(Name)) World.LoadedModels.Add(Name);
            return IsLoaded;
        }

        public void MarkAsNoLongerNeeded() { World.LoadedModels.Remove(Name); }
    }
}
