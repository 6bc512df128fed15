/*
 * Drives the territory script by its function keys and checks what the runner prints. Each test
 * types lines through ModHost.Type, which sends one line and then runs one tick. It then checks
 * notifications, subtitles, drawn screens, native calls and the number of hostile peds. MakeDue
 * clears a private due time so that a wait runs on the next tick. The last test writes an ini
 * beside the assembly and calls Start again, so the new host reads the rebound keys.
 */
using System.IO;
using System.Linq;
using GTA;
using GTA.Native;
using Xunit;

namespace FranklinTerritoryMod.Tests
{
    public class KeyTests : ModHost
    {
        [Fact]
        public void F6ListsEveryBlockWithItsStatus()
        {
            // F8 at the rec centre court makes Village Stone Bloods contested, so F6 counts 0
            // controlled, 1 contested and the other 13 of the 14 as enemy.
            Type("move -224 -1539 30", "F8", "F6");

            Assert.Contains("notify: Franklin Territories: 0 controlled, 1 contested, 13 enemy, 14 total.", Output);
            Assert.Contains("notify: Village Stone Bloods (Chamberlain Hills (rec centre court)): CONTESTED (Day1Pressure)", Output);
            Assert.Equal(13, Count("): ENEMY"));
            // Franklin's home turf is not one of the listed blocks, in any printed line.
            Assert.DoesNotContain("Franklin's Turf (", Said);
        }

        [Fact]
        public void F7ShowsTheNearestBlockAndF9TheCoordinates()
        {
            // The first F7 runs at the start position, where the nearest block is Ginger Street
            // G's. After the move and F8, the second F7 shows Village Stone Bloods as contested,
            // and F9 prints the player's position.
            Type("F7", "move -224 -1539 30", "F8", "F7", "F9");

            Assert.Contains("subtitle: Ginger Street G's -- Owner: Ginger Street G's -- Status: Enemy -- Str 6/10 Diff 5/10 Value 6/10", Output);
            Assert.Contains("subtitle: Village Stone Bloods -- Owner: Village Stone Bloods -- Status: Contested -- Str 7/10 Diff 6/10 Value 6/10 -- Campaign: Day1Pressure", Output);
            Assert.Contains("subtitle: X=-224.0 Y=-1539.0 Z=30.0", Output);
        }

        [Fact]
        public void F8StartsTheNearestBorderingBlockUntilNoneIsLeft()
        {
            // From -150,-1600 the nearest bordering block is Village Stone Bloods. Its centre,
            // -224,-1539, becomes the map waypoint.
            Type("move -150 -1600 30", "F8");
            Assert.Contains("notify: Territory Alert: Village Stone Bloods -- Day 1 of 3. 8 defenders inbound.", Output);
            Assert.Contains("notify: Campaign started against Village Stone Bloods.", Output);
            Assert.Equal(8, Defenders);
            Assert.Contains("SET_NEW_WAYPOINT(-224, -1539)", Function.Calls);

            // Only the four blocks bordering Franklin's home are open; with all four under way nothing is left.
            Type("F8", "F8", "F8", "F8");
            // The first start plus three of the four extra presses makes four starts, and the last
            // press finds nothing eligible.
            Assert.Equal(4, Count("notify: Campaign started against"));
            Assert.Contains("notify: No eligible territory nearby. Franklin can only campaign against territories bordering land he already controls.", Output);
        }

        [Fact]
        public void FarWaveWaitsWithOneNoticeUntilThePlayerArrives()
        {
            // Without a move, F8 picks Boulevard Mafia Crips, which is far from the player, so its
            // wave is held back rather than spawned.
            Type("F8", "F6", "F6");
            // Clearing the retry time makes the next tick try the wave again, and the waiting
            // notice still shows only once.
            MakeDue("_campaign", "_waveRetryAt");
            Type("F6");

            Assert.Equal(1, Count("notify: Boulevard Mafia Crips: the Boulevard Mafia Crips are waiting for you -- head over and they'll show themselves."));
            Assert.Equal(0, Defenders);

            Type("move -975 -950 30");
            MakeDue("_campaign", "_waveRetryAt");
            Type("F6");
            Assert.Contains("notify: Territory Alert: Boulevard Mafia Crips -- Day 1 of 3. 9 defenders inbound.", Output);
            Assert.Equal(9, Defenders);
        }

        [Fact]
        public void F11BackdatesTheDayButOnlyAClearedWaveMovesOn()
        {
            // Before any campaign, F11 has nothing to advance.
            Type("F11");
            Assert.Contains("notify: No active campaign nearby to advance.", Output);

            Type("move -224 -1539 30", "F8", "F11", "F6");
            Assert.Contains("notify: [DEBUG] Forcing day-advance for Village Stone Bloods's campaign.", Output);
            // F11 backdates the day, but while defenders are alive the campaign stays on day one.
            Assert.DoesNotContain("Day2Escalation", Said);

            // Once the wave is killed, the backdated day moves the campaign to Day2Escalation with
            // 11 defenders.
            Type("kill", "F11", "F6");
            Assert.Contains("notify: Village Stone Bloods campaign: Day2Escalation", Output);
            Assert.Equal(11, Defenders);
        }

        [Fact]
        public void IniRebindsKeysIgnoresNumbersAndCanTurnTheComboOff()
        {
            // The ini sits beside the script's assembly under the same name. The finally block
            // deletes it so later tests keep the default keys.
            string ini = Path.ChangeExtension(typeof(FranklinTerritoryScript).Assembly.Location, ".ini");
            // f5 in lower case still binds F5. The numeric 112 leaves Start Nearest Campaign on
            // F8. None unbinds the list key, and EnableToggleCombo=False turns off RB+B.
            File.WriteAllText(ini, "[Keys]\nMenuKey=f5\nStartNearestCampaign=112\nListTerritories=None\n[Controller]\nEnableToggleCombo=False\n");
            try
            {
                Start();
                // L, F6 and RB+B now do nothing, because the menu moved to F5, the list key is
                // unbound and the combo is off.
                Type("L", "F6", "control FrontendRb FrontendCancel");
                Assert.DoesNotContain("screen: TURF WAR", Said);
                Assert.DoesNotContain("Franklin Territories", Said);

                Type("F5", "move -224 -1539 30", "F8");
                Assert.Contains("Num 8/2 Move   Num 5 Select   Num 4 Back   F5 Close", LastScreen);
                Assert.Contains("notify: Campaign started against Village Stone Bloods.", Output);
            }
            finally { File.Delete(ini); }
        }
    }
}
