using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using FranklinTerritoryMod.Model;

namespace FranklinTerritoryMod
{
    /// <summary>
    /// Keeps the conquest between sessions in a plain text file under scripts/: one line per
    /// territory state keyed by territory id, the crew lost and the reward state. An optional
    /// override file of the same format is applied after the save on every launch.
    /// </summary>
    public sealed class SaveManager
    {
        public static readonly string Location = Path.Combine("scripts", "FranklinTerritoryMod.save");
        private static readonly string OverrideLocation = Path.Combine("scripts", "FranklinTerritoryMod.override.save");
        private static readonly TimeSpan SaveInterval = TimeSpan.FromSeconds(10);
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        private readonly TerritoryManager _territories;
        private readonly RecruitmentManager _recruitment;
        private readonly RewardManager _rewards;
        private bool _dirty;
        private DateTime _nextSave = DateTime.MinValue;

        public SaveManager(TerritoryManager territories, RecruitmentManager recruitment, RewardManager rewards)
        {
            _territories = territories;
            _recruitment = recruitment;
            _rewards = rewards;
        }

        public bool HasSave => File.Exists(Location);

        /// <summary>True when the save was read; a missing or unreadable file loads nothing.</summary>
        public bool Load() => Apply(Location);

        public bool ApplyOverrideIfPresent() => Apply(OverrideLocation);

        public void MarkDirty() => _dirty = true;

        /// <summary>Writes the whole state now, dirty or not.</summary>
        public void Save()
        {
            var lines = new List<string> { "CrewLost=" + _recruitment.CrewLost, "ConquestComplete=" + _rewards.ConquestComplete };
            foreach (TerritoryDefinition def in _territories.AllTerritories)
            {
                TerritoryState s = _territories.GetState(def.Id);
                lines.Add("Territory=" + string.Join(";", s.TerritoryId, s.OwnerFactionId, s.Status, s.Campaign,
                    FormatDate(s.CampaignStageStarted), s.CurrentStageEncounterCleared, s.Paused,
                    s.PausedStageElapsedHours.ToString("R", Invariant), s.PausedEncounterWasCleared,
                    s.NextCounterattackEligible.HasValue ? FormatDate(s.NextCounterattackEligible.Value) : ""));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Location));
            File.WriteAllLines(Location, lines);
            _dirty = false;
        }

        /// <summary>Writes at most once per SaveInterval, and only while something changed.</summary>
        public void Update()
        {
            if (!_dirty || DateTime.Now < _nextSave) return;
            _nextSave = DateTime.Now.Add(SaveInterval);
            Save();
        }

        private bool Apply(string path)
        {
            if (!File.Exists(path)) return false;
            try
            {
                // Every line is read before any is applied, so a bad value loads nothing of the file.
                var apply = new List<Action>();
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string value = line.Substring(eq + 1).Trim();
                    switch (line.Substring(0, eq).Trim())
                    {
                        case "CrewLost": int crewLost = int.Parse(value, Invariant); apply.Add(() => _recruitment.RestoreCrewLost(crewLost)); break;
                        case "ConquestComplete": bool complete = bool.Parse(value); apply.Add(() => _rewards.ConquestComplete = complete); break;
                        case "Territory": apply.Add(ApplyTerritory(value.Split(';'))); break;
                    }
                }
                apply.ForEach(a => a());
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is IOException || e is OverflowException)
            {
                return false;
            }
        }

        /// <summary>Reads a Territory line whole; the returned action applies it.</summary>
        private Action ApplyTerritory(string[] f)
        {
            TerritoryState s = _territories.GetState(f[0]);
            // Ids that are no longer on the map are skipped.
            if (s == null) return () => { };
            var status = (TerritoryStatus)Enum.Parse(typeof(TerritoryStatus), f[2]);
            var campaign = (CampaignStage)Enum.Parse(typeof(CampaignStage), f[3]);
            DateTime started = ParseDate(f[4]) ?? default(DateTime);
            bool cleared = bool.Parse(f[5]), paused = bool.Parse(f[6]), pausedCleared = bool.Parse(f[8]);
            double pausedHours = double.Parse(f[7], Invariant);
            DateTime? nextCounterattack = ParseDate(f[9]);
            return () =>
            {
                s.OwnerFactionId = f[1];
                s.Status = status;
                s.Campaign = campaign;
                s.CampaignStageStarted = started;
                s.CurrentStageEncounterCleared = cleared;
                s.Paused = paused;
                s.PausedStageElapsedHours = pausedHours;
                s.PausedEncounterWasCleared = pausedCleared;
                s.NextCounterattackEligible = nextCounterattack;
            };
        }

        private static string FormatDate(DateTime d) => d.ToString("o", Invariant);

        // An empty field is no date.
        private static DateTime? ParseDate(string s) =>
            s.Length == 0 ? (DateTime?)null : DateTime.Parse(s, Invariant, DateTimeStyles.RoundtripKind);
    }
}
