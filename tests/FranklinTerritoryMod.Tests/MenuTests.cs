/*
 * Drives the TURF WAR menu with number-pad keys and gamepad controls, mostly through ModHost.Pick.
 * Pick opens the menu with L, steps down to the root item and then to each sub-item with NumPad2,
 * and selects each with NumPad5. It then closes the menu with L. Pick counts its presses from the
 * last root it picked, which assumes the menu reopens on that item, so hand-typed menu keys start
 * from there too. Root items 0 to 3 are Campaign, Crew, Territories and Settings. Checks read the
 * last drawn screen, notifications, the world's peds, blips and vehicles, and the save file.
 */
using System.IO;
using System.Linq;
using GTA;
using GTA.Native;
using Xunit;

namespace FranklinTerritoryMod.Tests
{
    public class MenuTests : ModHost
    {
        [Fact]
        public void MenuKeysOpenMoveWrapSelectAndGoBack()
        {
            Type("L");
            // L opens the main menu on the first of its four items, each of which leads to a
            // submenu.
            Assert.StartsWith("screen: TURF WAR | MAIN MENU | 1/4 | Campaign | > | Crew | > | Territories | > | Settings | > | Start, pause", LastScreen);
            // NumPad8 at the top wraps round to the last item, 4/4.
            Type("NumPad8");
            Assert.Contains("| 4/4 |", LastScreen);
            // NumPad2 wraps back to Campaign, and NumPad5 opens its six-item submenu.
            Type("NumPad2", "NumPad5");
            Assert.StartsWith("screen: TURF WAR | CAMPAIGN | 1/6 | Start Nearest Campaign |", LastScreen);
            // NumPad4 goes back up to the main menu.
            Type("NumPad4");
            Assert.Contains("MAIN MENU | 1/4", LastScreen);
            // NumPad6 leaves the main menu as it is, and L then closes the menu and opens it
            // again.
            Type("NumPad6", "L", "L");
            Assert.Contains("MAIN MENU", LastScreen);
            // Back closes the menu, and the runner then draws nothing.
            Type("Back");
            Assert.Equal("screen: (nothing drawn)", LastScreen);

            // Menu keys are taken even while the menu is closed, and do nothing then.
            Type("NumPad5", "NumPad6");
            Assert.Equal("screen: (nothing drawn)", LastScreen);
            Assert.DoesNotContain("Campaign started", Said);
        }

        [Fact]
        public void CampaignMenuStartsPausesResumesAndSkipsToTheCapture()
        {
            Type("move -224 -1539 30");
            // Campaign item 1 pauses or resumes a campaign, and with nothing in progress it only
            // says so.
            Pick(0, 1);
            Assert.Contains("notify: No in-progress campaign nearby.", Output);
            // Item 0 starts the nearest campaign, here against Village Stone Bloods.
            Pick(0, 0);
            Assert.Contains("notify: Campaign started against Village Stone Bloods.", Output);

            // Pausing removes the wave, leaving no hostile peds, and resuming brings back all
            // eight defenders.
            Pick(0, 1);
            Assert.Contains("notify: Paused the campaign against Village Stone Bloods -- progress saved.", Output);
            Assert.Equal(0, Defenders);
            Pick(0, 1);
            Assert.Contains("notify: Resumed the campaign against Village Stone Bloods.", Output);
            Assert.Equal(8, Defenders);

            // Item 2 skips a day. Two skips reach day three, whose wave has 14 defenders.
            Pick(0, 2);
            Pick(0, 2);
            Assert.Equal(2, Count("notify: Skipped ahead a day for Village Stone Bloods (Chamberlain Hills (rec centre court)) -- next wave inbound, waypoint set."));
            Assert.Equal(14, Defenders);
            // Day 3 skipped is the capture, which tells of itself.
            Pick(0, 2);
            Assert.Contains("notify: TERRITORY CAPTURED: Village Stone Bloods now flies Franklin's colors.", Output);
            // The capture notice takes the place of a third skip notice, so the count stays at
            // two.
            Assert.Equal(2, Count("Skipped ahead"));
            // With the block captured, no campaign is left near the player.
            Pick(0, 2);
            Assert.Contains("notify: No active campaign nearby to skip ahead.", Output);
        }

