/*
 * Builds a populated headless board from a generated layout. CreateStandard asks
 * LogicBoardLayoutBuilder for cells and ship placements and wraps each cell in a
 * HeadlessLogicSector keyed by its axial coordinates. It then attaches celestial bodies, places
 * ships through PlaceShip and fills each sector's distance table with PopulateDistances. Ships are
 * placed only after every cell exists, because each placement is looked up in the grid map. The
 * same dictionary instances are passed to both the new MatchManager and the returned Board.
 */
using System;
using System.Collections.Generic;
using TelreVia.Logic.Board;
using TelreVia.Planet;
using TelreVia.Sector;
using TelreVia.Ship;
using UnityEngine;

namespace TelreVia.Logic
{
    public static class HeadlessBoardFactory
    {
        public static Board CreateStandard(
            int sideLength = 8,
            Faction startingFaction = Faction.Red,
            bool includeDrones = true,
            string matchId = null,
            int layoutSeed = 0)
        {
            // All cell types, celestial bodies and ship placements come from this layout;
            // sideLength, layoutSeed and includeDrones reach the board only through it.
            LogicBoardLayout layout = LogicBoardLayoutBuilder.Build(sideLength, layoutSeed, includeDrones);
            Dictionary<Vector2Int, ILogicSector> gridMap = new Dictionary<Vector2Int, ILogicSector>(layout.Cells.Count);
            Dictionary<Vector2Int, ILogicSector> shipPositionsRed = new Dictionary<Vector2Int, ILogicSector>();
            Dictionary<Vector2Int, ILogicSector> shipPositionsBlue = new Dictionary<Vector2Int, ILogicSector>();
            Dictionary<Vector2Int, ILogicSector> celestialBodyPositions = new Dictionary<Vector2Int, ILogicSector>();
            Dictionary<ShipType, ShipData> shipCatalog = HeadlessShipCatalog.CreateByType();

            foreach (KeyValuePair<Vector2Int, LogicBoardCell> pair in layout.Cells)
            {
                LogicBoardCell cell = pair.Value;
                // Star and BlackHole zones get false for canAttackOrAttaccabele, and both
                // StartZone and Neutral cells are flagged as team spawns. The coordinate string is
                // "x,y", so (2,-3) gives "2,-3".
                bool hasTerrainPlanet = cell.SectorType == SectorType.Star || cell.SectorType == SectorType.BlackHole;
                HeadlessLogicSector sector = new HeadlessLogicSector(
                    cell.Coords,
                    cell.SectorType,
                    $"{cell.Coords.x},{cell.Coords.y}",
                    survivalTurnLimit: false,
                    canAttackOrAttaccabele: !hasTerrainPlanet,
                    isTeamSpawn: cell.SectorType == SectorType.StartZone || cell.SectorType == SectorType.Neutral);

                // A cell enters the celestial map if it carries explicit planet data or names a
                // body. Without explicit data, a minimal PlanetData is built from the body type,
                // with canJump true only for a Star. Because a value is always passed here,
                // SetCelestialBody always stores planet data for these sectors.
                if (cell.HasPlanetData || cell.CelestialBody != CelestialBodyType.None)
                {
                    PlanetData planetData = cell.HasPlanetData
                        ? cell.PlanetData
                        : new PlanetData
                        {
                            type = cell.CelestialBody,
                            canJump = cell.CelestialBody == CelestialBodyType.Star
                        };
                    sector.SetCelestialBody(cell.CelestialBody, planetData);
                    celestialBodyPositions[cell.Coords] = sector;
                }

                gridMap[cell.Coords] = sector;
            }

            foreach (LogicShipPlacement placement in layout.Ships)
            {
                // A placement whose coordinates are not in the generated grid is skipped instead
                // of failing the build.
                if (!gridMap.TryGetValue(placement.Coords, out ILogicSector sector))
                {
                    continue;
                }

                PlaceShip(sector, placement.ShipType, placement.Faction, shipCatalog, shipPositionsRed, shipPositionsBlue);
            }

            // Distances need the complete grid map, so this must run after the cell loop.
            PopulateDistances(gridMap);

            MatchManager match = new MatchManager(
                string.IsNullOrWhiteSpace(matchId) ? Guid.NewGuid().ToString("N") : matchId,
                startingFaction,
                gridMap,
                shipPositionsRed,
                shipPositionsBlue,
                celestialBodyPositions,
                shipCatalog);

            return new Board(match, gridMap, shipPositionsRed, shipPositionsBlue, celestialBodyPositions, shipCatalog, layout);
        }

