// Host runner for the ScriptHookVDotNet v2 stand-in: does the host's part for v2 scripts. It starts the plain world,
// constructs the scripts, ticks them, passes keys and the player's typed commands, and prints what the scripts show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Control = GTA.Control;

namespace ScriptHookVDotNet2.Runner
{
    public sealed class Host
    {
        public const string Help = "commands: a key name (L, F8, NumPad2, Back ...) | move X Y Z | kill | control NAME [NAME ...] | hours N | quit";
        const float KillRadius = 100f;
        const int GameMinutesPerRealSecond = 30;   // the game clock runs while the game does

        readonly List<Script> scripts = new List<Script>();
        readonly Action<string> print;
        int notifications, subtitles;
        string frame = "";
        DateTime lastTick = DateTime.Now;

        public Host(IEnumerable<Type> scriptTypes, Action<string> print)
        {
            this.print = print;
            World.Reset();
            foreach (Type t in scriptTypes) scripts.Add((Script)Activator.CreateInstance(t));
            Flush();
        }

        /// <summary>The running scripts.</summary>
        public IReadOnlyList<Script> Scripts { get { return scripts; } }

        public static IEnumerable<Type> ScriptTypes(Assembly assembly)
        {
            return assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract);
        }

        public void Tick()
        {
            DateTime now = DateTime.Now;
            World.CurrentDate = World.CurrentDate.AddSeconds((now - lastTick).TotalSeconds * GameMinutesPerRealSecond);
            lastTick = now;
            foreach (Script s in scripts.ToArray())
            {
                try { s.RaiseTick(); }
                catch (Exception e)
                {
                    // The host aborts a script that throws and goes on with the others.
                    print("aborted " + s.GetType().Name + ": " + e);
                    scripts.Remove(s);
                    s.RaiseAborted();
                }
            }
            Game.EndFrame();
            Flush();
            string drawn = string.Join(" | ", UI.Drawn.Where(c => !string.IsNullOrEmpty(c)));
            UI.Drawn.Clear();
            // The screen is printed only when the joined captions differ from the previous tick's,
            // so text redrawn every tick shows once; the real host renders every frame.
            if (drawn != frame) print("screen: " + (drawn.Length > 0 ? Plain(drawn) : "(nothing drawn)"));
            frame = drawn;
        }

        /// <summary>Runs one typed line; false once it asks to quit.</summary>
        public bool Command(string line)
        {
            string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return true;
            Ped player = Game.Player.Character;
            switch (w[0].ToLowerInvariant())
            {
                case "quit":
                    return false;
                case "move" when w.Length == 4 && TryFloats(w.Skip(1), out float[] p):
                    if (player.IsInVehicle()) player.CurrentVehicle.Position = new Vector3(p[0], p[1], p[2]);
                    else player.Position = new Vector3(p[0], p[1], p[2]);
                    print("player at " + player.Position);
                    break;
                case "kill":
                    Ped[] hostile = World.GetNearbyPeds(player.Position, KillRadius)
                        .Where(x => x.Exists() && !x.IsDead && !x.IsPlayer && World.Hates(x.RelationshipGroup, player.RelationshipGroup)).ToArray();
                    foreach (Ped x in hostile) x.TakeDamage(x.Health, player);
                    print("killed " + hostile.Length + " hostile ped(s)");
                    break;
                case "control" when w.Length > 1 && w.Skip(1).All(n => Enum.TryParse(n, true, out Control _)):
                    Control[] controls = w.Skip(1).Select(n => (Control)Enum.Parse(typeof(Control), n, true)).ToArray();
                    Game.Press(controls);
                    // The game's own answer to Enter and Exit: the player gets into the nearest vehicle, or out of his.
                    Vehicle near = World.Entities.OfType<Vehicle>().Where(v => (v.Position - player.Position).Length() < 5f)
                        .OrderBy(v => (v.Position - player.Position).Length()).FirstOrDefault();
                    // Enter seats the player as driver in the same call, and only for a vehicle
                    // within 5 units, whereas in the game getting into a vehicle plays out over
                    // several frames.
                    if (controls.Contains(Control.Enter) && !player.IsInVehicle() && near != null) player.SetIntoVehicle(near, VehicleSeat.Driver);
                    if (controls.Contains(Control.VehicleExit)) player.Task.LeaveVehicle();
                    break;
                case "hours" when w.Length == 2 && TryFloats(w.Skip(1), out float[] h):
                    World.CurrentDate = World.CurrentDate.AddHours(h[0]);
                    print("game clock " + World.CurrentDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                    break;
                default:
                    if (w.Length == 1 && !char.IsDigit(w[0][0]) && Enum.TryParse(w[0], true, out Keys key))
                    {
                        // A typed key is pressed and let go at once: every script gets KeyDown and
                        // then KeyUp before the next tick, while in the game KeyUp comes only when
                        // the key is released.
                        foreach (Script s in scripts) s.RaiseKeyDown(key);
                        foreach (Script s in scripts) s.RaiseKeyUp(key);
                    }
                    else print(Help);
                    break;
            }
            Flush();
            return true;
        }

        /// <summary>The host stops: scripts get Aborted.</summary>
        public void Abort()
        {
            foreach (Script s in scripts) s.RaiseAborted();
            Flush();
        }

        void Flush()
        {
            for (; notifications < UI.Notifications.Count; notifications++) print("notify: " + Plain(UI.Notifications[notifications]));
            for (; subtitles < UI.Subtitles.Count; subtitles++) print("subtitle: " + Plain(UI.Subtitles[subtitles]));
        }

        // The game's text codes: ~n~ is a line break, the others (~r~, ~s~, ~h~ ...) colours and styles.
        static string Plain(string text) { return Regex.Replace(text.Replace("~n~", " "), "~[^~ ]*~", ""); }

        static bool TryFloats(IEnumerable<string> words, out float[] values)
        {
            values = words.Select(x => float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN).ToArray();
            return !values.Any(float.IsNaN);
        }
    }
}
