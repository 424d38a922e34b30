/*
 * Caches the results of an enemy-action lookahead simulation so that a grid state that repeats is
 * not simulated again. A caller asks TryGet with the grid, enemy faction, action count and
 * candidate count. On a miss it runs its simulation and hands the result to Store with the same
 * arguments. Keys hold only a 32-bit fingerprint of the grid, so two grids with equal fingerprints
 * share one entry. Each thread keeps its own entries, capped at MaxEntries, and evicts the least
 * recently used one first. Stored dictionaries and lists are handed back as the same references.
 */
using System.Collections.Generic;
using TelreVia.Grid;
using TelreVia.Logic;
using UnityEngine;

namespace TelreVia.Ship.Logic.Lookahead
{
    /// <summary>
    /// 反復シミュレーションを抑制するスレッド単位のシナリオキャッシュ（LRU）。
    /// </summary>
    internal static class LookaheadSimulationCache
    {
        private const int MaxEntries = 128;

        /// <summary>
        /// Resolves to the calling thread's own ThreadState, so the code takes no locks, and Clear
        /// empties only the calling thread's cache.
        /// </summary>
        private static ThreadState State => PerThread.Value;

        public static void Clear()
        {
            var state = State;
            state.Entries.Clear();
            state.LruOrder.Clear();
        }

        public static bool TryGet(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction enemyFaction,
            int actionCount,
            int topCandidates,
            out Dictionary<Vector2Int, ILogicSector> gridAfterChain,
            out List<ShipLogicAgent.SimulatedEnemyAction> simulatedActions)
        {
            gridAfterChain = null;
            simulatedActions = null;
            // Store never saves a null grid or Faction.None, so these cases can only miss.
            if (gridMap == null || enemyFaction == Faction.None)
                return false;

            var state = State;
            var key = new CacheKey(ComputeGridFingerprint(gridMap), enemyFaction, actionCount, topCandidates);
            if (!state.Entries.TryGetValue(key, out var entry))
                return false;

            // Moving the hit to the front marks it most recently used, so eviction, which works
            // from the tail, reaches it last.
            state.LruOrder.Remove(entry.LruNode);
            state.LruOrder.AddFirst(entry.LruNode);
            gridAfterChain = entry.GridAfterChain;
            simulatedActions = entry.SimulatedActions;
            return gridAfterChain != null && simulatedActions != null;
        }

        public static void Store(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction enemyFaction,
            int actionCount,
            int topCandidates,
            Dictionary<Vector2Int, ILogicSector> gridAfterChain,
            List<ShipLogicAgent.SimulatedEnemyAction> simulatedActions)
        {
            if (gridMap == null || enemyFaction == Faction.None || gridAfterChain == null || simulatedActions == null)
                return;

            var state = State;
            var key = new CacheKey(ComputeGridFingerprint(gridMap), enemyFaction, actionCount, topCandidates);
            // The old node must be unlinked before replacing the entry; a stale node left in
            // LruOrder would later evict the new entry by its key.
            if (state.Entries.TryGetValue(key, out var existing))
            {
                state.LruOrder.Remove(existing.LruNode);
                state.Entries.Remove(key);
            }

            // At 128 entries, one tail removal leaves 127, and the new key then brings the count
            // back to 128.
            while (state.Entries.Count >= MaxEntries && state.LruOrder.Last != null)
            {
                var evicted = state.LruOrder.Last.Value;
                state.LruOrder.RemoveLast();
                state.Entries.Remove(evicted);
            }

            var node = new LinkedListNode<CacheKey>(key);
            state.LruOrder.AddFirst(node);
            state.Entries[key] = new CacheEntry
            {
                GridAfterChain = gridAfterChain,
                SimulatedActions = simulatedActions,
                LruNode = node
            };
        }

        /// <summary>
        /// The result does not depend on enumeration order, because per-sector hashes are combined
        /// by sum, XOR and count. Null sectors are skipped. Exposure is mixed in only for occupied
        /// sectors. A null or empty map gives 0.
        /// </summary>
        public static int ComputeGridFingerprint(IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (gridMap == null || gridMap.Count == 0)
                return 0;

            int a = 0, b = 0, c = 0;
            foreach (var kv in gridMap)
            {
                var sector = kv.Value;
                if (sector == null)
                    continue;
                var coords = kv.Key;
                int h = Mix3(coords.x, coords.y);
                h = Mix3(h, (int)sector.ShipInSector);
                h = Mix3(h, (int)sector.ShipFaction);
                if (sector.ShipInSector != ShipType.None)
                    h = Mix3(h, LogicSectorExposure.IsExposed(sector) ? 1 : 0);
                a += h;
                b ^= h;
                c++;
            }

            // For a single sector with hash h, a = b = h and c = 1, giving ((527 + h) * 31 + h) *
            // 31 + 1.
            return ((unchecked(17 * 31) + a) * 31 + b) * 31 + c;
        }

        private static int Mix3(int a, int b)
        {
            // Multiplies, adds, shifts and XORs so that a small change in either input spreads
            // across all output bits.
            uint h = (uint)(a * 2654435769L);
            h ^= (uint)(b + unchecked((int)0x85ebca6bu)) + (h << 6) + (h >> 2);
            h ^= h >> 16;
            h *= 0x7feb352du;
            h ^= h >> 15;
            return unchecked((int)h);
        }

        /// <summary>
        /// ThreadLocal builds each thread's ThreadState lazily, on that thread's first access.
        /// </summary>
        private static readonly System.Threading.ThreadLocal<ThreadState> PerThread =
            new(() => new ThreadState());

        /// <summary>
        /// Dictionary lookups use the default struct equality, which compares all four fields.
        /// </summary>
        private readonly struct CacheKey
        {
            public readonly int GridFingerprint;
            public readonly Faction EnemyFaction;
            public readonly int ActionCount;
            public readonly int TopCandidates;

            public CacheKey(int gridFingerprint, Faction enemyFaction, int actionCount, int topCandidates)
            {
                GridFingerprint = gridFingerprint;
                EnemyFaction = enemyFaction;
                ActionCount = actionCount;
                TopCandidates = topCandidates;
            }
        }

        private sealed class CacheEntry
        {
            public Dictionary<Vector2Int, ILogicSector> GridAfterChain;
            public List<ShipLogicAgent.SimulatedEnemyAction> SimulatedActions;
            /// <summary>
            /// Lets an entry be unlinked from LruOrder without searching the list.
            /// </summary>
            public LinkedListNode<CacheKey> LruNode;
        }

        private sealed class ThreadState
        {
            public readonly Dictionary<CacheKey, CacheEntry> Entries = new();
            public readonly LinkedList<CacheKey> LruOrder = new();
        }
    }
}
