/*
 * Checks what the script keeps in scripts/FranklinTerritoryMod.save across runs of the runner.
 * Quit stops the host and Start builds a new one on the same folder. SaveLines reads the file back
 * between runs. An override file in the same folder, written by Held or as raw lines, is applied
 * at each launch on top of the save. The tests cover a saved capture and campaign, the override,
 * unreadable files, the end of the conquest and what quitting takes out of the world.
 */
using System.IO;
using System.Linq;
using GTA;
using Xunit;

namespace FranklinTerritoryMod.Tests
{
    public class SaveTests : ModHost
    {
        [Fact]
        public void ProgressSurvivesARestartOfTheRunner()
        {
            // The first-run notice names the save path, and the second launch must not show it
            // again.
            Assert.Contains("notify: Turf War: progress will be kept in " + Path.Combine("scripts", "FranklinTerritoryMod.save"), Output);
            Type("move -224 -1539 30", "F8");
            // This captures Village Stone Bloods, then starts a campaign against Street Saints 13
            // and recruits one crew member who is then killed.
            Pick(0, 2); Pick(0, 2); Pick(0, 2);
            Type("move -350 -1320 30", "F8");
            Pick(1, 0);
            World.GetAllPeds().Single(p => p.RelationshipGroup == Game.Player.Character.RelationshipGroup && !p.IsPlayer).TakeDamage(1000, null);
            Type("F9");
            // Quitting writes the save, and CrewLost counts the fallen recruit.
            Quit();
            Assert.Contains("CrewLost=1", SaveLines);

            Output.Clear();
            Start();
            // After the relaunch the campaign comes back with its phase, and the captured block
            // keeps blip colour 43.
            Type("move -350 -1320 30", "F6");
            Assert.DoesNotContain("progress will be kept", Said);
            Assert.Contains("notify: Village Stone Bloods (Chamberlain Hills (rec centre court)): FRANKLIN", Output);
            Assert.Contains("notify: Street Saints 13 (Strawberry): CONTESTED (Day1Pressure)", Output);
            Assert.Equal((BlipColor)43, BlipOf(Village).Color);
            // The day's wave comes back with the player.
            Assert.Contains("notify: Territory Alert: Street Saints 13 -- Day 1 of 3. 7 defenders inbound.", Output);
        }

        [Fact]
        public void OverrideIsAppliedOnEveryLaunchAndKeptInTheSave()
        {
            // The override holds Barrio 18th Street. Its empty date field is written to the save
            // as the default date.
            File.WriteAllText("scripts/FranklinTerritoryMod.override.save", Held("barrio_18th"));
            Start();
            Type("F6");
            Assert.Contains("notify: Barrio 18th Street (Strawberry / La Puerta border): FRANKLIN", Output);
            Assert.Contains("Territory=barrio_18th;franklin;Franklin;Captured;0001-01-01T00:00:00.0000000;True;False;0;False;", SaveLines);

            // Taken back in play, then handed over again at the next launch.
            Type("L", "NumPad5", "NumPad8", "NumPad5", "NumPad2", "NumPad5");
            // The menu restart made the block enemy again, and after Quit and Start the override
            // hands it back to Franklin.
            Quit();
            Start();
            Assert.Contains("Territory=barrio_18th;franklin;Franklin;", string.Join("\n", SaveLines));

            // With the override deleted, the held block comes from the save alone.
            File.Delete("scripts/FranklinTerritoryMod.override.save");
            Quit();
            Output.Clear();
            Start();
            Type("F6");
            Assert.Contains("notify: Barrio 18th Street (Strawberry / La Puerta border): FRANKLIN", Output);
        }

