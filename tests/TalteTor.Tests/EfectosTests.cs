/*
 * Sends timed effects, world spawns, vehicle commands and player commands to FoxyMod through a
 * connected client. It checks the answers and the world afterward: entity velocities, positions
 * and models, plus the natives recorded by World.Calls. Timed effects run across frames, so the
 * waits go through game.Until or Client.Next, which tick the runner while polling. An effect
 * reports its end with an effect_ended message that carries the id of the command that started it
 * and a reason. The last test checks that failing commands answer with their code and spawn
 * nothing.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using Xunit;

// The effect, spawn and player commands (issue 9) sent by a client to FoxyMod on the v3 runner, and what the world shows.
public class EfectosTests : Connected
{
    /// <summary>
    /// True when e moves straight at point: both directions are scaled to unit length and must
    /// differ by less than 0.01, so an entity at rest fails. Example: a car at (10,10,0) moving
    /// along (-10,15,8) heads exactly to (0,25,8).
    /// </summary>
    static bool Toward(Entity e, Vector3 point)
    {
        Vector3 d = point - e.Position, v = e.Velocity;
        return v.Length() > 0 && (d * (1 / d.Length()) - v * (1 / v.Length())).Length() < 0.01f;
    }

    Dictionary<string, object> Ended(string id, int ms)
    {
        // Waits up to ms for the effect_ended message of command id, ticking the game meanwhile.
        return c.Next(game, m => Client.Is(m, "effect_ended") && Client.S(m, "id") == id, ms);
    }

    /// <summary>
    /// Sends one command and returns the code of its failed result; a successful result fails the
    /// test.
    /// </summary>
    string Code(string id, string cmd, string parameters = "{}")
    {
        c.Cmd(id, cmd, parameters);
        return Client.S(c.Failed(game, id), "code");
    }

    [Fact]
    public void ARepeatedTimedCommandExtendsTheRunningEffectWhichEndsOnceWithEffectEnded()
    {
        c.Cmd("a", "invincible", "{\"durationSec\":1}");
        Assert.Equal(1.0, c.Ok(game, "a")["durationSec"]);
        Stopwatch clock = Stopwatch.StartNew();
        // The second request joins the running effect. Its answer gives the seconds added and
        // remaining, and no second effect starts, so only "a" ends later.
        c.Cmd("b", "invincible", "{\"durationSec\":1}");
        Dictionary<string, object> b = c.Ok(game, "b");
        Assert.Equal(1.0, b["addedSec"]);
        Assert.Equal(1.0, b["remainingSec"]);

        Assert.Equal("done", Client.S(Ended("a", 4000), "reason"));
        // Two stacked seconds must take more than 1.8 s, and the elapsed time is shown if they do
        // not.
        Assert.True(clock.ElapsedMilliseconds > 1800, clock.ElapsedMilliseconds.ToString());
        // Invincibility is switched on by the first call and off by the last.
        Assert.Equal(new object[] { 0, true }, World.Calls(Hash.SET_PLAYER_INVINCIBLE).First());
        Assert.Equal(new object[] { 0, false }, World.Calls(Hash.SET_PLAYER_INVINCIBLE).Last());
        // One more frame shows that no late effect_ended arrives for "b".
        game.Runner.Frame();
        Assert.DoesNotContain(c.Seen, m => Client.Is(m, "effect_ended") && Client.S(m, "id") == "b");
    }

    [Fact]
    public void SuperJumpSlowMotionAndFireworksApplyTheirNatives()
    {
        c.Cmd("j", "super_jump", "{\"durationSec\":5}");
        Assert.Equal(5.0, c.Ok(game, "j")["durationSec"]);
        c.Cmd("s", "slow_motion", "{\"durationSec\":3,\"scale\":0.5}");
        Assert.Equal(0.5, c.Ok(game, "s")["scale"]);
        c.Cmd("f", "fireworks", "{\"durationSec\":3,\"perSecond\":4}");
        Assert.Equal(true, c.Ok(game, "f")["particles"]);

        // Fireworks set off explosions over time, so at least two are awaited; every explosion has
        // 38 as its fourth argument.
        game.Until(() => World.Calls(Hash.ADD_EXPLOSION).Count >= 2);
        Assert.All(World.Calls(Hash.ADD_EXPLOSION), a => Assert.Equal(38, a[3]));
        Assert.NotEmpty(World.Calls(Hash.START_PARTICLE_FX_NON_LOOPED_AT_COORD));
        // Super jump is applied per frame, and the last time scale is the requested 0.5.
        Assert.Equal(new object[] { 0 }, World.Calls(Hash.SET_SUPER_JUMP_THIS_FRAME).Last());
        Assert.Equal(new object[] { 0.5f }, World.Calls(Hash.SET_TIME_SCALE).Last());
    }

    [Fact]
    public void EarthquakeShakesTheCameraAndJoltsWhatIsNearThenHandsTheShakeBackToDrunk()
    {
        Vehicle car = World.CreateVehicle(new Model("sultan"), new Vector3(5f, 5f, 0f), 0f);
        Ped ped = World.CreatePed(new Model("a_m_y_hipster_01"), new Vector3(-5f, 5f, 0f), 0f);
        // Drunk starts first so that its camera shake is running when the earthquake takes over.
        c.Cmd("d", "drunk", "{\"durationSec\":5}");
        c.Ok(game, "d");
        c.Cmd("e", "earthquake", "{\"durationSec\":3}");
        Assert.Equal(3.0, c.Ok(game, "e")["durationSec"]);
        // The nearby car and ped are pushed and the ped is ragdolled, while the player's velocity
        // stays zero.
        game.Until(() => car.Velocity.Length() > 0 && ped.Velocity.Length() > 0);
        Assert.Contains(World.Calls(Hash.SET_PED_TO_RAGDOLL), a => (int)a[0] == ped.Handle);
        Assert.Equal(new Vector3(), game.Player.Velocity);

        Assert.Equal("done", Client.S(Ended("e", 4000), "reason"));
        // The shake order is drunk, then the quake's road vibration, then drunk again when the 3 s
        // quake ends inside drunk's 5 s; the shake is never stopped outright.
        Assert.Equal(new[] { "DRUNK_SHAKE", "ROAD_VIBRATION_SHAKE", "DRUNK_SHAKE" }, World.Calls(Hash.SHAKE_GAMEPLAY_CAM).Select(a => (string)a[0]));
        Assert.Empty(World.Calls(Hash.STOP_GAMEPLAY_CAM_SHAKING));
    }

    [Fact]
    public void JailHoldsThePlayerOutOfTheCarUntilAMiniGameEndsItWithItsReason()
    {
        Vehicle car = World.CreateVehicle(new Model("sultan"), new Vector3(10f, 0f, 0f), 0f);
        game.Player.SetIntoVehicle(car, VehicleSeat.Driver);
        // Jail pulls the player out of the car and freezes them where they stand, which becomes
        // the cell.
        c.Cmd("j", "jail", "{\"durationSec\":5}");
        Assert.Equal(5.0, c.Ok(game, "j")["durationSec"]);
        Assert.False(game.Player.IsInVehicle());
        Vector3 cell = game.Player.Position;
        Assert.Equal(new object[] { game.Player.Handle, true }, World.Calls(Hash.FREEZE_ENTITY_POSITION).Last());
        // After being moved 20 m away, one frame puts the player back within 1 m of the cell.
        game.Player.Position = cell + new Vector3(20f, 0f, 0f);
        game.Runner.Frame();
        Assert.True(game.Player.Position.DistanceTo(cell) < 1f);

        // A mini-game start ends the jail with reason chiliad_start, and a frame later the player
        // is over 1000 m from the cell.
        c.Cmd("c", "chiliad_start", "{\"start\":\"sandy\"}");
        c.Ok(game, "c");
        Assert.Equal("chiliad_start", Client.S(Ended("j", 1000), "reason"));
        game.Runner.Frame();
        Assert.True(game.Player.Position.DistanceTo(cell) > 1000f);
    }

    [Fact]
    public void BlackHolePullsPedsVehiclesAndPropsTowardAPointAheadButNotThePlayer()
    {
        Vehicle car = World.CreateVehicle(new Model("sultan"), new Vector3(10f, 10f, 0f), 0f);
        Ped ped = World.CreatePed(new Model("a_m_y_hipster_01"), new Vector3(-10f, 10f, 0f), 0f);
        Prop log = World.CreateProp(new Model("prop_log_01"), new Vector3(0f, 50f, 0f), true, false);
        c.Cmd("b", "black_hole", "{\"durationSec\":3}");
        Assert.Equal(3.0, c.Ok(game, "b")["durationSec"]);
        // The log is the farthest object, so its first movement is what the test waits for.
        game.Until(() => log.Velocity.Length() > 0);
        // The hole is at (0,25,8): 25 m along +y from the player at the origin and 8 m up.
        Vector3 hole = new Vector3(0f, 25f, 8f);
        Assert.True(Toward(car, hole) && Toward(ped, hole) && Toward(log, hole));
        Assert.Equal(new Vector3(), game.Player.Velocity);
        // A marker is drawn with 28 as its first argument and y 25, matching the hole's spot.
        Assert.Contains(World.Calls(Hash.DRAW_MARKER), a => (int)a[0] == 28 && (float)a[2] == 25f);
    }

    [Fact]
    public void MeteorShowerStrikesTheGroundAroundThePlayer()
    {
        c.Cmd("m", "meteor_shower", "{\"durationSec\":3,\"perSecond\":4}");
        Assert.Equal(3.0, c.Ok(game, "m")["durationSec"]);
        // Each meteor is an explosion with 4 as its fourth argument, landing 8–40 m from the
        // origin where the player stands.
        game.Until(() => World.Calls(Hash.ADD_EXPLOSION).Count >= 3);
        Assert.All(World.Calls(Hash.ADD_EXPLOSION), a =>
        {
            Assert.Equal(4, a[3]);
            float d = new Vector3((float)a[0], (float)a[1], (float)a[2]).Length();
            Assert.InRange(d, 8f, 40f);
        });
    }

    [Fact]
    public void VehicleCommandsBreakExplodeOrDeleteThePlayersOrTheNearbyOnes()
    {
        Vehicle mine = World.CreateVehicle(new Model("sultan"), new Vector3(), 0f);
        game.Player.SetIntoVehicle(mine, VehicleSeat.Driver);
        // Ten cars spaced 3 m apart along y=10, starting at x=5.
        List<Vehicle> cars = Enumerable.Range(0, 10).Select(i => World.CreateVehicle(new Model("asea"), new Vector3(5f + i * 3f, 10f, 0f), 0f)).ToList();

        // Only 8 of the 10 nearby cars explode, and the player's own car is spared.
        c.Cmd("x", "explode_vehicles");
        Assert.Equal(8.0, c.Ok(game, "x")["count"]);
        Assert.Equal(8, cars.Count(v => v.IsDead));
        Assert.False(mine.IsDead);
        // Within the same second the cap stops the rest, and the answer says so.
        Assert.Equal("budget", Code("y", "explode_vehicles"));

        // Breaking reaches only the two cars still alive, in the order they were created.
        c.Cmd("b", "break_vehicles");
        Assert.Equal(2.0, c.Ok(game, "b")["count"]);
        List<int> broken = World.Calls(Hash.SET_VEHICLE_UNDRIVEABLE).Select(a => (int)a[0]).ToList();
        Assert.Equal(cars.Where(v => !v.IsDead).Select(v => v.Handle), broken);

        // The singular commands act on the player's own car and answer with its display name.
        c.Cmd("v", "break_vehicle");
        Assert.Equal("Sultan", c.Ok(game, "v")["name"]);
        Assert.Equal(mine.Handle, (int)World.Calls(Hash.SET_VEHICLE_UNDRIVEABLE).Last()[0]);

        c.Cmd("d", "delete_player_vehicle");
        Assert.Equal("Sultan", c.Ok(game, "d")["name"]);
        // Deleting the car leaves the player on foot, so both single-vehicle commands then fail
        // with no_vehicle.
        Assert.False(mine.Exists());
        Assert.False(game.Player.IsInVehicle());
        Assert.Equal("no_vehicle", Code("v2", "break_vehicle"));
        Assert.Equal("no_vehicle", Code("d2", "delete_player_vehicle"));
    }

    [Fact]
    public void SpawnsCreateLogsPigsWavesATruckAVehicleAndARampAroundThePlayer()
    {
        Assert.True(new Model("prop_mp_ramp_01").IsLoaded);
        c.Cmd("l", "log_rain", "{\"count\":3}");
        Dictionary<string, object> l = c.Ok(game, "l");
        Assert.Equal(3.0, l["count"]);
        // Three logs lie within 200 m of the origin.
        Assert.Equal(3, World.GetNearbyEntities(new Vector3(), 200f).Count(e => e.Model.ToString() == "prop_log_01"));

        Ped[] people = { World.CreatePed(new Model("a_m_y_hipster_01"), new Vector3(3f, 3f, 0f), 0f),
            World.CreatePed(new Model("a_m_y_hipster_01"), new Vector3(-3f, 3f, 0f), 0f) };
        // With no radius given, both peds about 4.2 m away are converted, and two pigs stand
        // within 10 m.
        c.Cmd("p", "npc_to_pig");
        Assert.Equal(2.0, c.Ok(game, "p")["converted"]);
        Assert.All(people, x => Assert.False(x.Exists()));
        Assert.Equal(2, World.GetNearbyPeds(new Vector3(), 10f).Count(x => x.Model.ToString() == "a_c_pig"));

        // koth false means no hill mini-game is running. The four buses appear over frames, so
        // their count is awaited.
        c.Cmd("r", "ramp_vehicles", "{\"count\":4,\"kind\":\"bus\"}");
        Dictionary<string, object> r = c.Ok(game, "r");
        Assert.Equal(4.0, r["count"]);
        Assert.Equal(false, r["koth"]);
        game.Until(() => World.GetNearbyVehicles(new Vector3(), 200f).Length == 4);

        // After truck_crash the player is in a vehicle (onFoot false), and the phantom moves at
        // more than 40 m/s; that vehicle is kept to check that warping below removes it.
        c.Cmd("t", "truck_crash", "{\"model\":\"phantom\"}");
        Dictionary<string, object> t = c.Ok(game, "t");
        Assert.Equal("phantom", t["model"]);
        Assert.InRange(Client.N(t, "kmh"), 170, 250);
        Assert.Equal(false, t["onFoot"]);
        Vehicle given = game.Player.CurrentVehicle;
        Assert.Contains(World.GetNearbyVehicles(new Vector3(), 50f), v => v.Model.ToString() == "phantom" && v.Speed > 40f);

        // warp puts the player into the adder, and replaced reports that the old vehicle was
        // deleted.
        c.Cmd("v", "spawn_vehicle", "{\"model\":\"adder\",\"warp\":true}");
        Dictionary<string, object> v2 = c.Ok(game, "v");
        Assert.Equal(true, v2["warped"]);
        Assert.Equal(true, v2["replaced"]);
        Assert.Equal("adder", game.Player.CurrentVehicle.Model.ToString());
        Assert.False(given.Exists());

        c.Cmd("s", "spawn_ramp");
        c.Ok(game, "s");
        // The ramp that spawns is prop_mp_ramp_03, not the _01 model checked at the start.
        Assert.Contains(World.GetNearbyEntities(new Vector3(), 50f), e => e.Model.ToString() == "prop_mp_ramp_03");
    }

    [Fact]
    public void RandomTeleportGoesToTheSpotButNotDuringAMission()
    {
        c.Cmd("t", "random_teleport", "{\"spot\":3}");
        Dictionary<string, object> t = c.Ok(game, "t");
        // Spot 3 answers with its name and is reached on the first attempt; once a mission is
        // active, the next teleport fails.
        Assert.Equal("Hospital Pillbox", t["spot"]);
        Assert.Equal(1.0, t["attempts"]);
        Assert.True(game.Player.Position.DistanceTo2D(new Vector3(298f, -584f, 0f)) < 1f);
        World.MissionActive = true;
        Assert.Equal("in_mission", Code("m", "random_teleport"));
    }

    [Fact]
    public void PlayerCommandsHealSetTheStarsRagdollGiveAndTakeWeaponsAndKill()
    {
        // Healing from 50 sets health to 200 and armour to 100.
        game.Player.Health = 50;
        c.Cmd("h", "heal");
        Assert.Equal(100.0, c.Ok(game, "h")["armor"]);
        Assert.Equal(200, game.Player.Health);
        Assert.Equal(100, game.Player.Armor);

        c.Cmd("w", "set_wanted", "{\"level\":3}");
        Assert.Equal(3.0, c.Ok(game, "w")["level"]);
        Assert.Equal(3, Game.Player.WantedLevel);
        c.Cmd("m", "max_wanted");
        c.Ok(game, "m");
        Assert.Equal(5, Game.Player.WantedLevel);
        c.Cmd("c", "clear_wanted");
        c.Ok(game, "c");
        Assert.Equal(0, Game.Player.WantedLevel);

        c.Cmd("r", "ragdoll", "{\"durationSec\":2}");
        Assert.Equal(2.0, c.Ok(game, "r")["durationSec"]);
        // The 2 s duration is passed in milliseconds twice, followed by fixed flags.
        Assert.Equal(new object[] { game.Player.Handle, 2000, 2000, 0, false, false, false }, World.Calls(Hash.SET_PED_TO_RAGDOLL).Single());

        c.Cmd("g", "give_weapon", "{\"weapon\":\"rpg\",\"ammo\":5}");
        Assert.Equal("RPG", c.Ok(game, "g")["weapon"]);
        // With no params, give_weapon gives a pistol with 250 ammo.
        c.Cmd("g2", "give_weapon");
        Assert.Equal(250.0, c.Ok(game, "g2")["ammo"]);
        Assert.True(game.Player.Weapons.HasWeapon(WeaponHash.RPG) && game.Player.Weapons.HasWeapon(WeaponHash.Pistol));
        Assert.Equal("bad_weapon", Code("g3", "give_weapon", "{\"weapon\":\"banana\"}"));
        c.Cmd("x", "remove_weapons");
        c.Ok(game, "x");
        Assert.False(game.Player.Weapons.HasWeapon(WeaponHash.RPG) || game.Player.Weapons.HasWeapon(WeaponHash.Pistol));

        c.Cmd("k", "kill_player");
        Assert.Equal(true, c.Ok(game, "k")["killed"]);
        Assert.True(game.Player.IsDead);
    }

    [Fact]
    public void EffectsAndSpawnsFailWithTheirCodesOnFootWithNothingNearOrIndoors()
    {
        // On foot, spawn_ramp fails and also shows a sign.
        Assert.Equal("no_vehicle", Code("r", "spawn_ramp"));
        Assert.Contains("text: Necesitas un vehículo", game.Output.ToString());
        // With no vehicles or peds nearby, there is nothing to break, explode or convert.
        Assert.Equal("no_targets", Code("b", "break_vehicles"));
        Assert.Equal("no_targets", Code("x", "explode_vehicles"));
        Assert.Equal("no_targets", Code("p", "npc_to_pig"));
        // An unknown model name fails before anything spawns.
        Assert.Equal("bad_model", Code("v", "spawn_vehicle", "{\"model\":\"nave\"}"));
        Assert.Equal("bad_model", Code("t", "truck_crash", "{\"model\":\"nave\"}"));

        // Inside an interior every world effect refuses, and the final check shows that no entity
        // besides the player was created.
        World.Interior = 1;
        foreach (string cmd in new[] { "fireworks", "earthquake", "black_hole", "meteor_shower", "log_rain", "ramp_vehicles" })
            Assert.Equal("interior", Code(cmd, cmd));
        Assert.Empty(World.GetNearbyEntities(new Vector3(), 500f).Where(e => e != game.Player));
    }
}
