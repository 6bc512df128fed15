// Host runner for the ScriptHookVDotNet v2 stand-in: the console program. Usage: ScriptHookVDotNet2.Runner.exe <script.dll>...
// The runner's folder is the game folder (scripts write under its scripts/). Typed lines are read one per tick;
// `quit` or the end of input aborts the scripts and ends the run.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace ScriptHookVDotNet2.Runner
{
    static class Program
    {
        const int TickMilliseconds = 20;

        static int Main(string[] args)
        {
            if (args.Length == 0) { Console.WriteLine("usage: ScriptHookVDotNet2.Runner.exe <script.dll>...\n" + Host.Help); return 2; }
            Assembly[] assemblies = args.Select(a => Assembly.LoadFrom(Path.GetFullPath(a))).ToArray();
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Host host = new Host(assemblies.SelectMany(Host.ScriptTypes), Console.WriteLine);

            var lines = new BlockingCollection<string>();
            new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            while (!lines.IsCompleted)
            {
                if (lines.TryTake(out string line) && !host.Command(line)) break;
                host.Tick();
                Thread.Sleep(TickMilliseconds);
            }
            host.Abort();
            return 0;
        }
    }
}
