using System.Drawing;
using GTA.Math;

namespace FranklinTerritoryMod.Model
{
    /// <summary>
    /// Purely world-facing identity of a territory — what exists on the map regardless of any
    /// one save's state. Keeping this separate from TerritoryState (what a specific save
    /// remembers about it) is what lets the map itself change without touching saved-progress
    /// logic.
    /// </summary>
    public sealed class TerritoryDefinition
    {
        public string Id;
        public string Name;
        public string FactionId;
        public string Neighborhood;
        /// <summary>
        /// The authored centre. Z is always 30 from Make, and all gameplay distance checks use this
        /// rather than Polygon.
        /// </summary>
        public Vector3 Position;
        /// <summary>
        /// World-space X/Y vertices used for blip radius and drawing only.
        /// </summary>
        public PointF[] Polygon;
        public Color Color;
        public int Strength;
        public int Difficulty;
        public int StrategicValue;
        public int Income;
        public int PopulationDensity;
        public int DefenderCount;
        public int WaveDifficulty;
        /// <summary>
        /// IDs of neighbouring territories. This is one-directional, and IDs that don't resolve are
        /// ignored by the lookups.
        /// </summary>
        public string[] AdjacentIds;

        /// <summary>
        /// When true, the territory only counts the player as present near its own ground level
        /// (<see cref="GroundReferenceZ"/>), not on a bridge or rooftop above the block. Used for
        /// street-level neighborhoods like Mission Row and Textile City.
        /// </summary>
        public bool GroundLevelOnly;
        /// <summary>
        /// The world Z the ground-level check compares against; it only matters when
        /// GroundLevelOnly is true.
        /// </summary>
        public float GroundReferenceZ;

        public TerritoryDefinition(string id, string name, string factionId, string neighborhood,
            Vector3 position, PointF[] polygon, Color color, int strength, int difficulty,
            int strategicValue, int income, int populationDensity, int defenderCount,
            int waveDifficulty, string[] adjacentIds, bool groundLevelOnly = false, float groundReferenceZ = 0f)
        {
            Id = id;
            Name = name;
            FactionId = factionId;
            Neighborhood = neighborhood;
            Position = position;
            Polygon = polygon;
            Color = color;
            Strength = strength;
            Difficulty = difficulty;
            StrategicValue = strategicValue;
            Income = income;
            PopulationDensity = populationDensity;
            DefenderCount = defenderCount;
            WaveDifficulty = waveDifficulty;
            AdjacentIds = adjacentIds;
            GroundLevelOnly = groundLevelOnly;
            GroundReferenceZ = groundReferenceZ;
        }
    }
}
