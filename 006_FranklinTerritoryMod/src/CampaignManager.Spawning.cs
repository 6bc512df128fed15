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
        /// Spawns are lifted one unit above the found ground so peds do not start clipped into it.
        /// </summary>
        private static readonly Vector3 SpawnLift = new Vector3(0f, 0f, 1.0f);

        /// <summary>
        /// Frees ped slots around the player and reports how many were reclaimed.
        /// </summary>
        public void ClearModMemory(out string message)
        {
            // The count covers all loaded peds, so game-spawned deletions also add to the cleared
            // number.
            int before = World.GetAllPeds().Length;
            Ped player = Game.Player.Character;
            // Without a player ped the sweep centres on the map origin.
            Vector3 around = (player != null && player.Exists()) ? player.Position : Vector3.Zero;
            FreePedBudget(around, aggressive: true);
            int after = World.GetAllPeds().Length;
            int cleared = before - after;
            message = cleared > 0
                ? "~g~Cleared " + cleared + " ped slot" + (cleared == 1 ? "" : "s") + "~s~ -- " + after + " peds loaded now."
                : "~y~Nothing to clear~s~ -- " + after + " peds loaded. If waves are still empty, the crowd is the game's own, not the mod's.";
        }

        /// <summary>
        /// Frees ped slots: deletes fallen defenders, asks the owner to sweep the budget, and deletes
        /// dead peds around the given point (a wider radius when aggressive).</summary>
        private void FreePedBudget(Vector3 around, bool aggressive = false)
        {
            // Fallen defenders release their peds NOW -- corpses are what crush the budget.
            foreach (string id in _activeEncounterPeds.Keys.ToList())
            {
                RemoveFallenDefenders(id);
            }
            if (PedBudgetNeeded != null)
            {
                // Other subscribers release their own ped slots before the dead-ped sweep runs.
                PedBudgetNeeded();
            }

            Ped player = Game.Player.Character;
            float sweep = aggressive ? 240f : CorpseSweepRadius;
            foreach (Ped nearby in World.GetNearbyPeds(around, sweep))
            {
                if (nearby == null || !nearby.Exists())
                {
                    continue;
                }
                if (player != null && nearby.Handle == player.Handle)
                {
                    continue;
                }
                // Only dead peds are deleted here; injured or living peds nearby are left in
                // place.
                if (!nearby.IsDead)
                {
                    continue;
                }
                nearby.Delete();
            }
        }

        /// <summary>
        /// Deletes every downed defender of a territory along with its blip.
        /// </summary>
        private void RemoveFallenDefenders(string territoryId)
        {
            List<EncounterPed> list;
            if (!_activeEncounterPeds.TryGetValue(territoryId, out list))
            {
                return;
            }
            // Iterating a copy lets entries be removed from the live list during the loop.
            foreach (EncounterPed ep in list.ToList())
            {
                if (ep.Ped == null || !ep.Ped.Exists())
                {
                    list.Remove(ep);
                    continue;
                }
                if (!IsDown(ep.Ped))
                {
                    continue;
                }
                if (ep.Blip != null && ep.Blip.Exists())
                    ep.Blip.Remove();
                ep.Ped.Delete();
                list.Remove(ep);
            }
        }

        /// <summary>
        /// Removes every encounter's peds and blips and resets the wave bookkeeping.
        /// </summary>
        public void CleanupAllEncounters()
        {
            foreach (string id in _activeEncounterPeds.Keys.ToList())
            {
                CleanupEncounter(id);
            }
            // Spawn counts and retry timers outlive CleanupEncounter, so only a full cleanup
            // resets them.
            _encounterSpawnCount.Clear();
            _encounterTargetCount.Clear();
            _awaitingArrival.Clear();
            _waveRetryAt.Clear();
        }

        private void CleanupEncounter(string territoryId)
        {
            // Pending corpse cleanup is cancelled because the peds are deleted right here.
            _corpseCleanupAt.Remove(territoryId);

            List<EncounterPed> peds;
            if (!_activeEncounterPeds.TryGetValue(territoryId, out peds))
            {
                return;
            }

            foreach (EncounterPed ep in peds)
            {
                if (ep.Blip != null && ep.Blip.Exists()) ep.Blip.Remove();
                if (ep.Ped == null || !ep.Ped.Exists()) continue;
                ep.Ped.Delete();
            }

            _activeEncounterPeds.Remove(territoryId);
            _encounterStartedReal.Remove(territoryId);
            // Spawn count is kept, so a cleared wave still reads as staffed until the next spawn
            // overwrites it.
            _encounterTargetCount.Remove(territoryId);
        }


        /// <summary>
        /// Street-level spawn spot near the block: random points are snapped to sidewalk, safe or street
        /// positions at the measured street height, rejecting interiors and covered spots.
        /// </summary>
        private Vector3 GroundLevelSpawnPosition(TerritoryDefinition def, out bool placed)
        {
            float streetZ = StreetHeightFor(def);
            for (int attempt = 0; attempt < GroundLevelSpawnAttempts; attempt++)
            {
                // Search radius widens slightly on each attempt to reach open street from a tight
                // block.
                float radius = GroundLevelSpawnRadius * (1f + attempt / (float)GroundLevelSpawnAttempts);
                Vector3 guess = def.Position + RandomSpawnOffset(radius);
                guess.Z = streetZ;
                Vector3 onRoad;
                // Attempts rotate through sidewalk, safe ped spot and street node to avoid
                // depending on one kind of node.
                switch (attempt % 3)
                {
                    case 0:
                        onRoad = World.GetNextPositionOnSidewalk(guess);
                        break;
                    case 1:
                        onRoad = World.GetSafeCoordForPed(guess, false);
                        break;
                    default:
                        onRoad = World.GetNextPositionOnStreet(guess, false);
                        break;
                }
                // Zero is the not-found result, and a far relocation would move the defender out
                // of the block.
                if (onRoad == Vector3.Zero || FlatDistance(onRoad, guess) > MaxSpawnRelocation
                    || IsInsideInterior(onRoad))
                {
                    continue;
                }

                // The ground probe starts 4 units above street height so a nearby upper deck is
                // not found first.
                float exactGround = World.GetGroundHeight(new Vector3(onRoad.X, onRoad.Y, streetZ + GroundProbeLift));
                if (exactGround == 0f || Math.Abs(exactGround - streetZ) > GroundLevelTolerance)
                {
                    continue; // bridge, roof, parking deck, isolated grade, or another neighborhood level.
                }
                Vector3 street = new Vector3(onRoad.X, onRoad.Y, exactGround);
                if (IsInsideInterior(street) || HasCoverOverhead(street))
                {
                    continue; // indoors or under a deck.
                }

                placed = true;
                return street + SpawnLift;
            }

            // Fallback pass: street nodes only, without the street-height check, but still
            // rejecting covered spots.
            for (int attempt = 0; attempt < GroundLevelSpawnAttempts; attempt++)
            {
                Vector3 guess = def.Position + RandomSpawnOffset(22f);
                guess.Z = streetZ;
                Vector3 road = World.GetNextPositionOnStreet(guess, false);
                if (road == Vector3.Zero || FlatDistance(road, guess) > MaxSpawnRelocation)
                {
                    continue;
                }
                float exactGround = World.GetGroundHeight(new Vector3(road.X, road.Y, road.Z + GroundProbeLift));
                // When no ground is found the street node's own height is used.
                Vector3 onGround = new Vector3(road.X, road.Y, exactGround == 0f ? road.Z : exactGround);
                if (HasCoverOverhead(onGround))
                {
                    continue;
                }
                placed = true;
                return onGround + SpawnLift;
            }

            placed = false;
            // placed = false tells the caller to skip this defender; the returned position is not
            // used.
            return def.Position;
        }

        /// <summary>
        /// Measured once per territory from local street samples: the median rejects outliers, and the
        /// definition's reference height is used when samples are too few or the median disagrees badly.
        /// </summary>
        public float StreetHeightFor(TerritoryDefinition def)
        {
            float measured;
            // Only an accepted median is cached; a fallback to the reference height is measured
            // again next call.
            if (_measuredStreetZ.TryGetValue(def.Id, out measured))
            {
                return measured;
            }
            var samples = new List<float>();
            for (int attempt = 0; attempt < StreetHeightSamples; attempt++)
            {
                Vector3 guess = def.Position + RandomSpawnOffset(StreetHeightSampleRadius);
                guess.Z = def.GroundReferenceZ;
                Vector3 onRoad = World.GetNextPositionOnStreet(guess, false);
                // Street nodes more than 50 units from the block are ignored as another area.
                if (onRoad == Vector3.Zero || FlatDistance(onRoad, def.Position) > 50f)
                {
                    continue;
                }
                float exactGround = World.GetGroundHeight(new Vector3(onRoad.X, onRoad.Y, onRoad.Z + GroundProbeLift));
                Vector3 real = new Vector3(onRoad.X, onRoad.Y, exactGround == 0f ? onRoad.Z : exactGround);
                if (HasCoverOverhead(real)) continue; // tunnel/overpass deck or another level.
                samples.Add(real.Z);
            }
            if (samples.Count < StreetHeightMinSamples)
            {
                return def.GroundReferenceZ;
            }

            samples.Sort();
            // Upper median: for 4 samples it takes index 2, which keeps one stray high or low
            // sample from moving the result.
            float median = samples[samples.Count / 2];
            if (Math.Abs(median - def.GroundReferenceZ) > StreetHeightSanity)
            {
                return def.GroundReferenceZ;
            }
            _measuredStreetZ[def.Id] = median;
            return median;
        }

        public static bool HasCoverOverhead(Vector3 spot)
        {
            // Start just above the ground point and look for a map surface overhead.
            Vector3 from = spot + new Vector3(0f, 0f, 1f);
            // Casts straight up for 25 units from one unit above the spot, hitting map geometry
            // only.
            RaycastResult up = World.Raycast(from, new Vector3(0f, 0f, 1f), OverheadProbeHeight,
                IntersectOptions.Map);
            return up.DitHitAnything;
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            return new Vector2(a.X - b.X, a.Y - b.Y).Length();
        }

        private static bool IsInsideInterior(Vector3 position)
        {
            // Zero means no interior here; a non-zero id must still be valid to count as indoors.
            int interior = Function.Call<int>(Hash.GET_INTERIOR_AT_COORDS,
                position.X, position.Y, position.Z);
            return interior != 0 && Function.Call<bool>(Hash.IS_VALID_INTERIOR, interior);
        }

        private Vector3 DefenderSpawnPosition(Vector3 basePos, out bool placed)
        {
            placed = true;

            // This branch skips the safe-coordinate attempt and goes straight to ground height.
            if (_rng.NextDouble() < RooftopSpawnChance)
            {
                return GroundSpawnPosition(basePos, out placed);
            }

            Vector3 safe = World.GetSafeCoordForPed(basePos, false);
            // The safe coordinate must be close, not below ground and not indoors before it is
            // used.
            if (safe != Vector3.Zero && (safe - basePos).Length() <= MaxSpawnRelocation && IsAboveGround(safe)
                && !IsInsideInterior(safe))
            {
                return safe + SpawnLift;
            }

            return GroundSpawnPosition(basePos, out placed);
        }

        private Vector3 GroundSpawnPosition(Vector3 basePos, out bool placed)
        {
            placed = true;

            // Zero from the ground lookup means no ground was found, so the safe coordinate is
            // tried instead.
            float groundZ = World.GetGroundHeight(new Vector2(basePos.X, basePos.Y));
            if (groundZ != 0.0f)
            {
                return new Vector3(basePos.X, basePos.Y, groundZ) + SpawnLift;
            }

            Vector3 safe = World.GetSafeCoordForPed(basePos, false);
            if (safe != Vector3.Zero && (safe - basePos).Length() <= MaxSpawnRelocation && IsAboveGround(safe)
                && !IsInsideInterior(safe))
            {
                return safe + SpawnLift;
            }

            placed = false;
            return basePos;
        }

        /// <summary>
        /// Guards against the marker sitting under a building model -- which is why peds used to spawn
        /// inside walls. Below-ground candidates must be judged against the ground height AT the candidate,
        /// not the marker's, or they pass. If there's no ground under the candidate, accept it.
        /// </summary>
        private static bool IsAboveGround(Vector3 position)
        {
            float groundZAtCandidate = World.GetGroundHeight(new Vector2(position.X, position.Y));
            if (groundZAtCandidate == 0.0f)
            {
                return true; // No ground here (bridge/roof) -- don't punish legit aerial spots.
            }
            return position.Z >= groundZAtCandidate - UndergroundTolerance;
        }

    }
}
