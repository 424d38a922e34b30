/*
 * Immutable descriptions of a generated board: each cell's zone, celestial body, optional planet
 * data, visual roll and radial distance keyed by axial coordinates, plus the starting ship
 * placements, the seed and the drone flag. LogicBoardCell is a readonly struct, so its With
 * methods build modified copies instead of changing a cell in place. LogicBoardLayout holds the
 * collections it is given.
 */
using System.Collections.Generic;
using UnityEngine;
using TelreVia.Planet;
using TelreVia.Sector;
using TelreVia.Ship;

namespace TelreVia.Logic.Board
{
    public readonly struct LogicShipPlacement
    {
        public Vector2Int Coords { get; }
        public ShipType ShipType { get; }
        public Faction Faction { get; }

        public LogicShipPlacement(Vector2Int coords, ShipType shipType, Faction faction)
        {
            Coords = coords;
            ShipType = shipType;
            Faction = faction;
        }
    }

    public readonly struct LogicBoardCell
    {
        public Vector2Int Coords { get; }
        public SectorType SectorType { get; }
        public CelestialBodyType CelestialBody { get; }
        public PlanetData PlanetData { get; }
        /// <summary>
        /// Tells whether PlanetData holds supplied data rather than the default value the
        /// constructor falls back to; only WithCelestial or an explicit argument sets it.
        /// </summary>
        public bool HasPlanetData { get; }
        public int VisualPlanetRoll { get; }
        public int RadialDistance { get; }

        public LogicBoardCell(Vector2Int coords, SectorType sectorType, int radialDistance,
            CelestialBodyType celestialBody = CelestialBodyType.None,
            PlanetData planetData = default,
            bool hasPlanetData = false,
            int visualPlanetRoll = 0)
        {
            Coords = coords;
            SectorType = sectorType;
            RadialDistance = radialDistance;
            CelestialBody = celestialBody;
            PlanetData = planetData;
            HasPlanetData = hasPlanetData;
            VisualPlanetRoll = visualPlanetRoll;
        }

        /// <summary>
        /// Copies every other field unchanged, so the celestial body, planet data and visual roll
        /// survive a zone change.
        /// </summary>
        public LogicBoardCell WithSectorType(SectorType sectorType)
            => new LogicBoardCell(Coords, sectorType, RadialDistance, CelestialBody, PlanetData, HasPlanetData, VisualPlanetRoll);

        /// <summary>
        /// Always sets HasPlanetData to true, even when data is the default value, and replaces
        /// VisualPlanetRoll with the argument, which is 0 when omitted.
        /// </summary>
        public LogicBoardCell WithCelestial(CelestialBodyType type, PlanetData data, int visualPlanetRoll = 0)
            => new LogicBoardCell(Coords, SectorType, RadialDistance, type, data, true, visualPlanetRoll);
    }

    public sealed class LogicBoardLayout
    {
        public int SideLength { get; }
        /// <summary>
        /// Derived from SideLength: a side of 8 cells gives a radius of 7.
        /// </summary>
        public int Radius => SideLength - 1;
        public int LayoutSeed { get; }
        public bool IncludeDrones { get; }
        public IReadOnlyDictionary<Vector2Int, LogicBoardCell> Cells { get; }
        public IReadOnlyList<LogicShipPlacement> Ships { get; }

        public LogicBoardLayout(
            int sideLength,
            int layoutSeed,
            bool includeDrones,
            IReadOnlyDictionary<Vector2Int, LogicBoardCell> cells,
            IReadOnlyList<LogicShipPlacement> ships)
        {
            SideLength = sideLength;
            LayoutSeed = layoutSeed;
            IncludeDrones = includeDrones;
            // Cells and Ships keep the references passed in; the layout does not copy them.
            Cells = cells;
            Ships = ships;
        }
    }
}