        [Fact]
        public void CampaignMenuSetsTheWaypointAndClearsModMemory()
        {
            Type("move -224 -1539 30");
            // Item 3 sets the waypoint on the nearest block, at -224,-1539.
            Pick(0, 3);
            Assert.Contains("notify: Waypoint set: Village Stone Bloods (Chamberlain Hills (rec centre court)).", Output);
            Assert.Contains("SET_NEW_WAYPOINT(-224, -1539)", Function.Calls);

            // Item 4 on a fresh game has nothing to clear.
            Pick(0, 4);
            Assert.Contains("notify: Nothing to clear", Said);
            Type("F8", "kill");
            // Peds are counted after the kill. Clearing frees the eight wave slots, so the notice
            // reports that count minus eight.
            int peds = World.GetAllPeds().Length;
            Pick(0, 4);
            Assert.Contains("notify: Cleared 8 ped slots -- " + (peds - 8) + " peds loaded now.", Output);
        }

        [Fact]
        public void RestartAsksFirstThenHandsEveryBlockBack()
        {
            Type("move -224 -1539 30", "F8");
            // Three day skips capture the block, and its blip takes colour 43.
            Pick(0, 2); Pick(0, 2); Pick(0, 2);
            Assert.Equal((BlipColor)43, BlipOf(Village).Color);

            // Campaign item 5 opens the restart prompt. Choosing the prompt's first option
            // restarts nothing, since F6 still counts one block controlled.
            Pick(0, 5, 0);
            Assert.Contains("notify: Restart the conquest? You would lose 1 captured block. Choose below.", Output);
            Type("F6");
            Assert.Contains("1 controlled", Said);

            // The menu reopens on Campaign, and NumPad5 enters it. NumPad8 wraps to item 5,
            // NumPad5 opens the prompt, and NumPad2 then NumPad5 picks its second option, which
            // confirms.
            Type("L", "NumPad5", "NumPad8", "NumPad5", "NumPad2", "NumPad5");
            Assert.Contains("notify: Conquest restarted -- 1 block handed back to the gangs.", Output);
            // The restart banner is drawn in place of the menu.
            Assert.Equal("screen: CONQUEST RESTARTED | South Central is back in play | All 14 blocks are enemy turf again. | Start with whatever borders Franklin's own.", LastScreen);
            Assert.NotEqual((BlipColor)43, BlipOf(Village).Color);
            // The save now lists the block as held by its own gang, with the status Enemy and no
            // campaign phase.
            Assert.Contains("Territory=village_stone_bloods;village_stone_bloods;Enemy;None;", File.ReadAllText(SaveManager.Location));
            // After the banner, L opens the menu again.
            Type("L");
            Assert.Contains("MAIN MENU", LastScreen);
        }

        [Fact]
        public void CrewMenuRecruitsEachClassUpToSeven()
        {
            // Crew items 0 to 2 recruit an Assault, a Heavy and a Sniper, with accuracy 70, 55 and
            // 85 in that order, and each gets its own map blip.
            Pick(1, 0);
            Pick(1, 1);
            Pick(1, 2);
            Assert.Contains("notify: Recruited a Assault. Crew: 1/7.", Output);
            Assert.Contains("notify: Recruited a Heavy. Crew: 2/7.", Output);
            Assert.Contains("notify: Recruited a Sniper. Crew: 3/7.", Output);
            Assert.Equal(new[] { 70, 55, 85 }, World.GetAllPeds().Where(p => !p.IsPlayer).Select(p => p.Accuracy));
            Assert.Equal(3, World.Blips.Count(b => b.Name != null && b.Name.StartsWith("Franklin's Crew")));

            // Four more Assault recruits bring the crew to seven, and the fifth is refused.
            for (int i = 0; i < 5; i++) Pick(1, 0);
            Assert.Contains("notify: Franklin's crew is full (7 max). Dismiss someone first.", Output);

            // One recruit is killed. After the F9 tick the loss is reported exactly once, and the
            // crew count drops to 6/7.
            Ped fallen = World.GetAllPeds().First(p => !p.IsPlayer);
            fallen.TakeDamage(1000, null);
            Type("F9");
            Assert.Single(Output, l => l.EndsWith(" down. Franklin's crew: 6/7."));
        }

