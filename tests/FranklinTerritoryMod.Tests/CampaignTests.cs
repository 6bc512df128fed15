/*
 * Plays territory campaigns the way a player would: ModHost's Type runs typed commands and key
 * presses. Each test checks notifications, screen text, money, wanted level, blips or defender
 * counts. Most tests end by switching one FranklinModSettings flag off and showing that its
 * feature stops.
 */
using System.IO;
using System.Linq;
using GTA;
using GTA.Native;
using Xunit;

namespace FranklinTerritoryMod.Tests
{
    public class CampaignTests : ModHost
    {
        [Fact]
        public void ThreeDayCampaignTypedAsInTheReadmeCapturesWithPayout()
        {
            Type("move -224 -1539 30", "F8", "kill");
            Assert.Equal("screen: DAY 1 COMPLETE | Village Stone Bloods | Defenders eliminated: 8 | Hold the block -- they'll push back tomorrow.", LastScreen);
            // A cleared day still waits for the game clock.
            Type("hours 23", "F9");
            Assert.DoesNotContain("Day2Escalation", Said);

            Type("hours 1");
            Assert.Contains("notify: Territory Alert: Village Stone Bloods -- Day 2 of 3. 11 defenders inbound.", Output);
            Type("kill", "hours 24");
            // Defenders grow by three per day: 8, then 11, then 14.
            Assert.Contains("notify: Territory Alert: Village Stone Bloods -- Day 3 of 3. 14 defenders inbound.", Output);
            Type("kill");

            // The capture pays $52,000 into the player's money and leaves no dead non-player peds
            // behind.
            Assert.Contains("notify: Takeover payout: $52,000 from Village Stone Bloods.", Output);
            Assert.Equal(52000, Game.Player.Money);
            Assert.Contains("notify: TERRITORY CAPTURED: Village Stone Bloods now flies Franklin's colors.", Output);
            Assert.Equal("screen: TERRITORY CAPTURED | Village Stone Bloods | Franklin's colors fly here now.", LastScreen);
            Assert.Equal((BlipColor)43, BlipOf(Village).Color);
            Assert.Equal(0, World.GetAllPeds().Count(p => !p.IsPlayer && p.IsDead));
        }

        [Fact]
        public void HeldBlocksPayTurfIncomeEveryGameDayWhileTheSettingIsOn()
        {
            // The override save holds two blocks from the start. With the flag off, the next 24
            // hours add no second income notice.
            File.WriteAllText("scripts/FranklinTerritoryMod.override.save", Held("village_stone_bloods", "barrio_18th"));
            Start();
            Type("F9", "hours 24");
            Assert.Contains("notify: Turf income: $1,200 from 2 blocks.", Output);
            Assert.Equal(1200, Game.Player.Money);

            FranklinModSettings.TurfIncomeEnabled = false;
            Type("hours 24");
            Assert.Equal(1, Count("Turf income"));
        }

        [Fact]
        public void PoliceAreHeldAtZeroAfterAWaveWhileTheSettingIsOn()
        {
            Type("move -224 -1539 30", "F8");
            // A wanted level of 3 set before the wave is back at 0 after it; with the flag off,
            // the same 3 stays.
            Game.Player.WantedLevel = 3;
            Type("kill");
            Assert.Equal(0, Game.Player.WantedLevel);

            FranklinModSettings.SuppressPoliceDuringConquest = false;
            Game.Player.WantedLevel = 3;
            Type("F9");
            Assert.Equal(3, Game.Player.WantedLevel);
        }

        [Fact]
        public void LingeringOnFootStartsTheBlocksCampaignOrSaysWhyNot()
        {
            // Lingering at Barrio 18th, which borders no held block, only explains why and names
            // the block to take first.
            Type("move -370 -1480 30");
            MakeDue("_ambient", "_presenceSince");
            Type("F9");
            Assert.Contains("subtitle: Can't claim Barrio 18th Street yet. Franklin only pushes into turf bordering ground he already holds.", Output);
            Assert.Contains("notify: Take Village Stone Bloods (Chamberlain Hills (rec centre court)) first -- open the menu (L or RB+B) and choose Start Nearest Campaign.", Output);

            Type("move -224 -1539 30");
            MakeDue("_ambient", "_presenceSince");
            Type("F9");
            Assert.Contains("notify: They've clocked Franklin on their block -- Village Stone Bloods is coming out to meet him.", Output);
            Assert.Equal(8, Defenders);

            // With the flag off, lingering at another block must not call its gang out, even over
            // two checks.
            FranklinModSettings.PresenceStartsCampaign = false;
            Type("move -350 -1320 30");
            MakeDue("_ambient", "_presenceSince");
            Type("F9", "F9");
            Assert.DoesNotContain("Street Saints 13 is coming out", Said);
        }

        [Fact]
        public void ShootingAnAmbientGangMemberStartsTheBlocksCampaign()
        {
            Ped member = AmbientMemberAt("-370 -1480 30");
            // Damage from the player's character counts as an attack, and at Barrio 18th it is
            // refused as out of reach.
            member.TakeDamage(10, Game.Player.Character);
            Type("F9");
            Assert.Contains("notify: Barrio 18th Street is out of reach -- it doesn't border any of Franklin's territory.", Output);

            FranklinModSettings.AttackStartsCampaign = false;
            AmbientMemberAt("-224 -1539 30").TakeDamage(10, Game.Player.Character);
            Type("F9");
            Assert.DoesNotContain("opened fire", Said);

            // With the flag back on, the same attack at Village Stone Bloods starts the campaign
            // with 8 defenders.
            FranklinModSettings.AttackStartsCampaign = true;
            AmbientMemberAt("-224 -1539 30").TakeDamage(10, Game.Player.Character);
            Type("F9");
            Assert.Contains("notify: Franklin's crew opened fire in Village Stone Bloods -- the block is heating up.", Output);
            Assert.Equal(8, Defenders);
        }

        /// <summary>A gang member the ambient population places around the player at the given spot.</summary>
        Ped AmbientMemberAt(string position)
        {
            // Every ped is recorded before the move, so a new member is any ped not in that
            // record.
            Ped[] before = World.GetAllPeds();
            Type("move " + position);
            // A scan may place nobody: its spots are random and only those inside the block count.
            while (World.GetAllPeds().All(before.Contains))
            {
                MakeDue("_ambient", "_nextScan");
                Type("F9");
            }
            return World.GetAllPeds().First(p => !before.Contains(p));
        }

        [Fact]
        public void GangTweetIsATauntFromAnEnemyBlockWithAChime()
        {
            MakeDue("_tweets", "_nextTweet");
            Type("F9");
            string tweet = Output.Single(l => l.StartsWith("notify: @"));
            // The handle must be an @, then letters or digits, an underscore and letters, and then
            // the message.
            Assert.Matches(@"^notify: @[A-Za-z0-9]+_[A-Za-z]+ \S", tweet);
            Assert.Contains("PLAY_SOUND_FRONTEND(-1, Menu_Accept, HUD_FRONTEND_DEFAULT_SOUNDSET, True)", Function.Calls);

            FranklinModSettings.GangTweetsEnabled = false;
            MakeDue("_tweets", "_nextTweet");
            Type("F9");
            // With tweets off, a forced due time still adds no second tweet.
            Assert.Equal(1, Count("notify: @"));
        }
    }
}
