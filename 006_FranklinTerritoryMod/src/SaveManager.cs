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
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string value = line.Substring(eq + 1).Trim();
                    switch (line.Substring(0, eq).Trim())
                    {
                        case "CrewLost": _recruitment.RestoreCrewLost(int.Parse(value, Invariant)); break;
                        case "ConquestComplete": _rewards.ConquestComplete = bool.Parse(value); break;
                        case "Territory": ApplyTerritory(value.Split(';')); break;
                    }
                }
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is IOException)
            {
                return false;
            }
        }

        private void ApplyTerritory(string[] f)
        {
            TerritoryState s = _territories.GetState(f[0]);
            // Ids that are no longer on the map are skipped.
            if (s == null) return;
            s.OwnerFactionId = f[1];
            s.Status = (TerritoryStatus)Enum.Parse(typeof(TerritoryStatus), f[2]);
            s.Campaign = (CampaignStage)Enum.Parse(typeof(CampaignStage), f[3]);
            s.CampaignStageStarted = ParseDate(f[4]) ?? default(DateTime);
            s.CurrentStageEncounterCleared = bool.Parse(f[5]);
            s.Paused = bool.Parse(f[6]);
            s.PausedStageElapsedHours = double.Parse(f[7], Invariant);
            s.PausedEncounterWasCleared = bool.Parse(f[8]);
            s.NextCounterattackEligible = ParseDate(f[9]);
        }

        private static string FormatDate(DateTime d) => d.ToString("o", Invariant);

        // An empty field is no date.
        private static DateTime? ParseDate(string s) =>
            s.Length == 0 ? (DateTime?)null : DateTime.Parse(s, Invariant, DateTimeStyles.RoundtripKind);
    }
}
