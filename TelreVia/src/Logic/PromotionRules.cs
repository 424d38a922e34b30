/*
 * Decides drone promotion. The board's back rank is the largest absolute y among the grid's keys;
 * Red promotes on row +rank and other factions on -rank, and a drone arriving there becomes a
 * Bomber. The rank is cached per thread and reused while the same dictionary instance is passed,
 * so a grid whose keys change in place needs ClearBoardBackRankCache. The hypothetical promotion
 * rewrites a headless sector only.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using TelreVia.Ship;
using TelreVia.Sector;

namespace TelreVia.Logic
{
    public static class PromotionRules
    {
        /// <summary>
        /// Per-thread cache so the back rank is not rescanned from the keys on every call.
        /// Invalidated when the grid dictionary reference changes.
        /// </summary>
        private static readonly ThreadLocal<BackRankCache> PerThreadCache = new ThreadLocal<BackRankCache>(
            () => new BackRankCache());

        /// <summary>Resets the current thread's cached back rank.</summary>
        public static void ClearBoardBackRankCache()
        {
            // Rank -1 marks the cache empty, so the next GetBoardBackRank call rescans.
            var tls = PerThreadCache.Value;
            tls.Grid = null;
            tls.Rank  = -1;
        }

        public static int GetBoardBackRank(IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            var tls = PerThreadCache.Value;
            // A hit needs the very same dictionary reference; a different dictionary with
            // identical keys is rescanned.
            if (ReferenceEquals(gridMap, tls.Grid) && tls.Rank >= 0)
                return tls.Rank;

            tls.Grid = gridMap;
            // Keys with y from -7 to 7 give 7. A null or empty grid caches 0, which makes the
            // promotion helpers return 0 or int.MaxValue.
            tls.Rank = gridMap != null && gridMap.Keys.Any()
                ? gridMap.Keys.Max(coords => Mathf.Abs(coords.y))
                : 0;
            return tls.Rank;
        }

        /// <summary>
        /// Enemy back rank for <paramref name="faction"/>: Red promotes at +rank, Blue at -rank.
        /// Returns 0 when the board rank is 0 or the faction is neutral.
        /// </summary>
        public static int GetEnemyPromotionRankY(Faction faction, IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            int boardRank = GetBoardBackRank(gridMap);
            if (boardRank <= 0 || faction == Faction.None)
                return 0;
            // Any faction other than Red and None gets the negative row.
            if (faction == Faction.Red)
                return boardRank;
            return -boardRank;
        }

        /// <summary>True for the enemy back rank of <paramref name="arrivingFaction"/>.</summary>
        public static bool IsEnemyBackRank(Vector2Int coords, Faction arrivingFaction, IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            int rankY = GetEnemyPromotionRankY(arrivingFaction, gridMap);
            return rankY != 0 && coords.y == rankY;
        }

        /// <summary>Axial steps from enemy promotion row. 0 = promotion sector.</summary>
        public static int GetPromotionDistance(Vector2Int coords, Faction faction, IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            int rankY = GetEnemyPromotionRankY(faction, gridMap);
            if (rankY == 0 || faction == Faction.None)
                return int.MaxValue;

            // Counts rows still to cover: Red at y 3 with rank 7 gives 4, and Blue at y -5 with
            // row -7 gives 2. A ship beyond its row is clamped to 0, while int.MaxValue above
            // means no row exists.
            int distance = faction == Faction.Red ? rankY - coords.y : coords.y - rankY;
            return Mathf.Max(0, distance);
        }

        public static bool WouldPromoteDrone(
            ILogicSector destinationSector,
            ShipType arrivingShipType,
            Faction arrivingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (destinationSector == null
                || arrivingShipType != ShipType.Drone
                || arrivingFaction == Faction.None)
                return false;
            return IsEnemyBackRank(destinationSector.AxialCoords, arrivingFaction, gridMap);
        }
        public static TelreVia.Ship.ShipData CreateHypotheticalBomberShipData(TelreVia.Ship.ShipData sourceDroneData)
        {
            TelreVia.Ship.ShipData bomberData = HeadlessShipCatalog.Create(TelreVia.Ship.ShipType.Bomber);
            // Starts from catalog Bomber data and calls RegisterCommittedAction once per move the
            // drone made, so a drone with 3 moves gives 3 calls. No other drone data is carried
            // over.
            for (int i = 0; i < sourceDroneData.NumberOfMoves; i++)
                bomberData.RegisterCommittedAction();
            return bomberData;
        }

        /// <summary>
        /// Resolves promotion to a Bomber on the headless sector only.
        /// </summary>
        public static bool TryApplyHypotheticalDronePromotion(
            HeadlessLogicSector shipOnGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (shipOnGrid == null
                || shipOnGrid.ShipInSector != ShipType.Drone
                || shipOnGrid.ShipFaction == Faction.None
                || !WouldPromoteDrone(shipOnGrid, shipOnGrid.ShipInSector, shipOnGrid.ShipFaction, gridMap))
            {
                return false;
            }

            // Read before SetShipState changes the type; the result is not checked.
            shipOnGrid.GetShipData(out TelreVia.Ship.ShipData sourceData);

            // The faction is kept; the type changes first, then the new Bomber data replaces the
            // drone's.
            shipOnGrid.SetShipState(ShipType.Bomber, shipOnGrid.ShipFaction);
            shipOnGrid.SetShipData(CreateHypotheticalBomberShipData(sourceData));

            return true;
        }

        private sealed class BackRankCache
        {
            public IReadOnlyDictionary<Vector2Int, ILogicSector> Grid;
            /// <summary>
            /// -1 means nothing is cached yet.
            /// </summary>
            public int Rank = -1;
        }
    }
}
