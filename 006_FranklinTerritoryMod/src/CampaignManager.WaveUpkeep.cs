using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using FranklinTerritoryMod.Model;

namespace FranklinTerritoryMod
{
    public sealed partial class CampaignManager
    {
        /// <summary>
        /// An empty or short-handed wave is retried every few seconds until it is staffed.
        /// </summary>
        private void RetryEmptyWave(TerritoryDefinition def, TerritoryState state)
        {
            // Cleared waves never respawn, so defeating a partial wave still counts as clearing
            // it.
            if (state.CurrentStageEncounterCleared)
            {
                return;
            }
            int spawned;
            int spawnCount = _encounterSpawnCount.TryGetValue(def.Id, out spawned) ? spawned : 0;
            int target;
            int targetCount = _encounterTargetCount.TryGetValue(def.Id, out target) ? target : 0;
            bool zeroSpawn = spawnCount == 0;
            // Partial wave: some defenders landed but fewer than the minimum, and none are down yet.
            List<EncounterPed> peds;
            // Retry while fewer than min(3, target) landed and none has fallen yet; once one is
            // down the short wave stands.
            bool partialWave = spawnCount > 0
                && spawnCount < Math.Min(MinWaveSize, targetCount)
                && _activeEncounterPeds.TryGetValue(def.Id, out peds)
                && peds.Count == spawnCount
                && peds.All(ep => !IsDown(ep.Ped));
            if (!zeroSpawn && !partialWave)
            {
                return;
            }
            DateTime next;
            if (_waveRetryAt.TryGetValue(def.Id, out next) && DateTime.Now < next)
            {
                return;
            }
            // The retry time is set before spawning so a failed spawn is not attempted again until
            // six seconds pass.
            _waveRetryAt[def.Id] = DateTime.Now.AddSeconds(WaveRetryDelaySeconds);
            // SpawnEncounter removes the partial wave first, then rebuilds it at full size.
            SpawnEncounter(def, StageIndexOf(state.Campaign));
        }

        /// <summary>
        /// Deletes fallen defenders once their cleanup delay has passed.
        /// </summary>
        private void ProcessCorpseCleanup()
        {
            if (_corpseCleanupAt.Count == 0)
            {
                return;
            }
            // A copy is iterated because entries are removed while looping.
            foreach (KeyValuePair<string, DateTime> pending in _corpseCleanupAt.ToList())
            {
                if (DateTime.Now < pending.Value)
                {
                    continue;
                }
                _corpseCleanupAt.Remove(pending.Key);
                // Only downed defenders are deleted, so any still standing stay tracked.
                RemoveFallenDefenders(pending.Key);
            }
        }
    }
}
