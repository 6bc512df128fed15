/*
 * Runs a three-day takeover of each block from a per-tick Update. For each territory with a live,
 * unpaused campaign, Update refreshes whether the wave is cleared, re-fires empty or short waves,
 * sends bystanders fleeing every six seconds, and advances the stage once the wave is down. Days
 * one and two also need 24 in-game hours before they advance; day three advances as soon as its
 * wave is cleared. SpawnEncounter first tears down the territory's previous wave, then either
 * defers the new one until the player is within range or spawns it and records it in per-territory
 * dictionaries keyed by territory id. Income, the capture payout and wanted-level suppression run
 * from the same tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using FranklinTerritoryMod.Model;

namespace FranklinTerritoryMod
{
    /// <summary>
    /// Three-day territory campaign. Owns faction relationships, the encounter
    /// ambush spawn, and cleanup of defenders when a day is survived or skipped.
    /// </summary>
    public sealed partial class CampaignManager
    {
        /// <summary>
        /// Source of territory definitions, per-territory state and factions; every lookup here
        /// goes through it by territory id.
        /// </summary>
        private readonly TerritoryManager _territories;
        /// <summary>
        /// Relationship group handle made in the constructor; each spawned defender is put in it,
        /// and the bystander sweep uses it to leave defenders alone.
        /// </summary>
        private readonly int _hostileGroup;

        public int HostileGroupId { get { return _hostileGroup; } }

        /// <summary>
        /// Radius around an encounter in which bystander peds are sent fleeing so they don't join the fight.
        /// Bystanders are any peds near the encounter that aren't hostile-group or player-group.
        /// </summary>
        private const float BystanderClearRadius = 60f;
        /// <summary>
        /// Per-defender chance that DefenderSpawnPosition skips the safe-coordinate search and goes
        /// straight to GroundSpawnPosition.
        /// </summary>
        private const double RooftopSpawnChance = 0.15;
        /// <summary>
        /// Largest distance a snapped spawn point may sit from its random guess before the attempt
        /// is rejected. It is measured flat in the ground-level search and in full 3D in the other
        /// spawn paths.
        /// </summary>
        private const float MaxSpawnRelocation = 40f;
        /// <summary>
        /// Capture payout is Income times this times the income multiplier; Income 500 at
        /// multiplier 1.0 pays 40,000.
        /// </summary>
        private const int CapturePayoutMultiplier = 80;
        /// <summary>
        /// Real seconds between a wave being cleared and its downed defenders being deleted.
        /// </summary>
        private const double CorpseCleanupDelaySeconds = 25d;
        /// <summary>
        /// Real seconds between re-attempts of an empty or short-handed wave, including a wave
        /// waiting for the player to arrive.
        /// </summary>
        private const double WaveRetryDelaySeconds = 6d;
        /// <summary>
        /// A candidate may sit up to this far below the ground height at its own X/Y and still
        /// count as above ground.
        /// </summary>
        private const float UndergroundTolerance = 1.5f;
        /// <summary>
        /// A ground-level spawn is rejected when its probed ground differs from the measured street
        /// height by more than this.
        /// </summary>
        private const float GroundLevelTolerance = 5f;
        /// <summary>
        /// Ground-height probes start this far above the point being tested, so a spot slightly
        /// under the surface still finds it.
        /// </summary>
        private const float GroundProbeLift = 4f;
        /// <summary>
        /// Attempts per pass of the ground-level search, which has two passes. In the first pass
        /// the radius grows from 11 toward 22 (attempt 23 gives 11 × 47/24 ≈ 21.5).
        /// </summary>
        private const int GroundLevelSpawnAttempts = 24;
        /// <summary>
        /// Length of the upward map raycast, started 1 unit above the spot, that marks a spot as
        /// covered.
        /// </summary>
        private const float OverheadProbeHeight = 25f;
        private const int StreetHeightSamples = 10;
        private const int StreetHeightMinSamples = 3;
        /// <summary>
        /// Street-height samples are guessed within this many units of the block on X and Y;
        /// snapped points farther than 50 units away are discarded.
        /// </summary>
        private const float StreetHeightSampleRadius = 25f;
        /// <summary>
        /// A sampled median more than this far from the definition's reference height is discarded
        /// in favour of the reference height.
        /// </summary>
        private const float StreetHeightSanity = 25f;
        private const float GroundLevelSpawnRadius = 11f;
        /// <summary>
        /// Normal dead-ped sweep radius in FreePedBudget; aggressive sweeps use 240.
        /// </summary>
        private const float CorpseSweepRadius = 120f;
        /// <summary>
        /// A wave that lands fewer defenders than this (or than its planned size, if smaller) is
        /// short-handed: it is retried, and a shortage of ped slots is reported.
        /// </summary>
        private const int MinWaveSize = 3;
        /// <summary>
        /// A wave fires only while the player is within this distance of the block; otherwise it is
        /// deferred.
        /// </summary>
        private const float WaveSpawnMaxDistance = 300f;

        /// <summary>
        /// Raised after the stage field already holds the new stage, including Captured.
        /// </summary>
        public event Action<TerritoryDefinition, CampaignStage> StageChanged;
        public event Action<TerritoryDefinition> Captured;
        /// <summary>
        /// Carries the stage index (1 to 3) and the number of defenders the wave actually landed.
        /// </summary>
        public event Action<TerritoryDefinition, int, int> EncounterCleared;

        /// <summary>
        /// Raised when territory work needs the ped-slot budget swept -- a wave went unstaffed or
        /// the game is short on ped slots.
        /// </summary>
        public event Action PedBudgetNeeded;

        /// <summary>A territory campaign was paused or resumed.</summary>
        public event Action<TerritoryDefinition> PausedStateChanged;

        // Active encounter peds keyed by territory id.
        private readonly Dictionary<string, List<EncounterPed>> _activeEncounterPeds =
            new Dictionary<string, List<EncounterPed>>();
        /// <summary>
        /// Wall-clock time of each territory's last staffed spawn. ApplyPoliceSuppression reads it,
        /// and CleanupEncounter drops the entry.
        /// </summary>
        private readonly Dictionary<string, DateTime> _encounterStartedReal =
            new Dictionary<string, DateTime>();
        /// <summary>
        /// Defenders actually created by the last spawn. It is 0 for a deferred or unstaffed wave,
        /// and that 0 is what makes RetryEmptyWave re-fire the wave.
        /// </summary>
        private readonly Dictionary<string, int> _encounterSpawnCount =
            new Dictionary<string, int>();
        /// <summary>
        /// Planned wave size (DefenderCount + 3 × stage), kept so a short-handed wave can be
        /// measured against it.
        /// </summary>
        private readonly Dictionary<string, int> _encounterTargetCount =
            new Dictionary<string, int>();
        /// <summary>
        /// Per-territory time after which ProcessCorpseCleanup deletes the downed defenders; it is
        /// set when a wave is cleared.
        /// </summary>
        private readonly Dictionary<string, DateTime> _corpseCleanupAt =
            new Dictionary<string, DateTime>();
        /// <summary>
        /// Earliest time RetryEmptyWave may try the territory's wave again.
        /// </summary>
        private readonly Dictionary<string, DateTime> _waveRetryAt =
            new Dictionary<string, DateTime>();
        // Measured local street level per territory, cached once sampled.
        private readonly Dictionary<string, float> _measuredStreetZ =
            new Dictionary<string, float>();
        // Encounters too far from the player wait for him to arrive before firing their wave.
        private readonly HashSet<string> _awaitingArrival = new HashSet<string>();
        /// <summary>
        /// Shared by spawn offsets and the per-defender choice of spawn path.
        /// </summary>
        private readonly Random _rng = new Random();
        /// <summary>
        /// MinValue makes the first Update run a bystander sweep at once.
        /// </summary>
        private DateTime _nextBystanderSweep = DateTime.MinValue;
        /// <summary>
        /// In-game date of the next income payout; MinValue means the clock has not been started
        /// yet.
        /// </summary>
        private DateTime _nextIncomeAt = DateTime.MinValue;

        /// <summary>
        /// One defender and its map blip; Blip is null when enemy blips are off or once the ped is
        /// down.
        /// </summary>
        private sealed class EncounterPed
        {
            public Ped Ped;
            public Blip Blip;
        }

        /// <summary>
        /// Must run with the player ped present, since its relationship group is read here.
        /// </summary>
        public CampaignManager(TerritoryManager territories)
        {
            _territories = territories;

            Ped p = Game.Player.Character;
            _hostileGroup = World.AddRelationshipGroup("franklin_mod_hostiles");
            // Hate is set in both directions so defenders and the player's group fight each other
            // regardless of which side starts.
            World.SetRelationshipBetweenGroups(Relationship.Hate, _hostileGroup, p.RelationshipGroup);
            World.SetRelationshipBetweenGroups(Relationship.Hate, p.RelationshipGroup, _hostileGroup);
        }

        /// <summary>
        /// Starts the campaign for a block. Sets it contested and day 1 of pressure, and marks a
        /// waypoint on it. Returns false if the campaign can't start.
        /// </summary>
        public bool StartCampaign(string territoryId)
        {
            string reason;
            // Any territory the TerritoryManager refuses is left untouched.
            if (!_territories.CanStartCampaign(territoryId, out reason))
            {
                return false;
            }

            TerritoryDefinition def = _territories.GetDefinition(territoryId);
            TerritoryState state = _territories.GetState(territoryId);

            state.Status = TerritoryStatus.Contested;
            state.Campaign = CampaignStage.Day1Pressure;
            state.CampaignStageStarted = World.CurrentDate;
            state.CurrentStageEncounterCleared = false;
            // Day one's wave is spawned before StageChanged fires, so listeners already see the
            // new encounter.
            SpawnEncounter(def, 1);

            if (StageChanged != null)
            {
                StageChanged(def, state.Campaign);
            }
            // Sets a map waypoint on the block's X/Y.
            Function.Call(Hash.SET_NEW_WAYPOINT, def.Position.X, def.Position.Y);

            return true;
        }

        /// <summary>
        /// Pauses an active territory takeover -- used when another mission system takes over the
        /// area. Suspends the 24h clock and clears spawned encounter peds; keeps the campaign stage
        /// so it can resume where it left off. Returns false if there's no active campaign to pause.
        /// </summary>
        public bool PauseCampaign(string territoryId)
        {
            TerritoryDefinition def = _territories.GetDefinition(territoryId);
            TerritoryState state = def != null ? _territories.GetState(territoryId) : null;
            if (def == null || state == null)
            {
                return false;
            }
            if (state.Campaign == CampaignStage.None || state.Campaign == CampaignStage.Captured || state.Paused)
            {
                return false;
            }

            // Elapsed in-game hours are saved so the stage clock can be re-anchored on resume
            // instead of running on while paused.
            state.PausedStageElapsedHours = (World.CurrentDate - state.CampaignStageStarted).TotalHours;
            state.PausedEncounterWasCleared = state.CurrentStageEncounterCleared;
            state.Paused = true;
            // Removes defenders and blips but keeps the spawn count, so the stage itself is
            // preserved.
            CleanupEncounter(def.Id);
            if (PausedStateChanged != null)
            {
                PausedStateChanged(def);
            }
            return true;
        }

        /// <summary>
        /// Resumes a paused takeover. Re-anchors the 24h clock to the player's own elapsed time in the
        /// stage and (re)spawns the encounter if it hadn't been cleared. No-op if not paused.
        /// </summary>
        public bool ResumeCampaign(string territoryId)
        {
            TerritoryDefinition def = _territories.GetDefinition(territoryId);
            TerritoryState state = def != null ? _territories.GetState(territoryId) : null;
            if (def == null || state == null || !state.Paused)
            {
                return false;
            }

            state.Paused = false;
            // Puts the stage start in the past by the saved hours; a pause after 10 hours leaves
            // 14 more in-game hours before the 24-hour check passes.
            state.CampaignStageStarted = World.CurrentDate.AddHours(-state.PausedStageElapsedHours);
            if (!state.PausedEncounterWasCleared)
            {
                // An uncleared wave is spawned again from scratch at the current stage's size.
                SpawnEncounter(def, StageIndexOf(state.Campaign));
            }
            if (PausedStateChanged != null)
            {
                PausedStateChanged(def);
            }
            return true;
        }

        /// <summary>True if the territory has an encounter defenders of which the player still needs to clear.</summary>
        public bool IsEncounterActive(string territoryId)
        {
            TerritoryState state = _territories.GetState(territoryId);
            if (state == null || state.Paused || state.Campaign == CampaignStage.None || state.Campaign == CampaignStage.Captured)
            {
                return false;
            }
            return !state.CurrentStageEncounterCleared;
        }

        /// <summary>
        /// Maps a stage to the 1-to-3 index used for wave size, accuracy and messages; None and
        /// Captured fall back to 1.
        /// </summary>
        private static int StageIndexOf(CampaignStage stage)
        {
            switch (stage)
            {
                case CampaignStage.Day1Pressure: return 1;
                case CampaignStage.Day2Escalation: return 2;
                case CampaignStage.Day3FinalPush: return 3;
                default: return 1;
            }
        }

        /// <summary>Frame tick: stage advance, bystander sweep near active encounters, police suppression, income, corpse cleanup.</summary>
        public void Update()
        {
            // Computed once per tick so every territory shares the same six-second sweep window.
            bool sweepDue = DateTime.Now >= _nextBystanderSweep;
            if (sweepDue)
            {
                _nextBystanderSweep = DateTime.Now.AddSeconds(6);
            }

            // Iterates over a snapshot of the territory collection.
            foreach (TerritoryDefinition def in _territories.AllTerritories.ToList())
            {
                TerritoryState state = _territories.GetState(def.Id);
                if (state == null || state.Campaign == CampaignStage.None || state.Campaign == CampaignStage.Captured)
                {
                    continue;
                }
                if (state.Paused)
                {
                    continue;
                }

                // Runs before RetryEmptyWave so a wave that has just been cleared is flagged first
                // and is not re-spawned.
                UpdateEncounterClearedFlag(def, state);
                RetryEmptyWave(def, state);

                if (sweepDue && IsEncounterActive(def.Id))
                {
                    ClearBystandersFromCombat(def.Position);
                }

                // Day three captures as soon as its wave is down, without waiting out 24 hours.
                if (state.Campaign == CampaignStage.Day3FinalPush && state.CurrentStageEncounterCleared)
                {
                    AdvanceStage(def, state);
                }
                else if ((World.CurrentDate - state.CampaignStageStarted).TotalHours >= 24 && state.CurrentStageEncounterCleared)
                {
                    AdvanceStage(def, state);
                }
            }

            ApplyPoliceSuppression();
            PayTerritoryIncome();
            ProcessCorpseCleanup();
        }

        // Every 24 in-game hours, every block Franklin holds pays its income.
        private void PayTerritoryIncome()
        {
            if (!FranklinModSettings.TurfIncomeEnabled)
            {
                return;
            }
            // The first call only starts the clock, so the first payout comes 24 in-game hours
            // after the first tick with income enabled.
            if (_nextIncomeAt == System.DateTime.MinValue)
            {
                // First run: set the clock, don't pay.
                _nextIncomeAt = World.CurrentDate.AddHours(24);
                return;
            }
            if (World.CurrentDate < _nextIncomeAt)
            {
                return;
            }
            // The next payout is timed from now, not from the missed due time, so a long skip pays
            // once rather than several times.
            _nextIncomeAt = World.CurrentDate.AddHours(24);

            int total = 0;
            int held = 0;
            foreach (TerritoryDefinition def in _territories.AllTerritories)
            {
                // The franklin_home block never pays income.
                if (def.Id == "franklin_home")
                {
                    continue;
                }
                TerritoryState state = _territories.GetState(def.Id);
                if (state == null || state.Status != TerritoryStatus.Franklin)
                {
                    continue;
                }
                total += def.Income;
                held++;
            }
            if (total <= 0)
            {
                return;
            }
            // The multiplier is applied to the summed income and truncated to int; blocks
            // totalling 300 at 1.5 pay 450.
            total = (int)(total * FranklinModSettings.IncomeMultiplier);
            Game.Player.Money += total;
            UI.Notify("~g~Turf income~s~: $" + total.ToString("N0") + " from " + held + " block" + (held == 1 ? "" : "s") + ".");
        }

        /// <summary>
        /// Each branch resets the cleared flag and the stage clock before spawning, so the new
        /// stage needs its own clear and its own 24 hours.
        /// </summary>
        private void AdvanceStage(TerritoryDefinition def, TerritoryState state)
        {
            switch (state.Campaign)
            {
                case CampaignStage.Day1Pressure:
                    state.Campaign = CampaignStage.Day2Escalation;
                    state.CampaignStageStarted = World.CurrentDate;
                    state.CurrentStageEncounterCleared = false;
                    SpawnEncounter(def, 2);
                    if (StageChanged != null) StageChanged(def, state.Campaign);
                    break;

                case CampaignStage.Day2Escalation:
                    state.Campaign = CampaignStage.Day3FinalPush;
                    state.CampaignStageStarted = World.CurrentDate;
                    state.CurrentStageEncounterCleared = false;
                    SpawnEncounter(def, 3);
                    if (StageChanged != null) StageChanged(def, state.Campaign);
                    break;

                case CampaignStage.Day3FinalPush:
                    state.Campaign = CampaignStage.Captured;
                    state.Status = TerritoryStatus.Franklin;
                    state.OwnerFactionId = "franklin";
                    // Removes any defenders or corpses still tracked for the block once it is
                    // captured.
                    CleanupEncounter(def.Id);
                    if (FranklinModSettings.TurfIncomeEnabled && def.Income > 0)
                    {
                        int payout = (int)(def.Income * CapturePayoutMultiplier * FranklinModSettings.IncomeMultiplier);
                        Game.Player.Money += payout;
                        UI.Notify("~g~Takeover payout~s~: $" + payout.ToString("N0") + " from " + def.Name + ".");
                    }
                    if (StageChanged != null) StageChanged(def, state.Campaign);
                    if (Captured != null) Captured(def);
                    break;
            }
        }

        /// <summary>Debug tool: forces an active territory stage to complete and advances by one day.</summary>
        public bool SkipDay(string territoryId)
        {
            TerritoryDefinition def = _territories.GetDefinition(territoryId);
            TerritoryState state = def != null ? _territories.GetState(territoryId) : null;
            if (def == null || state == null)
            {
                return false;
            }
            if (state.Campaign == CampaignStage.None || state.Campaign == CampaignStage.Captured || state.Paused)
            {
                return false;
            }

            // Standing defenders are removed and the stage is marked cleared, the same state a
            // normal clear leaves, before advancing.
            if (!state.CurrentStageEncounterCleared)
            {
                CleanupEncounter(def.Id);
                state.CurrentStageEncounterCleared = true;
            }
            AdvanceStage(def, state);
            return true;
        }

        #region Police suppression

        private void ApplyPoliceSuppression()
        {
            if (!FranklinModSettings.SuppressPoliceDuringConquest)
            {
                return;
            }

            // The dictionary only holds encounters that spawned defenders and were not cleaned up
            // since.
            if (_encounterStartedReal.Count == 0)
            {
                return;
            }

            // Suppress while any active encounter is recent (< 2 minutes since first spawn).
            bool recent = _encounterStartedReal.Values.Any(
                started => (DateTime.Now - started).TotalSeconds < FranklinModSettings.PoliceSuppressionSeconds);
            if (recent)
            {
                // Resetting the wanted level every tick holds it at zero for the whole suppression
                // window.
                Game.Player.WantedLevel = 0;
            }
        }
        #endregion

        public int GetActiveDefenderCount(string territoryId)
        {
            List<EncounterPed> list;
            if (!_activeEncounterPeds.TryGetValue(territoryId, out list)) return 0;
            // Counts defenders that are still up; downed entries kept for corpse cleanup are
            // excluded.
            return list.Count(ep => !IsDown(ep.Ped));
        }

        private static bool IsDown(Ped ped)
        {
            // Treats injured as down; defenders are set to die when injured, so the two states
            // line up.
            return ped == null || !ped.Exists() || ped.IsDead || ped.IsInjured;
        }

        private void UpdateEncounterClearedFlag(TerritoryDefinition def, TerritoryState state)
        {
            List<EncounterPed> list;
            if (!_activeEncounterPeds.TryGetValue(def.Id, out list))
            {
                return;
            }

            // Entries whose ped no longer exists are dropped, so a list emptied this way counts as
            // all down.
            list.RemoveAll(ep => ep.Ped == null || !ep.Ped.Exists());

            foreach (EncounterPed ep in list)
            {
                // Blips are removed from downed defenders at once, while their bodies stay until
                // corpse cleanup.
                if (IsDown(ep.Ped) && ep.Blip != null && ep.Blip.Exists())
                {
                    ep.Blip.Remove();
                    ep.Blip = null;
                }
            }

            // Cleared once the wave spawned with living members and is now fully down.
            int spawned;
            int spawnCount = _encounterSpawnCount.TryGetValue(def.Id, out spawned) ? spawned : 0;
            // Requiring spawnCount > 0 stops an unstaffed or deferred wave, whose list is empty, from
            // counting as cleared.
            bool allDown = !state.CurrentStageEncounterCleared
                && spawnCount > 0
                && (list.Count == 0 || list.All(ep => IsDown(ep.Ped)));
            if (allDown)
            {
                state.CurrentStageEncounterCleared = true;
                if (EncounterCleared != null)
                    EncounterCleared(def, StageIndexOf(state.Campaign), spawnCount);
                // Schedules deletion of the downed defenders CorpseCleanupDelaySeconds later.
                _corpseCleanupAt[def.Id] = DateTime.Now.AddSeconds(CorpseCleanupDelaySeconds);
            }
        }

        private void SpawnEncounter(TerritoryDefinition def, int stageIndex)
        {
            // Any previous wave of this territory is deleted first, along with its start time,
            // target count and pending corpse cleanup.
            CleanupEncounter(def.Id);

            FactionDefinition faction = _territories.GetFaction(def.FactionId);
            // Falls back to a fixed model name when the faction or its model is missing.
            string pedModel = faction?.PedModel ?? "g_m_y_famfor_01";

            GTA.Model pedModelLoaded = new GTA.Model(pedModel);
            // Requests the model with a 1,000 ms timeout; if it still isn't loaded, the wave is
            // abandoned with a notice and no counts are recorded.
            pedModelLoaded.Request(1000);
            if (!pedModelLoaded.IsLoaded)
            {
                UI.Notify("~r~Territory encounter: couldn't load ped model '" + pedModel + "' for " + def.Name + ".");
                return;
            }

            // Each stage adds three defenders: DefenderCount 4 gives 7, 10 and 13 on days one to
            // three.
            int defenderCount = def.DefenderCount + (stageIndex * 3);
            var spawnedPeds = new List<EncounterPed>(defenderCount);

            Ped player = Game.Player.Character;
            // With no player ped the distance is treated as infinite, so the wave is deferred.
            float playerDist = (player != null && player.Exists())
                ? (player.Position - def.Position).Length()
                : float.MaxValue;
            if (playerDist > WaveSpawnMaxDistance)
            {
                // A deferred wave records an empty list and a spawn count of 0 so RetryEmptyWave
                // keeps re-trying until the player is within range.
                _activeEncounterPeds[def.Id] = spawnedPeds;
                _encounterSpawnCount[def.Id] = 0;
                _encounterTargetCount[def.Id] = defenderCount;
                // HashSet.Add is true only the first time, so the waiting notice shows once per
                // wait and not on every retry.
                if (_awaitingArrival.Add(def.Id))
                {
                    UI.Notify("~o~" + def.Name + "~s~: the " + (faction?.Name ?? "gang") + " are waiting for you -- head over and they'll show themselves.");
                }
                pedModelLoaded.MarkAsNoLongerNeeded();
                return;
            }
            _awaitingArrival.Remove(def.Id);

            // Free the ped-slot budget before spawning -- corpses from earlier waves fill it.
            FreePedBudget(def.Position);

            // Counts of defenders lost to no usable position and to the ped-slot limit; they
            // decide which failure message is shown.
            int offRoad = 0;
            int outOfSlots = 0;
            bool reclaimedOnce = false;

            for (int i = 0; i < defenderCount; i++)
            {
                bool offsetPlaced;
                // Ground-level territories use the measured street-height search; others try a
                // point up to 15 units off the block on X and Y.
                Vector3 defenderPos = def.GroundLevelOnly
                    ? GroundLevelSpawnPosition(def, out offsetPlaced)
                    : DefenderSpawnPosition(def.Position + RandomSpawnOffset(15f), out offsetPlaced);
                if (!offsetPlaced)
                {
                    offRoad++;
                    continue;
                }

                Ped ped = World.CreatePed(pedModelLoaded, defenderPos);

                // Ped-slot budget full -- reclaim once more and retry rather than killing the wave.
                if (ped == null && !reclaimedOnce)
                {
                    // Only one aggressive reclaim is done per wave, so a full budget cannot
                    // trigger a sweep for every defender.
                    reclaimedOnce = true;
                    FreePedBudget(def.Position, aggressive: true);
                    ped = World.CreatePed(pedModelLoaded, defenderPos);
                }

                if (ped == null)
                {
                    outOfSlots++;
                    continue;
                }

                ped.Weapons.Give(WeaponHash.Pistol, 250, true, true);
                // Waves with difficulty 6 or more also carry a MicroSMG.
                if (def.WaveDifficulty >= 6)
                    ped.Weapons.Give(WeaponHash.MicroSMG, 250, false, true);
                // Accuracy is 30 + 5 × difficulty + 5 × stage, capped at 90; difficulty 6 on day 3
                // gives 75, and difficulty 10 on day 3 would give 95, so it is capped at 90.
                ped.Accuracy = Math.Min(90, 30 + def.WaveDifficulty * 5 + (stageIndex * 5));
                ped.RelationshipGroup = _hostileGroup;
                Function.Call(
                    Hash.SET_PED_DIES_WHEN_INJURED,
                    ped.Handle,
                    true
                );
                // Each defender is tasked to fight the player ped directly.
                ped.Task.FightAgainst(player);

                Blip blip = null;
                if (FranklinModSettings.ShowEnemyBlips)
                {
                    blip = ped.AddBlip();
                    // Blip colour is the nearest blip colour to the territory's colour.
                    blip.Color = TerritoryOverlay.NearestBlipColor(def.Color);
                    blip.Scale = 0.7f;
                    blip.IsShortRange = true;
                }

                spawnedPeds.Add(new EncounterPed { Ped = ped, Blip = blip });
            }

            pedModelLoaded.MarkAsNoLongerNeeded();
            _activeEncounterPeds[def.Id] = spawnedPeds;
            // Starts the police suppression window for this wave.
            _encounterStartedReal[def.Id] = DateTime.Now;
            _encounterSpawnCount[def.Id] = spawnedPeds.Count;
            _encounterTargetCount[def.Id] = defenderCount;

            ClearBystandersFromCombat(def.Position);
            if (spawnedPeds.Count == 0)
            {
                // The message names whichever failure was more common; 4 slot failures against 2
                // positioning failures report the ped-slot shortage.
                UI.Notify(outOfSlots > offRoad
                    ? "~o~" + def.Name + ": the game is out of ped slots~s~ ("
                      + World.GetAllPeds().Length + " peds loaded) -- clearing space, trying again shortly."
                    : "~o~No room to land defenders in " + def.Name + " right now~s~ -- trying again shortly.");
                return;
            }
            // The short-handed warning only appears when slot failures played a part; 2 landed of
            // a planned 10 (minimum 3) with slot failures triggers it.
            if (spawnedPeds.Count < Math.Min(MinWaveSize, defenderCount) && outOfSlots > 0)
            {
                UI.Notify("~o~" + def.Name + ": only " + spawnedPeds.Count + " of " + defenderCount
                    + " defenders could spawn~s~ -- the game is short on ped slots.");
            }

            UI.Notify("~o~Territory Alert~s~: " + def.Name + " -- Day " + stageIndex + " of 3. " + spawnedPeds.Count + " defenders inbound.");
        }

        /// <summary>
        /// GTA V auto-recruits nearby gang members into combat when any participant of a fight is a gang member.
        /// This sweep finds non-hostile, non-player peds within BystanderClearRadius of an active encounter
        /// and flees them, so the encounter square stays exclusively hostile-vs-Franklin.
        /// </summary>
        private void ClearBystandersFromCombat(Vector3 center)
        {
            Ped player = Game.Player.Character;
            // Runs at spawn time and every six seconds while an encounter is active.
            foreach (Ped nearby in World.GetNearbyPeds(center, BystanderClearRadius))
            {
                if (nearby == null || !nearby.Exists() || nearby.IsDead)
                {
                    continue;
                }
                if (nearby.IsPlayer)
                {
                    continue;
                }
                // Peds in the defenders' group or in the player's group are left in place.
                if (nearby.RelationshipGroup == _hostileGroup)
                {
                    continue;
                }
                if (nearby.RelationshipGroup == player.RelationshipGroup)
                {
                    continue;
                }
                // Each bystander flees from the encounter centre for 15,000 ms.
                nearby.Task.FleeFrom(center, 15000);
            }
        }

        /// <summary>
        /// Returns an X/Y offset drawn uniformly from the square of half-width radius, with Z left
        /// at 0; NextDouble 0.75 at radius 15 gives +7.5.
        /// </summary>
        private Vector3 RandomSpawnOffset(float radius = 15f)
        {
            return new Vector3(
                (float)(_rng.NextDouble() * radius * 2 - radius),
                (float)(_rng.NextDouble() * radius * 2 - radius),
                0f);
        }
    }
}
