using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using FranklinTerritoryMod.Model;

namespace FranklinTerritoryMod
{
    /// <summary>
    /// Shows territory ownership with the game's native blip system plus a small always-on-
    /// screen status panel.
    ///
    /// One persistent blip per territory, sized to the territory's footprint:
    ///   - Franklin's own turf: green, steady.
    ///   - Contested territory: nearest blip color to the owning faction's color, flashing while
    ///     its encounter is actually active.
    ///   - Idle enemy territory: the faction's color, dimmer and never flashing.
    /// Wired to every CampaignManager progress event (stage change / capture / encounter cleared /
    /// pause) so each blip is refreshed as soon as its territory changes; a restart or a load, which
    /// raise no event, refresh them all.
    /// </summary>
    public sealed class TerritoryOverlay
    {
        readonly TerritoryManager _territories;
        readonly CampaignManager _campaign;
        readonly Dictionary<string, Blip> _blips = new Dictionary<string, Blip>();

        readonly RecruitmentManager _recruitment;

        public TerritoryOverlay(TerritoryManager territories, CampaignManager campaign,
            RecruitmentManager recruitment)
        {
            _territories = territories;
            _campaign = campaign;
            _recruitment = recruitment;
            // Each handler refreshes only the one territory that changed. Blips are created after
            // these subscriptions, and RefreshBlip ignores IDs that have no blip yet.
            campaign.StageChanged += (def, _) => RefreshBlip(def.Id);
            campaign.Captured += def => RefreshBlip(def.Id);
            campaign.EncounterCleared += (def, _, __) => RefreshBlip(def.Id); // progress within the same stage
            campaign.PausedStateChanged += def => RefreshBlip(def.Id);
            foreach (var def in territories.AllTerritories) CreateBlip(def);

            // The panel height starts at 46 for the title and summary, and Draw adds 18 per active
            // line, matching the 18px line spacing starting at y = 50.
            _hudBackground = new UIRectangle(new Point(10, 10), new Size(PanelWidth, 46), Color.FromArgb(170, 0, 0, 0)) { Enabled = true };
            _hudTitle = new UIText("FRANKLIN TERRITORY CONTROL", new Point(18, 14), 0.32f, Color.White) { Enabled = true };
            _hudSummary = new UIText("", new Point(18, 32), 0.32f, Color.FromArgb(255, 200, 200, 200)) { Enabled = true };
            for (int i = 0; i < MaxActiveLines; i++)
                _hudActiveLines[i] = new UIText("", new Point(18, 50 + i * 18), 0.32f, Color.FromArgb(255, 255, 210, 130)) { Enabled = true };
        }

        // Fixed cap on how many active/paused territory lines the status panel shows — the panel
        // is pre-allocated for this many lines and shown/hidden per-draw instead of resized.
        const int MaxActiveLines = 4;

        // Small always-on-screen text readout in the top-left corner: a title and a summary line,
        // plus one line per active campaign, over a shared faint rectangle. Uses GTA.UIText +
        // GTA.UIRectangle, which don't depend on any external asset file.
        const int PanelWidth = 480;
        readonly UIRectangle _hudBackground;
        readonly UIText _hudTitle;
        readonly UIText _hudSummary;
        readonly UIText[] _hudActiveLines = new UIText[MaxActiveLines];

        // Native blip color indices used for faction colors.
        internal const BlipColor FranklinBlipColor = (BlipColor)43;
        const BlipColor LightGreyBlipColor = (BlipColor)62;
        const BlipColor DarkGreyBlipColor = (BlipColor)40;
        const BlipColor DarkRedBlipColor = (BlipColor)76;
        const BlipColor OrangeBlipColor = (BlipColor)51;
        const BlipColor YellowBlipColor = (BlipColor)56;
        const BlipColor DarkGreenBlipColor = (BlipColor)52;
        const BlipColor LightBlueBlipColor = (BlipColor)53;
        const BlipColor DarkBlueBlipColor = (BlipColor)54;
        const BlipColor PurpleBlipColor = (BlipColor)50;
        const BlipColor MagentaBlipColor = (BlipColor)61;

        public void Draw()
        {
            // The minus one assumes home is still Franklin-held. If home were lost, this could
            // show -1.
            int franklin = _territories.CountByStatus(TerritoryStatus.Franklin) - 1; // exclude home
            int contested = _territories.CountByStatus(TerritoryStatus.Contested);
            int enemy = _territories.CountByStatus(TerritoryStatus.Enemy);

            // Keeps only campaigns that are running, paused or not, and drops those at None or
            // Captured. Order follows dictionary enumeration, and anything beyond MaxActiveLines
            // is silently left out.
            var activeOrPaused = _territories.AllTerritories
                .Select(d => new { Def = d, State = _territories.GetState(d.Id) })
                .Where(x => x.State.Campaign != CampaignStage.None && x.State.Campaign != CampaignStage.Captured)
                .Take(MaxActiveLines)
                .ToList();

            int visibleCount = activeOrPaused.Count;
            // For example, 2 active campaigns gives a panel 46 + 36 = 82 pixels tall.
            _hudBackground.Size = new System.Drawing.Size(PanelWidth, 46 + (visibleCount * 18));
            _hudBackground.Draw();
            _hudTitle.Draw();

            _hudSummary.Caption = $"Controlled {franklin}   Contested {contested}   Enemy {enemy}   " +
                                  $"Total {_territories.TotalCount}   " +
                                  $"Crew {_recruitment.ActiveRecruitCount}/{RecruitmentManager.MaxRecruits}";
            _hudSummary.Draw();

            // Pre-allocated lines past visibleCount are simply not drawn this frame, which is how
            // they get hidden without resizing.
            for (int i = 0; i < MaxActiveLines; i++)
            {
                if (i < visibleCount)
                {
                    var x = activeOrPaused[i];
                    int defenders = _campaign.GetActiveDefenderCount(x.Def.Id);
                    string pausedFlag = x.State.Paused ? " [PAUSED]" : "";
                    _hudActiveLines[i].Caption =
                        $"ACTIVE: {x.Def.Name} -- {DescribeStage(x.State.Campaign)}{pausedFlag} -- Defenders left: {defenders}";
                    _hudActiveLines[i].Draw();
                }
            }
        }

