/*
 * Generates a starting board as plain data: a hexagonal grid of cells in axial (q, r) coordinates,
 * a star at the centre, random black holes, planets and asteroids, and the ship placements for
 * both factions. Build creates every cell first and sorts the neutral cells at ring 3 or more into
 * cardinal zones by their screen position. It then runs the placement helpers in a fixed order,
 * and each helper checks the cells the earlier ones changed. Every random pick draws from one
 * Random seeded with layoutSeed, so adding or reordering a draw changes every later pick. Ships
 * come last, drones before the edge row, and each placer skips coordinates already taken.
 */
using System;
using System.Collections.Generic;
using TelreVia.Planet;
using TelreVia.Sector;
using TelreVia.Ship;
using UnityEngine;

namespace TelreVia.Logic.Board
{
    /// <summary>
    /// MonoBehaviour-free describer of a board. Platform-neutral: builds sectors, celestial bodies
    /// and starting ship placements from a side length and a seed.
    /// </summary>
    public static class LogicBoardLayoutBuilder
    {
        /// <summary>
        /// The radius is sideLength - 1, so sideLength 8 gives radius 7 and 3·7·8+1 = 169 cells.
        /// includeDrones only decides whether drones are placed. The terrain is the same either
        /// way, because ship placement draws no random numbers.
        /// </summary>
        public static LogicBoardLayout Build(int sideLength = 8, int layoutSeed = 0, bool includeDrones = true)
        {
            if (sideLength < 3) throw new ArgumentOutOfRangeException(nameof(sideLength));

            System.Random random = new System.Random(layoutSeed);
            int radius = sideLength - 1;

            Dictionary<Vector2Int, LogicBoardCell> cells = new Dictionary<Vector2Int, LogicBoardCell>();
            List<Vector2Int> northCandidates = new List<Vector2Int>();
            List<Vector2Int> southCandidates = new List<Vector2Int>();
            List<Vector2Int> eastCandidates = new List<Vector2Int>();
            List<Vector2Int> westCandidates = new List<Vector2Int>();

            for (int q = -radius; q <= radius; q++)
            {
                // For each q the r range is clipped so that |q + r| ≤ radius as well, which yields
                // a hexagon. For example, with radius 7 and q = 3, r runs from -7 to 4.
                int rMin = Mathf.Max(-radius, -q - radius);
                int rMax = Mathf.Min(radius, -q + radius);
                for (int r = rMin; r <= rMax; r++)
                {
                    Vector2Int coord = new Vector2Int(q, r);
                    // The ring is the hex distance from the centre: (3, -1) has ring max(3, 1, 2)
                    // = 3.
                    int ring = Mathf.Max(Mathf.Abs(q), Mathf.Abs(r), Mathf.Abs(q + r));

                    SectorType type = SectorType.Neutral;
                    // The centre and its six neighbours become star sectors, and this takes
                    // precedence over the start zone test. Start zones are the two outermost rows
                    // at each end, which for radius 7 are r = -7, -6 and r = 6, 7.
                    if (ring <= 1)
                    {
                        type = SectorType.Star;
                    }
                    else if (r <= -radius + 1 || r >= radius - 1)
                    {
                        type = SectorType.StartZone;
                    }

                    CelestialBodyType celestial = CelestialBodyType.None;
                    PlanetData celestialData = default(PlanetData);
                    bool hasCelestial = false;
                    // Only the exact centre carries the star body. The other six star sectors have
                    // no celestial body.
                    if (q == 0 && r == 0)
                    {
                        celestial = CelestialBodyType.Star;
                        celestialData = DefaultStarData;
                        hasCelestial = true;
                    }

                    cells[coord] = new LogicBoardCell(coord, type, ring, celestial, celestialData, hasCelestial, 0);

                    // Only neutral cells at ring 3 or more become black hole and planet
                    // candidates.
                    if (type != SectorType.Neutral || ring < 3)
                    {
                        continue;
                    }

                    // The zone comes from the cell's screen position, not from its axial
                    // coordinates.
                    CardinalZone zone = GetCardinalZone(
                        CalculatePointyPosition(coord.x, coord.y));

                    switch (zone)
                    {
                        case CardinalZone.North: northCandidates.Add(coord); break;
                        case CardinalZone.South: southCandidates.Add(coord); break;
                        case CardinalZone.East: eastCandidates.Add(coord); break;
                        case CardinalZone.West: westCandidates.Add(coord); break;
                    }
                }
            }

            // Each call puts a black hole in one zone and, only if that worked, a planet in the
            // other. The second call sees the first call's results, so its centre must lie more
            // than two steps from that black hole and planet.
            PlaceBlackHoleAndOppositePlanet(cells, northCandidates, southCandidates, random);
            PlaceBlackHoleAndOppositePlanet(cells, southCandidates, northCandidates, random);

            // Asteroids come after the black holes and planets so that their spots avoid cells
            // already made non-neutral. These calls scan every cell rather than the candidate
            // lists.
            SpawnRandomAsteroidPairInZone(cells, CardinalZone.North, random);
            SpawnRandomAsteroidPairInZone(cells, CardinalZone.South, random);

            List<LogicShipPlacement> ships = new List<LogicShipPlacement>();

            // Drones and the edge row use different rows, and each placer also skips coordinates
            // already in ships.
            if (includeDrones)
            {
                PlaceDrones(cells, ships, radius, north: true);
                PlaceDrones(cells, ships, radius, north: false);
            }
            PlaceFrontRow(cells, ships, radius, north: true);
            PlaceFrontRow(cells, ships, radius, north: false);

            return new LogicBoardLayout(sideLength, layoutSeed, includeDrones, cells, ships);
        }

