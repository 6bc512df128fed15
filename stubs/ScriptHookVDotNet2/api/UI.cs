// Stand-in for ScriptHookVDotNet v2 (GTA V script host API): GTA.UI, UIText and UIRectangle.
// There is no renderer: notifications, subtitles and the captions of drawn text are kept for the host to print.
using System.Collections.Generic;
using System.Drawing;

namespace GTA
{
    public enum Font { ChaletLondon, Pricedown }

    public static class UI
    {
        public static readonly List<string> Notifications = new List<string>();
        public static readonly List<string> Subtitles = new List<string>();
        /// <summary>Captions of the text drawn since the host last cleared it (once per tick).</summary>
        public static readonly List<string> Drawn = new List<string>();

        public static void Notify(string message) { Notifications.Add(message); }
        public static void ShowSubtitle(string message, int duration) { Subtitles.Add(message); }
    }

    public class UIText
    {
        public UIText(string caption, Point position, float scale, Color color) { Caption = caption; }
        public UIText(string caption, Point position, float scale, Color color, Font font, bool centered) { Caption = caption; }

        public string Caption { get; set; }
        public bool Enabled { get; set; }
        public bool Shadow { get; set; }

        public void Draw() { if (Enabled) UI.Drawn.Add(Caption); }
    }

    public class UIRectangle
    {
        public UIRectangle(Point position, Size size, Color color) { Size = size; Color = color; }

        public Size Size { get; set; }
        public Color Color { get; set; }
        public bool Enabled { get; set; }

        /// <summary>Only text reaches the host's output; a rectangle has nothing to print.</summary>
        public void Draw() { }
    }
}
