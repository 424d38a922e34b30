/*
 * Reads a hex board keyed by axial coordinates to answer yes-or-no and counting questions for move
 * scoring: whether a drone sits next to allies, whether it can step closer to promotion, and
 * whether its straight promotion channel is free of enemies or blocked by only one distant enemy.
 * DroneTeamScoring is static and keeps no state beyond the fixed AxialNeighbors table.
 * HasGeometricAdvance and the channel tests get distances and the enemy promotion rank from
 * PromotionRules. EvaluateOpeningMediumDroneEscortBonus combines neighbour adjacency with
 * FindNearestAllyDroneDistance to reward medium ships that escort drones early in the game.
 * BoardEvalContext is a separate immutable set of three flags.
 */
using System.Collections.Generic;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Planet;
using TelreVia.Ship.Logic;
using TelreVia.Ship.Logic.Lookahead;
using TelreVia.Ship.Logic.Policy;
using UnityEngine;

namespace TelreVia.Ship.Logic.Scoring
{
    /// <summary>
    /// Immutable bundle of three independent flags; every constructor argument defaults to false,
    /// so new BoardEvalContext() equals default(BoardEvalContext).
    /// </summary>
    public readonly struct BoardEvalContext
    {
        public bool OpponentMateLineThreat { get; }
        public bool OwnMateLineOpportunity { get; }
        public bool DangerousImminentOpponentCheck { get; }

        public BoardEvalContext(
            bool opponentMateLineThreat = false,
            bool ownMateLineOpportunity = false,
            bool dangerousImminentOpponentCheck = false)
        {
            OpponentMateLineThreat = opponentMateLineThreat;
            OwnMateLineOpportunity = ownMateLineOpportunity;
            DangerousImminentOpponentCheck = dangerousImminentOpponentCheck;
        }
    }

    public static class DroneTeamScoring
    {
        /// <summary>
        /// Exclusive lower bound on the step at which the single enemy blocker may stand in
        /// HasPartiallyOpenPromotionChannel: with value 2, a blocker at step 3 or farther passes,
        /// and one at step 1 or 2 fails.
        /// </summary>
        public const int PartialChannelMinEnemyStepExclusive = 2;

        /// <summary>
        /// The six axial offsets of a hex cell; adding each to (q, r), stored as (x, y), yields
        /// every neighbour. The order only decides which neighbour an early return stops at, not
        /// any result.
        /// </summary>
        private static readonly Vector2Int[] AxialNeighbors =
        {
            new Vector2Int(1, 0),
            new Vector2Int(1, -1),
            new Vector2Int(0, -1),
            new Vector2Int(-1, 0),
            new Vector2Int(-1, 1),
            new Vector2Int(0, 1)
        };

