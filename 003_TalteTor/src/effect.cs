/*
 * Provides chat-triggered jobs and timed effects that act on the player. The two jobs are stepped
 * until Step returns true. LogRainJob loads a log model, drops a batch of physics props around the
 * player and replies with the count. RandomTeleportJob walks through phases across ticks: freeze
 * at a spot, wait for collision, place on the ground, then check for water. The TimedEffect
 * subclasses return 1 from Begin when started, 0 to be retried on a later frame, or -1 after
 * reporting a failure; Update refreshes their state and Restore undoes it.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace TalteTor
{
    // lluvia de troncos: count props de tronco (se prueba cada modelo de la lista hasta que uno cargue)
    // que caen desde dropM metros alrededor del jugador y desaparecen a los durationSec (Track.Life lo expira).
    // En el KoTH salen de spots cuesta arriba con una velocidad inicial propia; fuera, en caida libre.
    public sealed class LogRainJob : Job
    {
        public const int MaxCount = 50;
        private readonly int count, lifeMs;
        private readonly float dropM, speedMs;
        private readonly string label;
        private ModelLoader loader;
        private int checkAt;                // tick para comprobar los props
        private static int logged;
        private readonly List<Prop> made = new List<Prop>();
        private readonly List<float> startZ = new List<float>();

        public LogRainJob(Dictionary<string, object> p, string user)
        {
            count = FoxyJson.Int(p, "count", 6, 1, MaxCount);
            dropM = FoxyJson.Float(p, "drop", 30f, 5f, 120f);
            // Converts km/h to m/s, so the default 40 becomes about 11.1 m/s.
            speedMs = FoxyJson.Int(p, "kmh", 40, 0, 200) / 3.6f;
            label = FoxyText.Clean(FoxyJson.Str(p, "label", user), 24);
            lifeMs = FoxyJson.Int(p, "durationSec", 30, 10, 300) * 1000;
        }

        private static readonly string[] LogModels = {
            "prop_log_01", "prop_log_02", "prop_log_03", "prop_log_aa", "prop_log_ab",
            "prop_log_ac", "prop_log_ad", "prop_log_ae", "prop_log_af",
        };
        /// <summary>
        /// Starts at -1 because NextModel increments before it tries, so the first attempt uses
        /// index 0.
        /// </summary>
        private int modelIdx = -1;          // siguiente a probar si el actual no carga

        // pasa al siguiente modelo valido; false si no queda ninguno
        private bool NextModel()
        {
            // Frees the model that failed before moving on. When the whole list is used up, loader
            // ends null and modelIdx stays past the end.
            if (loader != null) loader.Release();
            modelIdx++;
            while (modelIdx < LogModels.Length)
            {
                var l = new ModelLoader(new Model(LogModels[modelIdx]));
                if (l.Valid) { loader = l; return true; }
                modelIdx++;
            }
            loader = null;
            return false;
        }

        public override bool Step(FoxyMod mod)
        {
            if (checkAt != 0)               // esperar ~1.5s y loguear cuanto han caido los primeros
            {
                // Compares a difference rather than the raw ticks, so the wait still ends
                // correctly if Environment.TickCount wraps around.
                if (Environment.TickCount - checkAt < 0) return false;
                string pos = "";
                // Reports how far the first three logs have moved; a negative dz means the log has
                // fallen since it was spawned.
                for (int i = 0; i < made.Count && i < 3; i++)
                    if (made[i] != null && made[i].Exists())
                        pos += " dz=" + (made[i].Position.Z - startZ[i])
                            .ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
                mod.Log("log_rain: " + LogModels[modelIdx] + ", " + made.Count + " troncos," + pos);
                return true;
            }
            var p = mod.Player();
            if (p == null || p.IsDead)
            { mod.Fail(Req,"player_unavailable","Jugador muerto o no disponible"); Cancel(mod); return true; }
            bool koth = mod.Koth.Active;
            if (!koth && mod.InInterior(p))                           // en el KoTH no importa
            { mod.Fail(Req, "interior", "El jugador esta en un interior"); Cancel(mod); return true; }
            // Fails with bad_model if no model in the list is valid. Cancel is not needed here
            // because loader is already null.
            if (loader == null && !NextModel()) { mod.Fail(Req, "bad_model", "No hay modelo de tronco"); return true; }
            if (!loader.Ready())
            {
                // After a timeout the next model is tried, and the wait starts again on later
                // ticks. The step fails only once no models remain.
                if (loader.TimedOut && !NextModel()) { mod.Fail(Req, "model_timeout", "El tronco no cargo"); return true; }
                return false;
            }
            Vector3 mn = new Vector3(), mx;
            FoxyMod.ModelBox(loader.Model, out mn, out mx);
            // Finds whether the model's long side runs along local Y, comparing its Y extent with
            // its X extent. The yaw below uses this to turn each log.
            bool longIsY = (mx.Y - mn.Y) >= (mx.X - mn.X);
            var rnd = FoxyMod.Rnd;
            Vector3 play = FoxyMod.PosOf(p), fwd = p.ForwardVector; fwd.Z = 0;
            if (fwd.Length() < 0.01f) fwd = new Vector3(0, 1, 0);
            fwd.Normalize();
            // Gives the horizontal perpendicular to fwd. For example fwd (0,1) gives side (1,0).
            Vector3 side = new Vector3(fwd.Y, -fwd.X, 0);
            for (int i = 0; i < count; i++)
            {
                // Stops the whole batch as soon as MakeRoom refuses a prop, so later logs are not
                // tried either.
                if (!mod.MakeRoom("prop")) break;                                  // ya llenos: ni se crean
                // Spreads the logs over four lanes. With count 6 the divisor is 4, so i=0 gives
                // 0.125 and i=3 gives 0.875, and i=4 wraps back to 0.125. With count 2 the values
                // are 0.25 and 0.75.
                float t = count == 1 ? 0.5f : (i % 4 + 0.5f) / Math.Min(4, count); // 4 franjas a lo ancho
                // KoTH: spot cuesta arriba del jugador, con velocidad y yaw del propio spot;
                // fuera (o sin spots): alrededor del jugador en caida libre
                Vector3 at, vel;
                float yaw, pitch;
                // Every four logs the uphill distance grows by 15 m, with up to 6 m of jitter: i 0
                // to 3 get 35 to 41 m and i 4 to 7 get 50 to 56 m. The rows cycle after eight.
                if (koth && mod.Koth.UphillSpot(play, 35f + (i / 4 % 8) * 15f + (float)rnd.NextDouble() * 6f,
                        t, out at, out vel, out yaw, out pitch))
                {
                    // Turns the log to face back down the slope and adds 90 degrees when its long
                    // side is Y, so it rolls broadside.
                    yaw = yaw - 180f + (longIsY ? 90f : 0f);    // +90 pone el largo del modelo en X
                }
                else
                {
                    // Places the log 6 to 20 m ahead of the player and up to 9 m to either side.
                    at = play + fwd * (6f + (float)rnd.NextDouble() * 14f) + side * (((float)rnd.NextDouble() * 2f - 1f) * 9f);
                    vel = new Vector3(0, 0, 0);                // sin velocidad horizontal
                    yaw = (float)rnd.NextDouble() * 360f;
                }
                // With drop 30, log 0 starts 30 m up and log 3 starts 37.5 m up. The stagger
                // repeats every 20 logs.
                at.Z = at.Z + (dropM + (i % 20) * 2.5f);       // escalonados en altura para no chocar entre si
                Prop prop = World.CreateProp(loader.Model, at, true, false);       // dinamico, sin apoyar en el suelo
                if (prop == null) continue;
                // Only the first log carries the label. Every log gets the same lifetime, and the
                // tracker removes it when that time runs out.
                var tr = mod.Track(prop, "log", i == 0 ? label : null, Req.Id, lifeMs, false);
                Function.Call(Hash.SET_ENTITY_ROTATION, prop.Handle, 0f, 0f, yaw, 2, true);
                Function.Call(Hash.SET_ENTITY_DYNAMIC, prop.Handle, true);
                Function.Call(Hash.SET_ENTITY_HAS_GRAVITY, prop.Handle, true);
                Function.Call(Hash.ACTIVATE_PHYSICS, prop.Handle);
                // Outside the KoTH vel is zero, so v0 is just (0,0,-15). On a spot, the spot's
                // velocity is scaled by the requested speed.
                Vector3 v0 = vel * speedMs + new Vector3(0, 0, -15f);   // empujon hacia abajo de 15 m/s
                Function.Call(Hash.SET_ENTITY_VELOCITY, prop.Handle, v0.X, v0.Y, v0.Z);
                tr.TagZ = mx.Z + 0.7f;          // por encima del bbox
                made.Add(prop); startZ.Add(at.Z);
            }
            // Releases the model once all logs are created; the spawned props keep using it.
            loader.Release();
            if (made.Count == 0) { mod.Fail(Req, "spawn_failed", "No se pudo crear ningun tronco"); return true; }
            var r = new Dictionary<string, object>();
            r["count"] = made.Count; r["model"] = LogModels[modelIdx]; r["name"] = "Lluvia de " + made.Count.ToString() + " troncos";
            mod.Reply(this, r);
            // logged is static, so only the first three rains in the session schedule the
            // follow-up position check. Later rains finish as soon as they reply.
            if (logged >= 3) return true;
            // A value of 0 in checkAt means no check is pending, so a tick that lands exactly on 0
            // is shifted to 1.
            logged++; checkAt = Environment.TickCount + 1500; if (checkAt == 0) checkAt = 1;
            return false;
        }
        public override void Cancel(FoxyMod mod) { if (loader != null) loader.Release(); }
    }

    // teleport: el jugador (o su vehiculo si lo conduce) a un spot de la lista, o uno al azar
    // a mas de 300 m. Si el destino cae en un interior o en el agua se prueba otro spot.
    public sealed class RandomTeleportJob : Job
    {
        private static readonly string[] SpotNames =
        {
            "Aeropuerto de Los Santos",
            "Plaza Legion",
            "Comisaria de Mission Row",
            "Hospital Pillbox",
            "Grove Street",
            "Playa de Vespucci",
            "Vinewood Boulevard",
            "Observatorio Galileo",
            "Aerodromo de Sandy Shores",
            "Hospital de Sandy Shores",
            "Grapeseed",
            "Paleto Bay",
            "Cima del Monte Chiliad",
        };
        // x, y, z aproximados del suelo de cada spot
        private static readonly float[] SpotXYZ =
        {
            -1037.6f, -2737.6f, 20.2f, 195.2f, -933.8f, 30.7f, 425.1f, -979.5f, 30.7f,
            298.0f, -584.0f, 43.3f, 105.0f, -1940.0f, 20.8f, -1225.0f, -1490.0f, 4.4f,
            300.0f, 190.0f, 104.0f, -411.0f, 1173.0f, 325.6f, 1747.0f, 3273.0f, 41.1f,
            1839.6f, 3672.9f, 34.3f, 1695.0f, 4785.0f, 41.9f, -247.8f, 6331.5f, 32.4f,
            501.8f, 5604.5f, 797.9f,
        };
        public static int SpotCount { get { return SpotNames.Length; } }

        private readonly bool allowInMission;
        private readonly int forcedSpot;
        /// <summary>
        /// Step runs phase 0 once to pick the entity and the first spot. NextSpot then resets the
        /// job to phase 1 whenever a spot is retried.
        /// </summary>
        private int phase;                 // 0 elegir spot  1 esperar la colision del destino  2 verificar
        private int attempt;               // spots probados
        private int phaseAt;               // tick del inicio de la fase actual
        private const int MaxAttempts = 3, CollisionWaitMs = 2500;
        private GTA.Entity ent;            // lo que se mueve: el jugador o su vehiculo
        /// <summary>
        /// frozen tracks whether the entity is held in place by FREEZE_ENTITY_POSITION. placed is
        /// set once the final SET_ENTITY_COORDS at ground level has run, and Cancel reads both.
        /// </summary>
        private bool isVehicle, frozen, placed;
        private Vector3 origin;
        private readonly HashSet<int> tried = new HashSet<int>();
        private int spot = -1;

        public RandomTeleportJob(Dictionary<string, object> p)
        {
            allowInMission = FoxyJson.Bool(p, "allowInMission", false);
            // A value of -1 means no spot is forced, so a random spot far from the origin is
            // chosen.
            forcedSpot = FoxyJson.Int(p, "spot", -1, -1, SpotNames.Length - 1);
        }

        public override bool Step(FoxyMod mod)
        {
            var p = mod.Player();
            if (p == null || p.IsDead)
            { mod.Fail(Req,"player_unavailable","Jugador muerto o no disponible"); Cancel(mod); return true; }
            int now = Environment.TickCount;
            if (phase == 0)
            {
                if (Function.Call<bool>(Hash.GET_MISSION_FLAG) && !allowInMission)
                { mod.Fail(Req, "in_mission", "Hay una mision activa: sin teleports"); return true; }
                ent = p;                   // el vehiculo solo si lo conduce y es coche/moto/quad;
                var v = FoxyMod.CurVeh(p); // en otro caso se saca al jugador y se teletransporta solo
                if (v != null)
                {
                    int m = v.Model.Hash;
                    bool drivable = Function.Call<bool>(Hash.IS_THIS_MODEL_A_CAR, m) || Function.Call<bool>(Hash.IS_THIS_MODEL_A_BIKE, m) || Function.Call<bool>(Hash.IS_THIS_MODEL_A_QUADBIKE, m);
                    var drv = v.Driver;
                    if (drivable && drv != null && drv.Handle == p.Handle) { ent = v; isVehicle = true; }
                    else Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, p.Handle);
                }
                // Saved before the first move so that NextSpot can measure distances from it and
                // Cancel can return the entity there.
                origin = ent.Position;
                if (!NextSpot()) { mod.Fail(Req, "teleport_failed", "No hay puntos disponibles"); return true; }
                return false;
            }
            if (ent == null || !ent.Exists())
            { mod.Fail(Req, "teleport_failed", "La entidad desaparecio"); Cancel(mod); return true; }
            // Spots are stored flat, three floats each, so spot 2 reads elements 6, 7 and 8.
            float sx = SpotXYZ[spot * 3], sy = SpotXYZ[spot * 3 + 1], sz = SpotXYZ[spot * 3 + 2];
            if (phase == 1)                // pide la colision del destino y espera a que cargue
            {
                Function.Call(Hash.REQUEST_COLLISION_AT_COORD, sx, sy, sz);
                bool hasCol = Function.Call<bool>(Hash.HAS_COLLISION_LOADED_AROUND_ENTITY, ent.Handle);
                // Waits until collision has loaded around the entity, which is already parked at
                // the spot, or until 2500 ms have passed. After that it goes on anyway.
                if (!hasCol && now - phaseAt < CollisionWaitMs) return false;
                float ground = World.GetGroundHeight(new Vector3(sx, sy, sz + 50f));
                // Uses the spot's stored height whenever the probe is not positive or falls
                // outside sz-30 to sz+50. For example, for sz 30.7 a ground of 5 gives 30.7.
                if (ground <= 0f || ground < sz - 30f || ground > sz + 50f) ground = sz;
                // Tries another spot only while fewer than three have been used. On the third
                // attempt, or when no spots remain, it places the entity here even inside an
                // interior.
                if (Function.Call<int>(Hash.GET_INTERIOR_AT_COORDS, sx, sy, ground + 1f) != 0 && attempt < MaxAttempts)
                    if (NextSpot()) return false;              // dentro de un interior: se prueba otro
                Function.Call(Hash.SET_ENTITY_COORDS, ent.Handle, sx, sy, ground + (isVehicle ? 0.6f : 1f), false, false, false, false);
                Unfreeze();
                var v = ent as Vehicle;
                if (v != null) v.PlaceOnGround();
                placed = true; phase = 2; phaseAt = now;   // verificar que no termino en el agua
                return false;
            }
            // Gives the entity 600 ms after placement before testing for water.
            if (now - phaseAt < 600) return false;
            // A retry sends the job back to phase 1 with a new spot. Once three attempts are used
            // it replies with the current spot even if that spot is in water.
            if ((ent.IsInWater || p.IsSwimming) && attempt < MaxAttempts && NextSpot()) return false;   // en el agua: otro spot
            var r = new Dictionary<string, object>();
            r["spot"] = SpotNames[spot]; r["attempts"] = attempt;
            mod.Reply(this, r);
            return true;
        }

        private bool NextSpot()
        {
            int want = -1;
            if (forcedSpot >= 0 && !tried.Contains(forcedSpot)) want = forcedSpot;
            else
            {
                var cand = new List<int>();                    // los no probados y lejos del origen
                for (int i = 0; i < SpotNames.Length; i++)
                {
                    if (tried.Contains(i)) continue;
                    float ddx = SpotXYZ[i * 3] - origin.X, ddy = SpotXYZ[i * 3 + 1] - origin.Y;
                    // 90000 is 300 squared, so only spots at least 300 m away on the horizontal
                    // plane qualify.
                    if (ddx * ddx + ddy * ddy >= 90000f) cand.Add(i);   // >= 300m del origen
                }
                // Adds the airport (index 0) only when no other spot qualifies and it has not been
                // tried yet. Otherwise an empty list makes the teleport fail.
                if (cand.Count == 0 && !tried.Contains(0)) cand.Add(0);   // el aeropuerto como ultimo recurso
                if (cand.Count == 0) return false;
                want = cand[FoxyMod.Rnd.Next(cand.Count)];
            }
            tried.Add(want);
            // attempt counts spots chosen, including a forced one. Once the forced spot is in
            // tried, later calls pick at random.
            placed = false; spot = want; attempt++;
            Function.Call(Hash.FREEZE_ENTITY_POSITION, ent.Handle, true); frozen = true;   // congelado: no cae mientras carga
            // Parks the frozen entity 1 m above the spot before collision is ready, so loading
            // happens around it there.
            Function.Call(Hash.SET_ENTITY_COORDS, ent.Handle, SpotXYZ[want * 3], SpotXYZ[want * 3 + 1], SpotXYZ[want * 3 + 2] + 1f, false, false, false, false);
            Function.Call(Hash.REQUEST_COLLISION_AT_COORD, SpotXYZ[want * 3], SpotXYZ[want * 3 + 1], SpotXYZ[want * 3 + 2]);
            phase = 1; phaseAt = Environment.TickCount;
            return true;
        }

        private void Unfreeze()
        {
            if (!frozen) return;
            frozen = false;
            if (ent != null && ent.Exists())
                Function.Call(Hash.FREEZE_ENTITY_POSITION, ent.Handle, false);
        }

        public override void Cancel(FoxyMod mod)
        {
            // Sends the entity back to origin only if it was cancelled while still frozen and
            // waiting for a spot. An entity already placed on the ground stays where it is.
            if (ent != null && ent.Exists() && frozen && !placed && phase > 0)      // cancelado a mitad de la espera
                Function.Call(Hash.SET_ENTITY_COORDS, ent.Handle, origin.X, origin.Y, origin.Z, false, false, false, false);
            Unfreeze();
        }
    }

    public sealed class InvincibleEffect : TimedEffect
    {
        private int lastApply;

        public InvincibleEffect(Dictionary<string, object> p) : base(p, 30, 1, 120) {}

        protected override int Begin(FoxyMod mod)
        {
            Function.Call(Hash.SET_PLAYER_INVINCIBLE, Game.Player.Handle, true);
            // Starts the one-second timer that Update uses to set invincibility again.
            lastApply = Game.GameTime;
            return 1;
        }

        protected override void Update(FoxyMod mod, int now)
        {
            // Sets the flag again at most once every 1000 ms of the time passed in as now.
            if (now - lastApply < 1000) return;
            lastApply = now;
            Function.Call(Hash.SET_PLAYER_INVINCIBLE, Game.Player.Handle, true);
        }

        protected override void Restore(FoxyMod mod)
        {
            // Leaves invincibility on when the mod's GodMode is active, and does nothing if Begin
            // never ran.
            if (started && !mod.GodMode) Function.Call(Hash.SET_PLAYER_INVINCIBLE, Game.Player.Handle, false);
        }
    }

    public sealed class SuperJumpEffect : TimedEffect
    {
        public SuperJumpEffect(Dictionary<string, object> p) : base(p, 30, 5, 120) {}

        protected override int Begin(FoxyMod mod)
        {
            return 1;
        }

        protected override void Update(FoxyMod mod, int now)
        {
            // The native lasts only the current frame, so Update must call it again on every run.
            Function.Call(Hash.SET_SUPER_JUMP_THIS_FRAME, Game.Player.Handle);
        }

        protected override void Restore(FoxyMod mod) {}
    }

    public sealed class SlowMotionEffect : TimedEffect
    {
        private readonly float scale;

        public SlowMotionEffect(Dictionary<string, object> p) : base(p, 10, 3, 30)
        {
            scale = FoxyJson.Float(p, "scale", 0.4f, 0.1f, 0.9f);
        }

        /// <summary>
        /// Uses real milliseconds from Environment.TickCount, which keep going at normal speed
        /// whatever time scale SET_TIME_SCALE has set.
        /// </summary>
        protected override int Clock() { return Environment.TickCount; }

        protected override int Begin(FoxyMod mod)
        {
            Function.Call(Hash.SET_TIME_SCALE, scale);
            return 1;
        }

        protected override void Update(FoxyMod mod, int now)
        {
            Function.Call(Hash.SET_TIME_SCALE, scale); // algun evento puede reiniciar la escala
        }

        protected override void Restore(FoxyMod mod)
        {
            Function.Call(Hash.SET_TIME_SCALE, 1f);
        }

        protected override Dictionary<string, object> StartData()
        {
            var data = new Dictionary<string, object>();
            // Stored as double so the start data holds the same number type that JSON parsing
            // produces.
            data["scale"] = (double)scale;
            return data;
        }
    }

    public sealed class DrunkEffect : TimedEffect
    {
        private readonly float intensity;
        private const string Clip = "move_m@drunk@verydrunk";
        /// <summary>
        /// requestedAt stays -1 until the clipset is first requested, and Restore uses it to decide
        /// whether to unload the set.
        /// </summary>
        private int lastApply, requestedAt = -1;
        private bool clipLoaded;
        /// <summary>
        /// Holds the ped from Begin, so ApplyWalk and Restore keep acting on that handle even if
        /// the player's ped changes later.
        /// </summary>
        private int pedHandle;

        public DrunkEffect(Dictionary<string, object> p) : base(p, 20, 5, 60)
        {
            intensity = FoxyJson.Float(p, "intensity", 1.5f, 0.3f, 3f);
        }

        public override bool UsesCamShake { get { return true; } }

        protected override int Begin(FoxyMod mod)
        {
            Ped player = mod.Player();
            if (player == null)
            {
                mod.Fail(Req, "player_unavailable", "Jugador no disponible");
                // Returns -1 only after reporting the failure.
                return -1;
            }
            if (!clipLoaded)
            {
                if (requestedAt == -1) requestedAt = Environment.TickCount;
                Function.Call(Hash.REQUEST_ANIM_SET, Clip);
                if (Function.Call<bool>(Hash.HAS_ANIM_SET_LOADED, Clip)) clipLoaded = true;
                // el clipset aun no esta listo: deja que el mod reintente cada frame
                else if (Environment.TickCount - requestedAt < 2000) return 0;
            }
            pedHandle = player.Handle;
            ApplyWalk();
            Function.Call(Hash.SET_PED_IS_DRUNK, pedHandle, true);
            Reapply(mod);
            lastApply = Game.GameTime;
            return 1;
        }

        private void ApplyWalk()
        {
            if (clipLoaded && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, pedHandle))
                Function.Call(Hash.SET_PED_MOVEMENT_CLIPSET, pedHandle, Clip, 1f);
        }

        public override void Reapply(FoxyMod mod)
        {
            // Public so the mod can start the shake again from outside Update. UsesCamShake marks
            // this effect as one that shakes the camera.
            Function.Call(Hash.SHAKE_GAMEPLAY_CAM, "DRUNK_SHAKE", intensity);
        }

        protected override void Update(FoxyMod mod, int now)
        {
            // Sets the walking clipset again every 2000 ms.
            if (now - lastApply < 2000) return;
            lastApply = now;
            ApplyWalk();
        }

        protected override void Restore(FoxyMod mod)
        {
            if (pedHandle != 0 && Function.Call<bool>(Hash.DOES_ENTITY_EXIST, pedHandle))
            {
                if (clipLoaded) Function.Call(Hash.RESET_PED_MOVEMENT_CLIPSET, pedHandle, 0f);
                Function.Call(Hash.SET_PED_IS_DRUNK, pedHandle, false);
            }
            // Reports the end of the camera shake only if Begin completed.
            if (started) mod.CamShakeEnded(this);
            if (requestedAt != -1) Function.Call(Hash.REMOVE_ANIM_SET, Clip);
        }
    }
}