        static string DescribeStage(CampaignStage stage)
        {
            switch (stage)
            {
                case CampaignStage.Day1Pressure: return "Day 1 of 3 (Pressure)";
                case CampaignStage.Day2Escalation: return "Day 2 of 3 (Escalation)";
                case CampaignStage.Day3FinalPush: return "Day 3 of 3 (Final Push)";
                default: return stage.ToString();
            }
        }

        public void RemoveAllBlips()
        {
            foreach (var b in _blips.Values)
            {
                // Blips already removed in-game are skipped, and the dictionary is cleared either
                // way. After this call RefreshBlip finds nothing until blips are created again.
                if (b.Exists()) b.Remove();
            }
            _blips.Clear();
        }

        void CreateBlip(TerritoryDefinition def)
        {
            // Size the blip roughly to the territory's own footprint (its farthest polygon vertex
            // from its authored center) instead of one fixed size.
            float radius = BoundingRadius(def);
            var blip = World.CreateBlip(def.Position, radius);
            blip.Name = def.Name;
            blip.IsShortRange = false;
            ApplyState(blip, def);
            _blips[def.Id] = blip;
        }

        public void RefreshAllBlips() { foreach (var id in _blips.Keys) RefreshBlip(id); }

        void RefreshBlip(string territoryId)
        {
            var def = _territories.GetDefinition(territoryId);
            // Quietly skips unknown territories and blips the game has already removed, rather
            // than recreating them.
            if (def == null || !_blips.TryGetValue(territoryId, out var blip) || !blip.Exists()) return;
            ApplyState(blip, def);
        }

        void ApplyState(Blip blip, TerritoryDefinition def)
        {
            var state = _territories.GetState(def.Id);
            // A null state here throws, so every definition needs a matching state.
            if (state.Status == TerritoryStatus.Franklin)
            {
                blip.Color = FranklinBlipColor;
                blip.IsFlashing = false;
                blip.Alpha = 160;
            }
            else if (state.Status == TerritoryStatus.Contested)
            {
                blip.Color = NearestBlipColor(def.Color);
                // Flashing only changes when an event triggers RefreshBlip, so if the encounter
                // state changes without an event, the blip keeps its old flashing state.
                blip.IsFlashing = _campaign.IsEncounterActive(def.Id);
                blip.Alpha = 200;
            }
            else
            {
                // Idle enemy ownership — quieter (dimmer alpha, no flashing), and the actual faction
                // color, so ownership is still readable overall.
                blip.Color = NearestBlipColor(def.Color);
                blip.IsFlashing = false;
                blip.Alpha = 130;
            }
        }

        static float BoundingRadius(TerritoryDefinition def)
        {
            // Starting at 40 sets a minimum blip radius of 40, even if every vertex is closer than
            // that.
            float farthest = 40f;
            foreach (var p in def.Polygon)
            {
                float dx = p.X - def.Position.X;
                float dy = p.Y - def.Position.Y;
                // The distance is 2D only, since polygon points have no Z.
                float len = (float)Math.Sqrt((dx * dx) + (dy * dy));
                if (len > farthest) farthest = len;
            }
            return farthest;
        }

        /// <summary>
        /// Blips only support a fixed, limited palette of colors. This picks whichever one is
        /// closest (in hue+lightness terms) to the given faction color. Public so other screens
        /// can reuse the exact same faction-color mapping.
        /// </summary>
        public static BlipColor NearestBlipColor(Color c)
        {
            float hue = c.GetHue(); // 0-360
            // This is the plain RGB average, not HSL lightness. For example, (46, 204, 113) gives
            // 363/765 = 0.47.
            float lightness = (c.R + c.G + c.B) / (3f * 255f);
            // The grey check runs before hue because near-grey colours have an unreliable hue. For
            // example, (60, 60, 60) gives 0.24 and is mapped to dark grey.
            bool isGreyish = Math.Abs(c.R - c.G) < 20 && Math.Abs(c.G - c.B) < 20;

            if (isGreyish) return lightness > 0.55f ? LightGreyBlipColor : DarkGreyBlipColor;
            // Red wraps around 0/360, so both ends of the hue circle count as red.
            if (hue < 20 || hue >= 340) return lightness > 0.45f ? BlipColor.Red : DarkRedBlipColor;
            if (hue < 45) return OrangeBlipColor;
            if (hue < 70) return YellowBlipColor; // yellowish
            if (hue < 160) return lightness > 0.45f ? BlipColor.Green : DarkGreenBlipColor;
            if (hue < 200) return LightBlueBlipColor; // cyan
            if (hue < 250) return lightness > 0.45f ? BlipColor.Blue : DarkBlueBlipColor;
            if (hue < 300) return PurpleBlipColor;
            return MagentaBlipColor; // magenta/violet
        }
    }
}
