/*
 * Defines per-frame jobs that turn nearby humans into pigs, spawn a vehicle beside the player or
 * warp the player into it, and drop a ramp ahead of the player's vehicle, plus a static helper
 * that wrecks a vehicle. Each job reads its parameters in the constructor. Each Step call first
 * checks the player, then waits on a ModelLoader until the model is ready or times out. It then
 * asks mod.MakeRoom for budget, creates and registers entities with mod.Track, and ends with
 * mod.Reply or mod.Fail. Step returns false to run again on a later frame and true once the job is
 * finished. Cancel releases the loader, and the ramp job keeps a static per-model turn cache
 * shared by all its instances.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace TalteTor
{
    // ---------------------------------------------------------------
    // NpcToPig: convierte en cerdos a los peds enemigos más cercanos
    // (los que nos atacan + algunos cercanos). Cada conversión cuenta
    // contra el límite de peds; los cerdos persisten y deambulan.
    // ---------------------------------------------------------------
    public sealed class NpcToPigJob : Job
    {
        /// <summary>
        /// Search radius around the player for nearby peds, taken from the "radius" parameter with
        /// 30 as the default.
        /// </summary>
        private readonly float radius;
        private readonly int max;
        private readonly int lifeMs;
        private readonly bool includeAttackers;
        private readonly string label;
        /// <summary>
        /// Stays null until the pig model is ready, then is filled once and consumed from the
        /// front, two peds per frame.
        /// </summary>
        private List<Ped> targets;
        /// <summary>
        /// Counts successful swaps; it is reported in the reply, and if it stays zero the job fails
        /// with no_targets.
        /// </summary>
        private int converted;
        private readonly ModelLoader loader = new ModelLoader(new Model("a_c_pig"));

        public NpcToPigJob(Dictionary<string, object> p, string user)
        {
            radius = FoxyJson.Float(p, "radius", 30f, 5f, 60f);
            max = FoxyJson.Int(p, "max", 6, 1, 12);
            // Seconds are turned into milliseconds for mod.Track; for example the default 120
            // becomes 120000.
            lifeMs = FoxyJson.Int(p, "durationSec", 120, 30, 600) * 1000;
            includeAttackers = FoxyJson.Bool(p, "includeAttackers", true);
            label = FoxyText.Clean(FoxyJson.Str(p, "label", user), 24);
        }

        /// <summary>
        /// Checks run in a fixed order: the player must be alive, the pig model valid and loaded,
        /// and only then are targets picked and converted.
        /// </summary>
        public override bool Step(FoxyMod mod)
        {
            Ped me = mod.Player();
            if (me == null || me.IsDead)
            {
                mod.Fail(Req, "player_unavailable", "Jugador muerto o no disponible");
                Cancel(mod);
                return true;
            }
            if (!loader.Valid)
            {
                mod.Fail(Req, "bad_model", "a_c_pig no existe");
                return true;
            }
            // While the model loads, returning false brings Step back next frame; once the loader
            // reports a timeout the job fails instead.
            if (!loader.Ready())
            {
                if (loader.TimedOut)
                {
                    mod.Fail(Req, "model_timeout", "El modelo del cerdo no cargo en 2 s");
                    Cancel(mod);
                    return true;
                }
                return false;
            }
            // Targets are chosen once, at the first frame the model is ready, so later frames only
            // work through that fixed list.
            if (targets == null)
                targets = PickTargets(mod, me);

            // dos por frame como mucho
            for (int n = 0; n < 2 && targets.Count > 0; n++)
            {
                Ped p = targets[0];
                targets.RemoveAt(0);
                // A ped that vanished, died or got into a vehicle since it was picked is skipped
                // and not counted.
                if (p == null || !p.Exists() || p.IsDead || p.IsInVehicle())
                    continue;
                // Position and heading are read before the ped is deleted, because the pig is
                // created in its place.
                Vector3 at = p.Position;
                float head = p.Heading;
                // With no room left in the ped budget, all remaining targets are dropped; the job
                // then finishes with whatever was already converted.
                if (!mod.MakeRoom("ped"))
                {
                    targets.Clear();
                    break;
                }
                mod.Untrack(p, true);
                if (p.Exists()) p.Delete();

                // The pig takes the old ped's spot and heading; if creation fails, the remaining
                // targets are abandoned as well.
                Ped pig = World.CreatePed(loader.Model, at, head);
                if (pig == null || !pig.Exists())
                {
                    targets.Clear();
                    break;
                }
                mod.Track(pig, "pig", label, Req.Id, lifeMs, false);
                pig.IsPersistent = true;
                // Sets the new pig wandering on its own.
                Function.Call(Hash.TASK_WANDER_STANDARD, pig.Handle, 10f, 10);
                converted++;
            }
            // The list drains two per frame, so six targets finish on the third frame, and the
            // model is released only after that.
            if (targets.Count > 0)
                return false;

            loader.Release();
            if (converted == 0)
            {
                mod.Fail(Req, "no_targets", "No habia peds cerca para convertir");
                return true;
            }
            mod.Reply(this, new Dictionary<string, object> { { "converted", converted } });
            return true;
        }

        /// <summary>
        /// Builds up to max targets: first the hostile tracked peds (when includeAttackers is on),
        /// then humans near the player. The seen set of handles keeps an attacker who is also
        /// nearby from being added twice.
        /// </summary>
        private List<Ped> PickTargets(FoxyMod mod, Ped me)
        {
            var outList = new List<Ped>();
            var seen = new HashSet<int>();
            if (includeAttackers)
            {
                foreach (Tracked t in mod.Tracked)
                {
                    // The cap is checked before each addition, so the list never exceeds max.
                    if (outList.Count >= max)
                        break;
                    var p = t.Ent as Ped;
                    if (t.Hostile && p != null && p.Exists() && !p.IsDead && !p.IsInVehicle()
                        && seen.Add(p.Handle))
                    {
                        outList.Add(p);
                    }
                }
            }
            foreach (Ped p in World.GetNearbyPeds(me.Position, radius))
            {
                if (outList.Count >= max)
                    break;
                // Skips the player, dead peds, peds in vehicles, any player ped and non-humans, so
                // animals, including pigs already made, are never picked.
                if (p == null || !p.Exists() || p.Handle == me.Handle || p.IsDead || p.IsInVehicle()
                    || Function.Call<bool>(Hash.IS_PED_A_PLAYER, p.Handle)
                    || !Function.Call<bool>(Hash.IS_PED_HUMAN, p.Handle))
                {
                    continue;
                }
                Tracked t = mod.FindTracked(p);
                // Map mission peds are skipped only when untracked; a tracked mission entity can
                // still be converted.
                if (t == null && Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, p.Handle))
                    continue; // peds de misión del mapa no
                // With includeAttackers off, hostile tracked peds are left out of the nearby pass
                // as well.
                if (t != null && t.Hostile && !includeAttackers)
                    continue;
                if (seen.Add(p.Handle))
                    outList.Add(p);
            }
            return outList;
        }

        /// <summary>
        /// Cancel only releases the pig model; peds already swapped stay as they are.
        /// </summary>
        public override void Cancel(FoxyMod mod)
        {
            loader.Release();
        }
    }

    // ---------------------------------------------------------------
    // SpawnVehicle: un vehículo sin más. Por defecto se pone en el
    // suelo junto al jugador; con warp se mete en él ("teletransporte").
    // ---------------------------------------------------------------
    public sealed class SpawnVehicleJob : Job
    {
        /// <summary>
        /// Compared with the class number returned by GET_VEHICLE_CLASS_FROM_NAME to pick placement
        /// and launch handling.
        /// </summary>
        private const int ClassBoat = 14;
        private const int ClassHeli = 15;
        private const int ClassPlane = 16;
        private readonly ModelLoader loader;
        /// <summary>
        /// Computed once in the constructor, so Step fails with bad_model before checking the
        /// player or loading anything.
        /// </summary>
        private readonly bool invalid;
        private readonly bool warp;
        private readonly bool allowInMission;
        private readonly string plate;
        private readonly string label;
        private readonly string modelName;
        private readonly int lifeMs;

        public SpawnVehicleJob(Dictionary<string, object> p, string user)
        {
            modelName = FoxyJson.Str(p, "model", "adder");
            var m = new Model(modelName);
            invalid = !m.IsInCdImage || !m.IsValid || !m.IsVehicle;
            loader = new ModelLoader(m);
            warp = FoxyJson.Bool(p, "warp", false);
            allowInMission = FoxyJson.Bool(p, "allowInMission", false);
            // Cleaned to 8 characters and upper-cased; an empty result leaves the default plate,
            // since it is only applied when non-empty.
            plate = FoxyText.Clean(FoxyJson.Str(p, "plate", user), 8).ToUpperInvariant();
            label = FoxyText.Clean(FoxyJson.Str(p, "label", user), 24);
            // Defaults to 300 seconds, kept as milliseconds.
            lifeMs = FoxyJson.Int(p, "durationSec", 300, 30, 1800) * 1000;
        }

        /// <summary>
        /// Probes rings of radius 0, 8, 16, 28 and 45 around the player: one point at the centre
        /// and 12 points, 30 degrees apart, on each ring, for at most 49 probes. The first point
        /// that has water no more than 4 above the player's Z and ground at or under the surface is
        /// used. The boat is then placed 0.6 above that water.
        /// </summary>
        private static bool FindWater(Ped me, out Vector3 at)
        {
            at = Vector3.Zero;
            Vector3 p = me.Position;
            foreach (float ring in new float[] { 0f, 8f, 16f, 28f, 45f })
            {
                int steps = ring == 0f ? 1 : 12;
                for (int i = 0; i < steps; i++)
                {
                    // For example, i = 3 of 12 gives an angle of pi/2, so the point lies ring
                    // metres along +Y from the player.
                    double ang = 2 * Math.PI * i / steps;
                    float x = p.X + (float)Math.Cos(ang) * ring;
                    float y = p.Y + (float)Math.Sin(ang) * ring;
                    float wz;
                    using (var wo = new OutputArgument())
                    {
                        if (!Function.Call<bool>(Hash.GET_WATER_HEIGHT_NO_WAVES,
                            x, y, p.Z + 5f, wo))
                        {
                            continue;
                        }
                        wz = wo.GetResult<float>();
                    }
                    // Ground is sampled from 3 above the water, and a point only counts when that
                    // ground is within 0.3 of the surface or lower, so dry land near a waterline
                    // is rejected.
                    if (wz <= p.Z + 4f && World.GetGroundHeight(new Vector3(x, y, wz + 3f)) <= wz + 0.3f)
                    {
                        at = new Vector3(x, y, wz + 0.6f);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Order of checks: model validity, player alive, not indoors, model loaded, water for
        /// boats, then vehicle budget; only after all of these is anything created.
        /// </summary>
        public override bool Step(FoxyMod mod)
        {
            if (invalid)
            {
                mod.Fail(Req, "bad_model", "Modelo de vehiculo no valido: " + modelName);
                return true;
            }
            Ped me = mod.Player();
            if (me == null || me.IsDead)
            {
                mod.Fail(Req, "player_unavailable", "Jugador muerto o no disponible");
                Cancel(mod);
                return true;
            }
            if (mod.InInterior(me))
            {
                mod.Fail(Req, "interior", "El jugador esta en un interior");
                Cancel(mod);
                return true;
            }
            if (!loader.Ready())
            {
                if (loader.TimedOut)
                {
                    mod.Fail(Req, "model_timeout", "El modelo no cargo en 2 s: " + modelName);
                    Cancel(mod);
                    return true;
                }
                return false;
            }

            // The class drives where the vehicle appears and how it is launched after a warp.
            int vc = Function.Call<int>(Hash.GET_VEHICLE_CLASS_FROM_NAME, loader.Model.Hash);
            Vector3 boatAt = Vector3.Zero;
            if (vc == ClassBoat && !FindWater(me, out boatAt))
            {
                mod.Fail(Req, "no_water", "No hay agua cerca para el barco: " + modelName);
                Cancel(mod);
                return true;
            }
            if (!mod.MakeRoom("vehicle"))
            {
                mod.Fail(Req, "budget", "Limite de vehiculos alcanzado");
                Cancel(mod);
                return true;
            }

            // Warping is turned off while the mission flag is set unless allowInMission was given;
            // the reply then carries noWarpReason.
            bool inVeh = warp;
            bool noWarpInMission = inVeh && Function.Call<bool>(Hash.GET_MISSION_FLAG)
                && !allowInMission;
            if (noWarpInMission)
                inVeh = false;
            Vehicle cur = FoxyMod.CurVeh(me);
            // This test uses the requested warp flag, so it fails even when the mission rule had
            // already turned the warp off.
            if (warp && mod.EsCocheDeLaBomba(cur))
            {
                mod.Fail(Req, "busy", "Va en el coche de la Bomba de velocidad");
                Cancel(mod);
                return true;
            }
            float curSpeed = cur != null ? cur.Speed : 0f;
            // curMoving uses the native entity speed with a threshold of 4, and decides later
            // whether a replacement is set on the ground.
            bool curMoving = cur != null && Function.Call<float>(Hash.GET_ENTITY_SPEED, cur.Handle) > 4f;
            var res = new Dictionary<string, object>();
            // Heading, direction and origin come from the current vehicle when there is one,
            // otherwise from the player on foot.
            float head = cur != null ? cur.Heading : me.Heading;
            Vector3 dir = cur != null ? cur.ForwardVector : me.ForwardVector;
            Vector3 pos = cur != null ? cur.Position : me.Position;
            Vector3 at;
            bool air = false;
            // Placement by case: boats use the water point, a plane goes 30 ahead and 150 up, and
            // a helicopter 10 ahead and 45 up. A warp from a car goes 9 + 0.4 × speed ahead and 1
            // up, so at speed 20 it lands 17 ahead. Without a warp the vehicle goes 6 ahead and is
            // turned 90 degrees.
            if (vc == ClassBoat)
                at = boatAt;
            else if (inVeh && vc == ClassPlane)
            {
                at = pos + dir * 30f + new Vector3(0f, 0f, 150f);
                air = true;
            }
            else if (inVeh && vc == ClassHeli)
            {
                at = pos + dir * 10f + new Vector3(0f, 0f, 45f);
                air = true;
            }
            else if (inVeh && cur != null)
                at = pos + dir * (9f + curSpeed * 0.4f) + new Vector3(0f, 0f, 1f);
            else if (inVeh)
                at = pos + new Vector3(0f, 0f, 0.5f);
            else
            {
                // en pie: de traves al jugador
                at = pos + dir * 6f + new Vector3(0f, 0f, 0.5f);
                head += 90f;
            }

            Vehicle created = World.CreateVehicle(loader.Model, at, head);
            // The vehicle is tracked only if it was created; a failed spawn still releases the
            // model before reporting.
            Tracked ct = created != null ? mod.Track(created, "vehicle", label, Req.Id, lifeMs) : null;
            Vector3 bmin, bmax;
            // The model box is read before the loader is released, because its top sets the height
            // of the tag.
            FoxyMod.ModelBox(loader.Model, out bmin, out bmax);
            loader.Release();
            if (created == null)
            {
                mod.Fail(Req, "spawn_failed", "El juego no creo el vehiculo");
                return true;
            }
            // Places the tag 0.7 above the top of the model's box.
            if (ct != null)
                ct.TagZ = bmax.Z + 0.7f;

            // Only ground vehicles are snapped to the ground; aircraft stay at altitude and boats
            // stay at the water height.
            if (!air && vc != ClassBoat)
                created.PlaceOnGround();
            if (plate.Length > 0)
                created.Mods.LicensePlate = plate;

            if (inVeh)
            {
                me.SetIntoVehicle(created, VehicleSeat.Driver);
                if (cur != null && cur.Exists() && cur.Handle != created.Handle)
                {
                    Tracked ot = mod.FindTracked(cur);
                    // The old vehicle counts as disposable when it is tracked and not pinned, or
                    // when it is untracked and not a mission entity; only then is it deleted and
                    // replaced.
                    bool loose = ot != null ? !ot.Pinned : !Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, cur.Handle);
                    if (loose)
                    {
                        mod.Untrack(cur, false);
                        try { if (cur.Exists()) cur.Delete(); } catch { }
                        if (!air && vc != ClassBoat)
                        {
                            // The replacement takes the old vehicle's spot 0.3 higher with the
                            // same heading; it is set on the ground only if the old one was nearly
                            // still (native speed 4 or less).
                            Function.Call(Hash.SET_ENTITY_COORDS, created.Handle,
                                pos.X, pos.Y, pos.Z + 0.3f, false, false, false, false);
                            created.Heading = head;
                            if (!curMoving)
                                created.PlaceOnGround();
                        }
                        res["replaced"] = true;
                    }
                }
                // The engine is started at once so the warped player can drive or fly right away.
                Function.Call(Hash.SET_VEHICLE_ENGINE_ON, created.Handle, true, true, false);
                if (vc == ClassHeli)
                    Function.Call(Hash.SET_HELI_BLADES_FULL_SPEED, created.Handle);
                if (vc == ClassPlane)
                {
                    // takeoff: landing gear up and enough speed to keep flying
                    Function.Call(Hash.CONTROL_LANDING_GEAR, created.Handle, 3);
                    // A plane gets 60 forward speed along with the landing-gear call, so it is
                    // moving when it appears at altitude.
                    Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, created.Handle, 60f);
                }
                else if (cur != null && curSpeed > 3f && !air)
                {
                    // En tierra: ponlo como iba el tuyo.
                    Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, created.Handle, curSpeed);
                }
            }

            res["model"] = modelName;
            string dn = "";
            // Uses the localized display name and falls back to the raw DisplayName when the
            // lookup throws, is empty or returns "NULL"; the result is cut by FoxyText.Clean to
            // 30.
            try { dn = Game.GetLocalizedString(created.DisplayName); } catch { }
            res["name"] = FoxyText.Clean(string.IsNullOrEmpty(dn) || dn == "NULL" ? created.DisplayName : dn, 30);
            // Reports whether the player actually ended up inside, after the mission rule.
            res["warped"] = inVeh;
            if (noWarpInMission)
                res["noWarpReason"] = "in_mission";
            mod.Reply(this, res);
            return true;
        }

        public override void Cancel(FoxyMod mod)
        {
            loader.Release();
        }
    }

    // ---------------------------------------------------------------
    // SpawnRamp: rampas frente al jugador, hacia el coche que conduzca;
    // si está en el agua, sobre el agua.
    // ---------------------------------------------------------------
    public sealed class SpawnRampJob : Job
    {
        /// <summary>
        /// Time in milliseconds after spawning during which the ramp keeps trying to measure its
        /// slope before giving up.
        /// </summary>
        private const int OrientTriesMs = 600;
        /// <summary>
        /// Both lists hold the same three models in opposite order; the first one present in the
        /// game files is used.
        /// </summary>
        private static readonly string[] BigModels = { "prop_mp_ramp_03", "prop_mp_ramp_02", "prop_mp_ramp_01" };
        private static readonly string[] SmallModels = { "prop_mp_ramp_01", "prop_mp_ramp_02", "prop_mp_ramp_03" };
        // Cuánto hay que girar al subir (heading de la pendiente menos el del modelo).
        // Se mide una vez por modelo y se reusa.
        private static readonly Dictionary<int, float> upTurn = new Dictionary<int, float>();

        private readonly string[] models;
        private readonly int lifeMs;
        private readonly string label;
        /// <summary>
        /// Created lazily in the first ready Step and set to Keep, so the model stays loaded
        /// between spawns.
        /// </summary>
        private ModelLoader loader;
        private Prop ramp;
        private Vector3 fwd;
        private float vehHeading;
        private float waterZ;
        private bool onWater;
        private bool inAir;
        /// <summary>
        /// 0 means the ramp has not been created yet, and 1 means it exists and waits to be
        /// measured.
        /// </summary>
        private int phase;
        private int spawnedAt;

        public SpawnRampJob(Dictionary<string, object> p, string user)
        {
            models = FoxyJson.Str(p, "size", "big") == "small" ? SmallModels : BigModels;
            lifeMs = FoxyJson.Int(p, "durationSec", 30, 10, 120) * 1000;
            label = FoxyText.Clean(user, 24);
        }

        /// <summary>
        /// Converts a horizontal vector to a heading in degrees: (0,1) gives 0, (-1,0) gives 90 and
        /// (1,0) gives -90.
        /// </summary>
        private static float HeadingOf(Vector3 v)
        {
            return (float)(Math.Atan2(-v.X, v.Y) * 180.0 / Math.PI);
        }

        /// <summary>
        /// Calienta los modelos de rampa.
        /// </summary>
        public static void PreloadRamps()
        {
            for (int i = 0; i < BigModels.Length; i++)
            {
                var m = new Model(BigModels[i]);
                if (m.IsInCdImage && m.IsValid)
                    m.Request();
            }
        }

        public override bool Step(FoxyMod mod)
        {
            Ped me = mod.Player();
            if (me == null || me.IsDead)
            {
                mod.Fail(Req, "player_unavailable", "Jugador muerto o no disponible");
                Cancel(mod);
                return true;
            }
            if (phase == 0)
            {
                Vehicle v = FoxyMod.CurVeh(me);
                // If the player counts as in a vehicle but CurVeh returns none, the job waits a
                // frame instead of failing.
                if (v == null && me.IsInVehicle())
                    return false;
                if (v == null)
                {
                    mod.ShowSign("Necesitas un vehículo para esta acción", label.Length > 0 ? "Rampa de " + label : "", 3500);
                    mod.Fail(Req, "no_vehicle", "El jugador no va en un vehiculo");
                    return true;
                }
                // Set whenever the vehicle's speed exceeds 6, and from then on it decides
                // placement, water snapping and ground settling.
                inAir = Function.Call<float>(Hash.GET_ENTITY_SPEED, v.Handle) > 6f;
                if (mod.InInterior(me))
                {
                    mod.Fail(Req, "interior", "El jugador esta en un interior");
                    return true;
                }
                if (loader == null)
                {
                    foreach (string name in models)
                    {
                        var cand = new Model(name);
                        if (cand.IsInCdImage && cand.IsValid)
                        {
                            loader = new ModelLoader(cand);
                            loader.Keep = true; // evita volver a cargarlo en cada spawn
                            break;
                        }
                    }
                    if (loader == null)
                    {
                        mod.Fail(Req, "bad_model", "No hay modelo de rampa");
                        return true;
                    }
                }
                if (!loader.Ready())
                {
                    if (loader.TimedOut)
                    {
                        mod.Fail(Req, "model_timeout", "La rampa no cargo en 2 s");
                        Cancel(mod);
                        return true;
                    }
                    return false;
                }
                if (!mod.MakeRoom("prop"))
                {
                    mod.Fail(Req, "budget", "Limite de objetos alcanzado");
                    Cancel(mod);
                    return true;
                }

                // The forward vector is flattened and normalised; if it points almost straight up
                // or down, north (0,1) is used instead.
                fwd = v.ForwardVector;
                fwd.Z = 0f;
                if (fwd.Length() < 0.01f)
                    fwd = new Vector3(0f, 1f, 0f);
                fwd.Normalize();
                vehHeading = HeadingOf(fwd);

                Vector3 vmin, vmax;
                FoxyMod.ModelBox(v.Model, out vmin, out vmax);
                Vector3 mmin, mmax;
                FoxyMod.ModelBox(loader.Model, out mmin, out mmax);
                // Distance ahead is the front of the vehicle's box, plus 1, plus half the ramp's
                // longest side, plus 0.3 × speed up to 25 when speed is over 5. For example, front
                // 2.5 and a 6-long ramp give 6.5, and at speed 40 this becomes 18.5.
                float rampLen = Math.Max(mmax.X - mmin.X, mmax.Y - mmin.Y) * 0.5f;
                float dist = vmax.Y + 1f + rampLen;
                float sp = v.Speed;
                if (sp > 5f)
                    dist += Math.Min(25f, sp * 0.3f);
                // At speed the full forward vector is used, so pitch carries over to the ramp's
                // position.
                Vector3 at = v.Position + (inAir ? v.ForwardVector : fwd) * dist;

                using (var wa = new OutputArgument())
                {
                    // The ramp floats on water only when the vehicle is in water, is not at speed,
                    // and a water height exists at the target point.
                    onWater = !inAir && v.IsInWater && Function.Call<bool>(Hash.GET_WATER_HEIGHT_NO_WAVES,
                        at.X, at.Y, at.Z + 5f, wa);
                    if (onWater)
                    {
                        waterZ = wa.GetResult<float>();
                        at.Z = waterZ;
                    }
                }
                if (!onWater && !inAir)
                {
                    float gz = World.GetGroundHeight(new Vector3(at.X, at.Y, at.Z + 5f));
                    // The ground height is used only when the lookup found something (non-zero)
                    // within 10 of the planned Z.
                    if (gz != 0f && Math.Abs(gz - at.Z) < 10f)
                        at.Z = gz;
                }
                ramp = World.CreateProp(loader.Model, at, false, false);
                if (ramp == null)
                {
                    mod.Fail(Req, "spawn_failed", "El juego no creo la rampa");
                    return true;
                }
                mod.Track(ramp, "ramp", null, Req.Id, lifeMs);
                // Si el giro de este modelo ya se midió, la rampa nace orientada
                // y se responde enseguida; si no, se mide en los frames siguientes.
                float turned;
                bool oriented = upTurn.TryGetValue(loader.Model.Hash, out turned);
                // With a cached turn the model's own rotation is cancelled out, so its slope rises
                // along vehHeading.
                ramp.Heading = oriented ? vehHeading - turned : vehHeading;
                Settle();
                spawnedAt = Game.GameTime;
                phase = 1;
                // A cached turn lets the job reply on the spawn frame and skip phase 1.
                if (oriented)
                {
                    var early = new Dictionary<string, object>();
                    early["model"] = ramp.Model.Hash;
                    early["oriented"] = true;
                    early["inAir"] = inAir;
                    mod.Reply(this, early);
                    return true;
                }
                return false;
            }
            if (ramp == null || !ramp.Exists())
            {
                mod.Fail(Req, "spawn_failed", "La rampa desaparecio");
                return true;
            }
            // se espera un poco antes de medir
            if (Game.GameTime >= spawnedAt && Game.GameTime - spawnedAt < 30)
                return false;
            // Measuring ends once 600 ms have passed, or at once if the clock went backwards.
            bool fin = Game.GameTime - spawnedAt >= OrientTriesMs || Game.GameTime < spawnedAt;
            bool measured = Orient(fin);
            if (!measured && !fin)
                return false;
            // After a failed measurement the ramp keeps its spawn heading and the reply reports
            // oriented as false.
            if (!measured)
                mod.Log("spawn_ramp: no se pudo medir la subida de la rampa (queda como nacio)");
            var r = new Dictionary<string, object>();
            r["model"] = ramp.Model.Hash;
            r["oriented"] = measured;
            r["inAir"] = inAir;
            mod.Reply(this, r);
            return true;
        }

        private void Settle()
        {
            // Ground placement happens only on land at low speed; freezing always happens, which
            // keeps the prop still for the rays and for driving.
            if (!onWater && !inAir)
                Function.Call(Hash.PLACE_OBJECT_ON_GROUND_PROPERLY, ramp.Handle);
            Function.Call(Hash.FREEZE_ENTITY_POSITION, ramp.Handle, true);
        }

        /// <summary>
        /// Lanza 4 rayos verticales sobre la caja de la rampa; el que da más
        /// alto en la propia rampa marca hacia dónde sube. Gira la rampa para
        /// que suba en la dirección del vehículo y, si dieron los 4 y la rampa
        /// está plana, guarda el giro medido para ese modelo.
        /// </summary>
        private bool Orient(bool final)
        {
            int hits = 0;
            Vector3 vmin, vmax;
            FoxyMod.ModelBox(ramp.Model, out vmin, out vmax);
            // un rayo hacia cada lado de la caja
            Vector3[] offs = {
                new Vector3(0f, vmax.Y * 0.7f, 0f),
                new Vector3(0f, vmin.Y * 0.7f, 0f),
                new Vector3(vmax.X * 0.7f, 0f, 0f),
                new Vector3(vmin.X * 0.7f, 0f, 0f)
            };
            float best = float.MinValue;
            Vector3 bestDir = Vector3.Zero;
            Vector3 rp = ramp.Position;
            foreach (Vector3 o in offs)
            {
                Vector3 pt = ramp.GetOffsetPosition(o);
                // Each ray runs from 10 above the top of the box to 2 below its bottom, so it
                // crosses the whole ramp.
                var hit = World.Raycast(
                    new Vector3(pt.X, pt.Y, rp.Z + vmax.Z + 10f),
                    new Vector3(pt.X, pt.Y, rp.Z + vmin.Z - 2f),
                    IntersectFlags.Everything);
                // solo cuenta si le dio a la rampa
                if (!hit.DidHit || hit.HitEntity == null || hit.HitEntity.Handle != ramp.Handle)
                    continue;
                hits++;
                if (hit.HitPosition.Z > best)
                {
                    best = hit.HitPosition.Z;
                    bestDir = pt - rp;
                }
            }
            // Before the deadline all four rays must hit; on the last try any hit is enough.
            if (hits < 4 && !final)
                return false;
            if (best == float.MinValue)
                return false;
            bestDir.Z = 0f;
            if (bestDir.Length() < 0.01f)
                return false;
            // Rotation needed to turn the highest side toward the vehicle's heading.
            float extra = vehHeading - HeadingOf(bestDir);
            if (hits == 4 && ramp.UpVector.Z > 0.985f) // plana
                upTurn[ramp.Model.Hash] = (float)(Math.Round((HeadingOf(bestDir) - ramp.Heading) / 90.0) * 90.0);
            // Turns of 1 degree or less are ignored; otherwise the ramp is unfrozen, turned and
            // settled again.
            if (Math.Abs(extra) > 1f)
            {
                Function.Call(Hash.FREEZE_ENTITY_POSITION, ramp.Handle, false);
                ramp.Heading += extra;
                Settle();
            }
            return true;
        }

        public override void Cancel(FoxyMod mod)
        {
            if (loader != null)
                loader.Release();
            // A ramp is removed on cancel only before a reply was sent; once replied, it stays
            // until its tracked lifetime ends.
            if (ramp != null && !Replied)
            {
                mod.Untrack(ramp, true);
                ramp = null;
            }
        }
    }

    /// <summary>
    /// Deja un vehículo destrozado: puertas rotas, cristales y parabrisas
    /// fuera, ruedas reventadas, carrocería dañada, motor muerto e
    /// inutilizable.
    /// </summary>
    public static class Wreck
    {
        public static void Apply(Vehicle v, FoxyMod mod)
        {
            // Does nothing for a missing, nonexistent or dead vehicle.
            if (v == null || !v.Exists() || v.IsDead)
                return;
            int vh = v.Handle;
            // Explosion on heavy damage is turned off and the petrol tank is set to 1000 before
            // the body is damaged.
            Function.Call(Hash.SET_VEHICLE_EXPLODES_ON_HIGH_EXPLOSION_DAMAGE, vh, false);
            Function.Call(Hash.SET_VEHICLE_PETROL_TANK_HEALTH, vh, 1000f);
            // Door indices 0 to 7 are broken off and window indices 0 to 7 are smashed.
            for (int d = 0; d < 8; d++)
                Function.Call(Hash.SET_VEHICLE_DOOR_BROKEN, vh, d, false);
            for (int w = 0; w < 8; w++)
                Function.Call(Hash.SMASH_VEHICLE_WINDOW, vh, w);
            Function.Call(Hash.POP_OUT_VEHICLE_WINDSCREEN, vh);
            int[] wheels = { 0, 1, 2, 3, 4, 5, 45, 47 };
            // Bursts the tyre for each index in the list.
            foreach (int p in wheels)
                Function.Call(Hash.SET_VEHICLE_TYRE_BURST, vh, p, true, 1000f);
            // daño en una rejilla de 3x3 puntos sobre la caja del modelo
            Vector3 bmin, bmax;
            FoxyMod.ModelBox(v.Model, out bmin, out bmax);
            // Nine hits at half the box height, on a 3 by 3 grid of min, centre and max along X
            // and Y, each with damage 400 and radius 1.2.
            float[] xs = { bmin.X, 0f, bmax.X }, ys = { bmin.Y, 0f, bmax.Y };
            foreach (float px in xs)
                foreach (float py in ys)
                    Function.Call(Hash.SET_VEHICLE_DAMAGE, vh,
                        px, py, bmax.Z * 0.5f,
                        400f, 1.2f, true);
            // Body health 50 and engine health 1, then the engine is switched off and the vehicle
            // marked undriveable.
            Function.Call(Hash.SET_VEHICLE_BODY_HEALTH, vh, 50f);
            Function.Call(Hash.SET_VEHICLE_ENGINE_HEALTH, vh, 1f);
            Function.Call(Hash.SET_VEHICLE_ENGINE_ON, vh, false, true, true);
            Function.Call(Hash.SET_VEHICLE_UNDRIVEABLE, vh, true);
            Function.Call(Hash.SET_VEHICLE_LIGHTS, vh, 1);
        }
    }
}