        [Fact]
        public void AnUnreadableSaveLoadsNothingAndGivesNoFirstRunNotice()
        {
            // The second field-poor Territory line makes this save unreadable.
            File.WriteAllText(SaveManager.Location, "CrewLost=2\nTerritory=village_stone_bloods;franklin\n");
            // A number too big for its field in the override is as unreadable as a word.
            File.WriteAllText("scripts/FranklinTerritoryMod.override.save", "CrewLost=99999999999\n");
            Output.Clear();
            Start();
            Type("F6");
            // Neither file is used. No first-run notice shows, because a save file already exists.
            Assert.DoesNotContain("progress will be kept", Said);
            Assert.Contains("notify: Franklin Territories: 0 controlled, 0 contested, 14 enemy, 14 total.", Output);
            // Nothing read before the bad value is kept.
            Quit();
            // Quit writes a new save, and the CrewLost of 2 from the unreadable file is not
            // carried over.
            Assert.Contains("CrewLost=0", SaveLines);
            Assert.Contains("Territory=village_stone_bloods;village_stone_bloods;Enemy;", string.Join("\n", SaveLines));
        }

        [Fact]
        public void ConquestFinishShowsTheGrandBannerOnceRatedByCrewLost()
        {
            // These are 13 blocks held through the override, which leaves Village Stone Bloods as
            // the last of the 14.
            string[] others = { "baldwin_hills", "barrio_18th", "street_saints_13", "clanton_14", "varrio_22nd", "holmes_street_watts",
                "compton_117", "primera_flats", "original_hood", "carver_park", "boulevard_mafia", "mission_row_locos", "textile_city_gz" };
            // With CrewLost=3 in the override, the finish is rated B.
            File.WriteAllText("scripts/FranklinTerritoryMod.override.save", "CrewLost=3\n" + Held(others));
            Start();
            Type("move -224 -1539 30", "F8");
            Pick(0, 2); Pick(0, 2); Pick(0, 2);
            // The grand banner shows once, and it takes the place of the usual capture banner.
            Assert.Equal(1, Count("| SOUTH CENTRAL CONQUERED | B RANKING | All 14 blocks fly Franklin's colors. | Last to fall: Village Stone Bloods. | Crew lost on the way: 3"));
            Assert.DoesNotContain("screen: TERRITORY CAPTURED", Said);

            // Nothing is left to take, and the gangs have nothing left to tweet from.
            Type("F8");
            Assert.Contains("notify: No eligible territory nearby. Franklin can only campaign against territories bordering land he already controls.", Output);
            // The tweet timer is cleared, so a tweet would come on this tick if any gang still had
            // turf.
            MakeDue("_tweets", "_nextTweet");
            Type("F9");
            Assert.DoesNotContain("notify: @", Said);

            Quit();
            Output.Clear();
            // After a relaunch the banner does not show again, and the save marks the conquest as
            // complete.
            Start();
            Type("F9");
            Assert.DoesNotContain("CONQUERED", Said);
            Assert.Contains("ConquestComplete=True", SaveLines);

            // Restarting the conquest from the menu clears the flag.
            Type("L", "NumPad5", "NumPad8", "NumPad5", "NumPad2", "NumPad5");
            Assert.Contains("ConquestComplete=False", SaveLines);
        }

        [Fact]
        public void AbortedSavesThenClearsWavesCrewAndBlips()
        {
            Type("move -224 -1539 30", "F8");
            // A recruit and a crew vehicle are still out when the runner quits.
            Pick(1, 0);
            Pick(1, 4);
            Ped recruit = World.GetAllPeds().Single(p => p.RelationshipGroup == Game.Player.Character.RelationshipGroup && !p.IsPlayer);
            Quit();

            // The campaign is saved first, then the wave, the blips and the vehicle are removed
            // and the recruit loses persistence.
            Assert.Contains("Territory=village_stone_bloods;village_stone_bloods;Contested;Day1Pressure;", string.Join("\n", SaveLines));
            Assert.Equal(0, Defenders);
            Assert.Empty(World.Blips);
            Assert.Empty(World.Entities.OfType<Vehicle>());
            Assert.False(recruit.IsPersistent);
        }
    }
}
