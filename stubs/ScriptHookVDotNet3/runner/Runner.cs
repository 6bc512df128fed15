// Host runner for the ScriptHookVDotNet v3 stand-in: does the script host's part and no more. It loads a script assembly,
// constructs its scripts, ticks them in real time, passes typed keys and the player's commands, and prints what they show.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.UI;

public class Runner
{
    /// <summary>One game frame, in milliseconds.</summary>
    public const int FrameTime = 16;

    readonly TextWriter output;
    readonly List<Script> scripts = new List<Script>();
    readonly Dictionary<Script, long> nextTick = new Dictionary<Script, long>();
    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly List<Prop> thrown = new List<Prop>();

    /// <summary>Constructs every Script subclass of the assembly, all before the first tick, as the host does.</summary>
    public Runner(Assembly assembly, TextWriter output)
    {
        this.output = output;
        foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract))
        {
            Script script = (Script)Activator.CreateInstance(type);
            scripts.Add(script);
            nextTick[script] = 0;
        }
        Print();
    }

    /// <summary>One frame: ticks each script whose Interval has passed since its last tick.</summary>
    public void Frame()
    {
        foreach (Script script in scripts.ToArray())
        {
            if (clock.ElapsedMilliseconds < nextTick[script]) continue;
            nextTick[script] = clock.ElapsedMilliseconds + script.Interval;
            try { script.RaiseTick(); }
            catch (Exception e)
            {
                // The host aborts a script that throws and goes on with the others.
                output.WriteLine("aborted {0}: {1}", script.GetType().Name, e);
                scripts.Remove(script);
                script.RaiseAborted();
            }
            Print();
        }
    }

    /// <summary>A typed line: a player command, or a key name (KeyDown then KeyUp). Returns false on quit.</summary>
    public bool Command(string line)
    {
        string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        Ped player = Game.Player.Character;
        if (words.Length == 0) return true;
        if (words[0] == "quit") return false;
        if (words[0] == "throw" && words.Length == 2 && Enum.TryParse(words[1], true, out WeaponHash weapon) && World.explosionOf.ContainsKey(weapon))
        {
            // The player throws or fires it; it lands a few metres away.
            Prop p = World.CreateProjectile(player, weapon, player.Position + new Vector3(5, 0, 0));
            thrown.Add(p);
            output.WriteLine("{0} {1} at {2}", weapon, p.Handle, p.Position);
        }
        else if (words[0] == "explode" && words.Length == 1)
        {
            foreach (Prop p in thrown.Where(p => p.Exists()).ToArray())
                output.WriteLine("explosion {0} of {1} at {2}", World.Explode(p), p.Handle, p.Position);
            thrown.Clear();
        }
        else if (Enum.TryParse(line.Trim(), true, out Keys key))
        {
            foreach (Script script in scripts.ToArray()) script.RaiseKey(new KeyEventArgs(key), true);
            foreach (Script script in scripts.ToArray()) script.RaiseKey(new KeyEventArgs(key), false);
        }
        else output.WriteLine("unknown: {0} (throw <projectile weapon>, explode, a key name, quit)", line);
        Print();
        return true;
    }

    /// <summary>Reads one typed line per frame and ticks in real time until quit or the end of input, then aborts the scripts.</summary>
    public void Run(TextReader input)
    {
        BlockingCollection<string> lines = new BlockingCollection<string>();
        new Thread(() => { string l; while ((l = input.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        while (!lines.IsCompleted)
        {
            if (lines.TryTake(out string line) && !Command(line)) break;
            Frame();
            Thread.Sleep(FrameTime);
        }
        foreach (Script script in scripts) script.RaiseAborted();
        Print();
    }

    /// <summary>The one place that prints what the scripts show.</summary>
    void Print()
    {
        while (Shown.Lines.Count > 0) output.WriteLine(Shown.Lines.Dequeue());
        output.Flush();
    }

    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: mono ScriptHookVDotNet3.Runner.exe <script assembly>");
            return 2;
        }
        Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(args[0]));
        // The working folder is the runner's, as the game's folder: scripts read their files from scripts/ there.
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        new Runner(assembly, Console.Out).Run(Console.In);
        return 0;
    }
}
