/*
 * Caches integer soft scores per ordered pair of cells, with both cells packed into one 64-bit
 * key. Lookups go through TryGet, which also tallies hits and misses, and writes go through Store.
 * After a committed move, NotifyCommit drops either the whole table or only the entries with an
 * endpoint near the move's cells. The static helpers send the same notification or full clear to a
 * red and a blue cache, skipping whichever is null.
 */
using System.Collections.Generic;
using TelreVia.Grid;
using TelreVia.Ship.Logic.Lookahead;
using UnityEngine;

namespace TelreVia.Ship.Logic.Scoring
{
    /// <summary>
    /// Cache per turno del bonus soft 2T (reachability avversaria).
    /// Invalidata (in tutto o in parte) a ogni commit notificato.
    /// </summary>
    public sealed class TurnSoftScoreCache
    {
        /// <summary>Celle entro questa distanza dal delta possono cambiare score soft.</summary>
        public const int RelevanceRadius = 6;

        /// <summary>
        /// Storing the same from/to pair again overwrites the earlier score.
        /// </summary>
        private readonly Dictionary<long, int> _scores = new Dictionary<long, int>(256);

        public int Count => _scores.Count;

        public int Hits { get; private set; }

        public int Misses { get; private set; }

        public bool TryGet(Vector2Int from, Vector2Int to, out int score)
        {
            long key = Pack(from, to);
            // Every lookup bumps one counter; InvalidateAll clears the entries but leaves both
            // counters unchanged.
            if (_scores.TryGetValue(key, out score))
            {
                Hits++;
                return true;
            }

            Misses++;
            score = 0;
            return false;
        }

        public void Store(Vector2Int from, Vector2Int to, int score)
        {
            _scores[Pack(from, to)] = score;
        }

        public void InvalidateAll()
        {
            _scores.Clear();
        }

        /// <summary>
        /// Invalida solo entry vicine al delta (distanza esagonale entro RelevanceRadius).
        /// Formazioni o Mother → invalidazione totale.
        /// </summary>
        public void NotifyCommit(in MateLineMoveDelta delta)
        {
            // With nothing cached there is nothing to invalidate, so the scan is skipped.
            if (_scores.Count == 0)
            {
                return;
            }

            // A formation move, or a move whose piece is a Mother before or after it, clears the
            // whole table rather than only nearby entries.
            if (delta.InvolvesFormation || delta.MoverType == ShipType.Mother || delta.MoverTypeAfter == ShipType.Mother)
            {
                InvalidateAll();
                return;
            }

            InvalidateNear(in delta);
        }

        public static void NotifyBothFactions(
            TurnSoftScoreCache redCache,
            TurnSoftScoreCache blueCache,
            in MateLineMoveDelta delta)
        {
            redCache?.NotifyCommit(in delta);
            blueCache?.NotifyCommit(in delta);
        }

        public static void InvalidateBoth(TurnSoftScoreCache redCache, TurnSoftScoreCache blueCache)
        {
            redCache?.InvalidateAll();
            blueCache?.InvalidateAll();
        }

        private void InvalidateNear(in MateLineMoveDelta delta)
        {
            // Keys are gathered first and removed after the loop, so the dictionary is not changed
            // while it is being enumerated.
            List<long> doomed = new List<long>(32);
            foreach (KeyValuePair<long, int> kv in _scores)
            {
                Unpack(kv.Key, out Vector2Int from, out Vector2Int to);
                if (IsNearDelta(from, in delta) || IsNearDelta(to, in delta))
                {
                    doomed.Add(kv.Key);
                }
            }

            for (int i = 0; i < doomed.Count; i++)
            {
                _scores.Remove(doomed[i]);
            }
        }

        private static bool IsNearDelta(Vector2Int coords, in MateLineMoveDelta delta)
        {
            // A cell counts as near if it lies within RelevanceRadius hex steps of the delta's
            // from or to cell. At radius 6, a distance of 6 drops the entry, while 7 keeps it
            // unless the other endpoint is near.
            if (delta.HasFrom && GridCoordinates.HexDistance(coords, delta.From) <= RelevanceRadius)
            {
                return true;
            }

            if (delta.HasTo && GridCoordinates.HexDistance(coords, delta.To) <= RelevanceRadius)
            {
                return true;
            }

            return false;
        }

        private static long Pack(Vector2Int from, Vector2Int to)
        {
            // Each coordinate is offset by 32768 into 16 bits, so values from -32768 to 32767 fit.
            // For example, from (1,2) to (3,-1) packs 32769, 32770, 32771 and 32767 from the high
            // field to the low one.
            return ((long)(ushort)(from.x + 32768) << 48)
                | ((long)(ushort)(from.y + 32768) << 32)
                | ((long)(ushort)(to.x + 32768) << 16)
                | (ushort)(to.y + 32768);
        }

        private static void Unpack(long key, out Vector2Int from, out Vector2Int to)
        {
            // Reverses Pack by masking each 16-bit field and subtracting the same 32768 offset.
            int fx = (int)((key >> 48) & 0xFFFF) - 32768;
            int fy = (int)((key >> 32) & 0xFFFF) - 32768;
            int tx = (int)((key >> 16) & 0xFFFF) - 32768;
            int ty = (int)(key & 0xFFFF) - 32768;
            from = new Vector2Int(fx, fy);
            to = new Vector2Int(tx, ty);
        }
    }
}
