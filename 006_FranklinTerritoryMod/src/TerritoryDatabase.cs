using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using FranklinTerritoryMod.Model;

namespace FranklinTerritoryMod
{
    /// <summary>
    /// Everything about the LA map the player actually sees on screen — which faction holds
    /// which turf, what it's called, what it feels like to fight over — lives here, in one
    /// place, rather than being spread across map-drawing code, save files, mission logic,
    /// and NPC spawning. Keeping "what exists in the world" completely separate from "what's
    /// happening right now in a given save" (that part lives in TerritoryManager) is what makes
    /// both easier to change without breaking the other.
    ///
    /// HIGH-IMPACT FUTURE EDIT: to reshape the map, change territory positions and polygon
    /// sizes in the Territories list below. Territory IDs must never change once saves exist
    /// (save data references them by ID), but everything else — name, position, size,
    /// neighbors, base enemy count — is safe to tune.
    ///
    /// NOTE: territory positions and neighbor relationships below are first-pass estimates
    /// meant to be visually checked and adjusted in-game.
    /// </summary>
    public static class TerritoryDatabase
    {
        /// <summary>
        /// Franklin's faction ID; FranklinHome uses this literal as its owner, so it must match the
        /// first entry in Factions for home turf to get Franklin's colour.
        /// </summary>
        public const string FranklinFactionId = "franklin";

        /// <summary>
        /// Each Id here is the key that Make and TerritoryManager look factions up by. A territory
        /// whose factionId matches no entry here still builds, but draws grey. Colours feed
        /// NearestBlipColor, so two close colours can end up with the same blip colour.
        /// </summary>
        public static readonly List<FactionDefinition> Factions = new List<FactionDefinition>
        {
            new FactionDefinition(FranklinFactionId, "Franklin", Color.FromArgb(46, 204, 113), "player_zero"),
            new FactionDefinition("clanton_14", "Clanton 14th Street", Color.FromArgb(178, 24, 24), "g_m_y_famfor_01"),
            new FactionDefinition("street_saints_13", "Street Saints 13", Color.FromArgb(139, 0, 20), "g_m_y_famfor_01"),
            new FactionDefinition("varrio_22nd", "Varrio 22nd Street", Color.FromArgb(90, 90, 90), "g_m_y_mexgoon_01"),
            new FactionDefinition("primera_flats", "Primera Flats 13", Color.FromArgb(230, 190, 30), "g_m_y_mexgoon_01"),
            new FactionDefinition("compton_117", "Compton Varrio 117", Color.FromArgb(60, 60, 60), "g_m_y_mexgang_01"),
            new FactionDefinition("holmes_street_watts", "Holmes Street Watts Crips", Color.FromArgb(30, 80, 210), "g_m_y_ballaeast_01"),
            new FactionDefinition("carver_park", "Carver Park Compton Crips", Color.FromArgb(80, 150, 235), "g_m_y_salvagoon_01"),
            new FactionDefinition("boulevard_mafia", "Boulevard Mafia Crips", Color.FromArgb(215, 175, 40), "g_m_y_salvagoon_01"),
            new FactionDefinition("original_hood", "Original Hood Crips", Color.FromArgb(20, 40, 140), "g_m_y_ballaorig_01"),
            new FactionDefinition("baldwin_hills", "Baldwin Hills Gangster Crips", Color.FromArgb(20, 90, 220), "g_m_y_ballaorig_01"),
            new FactionDefinition("village_stone_bloods", "Village Stone Bloods", Color.FromArgb(20, 140, 60), "g_m_y_famfor_01"),
            new FactionDefinition("barrio_18th", "Barrio 18th Street", Color.FromArgb(120, 120, 120), "g_m_y_mexgoon_01"),
            new FactionDefinition("mission_row_locos", "Mission Row Locos", Color.FromArgb(140, 50, 170), "g_m_y_mexgoon_01"),
            new FactionDefinition("textile_city_gz", "Ginger Street G's", Color.FromArgb(215, 130, 30), "g_m_y_ballaeast_01"),
        };

        /// <summary>
        /// Builds one territory from its authored centre. The world Z is always 30; only X and Y
        /// come from the arguments. Colour is copied from the faction at build time, so changing a
        /// faction's colour later doesn't recolour territories already built.
        /// </summary>
        static TerritoryDefinition Make(string id, string name, string factionId, string neighborhood,
            float x, float y, float halfSize, int strength, int difficulty, int strategicValue,
            int income, int populationDensity, int defenderCount, int waveDifficulty, string[] adjacent,
            float elongateX = 1f, float elongateY = 1f, bool groundLevelOnly = false, float groundReferenceZ = 0f)
        {
            // Find does a linear scan and returns null when nothing matches. This depends on
            // Factions being initialised before Territories and FranklinHome, which static field
            // declaration order guarantees here.
            var faction = Factions.Find(f => f.Id == factionId);
            var color = faction != null ? faction.Color : Color.Gray;
            // The polygon is seeded by the territory ID, so renaming the ID reshapes the outline
            // even if nothing else changes.
            var poly = MakeIrregularPolygon(id, x, y, halfSize, elongateX, elongateY);
            return new TerritoryDefinition(id, name, factionId, neighborhood, new Vector3(x, y, 30f),
                poly, color, strength, difficulty, strategicValue, income, populationDensity,
                defenderCount, waveDifficulty, adjacent, groundLevelOnly, groundReferenceZ);
        }

