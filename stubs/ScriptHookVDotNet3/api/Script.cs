// Stand-in for ScriptHookVDotNet v3 (GTA V script host API): Script and ScriptSettings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("ScriptHookVDotNet3.Runner")]

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public event EventHandler Aborted;
        /// <summary>Milliseconds between two ticks; 0 ticks every frame.</summary>
        public int Interval { get; set; }

        // Raised by the host runner.
        internal void RaiseTick() { Tick?.Invoke(this, EventArgs.Empty); }
        internal void RaiseKey(KeyEventArgs e, bool down) { (down ? KeyDown : KeyUp)?.Invoke(this, e); }
        internal void RaiseAborted() { Aborted?.Invoke(this, EventArgs.Empty); }

        /// <summary>The runner ticks every script on one thread, so waiting holds up the whole frame, as a short pause.</summary>
        public static void Wait(int ms) { if (ms > 0) System.Threading.Thread.Sleep(ms); }
    }

    public sealed class ScriptSettings
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static ScriptSettings Load(string filename)
        {
            ScriptSettings s = new ScriptSettings();
            string path = filename.Replace('\\', Path.DirectorySeparatorChar);
            if (!File.Exists(path)) return s;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string value = line.Substring(eq + 1);
                int cut = value.IndexOf("//");
                if (cut >= 0) value = value.Substring(0, System.Math.Max(0, cut - 1));
                s.values["[" + section + "]" + line.Substring(0, eq).Trim()] = value.Trim();
            }
            return s;
        }

        public T GetValue<T>(string section, string name, T defaultvalue)
        {
            if (!values.TryGetValue("[" + section + "]" + name, out string s)) return defaultvalue;
            try
            {
                if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), s, true);
                return (T)Convert.ChangeType(s, typeof(T), CultureInfo.CurrentCulture);
            }
            catch { return defaultvalue; }
        }
    }
}