        /// <summary>
        /// True when any of the six neighbours holds a drone of the given faction. The cell at
        /// ignoreCoords is skipped, so a caller can leave out the square a ship is moving from.
        /// Neighbours outside the map or null count as empty, and a null map or Faction.None
        /// returns false.
        /// </summary>
        public static bool IsAdjacentToAllyDrone(
            Vector2Int coords,
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Vector2Int? ignoreCoords = null)
        {
            if (gridMap == null || faction == Faction.None)
            {
                return false;
            }

            for (int i = 0; i < AxialNeighbors.Length; i++)
            {
                Vector2Int neighborCoords = coords + AxialNeighbors[i];
                if (ignoreCoords.HasValue && neighborCoords == ignoreCoords.Value)
                {
                    continue;
                }

                if (gridMap.TryGetValue(neighborCoords, out ILogicSector sector) &&
                    sector != null &&
                    sector.ShipInSector == ShipType.Drone &&
                    sector.ShipFaction == faction)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Asks whether the drone has an empty neighbour that is strictly closer to promotion under
        /// PromotionRules.GetPromotionDistance. Only the neighbour's occupancy is checked, not the
        /// celestial body in it.
        /// </summary>
        public static bool HasGeometricAdvance(
            ILogicSector droneSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (droneSector == null || droneSector.ShipInSector != ShipType.Drone || gridMap == null)
            {
                return false;
            }

            Faction faction = droneSector.ShipFaction;
            if (faction == Faction.None)
            {
                return false;
            }

            int currentDistance = PromotionRules.GetPromotionDistance(droneSector.AxialCoords, faction, gridMap);
            // int.MaxValue means no promotion distance was found, and zero or less means the drone
            // is already at its goal; neither counts as an advance.
            if (currentDistance == int.MaxValue || currentDistance <= 0)
            {
                return false;
            }

            for (int i = 0; i < AxialNeighbors.Length; i++)
            {
                Vector2Int nc = droneSector.AxialCoords + AxialNeighbors[i];
                if (!gridMap.TryGetValue(nc, out ILogicSector neighbor) || neighbor == null)
                {
                    continue;
                }

                if (neighbor.ShipInSector != ShipType.None)
                {
                    continue;
                }

                int neighborDist = PromotionRules.GetPromotionDistance(nc, faction, gridMap);
                if (neighborDist != int.MaxValue && neighborDist < currentDistance)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans every sector, so the cost grows with map size plus six distance lookups for each
        /// ally drone.
        /// </summary>
        public static int CountAllyDronesWithGeometricAdvance(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction faction)
        {
            if (gridMap == null || faction == Faction.None)
            {
                return 0;
            }

            int count = 0;
            foreach (ILogicSector sector in gridMap.Values)
            {
                if (sector != null &&
                    sector.ShipInSector == ShipType.Drone &&
                    sector.ShipFaction == faction &&
                    HasGeometricAdvance(sector, gridMap))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Counts each occupied sector whose ship faction is set and differs from ownFaction; a
        /// ship with Faction.None is neither ally nor enemy.
        /// </summary>
        public static int CountEnemyShips(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction ownFaction)
        {
            if (gridMap == null || ownFaction == Faction.None)
            {
                return 0;
            }

            int count = 0;
            foreach (ILogicSector sector in gridMap.Values)
            {
                if (sector == null ||
                    sector.ShipInSector == ShipType.None ||
                    sector.ShipFaction == Faction.None ||
                    sector.ShipFaction == ownFaction)
                {
                    continue;
                }

                count++;
            }

            return count;
        }

        /// <summary>
        /// Any same-faction ship of any type on a neighbouring cell counts as support; the sector
        /// itself is not required to hold a drone.
        /// </summary>
        public static bool HasAdjacentAllySupport(
            ILogicSector droneSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (droneSector == null || gridMap == null)
            {
                return false;
            }

            Faction faction = droneSector.ShipFaction;
            if (faction == Faction.None)
            {
                return false;
            }

            Vector2Int droneCoords = droneSector.AxialCoords;
            for (int i = 0; i < AxialNeighbors.Length; i++)
            {
                Vector2Int nc = droneCoords + AxialNeighbors[i];
                if (!gridMap.TryGetValue(nc, out ILogicSector neighbor) || neighbor == null)
                {
                    continue;
                }

                if (neighbor.ShipInSector != ShipType.None && neighbor.ShipFaction == faction)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Drone-only entry point: a sector that holds no drone returns false before the coordinate
        /// overload runs.
        /// </summary>
        public static bool HasEnemyFreePromotionChannel(
            ILogicSector droneSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (droneSector == null ||
                droneSector.ShipInSector != ShipType.Drone ||
                gridMap == null)
            {
                return false;
            }

            return HasEnemyFreePromotionChannel(
                droneSector.AxialCoords,
                droneSector.ShipFaction,
                gridMap);
        }

        /// <summary>
        /// Walks the column straight ahead of the coordinates, keeping q fixed and moving r one
        /// cell per step, for as many steps as the promotion distance. The channel is open only if
        /// each cell exists, is not a planet or black hole, and holds no enemy ship; friendly ships
        /// do not block. Example: a Red drone at (2,3) with distance 3 checks (2,4), (2,5) and
        /// (2,6).
        /// </summary>
        public static bool HasEnemyFreePromotionChannel(
            Vector2Int coords,
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (gridMap == null || faction == Faction.None)
            {
                return false;
            }

            // A rank of 0 from GetEnemyPromotionRankY is treated as no promotion target for this
            // faction.
            if (PromotionRules.GetEnemyPromotionRankY(faction, gridMap) == 0)
            {
                return false;
            }

            int distance = PromotionRules.GetPromotionDistance(coords, faction, gridMap);
            if (distance == int.MaxValue)
            {
                return false;
            }

            // Already on the promotion goal, so no cell is left to block.
            if (distance <= 0)
            {
                return true;
            }

            int q = coords.x;
            int r = coords.y;
            // Red advances toward larger r; every other faction advances toward smaller r.
            int yStep = faction == Faction.Red ? 1 : -1;

            for (int step = 1; step <= distance; step++)
            {
                Vector2Int cellCoords = new Vector2Int(q, r + yStep * step);
                if (!gridMap.TryGetValue(cellCoords, out ILogicSector cell) || cell == null)
                {
                    return false;
                }

                if (IsImpassablePromotionTerrain(cell))
                {
                    return false;
                }

                if (cell.ShipInSector != ShipType.None
                    && cell.ShipFaction != Faction.None
                    && cell.ShipFaction != faction)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Drone-only entry point to the coordinate overload below, with the same guard as the
        /// enemy-free version.
        /// </summary>
        public static bool HasPartiallyOpenPromotionChannel(
            ILogicSector droneSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (droneSector == null ||
                droneSector.ShipInSector != ShipType.Drone ||
                gridMap == null)
            {
                return false;
            }

            return HasPartiallyOpenPromotionChannel(
                droneSector.AxialCoords,
                droneSector.ShipFaction,
                gridMap);
        }

        /// <summary>
        /// Same column walk as HasEnemyFreePromotionChannel, but it succeeds only when exactly one
        /// enemy ship stands in the channel and that enemy is more than
        /// PartialChannelMinEnemyStepExclusive steps away. A channel with no enemy returns false
        /// here, so beyond distance zero this test and the enemy-free one never both hold. Example:
        /// distance 5 with an enemy at step 3 gives true, an enemy at step 2 gives false, and
        /// enemies at steps 3 and 4 give false.
        /// </summary>
        public static bool HasPartiallyOpenPromotionChannel(
            Vector2Int coords,
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (gridMap == null || faction == Faction.None)
            {
                return false;
            }

            if (PromotionRules.GetEnemyPromotionRankY(faction, gridMap) == 0)
            {
                return false;
            }

            int distance = PromotionRules.GetPromotionDistance(coords, faction, gridMap);
            if (distance == int.MaxValue)
            {
                return false;
            }

            if (distance <= 0)
            {
                return true;
            }

            int q = coords.x;
            int r = coords.y;
            int yStep = faction == Faction.Red ? 1 : -1;
            int enemyBlockerCount = 0;
            int firstEnemyBlockerStep = int.MaxValue;

            for (int step = 1; step <= distance; step++)
            {
                Vector2Int cellCoords = new Vector2Int(q, r + yStep * step);
                if (!gridMap.TryGetValue(cellCoords, out ILogicSector cell) || cell == null)
                {
                    return false;
                }

                if (IsImpassablePromotionTerrain(cell))
                {
                    return false;
                }

                if (cell.ShipInSector != ShipType.None
                    && cell.ShipFaction != Faction.None
                    && cell.ShipFaction != faction)
                {
                    enemyBlockerCount++;
                    if (step < firstEnemyBlockerStep)
                    {
                        firstEnemyBlockerStep = step;
                    }

                    // A second enemy ends the walk at once, so terrain and missing cells beyond it
                    // are not inspected.
                    if (enemyBlockerCount > 1)
                    {
                        return false;
                    }
                }
            }

            // Because the walk stops at a second enemy, firstEnemyBlockerStep here is the step of
            // the only blocker.
            return enemyBlockerCount == 1 && firstEnemyBlockerStep > PartialChannelMinEnemyStepExclusive;
        }

        /// <summary>
        /// A null sector counts as impassable; among celestial bodies, only planets and black holes
        /// block.
        /// </summary>
        private static bool IsImpassablePromotionTerrain(ILogicSector sector)
        {
            if (sector == null)
            {
                return true;
            }

            CelestialBodyType body = sector.CelestialBodyInSector;
            return body == CelestialBodyType.Planet || body == CelestialBodyType.BlackHole;
        }

        /// <summary>
        /// Warp, Cruiser and Destroyer form the medium class used by the opening escort rules here
        /// and in formation scoring.
        /// </summary>
        internal static bool IsMediumShip(ShipType shipType)
        {
            return shipType == ShipType.Warp || shipType == ShipType.Cruiser || shipType == ShipType.Destroyer;
        }

        /// <summary>
        /// Rewards a medium ship for moving beside or toward its own drones during the opening
        /// phase; inOpeningPhase, when given, replaces the call to AgentHardRules.IsOpeningPhase.
        /// Example with OpeningMediumDroneEscortMoveBonus 10: landing beside a drone while the
        /// nearest-drone distance drops from 3 to 1 gives 10 + 5 = 15. The half uses integer
        /// division, so a setting of 7 adds 3.
        /// </summary>
        internal static int EvaluateOpeningMediumDroneEscortBonus(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters,
            bool? inOpeningPhase = null)
        {
            if (shipSector == null ||
                destinationSector == null ||
                gridMap == null ||
                parameters == null ||
                !IsMediumShip(shipSector.ShipInSector))
            {
                return 0;
            }

            if (!(inOpeningPhase ?? AgentHardRules.IsOpeningPhase(gridMap)))
            {
                return 0;
            }

            Faction faction = shipSector.ShipFaction;
            if (faction == Faction.None)
            {
                return 0;
            }

            int bonus = 0;

            if (IsAdjacentToAllyDrone(destinationSector.AxialCoords, faction, gridMap, shipSector.AxialCoords))
            {
                bonus += parameters.OpeningMediumDroneEscortMoveBonus;
            }

            // The distance after the move skips the ship's source cell, while the distance before
            // is measured from that cell. Both lookups must find a drone for the half bonus to
            // apply.
            int droneDistanceAfter = FindNearestAllyDroneDistance(
                destinationSector.AxialCoords,
                faction,
                gridMap,
                shipSector.AxialCoords);
            int droneDistanceBefore = FindNearestAllyDroneDistance(
                shipSector.AxialCoords,
                faction,
                gridMap);
            if (droneDistanceAfter != int.MaxValue &&
                droneDistanceBefore != int.MaxValue &&
                droneDistanceAfter < droneDistanceBefore)
            {
                bonus += parameters.OpeningMediumDroneEscortMoveBonus / 2;
            }

            return bonus;
        }

        /// <summary>
        /// Linear scan over all sectors using hex distance, not path length, so obstacles are
        /// ignored. Returns int.MaxValue when the faction has no drone outside ignoreCoords.
        /// </summary>
        private static int FindNearestAllyDroneDistance(
            Vector2Int coords,
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Vector2Int? ignoreCoords = null)
        {
            if (gridMap == null || faction == Faction.None)
            {
                return int.MaxValue;
            }

            int best = int.MaxValue;
            foreach (ILogicSector sector in gridMap.Values)
            {
                if (sector == null ||
                    sector.ShipInSector != ShipType.Drone ||
                    sector.ShipFaction != faction)
                {
                    continue;
                }

                if (ignoreCoords.HasValue && sector.AxialCoords == ignoreCoords.Value)
                {
                    continue;
                }

                int dist = GridCoordinates.HexDistance(coords, sector.AxialCoords);
                if (dist < best)
                {
                    best = dist;
                }
            }

            return best;
        }
    }
}
