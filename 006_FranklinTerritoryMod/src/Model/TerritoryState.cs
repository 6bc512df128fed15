using System;

namespace FranklinTerritoryMod.Model
{
    /// <summary>
    /// A territory's CURRENT ownership/campaign status for one save — deliberately kept as
    /// plain data (no references back into game APIs) so it can be saved/loaded between
    /// sessions without dragging the whole game object graph along.
    /// </summary>
    public sealed class TerritoryState
    {
        public string TerritoryId;
        public string OwnerFactionId;
        public TerritoryStatus Status;

        /// <summary>
        /// Captured is a valid value here too. The overlay and CanStartCampaign both treat it as
        /// neither active nor startable.
        /// </summary>
        public CampaignStage Campaign = CampaignStage.None;
        /// <summary>
        /// DateTime defaults to MinValue until a stage actually starts, so it means nothing while
        /// Campaign is None.
        /// </summary>
        public DateTime CampaignStageStarted;

        /// <summary>
        /// True once the current stage's encounter at this territory has been cleared this cycle.
        /// </summary>
        public bool CurrentStageEncounterCleared;

        /// <summary>
        /// True while this territory's campaign is paused, without losing any progress already made.
        /// </summary>
        public bool Paused;

        /// <summary>
        /// Hours the CURRENT campaign stage had already been running the moment pause began —
        /// banked here so the stage timer doesn't keep ticking across a pause window.
        /// </summary>
        public double PausedStageElapsedHours;

        /// <summary>
        /// Whether the CURRENT stage's encounter had already been cleared the moment pause began
        /// — banked alongside PausedStageElapsedHours.
        /// </summary>
        public bool PausedEncounterWasCleared;

        /// <summary>
        /// When a pending counterattack becomes eligible (null while none is pending).
        /// </summary>
        public DateTime? NextCounterattackEligible;

        /// <summary>
        /// Every campaign field starts empty: no stage, not paused, nothing banked, no
        /// counterattack pending.
        /// </summary>
        public TerritoryState(string territoryId, string ownerFactionId, TerritoryStatus status)
        {
            TerritoryId = territoryId;
            OwnerFactionId = ownerFactionId;
            Status = status;
        }
    }
}
