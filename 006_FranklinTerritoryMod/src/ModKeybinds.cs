using System;
using System.Windows.Forms;
using GTA;

namespace FranklinTerritoryMod
{
    // On-screen debug/quick controls, loaded from the script's ini
    // ([Keys], [Controller]), with the defaults below.
    // Names are Keys enum member names, case-insensitive; anything that
    // doesn't parse keeps its default rather than erroring.
    //
    // The MENU's own controls (MenuUp/MenuDown/MenuSelect/MenuSelectAlt/
    // MenuBack/MenuBackAlt, dispatched by the script's key handler)
    // default to the NUMPAD so plain arrow/WASD keys stay free for driving and
    // walking while the menu's open. NumLock has to be ON for NumPad8/2/5/4.
    //
    // Keys.None on the ACTION keys (ListTerritories/NearestInfo/StartNearest/
    // ShowCoordinates/ForceAdvance) disables that action.
    public sealed class ModKeybinds
    {
        // Main menu controls -- NumPad by default (see class note above).
        // Menu itself stays a plain key (L) so it's reachable with the
        // numpad turned off too.
        public Keys Menu = Keys.L;
        public Keys MenuUp = Keys.NumPad8;
        public Keys MenuDown = Keys.NumPad2;
        public Keys MenuSelect = Keys.NumPad5;   // numpad select
        public Keys MenuSelectAlt = Keys.NumPad6;// right select (alt)
        public Keys MenuBack = Keys.NumPad4;     // left back
        public Keys MenuBackAlt = Keys.Back;     // keyboard back (press BACKSPACE in menu)

        // Quick debug/testing controls
        public Keys ListTerritories = Keys.F6;
        public Keys NearestInfo = Keys.F7;
        public Keys StartNearest = Keys.F8;
        public Keys ShowCoordinates = Keys.F9;
        public Keys ForceAdvance = Keys.F11;     // skips the in-game 24h day wait

        // Whether the controller toggle combo is enabled ([Controller] EnableToggleCombo).
        public bool ControllerToggle = true;

        public static ModKeybinds Load(ScriptSettings settings)
        {
            var b = new ModKeybinds();
            // A null settings object gives all defaults instead of throwing.
            if (settings == null) return b;

            // One failure anywhere leaves every later field at its default, while fields read
            // before it keep their configured values.
            try
            {
                b.Menu = Read(settings, "MenuKey", b.Menu);
                b.MenuUp = Read(settings, "MenuUp", b.MenuUp);
                b.MenuDown = Read(settings, "MenuDown", b.MenuDown);
                b.MenuSelect = Read(settings, "MenuSelect", b.MenuSelect);
                b.MenuSelectAlt = Read(settings, "MenuSelectAlt", b.MenuSelectAlt);
                b.MenuBack = Read(settings, "MenuBack", b.MenuBack);
                b.MenuBackAlt = Read(settings, "MenuBackAlt", b.MenuBackAlt);
                b.ListTerritories = Read(settings, "ListTerritories", b.ListTerritories);
                b.NearestInfo = Read(settings, "NearestTerritoryInfo", b.NearestInfo);
                b.StartNearest = Read(settings, "StartNearestCampaign", b.StartNearest);
                b.ShowCoordinates = Read(settings, "ShowCoordinates", b.ShowCoordinates);
                b.ForceAdvance = Read(settings, "ForceAdvanceStage", b.ForceAdvance);
                string ctl = settings.GetValue("Controller", "EnableToggleCombo", "true");
                // Only the word false, in any case, disables the combo; blank or misspelled values
                // leave it enabled.
                b.ControllerToggle = !string.Equals(ctl.Trim(), "false", StringComparison.OrdinalIgnoreCase);
            }
            catch { /* an unreadable ini just means the defaults */ }

            return b;
        }

        private static Keys Read(ScriptSettings settings, string name, Keys fallback)
        {
            string s = settings.GetValue("Keys", name, null);
            if (string.IsNullOrEmpty(s)) return fallback;
            s = s.Trim();
            // Enum.TryParse would accept a number as any key code, so values starting with a digit
            // are rejected and only member names count.
            if (s.Length == 0 || char.IsDigit(s[0])) return fallback; // numeric values are ignored

            Keys key;
            // Keys is a flags enum, so a comma list such as "Shift, L" can parse to a combined
            // value that never equals a single KeyCode.
            return Enum.TryParse(s, true, out key) ? key : fallback;
        }

        // Description for the menu's own `Controls:` hint line; adapts to
        // whatever's configured rather than naming fixed keys. NumPad keys get
        // a short "Num " prefix so "NumPad8"/"NumPad2" render as "Num 8/2".
        public string DescribeMenuControls()
        {
            string up = Name(MenuUp);
            string down = Name(MenuDown);
            // Shortens the down key only when both are numpad keys; mixed bindings keep both names
            // whole.
            if (up.StartsWith("Num ", StringComparison.Ordinal) && down.StartsWith("Num ", StringComparison.Ordinal))
                down = down.Substring(4); // "Num 8/2" not "Num 8/Num 2"
            // Names only the first select and back keys; the Alt bindings are not shown.
            return up + "/" + down + " Move   " + Name(MenuSelect) + " Select   " + Name(MenuBack) + " Back   " + Name(Menu) + " Close";
        }

        private static string Name(Keys key)
        {
            if (key == Keys.None) return "--";
            string n = key.ToString();
            // Substring(6) drops "NumPad", so NumPad8 becomes "Num 8".
            return n.StartsWith("NumPad", StringComparison.Ordinal) ? "Num " + n.Substring(6) : n;
        }
    }
}
