using System;
using System.Drawing;
using GTA;

namespace FranklinTerritoryMod
{
    // Black rectangle + green accent bar + white title + up to three grey stat
    // lines, centered upper-middle -- the GTA V end-of-mission banner
    // (MISSION PASSED / +$0 / CHECKPOINT n of 8). Two layouts: the normal
    // banner is the smaller box and fires on day completions and territory
    // captures; the grand banner (ShowGrand) is only for the conquest finish --
    // bigger box, a RATING strip ("S RANKING", accent-colored) and bigger text.
    public sealed class MissionCompleteBanner
    {
        /// <summary>
        /// Both layouts are built once and reused; Show and ShowGrand only change captions, colours
        /// and the hide time.
        /// </summary>
        private readonly UIRectangle _background;
        private readonly UIRectangle _accent;
        private readonly UIText _title;
        private readonly UIText[] _statLines = new UIText[3];

        // Grand layout (conquest victory) -- built alongside the normal one,
        // drawn instead of it while active; shares the same Show/Draw pipeline.
        private readonly UIRectangle _grandBackground;
        private readonly UIRectangle _grandAccent;
        private readonly UIRectangle _grandRatingStrip;
        private readonly UIText _grandTitle;
        private readonly UIText _grandRating;
        private readonly UIText[] _grandLines = new UIText[3];

        private DateTime _hideAt = DateTime.MinValue;
        private DateTime _grandHideAt = DateTime.MinValue;

        public MissionCompleteBanner()
        {
            // ---- Normal layout: the smaller box, title + up to three
            // stat lines (matches the day-complete / territory-captured
            // banners reporting their real detail lines) ---------------------
            _background = new UIRectangle(new Point(610, 260), new Size(700, 132),
                Color.FromArgb(225, 8, 8, 8)) { Enabled = true };
            // The accent shares the background's top-left corner, so it sits as a 6-pixel strip
            // along the box's top edge.
            _accent = new UIRectangle(new Point(610, 260), new Size(700, 6),
                Color.FromArgb(255, 90, 200, 110)) { Enabled = true };   // "franklin-style" green

            _title = new UIText("", new Point(960, 272), 0.50f,
                Color.White, GTA.Font.Pricedown, true) { Enabled = true };
            // Stat lines are 26 pixels apart starting at 306: 306, 332, 358, all inside the box's
            // bottom edge at 392.
            for (int i = 0; i < 3; i++)
                _statLines[i] = new UIText("", new Point(960, 306 + i * 26), 0.36f,
                    Color.FromArgb(255, 220, 220, 220), GTA.Font.ChaletLondon, true) { Enabled = true };

            // ---- Grand layout: the conquest victory banner --------------------
            _grandBackground = new UIRectangle(new Point(560, 190), new Size(800, 250),
                Color.FromArgb(238, 6, 6, 6)) { Enabled = true };
            _grandAccent = new UIRectangle(new Point(560, 190), new Size(800, 8),
                Color.FromArgb(255, 212, 175, 55)) { Enabled = true };   // gold top edge
            // The rating strip starts at 282 and the rating text at 286, so the black rating
            // caption sits inside the coloured strip.
            _grandRatingStrip = new UIRectangle(new Point(560, 282), new Size(800, 54),
                Color.FromArgb(255, 212, 175, 55)) { Enabled = true };   // rating-pill backing

            _grandTitle = new UIText("", new Point(960, 212), 0.85f,
                Color.White, GTA.Font.Pricedown, true) { Enabled = true };
            _grandRating = new UIText("", new Point(960, 286), 0.90f,
                Color.Black, GTA.Font.Pricedown, true) { Enabled = true };
            for (int i = 0; i < 3; i++)
                _grandLines[i] = new UIText("", new Point(960, 350 + i * 30), 0.40f,
                    Color.FromArgb(255, 225, 225, 225), GTA.Font.ChaletLondon, true) { Enabled = true };
        }

        // Shows the bigger conquest-victory layout with a RATING pill (e.g.
        // "S RANKING"). rating/ratingColor are caller-supplied -- this is pure
        // presentation; the score that drives them lives elsewhere.
        public void ShowGrand(string title, string rating, Color ratingColor,
                              string line1, string line2 = "", string line3 = "",
                              int durationMs = 12000)
        {
            _grandTitle.Caption = title;
            _grandRating.Caption = rating;
            // The accent and rating strip share the caller's colour, so the gold set in the
            // constructor is only seen before the first ShowGrand.
            _grandAccent.Color = ratingColor;
            _grandRatingStrip.Color = ratingColor;
            _grandLines[0].Caption = line1;
            _grandLines[1].Caption = line2;
            _grandLines[2].Caption = line3;
            // Each call restarts the timer, so a repeated show extends the display instead of
            // queuing another.
            _grandHideAt = DateTime.Now.AddMilliseconds(durationMs);
        }

        /// <summary>
        /// Unused lines default to empty so text from a previous banner does not linger.
        /// </summary>
        public void Show(string title, string line1, string line2 = "", string line3 = "", int durationMs = 6000)
        {
            _title.Caption = title;
            _statLines[0].Caption = line1;
            _statLines[1].Caption = line2;
            _statLines[2].Caption = line3;
            _hideAt = DateTime.Now.AddMilliseconds(durationMs);
        }

        public void Draw()
        {
            // While the grand banner is up the normal one is skipped but keeps its own timer; a
            // normal banner shown meanwhile appears afterwards only if its time is not yet up.
            if (DateTime.Now < _grandHideAt)
            {
                _grandBackground.Draw();
                _grandAccent.Draw();
                _grandRatingStrip.Draw();
                _grandTitle.Draw();
                _grandRating.Draw();
                foreach (var l in _grandLines) l.Draw();
                return;
            }
            // DateTime.MinValue as the initial hide time means nothing draws before the first
            // Show.
            if (DateTime.Now >= _hideAt) return;
            _background.Draw();
            _accent.Draw();
            _title.Draw();
            foreach (var l in _statLines) l.Draw();
        }
    }
}
