// Stand-in for ScriptHookVDotNet v3 (GTA V script host API): GTA.UI, and the record of what the scripts show.
using System.Collections.Generic;
using System.Drawing;

namespace GTA.UI
{
    public static class Notification
    {
        public static void Show(string message) { Shown.Add("notification", message); }
    }

    public enum Font { ChaletLondon, Pricedown }
    public enum Alignment { Center }

    /// <summary>Text drawn on screen for one frame; what it shows is printed when it changes at its position.</summary>
    public class TextElement
    {
        public TextElement(string caption, PointF position, float scale, Color color, Font font, Alignment alignment, bool shadow, bool outline)
        {
            Caption = caption;
            Position = position;
            Scale = scale;
            Color = color;
        }

        public string Caption { get; set; }
        public PointF Position { get; set; }
        public float Scale { get; set; }
        public Color Color { get; set; }

        public void Draw() { if (!string.IsNullOrEmpty(Caption)) Shown.Drawn("text " + Position, Caption); }
    }

    /// <summary>A box drawn on screen for one frame; the stand-in shows no boxes.</summary>
    public class ContainerElement
    {
        public ContainerElement(PointF position, SizeF size, Color color)
        {
            Position = position;
            Size = size;
            Color = color;
        }

        public PointF Position { get; set; }
        public SizeF Size { get; set; }
        public Color Color { get; set; }

        public void Draw() { }
    }

    /// <summary>Stand-in only: what the scripts show (notifications, subtitles, drawn text, shots), in order; the host runner prints it.</summary>
    public static class Shown
    {
        static readonly Dictionary<string, string> drawn = new Dictionary<string, string>();
        public static readonly Queue<string> Lines = new Queue<string>();

        public static void Add(string kind, string text) { Lines.Enqueue(kind + ": " + text); }

        /// <summary>Text drawn each frame in one slot; shown again only when it changes.</summary>
        public static void Drawn(string slot, string text)
        {
            if (drawn.TryGetValue(slot, out string old) && old == text) return;
            drawn[slot] = text;
            Add("text", text);
        }
    }
}
