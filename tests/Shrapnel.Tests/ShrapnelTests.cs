/*
 * Runs the Shrapnel scripts through the v3 runner. Each test starts from a reset World and a reset
 * Setup projectile timer, in a new temp folder that has scripts/Shrapnel.ini only if the test
 * writes it. Ini writes the six options under their full labels, each followed by "= " and its
 * value. The tests create projectiles, run frames, then explode or delete them, and read
 * World.Shots. A tracked projectile that explodes fires a burst every frame until the timer runs
 * out, using the configured damage, speed and weapon. Held, attached or vanished projectiles, and
 * ones never tracked, fire nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GTA;
using GTA.Math;
using Xunit;

// The three scripts of 007_part, constructed and ticked by the v3 host runner on the stand-in's world.
public class ShrapnelTests
{
    readonly Ped player;

    /// <summary>
    /// World and the Setup timer are static and would otherwise carry shots and timing from one
    /// test into the next.
    /// </summary>
    public ShrapnelTests()
    {
        World.Reset();
        Setup.projShrapnelTimer.Reset();
        player = Game.Player.Character;
        // An empty working folder: no scripts/Shrapnel.ini unless the test writes one.
        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    }

    static void Ini(string amount, string timer, string min, string max, string speed, string bullet)
    {
        Directory.CreateDirectory("scripts");
        File.WriteAllText("scripts/Shrapnel.ini", "[OPTIONS]\n"
            + "Shrapnel Amount (If increasing, 'Shrapnel Timer' may also need to be increased): = " + amount + "\n"
            + "Shrapnel Timer (Timer for how long shrapnel can be fired. This is the time the shrapnel shoots after the explosion): = " + timer + "\n"
            + "Minimum Amount Of Damage Caused By Shrapnel: = " + min + "\n"
            + "Maximum Amount Of Damage Caused By Shrapnel: = " + max + "\n"
            + "Shrapnel Speed (Mainly for projectiles): = " + speed + "\n"
            + "Bullet Type (Use the list provided to choose the bullet type): = " + bullet + "\n");
    }

    /// <summary>
    /// The runner's printed output is dropped, since these tests read World.Shots directly.
    /// </summary>
    static Runner Start() { return new Runner(typeof(Setup).Assembly, TextWriter.Null); }

    [Fact]
    public void TypedThrowAndExplodePrintBurstWithDefaultSettings()
    {
        StringWriter output = new StringWriter();
        // The typed lines throw a grenade and explode it, with no ini, so the default settings
        // apply.
        new Runner(typeof(Setup).Assembly, output).Run(new StringReader("throw grenade\nexplode\n\n"));

        string[] shots = output.ToString().Split('\n').Where(l => l.StartsWith("shot: ")).ToArray();
        Assert.NotEmpty(shots);
        // Without an ini, each frame's burst is ten shots, so the total is a multiple of ten.
        Assert.Equal(0, shots.Length % 10);
        foreach (string shot in shots)
        {
            Assert.StartsWith("shot: X:5 Y:0 Z:0 -> ", shot);
            Assert.EndsWith(" speed -1", shot.TrimEnd());
            // The damage is the number after " Pistol damage ", which must fall between 45 and 99
            // by default.
            Assert.InRange(int.Parse(shot.Split(new[] { " Pistol damage " }, StringSplitOptions.None)[1].Split(' ')[0]), 45, 99);
        }
    }

    [Fact]
    public void ExplodedProjectileFiresConfiguredBurstPerTickUntilTimerRunsOut()
    {
        // The settings are a burst of 3, a timer of 300 ms, damage from 10 to 20, speed 0.5 and
        // RPG rounds.
        Ini("3", "300", "10", "20", "0.5", "RPG");
        Runner runner = Start();
        Prop grenade = World.CreateProjectile(player, WeaponHash.Grenade, new Vector3(7, 1, 0));
        // One frame while the grenade exists lets the script pick it up, and no shots are fired
        // yet.
        runner.Frame();
        Assert.Empty(World.Shots);

        World.Explode(grenade);
        Stopwatch clock = Stopwatch.StartNew();
        List<int> perTick = new List<int>();
        long lastBurst = 0;
        // Frames run for 500 ms, recording each frame's new shots and the time of the last burst.
        while (clock.ElapsedMilliseconds < 500)
        {
            int before = World.Shots.Count;
            long at = clock.ElapsedMilliseconds;
            runner.Frame();
            perTick.Add(World.Shots.Count - before);
            if (World.Shots.Count > before) lastBurst = at;
            Thread.Sleep(Runner.FrameTime);
        }

        // The first frame after the explosion fires three shots, and every later frame fires three
        // until the zeros begin.
        Assert.Equal(3, perTick[0]);
        Assert.All(perTick.SkipWhile(n => n == 3), n => Assert.Equal(0, n));
        // The last burst comes between 150 and 320 ms, which allows for frame timing around the
        // 300 ms timer.
        Assert.InRange(lastBurst, 150, 320);
        foreach (World.Shot shot in World.Shots)
        {
            Assert.Equal(new Vector3(7, 1, 0), shot.Source);
            // Every target is one unit away from the explosion point.
            Assert.Equal(1, shot.Source.DistanceTo(shot.Target), 3);
            Assert.Null(shot.Owner);
            Assert.Equal(WeaponHash.RPG, shot.Weapon);
            // With a minimum of 10 and a maximum of 20, the damage seen is 10 to 19, so the
            // maximum is never reached.
            Assert.InRange(shot.Damage, 10, 19);
            Assert.Equal(0.5f, shot.Speed);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ProjectileHeldOrAttachedToPlayerIsNotTracked(bool held)
    {
        Runner runner = Start();
        Prop grenade = World.CreateProjectile(player, WeaponHash.Grenade, new Vector3(0, 0, 0.5f));
        // The grenade is either set as the player's current weapon object or attached to the
        // player.
        if (held) player.Weapons.CurrentWeaponObject = grenade;
        else grenade.AttachTo(player);
        runner.Frame();

        World.Explode(grenade);
        runner.Frame();

        Assert.Empty(World.Shots);
    }

    [Fact]
    public void ProjectileThatDisappearsWithoutExplodingIsDropped()
    {
        Runner runner = Start();
        Prop grenade = World.CreateProjectile(player, WeaponHash.Grenade, new Vector3(5, 0, 0));
        runner.Frame();
        // The grenade is deleted before it explodes, so the script drops it.
        grenade.Delete();
        runner.Frame();

        // Another's grenade, never tracked, explodes where the first one was.
        World.Explode(World.CreateProjectile(null, WeaponHash.Grenade, new Vector3(5, 0, 0)));
        runner.Frame();

        Assert.Empty(World.Shots);
    }
}
