using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;
using FranklinTerritoryMod.Model;

namespace FranklinTerritoryMod
{
    /// <summary>
    /// Owns the CURRENT state of every territory. Deliberately holds no save/load, drawing, or
    /// mission code — purely "given what's happening in this save right now, what does the map
    /// say?" — so swapping out how/where territory state is persisted never requires changing
    /// how missions, encounters, or the map UI ask the same question.
    /// </summary>
    public sealed class TerritoryManager
    {
        readonly Dictionary<string, TerritoryDefinition> _definitions = new Dictionary<string, TerritoryDefinition>();
        readonly Dictionary<string, TerritoryState> _states = new Dictionary<string, TerritoryState>();
        readonly Dictionary<string, FactionDefinition> _factions = new Dictionary<string, FactionDefinition>();

        /// <summary>
        /// Factions are registered first, then home, then the list. If an ID is duplicated, the
        /// later entry overwrites the earlier definition and state without any error.
        /// </summary>
        public TerritoryManager()
        {
            foreach (var f in TerritoryDatabase.Factions) _factions[f.Id] = f;

            RegisterTerritory(TerritoryDatabase.FranklinHome, TerritoryStatus.Franklin);
            foreach (var def in TerritoryDatabase.Territories)
                RegisterTerritory(def, TerritoryStatus.Enemy);
        }

        /// <summary>
        /// Resets every territory back to its starting state — Franklin's home Strawberry turf under
        /// Franklin's control, EVERY other territory reverted to enemy control with no campaign in
        /// progress — so the in-memory map can't keep holding onto whatever was captured earlier in
        /// the same session.
        /// </summary>
        public void ResetAll()
        {
            // This rebuilds only the states. Definitions and factions from the constructor stay as
            // they are, so any territory registered some other way would keep its definition but
            // lose its state, and GetState would return null for it.
            _states.Clear();
            _states[TerritoryDatabase.FranklinHome.Id] = new TerritoryState(
                TerritoryDatabase.FranklinHome.Id, TerritoryDatabase.FranklinHome.FactionId, TerritoryStatus.Franklin);
            foreach (var def in TerritoryDatabase.Territories)
                _states[def.Id] = new TerritoryState(def.Id, def.FactionId, TerritoryStatus.Enemy);
        }

        void RegisterTerritory(TerritoryDefinition def, TerritoryStatus initialStatus)
        {
            _definitions[def.Id] = def;
            _states[def.Id] = new TerritoryState(def.Id, def.FactionId, initialStatus);
        }

        public IEnumerable<TerritoryDefinition> AllTerritories => _definitions.Values;

        public TerritoryDefinition GetDefinition(string id) =>
            _definitions.TryGetValue(id, out var d) ? d : null;

        public TerritoryState GetState(string id) =>
            _states.TryGetValue(id, out var s) ? s : null;

        public FactionDefinition GetFaction(string id) =>
            _factions.TryGetValue(id, out var f) ? f : null;

        /// <summary>
        /// This is lazy: the adjacency is read when the sequence is enumerated, not when
        /// GetAdjacent is called. An unknown id yields nothing rather than throwing.
        /// </summary>
        public IEnumerable<TerritoryDefinition> GetAdjacent(string id)
        {
            var def = GetDefinition(id);
            if (def == null) yield break;
            foreach (var adjId in def.AdjacentIds)
            {
                var adj = GetDefinition(adjId);
                if (adj != null) yield return adj;
            }
        }

        /// <summary>
        /// Returns the territory whose authored position is closest to the given world point —
        /// answers "what territory is this point in?" without needing a perfect rasterized
        /// outline of every polygon.
        /// </summary>
        public TerritoryDefinition GetNearest(Vector3 worldPos)
        {
            // This compares full 3D distance to Position, whose Z is always 30, so height above or
            // below that plane changes the result. It ignores the polygon and GroundLevelOnly. It
            // returns null only when no territories are registered.
            return _definitions.Values
                .OrderBy(d => (d.Position - worldPos).Length())
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns true only if the territory is eligible for campaigning right now — i.e., it
        /// exists, isn't Franklin's own turf (or already captured), has no campaign in progress,
        /// and actually borders at least one Franklin-controlled territory.
        /// </summary>
        public bool CanStartCampaign(string territoryId, out string reason)
        {
            // A null id throws from Dictionary.TryGetValue instead of reaching the "Unknown
            // territory." result.
            var def = GetDefinition(territoryId);
            var state = GetState(territoryId);
            if (def == null || state == null)
            {
                reason = "Unknown territory.";
                return false;
            }
            if (state.Status == TerritoryStatus.Franklin) { reason = "Already Franklin-controlled."; return false; }
            // A Captured stage is not None, so this also blocks a new campaign on a territory
            // whose stage stayed Captured.
            if (state.Campaign != CampaignStage.None) { reason = "Campaign already in progress."; return false; }

            // Only a neighbour that is currently Franklin-held counts; Contested neighbours don't.
            // Adjacent IDs with no state are skipped.
            bool borders = def.AdjacentIds.Select(GetState)
                .Any(s => s != null && s.Status == TerritoryStatus.Franklin);
            if (!borders) { reason = "Does not border Franklin-controlled territory."; return false; }

            reason = null;
            return true;
        }

        /// <summary>
        /// Home is always rejected here because its status starts as Franklin.
        /// </summary>
        public IEnumerable<TerritoryDefinition> GetEligibleForCampaign() =>
            _definitions.Values.Where(d => CanStartCampaign(d.Id, out _));

        public int CountByStatus(TerritoryStatus status) =>
            _states.Values.Count(s => s.Status == status);

        /// <summary>Turf Count denominator excludes Franklin's own safehouse territory.</summary>
        public int TotalCount => _definitions.Count - 1;
    }
}
