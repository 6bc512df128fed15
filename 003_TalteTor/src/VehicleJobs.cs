/*
 * Spawns vehicles aimed at the player from request parameters, through two jobs whose Step is
 * called again and again, returning false while work remains and true once they have replied or
 * failed. TruckCrashJob may first seat an on-foot player in a fresh car, then spawns one truck
 * ahead of the target, facing back at it, and launches it at a random speed. RampVehiclesJob
 * builds its whole list of model names up front and spawns them in waves of up to three. A static
 * lane shared by every RampVehiclesJob makes waves from different requests take turns, with a
 * fixed gap between waves. Both jobs register what they spawn with the mod's tracking, randomise
 * its looks through Randomize and release their model loaders when they finish or are cancelled.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace TalteTor
{
    public sealed class TruckCrashJob : Job
    {
        private readonly ModelLoader truckLoader;
        private readonly ModelLoader carLoader;
        private readonly string truckName;
        private readonly string label;
        private readonly string plate;
        private readonly float speedMs;
        private readonly int lifeMs;
        private readonly bool allowInMission;
        /// <summary>
        /// Cleared once a car has been made or the truck phase has begun, so a job creates at most
        /// one car even if the player leaves a vehicle while the truck model loads.
        /// </summary>
        private bool needCar = true;

        private static readonly string[] Trucks = { "mule", "mule2", "mule3", "benson", "pounder",
            "phantom", "phantom3", "hauler", "packer" };
        private static readonly string[] Cars = { "sultan", "buffalo", "dominator", "felon", "oracle",
            "tailgater", "baller", "granger", "premier", "asea" };

        public TruckCrashJob(Dictionary<string, object> p, string user)
        {
            var r = FoxyMod.Rnd;
            truckName = FoxyJson.Str(p, "model", Trucks[r.Next(Trucks.Length)]);
            truckLoader = new ModelLoader(new Model(truckName));
            carLoader = new ModelLoader(new Model(Cars[r.Next(Cars.Length)]));
            int loK = FoxyJson.Int(p, "minKmh", 170, 20, 300), hiK = FoxyJson.Int(p, "maxKmh", 250, 20, 300);
            // If maxKmh is below minKmh, the range collapses and the speed is exactly minKmh.
            if (hiK < loK) hiK = loK;
            // Uniform speed in km/h converted to m/s, e.g. lo 170, hi 250 and NextDouble 0.5 give
            // 210 km/h, which is 58.33 m/s.
            speedMs = (loK + (float)r.NextDouble() * (hiK - loK)) / 3.6f;
            label = FoxyText.Clean(FoxyJson.Str(p, "label", user), 24);
            // An empty plate is later skipped, leaving the vehicle's own plate.
            plate = FoxyText.Clean(user, 8).ToUpperInvariant();
            // The duration is read in seconds and kept in milliseconds for the tracking lifetime.
            lifeMs = FoxyJson.Int(p, "durationSec", 60, 15, 300) * 1000;
            allowInMission = FoxyJson.Bool(p, "allowInMission", true);
        }

        // Random mods, colours, livery and extras.
        public static void Randomize(Vehicle v)
        {
            var r = FoxyMod.Rnd;
            Function.Call(Hash.SET_VEHICLE_MOD_KIT, v.Handle, 0);
            // For each slot with mods, r.Next(-1, n) picks from -1 up to n-1, so -1 is one
            // possible outcome alongside the slot's indexes.
            for (int i = 0; i < 50; i++)
            {
                int n = Function.Call<int>(Hash.GET_NUM_VEHICLE_MODS, v.Handle, i);
                if (n > 0) Function.Call(Hash.SET_VEHICLE_MOD, v.Handle, i, r.Next(-1, n), false);
            }
            Function.Call(Hash.SET_VEHICLE_COLOURS, v.Handle, r.Next(0, 160), r.Next(0, 160));
            Function.Call(Hash.SET_VEHICLE_EXTRA_COLOURS, v.Handle, r.Next(0, 160), r.Next(0, 160));
            int livery = Function.Call<int>(Hash.GET_VEHICLE_LIVERY_COUNT, v.Handle);
            if (livery > 0) Function.Call(Hash.SET_VEHICLE_LIVERY, v.Handle, r.Next(livery));
            // Each extra that exists on the model is set from a coin flip.
            for (int d = 0; d < 15; d++)
                if (Function.Call<bool>(Hash.DOES_EXTRA_EXIST, v.Handle, d))
                    Function.Call(Hash.SET_VEHICLE_EXTRA, v.Handle, d, r.Next(2) == 0);
        }

        public override bool Step(FoxyMod mod)
        {
            var ped = mod.Player();
            // Every early failure also calls Cancel, so both loaders are released before the job
            // ends.
            if (ped == null || ped.IsDead) { mod.Fail(Req, "player_unavailable",
                "Jugador muerto o no disponible"); Cancel(mod); return true; }
            if (mod.InInterior(ped)) { mod.Fail(Req, "interior", "El jugador esta en un interior");
                Cancel(mod); return true; }
            if (!truckLoader.Valid) { mod.Fail(Req, "bad_model", "Camion no valido: " + truckName);
                Cancel(mod); return true; }
            // On foot during a mission (when not allowed to hand out a car) the truck goes at
            // the player directly instead.
            bool vetoed = !ped.IsInVehicle() && !allowInMission && Function.Call<bool>(Hash.GET_MISSION_FLAG);
            // The car phase runs only while needCar is set, the player is on foot and the mission
            // veto does not apply. A player already in a vehicle goes straight to the truck phase.
            if (needCar && !ped.IsInVehicle() && !vetoed)
            {
                // Returns false each step until the car model is loaded, failing only once the
                // loader reports a timeout.
                if (!carLoader.Ready())
                {
                    if (carLoader.TimedOut) { mod.Fail(Req, "model_timeout",
                        "El coche no cargo en 2 s"); Cancel(mod); return true; }
                    return false;
                }
                if (!mod.MakeRoom("vehicle")) { mod.Fail(Req, "budget",
                    "Limite de vehiculos alcanzado"); Cancel(mod); return true; }
                // Spawned half a metre above the player with the player's heading, then dropped
                // onto the ground.
                Vehicle car = World.CreateVehicle(carLoader.Model,
                    ped.Position + new Vector3(0, 0, 0.5f), ped.Heading);
                // The car model is released right after the spawn attempt, whether or not a car
                // was made.
                carLoader.Release();
                if (car == null) { mod.Fail(Req, "spawn_failed", "El juego no creo el coche");
                    Cancel(mod); return true; }
                // The car is tracked for 5 * 60000 = 300000 ms with no label, apart from the
                // truck's lifeMs.
                mod.Track(car, "vehicle", null, Req.Id, 5 * 60000, false);
                car.PlaceOnGround();
                if (plate.Length > 0) car.Mods.LicensePlate = plate;
                ped.SetIntoVehicle(car, VehicleSeat.Driver);
                Function.Call(Hash.SET_VEHICLE_ENGINE_ON, car.Handle, true, true, false);
                needCar = false;
                // Returns false so the seating is checked on a later step, where a player still on
                // foot and not vetoed fails with no_vehicle.
                return false;
            }
            // Reaching here means the car phase is done or was skipped, so later steps never make
            // a car.
            needCar = false;
            carLoader.Release();
            if (!truckLoader.Ready())
            {
                if (truckLoader.TimedOut) { mod.Fail(Req, "model_timeout", "El camion no cargo en 2 s: "
                    + truckName); Cancel(mod); return true; }
                return false;
            }
            // The target is the player's vehicle, or the player on foot when vetoed.
            Entity target = ped;
            if (!vetoed)
            {
                if (!ped.IsInVehicle()) { mod.Fail(Req, "no_vehicle", "El jugador no quedo en un "
                    + "vehiculo"); Cancel(mod); return true; }
                // If the player's vehicle cannot be read yet, the step is retried rather than
                // failed.
                target = FoxyMod.CurVeh(ped);
                if (target == null) return false;
            }
            if (!mod.MakeRoom("vehicle")) { mod.Fail(Req, "budget", "Limite de vehiculos alcanzado");
                Cancel(mod); return true; }
            // More than 6 m above ground counts as airborne, which keeps the vertical part of the
            // aim and skips grounding the truck.
            bool inAir = Function.Call<float>(Hash.GET_ENTITY_HEIGHT_ABOVE_GROUND,
                target.Handle) > 6f;
            Vector3 fwd = target.ForwardVector;
            // On the ground the aim is flattened to horizontal. A direction with no horizontal
            // part falls back to +Y so Normalize never sees a zero vector.
            if (!inAir) { fwd.Z = 0; if (fwd.Length() < 0.01f) fwd = new Vector3(0, 1, 0); fwd.Normalize(); }
            Vector3 bmin, bmax;
            FoxyMod.ModelBox(target.Model, out bmin, out bmax);
            Vector3 tmin, tmax;
            FoxyMod.ModelBox(truckLoader.Model, out tmin, out tmax);
            // Spawn ahead of the target's nose, with a wider gap for a player on foot.
            float gap = vetoed ? 4f : 1f;
            // The truck's centre is placed past the target's front edge by the gap plus half the
            // truck's length. For example, bmax.Y 2.5, a gap of 1 and a 10 m truck give d = 2.5 +
            // 1 + 5 = 8.5 m.
            float d = bmax.Y + gap + (tmax.Y - tmin.Y) * 0.5f;
            Vector3 spawnAt = target.Position + fwd * d;
            // Adding 180 degrees turns the truck to face the target.
            float heading = target.Heading + 180f;
            Vehicle truck = World.CreateVehicle(truckLoader.Model, spawnAt, heading);
            truckLoader.Release();
            if (truck == null) { mod.Fail(Req, "spawn_failed", "El juego no creo el camion");
                return true; }
            // Unlike the car, the truck gets the request label and the configured lifetime. The
            // returned record receives TagZ below.
            Tracked tr = mod.Track(truck, "vehicle", label, Req.Id, lifeMs, false);
            if (!inAir)
            {
                truck.PlaceOnGround();
            }
            else
            {
                // In the air the truck is tilted to meet the target's pitch head-on.
                Function.Call(Hash.SET_ENTITY_ROTATION, truck.Handle,
                    -Function.Call<float>(Hash.GET_ENTITY_PITCH, target.Handle), 0f, heading, 2, true);
            }
            Randomize(truck);
            if (plate.Length > 0) truck.Mods.LicensePlate = plate;
            Function.Call(Hash.SET_VEHICLE_ENGINE_ON, truck.Handle, true, true, false);
            Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, truck.Handle, speedMs);
            // The velocity is set opposite to fwd so the truck moves toward the target. E.g. fwd
            // (0,1,0) at 58.33 m/s gives (0,-58.33,0), and an airborne aim also carries its
            // vertical part.
            Vector3 v = fwd * -speedMs;
            Function.Call(Hash.SET_ENTITY_VELOCITY, truck.Handle, v.X, v.Y, v.Z);
            Vector3 smin, smax;
            FoxyMod.ModelBox(truck.Model, out smin, out smax);
            // Stored on the tracking record as the top of the truck's model box plus 0.7 m.
            tr.TagZ = smax.Z + 0.7f;
            var res = new Dictionary<string, object>();
            res["model"] = truckName;
            // Reported speed is back in whole km/h, e.g. 58.33 m/s rounds to 210.
            res["kmh"] = (int)Math.Round(speedMs * 3.6f);
            res["inAir"] = inAir;
            res["onFoot"] = vetoed;
            string localized = "";
            // A failed lookup is swallowed. An empty or "NULL" result falls back to the model
            // name, giving a name such as "phantom a 210 km/h".
            try { localized = Game.GetLocalizedString(truck.DisplayName); } catch { }
            res["name"] = FoxyText.Clean(string.IsNullOrEmpty(localized) || localized == "NULL" ? truckName : localized,
                24) + " a " + res["kmh"] + " km/h";
            mod.Reply(this, res);
            return true;
        }

        /// <summary>
        /// Releases both loaders, whichever phase the job was in.
        /// </summary>
        public override void Cancel(FoxyMod mod)
        {
            truckLoader.Release();
            carLoader.Release();
        }
    }

    // Waves of vehicles sent down a ramp toward the player, or dropped from above.
    public sealed class RampVehiclesJob : Job
    {
        /// <summary>
        /// Passed as the upper argument when the count parameter is read.
        /// </summary>
        public const int MaxCount = 70;
        private const int WaveSize = 3;
        /// <summary>
        /// Caps the requested speed, so 200 km/h becomes 70 km/h, about 19.44 m/s.
        /// </summary>
        private const int MaxKmh = 70;
        /// <summary>
        /// Milliseconds the shared lane stays closed after any job's wave.
        /// </summary>
        private const int WaveGapMs = 700;
        // Shared queue of ramp jobs, so waves from different requests take turns.
        private static readonly List<RampVehiclesJob> lane = new List<RampVehiclesJob>();
        /// <summary>
        /// laneFreeAt is the game time after which the next wave may go. laneSlot counts waves
        /// across all jobs, and its value modulo 3 pushes successive waves further back.
        /// </summary>
        private static int laneFreeAt, laneSlot;

        private static readonly string[] Cars = { "sultan", "buffalo", "dominator", "felon", "oracle",
            "tailgater", "baller", "granger", "asea", "blista", "panto", "issi2", "futo", "rebel" };
        private static readonly string[] Trucks = { "mule", "mule2", "benson", "pounder", "phantom",
            "hauler", "packer", "flatbed", "tiptruck" };
        private static readonly string[] Buses = { "bus", "coach", "airbus", "tourbus", "pbus", "rentalbus" };
        private static readonly string[] Heavy = { "dump", "bulldozer", "mixer", "rubble", "monster",
            "marshall", "cutter" };
        private static readonly string[] Bikes = { "bati", "akuma", "sanchez", "faggio", "hakuchou",
            "double", "pcj", "ruffian", "vader", "nemesis", "bf400", "daemon" };
        private static readonly string[] Monsters = { "monster", "monster3", "monster4", "monster5", "marshall" };
        private static readonly string[] Trains = { "freight", "freightcar", "freightcont1", "freightcont2",
            "freightgrain", "tankercar", "metrotrain" };
        private static readonly string[] Tanks = { "rhino", "khanjali" };
        private static readonly string[] Subs = { "submersible", "submersible2", "avisa" };
        private static readonly string[] Armored = { "stockade", "stockade3" };
        private static readonly string[] Suvs = { "baller", "baller2", "cavalcade", "cavalcade2", "granger",
            "huntley", "landstalker", "mesa", "patriot", "radi", "rocoto", "seminole", "serrano", "dubsta",
            "dubsta2", "fq2", "gresley", "habanero", "xls", "contender" };
        private static readonly string[] Sports = { "adder", "zentorno", "t20", "osiris", "entityxf",
            "turismor", "infernus", "cheetah", "vacca", "bullet", "voltic", "reaper", "fmj", "italigtb",
            "nero", "tempesta", "x80proto", "elegy2", "carbonizzare", "comet2", "coquette", "jester",
            "massacro", "feltzer2", "banshee", "ninef", "sultanrs", "kuruma" };
        private static readonly string[] BigSubs = { "kosatka" };

        private readonly string label, plate, kind;
        private readonly float speedMs, dropM;
        private readonly int lifeMs;
        private readonly bool explode;
        /// <summary>
        /// One entry per vehicle to spawn. Names may repeat, and loaders is keyed by name so a
        /// repeated model is loaded once.
        /// </summary>
        private readonly List<string> names = new List<string>();
        private readonly Dictionary<string, ModelLoader> loaders =
            new Dictionary<string, ModelLoader>(StringComparer.Ordinal);
        // Vehicles in flight, watched for landing when they are to explode.
        private readonly List<Vehicle> falling = new List<Vehicle>();
        /// <summary>
        /// Parallel to falling: the game time each watched vehicle was spawned, kept at the same
        /// index.
        /// </summary>
        private readonly List<int> fallingAt = new List<int>();
        /// <summary>
        /// lastWaveAt orders jobs in Turn, seenAt marks the last step this job was ready, next
        /// indexes the next name to spawn and made counts spawned vehicles.
        /// </summary>
        private int lastWaveAt, seenAt, next, made;
        /// <summary>
        /// ready is set once no model is still loading. released makes ReleaseModels run only once.
        /// </summary>
        private bool ready, released;
        private string first = "";

        public RampVehiclesJob(Dictionary<string, object> p, string user)
        {
            var r = FoxyMod.Rnd;
            kind = FoxyJson.Str(p, "kind", "mix").ToLowerInvariant();
            int count = FoxyJson.Int(p, "count", 1, 1, MaxCount);
            string only = FoxyJson.Str(p, "model", "");
            for (int i = 0; i < count; i++)
            {
                // Each vehicle picks its pool separately. "rain" and any unknown kind draw a
                // random pool each time, and Cars appears twice in both so it is picked 2 times in
                // 5.
                string[] from = kind == "car" ? Cars : kind == "truck" ? Trucks
                    : kind == "bus" ? Buses : kind == "heavy" ? Heavy
                    : kind == "bike" ? Bikes : kind == "monster" ? Monsters
                    : kind == "train" ? Trains : kind == "tank" ? Tanks
                    : kind == "sub" ? Subs : kind == "armored" ? Armored
                    : kind == "bigsub" ? BigSubs : kind == "suv" ? Suvs : kind == "sport" ? Sports
                    : kind == "rain" ? new[] { Cars, Cars, Suvs, Sports, Bikes }[r.Next(5)]
                    : new[] { Cars, Cars, Trucks, Buses, Heavy }[r.Next(5)];
                // A non-empty model parameter replaces every pick, so all vehicles share one
                // loader.
                string nm = only.Length > 0 ? only : from[r.Next(from.Length)];
                names.Add(nm);
                if (!loaders.ContainsKey(nm)) loaders[nm] = new ModelLoader(new Model(nm));
            }
            speedMs = Math.Min(FoxyJson.Int(p, "kmh", 70, 0, 250), MaxKmh) / 3.6f;
            dropM = FoxyJson.Float(p, "drop", 0f, 0f, 120f);
            label = FoxyText.Clean(FoxyJson.Str(p, "label", user), 24);
            plate = FoxyText.Clean(user, 8).ToUpperInvariant();
            lifeMs = FoxyJson.Int(p, "durationSec", 40, 10, 300) * 1000;
            explode = FoxyJson.Bool(p, "explode", false);
            // Starting seenAt at the current time keeps Turn from dropping the job before its
            // models load.
            lastWaveAt = seenAt = Game.GameTime;
            lane.Add(this);
        }

        // Drops jobs not seen for 5 s, then picks a ready job that has not replied yet,
        // otherwise the ready job whose last wave is oldest.
        private static RampVehiclesJob Turn(int now)
        {
            for (int i = lane.Count - 1; i >= 0; i--)
                if (now - lane[i].seenAt > 5000 || now - lane[i].seenAt < -60000) lane.RemoveAt(i);
            // Any ready job that has not replied yet goes first, so a new request gets its first
            // wave before older jobs continue.
            foreach (RampVehiclesJob j in lane)
                if (j.ready && !j.Replied) return j;
            RampVehiclesJob o = null;
            foreach (RampVehiclesJob j in lane)
                if (j.ready && (o == null || j.lastWaveAt - o.lastWaveAt < 0)) o = j;
            return o;
        }

        private void ReleaseModels()
        {
            // Both the final wave and Cancel call this, and the flag keeps the loaders from being
            // released twice.
            if (released) return; released = true;
            foreach (ModelLoader l in loaders.Values) l.Release();
        }

        // Explodes a vehicle once it is near the ground or has hit something while not
        // falling fast; gives up on it after 12 s.
        private void WatchLanding(FoxyMod mod, int now)
        {
            for (int i = falling.Count - 1; i >= 0; i--)
            {
                Vehicle v = falling[i];
                int age = now - fallingAt[i];
                // Vehicles that are gone, dead, older than 12 s or stamped in the future stop
                // being watched without exploding.
                if (v == null || !v.Exists() || v.IsDead || age > 12000 || age < 0)
                {
                    falling.RemoveAt(i); fallingAt.RemoveAt(i);
                    continue;
                }
                // A vehicle counts as landed after 0.5 s once it is less than 1.8 m above ground.
                // It counts as crashed after 0.9 s if it has collided while falling slower than 4
                // m/s.
                bool landed = age > 500 && Function.Call<float>(Hash.GET_ENTITY_HEIGHT_ABOVE_GROUND,
                    v.Handle) < 1.8f;
                bool crashed = age > 900 && v.Velocity.Z > -4f
                    && Function.Call<bool>(Hash.HAS_ENTITY_COLLIDED_WITH_ANYTHING, v.Handle);
                if (!landed && !crashed) continue;
                // When no explosion is allowed now, the vehicle stays in the list and is tried
                // again on a later step, until its 12 s run out.
                if (!mod.TryExplosion()) continue;
                try { v.Explode(); } catch { }
                falling.RemoveAt(i); fallingAt.RemoveAt(i);
            }
        }

        public override bool Step(FoxyMod mod)
        {
            int now = Game.GameTime;
            if (explode) WatchLanding(mod, now);
            // With every name used, the job only waits for watched vehicles to explode or expire.
            // Without explode the list stays empty and this ends the job at once.
            if (next >= names.Count) return falling.Count == 0;
            var ped = mod.Player();
            if (ped == null || ped.IsDead) { if (!Replied) mod.Fail(Req, "player_unavailable",
                "Jugador muerto o no disponible"); Cancel(mod); return true; }
            // With a ramp game running, interiors do not matter.
            KothGame koth = mod.Koth.Active ? mod.Koth : mod.MegaRamp.Active && mod.MegaRamp.Ramp.Active
                ? mod.MegaRamp.Ramp : null;
            // In a ramp game, spawn spots come from that game's lane instead of the player's
            // facing.
            bool inRampGame = koth != null;
            if (!inRampGame && mod.InInterior(ped)) { if (!Replied) mod.Fail(Req, "interior",
                "El jugador esta en un interior"); Cancel(mod); return true; }
            bool waiting = false;
            // Models still loading are polled, and the job waits for them. Invalid or timed-out
            // models are not waited on and are skipped when spawning.
            foreach (ModelLoader l in loaders.Values)
                if (l.Valid && !l.Model.IsLoaded && !l.TimedOut) { l.Ready(); waiting = true; }
            if (waiting) return false;
            // Refreshing seenAt keeps Turn from dropping the job. Re-adding restores it if Turn
            // dropped it while it was loading.
            ready = true; seenAt = now;
            if (!lane.Contains(this)) lane.Add(this);
            // A free time more than one gap ahead is pulled back to now. E.g. laneFreeAt = now +
            // 5000 resets to now, so the lane cannot stay blocked.
            if (laneFreeAt - now > WaveGapMs) laneFreeAt = now;
            // Wait out the gap after the previous wave, then for this job's turn.
            if (now - laneFreeAt < 0) return false;
            if (Turn(now) != this) return false;
            var rnd = FoxyMod.Rnd;
            Vector3 pos = FoxyMod.PosOf(ped);
            Vector3 fwd = ped.ForwardVector;
            fwd.Z = 0; if (fwd.Length() < 0.01f) fwd = new Vector3(0, 1, 0); fwd.Normalize();
            // Horizontal perpendicular to fwd, e.g. fwd (0,1,0) gives side (1,0,0).
            Vector3 side = new Vector3(fwd.Y, -fwd.X, 0);
            // Successive waves cycle through slots 0, 1 and 2, which place them 0, 6 or 12 m
            // further back.
            int slot = laneSlot++ % 3;
            // Seven names spawn as waves of 3, 3 and 1.
            int n = Math.Min(WaveSize, names.Count - next);
            float wide = 3f;
            for (int i = 0; i < n; i++)
            {
                ModelLoader pl = loaders[names[next + i]];
                if (!pl.Valid || !pl.Model.IsLoaded) continue;
                Vector3 bmn, bmx;
                FoxyMod.ModelBox(pl.Model, out bmn, out bmx);
                // The lane width asked for is the widest of 3 m and each loaded model's smaller
                // footprint side plus 1 m.
                wide = Math.Max(wide, Math.Min(bmx.X - bmn.X, bmx.Y - bmn.Y) + 1f);
            }
            float spacing = 0f;
            // Outside a ramp game, spacing stays 0, so every vehicle aims at the middle, 0.5.
            float along = inRampGame ? koth.LaneOf(pos, wide, out spacing) : 0.5f;
            // Keep the whole group within the lane.
            float half = (n - 1) * 0.5f * spacing;
            // Clamps the group's centre into [half, 1-half] and centres a group too wide for the
            // lane. E.g. n 3, spacing 0.2 and along 0.9 give half 0.2 and along 0.8, so offsets
            // are 0.6, 0.8 and 1.0 before jitter.
            along = half >= 0.5f ? 0.5f : Math.Max(half, Math.Min(1f - half, along));
            for (int i = 0; i < n; i++, next++)
            {
                ModelLoader pl = loaders[names[next]];
                if (!pl.Valid || !pl.Model.IsLoaded) continue;
                // Without room for another vehicle, all remaining names are given up, which ends
                // the waves.
                if (!mod.MakeRoom("vehicle")) { next = names.Count; break; }
                // The ramp game's spot when one is running, spread across its lane; otherwise a
                // raised point ahead of the player, aimed back at them.
                Vector3 at = Vector3.Zero, dir = Vector3.Zero;
                float heading = 0f, flat = 0f;
                // Each vehicle sits at its place in the group plus a random jitter of up to 15% of
                // the spacing, then is clamped to 0..1.
                float offset = along + (i - (n - 1) * 0.5f) * spacing
                    + ((float)rnd.NextDouble() * 2 - 1) * spacing * 0.15f;
                offset = Math.Max(0f, Math.Min(1f, offset));
                float back = slot * 6f + (float)rnd.NextDouble() * 4f;
                // In a ramp game the spot lies 45 m plus the slot's setback up the ramp. When that
                // fails, the fallback below is used.
                bool ok = inRampGame && koth.UphillSpot(pos,
                    45f + back, offset, out at, out dir, out heading, out flat);
                if (!ok)
                {
                    // The fallback spot is 35 m ahead plus 8 m per vehicle and the setback, up to
                    // 5 m to either side and 12 m up. dir points back at the player.
                    at = pos + fwd * (35 + i * 8f + back)
                        + side * (((float)rnd.NextDouble() * 2 - 1) * 5f) + new Vector3(0, 0, 12);
                    dir = pos - at; dir.Normalize();
                    // Heading in degrees from the horizontal part of dir, e.g. dir (0,-1,0) gives
                    // atan2(0,-1) = 180.
                    heading = (float)(Math.Atan2(-dir.X, dir.Y) * 180 / Math.PI);
                    flat = 0f;
                }
                if (dropM > 0)
                {
                    // Dropped from the sky: a spot near the player, raised by the drop height
                    // and staggered per vehicle.
                    if (!ok) at = pos + fwd * (6 + i * 3f + slot * 2f) + side * (((float)rnd.NextDouble() * 2 - 1) * 6f);
                    // Each vehicle in a wave starts 4 m above the previous one, e.g. drop 30 gives
                    // 30, 34 and 38 m.
                    at.Z += dropM + i * 4f;
                    flat = 0f;
                }
                Vehicle veh = World.CreateVehicle(pl.Model, at, heading);
                if (veh == null) continue;
                Tracked tr = mod.Track(veh, "vehicle", label, Req.Id, lifeMs, false);
                // flat is the pitch, which stays 0 except for a ramp spot that is not a drop.
                Function.Call(Hash.SET_ENTITY_ROTATION, veh.Handle, flat, 0f, heading, 2, true);
                TruckCrashJob.Randomize(veh);
                if (plate.Length > 0) veh.Mods.LicensePlate = plate;
                Function.Call(Hash.SET_VEHICLE_ENGINE_ON, veh.Handle, true, true, false);
                Vector3 v = dir * speedMs;
                // A dropped vehicle falls nearly straight down.
                if (dropM > 0) v = new Vector3(v.X * 0.4f, v.Y * 0.4f, -20f);
                // Ramp vehicles move along dir at speedMs. Dropped ones keep 40% of that sideways
                // and fall at 20 m/s.
                Function.Call(Hash.SET_ENTITY_VELOCITY, veh.Handle, v.X, v.Y, v.Z);
                Vector3 bm, bx;
                FoxyMod.ModelBox(veh.Model, out bm, out bx);
                tr.TagZ = bx.Z + 0.7f;
                if (explode)
                {
                    // Only exploding jobs watch their vehicles after spawning.
                    falling.Add(veh); fallingAt.Add(now);
                }
                if (made == 0)
                {
                    try { first = Game.GetLocalizedString(veh.DisplayName); } catch { }
                    // The reply uses the first spawned vehicle's game name, or its model name if
                    // the lookup fails or returns empty or "NULL".
                    if (string.IsNullOrEmpty(first) || first == "NULL") first = names[next];
                }
                made++;
            }
            // The lane closes for one gap even if this wave spawned nothing.
            laneFreeAt = now + WaveGapMs;
            lastWaveAt = now;
            // After the last wave, models are released and the job leaves the lane, though it may
            // still be watching falling vehicles.
            if (next >= names.Count) { ReleaseModels(); lane.Remove(this); }
            // The reply is sent once, after the first wave that made anything. Its count is the
            // number requested, not the number made, e.g. "5 vehículos del cielo".
            if (!Replied && made > 0)
            {
                var res = new Dictionary<string, object>();
                res["count"] = names.Count;
                res["koth"] = inRampGame;
                string about = dropM > 0 ? " del cielo" : " por la rampa";
                res["name"] = FoxyText.Clean(names.Count == 1 ? first + about
                    : names.Count + " vehículos" + about, 30);
                mod.Reply(this, res);
            }
            if (next < names.Count) return false;
            // All names are used up and nothing was ever made, so the request fails instead of
            // replying.
            if (!Replied) { mod.Fail(Req, "spawn_failed", "No se pudo crear ningun vehiculo"); return true; }
            return falling.Count == 0;
        }

        /// <summary>
        /// Setting next to the end makes the next Step end the job at once, since falling is
        /// emptied too.
        /// </summary>
        public override void Cancel(FoxyMod mod)
        {
            lane.Remove(this);
            next = names.Count; // Waves stop if the requester calls it off
            ReleaseModels();
            falling.Clear(); fallingAt.Clear();
        }
    }
}
