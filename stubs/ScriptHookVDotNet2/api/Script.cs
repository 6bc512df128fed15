// Stand-in for ScriptHookVDotNet v2 (GTA V script host API): Script and ScriptSettings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace GTA
{
    public abstract class Script
    {
        protected Script()
        {
            // The host reads the ini that sits next to the script's file and has its name.
            Settings = ScriptSettings.Load(Path.ChangeExtension(GetType().Assembly.Location, ".ini"));
        }

        public ScriptSettings Settings { get; }

        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public event EventHandler Aborted;

        /// <summary>Raised by the host runner.</summary>
        public void RaiseTick() { Tick?.Invoke(this, EventArgs.Empty); }
        public void RaiseKeyDown(Keys key) { KeyDown?.Invoke(this, new KeyEventArgs(key)); }
        public void RaiseKeyUp(Keys key) { KeyUp?.Invoke(this, new KeyEventArgs(key)); }
        public void RaiseAborted() { Aborted?.Invoke(this, EventArgs.Empty); }
    }

    public sealed class ScriptSettings
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static ScriptSettings Load(string filename)
        {
            ScriptSettings s = new ScriptSettings();
            if (!File.Exists(filename)) return s;
            string section = "";
            foreach (string raw in File.ReadAllLines(filename))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) s.values["[" + section + "]" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return s;
        }

        public string GetValue(string section, string name, string defaultvalue)
        {
            return values.TryGetValue("[" + section + "]" + name, out string s) ? s : defaultvalue;
        }
    }
}