        private static void PlaceBlackHoleAndOppositePlanet(
            Dictionary<Vector2Int, LogicBoardCell> cells,
            List<Vector2Int> blackHoleCandidates,
            List<Vector2Int> oppositeCandidates,
            System.Random rng)
        {
            if (!TryApplyBlackHoleCluster(cells, blackHoleCandidates, rng, out Vector2Int _))
            {
                return;
            }

            SpawnRandomPlanetInOppositeZone(cells, oppositeCandidates, rng);
        }

        private static bool TryApplyBlackHoleCluster(
            Dictionary<Vector2Int, LogicBoardCell> cells,
            List<Vector2Int> candidates,
            System.Random rng,
            out Vector2Int center)
        {
            // Returns false and leaves the cells untouched when no candidate is usable.
            center = default(Vector2Int);
            if (candidates == null || candidates.Count == 0) return false;

            // A valid center is a neutral candidate whose whole cluster is neutral and empty,
            // with nothing non-neutral or occupied within hex distance 2.
            List<Vector2Int> validCenters = new List<Vector2Int>();

            // The candidate lists are not updated when cells change, so each candidate is checked
            // again against the current cells.
            foreach (Vector2Int candidate in candidates)
            {
                if (!cells.TryGetValue(candidate, out LogicBoardCell centerCell) ||
                    centerCell.SectorType != SectorType.Neutral)
                {
                    continue;
                }

                if (IsBlackHoleCenterValid(cells, candidate))
                {
                    validCenters.Add(candidate);
                }
            }

            if (validCenters.Count == 0)
            {
                return false;
            }

            // A uniform pick among the valid centres. This draw happens only when at least one
            // centre is valid.
            Vector2Int selectedCenter = validCenters[rng.Next(validCenters.Count)];
            center = selectedCenter;

            // Apply the 7-sector cluster
            List<Vector2Int> cluster = GetNeighbors(selectedCenter);
            // All seven cluster cells exist, since validation required it. All seven become black
            // hole sectors, and only the centre gets the black hole body.
            cluster.Add(selectedCenter);

            foreach (Vector2Int coord in cluster)
            {
                if (cells.TryGetValue(coord, out LogicBoardCell original))
                {
                    LogicBoardCell updated = original.WithSectorType(SectorType.BlackHole);
                    if (coord == selectedCenter)
                    {
                        updated = updated.WithCelestial(CelestialBodyType.BlackHole, DefaultBlackHoleData, 0);
                    }
                    cells[coord] = updated;
                }
            }
            return true;
        }

