using System.Drawing;
using System.Linq;
using FranklinTerritoryMod.Model;

namespace FranklinTerritoryMod
{
    /// <summary>
    /// Ends the conquest: once every block but Franklin's home flies his colors, shows the grand
    /// banner, rated by the crew lost on the way. It shows once per conquest; the flag is saved with
    /// the rest of the progress and cleared when the conquest restarts.
    /// </summary>
    public sealed class RewardManager
    {
        // Ranked by crew lost: none is S, up to 2 is A, up to 5 is B, more is C.
        private static readonly string[] Ratings = { "S RANKING", "A RANKING", "B RANKING", "C RANKING" };
        private static readonly Color[] RatingColors =
        {
            Color.FromArgb(255, 212, 175, 55), Color.FromArgb(255, 90, 200, 110),
            Color.FromArgb(255, 80, 150, 235), Color.FromArgb(255, 165, 165, 165)
        };

        private readonly TerritoryManager _territories;
        private readonly RecruitmentManager _recruitment;
        private readonly MissionCompleteBanner _banner;

        /// <summary>True once the conquest-finish banner has been shown for this conquest.</summary>
        public bool ConquestComplete { get; set; }

        public RewardManager(TerritoryManager territories, RecruitmentManager recruitment, MissionCompleteBanner banner)
        {
            _territories = territories;
            _recruitment = recruitment;
            _banner = banner;
        }

        /// <summary>
        /// Also ends a conquest finished without a capture this session, e.g. by a save override.
        /// </summary>
        public void Update() => CheckConquest(null);

        public void ResetCompletion() => ConquestComplete = false;

        public void OnTerritoryCaptured(TerritoryDefinition def) => CheckConquest(def);

        private void CheckConquest(TerritoryDefinition lastCaptured)
        {
            if (ConquestComplete) return;
            if (_territories.AllTerritories.Any(d => d.Id != "franklin_home"
                    && _territories.GetState(d.Id).Status != TerritoryStatus.Franklin)) return;
            ConquestComplete = true;
            int lost = _recruitment.CrewLost;
            int tier = lost == 0 ? 0 : lost <= 2 ? 1 : lost <= 5 ? 2 : 3;
            _banner.ShowGrand("SOUTH CENTRAL CONQUERED", Ratings[tier], RatingColors[tier],
                $"All {_territories.TotalCount} blocks fly Franklin's colors.",
                lastCaptured != null ? "Last to fall: " + lastCaptured.Name + "." : "",
                $"Crew lost on the way: {lost}");
        }
    }
}
