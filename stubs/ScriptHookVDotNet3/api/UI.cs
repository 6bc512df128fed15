// Stand-in for ScriptHookVDotNet v3 (GTA V script host API): GTA.UI, and the record of what the scripts show.
using System.Collections.Generic;
using System.Drawing;
using GTA.Math;

namespace GTA.UI
{
    public static class Notification
    {
        public static void Show(string message) { Shown.Add("notification", message); }
    }

    public enum Font { ChaletLondon, Pricedown }
    public enum Alignment { Center, Left }

    /// <summary>The screen is 1280 by 720; the gameplay camera is 5 m behind the player and 1.5 m up, looking where the player faces.</summary>
    public static class Screen
    {
        /// <summary>The point's place on screen, or PointF.Empty when it is behind the camera or off the screen.</summary>
        public static PointF WorldToScreen(Vector3 position)
        {
            Ped player = Game.Player.Character;
            Vector3 forward = player.ForwardVector;
            forward.Z = 0;
            if (forward.Length() < 0.01f) forward = new Vector3(0, 1, 0);
            forward.Normalize();
            Vector3 d = position - (player.Position - forward * 5 + new Vector3(0, 0, 1.5f));
            float depth = d.X * forward.X + d.Y * forward.Y;
            if (depth < 0.1f) return PointF.Empty;
            // A 50 degree wide view: 640 / tan(25 degrees) screen units per metre at one metre away.
            float scale = 1372.5f / depth;
            PointF at = new PointF(640 + (d.X * forward.Y - d.Y * forward.X) * scale, 360 - d.Z * scale);
            return at.X < 0 || at.X > 1280 || at.Y < 0 || at.Y > 720 ? PointF.Empty : at;
        }
    }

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

        /// <summary>Nothing shown yet (a new world).</summary>
        internal static void Clear()
        {
            drawn.Clear();
            Lines.Clear();
        }

        /// <summary>Text drawn each frame in one slot; shown again only when it changes.</summary>
        public static void Drawn(string slot, string text)
        {
            if (drawn.TryGetValue(slot, out string old) && old == text) return;
            drawn[slot] = text;
            Add("text", text);
        }
    }
}
