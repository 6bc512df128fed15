// Stand-in for ScriptHookVDotNet v3 (GTA V script host API): Script and ScriptSettings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public int Interval { get; set; }

        /// <summary>Raised by the host runner once per tick.</summary>
        public void RaiseTick() { Tick?.Invoke(this, EventArgs.Empty); }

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
