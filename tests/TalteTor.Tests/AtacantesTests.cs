/*
 * Drives the attacker, monkey, gang squad, gang car, ally and pig commands through a connected
 * client, then checks what each leaves in the world: peds, weapons, relationships, blips and
 * recorded native calls. Each test starts from the fresh game and greeted client that Connected
 * builds. It sends commands with short ids and reads the answers through Ok, Failed or Event.
 * Later behaviour depends on ticking: game.Until and Event both run Runner.Frame while they wait,
 * so the mod's per-frame code can re-task crews, report deaths and react to wrecks.
 */
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using Xunit;

// The attacker and gang commands through the real FoxyMod: the crews they leave in the stand-in's world, and how the
// mod's tick keeps them going.
public class CrewTests : Connected
{
    /// <summary>
    /// Every ped within 200 m of the player except the player, so the counts below are the crews
    /// that the commands spawned; a ped placed farther out is not counted.
    /// </summary>
    Ped[] Others() { return World.GetNearbyPeds(game.Player.Position, 200f).Where(p => p != game.Player).ToArray(); }

    /// <summary>
    /// Reads combat state through the IS_PED_IN_COMBAT native; this is how the tests see that
    /// someone was set on a target.
    /// </summary>
    bool Fights(Ped p, Ped target) { return Function.Call<bool>(Hash.IS_PED_IN_COMBAT, p.Handle, target.Handle); }

    /// <summary>
    /// The relationship of p's group toward the player's group: Hate marks foes and Respect marks
    /// allies.
    /// </summary>
    Relationship ToPlayer(Ped p) { return p.RelationshipGroup.GetRelationshipBetweenGroups(game.Player.RelationshipGroup); }

    [Fact]
    public void AttackersAndMonkeysComeArmedOrBareHandedWithRedBlipsToFightThePlayer()
    {
        // The weapon name is matched regardless of case, since "microsmg" comes back as
        // "MicroSMG"; parsed JSON numbers are doubles, hence 2.0.
        c.Cmd("a", "spawn_attackers", "{\"count\":2,\"weapon\":\"microsmg\"}");
        Dictionary<string, object> a = c.Ok(game, "a");
        Assert.Equal(2.0, a["count"]);
        Assert.Equal("MicroSMG", a["weapon"]);
        Ped[] foes = Others();
        Assert.Equal(2, foes.Length);
        foreach (Ped p in foes)
        {
            // Attackers appear in a 12–20 m ring around the player, and each has its own red blip
            // at its position.
            Assert.InRange(p.Position.DistanceTo(game.Player.Position), 12f, 20f);
            Assert.True(p.Weapons.HasWeapon(WeaponHash.MicroSMG));
            Assert.Equal(Relationship.Hate, ToPlayer(p));
            Assert.True(Fights(p, game.Player));
            Assert.Single(World.Blips, b => b.Position == p.Position && b.Color == BlipColor.Red);
        }

        // The requested pistol is ignored: the chimp is unarmed and is put straight into melee
        // with the player.
        c.Cmd("m", "monkey_killers", "{\"count\":1,\"weapon\":\"Pistol\"}");
        Assert.Equal("unarmed", c.Ok(game, "m")["weapon"]);
        Ped chimp = Others().Single(p => p.Model.ToString() == "a_c_chimp");
        Assert.False(chimp.Weapons.HasWeapon(WeaponHash.Pistol));
        // Only the first two arguments of the single melee task call are compared, the chimp and
        // its target.
        Assert.Equal(new object[] { chimp.Handle, game.Player.Handle }, World.Calls(Hash.TASK_PUT_PED_DIRECTLY_INTO_MELEE).Single().Take(2));
        // The two attacker blips plus the chimp's blip make three.
        Assert.Equal(3, World.Blips.Count);

        // Failing commands spawn nothing: a bad weapon name and a non-zero World.Interior each
        // fail with their own code, and the ped count stays at three.
        c.Cmd("w", "spawn_attackers", "{\"weapon\":\"banana\"}");
        Assert.Equal("bad_weapon", Client.S(c.Failed(game, "w"), "code"));
        World.Interior = 7;
        c.Cmd("i", "monkey_killers");
        Assert.Equal("interior", Client.S(c.Failed(game, "i"), "code"));
        Assert.Equal(3, Others().Length);
    }

