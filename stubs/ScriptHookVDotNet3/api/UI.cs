// Stand-in for ScriptHookVDotNet v3 (GTA V script host API): GTA.UI, and the record of what the scripts show.
using System.Collections.Generic;

namespace GTA.UI
{
    public static class Notification
    {
        public static void Show(string message) { Shown.Add("notification", message); }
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