        [Fact]
        public void CrewMenuCallsResuppliesDrivesReportsAndDismisses()
        {
            // Crew item 3 calls the crew in, and without recruits it refuses.
            Pick(1, 3);
            Assert.Contains("notify: No crew available to call in right now.", Output);
            Pick(1, 0);
            Ped recruit = World.GetAllPeds().Single(p => !p.IsPlayer);
            // After the player moves 100 units away, calling in brings the recruit back to within
            // 5 units.
            Type("move 100 0 30");
            Pick(1, 3);
            Assert.Contains("notify: Crew called in (1 regrouped).", Output);
            Assert.True((recruit.Position - Game.Player.Character.Position).Length() < 5f);

            // Item 7 resupplies, and the damaged recruit goes back to 200 health.
            recruit.TakeDamage(100, null);
            Pick(1, 7);
            Assert.Contains("notify: Crew patched up (1 back to full health and armor).", Output);
            Assert.Equal(200, recruit.Health);

            // Item 5 sets a waypoint to the crew vehicle and needs one to exist. Item 4 drops one
            // about 12 m away.
            Pick(1, 5);
            Assert.Contains("notify: No crew vehicle out there. Use \"Spawn Crew Vehicle\" to drop one.", Output);
            Pick(1, 4);
            Assert.Contains("notify: Crew vehicle dropped nearby (1 assigned). It's marked on your map.", Output);
            Pick(1, 5);
            Assert.Contains("notify: Waypoint set to the crew vehicle (12m away).", Output);
            // Item 6 reports the crew, with one line per member giving the task, health and
            // distance.
            Pick(1, 6);
            Assert.Contains("notify: Franklin's crew: 1/7 active, 1 vehicle(s).", Output);
            Assert.Contains("notify: Assault: following, 100% HP, 3m", Output);

            // Item 8 dismisses the crew. The vehicle and every crew blip are gone, and the recruit
            // is no longer persistent.
            Pick(1, 8);
            Assert.Contains("notify: Franklin's crew has been dismissed.", Output);
            Assert.Empty(World.Entities.OfType<Vehicle>());
            Assert.DoesNotContain(World.Blips, b => b.Name == "Crew Vehicle" || b.Name.StartsWith("Franklin's Crew"));
            Assert.False(recruit.IsPersistent);
        }

        [Fact]
        public void HornInTheCrewVehicleRecallsTheCrewWhenTheSettingIsOn()
        {
            // Five recruits and a crew vehicle. Entering the vehicle seats three of them, and the
            // horn recalls the two left outside.
            for (int i = 0; i < 5; i++) Pick(1, 0);
            Pick(1, 4);
            Vehicle car = World.Entities.OfType<Vehicle>().Single();
            Type("move " + car.Position.X + " " + car.Position.Y + " 30", "control Enter");
            Assert.Same(car, Game.Player.Character.CurrentVehicle);
            Assert.Equal(3, car.Passengers.Length);

            Type("control VehicleHorn");
            Assert.Contains("notify: Crew moving in (2).", Output);
            // Settings item 6 turns Horn Recalls Crew off. The horn cooldown is then cleared, so
            // only the setting can hold the recall back.
            Pick(3, 6);
            MakeDue("_recruitment", "_nextHornRecall");
            // Output is cleared so that the first recall's notice cannot match.
            Output.Clear();
            Type("control VehicleHorn");
            Assert.DoesNotContain("Crew moving in", Said);
        }

        [Fact]
        public void TerritoriesMenuShowsNearestOpenAndAllBlocks()
        {
            Type("move -224 -1539 30");
            // Territories item 0 shows the nearest block, still enemy. Item 1 lists the four
            // blocks open to attack, and the line after its count names Village Stone Bloods.
            Pick(2, 0);
            Assert.Contains("subtitle: Village Stone Bloods -- Owner: Village Stone Bloods -- Status: Enemy -- Str 7/10 Diff 6/10 Value 6/10", Output);
            Pick(2, 1);
            Assert.Contains("notify: 4 territories open to attack -- use \"Start Nearest Campaign\".", Output);
            Assert.Equal("notify: Village Stone Bloods (Chamberlain Hills (rec centre court))", Output[Output.FindIndex(l => l.Contains("open to attack")) + 1]);
            // Item 2 lists all 14 blocks, none of them taken yet.
            Pick(2, 2);
            Assert.Contains("notify: Turf: 0 held, 0 contested, 14 enemy, 14 total.", Output);
            Assert.Equal(14, Count("): ENEMY"));
        }

