/*
 * Posts a random gang taunt to the phone-style notification feed every few real-time minutes.
 * Update is polled each tick; when the wall-clock deadline passes it sets the next deadline first
 * and then fires, so a tweet that finds nothing to post still waits a full interval. A tweet picks
 * a random territory that is not home and not held by Franklin, builds a handle from its faction's
 * name plus a random alias, and fills a random template with a random crew name.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using GTA;
using GTA.Native;
using FranklinTerritoryMod.Model;

namespace FranklinTerritoryMod
{
    public sealed class GangTweetManager
    {
        private readonly TerritoryManager _territories;
        private DateTime _nextTweet;
        private readonly Random _rng = new Random();

        public GangTweetManager(TerritoryManager territories)
        {
            _territories = territories;
            // The first tweet therefore comes at least 180 seconds after the script starts.
            ScheduleNext();
        }

        // 3-7 real-time minutes -- close enough to "few in-game hours" since
        // GameTime can skip days while resting/driving.
        private void ScheduleNext()
        {
            // Random.Next excludes its upper bound, giving a delay of 180 to 419 seconds.
            _nextTweet = DateTime.Now.AddSeconds(_rng.Next(180, 420));
        }

        public void Update()
        {
            // While tweets are disabled, the deadline does not move, so re-enabling them after it
            // has passed fires on the next tick.
            if (!FranklinModSettings.GangTweetsEnabled) return;
            if (DateTime.Now < _nextTweet) return;
            ScheduleNext();
            FireTweet();
        }

        private void FireTweet()
        {
            // Contested territories stay in the pool; only Franklin-held ones and home are
            // excluded.
            var candidates = _territories.AllTerritories
                .Where(d => d.Id != "franklin_home")
                .Where(d => _territories.GetState(d.Id).Status != TerritoryStatus.Franklin)
                .ToList();
            // Once Franklin holds every territory, nothing is posted, though the next slot has
            // already been scheduled.
            if (candidates.Count == 0) return;

            var target = candidates[_rng.Next(candidates.Count)];
            var faction = _territories.GetFaction(target.FactionId);
            if (faction == null) return;

            // For example, a faction named "East Side-9" with alias "Dozer" gives
            // "@EastSide9_Dozer".
            string handle = "@" + GangSlug(faction.Name) + "_" + StreetAliases[_rng.Next(StreetAliases.Length)];
            string name = CrewNames[_rng.Next(CrewNames.Length)];
            // Crew name and alias are drawn independently, so the same word can appear in both the
            // handle and the body.
            string body = string.Format(Templates[_rng.Next(Templates.Length)], name);

            // Play a frontend chime, then post the tweet to the feed.
            Function.Call(Hash.PLAY_SOUND_FRONTEND,
                -1, "Menu_Accept", "HUD_FRONTEND_DEFAULT_SOUNDSET", true);
            // The handle is shown in bold blue, followed by a line break and the white message
            // body.
            UI.Notify("~b~~h~" + handle + "~h~~s~~n~~w~" + body);
        }

        // Keeps only the letters and digits of the faction name.
        private static string GangSlug(string factionName)
            => Regex.Replace(factionName, "[^A-Za-z0-9]", "");

        private static readonly string[] CrewNames = new[]{
            "Lamar", "Stretch", "Chop", "D-Loc", "Lil Repo", "Trigga", "Dre", "Boo", "Nine",
            "Casper", "Smokey", "Wicked", "Baby Insane", "Loco", "Menace", "Big Fase", "Spooky",
            "Ghost", "Ceej", "Ray Ray"
        };

        private static readonly string[] StreetAliases = new[]{
            "Trigga", "Menace", "BigFase", "LilTrigger", "Spooky", "Casper", "Dloc", "Wicked",
            "Repo", "Nine", "Loco", "Smokey", "Ghost", "Dre", "Silencer", "Wraith", "Reaper",
            "Dozer", "Trece", "Insane"
        };

        private static readonly string[] Templates = new[]{
            "Smoking on {0} chilling",
            "Ask {0} how that hot shit felt ahahaha",
            "{0} ran like a lil bitch when we rolled up on the block",
            "Tell {0} we still outside, ain't nothing changed",
            "{0} lucky we let him walk away breathing",
            "Y'all still sending {0} to do a grown man's job? lmao",
            "{0} owes us an apology fr fr",
            "Pull up anytime, {0} already know what's good",
            "{0} was hollering like a lil bitch when we hit the block",
            "Free advice: keep {0} at home next time",
            "{0} really thought he was that dude lmaooo",
            "Send {0} back out here, we got more for him",
        };
    }
}
