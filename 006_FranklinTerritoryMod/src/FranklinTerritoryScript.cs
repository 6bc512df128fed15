/*
 * Runs the turf-war mod inside the game by wiring one shared TerritoryManager into every campaign,
 * crew, ambient, tweet, reward, menu and save component. The constructor loads key bindings from
 * the script's ini, subscribes handlers to campaign events, loads saved progress, applies any
 * override and redraws the map blips. Each tick updates the components in a fixed order and then
 * draws the HUD, the menu and the banner. Key presses go to the menu first and then to the quick
 * debug actions. When the script is aborted, it saves before tearing down encounters, crew and
 * blips.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using FranklinTerritoryMod.Model;

namespace FranklinTerritoryMod
{
    public class FranklinTerritoryScript : Script
    {
        private readonly CampaignManager _campaign;
        private readonly TerritoryOverlay _overlay;
        private readonly RecruitmentManager _recruitment;
        private readonly AmbientPresenceManager _ambient;
        private readonly GangTweetManager _tweets;
        private readonly RewardManager _rewards;
        private readonly FranklinModMenu _menu;
        private readonly SaveManager _save;
        private readonly ModKeybinds _keys;
        private readonly MissionCompleteBanner _banner = new MissionCompleteBanner();

        /// <summary>
        /// The single TerritoryManager every component is built on, so they all read and change the
        /// same territory state.
        /// </summary>
        private readonly TerritoryManager _territories = new TerritoryManager();

        public FranklinTerritoryScript()
        {
            // Must run before the menu is configured, because the menu's hint text and controller
            // toggle come from these bindings.
            _keys = ModKeybinds.Load(Settings);

            _campaign = new CampaignManager(_territories);
            _campaign.StageChanged += OnStageChanged;
            _campaign.Captured += OnCaptured;
            _campaign.EncounterCleared += OnEncounterCleared;

            _recruitment = new RecruitmentManager(_territories, _campaign);
            _overlay = new TerritoryOverlay(_territories, _campaign, _recruitment);
            _ambient = new AmbientPresenceManager(_territories, _campaign);
            _tweets = new GangTweetManager(_territories);
            _rewards = new RewardManager(_territories, _recruitment, _banner);
            _menu = new FranklinModMenu(_territories, _campaign, _recruitment, RestartConquest);
            _menu.ControlHint = _keys.DescribeMenuControls();
            _menu.ControllerToggleEnabled = _keys.ControllerToggle;
            _save = new SaveManager(_territories, _recruitment, _rewards);
            // Notifies only on a first run, when loading fails and no save exists; a failed load
            // of an existing save stays silent.
            if (!_save.Load() && !_save.HasSave)
                UI.Notify("~b~Turf War~s~: progress will be kept in " + SaveManager.Location);
            // The optional override is re-applied on every launch, after the
            // real save has loaded.
            if (_save.ApplyOverrideIfPresent())
                _save.Save();   // bake it into the real store
            // Runs after load and override so the map blips match the restored state rather than
            // the defaults.
            _overlay.RefreshAllBlips();

            // Every meaningful change marks the store dirty.
            _campaign.StageChanged += (d, stage) => _save.MarkDirty();
            _campaign.Captured += d => _save.MarkDirty();
            _campaign.EncounterCleared += (d, stage, killed) => _save.MarkDirty();
            _campaign.PausedStateChanged += d => _save.MarkDirty();

            // Free the ambient presence's peds whenever a campaign needs ped budget.
            _campaign.PedBudgetNeeded += _ambient.ReleaseAllTracked;

            // Hooked last, once every component they touch has been built.
            Tick += OnTick;
            KeyDown += OnKeyDown;
            Aborted += OnAborted;
        }

        private void OnAborted(object sender, EventArgs e)
        {
            // The save is written before encounters, crew and blips are torn down.
            _save.MarkDirty();
            _save.Save();   // writes the state now
            _campaign.CleanupAllEncounters();
            _recruitment.DismissAll();
            _overlay.RemoveAllBlips();
        }

        private void OnTick(object sender, EventArgs e)
        {
            // The campaign updates first, so recruitment, ambient and reward updates in the same
            // tick see any stage change it made.
            _campaign.Update();
            _recruitment.Update();
            _ambient.Update();
            _tweets.Update();
            _rewards.Update();
            // Runs after every component whose events call MarkDirty, so changes made this tick
            // are already marked.
            _save.Update();
            _menu.PollToggleCombo();
            // The setting is read every tick, so toggling the HUD takes effect on the next frame.
            if (FranklinModSettings.ShowTerritoryHud) _overlay.Draw();
            _menu.Draw();
            _banner.Draw();   // after the menu, so it draws on top of it
        }

        /// <summary>
        /// Handed to the menu as its restart callback. Encounters are cleared before territories
        /// reset, and blips are refreshed only after the reset so they show the new ownership.
        /// </summary>
        private void RestartConquest()
        {
            _campaign.CleanupAllEncounters();
            _territories.ResetAll();
            _overlay.RefreshAllBlips();
            _recruitment.ResetCrewLost();
            _rewards.ResetCompletion();
            FranklinModSettings.IncomeMultiplier = 1f;
            // Written at once instead of waiting for the periodic save.
            _save.Save();   // immediate -- losing the whole conquest shouldn't be lost to a crash
            _banner.Show("CONQUEST RESTARTED", "South Central is back in play",
                $"All {_territories.TotalCount} blocks are enemy turf again.",
                "Start with whatever borders Franklin's own.", 7000);
        }

        private void OnStageChanged(TerritoryDefinition def, CampaignStage stage)
        {
            UI.Notify($"~y~{def.Name}~s~ campaign: {stage}");
        }

        private void OnEncounterCleared(TerritoryDefinition def, int stageIndex, int defendersEliminated)
        {
            // An index of 1 shows "DAY 1 COMPLETE", while 3 or higher shows nothing here.
            if (stageIndex >= 3) return;   // final assault ends via OnCaptured instead
            _banner.Show($"DAY {stageIndex} COMPLETE",
                def.Name,
                $"Defenders eliminated: {defendersEliminated}",
                "Hold the block -- they'll push back tomorrow.",
                6000);
        }

        private void OnCaptured(TerritoryDefinition def)
        {
            UI.Notify("~g~TERRITORY CAPTURED~s~: " + def.Name + " now flies Franklin's colors.");
            _banner.Show("TERRITORY CAPTURED",
                def.Name,
                "Franklin's colors fly here now.",
                "", 7000);
            // Rewards are handled after the capture banner is shown.
            _rewards.OnTerritoryCaptured(def);
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            var key = e.KeyCode;
            // Without this guard, a None key event would match any action bound to Keys.None,
            // which means disabled.
            if (key == Keys.None) return;

            // Menu controls take precedence; anything else is checked against
            // the quick debug actions.
            if (key == _keys.Menu) { _menu.Toggle(); return; }
            if (key == _keys.MenuUp) { _menu.MoveSelection(-1); return; }
            if (key == _keys.MenuDown) { _menu.MoveSelection(1); return; }
            if (key == _keys.MenuSelect || key == _keys.MenuSelectAlt) { _menu.Activate(); return; }
            if (key == _keys.MenuBack || key == _keys.MenuBackAlt) { _menu.Back(); return; }
            if (key == _keys.ListTerritories) ListTerritories();
            else if (key == _keys.NearestInfo) ShowNearestInfo();
            else if (key == _keys.StartNearest) StartCampaignOnNearestEligible();
            else if (key == _keys.ShowCoordinates) ShowPlayerCoordinates();
            // Debug: skip the 24-hour wait on the campaign currently being fought.
            else if (key == _keys.ForceAdvance) ForceAdvanceNearestCampaign();
        }

        private void ListTerritories()
        {
            // Home counts as Franklin-owned, so 4 Franklin territories including home report 3
            // controlled, while the total still includes home.
            int controlled = _territories.CountByStatus(TerritoryStatus.Franklin) - 1; // exclude home
            int contested = _territories.CountByStatus(TerritoryStatus.Contested);
            int enemy = _territories.CountByStatus(TerritoryStatus.Enemy);
            UI.Notify($"~b~Franklin Territories~s~: {controlled} controlled, {contested} contested, {enemy} enemy, {_territories.TotalCount} total.");
            // Posts one notification per territory other than home.
            foreach (var def in _territories.AllTerritories.Where(d => d.Id != "franklin_home"))
            {
                var state = _territories.GetState(def.Id);
                string marker = state.Status == TerritoryStatus.Franklin ? "~g~FRANKLIN~s~"
                              : state.Status == TerritoryStatus.Contested ? $"~o~CONTESTED ({state.Campaign})~s~"
                              : "~r~ENEMY~s~";
                UI.Notify($"{def.Name} ({def.Neighborhood}): {marker}");
            }
        }

        private void ShowNearestInfo()
        {
            var pos = Game.Player.Character.Position;
            var def = _territories.GetNearest(pos);
            if (def == null) { UI.Notify("No territories loaded."); return; }
            var state = _territories.GetState(def.Id);
            // If no faction matches, owner?.Name yields null and the owner shows as blank.
            var owner = _territories.GetFaction(state.OwnerFactionId);
            UI.ShowSubtitle(
                $"{def.Name} -- Owner: {owner?.Name} -- Status: {state.Status} -- " +
                $"Str {def.Strength}/10 Diff {def.Difficulty}/10 Value {def.StrategicValue}/10" +
                (state.Campaign != CampaignStage.None ? $" -- Campaign: {state.Campaign}" : ""),
                6000);
        }

        private void StartCampaignOnNearestEligible()
        {
            var playerPos = Game.Player.Character.Position;
            // Picks by straight-line distance from the player; ties keep the list order because
            // OrderBy is stable.
            var target = _territories.GetEligibleForCampaign()
                .OrderBy(d => (d.Position - playerPos).Length())
                .FirstOrDefault();
            if (target == null) { UI.Notify("~r~No eligible territory nearby.~s~ Franklin can only campaign against territories bordering land he already controls."); return; }
            // A false return from StartCampaign means the campaign manager refused the start.
            if (_campaign.StartCampaign(target.Id))
                UI.Notify("~g~Campaign started~s~ against " + target.Name + ".");
            else
                UI.Notify("~r~Could not start campaign~s~ against " + target.Name + ".");
        }

        private void ShowPlayerCoordinates()
        {
            var pos = Game.Player.Character.Position;
            UI.ShowSubtitle($"X={pos.X:F1} Y={pos.Y:F1} Z={pos.Z:F1}", 8000);
        }

        // --- Test/debug: skip a campaign's 24-hour day without waiting ---------
        // Default F11.

        private void ForceAdvanceNearestCampaign()
        {
            var playerPos = Game.Player.Character.Position;
            // An active campaign is one whose stage is neither None nor Captured; the nearest such
            // territory to the player is picked.
            var target = _territories.AllTerritories
                .Where(d => _territories.GetState(d.Id).Campaign != CampaignStage.None
                         && _territories.GetState(d.Id).Campaign != CampaignStage.Captured)
                .OrderBy(d => (d.Position - playerPos).Length())
                .FirstOrDefault();
            if (target == null) { UI.Notify("~r~No active campaign nearby to advance.~s~"); return; }
            var state = _territories.GetState(target.Id);
            // Backdate the stage start so the next Update() sees a full elapsed day.
            state.CampaignStageStarted = state.CampaignStageStarted.AddDays(-2);
            UI.Notify("~o~[DEBUG]~s~ Forcing day-advance for " + target.Name + "'s campaign.");
        }
    }
}
