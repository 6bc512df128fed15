// Host runner for the ScriptHookRDR2DotNet stand-in: loads mod assemblies, creates their scripts in a new plain
// world, ticks them every frame in real time, prints the subtitles and drawn text they show, and aborts them
// on "quit" or at the end of input. The scripts' folder is scripts/ under this runner's folder.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using RDR2;

static class Program
{
    static volatile bool quit;

    static int Main(string[] args)
    {
        if (args.Length == 0) { Console.Error.WriteLine("usage: mono RDR2Runner.exe <mod.dll>..."); return 2; }
        Host.Reset();
        var scripts = new List<Script>();
        foreach (string path in args)
            foreach (Type t in Assembly.LoadFrom(path).GetTypes())
                if (t.IsSubclassOf(typeof(Script)) && !t.IsAbstract)
                {
                    scripts.Add((Script)Activator.CreateInstance(t));
                    Console.WriteLine("loaded " + t.FullName);
                }

        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit") { }
            quit = true;
        }) { IsBackground = true }.Start();

        int subtitles = 0;
        string drawn = "";
        while (!quit)
        {
            Host.Drawn.Clear();
            foreach (Script s in scripts) s.RaiseTick();
            while (subtitles < Host.Subtitles.Count) Console.WriteLine("subtitle: " + Host.Subtitles[subtitles++]);
            string now = string.Join(" | ", Host.Drawn);
            if (now != drawn) { drawn = now; Console.WriteLine("text: " + now); }
            Thread.Sleep(16);
        }
        foreach (Script s in scripts) s.RaiseAborted();
        Console.WriteLine("aborted");
        return 0;
    }
}
