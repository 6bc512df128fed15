/*
 * Spawns, arms and steers a crew of up to MaxRecruits allied peds that follow the player on foot
 * or by car, and manages the tuned crew vehicles they drive. TryRecruit picks a ped model from the
 * nearest Franklin-held territory, spawns and equips the ped, and adds it to the player's group.
 * Update is meant to run repeatedly, since its timers compare against DateTime.Now: it prunes the
 * roster, handles horn recall, deals out seats in the player's vehicle, then runs driving,
 * following, combat and healing for each recruit. Per-recruit state lives in Recruit records,
 * while the crew vehicle list and its blip map are shared by all recruits and pruned together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using FranklinTerritoryMod.Model;

namespace FranklinTerritoryMod
{
    public sealed class RecruitmentManager
    {
        private const string DefaultCrewPedModel = "g_m_y_famfor_01";
        private const string FollowCarModel = "cavalcade";

        /// <summary>
        /// Radius around each recruit that UpdateCombat searches for peds in the campaign's hostile
        /// relationship group.
        /// </summary>
        private const float CombatScanRadius = 60f;
        /// <summary>
        /// A recruit farther than this from the player is moved to a safe spot behind the player,
        /// either by the on-foot follow logic or by a horn recall.
        /// </summary>
        private const float LostRecruitDistance = 70f;
        // How long a recruit keeps trying to reach a vehicle seat before the
        // attempt is reset.
        private const float VehicleEntryTimeoutSeconds = 20f;
        /// <summary>
        /// At or above this player-vehicle speed, recruits within 40 units are placed straight into
        /// seats instead of walking to a door. CreateCrewVehicle also doubles its spawn offset
        /// above this speed.
        /// </summary>
        private const float VehicleCatchUpWarpSpeed = 4f;
        /// <summary>
        /// Speed and minimum following distance passed to TASK_VEHICLE_FOLLOW. FollowMinDistance is
        /// also the on-foot gap beyond which a stopped recruit counts as stalled.
        /// </summary>
        private const float FollowDriveSpeed = 35f;
        private const int FollowMinDistance = 8;

        // Spawn-distance band for crew vehicles.
        private const float VehicleSpawnDistance = 12f;
        /// <summary>
        /// Street spawn points closer than the minimum or farther than the maximum from the player
        /// are rejected by CreateCrewVehicle.
        /// </summary>
        private const float MinVehicleSpawnDistance = 7f;
        private const float MaxVehicleSpawnDistance = 200f;

        // Crew-vehicle sharing and pruning.
        private const float CrewVehicleShareRadius = 120f;
        /// <summary>
        /// Within this distance of its personal vehicle, a recruit is set into a seat directly
        /// rather than given an enter task.
        /// </summary>
        private const float CrewVehicleWarpRadius = 12f;
        /// <summary>
        /// An unoccupied crew vehicle farther than this from the player is retired, even when a
        /// recruit still claims it.
        /// </summary>
        private const float CrewVehicleAbandonDistance = 250f;
        /// <summary>
        /// Spacing between UpdateMaintenance top-ups for each recruit.
        /// </summary>
        private static readonly TimeSpan MaintenanceInterval = TimeSpan.FromSeconds(45);

        /// <summary>
        /// The cap applies to living recruits only. Dead ones still in the roster do not count
        /// toward it.
        /// </summary>
        public const int MaxRecruits = 7;

        /// <summary>
        /// Each listed mod is set to its highest available index on every spawned crew vehicle.
        /// Mods the model has no options for are skipped.
        /// </summary>
        private static readonly VehicleMod[] TunedMods =
        {
            VehicleMod.Engine, VehicleMod.Brakes, VehicleMod.Transmission, VehicleMod.Suspension, VehicleMod.Armor,
            VehicleMod.Spoilers, VehicleMod.FrontBumper, VehicleMod.RearBumper, VehicleMod.SideSkirt, VehicleMod.Exhaust,
            VehicleMod.Grille, VehicleMod.Hood, VehicleMod.Fender, VehicleMod.RightFender, VehicleMod.Roof,
            VehicleMod.FrontWheels, VehicleMod.BackWheels, VehicleMod.Horns, VehicleMod.Trim, VehicleMod.Ornaments,
            VehicleMod.Dashboard, VehicleMod.DialDesign, VehicleMod.Seats, VehicleMod.SteeringWheels, VehicleMod.Speakers,
            VehicleMod.Trunk, VehicleMod.EngineBlock, VehicleMod.AirFilter, VehicleMod.Struts, VehicleMod.ArchCover,
            VehicleMod.Aerials, VehicleMod.Tank, VehicleMod.Windows, VehicleMod.Livery
        };

        /// <summary>
        /// Pool of primary weapons for each class, one chosen at random. Every recruit also gets a
        /// pistol on top of it.
        /// </summary>
        private static readonly Dictionary<RecruitClass, WeaponHash[]> WeaponPools = new Dictionary<RecruitClass, WeaponHash[]>
        {
            { RecruitClass.Assault, new[] { WeaponHash.AssaultRifle, WeaponHash.CarbineRifle, WeaponHash.SpecialCarbine, WeaponHash.MicroSMG, WeaponHash.SMG } },
            { RecruitClass.Heavy, new[] { WeaponHash.CombatMG, WeaponHash.MG, (WeaponHash)3686625920u } },
            { RecruitClass.Sniper, new[] { WeaponHash.SniperRifle, WeaponHash.HeavySniper, WeaponHash.MarksmanRifle } }
        };

        private readonly TerritoryManager _territories;
        private readonly CampaignManager _campaign;
        /// <summary>
        /// Holds living recruits and also dead ones for up to 30 seconds after their death is
        /// announced, until PruneRoster drops them.
        /// </summary>
        private readonly List<Recruit> _recruits = new List<Recruit>();
        /// <summary>
        /// Vehicles spawned by CreateCrewVehicle. Several recruits can share one through
        /// FindOrCreateFollowVehicle.
        /// </summary>
        private readonly List<Vehicle> _crewVehicles = new List<Vehicle>();
        /// <summary>
        /// Keyed by vehicle handle, so RetireCrewVehicle can still remove a blip after its vehicle
        /// has stopped existing.
        /// </summary>
        private readonly Dictionary<int, Blip> _crewVehicleBlips = new Dictionary<int, Blip>();
        private readonly Random _rng = new Random();
        /// <summary>
        /// Wrapper around the player's ped group. It stays null until the first recruit, is
        /// refreshed on every recruit, and is used by DismissAll.
        /// </summary>
        private PedGroup _crew;
        /// <summary>
        /// Earliest time the next horn recall may fire. MinValue lets the first press through.
        /// </summary>
        private DateTime _nextHornRecall = DateTime.MinValue;
        /// <summary>
        /// Horn state from the previous check, so that only the transition to pressed triggers a
        /// recall.
        /// </summary>
        private bool _hornWasPressed;

        public RecruitmentManager(TerritoryManager territories, CampaignManager campaign)
        {
            _territories = territories;
            _campaign = campaign;
        }

        /// <summary>
        /// Dead recruits awaiting pruning are excluded, so this can be lower than the roster size.
        /// </summary>
        public int ActiveRecruitCount => _recruits.Count(r => r.Ped != null && r.Ped.Exists() && !r.Ped.IsDead);
        /// <summary>
        /// Incremented once per recruit death in Update. ResetCrewLost and RestoreCrewLost are the
        /// only other writers.
        /// </summary>
        public int CrewLost { get; private set; }
        /// <summary>
        /// Zero or negative values leave the current count unchanged.
        /// </summary>
        public void RestoreCrewLost(int value) { if (value > 0) CrewLost = value; }
        public void ResetCrewLost() => CrewLost = 0;

        /// <summary>
        /// Returns false with a message, adding nothing, when the crew is full, the model fails to
        /// load, or no spawn spot works. On success the recruit is armed, grouped, blipped and
        /// appended to the roster.
        /// </summary>
        public bool TryRecruit(RecruitClass cls, out string message)
        {
            // Pruning first frees slots held by recruits that died more than 30 seconds ago or no
            // longer exist.
            PruneRoster();

            if (ActiveRecruitCount >= MaxRecruits)
            {
                message = $"~r~Franklin's crew is full~s~ ({MaxRecruits} max). Dismiss someone first.";
                return false;
            }

            Vector3 playerPos = Game.Player.Character.Position;
            // The nearest Franklin-controlled territory other than franklin_home, measured from
            // the player. It is null when Franklin holds none of them.
            TerritoryDefinition source = _territories.AllTerritories
                .Where(d => d.Id != "franklin_home"
                            && _territories.GetState(d.Id).Status == TerritoryStatus.Franklin)
                .OrderBy(d => (d.Position - playerPos).Length())
                .FirstOrDefault();

            // Falls back to the default model when no territory qualifies, when its faction lookup
            // returns null, or when that faction has no ped model.
            string modelName = source == null
                ? DefaultCrewPedModel
                : _territories.GetFaction(source.FactionId)?.PedModel ?? DefaultCrewPedModel;

            var model = new GTA.Model(modelName);
            // Requests the model with a 1000 ms timeout. IsLoaded then decides whether spawning
            // can go ahead.
            model.Request(1000);
            if (!model.IsLoaded)
            {
                message = "~r~Couldn't load a recruit model.~s~";
                return false;
            }

            Ped player = Game.Player.Character;
            Ped ped = SpawnRecruitPed(model, player);
            // The model is released whether or not the spawn succeeded; the spawned ped keeps its
            // own reference.
            model.MarkAsNoLongerNeeded();
            if (ped == null)
            {
                message = "~r~Couldn't spawn the recruit here.~s~ Try again on foot, in open ground -- and if it keeps failing, dismiss the crew to free the game's ped budget.";
                return false;
            }

            // Equipping happens before the record is built, so the Heavy class's raised MaxHealth
            // is what gets stored.
            EquipClass(ped, cls);
            // Recruits share Franklin's relationship group so they don't turn on him.
            ped.RelationshipGroup = player.RelationshipGroup;
            ped.CanBeDraggedOutOfVehicle = false;
            // Persistence keeps the game from cleaning the ped up while it is on the roster.
            // Update and DismissAll clear it again when the ped dies or is dismissed.
            ped.IsPersistent = true;
            // With this set, an injured recruit dies, which lets the IsDead branch in Update
            // announce and release it.
            Function.Call(Hash.SET_PED_DIES_WHEN_INJURED, ped.Handle, true);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, 46, true);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, 5, true);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, 0, true);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped.Handle, 1, true);
            Function.Call(Hash.SET_PED_COMBAT_ABILITY, ped.Handle, 100);
            Function.Call(Hash.SET_PED_COMBAT_RANGE, ped.Handle, 2);
            Function.Call(unchecked((Hash)(-5650329060376590909L)), ped.Handle, 1f);
            Function.Call(unchecked((Hash)(-6399063077906526660L)), ped.Handle, 1f);

            // The player's own group handle is used, so the recruit follows the player like a
            // normal group member.
            int crewGroup = EnsureCrewGroup();
            Function.Call(Hash.SET_PED_AS_GROUP_MEMBER, ped.Handle, crewGroup);
            // Keeps the recruit in the group regardless of distance, alongside the very large
            // separation range set in EnsureCrewGroup.
            Function.Call(Hash.SET_PED_NEVER_LEAVES_GROUP, ped.Handle, true);
            Function.Call((Hash)3327951495314425415, ped.Handle, crewGroup, true);

            // Short-range blip in Franklin's colour, labelled with the class. Update or DismissAll
            // removes it.
            Blip blip = ped.AddBlip();
            blip.Color = TerritoryOverlay.FranklinBlipColor;
            blip.Scale = 0.8f;
            blip.IsShortRange = true;
            blip.Name = $"Franklin's Crew ({cls})";

            // MaxHealth is captured here and later used as the cap for healing and the base for
            // the health percentage in ReportCrewStatus.
            _recruits.Add(new Recruit
            {
                Ped = ped,
                Class = cls,
                SourceTerritoryId = source?.Id,
                Blip = blip,
                MaxHealth = ped.MaxHealth
            });
            // The territory name is only mentioned when a source territory supplied the model.
            string sourceNote = source != null ? $" ({source.Name} colors)" : "";
            message = $"~g~Recruited~s~ a {cls}{sourceNote}. Crew: {ActiveRecruitCount}/{MaxRecruits}.";
            return true;
        }

        /// <summary>
        /// Looks up the player's group again on every call, so _crew always wraps the current group
        /// handle. It widens the separation range so members are not dropped for distance and sets
        /// formation 0 before returning the handle.
        /// </summary>
        private int EnsureCrewGroup()
        {
            int groupHandle = Function.Call<int>(Hash.GET_PLAYER_GROUP, Game.Player.Handle);
            _crew = new PedGroup(groupHandle);
            Function.Call(Hash.SET_GROUP_SEPARATION_RANGE, groupHandle, 9999.0f);
            Function.Call(Hash.SET_GROUP_FORMATION, groupHandle, 0);
            return groupHandle;
        }

        // Recruit spawn: a few offsets around the player (or the player's
        // vehicle), falling back to a safe spot near the player.
        private static Ped SpawnRecruitPed(GTA.Model model, Ped player)
        {
            // Offsets are measured from the player's vehicle when the player is in one, so
            // recruits appear around the car rather than inside it.
            Entity reference = player.CurrentVehicle != null && player.CurrentVehicle.Exists() ? (Entity)player.CurrentVehicle : player;
            Vector3 fwd = reference.ForwardVector, right = reference.RightVector;
            // Candidate points: 3 units ahead, right, left and behind, then 6 ahead. The first
            // position where CreatePed succeeds wins.
            Vector3[] offsets =
            {
                reference.Position + fwd * 3f, reference.Position + right * 3f,
                reference.Position - right * 3f, reference.Position - fwd * 3f,
                reference.Position + fwd * 6f
            };
            foreach (Vector3 offset in offsets)
            {
                Ped ped = World.CreatePed(model, offset);
                if (ped != null) return ped;
            }
            // A Vector3.Zero result is treated as no safe spot found, so the method returns null.
            Vector3 snapped = World.GetSafeCoordForPed(player.Position, false);
            return snapped != Vector3.Zero ? World.CreatePed(model, snapped) : null;
        }

        /// <summary>
        /// Strips the ped's default weapons, gives a random primary from the class pool plus a
        /// pistol with infinite ammo, and sets armour, critical-hit immunity and class-specific
        /// health and accuracy.
        /// </summary>
        private void EquipClass(Ped ped, RecruitClass cls)
        {
            ped.Weapons.RemoveAll();
            WeaponHash[] pool = WeaponPools[cls];
            // For example, the Sniper pool has three entries, so Next(3) yields 0, 1 or 2 and
            // picks one of the three rifles.
            WeaponHash primary = pool[_rng.Next(pool.Length)];
            // The primary is given equipped and in hand. The pistol is added without being
            // equipped.
            Weapon primaryWeapon = ped.Weapons.Give(primary, 999, true, true);
            Weapon pistol = ped.Weapons.Give(WeaponHash.Pistol, 250, false, true);
            primaryWeapon.InfiniteAmmo = true;
            pistol.InfiniteAmmo = true;
            ped.Armor = 100;
            ped.CanSufferCriticalHits = false;

            // Heavy trades accuracy for 200 health. Sniper and Assault keep the model's default
            // health and differ only in accuracy.
            switch (cls)
            {
                case RecruitClass.Heavy:
                    ped.MaxHealth = 200;
                    ped.Health = 200;
                    ped.Accuracy = 55;
                    break;
                case RecruitClass.Sniper:
                    ped.Accuracy = 85;
                    break;
                default:
                    ped.Accuracy = 70;
                    break;
            }
        }

        /// <summary>
        /// Once per call: prunes, then handles horn recall and seat assignment for the whole crew,
        /// then runs the per-recruit steps for each living recruit in roster order.
        /// </summary>
        public void Update()
        {
            PruneRoster();
            // With an empty roster there is nothing to steer, so horn handling is skipped as well.
            if (_recruits.Count == 0) return;

            Ped player = Game.Player.Character;
            Vehicle playerVehicle = player.CurrentVehicle;

            // Seats are assigned before the per-recruit loop, so UpdateVehicleFollow sees the
            // current RideWithPlayer flag.
            CheckHornRecall(player, playerVehicle);
            AssignSeats(playerVehicle);

            foreach (Recruit r in _recruits)
            {
                if (r.Ped == null || !r.Ped.Exists()) continue;

                // A death is processed once, guarded by DeathAnnounced. The record stays in the
                // roster until PruneRoster drops it 30 seconds after DiedAt.
                if (r.Ped.IsDead)
                {
                    if (!r.DeathAnnounced)
                    {
                        // ActiveRecruitCount already excludes this dead ped, so the shown count is
                        // the surviving crew.
                        GTA.UI.Notify($"~r~{r.Class} down.~s~ Franklin's crew: {ActiveRecruitCount}/{MaxRecruits}.");
                        r.DeathAnnounced = true;
                        r.DiedAt = DateTime.Now;
                        CrewLost++;
                        if (r.Blip != null && r.Blip.Exists()) r.Blip.Remove();
                        // Releasing persistence lets the game remove the body on its own schedule.
                        r.Ped.IsPersistent = false;
                        r.Ped.MarkAsNoLongerNeeded();
                    }
                    continue;
                }

                // Driver promotion runs before following, so a recruit who takes the wheel is
                // handled as a driver in the same call.
                PromoteToDriverIfNeeded(r, playerVehicle);
                UpdateVehicleFollow(r, player, playerVehicle);
                UpdateCombat(r, player);
                UpdateMaintenance(r);
            }
        }


        // Deals the player vehicle's passenger seats between crew members.
        // Crew already aboard keep their seats; the rest are assigned in
        // roster order while seats remain. Without a player vehicle nobody
        // rides with the player.
        private void AssignSeats(Vehicle playerVehicle)
        {
            // Example: four passenger seats with one stranger aboard leaves three free. One
            // recruit already aboard gives settled = 1, so the next two recruits in roster order
            // get RideWithPlayer and any others follow in their own vehicles.
            List<Recruit> living = _recruits.Where(r => r.Ped != null && r.Ped.Exists() && !r.Ped.IsDead).ToList();
            if (living.Count == 0) return;

            // Without a player vehicle, every flag is cleared, so the follow logic sends recruits
            // toward their own crew vehicles on the next drive.
            if (playerVehicle == null || !playerVehicle.Exists())
            {
                foreach (Recruit r in living) r.RideWithPlayer = false;
                return;
            }

            // Seats taken by non-crew passengers are not available.
            int free = playerVehicle.PassengerSeats;
            // Only non-crew passengers reduce the count; crew already aboard are counted through
            // settled instead.
            foreach (Ped occupant in playerVehicle.Passengers)
            {
                if (occupant == null || !occupant.Exists()) continue;
                if (living.Any(r => r.Ped == occupant)) continue;
                free--;
            }

            // Crew already aboard are counted first, so they consume seats before anyone still
            // outside is considered.
            int settled = 0;
            foreach (Recruit r in living)
            {
                // Already boarded this vehicle.
                if (r.Ped.CurrentVehicle == playerVehicle)
                {
                    r.RideWithPlayer = true;
                    settled++;
                }
            }
            foreach (Recruit r in living)
            {
                // Already boarded -- never displace someone mid-ride.
                if (r.Ped.CurrentVehicle == playerVehicle) continue;
                // Once settled reaches free, every later recruit in the roster is set to follow
                // rather than board.
                r.RideWithPlayer = settled < free;
                if (r.RideWithPlayer)
                {
                    settled++;
                }
            }
        }

        // Unlocks the vehicle and starts its engine so recruits can board and drive it.
        private static void PrepareForBoarding(Vehicle vehicle)
        {
            // Does nothing for a null or missing vehicle. The lock, hotwire and engine flags are
            // only written when needed.
            if (vehicle == null || !vehicle.Exists()) return;
            if (vehicle.LockStatus != VehicleLockStatus.Unlocked) vehicle.LockStatus = VehicleLockStatus.Unlocked;
            vehicle.NeedsToBeHotwired = false;
            if (!vehicle.EngineRunning) vehicle.EngineRunning = true;
        }

        // Issues an enter-vehicle task unless one is already underway for the
        // same vehicle, so the running attempt isn't restarted.
        private static void TryEnterVehicle(Recruit r, Vehicle vehicle, VehicleSeat seat)
        {
            // An attempt counts as underway only when the stored target still exists, is the same
            // vehicle and has a start time other than the MaxValue sentinel.
            bool entryAlreadyRequested =
                r.EntryTarget != null && r.EntryTarget.Exists() && r.EntryTarget == vehicle
                && r.VehicleEntryStartedAt != DateTime.MaxValue;
            if (entryAlreadyRequested) return;
            r.Ped.Task.EnterVehicle(vehicle, seat);
            // The start time feeds the 20-second timeout in UpdateVehicleFollow.
            r.VehicleEntryStartedAt = DateTime.Now;
            r.EntryTarget = vehicle;
        }

        /// <summary>
        /// Resets both markers, so the next TryEnterVehicle call issues a fresh task.
        /// </summary>
        private static void ClearEntryAttempt(Recruit r)
        {
            r.VehicleEntryStartedAt = DateTime.MaxValue;
            r.EntryTarget = null;
        }

        // Horn recall (toggled in the mod settings): a fresh horn press, at most
        // once every 3 s, brings the crew in. Stragglers are moved behind the
        // player; others board the player's vehicle if a seat is free, or their
        // own crew vehicle otherwise.
        private void CheckHornRecall(Ped player, Vehicle playerVehicle)
        {
            // With the setting off, the horn state is not tracked at all.
            if (!FranklinModSettings.HornRecallsCrew) return;
            // Resetting the edge state on foot makes the first press after getting back in count
            // as fresh.
            if (playerVehicle == null || !playerVehicle.Exists())
            {
                _hornWasPressed = false;
                return;
            }

            // Either check being true counts as pressed; freshPress then keeps a held horn from
            // firing again.
            bool pressed = Game.IsControlPressed(0, Control.VehicleHorn) || Game.IsControlJustPressed(0, Control.VehicleHorn);
            bool freshPress = pressed && !_hornWasPressed;
            _hornWasPressed = pressed;
            // The cooldown is only started by a press that actually triggers a recall.
            if (!freshPress || DateTime.Now < _nextHornRecall) return;
            _nextHornRecall = DateTime.Now.AddSeconds(3);

            // Evaluated once before the loop, so the same free-seat answer applies to every
            // recruit handled in this recall.
            bool seatFree = HasFreeSeat(playerVehicle);
            int moved = 0;
            foreach (Recruit r in _recruits)
            {
                if (r.Ped == null || !r.Ped.Exists() || r.Ped.IsDead) continue;
                if (r.Ped.CurrentVehicle == playerVehicle) continue;

                float distance = (r.Ped.Position - player.Position).Length();
                // Far recruits are moved 5 units behind the player. They are counted as moved even
                // when no safe spot is returned.
                if (distance > LostRecruitDistance)
                {
                    Vector3 behind = World.GetSafeCoordForPed(player.Position - player.ForwardVector * 5f, false);
                    if (behind != Vector3.Zero)
                    {
                        r.Ped.Position = behind;
                        r.Ped.Task.ClearAll();
                        r.StalledSince = DateTime.MaxValue;
                    }
                    moved++;
                }
                else if (r.Ped.IsInVehicle())
                {
                    // A recruit in another vehicle is told to get out only when the player's
                    // vehicle has a free seat.
                    if (seatFree)
                    {
                        r.Ped.Task.LeaveVehicle();
                        r.VehicleFollowTasked = false;
                        moved++;
                    }
                }
                else
                {
                    // The entry state is cleared first, so TryEnterVehicle issues a new task even
                    // if an attempt at this vehicle was already pending.
                    if (seatFree)
                    {
                        ClearEntryAttempt(r);
                        TryEnterVehicle(r, playerVehicle, VehicleSeat.Any);
                    }
                    else if (r.PersonalVehicle != null && r.PersonalVehicle.Exists())
                    {
                        ClearDeadOccupants(r.PersonalVehicle);
                        PrepareForBoarding(r.PersonalVehicle);
                        // Takes the driver seat when the crew vehicle has no driver, otherwise the
                        // first free passenger seat. Nothing happens when neither is available.
                        VehicleSeat? seat = r.PersonalVehicle.Driver == null ? VehicleSeat.Driver : FreeSeatOf(r.PersonalVehicle);
                        if (seat.HasValue)
                        {
                            r.Ped.Task.ClearAll();
                            // SetIntoVehicle places the ped in the seat immediately, skipping the
                            // walk to the door.
                            r.Ped.SetIntoVehicle(r.PersonalVehicle, seat.Value);
                            ClearEntryAttempt(r);
                            r.VehicleFollowTasked = false;
                        }
                    }
                    else
                    {
                        // With no seat anywhere, tasks are cleared and the stall timer is reset.
                        r.Ped.Task.ClearAll();
                        r.StalledSince = DateTime.MaxValue;
                    }
                    moved++;
                }
            }
            if (moved > 0) GTA.UI.Notify($"~g~Crew moving in~s~ ({moved}).");
        }

        /// <summary>
        /// Drops recruits whose ped is null or gone, and dead ones announced more than 30 seconds
        /// ago, then prunes crew vehicles against the updated roster.
        /// </summary>
        private void PruneRoster()
        {
            _recruits.RemoveAll(r => r.Ped == null || !r.Ped.Exists()
                                     || (r.DeathAnnounced && (DateTime.Now - r.DiedAt).TotalSeconds > 30));
            PruneCrewVehicles();
        }

        // Retires crew vehicles that are gone, unused, or left empty far behind.
        private void PruneCrewVehicles()
        {
            // Iterates a copy because RetireCrewVehicle removes from _crewVehicles during the
            // loop.
            Vector3 playerPos = Game.Player.Character.Position;
            foreach (Vehicle vehicle in _crewVehicles.ToList())
            {
                if (vehicle == null)
                {
                    _crewVehicles.Remove(vehicle);
                    continue;
                }

                bool gone = !vehicle.Exists() || vehicle.IsDead;
                // Occupied means any living occupant, whether crew, player or stranger.
                bool occupied = vehicle.Exists() && vehicle.Occupants.Any(o => o != null && o.Exists() && !o.IsDead);
                bool claimed = _recruits.Any(r => r.Ped != null && r.Ped.Exists() && !r.Ped.IsDead && r.PersonalVehicle == vehicle);
                bool unused = vehicle.Exists() && !occupied && !claimed;
                // Example: an empty crew vehicle claimed by a living recruit 100 units away is
                // kept. The same vehicle 300 units away is abandoned and retired despite the
                // claim.
                bool abandoned = vehicle.Exists() && !occupied && (vehicle.Position - playerPos).Length() > CrewVehicleAbandonDistance;
                if (!gone && !unused && !abandoned) continue;
                RetireCrewVehicle(vehicle);
            }
        }

        /// <summary>
        /// Removes the tracked blip by handle and any blip still attached to the vehicle, then
        /// deletes the vehicle if it exists and drops it from the list. Recruits pointing at it are
        /// cleared so the follow logic finds or creates another.
        /// </summary>
        private void RetireCrewVehicle(Vehicle vehicle)
        {
            // The handle is read first because the blip map is keyed by it.
            int handle = vehicle.Handle;
            Blip blip;
            if (_crewVehicleBlips.TryGetValue(handle, out blip))
            {
                if (blip != null && blip.Exists()) blip.Remove();
                _crewVehicleBlips.Remove(handle);
            }
            if (vehicle.Exists())
            {
                if (vehicle.CurrentBlip != null && vehicle.CurrentBlip.Exists()) vehicle.CurrentBlip.Remove();
                vehicle.IsPersistent = false;
                vehicle.Delete();
            }
            _crewVehicles.Remove(vehicle);
            foreach (Recruit r in _recruits)
            {
                if (r.PersonalVehicle == vehicle) r.PersonalVehicle = null;
            }
        }

        // A recruit riding as a passenger in a vehicle without a working driver
        // (other than the player's) takes the wheel.
        private void PromoteToDriverIfNeeded(Recruit r, Vehicle playerVehicle)
        {
            // Returns early when the recruit is on foot, in the player's vehicle, already driving,
            // or riding with a driver who is alive and not injured.
            Vehicle current = r.Ped.CurrentVehicle;
            if (current == null || !current.Exists()) return;
            if (playerVehicle != null && current == playerVehicle) return;
            if (r.Ped.SeatIndex == VehicleSeat.Driver) return;
            Ped driver = current.Driver;
            if (driver != null && driver.Exists() && !driver.IsDead && !driver.IsInjured) return;
            // The recruit is moved into the driver seat at once and adopts this vehicle as its
            // own. NextFollowRetask is set to MinValue so the stuck retask timer is already due.
            r.Ped.SetIntoVehicle(current, VehicleSeat.Driver);
            r.PersonalVehicle = current;
            r.NextFollowRetask = DateTime.MinValue;
        }

        /// <summary>
        /// When the player is in a vehicle, the recruit either boards it or drives its own crew
        /// vehicle after it. When the player is on foot, the recruit gets out near the player and
        /// is un-stuck or moved back if it stalls or falls too far behind.
        /// </summary>
        private void UpdateVehicleFollow(Recruit r, Ped player, Vehicle playerVehicle)
        {
            if (playerVehicle != null && playerVehicle.Exists())
            {
                // Reaching the player's vehicle ends any pending entry and follow state.
                if (r.Ped.CurrentVehicle == playerVehicle)
                {
                    ClearEntryAttempt(r);
                    r.VehicleFollowTasked = false;
                    return;
                }

                // An entry attempt older than 20 seconds is cancelled, so TryEnterVehicle below
                // starts a new one.
                if (r.VehicleEntryStartedAt != DateTime.MaxValue
                    && (DateTime.Now - r.VehicleEntryStartedAt).TotalSeconds >= VehicleEntryTimeoutSeconds)
                {
                    r.Ped.Task.ClearAll();
                    ClearEntryAttempt(r);
                }

                if (r.RideWithPlayer)
                {
                    // While the player is moving, nearby recruits are placed straight into a seat.
                    if (playerVehicle.Speed >= VehicleCatchUpWarpSpeed
                        && (r.Ped.Position - playerVehicle.Position).Length() < 40f)
                    {
                        VehicleSeat? seat = FreeSeatOf(playerVehicle);
                        if (seat.HasValue)
                        {
                            r.Ped.Task.ClearAll();
                            r.Ped.SetIntoVehicle(playerVehicle, seat.Value);
                            ClearEntryAttempt(r);
                            return;
                        }
                    }
                    // When no seat is free or the player is slow, the recruit is given an enter
                    // task, which is not reissued while the same attempt is pending.
                    TryEnterVehicle(r, playerVehicle, VehicleSeat.Any);
                    return;
                }

                // A missing personal vehicle is replaced by a nearby shared crew vehicle with a
                // free seat, or a newly spawned one.
                if (r.PersonalVehicle == null || !r.PersonalVehicle.Exists())
                    r.PersonalVehicle = FindOrCreateFollowVehicle(r, r.Ped.Position);
                // When no vehicle could be found or spawned, nothing more happens in this call;
                // the next Update tries again.
                if (r.PersonalVehicle == null) return;

                if (r.Ped.CurrentVehicle != r.PersonalVehicle)
                {
                    ClearDeadOccupants(r.PersonalVehicle);
                    PrepareForBoarding(r.PersonalVehicle);
                    // Driver seat when the vehicle has no driver, otherwise the first free
                    // passenger seat. A full vehicle leaves the recruit where it is for now.
                    VehicleSeat? seat = r.PersonalVehicle.Driver == null ? VehicleSeat.Driver : FreeSeatOf(r.PersonalVehicle);
                    if (!seat.HasValue) return;

                    float distance = (r.Ped.Position - r.PersonalVehicle.Position).Length();
                    bool playerMoving = playerVehicle.Speed >= VehicleCatchUpWarpSpeed;
                    // Example: at 10 units the recruit is always seated directly. At 30 units it
                    // is seated directly only while the player drives at speed 4 or above, and
                    // otherwise walks.
                    if (distance <= CrewVehicleWarpRadius || (playerMoving && distance <= 40f))
                    {
                        r.Ped.Task.ClearAll();
                        r.Ped.SetIntoVehicle(r.PersonalVehicle, seat.Value);
                        ClearEntryAttempt(r);
                        r.VehicleFollowTasked = false;
                    }
                    else
                    {
                        // Any passenger seat is accepted for a walking entry; only the driver seat
                        // is requested specifically.
                        TryEnterVehicle(r, r.PersonalVehicle, seat.Value == VehicleSeat.Driver ? VehicleSeat.Driver : VehicleSeat.Any);
                        r.VehicleFollowTasked = false;
                    }
                }
                else if (r.PersonalVehicle.Driver == r.Ped)
                {
                    // Stuck means the vehicle is almost stationary while the driver is more than
                    // 25 units from the player.
                    bool stuck = r.PersonalVehicle.Speed < 1f && (r.Ped.Position - player.Position).Length() > 25f;
                    // The follow task is issued once, and reissued at most every 5 seconds while
                    // stuck.
                    if (!r.VehicleFollowTasked || (stuck && DateTime.Now >= r.NextFollowRetask))
                    {
                        Function.Call(Hash.TASK_VEHICLE_FOLLOW, r.Ped.Handle, r.PersonalVehicle.Handle, playerVehicle.Handle,
                            FollowDriveSpeed, 1074528293, FollowMinDistance);
                        r.VehicleFollowTasked = true;
                        r.NextFollowRetask = DateTime.Now.AddSeconds(5);
                    }
                }
                return;
            }

            // Player on foot.
            ClearEntryAttempt(r);
            r.VehicleFollowTasked = false;
            if (r.Ped.CurrentVehicle != null)
            {
                // A recruit in a vehicle gets out only within 15 units of the player. Farther away
                // it stays seated and skips the foot logic.
                if ((r.Ped.Position - player.Position).Length() < 15f) r.Ped.Task.LeaveVehicle();
                return;
            }

            // Recruits boarding a vehicle or fighting are left alone, so stall and distance
            // handling never interrupts those tasks.
            if (r.Ped.IsGettingIntoAVehicle) return;
            if (r.Ped.IsInCombat) return;

            float gap = (r.Ped.Position - player.Position).Length();
            // Example: a recruit standing still 12 units away is stalled. After 3 seconds of that,
            // its tasks are cleared and the timer restarts.
            bool stalled = gap > FollowMinDistance && r.Ped.IsStopped;
            if (!stalled)
            {
                r.StalledSince = DateTime.MaxValue;
            }
            else
            {
                if (r.StalledSince == DateTime.MaxValue) r.StalledSince = DateTime.Now;
                if ((DateTime.Now - r.StalledSince).TotalSeconds >= 3)
                {
                    r.Ped.Task.ClearAll();
                    r.StalledSince = DateTime.MaxValue;
                }
            }

            // A recruit more than 70 units behind is moved 3 units behind the player, unless no
            // safe spot is found.
            if (gap > LostRecruitDistance)
            {
                Vector3 behind = World.GetSafeCoordForPed(player.Position - player.ForwardVector * 3f, false);
                if (behind != Vector3.Zero)
                {
                    r.Ped.Position = behind;
                    r.Ped.Task.ClearAll();
                }
            }
        }

        /// <summary>
        /// NextMaintenance starts at default(DateTime), so the first call runs at once. Each top-up
        /// then schedules the next one 45 seconds later.
        /// </summary>
        private void UpdateMaintenance(Recruit r)
        {
            if (DateTime.Now < r.NextMaintenance) return;
            r.NextMaintenance = DateTime.Now.Add(MaintenanceInterval);
            // Restores a quarter of MaxHealth, capped at MaxHealth. Example: MaxHealth 200 at
            // health 120 gives 170; at health 180 it gives 200.
            if (r.Ped.Health < r.MaxHealth) r.Ped.Health = Math.Min(r.MaxHealth, r.Ped.Health + r.MaxHealth / 4);
            r.Ped.Armor = 100;
        }

        /// <summary>
        /// Throttled to once every 2.5 seconds per recruit. It targets the nearest living,
        /// uninjured ped in the hostile group within 60 units.
        /// </summary>
        private void UpdateCombat(Recruit r, Ped player)
        {
            if (DateTime.Now < r.NextCombatRetask) return;
            r.NextCombatRetask = DateTime.Now.AddSeconds(2.5);

            Ped target = World.GetNearbyPeds(r.Ped.Position, CombatScanRadius)
                .Where(p => p != null && p.Exists() && !p.IsDead && !p.IsInjured && p.RelationshipGroup == _campaign.HostileGroupId)
                .OrderBy(p => (p.Position - r.Ped.Position).Length())
                .FirstOrDefault();
            if (target == null)
            {
                // With no target left, a recruit still in combat has its tasks cleared, so it
                // returns to following.
                if (r.Ped.IsInCombat) r.Ped.Task.ClearAll();
                return;
            }
            // The fight task is not reissued while the recruit is already fighting this same
            // target.
            if (r.Ped.IsInCombatAgainst(target)) return;
            r.Ped.Task.FightAgainst(target);
        }

        /// <summary>
        /// Deletes dead non-player occupants, so their seats count as free for FreeSeatOf and the
        /// driver check.
        /// </summary>
        private static void ClearDeadOccupants(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists()) return;
            foreach (Ped occupant in vehicle.Occupants)
            {
                if (occupant == null || !occupant.Exists() || occupant.IsPlayer) continue;
                if (occupant.IsDead) occupant.Delete();
            }
        }

        private static bool HasFreeSeat(Vehicle vehicle) => FreeSeatOf(vehicle).HasValue;

        /// <summary>
        /// Checks passenger seat indices from 0 up to PassengerSeats minus one and returns the
        /// first free one. The driver seat is never returned, and a null or missing vehicle gives
        /// null.
        /// </summary>
        private static VehicleSeat? FreeSeatOf(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists()) return null;
            for (int i = 0; i < vehicle.PassengerSeats; i++)
            {
                VehicleSeat seat = (VehicleSeat)i;
                if (vehicle.IsSeatFree(seat)) return seat;
            }
            return null;
        }

        /// <summary>
        /// Moves each living recruit on foot into a formation slot behind the player and clears its
        /// tasks. Returns false with a message when nobody could be placed.
        /// </summary>
        public bool CallCrew(out string message)
        {
            Ped player = Game.Player.Character;
            int recalled = 0;
            for (int i = 0; i < _recruits.Count; i++)
            {
                Recruit r = _recruits[i];
                if (r.Ped == null || !r.Ped.Exists() || r.Ped.IsDead) continue;
                if (r.Ped.IsInVehicle()) continue;
                // Formation offsets behind the player: two columns either side,
                // each rank a few steps further back.
                Vector3 slot = new Vector3((i % 2 == 0 ? -2f : 2f), -3f - (i / 2) * 1.5f, 0f);
                Vector3 target = World.GetSafeCoordForPed(player.Position + player.RightVector * slot.X + player.ForwardVector * slot.Y, false);
                // A slot with no safe coordinate is skipped, and that recruit is not counted.
                if (target == Vector3.Zero) continue;
                r.Ped.Position = target;
                r.Ped.Task.ClearAll();
                // Resets the retask timer, so a stuck vehicle follow can be reissued at once after
                // the regroup.
                r.NextFollowRetask = DateTime.MinValue;
                recalled++;
            }
            message = recalled > 0 ? $"~g~Crew called in~s~ ({recalled} regrouped)." : "~o~No crew available to call in right now.~s~";
            return recalled > 0;
        }

        /// <summary>
        /// Restores every living recruit to its recorded MaxHealth and full armour, skipping the
        /// 45-second maintenance schedule.
        /// </summary>
        public bool ResupplyCrew(out string message)
        {
            int healed = 0;
            foreach (Recruit r in _recruits)
            {
                if (r.Ped == null || !r.Ped.Exists() || r.Ped.IsDead) continue;
                r.Ped.Health = r.MaxHealth;
                r.Ped.Armor = 100;
                healed++;
            }
            message = healed > 0 ? $"~g~Crew patched up~s~ ({healed} back to full health and armor)." : "~o~No crew to resupply.~s~";
            return healed > 0;
        }

        // Sets a waypoint to the nearest crew vehicle.
        public bool WaypointCrewVehicle(out string message)
        {
            Vector3 playerPos = Game.Player.Character.Position;
            Vector3? dest = _crewVehicles
                .Where(v => v != null && v.Exists())
                .OrderBy(v => (v.Position - playerPos).Length())
                .Select(v => (Vector3?)v.Position)
                .FirstOrDefault();
            if (dest == null) { message = "~o~No crew vehicle out there.~s~ Use \"Spawn Crew Vehicle\" to drop one."; return false; }
            // Only X and Y are passed, since the waypoint call takes a map position without
            // height.
            Function.Call(Hash.SET_NEW_WAYPOINT, dest.Value.X, dest.Value.Y);
            // The distance shown is the straight-line length, truncated to whole units.
            message = $"~g~Waypoint set~s~ to the crew vehicle ({(int)(dest.Value - playerPos).Length()}m away).";
            return true;
        }

        /// <summary>
        /// Sends one summary notification, then one per living recruit. Status priority is
        /// fighting, then driving or riding, then catching up when more than 25 units away,
        /// otherwise following.
        /// </summary>
        public void ReportCrewStatus()
        {
            int living = ActiveRecruitCount;
            if (living == 0)
            {
                GTA.UI.Notify("~o~No crew.~s~ Recruit someone from the Crew menu.");
                return;
            }
            GTA.UI.Notify($"~b~Franklin's crew~s~: {living}/{MaxRecruits} active, {_crewVehicles.Count(v => v != null && v.Exists())} vehicle(s).");
            Vector3 playerPos = Game.Player.Character.Position;
            foreach (Recruit r in _recruits)
            {
                if (r.Ped == null || !r.Ped.Exists() || r.Ped.IsDead) continue;
                int meters = (int)(r.Ped.Position - playerPos).Length();
                string where = r.Ped.IsInCombat ? "~r~fighting~s~"
                    : r.Ped.IsInVehicle() ? (r.Ped.SeatIndex == VehicleSeat.Driver ? "driving" : "riding")
                    : meters > 25 ? "~o~catching up~s~" : "following";
                // Guards against a zero MaxHealth. Example: health 150 of 200 reports 75%.
                int pct = r.MaxHealth > 0 ? (int)(100f * r.Ped.Health / r.MaxHealth) : 0;
                GTA.UI.Notify($"{r.Class}: {where}, {pct}% HP, {meters}m");
            }
        }

        // Returns a crew vehicle within CrewVehicleShareRadius of near that has
        // a free passenger seat, or spawns a new one.
        private Vehicle FindOrCreateFollowVehicle(Recruit forRecruit, Vector3 near)
        {
            // Only vehicles within 120 units of near with a free passenger seat qualify; the
            // closest one wins.
            Vehicle existing = _crewVehicles
                .Where(v => v != null && v.Exists())
                .Where(v => (v.Position - near).Length() <= CrewVehicleShareRadius)
                .Where(v => FreeSeatOf(v) != null)
                .OrderBy(v => (v.Position - near).Length())
                .FirstOrDefault();
            if (existing != null) return existing;
            // May return null when no street spawn point qualifies or the model fails to load.
            return CreateCrewVehicle();
        }

        // Spawns a fresh crew vehicle on a street behind or beside the player,
        // further back when the player is driving fast.
        private Vehicle CreateCrewVehicle()
        {
            Ped player = Game.Player.Character;
            Vehicle drivenVehicle = player.CurrentVehicle;
            Entity reference = drivenVehicle != null && drivenVehicle.Exists() ? (Entity)drivenVehicle : player;

            // The offset is 12 units normally, or 24 while the player drives faster than the
            // catch-up speed.
            float back = drivenVehicle != null && drivenVehicle.Exists() && drivenVehicle.Speed > VehicleCatchUpWarpSpeed
                ? VehicleSpawnDistance * 2f
                : VehicleSpawnDistance;
            Vector3 fwd = reference.ForwardVector, right = reference.RightVector;
            // With back = 12: 12 behind, 12 behind shifted 6 to either side, 19.2 behind, 28.8
            // behind, then 12 to the right and 12 to the left.
            Vector3[] candidates =
            {
                reference.Position - fwd * back,
                reference.Position - fwd * back + right * 6f,
                reference.Position - fwd * back - right * 6f,
                reference.Position - fwd * (back * 1.6f),
                reference.Position - fwd * (back * 2.4f),
                reference.Position + right * 12f,
                reference.Position - right * 12f
            };

            Vector3 found = Vector3.Zero;
            foreach (Vector3 candidate in candidates)
            {
                // A Vector3.Zero result means no street was found for this candidate, so the next
                // one is tried.
                Vector3 street = World.GetNextPositionOnStreet(candidate, true);
                if (street == Vector3.Zero) continue;
                float distance = (street - player.Position).Length();
                // The distance is measured from the player to the snapped street point, not to the
                // candidate.
                if (distance < MinVehicleSpawnDistance || distance > MaxVehicleSpawnDistance) continue;
                found = street;
                break;
            }

            if (found == Vector3.Zero) return null;
            var model = new GTA.Model(FollowCarModel);
            model.Request(1000);
            if (!model.IsLoaded) return null;
            Vehicle drop = World.CreateVehicle(model, found);
            model.MarkAsNoLongerNeeded();
            if (drop == null) return null;
            // Faces the new vehicle the same way as the player or the player's vehicle.
            drop.Heading = reference.Heading;
            drop.IsPersistent = true;
            CustomizeCrewVehicle(drop);
            PrepareForBoarding(drop);
            Blip dropBlip = drop.AddBlip();
            dropBlip.Sprite = (BlipSprite)225; dropBlip.Color = TerritoryOverlay.FranklinBlipColor;
            dropBlip.Scale = 0.8f;
            dropBlip.Name = "Crew Vehicle";
            _crewVehicles.Add(drop);
            // Registering the blip by handle lets RetireCrewVehicle find it later.
            _crewVehicleBlips[drop.Handle] = dropBlip;
            return drop;
        }

        // Spawns one crew vehicle near the player, assigns the whole active
        // roster to it and retires the other empty crew vehicles.
        public bool SpawnCrewVehicle(out string message)
        {
            if (ActiveRecruitCount == 0)
            {
                message = "~o~Recruit someone first~s~ -- there's nobody to drive it.";
                return false;
            }

            Vehicle truck = CreateCrewVehicle();
            if (truck == null)
            {
                message = "~r~No room to drop a vehicle here.~s~ Try again from an open street.";
                return false;
            }

            // Entry and follow state is cleared, so each recruit is retasked toward the new
            // vehicle on its next update.
            int assigned = 0;
            foreach (Recruit r in _recruits)
            {
                if (r.Ped == null || !r.Ped.Exists() || r.Ped.IsDead) continue;
                r.PersonalVehicle = truck;
                ClearEntryAttempt(r);
                r.VehicleFollowTasked = false;
                assigned++;
            }

            // Vehicles with any living occupant are kept. The rest, including ones no longer in
            // the world, are retired.
            foreach (Vehicle v in _crewVehicles.ToList())
            {
                if (v == null || v == truck) continue;
                if (v.Exists() && v.Occupants.Any(o => o != null && o.Exists() && !o.IsDead)) continue;
                RetireCrewVehicle(v);
            }
            // Assigns the new vehicle to every living recruit once more after the retirements.
            foreach (Recruit r in _recruits)
            {
                if (r.Ped == null || !r.Ped.Exists() || r.Ped.IsDead) continue;
                r.PersonalVehicle = truck;
            }

            message = $"~g~Crew vehicle dropped~s~ nearby ({assigned} assigned). It's marked on your map.";
            return true;
        }

        // Fully tuned black-and-green look for crew vehicles.
        private static void CustomizeCrewVehicle(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists()) return;
            vehicle.InstallModKit();
            foreach (VehicleMod mod in TunedMods)
            {
                int best = vehicle.GetModCount(mod) - 1;
                if (best >= 0) vehicle.SetMod(mod, best, false);
            }
            vehicle.ToggleMod(VehicleToggleMod.Turbo, true);
            vehicle.ToggleMod(VehicleToggleMod.XenonHeadlights, true);
            // Near-black body with green accents; the same green is reused for the neon and tyre
            // smoke.
            vehicle.CustomPrimaryColor = Color.FromArgb(14, 14, 14);
            vehicle.CustomSecondaryColor = Color.FromArgb(46, 204, 113);
            vehicle.WindowTint = VehicleWindowTint.LightSmoke;
            vehicle.WheelType = VehicleWheelType.SUV;
            vehicle.NumberPlate = "TURF WAR";
            vehicle.DirtLevel = 0f;
            vehicle.NeonLightsColor = Color.FromArgb(46, 204, 113);
            vehicle.SetNeonLightsOn(VehicleNeonLight.Left, true);
            vehicle.SetNeonLightsOn(VehicleNeonLight.Right, true);
            vehicle.SetNeonLightsOn(VehicleNeonLight.Front, true);
            vehicle.SetNeonLightsOn(VehicleNeonLight.Back, true);
            vehicle.TireSmokeColor = Color.FromArgb(46, 204, 113);
            vehicle.CanTiresBurst = false;
            vehicle.IsAxlesStrong = true;
        }

        /// <summary>
        /// Removes every recruit blip, takes each existing ped out of the player's group and
        /// releases it, then retires all crew vehicles and clears the lists. CrewLost is left
        /// unchanged.
        /// </summary>
        public void DismissAll()
        {
            foreach (Recruit r in _recruits)
            {
                if (r.Blip != null && r.Blip.Exists()) r.Blip.Remove();
                if (r.Ped == null || !r.Ped.Exists()) continue;
                _crew?.Remove(r.Ped);
                r.Ped.Task.ClearAll();
                r.Ped.IsPersistent = false;
                r.Ped.MarkAsNoLongerNeeded();
            }
            _recruits.Clear();
            // Iterates a copy because RetireCrewVehicle removes entries from the list.
            foreach (Vehicle v in _crewVehicles.ToList()) RetireCrewVehicle(v);
            _crewVehicles.Clear();
            _crewVehicleBlips.Clear();
        }

        /// <summary>
        /// Per-recruit state read and written by Update and the menu actions. DateTime.MaxValue
        /// marks timers that are not running, while the Next fields default to DateTime.MinValue
        /// and are due at once.
        /// </summary>
        private sealed class Recruit
        {
            public Ped Ped;
            public RecruitClass Class;
            public string SourceTerritoryId;
            public Blip Blip;
            /// <summary>
            /// The crew vehicle this recruit drives or rides in when not with the player. It is
            /// cleared when that vehicle is retired.
            /// </summary>
            public Vehicle PersonalVehicle;
            public DateTime NextFollowRetask;
            public DateTime NextCombatRetask;
            public DateTime NextMaintenance;
            public int MaxHealth;
            public bool DeathAnnounced;
            /// <summary>
            /// Set once TASK_VEHICLE_FOLLOW has been issued, so it is not reissued every update.
            /// </summary>
            public bool VehicleFollowTasked;
            /// <summary>
            /// The vehicle of the pending enter attempt, compared by TryEnterVehicle to avoid
            /// restarting it.
            /// </summary>
            public Vehicle EntryTarget;
            /// <summary>
            /// Written only by AssignSeats; decides whether the recruit boards the player's vehicle
            /// or drives its own.
            /// </summary>
            public bool RideWithPlayer;
            public DateTime VehicleEntryStartedAt = DateTime.MaxValue;
            public DateTime StalledSince = DateTime.MaxValue;
            public DateTime DiedAt = DateTime.MaxValue;
        }
    }
}