        /// <summary>
        /// Gives each HeadlessLogicSector a list with one entry per sector in the grid, itself
        /// included, in the grid's enumeration order. The work is quadratic: a grid of 100 cells
        /// yields 100 lists of 100 entries, 10,000 in all.
        /// </summary>
        private static void PopulateDistances(Dictionary<Vector2Int, ILogicSector> gridMap)
        {
            foreach (KeyValuePair<Vector2Int, ILogicSector> source in gridMap)
            {
                // Any other ILogicSector in the map gets no list of its own, but it still appears
                // as a target in the lists of the others.
                if (!(source.Value is HeadlessLogicSector headless))
                {
                    continue;
                }

                List<SectorDistanceInfo> distances = new List<SectorDistanceInfo>(gridMap.Count);
                foreach (KeyValuePair<Vector2Int, ILogicSector> target in gridMap)
                {
                    int distance = Grid.GridCoordinates.HexDistance(source.Key, target.Key);
                    distances.Add(new SectorDistanceInfo(target.Value.IdSector, target.Key, distance));
                }

                headless.SetDistancesToOthers(distances);
            }
        }

        /// <summary>
        /// Sets the ship type and faction before the data, then registers the sector in the map for
        /// its faction. A type missing from the catalog gets data created on the spot, and that
        /// data is not added to the catalog. A Faction.None ship is placed but lands in neither
        /// map.
        /// </summary>
        private static void PlaceShip(
            ILogicSector sector,
            ShipType type,
            Faction faction,
            IReadOnlyDictionary<ShipType, ShipData> catalog,
            Dictionary<Vector2Int, ILogicSector> red,
            Dictionary<Vector2Int, ILogicSector> blue)
        {
            if (!catalog.TryGetValue(type, out ShipData data))
            {
                data = HeadlessShipCatalog.Create(type);
            }

            sector.SetShipState(type, faction);
            sector.SetShipData(data);

            if (faction == Faction.Red)
            {
                red[sector.AxialCoords] = sector;
            }
            else if (faction == Faction.Blue)
            {
                blue[sector.AxialCoords] = sector;
            }
        }

        /// <summary>
        /// Bundles what CreateStandard produced, exposing the very dictionaries that were handed to
        /// the MatchManager.
        /// </summary>
        public sealed class Board
        {
            public Board(
                MatchManager match,
                Dictionary<Vector2Int, ILogicSector> gridMap,
                Dictionary<Vector2Int, ILogicSector> shipPositionsRed,
                Dictionary<Vector2Int, ILogicSector> shipPositionsBlue,
                Dictionary<Vector2Int, ILogicSector> celestialBodyPositions,
                IReadOnlyDictionary<ShipType, ShipData> shipDataByType,
                LogicBoardLayout layout)
            {
                Match = match;
                GridMap = gridMap;
                ShipPositionsRed = shipPositionsRed;
                ShipPositionsBlue = shipPositionsBlue;
                CelestialBodyPositions = celestialBodyPositions;
                ShipDataByType = shipDataByType;
                Layout = layout;
                SideLength = layout.SideLength;
            }

            public MatchManager Match { get; }
            public Dictionary<Vector2Int, ILogicSector> GridMap { get; }
            public Dictionary<Vector2Int, ILogicSector> ShipPositionsRed { get; }
            public Dictionary<Vector2Int, ILogicSector> ShipPositionsBlue { get; }
            public Dictionary<Vector2Int, ILogicSector> CelestialBodyPositions { get; }
            public IReadOnlyDictionary<ShipType, ShipData> ShipDataByType { get; }
            public LogicBoardLayout Layout { get; }
            public int SideLength { get; }
            /// <summary>
            /// The radius counts hex rings around the center, so side length 8 gives radius 7.
            /// </summary>
            public int Radius => SideLength - 1;
            /// <summary>
            /// Falls back to 0 when Layout is null.
            /// </summary>
            public int LayoutSeed => Layout?.LayoutSeed ?? 0;
        }
    }
}