        /// <summary>
        /// A deliberately irregular octagon centered at (cx, cy): eight vertices at fixed angles
        /// (so the overall shape never stretches into a thin sliver), each pushed further from
        /// or closer to the center than a perfect radius by a random amount derived from this
        /// territory's own ID (so every neighborhood has its own unique jagged silhouette, and
        /// recompiling/regenerating the world never morphs one territory's outline into another's).
        /// This is purely visual — all gameplay (spawn points, Franklin's position, map-click
        /// detection) still uses the real in-world Vector3, not this polygon.
        ///
        /// The optional per-territory ELONGATION (elongateX, elongateY) stretches the whole
        /// shape in world space — NOT a rotation — so a neighborhood that's LONGER in one axis
        /// than the other can be sized to a square-ish bounding box while still
        /// visually reading as being long in that axis.
        /// </summary>
        static System.Drawing.PointF[] MakeIrregularPolygon(string seedId, float cx, float cy, float halfSize,
            float elongateX, float elongateY)
        {
            // string.GetHashCode is used as the seed. On .NET Framework it is stable for a given
            // runtime build but isn't guaranteed across runtimes or 32/64-bit, so outlines are
            // only reproducible under the same runtime.
            var rng = new System.Random(seedId.GetHashCode());
            var pts = new System.Drawing.PointF[8];
            for (int i = 0; i < 8; i++)
            {
                // Vertices sit at fixed 45 degree steps starting at +X, so vertex 0 always points
                // east and the polygon stays convex in angle order.
                double angle = 2 * System.Math.PI * i / 8;
                // The radius for each vertex is 65% to 115% of halfSize. For example, with
                // halfSize 100 a vertex lands between 65 and 115 units from the centre, before any
                // elongation.
                float jitter = halfSize * (0.65f + (float)rng.NextDouble() * 0.50f);
                // Elongation scales after jitter. With elongateX 0.6 and halfSize 55, the east and
                // west vertices land at about 21 to 38 units out instead of 36 to 63.
                float px = cx + (float)System.Math.Cos(angle) * jitter * elongateX;
                float py = cy + (float)System.Math.Sin(angle) * jitter * elongateY;
                pts[i] = new System.Drawing.PointF(px, py);
            }
            return pts;
        }

