// Stand-in for ScriptHookRDR2DotNet (RDR2 script host API): RDR2.UI; what is shown goes to Host.Subtitles and Host.Drawn.
using System.Drawing;
using System.Globalization;
using RDR2.Math;

namespace RDR2.UI
{
    public static class Screen
    {
        public static void PrintSubtitle(string text) => Host.Subtitles.Add(text);

        /// <summary>A plain 1920x1080 view from above, centred on the player, 10 pixels a metre.</summary>
        public static PointF WorldToScreen(Vector3 position, bool scaleWidth)
        {
            Vector3 d = position - Host.Player.Position;
            return new PointF(960f + d.X * 10f, 540f - d.Y * 10f);
        }
    }

    public sealed class TextElement
    {
        readonly string caption;
        readonly PointF position;

        public TextElement(string caption, PointF position, float scale, Color color)
        {
            this.caption = caption;
            this.position = position;
        }

        /// <summary>Drawn for this frame only: the runner empties Host.Drawn before each tick.</summary>
        public void Draw() => Host.Drawn.Add(string.Format(CultureInfo.InvariantCulture, "{0} ({1:0},{2:0})", caption, position.X, position.Y));
    }
}