        private static bool IsBlackHoleCenterValid(
            Dictionary<Vector2Int, LogicBoardCell> cells,
            Vector2Int center)
        {
            // Center + neighbours must be neutral and empty.
            List<Vector2Int> cluster = GetNeighbors(center);
            // All seven cluster cells must exist on the board, so a centre on the board's
            // outermost ring is rejected.
            cluster.Add(center);
            foreach (Vector2Int coord in cluster)
            {
                if (!cells.TryGetValue(coord, out LogicBoardCell c)) return false;
                if (c.SectorType != SectorType.Neutral) return false;
                if (c.CelestialBody != CelestialBodyType.None) return false;
            }

            // Every sector within HexDistance(center, other) <= 2 must be neutral and empty as well.
            foreach (KeyValuePair<Vector2Int, LogicBoardCell> kvp in cells)
            {
                // This second pass scans the whole board for cells within distance 2, beyond the
                // cluster itself.
                if (Grid.GridCoordinates.HexDistance(center, kvp.Key) <= 2)
                {
                    LogicBoardCell other = kvp.Value;
                    if (other.SectorType != SectorType.Neutral) return false;
                    if (other.CelestialBody != CelestialBodyType.None) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Picks a candidate uniformly among neutral cells with no non-neutral neighbour and gives
        /// it the planet body with a random rotation. It then removes that cell from the caller's
        /// list.
        /// </summary>
        private static void SpawnRandomPlanetInOppositeZone(
            Dictionary<Vector2Int, LogicBoardCell> cells,
            List<Vector2Int> oppositeCandidates,
            System.Random rng)
        {
            if (oppositeCandidates == null || oppositeCandidates.Count == 0) return;

            List<Vector2Int> allFreeSpots = new List<Vector2Int>();

            foreach (Vector2Int coord in oppositeCandidates)
            {
                if (cells.TryGetValue(coord, out LogicBoardCell c) &&
                    c.SectorType == SectorType.Neutral &&
                    IsAtLeastOneSectorAwayFromNonNeutral(cells, coord))
                {
                    allFreeSpots.Add(coord);
                }
            }

            if (allFreeSpots.Count == 0) return;

            Vector2Int target = allFreeSpots[rng.Next(allFreeSpots.Count)];
            LogicBoardCell cell = cells[target];
            // rng.Next() returns a non-negative int. It is a second draw after the position draw,
            // so it shifts all later picks.
            int rotation = rng.Next();

            cells[target] = cell.WithCelestial(CelestialBodyType.Planet, DefaultPlanetData, rotation);

            oppositeCandidates.Remove(target);
        }

        /// <summary>
        /// Neighbours off the board are ignored, so edge cells pass as long as their on-board
        /// neighbours are neutral. Celestial bodies on neighbours are not considered.
        /// </summary>
        private static bool IsAtLeastOneSectorAwayFromNonNeutral(
            Dictionary<Vector2Int, LogicBoardCell> cells,
            Vector2Int coord)
        {
            foreach (Vector2Int neighbor in GetNeighbors(coord))
            {
                if (cells.TryGetValue(neighbor, out LogicBoardCell c) && c.SectorType != SectorType.Neutral)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Places two adjacent asteroid cells in the given zone. Free spots are neutral cells with
        /// no body and no non-neutral neighbour. Ring 2 cells can qualify, because this scan is not
        /// limited to the candidate lists.
        /// </summary>
        private static void SpawnRandomAsteroidPairInZone(
            Dictionary<Vector2Int, LogicBoardCell> cells,
            CardinalZone zone,
            System.Random rng)
        {
            List<Vector2Int> freeSpots = new List<Vector2Int>();

            foreach (KeyValuePair<Vector2Int, LogicBoardCell> kvp in cells)
            {
                Vector2Int coord = kvp.Key;
                LogicBoardCell c = kvp.Value;
                if (GetCardinalZone(CalculatePointyPosition(coord.x, coord.y)) == zone &&
                    c.SectorType == SectorType.Neutral &&
                    c.CelestialBody == CelestialBodyType.None &&
                    IsAtLeastOneSectorAwayFromNonNeutral(cells, coord))
                {
                    freeSpots.Add(coord);
                }
            }

            // With fewer than two free spots no pair is possible and no random draw is made.
            if (freeSpots.Count < 2) return;

            HashSet<Vector2Int> freeSet = new HashSet<Vector2Int>(freeSpots);
            List<(Vector2Int, Vector2Int)> pairs = new List<(Vector2Int, Vector2Int)>();

            foreach (Vector2Int first in freeSpots)
            {
                foreach (Vector2Int second in GetNeighbors(first))
                {
                    // Each adjacent pair is counted once.
                    if (!freeSet.Contains(second) || first.x > second.x) continue;
                    // Each pair is kept only from the endpoint with the smaller x, or the smaller
                    // y when x is equal. For example, (2,3)-(3,2) is kept from (2,3) and skipped
                    // from (3,2).
                    if (first.x == second.x && first.y >= second.y) continue;
                    pairs.Add((first, second));
                }
            }

            // Free spots may exist with none next to another, and then nothing is placed.
            if (pairs.Count == 0) return;

            (Vector2Int pairFirst, Vector2Int pairSecond) = pairs[rng.Next(pairs.Count)];
            cells[pairFirst] = cells[pairFirst].WithCelestial(CelestialBodyType.Asteroids, DefaultAsteroidsData, 0);
            cells[pairSecond] = cells[pairSecond].WithCelestial(CelestialBodyType.Asteroids, DefaultAsteroidsData, 0);
        }

        /// <summary>
        /// Order used from both ends of the edge row: index i goes to the i-th cell from the left
        /// and again to the i-th cell from the right.
        /// </summary>
        private static readonly ShipType[] FrontRowOrder = new ShipType[]
        {
            ShipType.Destroyer,
            ShipType.Warp,
            ShipType.Cruiser,
            ShipType.Flagship,
            ShipType.Mother
        };

        /// <summary>
        /// Blue takes the top row r = radius and Red the bottom row r = -radius, since positive r
        /// maps to positive y. For radius 7 the row has 8 cells. The left pass fills indices 0 to 4
        /// with Destroyer, Warp, Cruiser, Flagship, Mother. The right pass fills 7, 6 and 5 and
        /// skips 4 and 3, giving D W C F M C W D.
        /// </summary>
        private static void PlaceFrontRow(
            Dictionary<Vector2Int, LogicBoardCell> cells,
            List<LogicShipPlacement> ships,
            int radius,
            bool north)
        {
            Faction faction = north ? Faction.Blue : Faction.Red;
            int targetRowR = north ? radius : -radius;

            List<Vector2Int> rowCells = CollectStartRow(cells, targetRowR);
            // Sorting by screen x orders the row left to right. Within one row this matches
            // ascending q.
            rowCells.Sort((a, b) =>
            {
                float aX = CalculatePointyPosition(a.x, a.y).x;
                float bX = CalculatePointyPosition(b.x, b.y).x;
                return aX.CompareTo(bX);
            });

            int rowCount = rowCells.Count;
            HashSet<int> placedIndices = new HashSet<int>();
            HashSet<Vector2Int> occupied = new HashSet<Vector2Int>();
            // Cells that already hold a ship from an earlier placer are skipped and keep that
            // ship.
            foreach (LogicShipPlacement existing in ships) occupied.Add(existing.Coords);

            // Fill the row from the left in order, then mirror the same order from the right.
            for (int orderIdx = 0; orderIdx < FrontRowOrder.Length && orderIdx < rowCount; orderIdx++)
            {
                if (placedIndices.Contains(orderIdx) || occupied.Contains(rowCells[orderIdx])) continue;
                ships.Add(new LogicShipPlacement(rowCells[orderIdx], FrontRowOrder[orderIdx], faction));
                occupied.Add(rowCells[orderIdx]);
                placedIndices.Add(orderIdx);
            }

            for (int orderIdx = 0; orderIdx < FrontRowOrder.Length && orderIdx < rowCount; orderIdx++)
            {
                // The mirrored index. On a short row it can reach cells the left pass already
                // filled, and placedIndices skips those.
                int rightPos = rowCount - 1 - orderIdx;
                if (placedIndices.Contains(rightPos) || occupied.Contains(rowCells[rightPos])) continue;
                ships.Add(new LogicShipPlacement(rowCells[rightPos], FrontRowOrder[orderIdx], faction));
                occupied.Add(rowCells[rightPos]);
                placedIndices.Add(rightPos);
            }
        }

        /// <summary>
        /// Puts a drone on each free start-zone cell of the second row from the edge whose screen
        /// position lies in the side's own zone. Cells pushed east or west stay empty. With radius
        /// 7, the row r = 6 has nine cells, all of them in the North zone.
        /// </summary>
        private static void PlaceDrones(
            Dictionary<Vector2Int, LogicBoardCell> cells,
            List<LogicShipPlacement> ships,
            int radius,
            bool north)
        {
            Faction faction = north ? Faction.Blue : Faction.Red;
            int droneRowR = north ? radius - 1 : -radius + 1;

            List<Vector2Int> dronesRow = CollectStartRow(cells, droneRowR);
            HashSet<Vector2Int> occupied = new HashSet<Vector2Int>();
            foreach (LogicShipPlacement existing in ships) occupied.Add(existing.Coords);

            foreach (Vector2Int coord in dronesRow)
            {
                if (occupied.Contains(coord)) continue;
                CardinalZone wanted = north ? CardinalZone.North : CardinalZone.South;
                CardinalZone actual = GetCardinalZone(CalculatePointyPosition(coord.x, coord.y));
                if (actual != wanted) continue;

                ships.Add(new LogicShipPlacement(coord, ShipType.Drone, faction));
                occupied.Add(coord);
            }
        }

        /// <summary>
        /// Returns the start-zone cells of one row in dictionary order. Only PlaceFrontRow sorts
        /// the result.
        /// </summary>
        private static List<Vector2Int> CollectStartRow(
            Dictionary<Vector2Int, LogicBoardCell> cells,
            int targetRowR)
        {
            List<Vector2Int> result = new List<Vector2Int>();
            foreach (KeyValuePair<Vector2Int, LogicBoardCell> kvp in cells)
            {
                if (kvp.Value.SectorType != SectorType.StartZone) continue;
                if (kvp.Key.y == targetRowR) result.Add(kvp.Key);
            }
            return result;
        }

        /// <summary>
        /// Splits the plane along the diagonals |y| = |x|. A cell is North or South when |y| ≥ |x|,
        /// so ties go to North or South, and East or West otherwise. For example, (0, 3) sits at
        /// (1.30, 2.25) and is North, while (3, 0) sits at (2.60, 0) and is East.
        /// </summary>
        private static CardinalZone GetCardinalZone(Vector3 position)
        {
            float absX = Mathf.Abs(position.x);
            if (Mathf.Abs(position.y) >= absX)
            {
                return position.y >= 0f ? CardinalZone.North : CardinalZone.South;
            }
            return position.x >= 0f ? CardinalZone.East : CardinalZone.West;
        }

        public static Vector3 CalculatePointyPosition(int q, int r, float cellSize = 1f)
        {
            float localRadius = cellSize * 0.5f;
            // Pointy-top layout with localRadius = cellSize / 2. For example, (1, 2) with the
            // default size gives x = 0.5·√3·2 ≈ 1.73 and y = 0.75·2 = 1.5.
            float x = localRadius * Mathf.Sqrt(3f) * (q + (r / 2f));
            float y = localRadius * 1.5f * r;
            return new Vector3(x, y, 0f);
        }

        /// <summary>
        /// The six axial neighbours. Two cells are adjacent exactly when each appears in the
        /// other's list, which the asteroid pairing relies on.
        /// </summary>
        private static List<Vector2Int> GetNeighbors(Vector2Int c)
        {
            return new List<Vector2Int>
            {
                new Vector2Int(c.x + 1, c.y),
                new Vector2Int(c.x + 1, c.y - 1),
                new Vector2Int(c.x, c.y - 1),
                new Vector2Int(c.x - 1, c.y),
                new Vector2Int(c.x - 1, c.y + 1),
                new Vector2Int(c.x, c.y + 1),
            };
        }

        /// <summary>
        /// Shared templates reused for every cell of each kind. Only the star sets canJump.
        /// </summary>
        public static readonly PlanetData DefaultStarData = new PlanetData
        {
            type = CelestialBodyType.Star,
            canJump = true,
        };

        public static readonly PlanetData DefaultBlackHoleData = new PlanetData
        {
            type = CelestialBodyType.BlackHole,
            canJump = false,
        };

        public static readonly PlanetData DefaultPlanetData = new PlanetData
        {
            type = CelestialBodyType.Planet,
            canJump = false,
        };

        public static readonly PlanetData DefaultAsteroidsData = new PlanetData
        {
            type = CelestialBodyType.Asteroids,
            canJump = false,
        };
        private enum CardinalZone
        {
            North,
            South,
            East,
            West,
        }
    }
}
