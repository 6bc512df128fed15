using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FranklinTerritoryMod;
using GTA;
using ScriptHookVDotNet2.Runner;

namespace FranklinTerritoryMod.Tests
{
    /// <summary>
    /// FranklinTerritoryScript started by the v2 host runner in an empty game folder, played by typed lines as a user
    /// types them; tests read what the runner prints.
    /// </summary>
    public abstract class ModHost
    {
        protected const string Village = "Village Stone Bloods";
        protected readonly List<string> Output = new List<string>();
        protected Host Host;
        int rootSelected;

        protected ModHost()
        {
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            Directory.CreateDirectory("scripts");
            // The mod's settings are static fields and would keep one test's toggles in the next.
            FranklinModSettings.ShowTerritoryHud = false;
            FranklinModSettings.SuppressPoliceDuringConquest = FranklinModSettings.GangTweetsEnabled = FranklinModSettings.AmbientGangMembers = true;
            FranklinModSettings.AttackStartsCampaign = FranklinModSettings.ShowEnemyBlips = FranklinModSettings.TurfIncomeEnabled = true;
            FranklinModSettings.PresenceStartsCampaign = FranklinModSettings.HornRecallsCrew = true;
            FranklinModSettings.IncomeMultiplier = 1f;
            Start();
        }

        /// <summary>Starts the runner again on the same game folder, as after quitting it.</summary>
        protected void Start()
        {
            Host = new Host(new[] { typeof(FranklinTerritoryScript) }, Output.Add);
            rootSelected = 0;
        }

        protected void Quit() { Host.Command("quit"); Host.Abort(); }

        /// <summary>Each line as typed into the runner: the line, then one tick.</summary>
        protected void Type(params string[] lines)
        {
            foreach (string line in lines) { Host.Command(line); Host.Tick(); }
        }

        /// <summary>Menu by keys: opens it, picks the root item and then each item in turn, and closes it.</summary>
        protected void Pick(int root, params int[] items)
        {
            var keys = new List<string> { "L" };
            keys.AddRange(Enumerable.Repeat("NumPad2", (root - rootSelected + 4) % 4));
            keys.Add("NumPad5");
            foreach (int item in items) { keys.AddRange(Enumerable.Repeat("NumPad2", item)); keys.Add("NumPad5"); }
            keys.Add("L");
            rootSelected = root;
            Type(keys.ToArray());
        }

        protected string Said { get { return string.Join("\n", Output); } }
        protected int Count(string text) { return Output.Count(l => l.Contains(text)); }
        protected string LastScreen { get { return Output.LastOrDefault(l => l.StartsWith("screen: ")) ?? ""; } }

        protected static int Defenders
        {
            get { return World.GetAllPeds().Count(p => !p.IsDead && World.Hates(p.RelationshipGroup, Game.Player.Character.RelationshipGroup)); }
        }

        protected static Blip BlipOf(string name) { return World.Blips.Single(b => b.Name == name); }

        protected static string[] SaveLines { get { return File.ReadAllLines(SaveManager.Location); } }

        /// <summary>Lines of the save format for blocks held by Franklin, as an override or save file holds them.</summary>
        protected static string Held(params string[] ids)
        {
            return string.Concat(ids.Select(id => "Territory=" + id + ";franklin;Franklin;Captured;;True;False;0;False;\n"));
        }

        /// <summary>
        /// The mod's real-time throttles have no seam: a due time of one of the script's managers is set to now so the
        /// next tick runs what would otherwise wait seconds or minutes.
        /// </summary>
        protected void MakeDue(string manager, string field)
        {
            object m = Field(Host.Scripts[0], manager);
            FieldInfo f = m.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
            if (f.FieldType == typeof(DateTime)) f.SetValue(m, DateTime.MinValue);
            else ((IDictionary)f.GetValue(m)).Clear();
        }

        static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }
    }
}
