using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace TalteTor
{
    // ---------------------------------------------------------------
    // Crew: una cuadrilla de peds junto al jugador. Los de spawn_attackers,
    // monkey_killers (a mano), ballas_squad y ballas_car le atacan (Hostile,
    // blip rojo); los de gang_allies le siguen y le defienden (blip azul).
    // Los de ballas_car van en un coche (CrewCar, en su Extra): el conductor
    // le persigue y los demas le disparan desde las ventanillas. Las bandas
    // llevan apodo (Nick) sobre la cabeza. CrewAi los mantiene en marcha.
    // ---------------------------------------------------------------
    public sealed class CrewJob : Job
    {
        private static readonly string[] Thugs = { "g_m_y_lost_01", "g_m_y_mexgoon_01", "g_m_y_salvagoon_01" };
        private static readonly string[] Ballas = { "g_m_y_ballaeast_01", "g_m_y_ballaorig_01", "g_m_y_ballasout_01" };
        private static readonly string[] Families = { "g_m_y_famca_01", "g_m_y_famdnf_01", "g_m_y_famfor_01" };
        private static readonly string[] Nicks = {
            "Flaco", "Chato", "Gordo", "Tuerto", "Pelon", "Guero", "Chino", "Zurdo", "Loco", "Sombra", "Piojo", "Toro",
        };
        private static readonly VehicleSeat[] Seats = { VehicleSeat.Driver, VehicleSeat.Passenger, VehicleSeat.LeftRear, VehicleSeat.RightRear };
        private const string CarModel = "baller";

        private readonly string kind;
        private readonly string title;      // "3 atacantes", "2 aliados"...
        private readonly string modelName;
        private readonly ModelLoader loader;
        private readonly ModelLoader carLoader;     // solo ballas_car
        private readonly int count;
        private readonly int lifeMs;
        private readonly bool hostile;
        private readonly bool melee;
        private readonly bool nicked;
        private readonly string weaponName;         // null = a mano
        private readonly WeaponHash weapon;
        private readonly bool badWeapon;
        private readonly string label;

        public CrewJob(string cmd, Dictionary<string, object> p, string user)
        {
            string[] models = Thugs;
            int def = 3, most = 10;
            string defWeapon = "Pistol";
            hostile = cmd != "gang_allies";
            switch (cmd)
            {
                case "monkey_killers":
                    models = new[] { "a_c_chimp" }; most = 8; melee = true; kind = "monkey"; title = "monos asesinos";
                    break;
                case "ballas_squad":
                    models = Ballas; def = 4; most = 8; defWeapon = "MicroSMG"; nicked = true; kind = "ballas"; title = "Ballas";
                    break;
                case "ballas_car":
                    // count son los que disparan; el conductor va aparte.
                    models = Ballas; def = 2; most = Seats.Length - 1; defWeapon = "MicroSMG"; nicked = true;
                    kind = "ballas"; title = "Ballas en coche";
                    carLoader = new ModelLoader(new Model(CarModel));
                    break;
                case "gang_allies":
                    models = Families; most = 6; nicked = true; kind = "ally"; title = "aliados";
                    break;
                default:
                    kind = "attacker"; title = "atacantes";
                    break;
            }
            count = FoxyJson.Int(p, "count", def, 1, most);
            // Lifetime is 30..900 s: 180 by default for attackers, 300 for allies.
            lifeMs = FoxyJson.Int(p, "durationSec", hostile ? 180 : 300, 30, 900) * 1000;
            label = FoxyText.Clean(FoxyJson.Str(p, "label", user), 24);
            modelName = models[FoxyMod.Rnd.Next(models.Length)];
            loader = new ModelLoader(new Model(modelName));
            weaponName = melee ? null : FoxyJson.Str(p, "weapon", defWeapon);
            badWeapon = weaponName != null && !FoxyMod.WeaponByName(weaponName, out weapon);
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
            if (badWeapon)
            {
                mod.Fail(Req, "bad_weapon", "Arma desconocida: " + FoxyText.Clean(weaponName, 30));
                return true;
            }
            if (mod.InInterior(me))
            {
                mod.Fail(Req, "interior", "El jugador esta en un interior");
                Cancel(mod);
                return true;
            }
            if (!loader.Valid || (carLoader != null && !carLoader.Valid))
            {
                mod.Fail(Req, "bad_model", "Modelo no valido: " + modelName);
                return true;
            }
            // Both models are requested on the same frame.
            bool ready = loader.Ready() & (carLoader == null || carLoader.Ready());
            if (!ready)
            {
                if (loader.TimedOut || (carLoader != null && carLoader.TimedOut))
                {
                    mod.Fail(Req, "model_timeout", "El modelo no cargo en 2 s: " + modelName);
                    Cancel(mod);
                    return true;
                }
                return false;
            }

            Vector3 pos = FoxyMod.PosOf(me), fwd = me.ForwardVector;
            fwd.Z = 0f;
            if (fwd.Length() < 0.01f) fwd = new Vector3(0f, 1f, 0f);
            fwd.Normalize();
            Vehicle car = null;
            if (carLoader != null)
            {
                if (!mod.MakeRoom("vehicle"))
                {
                    mod.Fail(Req, "budget", "Limite de vehiculos alcanzado");
                    Cancel(mod);
                    return true;
                }
                // 35 m detras del jugador y hacia donde mira: llegan por detras.
                car = World.CreateVehicle(carLoader.Model, pos - fwd * 35f, me.Heading);
                if (car == null)
                {
                    mod.Fail(Req, "spawn_failed", "El juego no creo el coche");
                    Cancel(mod);
                    return true;
                }
                car.PlaceOnGround();
                // Pinned: the budget and spawn_vehicle's replacement leave the crew's car alone.
                mod.Track(car, "crew_car", null, Req.Id, lifeMs, true);
            }

            Vector3 bmin, bmax;
            FoxyMod.ModelBox(loader.Model, out bmin, out bmax);
            RelationshipGroup group = CrewAi.Group(me, hostile);
            var nicks = new List<string>();
            int made = 0, firstNick = FoxyMod.Rnd.Next(Nicks.Length);
            bool full = false;
            for (int i = 0; i < (car != null ? count + 1 : count); i++)
            {
                if (!mod.MakeRoom("ped"))
                {
                    full = true;
                    break;
                }
                Ped x;
                if (car != null)
                    x = car.CreatePedOnSeat(Seats[i], loader.Model);
                else
                {
                    // Attackers stand 12-20 m ahead, within 30 degrees of where the player looks (in
                    // view), facing them. Allies stand 3-5 m away and look the same way as the player.
                    double a = (FoxyMod.Rnd.NextDouble() * 60.0 - 30.0) * Math.PI / 180.0;
                    var dir = new Vector3(fwd.X * (float)Math.Cos(a) - fwd.Y * (float)Math.Sin(a),
                        fwd.X * (float)Math.Sin(a) + fwd.Y * (float)Math.Cos(a), 0f);
                    float dist = hostile ? 12f + (float)FoxyMod.Rnd.NextDouble() * 8f : 3f + (float)FoxyMod.Rnd.NextDouble() * 2f;
                    x = World.CreatePed(loader.Model, pos + dir * dist, hostile ? me.Heading + 180f : me.Heading);
                }
                if (x == null)
                    continue;
                Tracked t = mod.Track(x, kind, label, Req.Id, lifeMs);
                x.IsPersistent = true;
                x.RelationshipGroup = group;
                if (weaponName != null)
                    x.Weapons.Give(weapon, 500, true, true);
                // 46: pelean siempre, no huyen (los monos tampoco).
                Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, x.Handle, 46, true);
                t.Hostile = hostile;
                t.Melee = melee;
                t.TagZ = bmax.Z + 0.4f;
                // Distinct nicknames within one crew, from a random start in the list.
                if (nicked)
                {
                    t.Nick = Nicks[(firstNick + i) % Nicks.Length];
                    nicks.Add(t.Nick);
                }
                t.Blip = x.AddBlip();
                t.Blip.Color = hostile ? BlipColor.Red : BlipColor.Blue;
                t.Blip.Name = t.Nick ?? (hostile ? "Atacante" : "Aliado");
                if (car != null)
                {
                    t.Extra = car;
                    t.CrewCar = true;
                    t.DriveByDriver = i == 0;
                    t.DriveBy = i > 0;
                }
                t.AiMode = car != null ? CrewAi.ModeCar : hostile ? CrewAi.ModeFight : CrewAi.ModeFollow;
                CrewAi.Send(t, x, me, !hostile);
                made++;
            }
            Cancel(mod);
            if (made == 0)
            {
                if (car != null)
                    mod.Untrack(car, true);
                mod.Fail(Req, full ? "budget" : "spawn_failed", full ? "Limite de peds alcanzado" : "El juego no creo los peds");
                return true;
            }
            var res = new Dictionary<string, object>();
            res["count"] = made;
            res["model"] = modelName;
            res["weapon"] = weaponName != null ? weapon.ToString() : "unarmed";
            res["name"] = made + " " + title;
            if (nicked)
                res["nicks"] = nicks;
            if (car != null)
                res["car"] = CarModel;
            mod.Reply(this, res);
            return true;
        }

        public override void Cancel(FoxyMod mod)
        {
            loader.Release();
            if (carLoader != null)
                carLoader.Release();
        }
    }

    // ---------------------------------------------------------------
    // CrewAi: en cada tick de FoxyMod. Avisa una vez de la muerte de cada
    // ped que el mod sigue (evento ped_dead) y, cada medio segundo, vuelve a
    // mandar a lo suyo a los de las cuadrillas que se quedaron parados o se
    // perdieron lejos: los atacantes contra el jugador, los aliados contra
    // quien le odie o detras de el, el coche de los Ballas a perseguirle.
    // ---------------------------------------------------------------
    public static class CrewAi
    {
        public const int ModeFight = 1, ModeFollow = 2, ModeCar = 3;
        private const int CheckMs = 500, IdleMs = 1500, DriveByMs = 8000;
        private const float LostM = 150f, FollowM = 10f, GuardM = 40f;

        /// <summary>
        /// The attackers' group hates the player's both ways; the allies' group and the player's
        /// respect each other, and the allies and the attackers hate each other.
        /// </summary>
        public static RelationshipGroup Group(Ped me, bool hostile)
        {
            RelationshipGroup foes = World.AddRelationshipGroup("TALTE_ENEMIGOS");
            RelationshipGroup friends = World.AddRelationshipGroup("TALTE_ALIADOS");
            foes.SetRelationshipBetweenGroups(me.RelationshipGroup, Relationship.Hate, true);
            friends.SetRelationshipBetweenGroups(me.RelationshipGroup, Relationship.Respect, true);
            friends.SetRelationshipBetweenGroups(foes, Relationship.Hate, true);
            return hostile ? foes : friends;
        }

        public static void Tick(FoxyMod mod, int now)
        {
            Ped me = mod.Player();
            foreach (Tracked t in mod.Tracked)
            {
                var p = t.Ent as Ped;
                if (p == null || !p.Exists())
                    continue;
                if (p.IsDead)
                {
                    if (t.ReportedDead)
                        continue;
                    // Once per ped: its blip goes and the client is told.
                    t.ReportedDead = true;
                    if (t.Blip != null && t.Blip.Exists())
                        t.Blip.Delete();
                    var d = new Dictionary<string, object> { { "id", t.Owner }, { "kind", t.Kind }, { "hostile", t.Hostile } };
                    if (t.Nick != null)
                        d["nick"] = t.Nick;
                    mod.Event("ped_dead", d);
                    continue;
                }
                if (t.AiMode == 0 || me == null || me.IsDead || now - t.AiAt < 0)
                    continue;
                t.AiAt = now + CheckMs;
                Keep(t, p, me, now);
            }
        }

        private static void Keep(Tracked t, Ped p, Ped me, int now)
        {
            if (t.CrewCar)
            {
                var car = t.Extra as Vehicle;
                Ped driver = car != null && car.Exists() && !car.IsDead ? car.Driver : null;
                if (driver != null && !driver.IsDead && p.IsInVehicle())
                {
                    // The driver brings a lost car back; chase and drive-by are renewed every DriveByMs.
                    if (t.DriveByDriver && p.Position.DistanceTo(me.Position) > LostM)
                        Bring(car, me);
                    if (now - t.DriveByAt >= 0)
                        Send(t, p, me, false);
                    return;
                }
                // Sin coche o sin conductor: a pie, a pelear.
                t.CrewCar = t.DriveBy = t.DriveByDriver = false;
                t.AiMode = ModeFight;
                Send(t, p, me, false);
                return;
            }
            if (p.Position.DistanceTo(me.Position) > LostM)
            {
                Bring(p, me);
                Send(t, p, me, !t.Hostile);
                return;
            }
            Ped target = t.Hostile ? me : Threat(me);
            bool idle = target != null
                ? !Function.Call<bool>(Hash.IS_PED_IN_COMBAT, p.Handle, target.Handle)
                : p.Position.DistanceTo(me.Position) > FollowM;
            if (!idle)
            {
                t.AiIdleAt = 0;
                return;
            }
            // Idle for IdleMs (0 means "not idle", so a start at tick 0 is stored as 1).
            if (t.AiIdleAt == 0)
            {
                t.AiIdleAt = now | 1;
                return;
            }
            if (now - t.AiIdleAt < IdleMs)
                return;
            t.AiIdleAt = 0;
            Send(t, p, target ?? me, target == null);
        }

        /// <summary>The order that fits the ped: chase, drive-by, follow the player, or fight target (hand to hand if Melee).</summary>
        public static void Send(Tracked t, Ped p, Ped target, bool follow)
        {
            if (t.DriveByDriver)
                Function.Call(Hash.TASK_VEHICLE_CHASE, p.Handle, target.Handle);
            else if (t.DriveBy)
                Function.Call(Hash.TASK_DRIVE_BY, p.Handle, target.Handle, 0, 0f, 0f, 0f, 300f, 60, true, unchecked((int)0xC6EE6B4C));
            else if (follow)
                Function.Call(Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY, p.Handle, target.Handle, (p.Handle % 3 - 1) * 1.5f, -2f, 0f, 3f, -1, 2f, true);
            else if (t.Melee)
                Function.Call(Hash.TASK_PUT_PED_DIRECTLY_INTO_MELEE, p.Handle, target.Handle, 0f, -1f, 0f, false);
            else
                Function.Call(Hash.TASK_COMBAT_PED, p.Handle, target.Handle, 0, 16);
            if (t.CrewCar)
                t.DriveByAt = Environment.TickCount + DriveByMs;
        }

        /// <summary>The living ped nearest the player, within GuardM, whose group hates the player's.</summary>
        private static Ped Threat(Ped me)
        {
            Ped best = null;
            foreach (Ped x in World.GetNearbyPeds(me.Position, GuardM))
            {
                if (x.IsDead || x.Handle == me.Handle
                    || x.RelationshipGroup.GetRelationshipBetweenGroups(me.RelationshipGroup) != Relationship.Hate)
                    continue;
                if (best == null || x.Position.DistanceTo(me.Position) < best.Position.DistanceTo(me.Position))
                    best = x;
            }
            return best;
        }

        /// <summary>Puts a lost ped or car 30 m behind the player.</summary>
        private static void Bring(Entity e, Ped me)
        {
            Vector3 at = FoxyMod.PosOf(me) - me.ForwardVector * 30f;
            Function.Call(Hash.SET_ENTITY_COORDS, e.Handle, at.X, at.Y, at.Z, false, false, false, false);
        }
    }
}
