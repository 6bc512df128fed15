/*
 * Spawns armed gang peds around the player while they stand in an enemy-held territory, and starts
 * that territory's campaign when the player shoots one of those peds or lingers there on foot.
 * Each Update call first checks tracked peds for player damage, then times the player's presence.
 * Only then, if ambient members are enabled and six seconds have passed, does it prune and release
 * peds and spawn a few more. The _tracked map of ped to territory id is shared by spawning,
 * release and provocation. Campaign starts that are refused fall through to a throttled hint
 * routine.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using Control = GTA.Control;
using Enum = System.Enum;
using FranklinTerritoryMod.Model;

namespace FranklinTerritoryMod
{
    public sealed class AmbientPresenceManager
    {
        private static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(6);
        /// <summary>
        /// The spawn caps work together: 25 peds overall, 6 in any one territory, and at most 2 new
        /// ones per scan.
        /// </summary>
        private const int MaxTracked = 25;
        private const int MaxPerTerritory = 6;
        private const int MaxSpawnedPerScan = 2;
        private const float ScanRadius = 90f;
        private const float ReleaseDistance = 180f;
        private const double PresenceProvokeSeconds = 15.0;
        private readonly TerritoryManager _territories;
        private readonly CampaignManager _campaign;
        private string _presenceTerritoryId;
        private readonly int _ambientGroup;
        /// <summary>
        /// Maps each spawned ped to the id of the territory it was spawned for, which is the
        /// territory whose campaign it can provoke.
        /// </summary>
        private readonly Dictionary<Ped, string> _tracked = new Dictionary<Ped, string>();
        private readonly Random _rng = new Random();
        private DateTime _nextScan = DateTime.MinValue;
        private DateTime _nextBlockedAdvice = DateTime.MinValue;
        /// <summary>
        /// Holds MaxValue until the player first enters an eligible territory; it is then set to
        /// the entry time.
        /// </summary>
        private DateTime _presenceSince = DateTime.MaxValue;

        public AmbientPresenceManager(TerritoryManager territories, CampaignManager campaign)
        {
            _territories = territories;
            _campaign = campaign;
            // The group is created once per manager and assigned to every ped this class spawns.
            _ambientGroup = World.AddRelationshipGroup("franklin_mod_ambient");
        }

        public void Update()
        {
            CheckForProvokedPeds();
            CheckLingeringPresence();

            if (!FranklinModSettings.AmbientGangMembers) return;

            // Rescheduling happens before the scan, so a scan that spawns nothing still waits a
            // full interval.
            if (DateTime.Now < _nextScan) return;
            _nextScan = DateTime.Now.Add(ScanInterval);
            ScanAndPopulate();
        }

        private void ScanAndPopulate()
        {
            // The keys are copied with ToList because removing entries while enumerating the
            // dictionary itself would throw.
            foreach (var stale in _tracked.Keys.Where(p => p == null || !p.Exists()).ToList())
                _tracked.Remove(stale);

            ReleaseDistantPeds();

            if (_tracked.Count >= MaxTracked) return;

            var player = Game.Player.Character;
            var playerPos = player.Position;
            // Home turf and Franklin-held turf are skipped. The 170-unit distance from the
            // territory centre is a cheap check before the polygon test.
            var territory = _territories.AllTerritories.FirstOrDefault(d =>
                d.Id != "franklin_home"
                && _territories.GetState(d.Id).Status != TerritoryStatus.Franklin
                && (d.Position - playerPos).Length() < 170f
                && PointInPolygon(playerPos, d.Polygon));
            if (territory == null) return;
            // No ambient peds are added while an encounter for this territory is running.
            if (_campaign.IsEncounterActive(territory.Id)) return;

            var countInTerritory = _tracked.Count(kvp => kvp.Value == territory.Id);
            if (countInTerritory >= MaxPerTerritory) return;

            var faction = _territories.GetFaction(territory.FactionId);
            var modelName = faction?.PedModel ?? "g_m_y_famfor_01";
            var model = new GTA.Model(modelName);
            model.Request(500);
            if (!model.IsLoaded) return;

            // Takes the tightest remaining cap. Example: 5 peds already in the territory and 20
            // tracked overall gives min(2, min(1, 5)) = 1.
            var toSpawn = Math.Min(MaxSpawnedPerScan, Math.Min(MaxPerTerritory - countInTerritory, MaxTracked - _tracked.Count));
            for (var i = 0; i < toSpawn; i++)
            {
                // Picks a random point in a 180-by-180 square centred on the player, keeping the
                // player's height.
                var candidate = playerPos + new Vector3((float)(_rng.NextDouble() * 2 - 1) * ScanRadius, (float)(_rng.NextDouble() * 2 - 1) * ScanRadius, 0f);
                // Candidates outside the territory are dropped rather than retried, so a scan can
                // spawn fewer than toSpawn.
                if (!PointInPolygon(candidate, territory.Polygon)) continue;

                var safe = World.GetSafeCoordForPed(candidate, false);
                // A zero vector means no safe spot was found. A safe spot more than 60 units from
                // the candidate is also rejected, so the ped stays near the chosen point.
                if (safe == Vector3.Zero || (safe - candidate).Length() > 60f) continue;

                if (territory.GroundLevelOnly)
                {
                    var streetZ = _campaign.StreetHeightFor(territory);
                    // Probes downward from 4 units above the territory's street height, so
                    // rooftops above that probe point are not hit.
                    var confirmed = World.GetGroundHeight(new Vector3(safe.X, safe.Y, streetZ + 4f));
                    if (confirmed == 0f) continue;
                    // A result of 0 or a height more than 5 units off the street means the probe
                    // found no ground or a different level.
                    if (Math.Abs(confirmed - streetZ) > 5f) continue;
                    var groundSpot = new Vector3(safe.X, safe.Y, confirmed);
                    if (CampaignManager.HasCoverOverhead(groundSpot)) continue;
                    // The ped is lifted one unit so it spawns above the ground rather than in it.
                    safe = groundSpot + new Vector3(0f, 0f, 1f);
                }

                var ped = World.CreatePed(model, safe);
                if (ped == null) continue;

                ped.Weapons.Give(WeaponHash.Pistol, 100, true, true);
                Function.Call(Hash.SET_PED_DIES_WHEN_INJURED, ped.Handle, true);
                ped.RelationshipGroup = _ambientGroup;
                // Once released, the game may remove the ped at any time, so every later loop
                // checks Exists before using a tracked ped.
                ped.MarkAsNoLongerNeeded();

                _tracked[ped] = territory.Id;
            }

            // The model is only marked as unneeded after the loop, so it stays loaded for every
            // spawn in this scan.
            model.MarkAsNoLongerNeeded();
        }

        public void ReleaseAllTracked()
        {
            // Dead peds are deleted outright; living ones are handed back to the game.
            foreach (var kvp in _tracked.ToList())
            {
                var ped = kvp.Key;
                _tracked.Remove(ped);
                if (ped == null || !ped.Exists()) continue;
                if (ped.IsDead) ped.Delete();
                else ped.MarkAsNoLongerNeeded();
            }
        }

        private void ReleaseDistantPeds()
        {
            var playerPos = Game.Player.Character.Position;
            foreach (var kvp in _tracked.ToList())
            {
                var ped = kvp.Key;
                if (ped == null || !ped.Exists()) { _tracked.Remove(ped); continue; }
                // Peds within 180 units stay tracked. Farther ones are released and forgotten,
                // which also frees room under MaxTracked.
                if ((ped.Position - playerPos).Length() < ReleaseDistance) continue;
                ped.MarkAsNoLongerNeeded();
                _tracked.Remove(ped);
            }
        }

        /// <summary>
        /// Standing in enemy territory without firing starts that territory's
        /// campaign once the
        /// player lingers there past the presence threshold — rather than
        /// waiting to be shot at.
        /// </summary>
        private void CheckLingeringPresence()
        {
            // Clearing the territory id on every early exit means the 15-second timer restarts
            // from zero when the player comes back.
            if (!FranklinModSettings.PresenceStartsCampaign)
            {
                _presenceTerritoryId = null;
                return;
            }

            var player = Game.Player.Character;
            if (player == null || !player.Exists() || player.IsInVehicle())
            {
                _presenceTerritoryId = null;
                return;
            }

            var playerPos = player.Position;
            var territory = _territories.AllTerritories.FirstOrDefault(d =>
                d.Id != "franklin_home"
                && _territories.GetState(d.Id).Status != TerritoryStatus.Franklin
                && PointInPolygon(playerPos, d.Polygon));

            if (territory == null)
            {
                _presenceTerritoryId = null;
                return;
            }

            var state = _territories.GetState(territory.Id);
            // Only territories with no campaign stage yet can be provoked by presence.
            if (state.Campaign != CampaignStage.None) { _presenceTerritoryId = null; return; }

            // Entering a new territory only arms the timer. For example, entering at t=0 triggers
            // the first attempt on the first call at t≥15.
            if (_presenceTerritoryId != territory.Id)
            {
                _presenceTerritoryId = territory.Id;
                _presenceSince = DateTime.Now;
                return;
            }

            if ((DateTime.Now - _presenceSince).TotalSeconds < PresenceProvokeSeconds) return;
            // The timer is reset before the attempt, so a refused start is retried, with a hint
            // each time, every 15 seconds.
            _presenceSince = DateTime.Now;

            string blockedBy;
            if (_territories.CanStartCampaign(territory.Id, out blockedBy) && _campaign.StartCampaign(territory.Id))
            {
                UI.Notify("~r~They've clocked Franklin on their block~s~ -- " + territory.Name + " is coming out to meet him.");
            }
            else
            {
                ExplainCannotAttackYet(territory);
            }
        }

        private void CheckForProvokedPeds()
        {
            if (_tracked.Count == 0) return;
            var player = Game.Player.Character;
            foreach (var kvp in _tracked.ToList())
            {
                var ped = kvp.Key;
                if (ped == null || !ped.Exists()) { _tracked.Remove(ped); continue; }
                // Asks the game whether the player has damaged this ped.
                bool damagedByPlayer = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, ped.Handle, player.Handle, true);
                if (!damagedByPlayer) continue;

                // The stored id is used, not the territory the player stands in now.
                var territoryId = kvp.Value;
                var def = _territories.GetDefinition(territoryId);
                // The ped is still removed, so it can provoke at most once.
                if (!FranklinModSettings.AttackStartsCampaign)
                {
                    // Being attacked still rouses them, but the campaign is
                    // kicked off deliberately from the menu rather than
                    // automatically when shot at.
                    _tracked.Remove(ped);
                    continue;
                }

                string blockedBy;
                if (_territories.CanStartCampaign(territoryId, out blockedBy) && _campaign.StartCampaign(territoryId))
                {
                    UI.Notify("~r~Franklin's crew opened fire~s~ in " + (def != null ? def.Name : null) + " -- the block is heating up.");
                }
                else if (def != null && _territories.GetState(territoryId).Campaign == CampaignStage.None)
                {
                    ExplainCannotAttackYet(def);
                }

                _tracked.Remove(ped);
            }
        }

        private void ExplainCannotAttackYet(TerritoryDefinition def)
        {
            // Both callers share this 15-second throttle, so lingering and shooting cannot stack
            // hints.
            if (DateTime.Now < _nextBlockedAdvice) return;
            _nextBlockedAdvice = DateTime.Now.AddSeconds(PresenceProvokeSeconds);

            UI.ShowSubtitle("~r~Can't claim " + def.Name + " yet.~s~ Franklin only pushes into turf bordering ground he already holds.", 7000);
            UI.Notify("~r~" + def.Name + " is out of reach~s~ -- it doesn't border any of Franklin's territory.");

            var playerPos = Game.Player.Character.Position;
            // Suggests the eligible territory whose centre is nearest the player.
            var nextUp = _territories.GetEligibleForCampaign()
                .OrderBy(d => (d.Position - playerPos).Length())
                .FirstOrDefault();
            if (nextUp != null)
                UI.Notify("~y~Take " + nextUp.Name + "~s~ (" + nextUp.Neighborhood + ") first -- open the menu (~b~L~s~ or ~b~RB+B~s~) and choose ~g~Start Nearest Campaign~s~.");
            else
                UI.Notify("~y~Open the menu~s~ (~b~L~s~ or ~b~RB+B~s~) and choose ~g~Start Nearest Campaign~s~ to see what Franklin can take next.");
        }

        /// <summary>
        /// Ray-casting test on X and Y only; each edge that crosses the point's horizontal line to
        /// its right flips the result. Index j trails i, so the last vertex joins back to the
        /// first.
        /// </summary>
        private static bool PointInPolygon(Vector3 point, PointF[] polygon)
        {
            bool inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                var pi = polygon[i];
                var pj = polygon[j];
                // The straddle check comes first, so horizontal edges, which would divide by zero,
                // are never reached.
                if (((pi.Y > point.Y) != (pj.Y > point.Y)) && (point.X < (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y) + pi.X))
                    inside = !inside;
            }
            // An empty polygon never enters the loop and returns false.
            return inside;
        }
    }
}