        [Fact]
        public void SettingsMenuFlipsEachToggleAndTheHudShowsTheConquest()
        {
            // NumPad8 wraps up from Campaign to Settings, the last root item, and NumPad5 opens
            // it.
            Type("L", "NumPad8", "NumPad5");
            Assert.Contains("Territory HUD | OFF | Suppress Police | ON | Enemy Blips | ON | Ambient Gang Members | ON | Attack Starts Campaign | ON | Presence Starts Campaign | ON | Horn Recalls Crew | ON | Turf Income | ON | Gang Tweets | ON", LastScreen);
            // For all nine toggles, NumPad5 flips the toggle and NumPad2 moves on to the next one.
            for (int i = 0; i < 9; i++) Type("NumPad5", "NumPad2");
            Assert.Contains("Territory HUD | ON | Suppress Police | OFF | Enemy Blips | OFF | Ambient Gang Members | OFF | Attack Starts Campaign | OFF | Presence Starts Campaign | OFF | Horn Recalls Crew | OFF | Turf Income | OFF | Gang Tweets | OFF", LastScreen);
            // With the HUD now on, its panel shows the conquest totals and the crew count.
            Assert.Contains("FRANKLIN TERRITORY CONTROL | Controlled 0   Contested 0   Enemy 14   Total 14   Crew 0/7", LastScreen);

            // L closes the menu, so the HUD is the last screen drawn.
            Type("L", "move -224 -1539 30", "F8");
            Assert.StartsWith("screen: FRANKLIN TERRITORY CONTROL | Controlled 0   Contested 1   Enemy 13   Total 14   Crew 0/7 | ACTIVE: Village Stone Bloods -- Day 1 of 3 (Pressure) -- Defenders left: 8", LastScreen);
            Assert.Equal(15, World.Blips.Count);   // the blocks' own, none on the defenders
            // With ambient gang members off, every non-player ped is a defender hostile to the
            // player.
            Assert.DoesNotContain(World.GetAllPeds(), p => !p.IsPlayer && !World.Hates(p.RelationshipGroup, Game.Player.Character.RelationshipGroup));
        }

        [Fact]
        public void GamepadOpensWithRbAndBAndDrivesEverySubmenu()
        {
            // Without RB held together with B, down and accept do not open the menu.
            Type("control FrontendDown", "control FrontendAccept");
            Assert.DoesNotContain("screen: TURF WAR", Said);
            // RB and B pressed together open the main menu.
            Type("move -224 -1539 30", "control FrontendRb FrontendCancel");
            Assert.Contains("MAIN MENU | 1/4", LastScreen);

            // Right enters Campaign, and accept starts the nearest campaign.
            Type("control FrontendRight", "control FrontendAccept");
            Assert.Contains("notify: Campaign started against Village Stone Bloods.", Output);
            // Cancel goes back to the main menu, down moves to Crew, the first accept enters it
            // and the second recruits an Assault.
            Type("control FrontendCancel", "control FrontendDown", "control FrontendAccept", "control FrontendAccept");
            Assert.Contains("notify: Recruited a Assault. Crew: 1/7.", Output);
            // Left goes back, down moves to Territories and accept enters it. Up wraps to the last
            // item, the full list, and accept runs it.
            Type("control FrontendLeft", "control FrontendDown", "control FrontendAccept", "control FrontendUp", "control FrontendAccept");
            Assert.Contains("notify: Turf: 0 held, 1 contested, 13 enemy, 14 total.", Output);
            // Down moves to Settings, right enters it, and accept flips its first toggle, the
            // Territory HUD.
            Type("control FrontendLeft", "control FrontendDown", "control FrontendRight", "control FrontendAccept");
            Assert.True(FranklinModSettings.ShowTerritoryHud);

            Type("control FrontendRb FrontendCancel");
            Assert.StartsWith("screen: FRANKLIN TERRITORY CONTROL", LastScreen);
            // Opening the menu with the combo and cancelling twice also ends with the HUD drawn.
            Type("control FrontendRb FrontendCancel", "control FrontendCancel", "control FrontendCancel");
            Assert.StartsWith("screen: FRANKLIN TERRITORY CONTROL", LastScreen);
        }
    }
}
