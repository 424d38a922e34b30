/*
 * Snapshots each enemy ship's step range and attackable cells once, then answers whether a cell
 * can be attacked after a hypothetical move without redoing reachability for every enemy. Create
 * builds one EnemyThreatEntry per occupied enemy sector that has ship data. IsAttackableAfterMove
 * and CountThreateningAfterMove loop over those entries through CanEnemyAttackCellAfterMove. That
 * method keeps the cached attack set unless the move's source cell or the queried cell lies within
 * the enemy's step range; in that case it recomputes reach on the post-move grid supplied with
 * each query.
 */
using System;
using System.Collections.Generic;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Defense;
using TelreVia.Ship.Logic.Scoring;
using UnityEngine;

namespace TelreVia.Ship.Logic.Lookahead
{
    /// <summary>
    /// Snapshot enemy attack/move zones computed once per move evaluation.
    /// After a hypothetical defender move, only enemies whose move range
    /// (source or destination) matches the defender's cells need re-evaluation.
    /// </summary>
    public sealed class ShipMoveThreatContext
    {
        public ILogicSector MovingShip { get; }
        public ILogicSector EnemyMother { get; }
        public IReadOnlyList<EnemyThreatEntry> Enemies { get; }

        private ShipMoveThreatContext(
            ILogicSector movingShip,
            ILogicSector enemyMother,
            List<EnemyThreatEntry> enemies)
        {
            MovingShip = movingShip;
            EnemyMother = enemyMother;
            Enemies = enemies;
        }

        /// <summary>
        /// Returns null when shipSector or gridMap is null, so callers must check. A null
        /// enemyPositions still yields a context, with no enemies, so every query on it reports no
        /// threat.
        /// </summary>
        public static ShipMoveThreatContext Create(
            ILogicSector shipSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions)
        {
            if (shipSector == null || gridMap == null)
                return null;

            ILogicSector enemyMother = MotherDefenseEvaluator.FindEnemyMotherSector(shipSector.ShipFaction, gridMap);
            List<EnemyThreatEntry> enemies = new List<EnemyThreatEntry>(enemyPositions != null ? enemyPositions.Count : 0);

            if (enemyPositions != null)
            {
                // Reused across enemies in this evaluation.
                var moveScratch = new List<ILogicSector>(32);
                var attackScratch = new List<ILogicSector>(16);
                foreach (ILogicSector enemySector in enemyPositions.Values)
                {
                    // Empty sectors and sectors whose ship data cannot be read are skipped, so
                    // they never count as threats.
                    if (enemySector == null || enemySector.ShipInSector == 0)
                        continue;
                    if (!enemySector.GetShipData(out ShipData enemyData))
                        continue;

                    // maxSteps becomes the hex-distance radius that WouldOccupancyAffect uses to
                    // decide whether the cached attack set might be stale.
                    int maxSteps = MoveDestinationScoring.ComputeMaxReachableSteps(
                        enemyData, enemySector.ShipInSector, enemySector);

                    // The scratch lists are shared across the loop, so the attackable coordinates
                    // are copied into a new set for each enemy rather than kept as the list
                    // itself.
                    MovementRules.FillReachableAndAttackable(
                        enemySector, gridMap, moveScratch, attackScratch);
                    HashSet<Vector2Int> baseCoords =
                        new HashSet<Vector2Int>(attackScratch.Count);
                    for (int a = 0; a < attackScratch.Count; a++)
                    {
                        ILogicSector cell = attackScratch[a];
                        if (cell != null)
                            baseCoords.Add(cell.AxialCoords);
                    }

                    enemies.Add(new EnemyThreatEntry(enemySector, maxSteps, baseCoords));
                }
            }

            return new ShipMoveThreatContext(shipSector, enemyMother, enemies);
        }

        /// <summary>True when either cell of the move lies within this enemy's step range.</summary>
        public static bool WouldOccupancyAffect(
            in EnemyThreatEntry enemy,
            Vector2Int moveFrom,
            Vector2Int moveTo)
        {
            Vector2Int enemyCoords = enemy.Sector.AxialCoords;
            int maxSteps = enemy.MaxSteps;
            // Example: enemy at hex distance 3 from moveFrom and 4 from moveTo, with MaxSteps 2,
            // gives false, so the cached set is used.
            return GridCoordinates.HexDistance(enemyCoords, moveFrom) <= maxSteps
                || GridCoordinates.HexDistance(enemyCoords, moveTo) <= maxSteps;
        }

        /// <summary>
        /// The queried cell is tested as the second end of the move, so a ship moving onto it
        /// counts as an occupancy change near this enemy.
        /// </summary>
        public bool CanEnemyAttackCellAfterMove(
            in EnemyThreatEntry enemy,
            Vector2Int targetCoords,
            Vector2Int moveFrom,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridAfterMove)
        {
            if (enemy.Sector == null)
                return false;

            // With both cells out of range, the attack set from Create is taken as still valid,
            // which skips a full reachability pass.
            if (!WouldOccupancyAffect(in enemy, moveFrom, targetCoords))
                return enemy.BaseAttackableCoords.Contains(targetCoords);

            // Without a post-move grid there is nothing to recompute against, so the cached set is
            // the fallback.
            if (gridAfterMove == null)
                return enemy.BaseAttackableCoords.Contains(targetCoords);

            // The reachable half of the result is discarded; only the recomputed attackable list
            // is searched, by coordinates.
            var (_, attackableHypo) =
                MovementRules.GetReachableAndAttackableSectors(enemy.Sector, gridAfterMove);
            return SimulationGridBuilder.IsCoordsInAttackableList(targetCoords, attackableHypo);
        }

        /// <summary>
        /// Returns true at the first enemy that can attack moveTo; no enemies means false.
        /// </summary>
        public bool IsAttackableAfterMove(
            Vector2Int moveTo,
            Vector2Int moveFrom,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridAfterMove)
        {
            for (int i = 0; i < Enemies.Count; i++)
            {
                EnemyThreatEntry enemy = Enemies[i];
                if (CanEnemyAttackCellAfterMove(enemy, moveTo, moveFrom, gridAfterMove))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Each enemy adds at most one to the count, however many ways it could attack. A null
        /// defender gives 0, and its current coordinates are the queried cell.
        /// </summary>
        public int CountThreateningAfterMove(
            ILogicSector defenderOnGrid,
            Vector2Int moveFrom,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridAfterMove)
        {
            if (defenderOnGrid == null)
                return 0;

            Vector2Int defenderCoords = defenderOnGrid.AxialCoords;
            int count = 0;
            for (int i = 0; i < Enemies.Count; i++)
            {
                EnemyThreatEntry enemy = Enemies[i];
                if (CanEnemyAttackCellAfterMove(enemy, defenderCoords, moveFrom, gridAfterMove))
                    count++;
            }

            return count;
        }

        /// <summary>Precomputed threat zone for one enemy.</summary>
        public readonly struct EnemyThreatEntry
        {
            public readonly ILogicSector Sector;
            public readonly int MaxSteps;
            /// <summary>
            /// The set is shared by reference; readonly on the struct does not stop its contents
            /// being changed.
            /// </summary>
            public readonly HashSet<Vector2Int> BaseAttackableCoords;

            public EnemyThreatEntry(
                ILogicSector sector,
                int maxSteps,
                HashSet<Vector2Int> baseAttackableCoords)
            {
                Sector = sector;
                MaxSteps = maxSteps;
                BaseAttackableCoords = baseAttackableCoords;
            }
        }
    }
}