        /// <summary>
        /// Campaign-eligible territories. Every ID named in an adjacent array should exist here or
        /// be franklin_home, because GetAdjacent silently drops unknown IDs. Adjacency is one-way
        /// per entry, so a link has to be listed on both sides to work in both directions.
        /// </summary>
        public static readonly List<TerritoryDefinition> Territories = new List<TerritoryDefinition>
        {
            Make("baldwin_hills",
                "Baldwin Hills Gangster Crips", "baldwin_hills", "Chamberlain Hills / Forum Drive",
                -220, -1690, 100, strength: 8, difficulty: 7, strategicValue: 9, income: 900,
                populationDensity: 8, defenderCount: 7, waveDifficulty: 8,
                adjacent: new[] { "village_stone_bloods" }),
            Make("village_stone_bloods",
                "Village Stone Bloods", "village_stone_bloods", "Chamberlain Hills (rec centre court)",
                -224, -1539, 90, strength: 7, difficulty: 6, strategicValue: 6, income: 650,
                populationDensity: 6, defenderCount: 5, waveDifficulty: 6,
                adjacent: new[] { "baldwin_hills", "barrio_18th", "franklin_home" }),

            Make("barrio_18th",
                "Barrio 18th Street", "barrio_18th", "Strawberry / La Puerta border",
                -370, -1480, 80, strength: 6, difficulty: 5, strategicValue: 5, income: 550,
                populationDensity: 6, defenderCount: 5, waveDifficulty: 5,
                adjacent: new[] { "village_stone_bloods" }),

            Make("street_saints_13",
                "Street Saints 13", "street_saints_13", "Strawberry",
                -350, -1320, 80, strength: 5, difficulty: 4, strategicValue: 5, income: 500,
                populationDensity: 6, defenderCount: 4, waveDifficulty: 4,
                adjacent: new[] { "franklin_home", "clanton_14", "varrio_22nd" }),

            Make("clanton_14",
                "Clanton 14th Street", "clanton_14", "Davis",
                60, -1710, 90, strength: 6, difficulty: 5, strategicValue: 6, income: 600,
                populationDensity: 7, defenderCount: 5, waveDifficulty: 5,
                adjacent: new[] { "franklin_home", "street_saints_13", "varrio_22nd", "holmes_street_watts" }),
            Make("varrio_22nd",
                "Varrio 22nd Street", "varrio_22nd", "Eastern Davis / Rancho border",
                280, -1690, 80, strength: 5, difficulty: 5, strategicValue: 5, income: 550,
                populationDensity: 6, defenderCount: 5, waveDifficulty: 5,
                adjacent: new[] { "street_saints_13", "clanton_14", "primera_flats", "compton_117", "holmes_street_watts" }),
            // ELONGATED 0.6x WIDE / 1.4x TALL (world-space, not a rotation) so this tiny
            // north-south turf, just a couple of blocks wide, reads as long and narrow instead
            // of roughly square.
            Make("holmes_street_watts",
                "Holmes Street Watts Crips", "holmes_street_watts", "Davis (south end, near the Rancho border)",
                102, -1938, 55, strength: 6, difficulty: 6, strategicValue: 6, income: 600,
                populationDensity: 6, defenderCount: 6, waveDifficulty: 6,
                adjacent: new[] { "clanton_14", "varrio_22nd" },
                elongateX: 0.6f, elongateY: 1.4f),
            Make("compton_117",
                "Compton Varrio 117", "compton_117", "Rancho / Innocence Boulevard (Cypress Flats corner)",
                536, -1796, 90, strength: 7, difficulty: 7, strategicValue: 8, income: 850,
                populationDensity: 8, defenderCount: 7, waveDifficulty: 7,
                adjacent: new[] { "varrio_22nd", "primera_flats", "mission_row_locos" }),

            Make("primera_flats",
                "Primera Flats 13", "primera_flats", "Southern Rancho (southwest lobe) / Jamestown Street",
                232, -2006, 60, strength: 6, difficulty: 6, strategicValue: 6, income: 650,
                populationDensity: 7, defenderCount: 6, waveDifficulty: 6,
                adjacent: new[] { "varrio_22nd", "compton_117" }),
            Make("original_hood",
                "Original Hood Crips", "original_hood", "Murrieta Heights",
                1187, -1106, 95, strength: 6, difficulty: 5, strategicValue: 6, income: 600,
                populationDensity: 5, defenderCount: 5, waveDifficulty: 5,
                adjacent: new[] { "carver_park", "textile_city_gz" }),
            // ELONGATED 0.65x WIDE / 1.3x TALL (world-space, not a rotation) so the north-south
            // turf reads as narrow-and-long instead of a bulging blob.
            Make("carver_park",
                "Carver Park Compton Crips", "carver_park", "El Burro Heights",
                1266, -1899, 60, strength: 7, difficulty: 6, strategicValue: 7, income: 700,
                populationDensity: 7, defenderCount: 6, waveDifficulty: 6,
                adjacent: new[] { "original_hood" },
                elongateX: 0.65f, elongateY: 1.3f),
            Make("boulevard_mafia",
                "Boulevard Mafia Crips", "boulevard_mafia", "Vespucci Canals",
                -975, -950, 55, strength: 7, difficulty: 6, strategicValue: 7, income: 700,
                populationDensity: 5, defenderCount: 6, waveDifficulty: 6,
                adjacent: new[] { "franklin_home" }),

            Make("mission_row_locos",
                "Mission Row Locos", "mission_row_locos", "Mission Row",
                342, -1050, 70, strength: 6, difficulty: 6, strategicValue: 6, income: 650,
                populationDensity: 7, defenderCount: 6, waveDifficulty: 6,
                adjacent: new[] { "compton_117", "textile_city_gz" },
                groundLevelOnly: true, groundReferenceZ: 30f),
            Make("textile_city_gz",
                "Ginger Street G's", "textile_city_gz", "Textile City / Ginger Street",
                395, -725, 70, strength: 6, difficulty: 5, strategicValue: 6, income: 600,
                populationDensity: 6, defenderCount: 6, waveDifficulty: 5,
                adjacent: new[] { "mission_row_locos", "original_hood" },
                groundLevelOnly: true, groundReferenceZ: 29f),
        };

        // Franklin's own small, safe Strawberry turf. Not part of the normal campaign-eligible
        // Territories list (you can't campaign against home), but rendered/looked-up via the same
        // TerritoryManager as everything else.
        public static readonly TerritoryDefinition FranklinHome = Make("franklin_home", "Franklin's Turf",
            "franklin", "Strawberry / Chamberlain Hills / Davis border",
            -150, -1600, 80, strength: 0, difficulty: 0, strategicValue: 0, income: 0,
            populationDensity: 0, defenderCount: 0, waveDifficulty: 0,
            adjacent: new[] { "village_stone_bloods", "street_saints_13", "clanton_14", "boulevard_mafia" });
    }
}