    [Fact]
    public void BallasSquadShowsItsNicknamesAndBallasCarChasesWithDriveBysUntilItIsWrecked()
    {
        c.Cmd("s", "ballas_squad", "{\"count\":3}");
        // The answer holds one distinct nickname per squad member.
        List<object> nicks = (List<object>)c.Ok(game, "s")["nicks"];
        Assert.Equal(3, nicks.Distinct().Count());
        // Nicknames are drawn only when a frame runs, and the runner writes drawn text to Output
        // as "text: ..." lines; carriage returns are stripped so the match works with either line
        // ending.
        game.Runner.Frame();
        foreach (string nick in nicks) Assert.Contains("text: " + nick + "\n", game.Output.ToString().Replace("\r", ""));
        Ped[] squad = Others();
        Assert.All(squad, p => Assert.StartsWith("g_m_y_balla", p.Model.ToString()));
        Assert.All(squad, p => Assert.True(p.Weapons.HasWeapon(WeaponHash.MicroSMG)));

        // The request asks for 2 but the answer reports 3 in the car: the driver plus the two
        // shooters counted below.
        c.Cmd("c", "ballas_car", "{\"count\":2}");
        Dictionary<string, object> car = c.Ok(game, "c");
        Assert.Equal("baller", car["car"]);
        Assert.Equal(3.0, car["count"]);
        // Only one vehicle is nearby, so Single finds the baller.
        Vehicle baller = World.GetNearbyEntities(game.Player.Position, 50f).OfType<Vehicle>().Single();
        Ped[] crew = Others().Where(p => p.CurrentVehicle == baller).ToArray();
        Assert.Equal(3, crew.Length);
        // Only the driver gets the chase task, and each passenger gets a drive-by task on the
        // player.
        Assert.Equal(new object[] { baller.Driver.Handle, game.Player.Handle }, World.Calls(Hash.TASK_VEHICLE_CHASE).Single());
        Assert.Equal(2, World.Calls(Hash.TASK_DRIVE_BY).Count(x => (int)x[1] == game.Player.Handle && (int)x[0] != baller.Driver.Handle));
        Assert.All(crew, p => Assert.Equal(Relationship.Hate, ToPlayer(p)));

        // Once the car is wrecked, the tick must put the whole crew into combat with the player.
        baller.Explode();
        game.Until(() => crew.All(p => Fights(p, game.Player)));
    }

    [Fact]
    public void AlliesFollowThePlayerAndTurnOnWhoeverHatesThem()
    {
        c.Cmd("g", "gang_allies", "{\"count\":2}");
        Assert.Equal(2, ((List<object>)c.Ok(game, "g")["nicks"]).Count);
        Ped[] allies = Others();
        Assert.Equal(2, allies.Length);
        foreach (Ped p in allies)
        {
            // Allies appear 3–5 m from the player, each with Respect toward the player, a pistol
            // and a blue blip.
            Assert.InRange(p.Position.DistanceTo(game.Player.Position), 3f, 5f);
            Assert.Equal(Relationship.Respect, ToPlayer(p));
            Assert.True(p.Weapons.HasWeapon(WeaponHash.Pistol));
        }
        Assert.Equal(2, World.Blips.Count(b => b.Color == BlipColor.Blue));

        // The player walks off: they are sent after the player again.
        int follows = World.Calls(Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY).Count;
        // Moving the player 30 m away must make the tick issue the follow task again, at least
        // twice, once per ally.
        game.Player.Position = new Vector3(0f, 30f, 0f);
        game.Until(() => World.Calls(Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY).Count >= follows + 2);

        c.Cmd("a", "spawn_attackers", "{\"count\":1}");
        c.Ok(game, "a");
        // The only new ped is the attacker. Its group hates the allies' group, and the tick must
        // set both allies on it.
        Ped foe = Others().Single(p => !allies.Contains(p));
        Assert.Equal(Relationship.Hate, foe.RelationshipGroup.GetRelationshipBetweenGroups(allies[0].RelationshipGroup));
        game.Until(() => allies.All(p => Fights(p, foe)));
    }

    [Fact]
    public void IdleOrLostAttackersAreSentBackDeathIsToldOnceAndPigsTakeTheirPlace()
    {
        c.Cmd("a", "spawn_attackers", "{\"count\":3}");
        c.Ok(game, "a");
        Ped[] foes = Others();

        // Zero health counts as dead. The event carries the id of the spawning command, the kind
        // and hostility, and the dead ped's blip goes, leaving 2.
        foes[0].Health = 0;
        Dictionary<string, object> dead = c.Event(game, "ped_dead");
        Assert.Equal("a", dead["id"]);
        Assert.Equal("attacker", dead["kind"]);
        Assert.Equal(true, dead["hostile"]);
        Assert.Equal(2, World.Blips.Count);

        // One stops fighting, another is left far behind: both are sent at the player again.
        Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, foes[1].Handle);
        // 500 m away is far past the 40 m checked below, so the tick must bring this attacker back
        // near the player.
        foes[2].Position = new Vector3(500f, 0f, 0f);
        game.Until(() => Fights(foes[1], game.Player) && foes[2].Position.DistanceTo(game.Player.Position) < 40f);
        // Ticking with the body still present sent the ped_dead event only once.
        Assert.Single(c.Seen, m => Client.Is(m, "event") && Client.S(m, "name") == "ped_dead");

        // The fighter's spot is kept so the pig that replaces it can be found there.
        Vector3 at = foes[1].Position;
        // Only the two living attackers are converted, not the body. Each is deleted, a pig is
        // created in its place, and their blips go with them.
        c.Cmd("p", "npc_to_pig", "{\"radius\":5}");
        Assert.Equal(2.0, c.Ok(game, "p")["converted"]);
        Assert.False(foes[1].Exists() || foes[2].Exists());
        Assert.Equal("a_c_pig", World.GetNearbyPeds(at, 0.1f).Single().Model.ToString());
        Assert.Empty(World.Blips);

        // Bodies hold no ped slot: a full wave killed makes room for the next.
        for (int i = 0; i < 4; i++) { c.Cmd("f" + i, "spawn_attackers", "{\"count\":10}"); c.Ok(game, "f" + i); }
        foreach (Ped p in Others()) p.Health = 0;
        for (int i = 0; i < 40; i++) c.Event(game, "ped_dead");
        c.Cmd("n", "spawn_attackers", "{\"count\":3}");
        Assert.Equal(3.0, c.Ok(game, "n")["count"]);
    }
}
