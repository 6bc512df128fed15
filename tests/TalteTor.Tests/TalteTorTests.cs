/*
 * Runs FoxyMod the way the host does and talks to it over loopback TCP to test the protocol,
 * player-state handling, hot keys and mini-games. Game003 resets the world, moves into a fresh
 * temporary folder, writes the ini with a free port and the token, and builds the Runner that
 * loads the mod. Client connects to that port, reads one JSON line per message on a background
 * thread and sends hello. Connected pairs the two for each test, and its Dispose closes the socket
 * before ending the runner. The waiting helpers run Runner.Frame while polling, because the mod
 * acts on frames.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GTA;
using GTA.Math;
using GTA.Native;
using TalteTor;
using Xunit;

// TalteTor (003) as the host runs it: FoxyMod built and ticked by the v3 runner on the stand-in's world, with its ini in
// scripts/ (a free port, a token and hot keys F7/F8), driven by a real client over loopback.
public sealed class Game003 : IDisposable
{
    /// <summary>
    /// Written to the ini and sent in the client's hello; any other token is refused.
    /// </summary>
    public const string Token = "token-de-prueba";
    /// <summary>
    /// Collects everything the runner prints, such as "text: ..." lines for drawn text and feed
    /// messages, which the tests search.
    /// </summary>
    public readonly StringWriter Output = new StringWriter();
    public readonly Runner Runner;
    public readonly int Port;
    public readonly Ped Player;

    public Game003()
    {
        // World's members are static, so state from the previous test is cleared first.
        World.Reset();
        // Each game gets its own working directory, so the relative scripts/ path holds only this
        // test's ini.
        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        Directory.CreateDirectory("scripts");
        // Binding port 0 lets the OS pick a free port, which is read, released and then written to
        // the ini.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The ini is written before the Runner is built, so it is already in scripts/ when the mod
        // starts.
        File.WriteAllText("scripts/TalteTor.ini", "[Servidor]\nPuerto=" + Port + "\nToken=" + Token + "\n[Teclas]\nModoDios=F7\nBloquearEfectos=F8\n");
        Runner = new Runner(typeof(FoxyMod).Assembly, Output);
        Player = Game.Player.Character;
    }

    /// <summary>Ticks until the condition holds.</summary>
    public void Until(Func<bool> done, int ms = 3000)
    {
        // Fails with everything printed so far once ms has passed; the 5 ms sleep lets real time
        // advance between frames for timed effects.
        Stopwatch clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.ElapsedMilliseconds < ms, "timed out; shown:\n" + Output);
            Runner.Frame();
            Thread.Sleep(5);
        }
    }

    // The end of the runner's input: the host aborts the scripts.
    public void Dispose() { Runner.Run(new StringReader("")); }
}

/// <summary>A client of the mod's server: one JSON message per line each way.</summary>
public sealed class Client : IDisposable
{
    readonly TcpClient tcp = new TcpClient();
    readonly StreamWriter writer;
    /// <summary>
    /// Filled by the reader thread and drained only by Next on the test thread.
    /// </summary>
    readonly BlockingCollection<Dictionary<string, object>> incoming = new BlockingCollection<Dictionary<string, object>>();
    /// <summary>
    /// Messages that Next has already returned. Dictionaries compare by reference, so two identical
    /// messages are still told apart.
    /// </summary>
    readonly HashSet<object> taken = new HashSet<object>();
    /// <summary>
    /// Every message drained so far, taken or not, in arrival order; tests search it for ordering
    /// and for absence.
    /// </summary>
    public readonly List<Dictionary<string, object>> Seen = new List<Dictionary<string, object>>();

    public Client(int port, string token = Game003.Token)
    {
        tcp.Connect(IPAddress.Loopback, port);
        // UTF-8 without a BOM, \n line ends and AutoFlush, so each WriteLine goes out as exactly
        // one protocol message.
        writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        StreamReader reader = new StreamReader(tcp.GetStream(), Encoding.UTF8);
        new Thread(() =>
        {
            // Each line is parsed into a dictionary. When the server closes the stream or the
            // socket fails, adding is completed, which Closed then reports.
            try { string line; while ((line = reader.ReadLine()) != null) incoming.Add((Dictionary<string, object>)FoxyJson.Parse(line)); }
            catch (IOException) { }
            incoming.CompleteAdding();
        }) { IsBackground = true }.Start();
        // The hello goes out at once, and its answer is read later through Hello.
        Send("{\"type\":\"hello\",\"token\":\"" + token + "\",\"proto\":1}");
    }

    public void Send(string line) { writer.WriteLine(line); }

    public void Cmd(string id, string cmd, string parameters = "{}", string extra = "")
    {
        // parameters is raw JSON object text. extra is appended inside the message and must start
        // with a comma, for fields such as defer or timeoutMs.
        Send("{\"type\":\"cmd\",\"id\":\"" + id + "\",\"cmd\":\"" + cmd + "\",\"params\":" + parameters + ",\"user\":{\"name\":\"viewer\"}" + extra + "}");
    }

    /// <summary>The first message not yet taken that matches, ticking the game while waiting (or not, with game null).</summary>
    public Dictionary<string, object> Next(Game003 game, Func<Dictionary<string, object>, bool> match, int ms = 3000)
    {
        // Each pass moves new messages into Seen, then returns the oldest match not yet taken and
        // marks it. Two results with the same id are therefore returned one per call.
        Stopwatch clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < ms)
        {
            Dictionary<string, object> m;
            while (incoming.TryTake(out m)) Seen.Add(m);
            m = Seen.FirstOrDefault(x => !taken.Contains(x) && match(x));
            if (m != null) { taken.Add(m); return m; }
            if (game != null) game.Runner.Frame();
            Thread.Sleep(5);
        }
        // On timeout, the failure lists every message seen so far.
        throw new Xunit.Sdk.XunitException("no message matched; got:\n" + string.Join("\n", Seen.Select(FoxyJson.Stringify)));
    }

    public Dictionary<string, object> Hello(Game003 game) { return Next(game, m => Is(m, "hello")); }
    /// <summary>
    /// Waits without ticking the game.
    /// </summary>
    public void Ack(string id) { Next(null, m => Is(m, "ack") && S(m, "id") == id); }
    public Dictionary<string, object> Result(Game003 game, string id, int ms = 3000) { return Next(game, m => Is(m, "result") && S(m, "id") == id, ms); }

    /// <summary>The data of a successful result.</summary>
    public Dictionary<string, object> Ok(Game003 game, string id)
    {
        Dictionary<string, object> r = Result(game, id);
        // When ok is false, the test fails and shows the whole result.
        Assert.True((bool)r["ok"], FoxyJson.Stringify(r));
        return D(r, "data");
    }

    /// <summary>The error of a failed result.</summary>
    public Dictionary<string, object> Failed(Game003 game, string id, int ms = 3000)
    {
        Dictionary<string, object> r = Result(game, id, ms);
        Assert.False((bool)r["ok"], FoxyJson.Stringify(r));
        return D(r, "error");
    }

    public Dictionary<string, object> Event(Game003 game, string name, int ms = 3000, Func<Dictionary<string, object>, bool> match = null)
    {
        // match, when given, is applied to the event's data rather than to the whole message.
        return D(Next(game, m => Is(m, "event") && S(m, "name") == name && (match == null || match(D(m, "data"))), ms), "data");
    }

    /// <summary>
    /// True once the reader thread has finished and every message has been drained.
    /// </summary>
    public bool Closed { get { return incoming.IsCompleted; } }

    public static bool Is(Dictionary<string, object> m, string type) { return S(m, "type") == type; }
    /// <summary>
    /// Null when the key is missing or its value is not a string.
    /// </summary>
    public static string S(Dictionary<string, object> m, string key) { return m.ContainsKey(key) ? m[key] as string : null; }
    public static Dictionary<string, object> D(Dictionary<string, object> m, string key) { return (Dictionary<string, object>)m[key]; }
    /// <summary>
    /// Parsed JSON numbers are doubles.
    /// </summary>
    public static double N(Dictionary<string, object> m, string key) { return (double)m[key]; }

    public void Dispose() { tcp.Close(); }
}

/// <summary>Each test: a new world and mod, and a client that said hello with the ini's token.</summary>
public abstract class Connected : IDisposable
{
    /// <summary>
    /// The field initializer runs before the constructor, so the port and ini exist before the
    /// client connects.
    /// </summary>
    protected readonly Game003 game = new Game003();
    protected readonly Client c;
    protected readonly Dictionary<string, object> hello;

    protected Connected()
    {
        c = new Client(game.Port);
        // Waits, ticking, for the hello answer, so each test starts with the token already
        // accepted.
        hello = c.Hello(game);
    }

    public void Dispose()
    {
        // The socket is closed before the runner's input is ended.
        c.Dispose();
        game.Dispose();
    }
}

public class ProtocolTests : Connected
{
    [Fact]
    public void HelloWithTheIniTokenIsAnsweredAndAWrongTokenIsRefusedAndClosed()
    {
        // A second client with another token gets an unauthorized error and is disconnected;
        // Closed sees this once its reader thread ends.
        using (Client bad = new Client(game.Port, "otro"))
        {
            Assert.Equal("unauthorized", Client.S(bad.Next(game, m => Client.Is(m, "error")), "code"));
            game.Until(() => bad.Closed);
        }
        Assert.Equal(true, hello["ok"]);
        Assert.Equal("TalteTor", hello["mod"]);
        Assert.Equal(1.0, hello["proto"]);
        // The game field must be filled in and must not be "?".
        Assert.False(string.IsNullOrEmpty(Client.S(hello, "game")) || Client.S(hello, "game") == "?");
        // The advertised command list includes koth_start but not round_car.
        List<object> commands = (List<object>)hello["commands"];
        Assert.Contains("koth_start", commands);
        Assert.DoesNotContain("round_car", commands);
    }

    [Fact]
    public void PingBadJsonUnknownAndUnsupportedCommandsAreAnswered()
    {
        // Pong echoes t as the string "42", not as a number.
        c.Send("{\"type\":\"ping\",\"t\":42}");
        Assert.Equal("42", Client.S(c.Next(game, m => Client.Is(m, "pong")), "t"));
        // A cut-off message is answered with bad_json. An unknown command gets a plain error
        // message, not a result, that still carries its id.
        c.Send("{\"type\":\"cmd\",\"id\":");
        Assert.Equal("bad_json", Client.S(c.Next(game, m => Client.Is(m, "error")), "code"));
        c.Cmd("1", "fly");
        Dictionary<string, object> unknown = c.Next(game, m => Client.Is(m, "error"));
        Assert.Equal("unknown_command", Client.S(unknown, "code"));
        Assert.Equal("1", Client.S(unknown, "id"));

        c.Cmd("2", "ping");
        Assert.Equal(true, c.Ok(game, "2")["pong"]);
        // The ack of an accepted command arrives before its result.
        Assert.True(c.Seen.FindIndex(m => Client.Is(m, "ack") && Client.S(m, "id") == "2")
            < c.Seen.FindIndex(m => Client.Is(m, "result") && Client.S(m, "id") == "2"));

        // survive_start is answered as unsupported, with a message that mentions minijuego.
        c.Cmd("3", "survive_start");
        Dictionary<string, object> minigame = c.Failed(game, "3");
        Assert.Equal("unsupported", Client.S(minigame, "code"));
        Assert.Contains("minijuego", Client.S(minigame, "message"));
    }

    [Fact]
    public void PlayerStateDefersOrFailsCommandsAndOldOnesExpire()
    {
        // While the game is paused, deferred commands wait and other commands fail at once with
        // reason paused.
        World.PauseMenu = true;
        c.Cmd("wait", "announce", "{\"text\":\"luego\"}", ",\"defer\":true");
        c.Cmd("short", "announce", "{\"text\":\"nunca\"}", ",\"defer\":true,\"timeoutMs\":500");
        c.Cmd("now", "koth_reset");
        Dictionary<string, object> now = c.Failed(game, "now");
        Assert.Equal("player_unavailable", Client.S(now, "code"));
        Assert.Equal("paused", Client.S(now, "reason"));

        // status still answers while the game is paused and counts both deferred commands.
        c.Cmd("st", "status");
        Dictionary<string, object> st = c.Ok(game, "st");
        Assert.Equal("paused", st["state"]);
        Assert.Equal("juego en pausa", st["text"]);
        Assert.Equal(2.0, st["deferred"]);

        // The 500 ms timeout runs out while the game is paused, which fails "short"; "wait" still
        // has no result.
        Dictionary<string, object> timedOut = c.Failed(game, "short");
        Assert.Equal("player_unavailable", Client.S(timedOut, "code"));
        Assert.StartsWith("Vencio esperando", Client.S(timedOut, "message"));
        Assert.DoesNotContain(c.Seen, m => Client.Is(m, "result") && Client.S(m, "id") == "wait");

        World.PauseMenu = false;
        // Unpausing runs the announce that was waiting.
        Assert.Equal("luego", c.Ok(game, "wait")["text"]);

        // Without control only visual commands pass.
        World.PlayerControl = false;
        c.Cmd("visual", "announce", "{\"text\":\"sin control\"}");
        c.Ok(game, "visual");

        // Nothing ticks for longer than its timeout: it expires in the queue.
        World.PlayerControl = true;
        c.Cmd("old", "ping", "{}", ",\"timeoutMs\":500");
        // Ack waits without ticking, and the 700 ms sleep outlasts the 500 ms timeout before
        // Failed runs a frame.
        c.Ack("old");
        Thread.Sleep(700);
        Assert.Equal("expired", Client.S(c.Failed(game, "old"), "code"));
    }

    [Fact]
    public void StatusTellsTheStateAndRunningJobsAndIsAlsoSentEveryTwoSeconds()
    {
        // koth_start is still running when status is asked, so it is listed as the only job, with
        // nothing deferred or blocked.
        c.Cmd("k", "koth_start");
        c.Cmd("s", "status");
        c.Ack("s");
        Dictionary<string, object> st = c.Ok(game, "s");
        Assert.Equal("ok", st["state"]);
        Assert.Equal("listo", st["text"]);
        Assert.Equal(new List<object> { "koth_start" }, st["jobs"]);
        Assert.Equal(0.0, st["deferred"]);
        Assert.Equal(false, st["blocked"]);
        // An unrequested status message arrives within 2.5 s.
        Assert.Equal("ok", Client.S(c.Next(game, m => Client.Is(m, "status"), 2500), "state"));
    }

    [Fact]
    public void CleanupCancelsFoxysJobsSoNothingIsBuilt()
    {
        c.Cmd("k", "koth_start");
        c.Cmd("c", "cleanup");
        c.Ack("c");
        // cleanup fails the pending koth_start with cancelled and counts one cancellation; later
        // frames build nothing near the hill spot.
        Assert.Equal("cancelled", Client.S(c.Failed(game, "k"), "code"));
        Assert.Equal(1.0, c.Ok(game, "c")["cancelled"]);
        for (int i = 0; i < 5; i++) game.Runner.Frame();
        Assert.Empty(World.GetNearbyEntities(new Vector3(-3300f, -1100f, 300f), 1000f));
    }

    [Fact]
    public void AnnounceShowsTheCleanedTextAsASignAndInTheFeed()
    {
        // ~r~ is stripped. The cleaned text is shown as a sign and in the feed after the user name
        // "viewer", and a text that cleans to nothing fails with bad_params.
        c.Cmd("a", "announce", "{\"text\":\"Hola ~r~mundo\"}");
        Assert.Equal("Hola mundo", c.Ok(game, "a")["text"]);
        game.Runner.Frame();
        Assert.Contains("text: Hola mundo\n", game.Output.ToString().Replace("\r", ""));
        Assert.Contains("text: viewer: Hola mundo\n", game.Output.ToString().Replace("\r", ""));
        c.Cmd("e", "announce", "{\"text\":\"~r~\"}");
        Assert.Equal("bad_params", Client.S(c.Failed(game, "e"), "code"));
    }

    [Fact]
    public void HotKeysFromTheIniBlockEffectsAndToggleGodModeAndTheFeedSaysSo()
    {
        // The ini's keys are announced at start-up.
        Assert.Contains("text: TalteTor: F7: modo dios, F8: bloquear efectos", game.Output.ToString());
        // Runner.Command feeds a key as host input, and F8 toggles blocking.
        game.Runner.Command("F8");
        game.Until(() => game.Output.ToString().Contains("TalteTor: Efectos bloqueados"));
        c.Cmd("k", "koth_start");
        // While blocked, commands fail with reason blocked, and the deferred one waits and shows
        // in status.
        Assert.Equal("blocked", Client.S(c.Failed(game, "k"), "reason"));
        c.Cmd("d", "koth_reset", "{}", ",\"defer\":true");
        c.Cmd("s", "status");
        Dictionary<string, object> st = c.Ok(game, "s");
        Assert.Equal(true, st["blocked"]);
        Assert.Equal(1.0, st["deferred"]);

        // Unblocking releases the deferred koth_reset, which then fails with koth_off because no
        // hill game is running.
        game.Runner.Command("F8");
        Assert.Equal("koth_off", Client.S(c.Failed(game, "d"), "code"));
        Assert.Contains("TalteTor: Efectos permitidos", game.Output.ToString());

        // F7 turns god mode on, and the last invincibility call enables it.
        game.Runner.Command("F7");
        game.Until(() => game.Output.ToString().Contains("TalteTor: Modo dios activado"));
        Assert.Equal(new object[] { 0, true }, World.Calls(Hash.SET_PLAYER_INVINCIBLE).Last());
    }
}

public class MiniGameTests : Connected
{
    /// <summary>
    /// Fails and shows the actual position when it is not within metres of expected.
    /// </summary>
    void AssertNear(Vector3 expected, Vector3 actual, float metres) { Assert.True(expected.DistanceTo(actual) < metres, actual.ToString()); }

    [Fact]
    public void KothBuildsTheRampCapturesTheHillWinsAndStopsBackHome()
    {
        // The hill start builds ramp pieces and moves the player near (-3300,-1100,300).
        c.Cmd("s", "koth_start", "{\"width\":6,\"length\":50,\"captureSec\":5}");
        Dictionary<string, object> s = c.Ok(game, "s");
        Assert.Equal(true, s["active"]);
        Assert.True(Client.N(s, "pieces") > 0);
        AssertNear(new Vector3(-3300f, -1100f, 300f), game.Player.Position, 20f);
        c.Cmd("o", "koth_obstacles", "{\"count\":2}");
        Assert.Equal(2.0, c.Ok(game, "o")["total"]);

        c.Cmd("t", "koth_tp_top");
        c.Ok(game, "t");
        // Teleporting to the top starts a capture, and with captureSec 5 the win is awaited for up
        // to 7 s.
        Assert.Equal("start", c.Event(game, "koth_capture")["state"]);
        Assert.Equal(1.0, c.Event(game, "koth_win", 7000)["wins"]);

        c.Cmd("x", "koth_stop");
        Dictionary<string, object> x = c.Ok(game, "x");
        Assert.Equal(false, x["active"]);
        Assert.Equal(1.0, x["wins"]);
        // Stopping brings the player back to the origin where the test began.
        AssertNear(new Vector3(), game.Player.Position, 1f);
    }

    [Fact]
    public void ChiliadStartsAtSandyWinsOnTheSummitAndStopsBackHome()
    {
        c.Cmd("s", "chiliad_start", "{\"start\":\"sandy\",\"captureSec\":1}");
        Assert.Equal(true, c.Ok(game, "s")["active"]);
        // The Sandy start puts the player at a fixed spot with a single blip that shows a route.
        AssertNear(new Vector3(1747f, 3273f, 42f), game.Player.Position, 2f);
        Assert.True(Assert.Single(World.Blips).ShowRoute);

        // Placing the player on the summit spot is enough to win with captureSec 1.
        game.Player.Position = new Vector3(501.8f, 5604.5f, 798f);
        Assert.Equal(1.0, c.Event(game, "chiliad_win")["wins"]);

        c.Cmd("x", "chiliad_stop");
        Assert.Equal(false, c.Ok(game, "x")["active"]);
        AssertNear(new Vector3(), game.Player.Position, 1f);
        Assert.Empty(World.Blips);
    }

    [Fact]
    public void MegaRampHandsOverTheRoundCarMeasuresAJumpAndStops()
    {
        // The goalM of 100 is reported as goal, and the player gets a vigilante over the following
        // frames.
        c.Cmd("s", "megaramp_start", "{\"goalM\":100}");
        Dictionary<string, object> s = c.Ok(game, "s");
        Assert.Equal(true, s["active"]);
        Assert.Equal(100.0, s["goal"]);
        game.Until(() => game.Player.IsInVehicle());
        Vehicle car = game.Player.CurrentVehicle;
        Assert.Equal("vigilante", car.Model.ToString());

        // Past the end of the ramp, high above it: take-off; then down 150 m further on.
        car.Position = new Vector3(-3300f, -100f, 1000f);
        // One frame sees the car high past the end of the ramp, which counts as take-off; the
        // landing is then measured along y, from -100 to 50, giving 150 m.
        game.Runner.Frame();
        car.Position = new Vector3(-3300f, 50f, 3f);
        Dictionary<string, object> jump = c.Event(game, "megaramp_jump");
        Assert.Equal(150.0, jump["meters"]);
        Assert.Equal(100.0, jump["goal"]);
        Assert.Equal(1.0, c.Event(game, "megaramp_win")["wins"]);

        c.Cmd("x", "megaramp_stop");
        Dictionary<string, object> x = c.Ok(game, "x");
        Assert.Equal(false, x["active"]);
        // After stopping, goal reads 200 and the car is deleted.
        Assert.Equal(200.0, x["goal"]);
        Assert.False(car.Exists());
        AssertNear(new Vector3(), game.Player.Position, 1f);
    }

    [Fact]
    public void SpeedBombArmsAtTheLimitBlowsUpBelowItAndStops()
    {
        c.Cmd("s", "speedbomb_start", "{\"minKmh\":20}");
        Assert.Equal(20.0, c.Ok(game, "s")["minKmh"]);
        c.Cmd("l", "speedbomb_limit", "{\"kmh\":10,\"durationSec\":60}");
        // speedbomb_limit raises the minimum by 10 km/h: 20 + 10 = 30.
        Assert.Equal(30.0, c.Ok(game, "l")["minKmh"]);
        game.Until(() => game.Player.IsInVehicle());
        Vehicle car = game.Player.CurrentVehicle;
        Assert.Equal("zentorno", car.Model.ToString());
        // The zentorno is placed within 3 m of (300,190).
        Assert.True(car.Position.DistanceTo2D(new Vector3(300f, 190f, 0f)) < 3f);

        // 10 m/s is 36 km/h, above 30, which arms the bomb; dropping to zero sets it off.
        car.Velocity = car.ForwardVector * 10f;
        c.Event(game, "speedbomb_state", 3000, d => (bool)d["armed"]);
        car.Velocity = new Vector3();
        Assert.Equal("speed", c.Event(game, "speedbomb_death")["cause"]);
        Assert.True(car.IsDead);
        Assert.Contains("text: ¡BOOM!", game.Output.ToString());

        // Health is set back to full before stopping, and the answer counts one loss.
        game.Player.Health = 200;
        c.Cmd("x", "speedbomb_stop");
        Dictionary<string, object> x = c.Ok(game, "x");
        Assert.Equal(false, x["active"]);
        Assert.Equal(1.0, x["losses"]);
    }
}
