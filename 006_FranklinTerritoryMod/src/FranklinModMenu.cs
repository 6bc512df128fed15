/*
 * Builds a nested in-game menu whose entries call into the territory, campaign and recruitment
 * managers or flip the static settings flags, and draws it each frame with rectangles and text.
 * The constructor builds the whole tree once, and a list of Level frames records the path from the
 * root. Activate pushes a level for any item with children, and Back pops one, or closes the menu
 * when already at the root. Draw does nothing while the menu is closed; when open it disables
 * gameplay input, reads the frontend controls and then paints the current level. PollToggleCombo
 * must also run while the menu is closed, or the controller combo cannot open it. MoveSelection,
 * Activate, Back and ChangeItem are public so other input handlers can drive the same state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using FranklinTerritoryMod.Model;


namespace FranklinTerritoryMod
{
    public sealed class FranklinModMenu
    {
        /// <summary>
        /// Layout is in UI screen units, and Draw stacks each section downward from MenuY. With 9
        /// items the panel is 58 + 26 + 9*28 + 2 + 28 + 20 = 386 units tall.
        /// </summary>
        private const int MenuX = 40;
        private const int MenuY = 30;
        private const int MenuWidth = 400;
        private const int BannerHeight = 58;
        private const int CrumbHeight = 26;
        private const int RowHeight = 28;
        private const int DescHeight = 28;
        private const int HintHeight = 20;
        /// <summary>
        /// At most this many item rows are drawn at once, and ClampScroll keeps the selected row
        /// inside that window.
        /// </summary>
        private const int VisibleRows = 10;

        /// <summary>
        /// Colours are ARGB with alpha first, so the 200 and 235 alphas below let the world show
        /// faintly through the rows and bars.
        /// </summary>
        private static readonly Color Accent = Color.FromArgb(255, 40, 165, 90);
        private static readonly Color AccentBright = Color.FromArgb(255, 60, 210, 115);
        private static readonly Color RowBackground = Color.FromArgb(200, 0, 0, 0);
        private static readonly Color BarBackground = Color.FromArgb(235, 12, 12, 12);
        private static readonly Color TextNormal = Color.FromArgb(255, 235, 235, 235);
        private static readonly Color TextSelected = Color.FromArgb(255, 255, 255, 255);
        private static readonly Color TextDim = Color.FromArgb(255, 165, 165, 165);

        /// <summary>
        /// Index 0 is always the root level built in the constructor, and the last entry is the
        /// level on screen. Back, Toggle and the restart action only ever trim the list down to one
        /// entry, so it is never empty and Current is always valid.
        /// </summary>
        private readonly List<Level> _stack = new List<Level>();
        /// <summary>
        /// Until this time PollToggleCombo keeps gameplay controls disabled, so the buttons that
        /// just toggled the menu do not also act in the game.
        /// </summary>
        private DateTime _suppressUntil = DateTime.MinValue;

        /// <summary>
        /// Drawn verbatim in the footer; editing it changes only the text, not any binding.
        /// </summary>
        public string ControlHint = "Num 8/2 Move   5 Select   4 Back   L Close";
        /// <summary>
        /// When false, only the RB+Cancel check is skipped; a suppression window that is already
        /// running still applies.
        /// </summary>
        public bool ControllerToggleEnabled = true;

        public bool IsOpen { get; private set; }

        private Level Current
        {
            get { return _stack[_stack.Count - 1]; }
        }

        /// <summary>
        /// The managers and the restart callback are captured by the item lambdas and are used each
        /// time an item runs, not while the menu is built.
        /// </summary>
        public FranklinModMenu(TerritoryManager territories, CampaignManager campaign, RecruitmentManager recruitment, Action restartConquest)
        {
            List<MenuItem> rootItems = new List<MenuItem>();

            rootItems.Add(new MenuItem
            {
                Label = "Campaign",
                Description = "Start, pause and advance turf takeovers.",
                Children = BuildCampaignMenu(territories, campaign, restartConquest)
            });
            rootItems.Add(new MenuItem
            {
                Label = "Crew",
                Description = "Recruit, regroup and resupply Franklin's crew.",
                Children = BuildCrewMenu(recruitment)
            });
            rootItems.Add(new MenuItem
            {
                Label = "Territories",
                Description = "Review who holds what, and where to hit next.",
                Children = BuildTerritoryMenu(territories)
            });
            rootItems.Add(new MenuItem
            {
                Label = "Settings",
                Description = "Toggle HUD, blips, police and ambient behaviour.",
                Children = BuildSettingsMenu()
            });

            // The root is pushed last, so the stack holds exactly one level when construction
            // ends.
            _stack.Add(new Level { Title = "MAIN MENU", Items = rootItems });
        }

        /// <summary>
        /// This builder is an instance method because its restart confirmation needs Back, IsOpen
        /// and the stack.
        /// </summary>
        private List<MenuItem> BuildCampaignMenu(TerritoryManager territories, CampaignManager campaign, Action restartConquest)
        {
            return new List<MenuItem>
            {
                new MenuItem
                {
                    Label = "Start Nearest Campaign",
                    Description = "Begin a takeover of the closest territory bordering your turf.",
                    OnActivate = () =>
                    {
                        Vector3 pos = Game.Player.Character.Position;
                        // The nearest eligible territory is chosen by straight-line distance from
                        // the player. FirstOrDefault yields null when nothing is eligible.
                        TerritoryDefinition territory = territories.GetEligibleForCampaign()
                            .OrderBy(d => (d.Position - pos).Length())
                            .FirstOrDefault();

                        if (territory == null)
                        {
                            UI.Notify("~r~Nothing Franklin can take right now.~s~ Campaigns only open against turf that borders territory he already controls.");
                            return;
                        }

                        // StartCampaign reports success as a bool, and only that bool decides
                        // which notice is shown.
                        bool started = campaign.StartCampaign(territory.Id);
                        UI.Notify(
                            started
                                ? "~g~Campaign started~s~ against " + territory.Name + "."
                                : "~r~Could not start campaign~s~ against " + territory.Name + ".");
                    }
                },
                new MenuItem
                {
                    Label = "Pause / Resume Nearest",
                    Description = "Halt an active campaign keeping its progress, or pick it back up.",
                    OnActivate = () =>
                    {
                        // Paused campaigns are included so that this item can find them and resume
                        // them.
                        TerritoryDefinition territory = NearestActiveCampaign(territories, true);
                        if (territory == null) { UI.Notify("~r~No in-progress campaign nearby.~s~"); return; }
                        TerritoryState state = territories.GetState(territory.Id);
                        // The stored Paused flag picks the action, so one menu row works as both
                        // pause and resume.
                        if (state.Paused)
                        {
                            bool ok = campaign.ResumeCampaign(territory.Id);
                            UI.Notify(ok ? "~g~Resumed~s~ the campaign against " + territory.Name + "."
                                         : "~r~Could not resume~s~ the campaign against " + territory.Name + ".");
                        }
                        else
                        {
                            bool ok = campaign.PauseCampaign(territory.Id);
                            UI.Notify(ok ? "~o~Paused~s~ the campaign against " + territory.Name + " -- progress saved."
                                         : "~r~Could not pause~s~ the campaign against " + territory.Name + ".");
                        }
                    }
                },
                new MenuItem
                {
                    Label = "Skip 1 Day",
                    Description = "Skip the day-long wait and send in the next wave now.",
                    OnActivate = () =>
                    {
                        // Paused campaigns are excluded here, so only a running campaign can be
                        // skipped ahead.
                        TerritoryDefinition territory = NearestActiveCampaign(territories, false);
                        if (territory == null)
                        {
                            UI.Notify("~r~No active campaign nearby to skip ahead.~s~");
                            return;
                        }
                        bool ok = campaign.SkipDay(territory.Id);
                        // If the skipped day leaves the territory Captured, the item posts no
                        // waypoint and no notice.
                        if (ok && territories.GetState(territory.Id).Campaign == CampaignStage.Captured) return;
                        if (ok)
                        {
                            // SET_NEW_WAYPOINT takes only X and Y, so the territory's height is
                            // dropped.
                            Function.Call(Hash.SET_NEW_WAYPOINT, territory.Position.X, territory.Position.Y);
                            UI.Notify("~y~Skipped ahead a day~s~ for " + territory.Name + " (" + territory.Neighborhood + ") -- next wave inbound, waypoint set.");
                        }
                        else
                        {
                            UI.Notify("~r~Could not skip ahead~s~ for " + territory.Name + ".");
                        }
                    }
                },
                new MenuItem
                {
                    Label = "Waypoint Next Target",
                    Description = "Mark the closest territory Franklin is actually allowed to attack.",
                    OnActivate = () =>
                    {
                        Vector3 pos = Game.Player.Character.Position;
                        TerritoryDefinition territory = territories.GetEligibleForCampaign()
                            .OrderBy(d => (d.Position - pos).Length())
                            .FirstOrDefault();
                        if (territory == null) { UI.Notify("~r~No territory is open to Franklin right now.~s~"); return; }
                        Function.Call(Hash.SET_NEW_WAYPOINT, territory.Position.X, territory.Position.Y);
                        UI.Notify("~g~Waypoint set~s~: " + territory.Name + " (" + territory.Neighborhood + ").");
                    }
                },
                new MenuItem
                {
                    Label = "Clear Mod Memory",
                    Description = "Free up ped slots if waves are spawning empty or short.",
                    OnActivate = () => { string result; campaign.ClearModMemory(out result); UI.Notify(result); }
                },
                new MenuItem
                {
                    Label = "Restart Whole Campaign",
                    Description = "WARNING: hands every block back to the gangs. Cannot be undone.",
                    OnActivate = () =>
                    {
                        // Subtracting 1 drops the home base, which counts under Franklin status.
                        // With home plus two captured blocks this gives 2 and "blocks"; with 1 it
                        // gives "block". This item also has children, so Activate first pushes the
                        // confirmation level and then shows this warning.
                        int captured = territories.CountByStatus(TerritoryStatus.Franklin) - 1; // exclude home base
                        UI.Notify(string.Format(
                            "~r~Restart the conquest?~s~ You would lose {0} captured block{1}. Choose below.",
                            captured, captured == 1 ? "" : "s"));
                    },
                    Children = BuildRestartConfirmMenu(territories, restartConquest)
                }
            };
        }

        /// <summary>
        /// The confirmation level is entered from "Restart Whole Campaign". Its "No" entry is just
        /// Back, which pops the stack back to the Campaign level.
        /// </summary>
        private List<MenuItem> BuildRestartConfirmMenu(TerritoryManager territories, Action restartConquest)
        {
            return new List<MenuItem>
            {
                new MenuItem { Label = "No -- Keep My Progress", Description = "Back out. Nothing changes.", OnActivate = Back },
                new MenuItem
                {
                    Label = "YES -- Wipe And Start Over",
                    Description = "Wipes all captured turf, campaigns and rewards. No undo.",
                    OnActivate = () =>
                    {
                        // The count is taken before restartConquest runs, so the notice reports
                        // what was held before the wipe.
                        int captured = territories.CountByStatus(TerritoryStatus.Franklin) - 1;
                        restartConquest();
                        // The menu closes and unwinds to the root, so the next open starts at the
                        // main menu.
                        IsOpen = false;
                        while (_stack.Count > 1) _stack.RemoveAt(_stack.Count - 1);
                        UI.Notify(string.Format("~r~Conquest restarted~s~ -- {0} block{1} handed back to the gangs.",
                            captured, captured == 1 ? "" : "s"));
                    }
                }
            };
        }

        /// <summary>
        /// Every action except Crew Status and Dismiss Crew returns its result text through an out
        /// string, which is shown as a notification. Crew Status returns nothing, so this menu
        /// posts no notice for it.
        /// </summary>
        private static List<MenuItem> BuildCrewMenu(RecruitmentManager recruitment)
        {
            return new List<MenuItem>
            {
                new MenuItem { Label = "Recruit Assault", Description = "Rifles and SMGs. The all-rounder.",
                    OnActivate = () => { string r; recruitment.TryRecruit(RecruitClass.Assault, out r); UI.Notify(r); } },
                new MenuItem { Label = "Recruit Heavy", Description = "Machine guns and extra health. Soaks damage.",
                    OnActivate = () => { string r; recruitment.TryRecruit(RecruitClass.Heavy, out r); UI.Notify(r); } },
                new MenuItem { Label = "Recruit Sniper", Description = "Long guns and high accuracy. Picks off defenders at range.",
                    OnActivate = () => { string r; recruitment.TryRecruit(RecruitClass.Sniper, out r); UI.Notify(r); } },
                new MenuItem { Label = "Call Crew", Description = "Regroup everyone on Franklin right now.",
                    OnActivate = () => { string r; recruitment.CallCrew(out r); UI.Notify(r); } },
                new MenuItem { Label = "Spawn Crew Vehicle", Description = "Drop a fully built Cavalcade for the crew, down the street.",
                    OnActivate = () => { string r; recruitment.SpawnCrewVehicle(out r); UI.Notify(r); } },
                new MenuItem { Label = "Waypoint Crew Vehicle", Description = "Mark the nearest crew vehicle on the map.",
                    OnActivate = () => { string r; recruitment.WaypointCrewVehicle(out r); UI.Notify(r); } },
                new MenuItem { Label = "Crew Status", Description = "What each crew member is doing, and their condition.",
                    OnActivate = () => recruitment.ReportCrewStatus() },
                new MenuItem { Label = "Resupply Crew", Description = "Restore the whole crew to full health and armor.",
                    OnActivate = () => { string r; recruitment.ResupplyCrew(out r); UI.Notify(r); } },
                new MenuItem { Label = "Dismiss Crew", Description = "Send everyone home and clear their blips.",
                    OnActivate = () => { recruitment.DismissAll(); UI.Notify("~o~Franklin's crew has been dismissed.~s~"); } }
            };
        }

        private static List<MenuItem> BuildTerritoryMenu(TerritoryManager territories)
        {
            return new List<MenuItem>
            {
                new MenuItem
                {
                    Label = "Nearest Territory Info",
                    Description = "Owner, status and difficulty of the turf you're standing in.",
                    OnActivate = () =>
                    {
                        // A null nearest territory is reported as no territories being loaded.
                        TerritoryDefinition t = territories.GetNearest(Game.Player.Character.Position);
                        if (t == null) { UI.Notify("~r~No territories loaded.~s~"); return; }
                        TerritoryState s = territories.GetState(t.Id);
                        // The owner faction may be null; string.Format renders a null argument as
                        // an empty string, so the Owner field then appears blank.
                        FactionDefinition o = territories.GetFaction(s.OwnerFactionId);
                        // The whole line is shown as one subtitle for 6000 ms. The campaign stage
                        // is appended only when a campaign exists.
                        UI.ShowSubtitle(
                            string.Format("{0} -- Owner: {1} -- Status: {2} -- ",
                                t.Name, o != null ? o.Name : null, s.Status) +
                            string.Format("Str {0}/10 Diff {1}/10 Value {2}/10",
                                t.Strength, t.Difficulty, t.StrategicValue) +
                            (s.Campaign != CampaignStage.None ? string.Format(" -- Campaign: {0}", s.Campaign) : ""),
                            6000);
                    }
                },
                new MenuItem
                {
                    Label = "Open To Attack",
                    Description = "List every territory bordering turf Franklin already holds.",
                    OnActivate = () =>
                    {
                        Vector3 pos = Game.Player.Character.Position;
                        // The list is sorted nearest first, so the six notices below are the six
                        // closest targets.
                        List<TerritoryDefinition> open = territories.GetEligibleForCampaign()
                            .OrderBy(d => (d.Position - pos).Length()).ToList();
                        if (open.Count == 0) { UI.Notify("~r~Nothing is open to Franklin right now.~s~"); return; }
                        // The total is posted first, and then at most six names follow, so a long
                        // list does not flood the feed.
                        UI.Notify(string.Format("~g~{0} territories open to attack~s~ -- use \"Start Nearest Campaign\".", open.Count));
                        foreach (TerritoryDefinition t in open.Take(6))
                            UI.Notify("~y~" + t.Name + "~s~ (" + t.Neighborhood + ")");
                    }
                },
                new MenuItem
                {
                    Label = "List All Territories",
                    Description = "Full roster with who currently controls each block.",
                    OnActivate = () =>
                    {
                        // The home base is subtracted from the held count, and the loop below
                        // skips the "franklin_home" id, so both parts of the report leave it out.
                        int franklin = territories.CountByStatus(TerritoryStatus.Franklin) - 1;
                        int contested = territories.CountByStatus(TerritoryStatus.Contested);
                        int enemy = territories.CountByStatus(TerritoryStatus.Enemy);
                        UI.Notify(string.Format("~b~Turf~s~: {0} held, {1} contested, {2} enemy, {3} total.",
                            franklin, contested, enemy, territories.TotalCount));
                        // Each remaining territory gets its own notification line.
                        foreach (TerritoryDefinition t in territories.AllTerritories.Where(d => d.Id != "franklin_home"))
                        {
                            TerritoryState s = territories.GetState(t.Id);
                            // Any status other than Franklin or Contested is shown as ENEMY.
                            // Contested entries also show the current campaign stage.
                            string mark = s.Status == TerritoryStatus.Franklin ? "~g~HELD~s~"
                                : s.Status == TerritoryStatus.Contested ? string.Format("~o~CONTESTED ({0})~s~", s.Campaign)
                                : "~r~ENEMY~s~";
                            UI.Notify(t.Name + " (" + t.Neighborhood + "): " + mark);
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Each entry pairs GetToggleValue, which Draw reads every frame for the ON/OFF label, with
        /// an OnActivate that inverts the same static flag. None of them has children, so Activate
        /// only flips the value.
        /// </summary>
        private static List<MenuItem> BuildSettingsMenu()
        {
            return new List<MenuItem>
            {
                new MenuItem
                {
                    Label = "Territory HUD",
                    Description = "Corner panel with turf counts and live campaign progress.",
                    GetToggleValue = () => FranklinModSettings.ShowTerritoryHud,
                    OnActivate = () => FranklinModSettings.ShowTerritoryHud = !FranklinModSettings.ShowTerritoryHud
                },
                new MenuItem
                {
                    Label = "Suppress Police",
                    Description = "Hold the wanted level at zero for 2 minutes into a wave.",
                    GetToggleValue = () => FranklinModSettings.SuppressPoliceDuringConquest,
                    OnActivate = () => FranklinModSettings.SuppressPoliceDuringConquest = !FranklinModSettings.SuppressPoliceDuringConquest
                },
                new MenuItem
                {
                    Label = "Enemy Blips",
                    Description = "Show a blip for each defender during a wave.",
                    GetToggleValue = () => FranklinModSettings.ShowEnemyBlips,
                    OnActivate = () => FranklinModSettings.ShowEnemyBlips = !FranklinModSettings.ShowEnemyBlips
                },
                new MenuItem
                {
                    Label = "Ambient Gang Members",
                    Description = "Populate enemy turf with that gang's own members.",
                    GetToggleValue = () => FranklinModSettings.AmbientGangMembers,
                    OnActivate = () => FranklinModSettings.AmbientGangMembers = !FranklinModSettings.AmbientGangMembers
                },
                new MenuItem
                {
                    Label = "Attack Starts Campaign",
                    Description = "Attacking a gang member kicks off that turf's campaign.",
                    GetToggleValue = () => FranklinModSettings.AttackStartsCampaign,
                    OnActivate = () => FranklinModSettings.AttackStartsCampaign = !FranklinModSettings.AttackStartsCampaign
                },
                new MenuItem
                {
                    Label = "Presence Starts Campaign",
                    Description = "Standing in enemy turf on foot brings the gang out to you.",
                    GetToggleValue = () => FranklinModSettings.PresenceStartsCampaign,
                    OnActivate = () => FranklinModSettings.PresenceStartsCampaign = !FranklinModSettings.PresenceStartsCampaign
                },
                new MenuItem
                {
                    Label = "Horn Recalls Crew",
                    Description = "Tap the car horn to call the crew in to you.",
                    GetToggleValue = () => FranklinModSettings.HornRecallsCrew,
                    OnActivate = () => FranklinModSettings.HornRecallsCrew = !FranklinModSettings.HornRecallsCrew
                },
                new MenuItem
                {
                    Label = "Turf Income",
                    Description = "Daily earnings from held turf, plus a payout on capture.",
                    GetToggleValue = () => FranklinModSettings.TurfIncomeEnabled,
                    OnActivate = () => FranklinModSettings.TurfIncomeEnabled = !FranklinModSettings.TurfIncomeEnabled
                },
                new MenuItem
                {
                    Label = "Gang Tweets",
                    Description = "Rival gangs talk trash at Franklin between fights.",
                    GetToggleValue = () => FranklinModSettings.GangTweetsEnabled,
                    OnActivate = () => FranklinModSettings.GangTweetsEnabled = !FranklinModSettings.GangTweetsEnabled,
                }
            };
        }

        /// <summary>
        /// A campaign is active when its stage is neither None nor Captured. Paused ones count only
        /// when includePaused is set. The result is the nearest such territory, or null if there is
        /// none.
        /// </summary>
        private static TerritoryDefinition NearestActiveCampaign(TerritoryManager territories, bool includePaused)
        {
            Vector3 pos = Game.Player.Character.Position;
            return territories.AllTerritories
                .Where(d =>
                {
                    TerritoryState s = territories.GetState(d.Id);
                    if (s.Campaign == CampaignStage.None || s.Campaign == CampaignStage.Captured) return false;
                    return includePaused || !s.Paused;
                })
                .OrderBy(d => (d.Position - pos).Length())
                .FirstOrDefault();
        }

        /// <summary>
        /// Closing unwinds to the root, so the menu reopens at the main level. The root's selection
        /// and scroll survive between opens.
        /// </summary>
        public void Toggle()
        {
            IsOpen = !IsOpen;
            if (!IsOpen)
            {
                while (_stack.Count > 1) _stack.RemoveAt(_stack.Count - 1);
            }
        }

        /// <summary>
        /// This is meant to run every frame, whether or not the menu is open.
        /// </summary>
        public void PollToggleCombo()
        {
            // This keeps game input blocked for the rest of the 700 ms window after a toggle, even
            // once the menu is closed.
            if (DateTime.Now < _suppressUntil) SuppressGameplayControls();
            if (!ControllerToggleEnabled) return;

            // RB must be held and Cancel newly pressed in the same frame. PollGamepad ignores
            // Cancel while RB is held, so the combo never also counts as Back.
            if (Game.IsControlPressed(0, GTA.Control.FrontendRb) && Game.IsControlJustPressed(0, GTA.Control.FrontendCancel))
            {
                Toggle();
                _suppressUntil = DateTime.Now.AddMilliseconds(700);
                // Clearing the cover state happens after every toggle, whether the menu opened or
                // closed.
                StandUpFromCover();
            }
        }

        /// <summary>
        /// Selection wraps at both ends. The "+ count" is needed because C# % keeps the sign. With
        /// 5 items, Selected 0 and delta -1, this gives (-1 % 5 + 5) % 5 = 4, the last item.
        /// </summary>
        public void MoveSelection(int delta)
        {
            if (!IsOpen) return;
            Level level = Current;
            if (level.Items.Count == 0) return;
            int count = level.Items.Count;
            level.Selected = ((level.Selected + delta) % count + count) % count;
        }

        /// <summary>
        /// The child level is pushed before OnActivate runs, so an item with both opens its submenu
        /// and also runs its action. Each push builds a new Level, so submenus always start at the
        /// top with the first row selected.
        /// </summary>
        public void Activate()
        {
            if (!IsOpen) return;
            Level level = Current;
            if (level.Items.Count == 0) return;

            MenuItem item = level.Items[level.Selected];
            if (item.Children != null)
            {
                // The submenu title is the item label in upper case.
                _stack.Add(new Level { Title = item.Label.ToUpperInvariant(), Items = item.Children });
            }
            if (item.OnActivate != null) item.OnActivate();
        }

        /// <summary>
        /// At the root this closes the menu without popping, so the root level stays on the stack.
        /// </summary>
        public void Back()
        {
            if (!IsOpen) return;
            if (_stack.Count > 1) _stack.RemoveAt(_stack.Count - 1);
            else IsOpen = false;
        }

        /// <summary>
        /// Right goes into the selection and left goes back, so horizontal keys act like Select and
        /// Back.
        /// </summary>
        public void ChangeItem(bool right)
        {
            if (!IsOpen) return;
            if (right) Activate();
            else Back();
        }

        public void Draw()
        {
            if (!IsOpen) return;
            // Input is suppressed and the controls are read before drawing. A Back at the root or
            // the restart action can close the menu here, hence the second IsOpen check.
            SuppressGameplayControls();
            PollGamepad();
            if (!IsOpen) return;

            Level level = Current;
            // Scroll is recomputed from the selection each frame. That keeps the window right even
            // after MoveSelection wraps from the first row to the last.
            ClampScroll(level);

            int y = MenuY;
            DrawRect(MenuX, y, MenuWidth, BannerHeight, Accent);
            DrawText("TURF WAR", MenuX + MenuWidth / 2, y + 6, 1f, Color.White, true, GTA.Font.Pricedown);
            y += BannerHeight;

            DrawRect(MenuX, y, MenuWidth, CrumbHeight, BarBackground);
            DrawText(level.Title, MenuX + 10, y + 4, 0.32f, TextNormal);
            // The counter is 1-based, so the third of nine items reads "3/9".
            if (level.Items.Count > 0)
                DrawText(string.Format("{0}/{1}", level.Selected + 1, level.Items.Count), MenuX + MenuWidth - 34, y + 4, 0.32f, TextDim, true);
            y += CrumbHeight;

            // At most VisibleRows rows are drawn, starting at Scroll and stopping at the end of
            // the list.
            int end = Math.Min(level.Scroll + VisibleRows, level.Items.Count);
            for (int i = level.Scroll; i < end; i++)
            {
                MenuItem item = level.Items[i];
                bool selected = i == level.Selected;
                DrawRect(MenuX, y, MenuWidth, RowHeight, selected ? AccentBright : RowBackground);
                DrawText(item.Label, MenuX + 10, y + 4, 0.33f, selected ? TextSelected : TextNormal);

                // A toggle label takes precedence over the submenu arrow. The ON/OFF text comes
                // from calling GetToggleValue every frame, so it follows flag changes made
                // anywhere.
                string right = item.GetToggleValue != null ? (item.GetToggleValue() ? "ON" : "OFF")
                    : item.Children != null ? ">" : "";
                if (right.Length > 0)
                    DrawText(right, MenuX + MenuWidth - 26, y + 4, 0.33f, selected ? TextSelected : TextDim, true);
                y += RowHeight;
            }

            // The hint bar appears only when the list is longer than the window. It does not
            // change with the scroll direction.
            if (level.Items.Count > VisibleRows)
            {
                DrawRect(MenuX, y, MenuWidth, HintHeight, BarBackground);
                DrawText("^  v", MenuX + MenuWidth / 2, y + 2, 0.28f, TextDim, true);
                y += HintHeight;
            }

            DrawRect(MenuX, y, MenuWidth, 2, Accent);
            y += 2;

            DrawRect(MenuX, y, MenuWidth, DescHeight, BarBackground);
            // A null description or an empty level draws an empty string.
            string description = level.Items.Count > 0 ? (level.Items[level.Selected].Description ?? "") : "";
            DrawText(description, MenuX + 10, y + 5, 0.28f, TextDim);
            y += DescHeight;

            DrawRect(MenuX, y, MenuWidth, HintHeight, RowBackground);
            DrawText(ControlHint, MenuX + 10, y + 2, 0.26f, TextDim);
        }

        /// <summary>
        /// This moves Scroll just far enough to keep Selected within VisibleRows. With 12 items and
        /// Selected 11, Scroll becomes 11 - 10 + 1 = 2, so rows 2 to 11 are drawn.
        /// </summary>
        private static void ClampScroll(Level level)
        {
            if (level.Selected < level.Scroll) level.Scroll = level.Selected;
            if (level.Selected >= level.Scroll + VisibleRows) level.Scroll = level.Selected - VisibleRows + 1;
            // The final check guards against a negative scroll position.
            if (level.Scroll < 0) level.Scroll = 0;
        }

        /// <summary>
        /// Right and Accept both activate. Cancel is ignored while RB is held, leaving that combo
        /// to PollToggleCombo.
        /// </summary>
        private void PollGamepad()
        {
            if (Game.IsControlJustPressed(0, GTA.Control.FrontendUp)) MoveSelection(-1);
            if (Game.IsControlJustPressed(0, GTA.Control.FrontendDown)) MoveSelection(1);
            if (Game.IsControlJustPressed(0, GTA.Control.FrontendRight)) Activate();
            if (Game.IsControlJustPressed(0, GTA.Control.FrontendLeft)) Back();
            if (Game.IsControlJustPressed(0, GTA.Control.FrontendAccept)) Activate();
            if (Game.IsControlJustPressed(0, GTA.Control.FrontendCancel) && !Game.IsControlPressed(0, GTA.Control.FrontendRb)) Back();
        }

        /// <summary>
        /// DisableControlThisFrame lasts only one frame. It is therefore repeated from Draw on
        /// every open frame and from PollToggleCombo during the suppression window.
        /// </summary>
        private static void SuppressGameplayControls()
        {
            Game.DisableControlThisFrame(0, GTA.Control.MoveLeftRight);
            Game.DisableControlThisFrame(0, GTA.Control.MoveUpDown);
            Game.DisableControlThisFrame(0, GTA.Control.LookLeftRight);
            Game.DisableControlThisFrame(0, GTA.Control.LookUpDown);
            Game.DisableControlThisFrame(0, GTA.Control.Attack);
            Game.DisableControlThisFrame(0, GTA.Control.Attack2);
            Game.DisableControlThisFrame(0, GTA.Control.Aim);
            Game.DisableControlThisFrame(0, GTA.Control.MeleeAttack1);
            Game.DisableControlThisFrame(0, GTA.Control.MeleeAttack2);
            Game.DisableControlThisFrame(0, GTA.Control.MeleeAttackLight);
            Game.DisableControlThisFrame(0, GTA.Control.MeleeAttackHeavy);
            Game.DisableControlThisFrame(0, GTA.Control.Detonate);
            Game.DisableControlThisFrame(0, GTA.Control.Cover);
            Game.DisableControlThisFrame(0, GTA.Control.Duck);
            Game.DisableControlThisFrame(0, GTA.Control.Jump);
            Game.DisableControlThisFrame(0, GTA.Control.Sprint);
            Game.DisableControlThisFrame(0, GTA.Control.Enter);
            Game.DisableControlThisFrame(0, GTA.Control.VehicleExit);
            Game.DisableControlThisFrame(0, GTA.Control.Context);
            Game.DisableControlThisFrame(0, GTA.Control.ContextSecondary);
            Game.DisableControlThisFrame(0, GTA.Control.Talk);
            Game.DisableControlThisFrame(0, GTA.Control.SpecialAbility);
            Game.DisableControlThisFrame(0, GTA.Control.SpecialAbilitySecondary);
            Game.DisableControlThisFrame(0, GTA.Control.SpecialAbilityPC);
            Game.DisableControlThisFrame(0, GTA.Control.Phone);
            Game.DisableControlThisFrame(0, GTA.Control.CharacterWheel);
            Game.DisableControlThisFrame(0, GTA.Control.SelectWeapon);
            Game.DisableControlThisFrame(0, GTA.Control.MultiplayerInfo);
            Game.DisableControlThisFrame(0, GTA.Control.VehicleRadioWheel);
            Game.DisableControlThisFrame(0, GTA.Control.SaveReplayClip);
            Game.DisableControlThisFrame(0, GTA.Control.ReplayStartStopRecording);
            Game.DisableControlThisFrame(0, GTA.Control.ReplayStartStopRecordingSecondary);
            Game.DisableControlThisFrame(0, GTA.Control.ReplayRecord);
            Game.DisableControlThisFrame(0, GTA.Control.ReplaySnapmaticPhoto);
        }

        /// <summary>
        /// This does nothing without a living ped, in a vehicle, or when the player is neither in
        /// cover nor entering it. Otherwise ClearAll drops every current task.
        /// </summary>
        private static void StandUpFromCover()
        {
            Ped player = Game.Player.Character;
            if (player == null || !player.Exists()) return;
            if (player.IsInVehicle()) return;
            if (!player.IsInCover() && !player.IsGoingIntoCover) return;
            player.Task.ClearAll();
        }

        /// <summary>
        /// A new rectangle is built and drawn on each call. Nothing persists, so the menu must be
        /// redrawn every frame.
        /// </summary>
        private static void DrawRect(int x, int y, int width, int height, Color color)
        {
            new UIRectangle(new Point(x, y), new Size(width, height), color) { Enabled = true }.Draw();
        }

        /// <summary>
        /// When centered is true, x is the horizontal centre of the text rather than its left edge.
        /// </summary>
        private static void DrawText(string caption, int x, int y, float scale, Color color, bool centered = false, GTA.Font font = GTA.Font.ChaletLondon)
        {
            new UIText(caption, new Point(x, y), scale, color, font, centered) { Enabled = true, Shadow = true }.Draw();
        }

        /// <summary>
        /// A non-null GetToggleValue marks a toggle row and non-null Children marks a submenu row.
        /// Either may be combined with OnActivate.
        /// </summary>
        private sealed class MenuItem
        {
            public string Label;
            public string Description;
            public Func<bool> GetToggleValue;
            public Action OnActivate;
            public List<MenuItem> Children;
        }

        /// <summary>
        /// Selected indexes Items. Scroll is the index of the first row drawn.
        /// </summary>
        private sealed class Level
        {
            public string Title;
            public List<MenuItem> Items;
            public int Selected;
            public int Scroll;
        }
    }
}
