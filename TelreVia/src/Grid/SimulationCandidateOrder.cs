using System;
using System.Collections.Generic;
using System.Linq;
using TelreVia.Ship;

namespace TelreVia.Grid
{
    /// <summary>
    /// Ordinamento delle navi candidate nella simulazione PlayMode: le top N per punteggio (più quelle sempre incluse)
    /// formano il pool, che viene mescolato con seed deterministico (turno + fazione).
    /// </summary>
    public static class SimulationCandidateOrder
    {
        /// <summary>
        /// <paramref name="prioritySelector"/> (campagna AI Comandante): le candidate che lo soddisfano
        /// vengono provate <b>prima</b> delle altre, in ordine di punteggio; le altre vengono mescolate.
        /// </summary>
        public static List<T> BuildShuffledPool<T>(
            IEnumerable<T> candidates,
            Func<T, int> scoreSelector,
            Func<T, bool> alwaysIncludeSelector,
            int topCandidateShipsCount,
            int randomSeed,
            int turnIndex,
            Faction faction,
            Func<T, bool> prioritySelector = null)
        {
            // A null input yields a new empty list rather than throwing.
            if (candidates == null)
            {
                return new List<T>();
            }

            // OrderByDescending is stable, so ships with equal scores keep their input order. That
            // order decides ties at the top-N boundary.
            List<T> ordered = candidates.OrderByDescending(scoreSelector).ToList();
            List<T> pool;
            if (topCandidateShipsCount > 0)
            {
                HashSet<T> topN = ordered.Take(topCandidateShipsCount).ToHashSet();
                // The pool can exceed N, because always-include and priority ships join even
                // outside the top N. They stay in score order.
                pool = ordered.Where(c => topN.Contains(c) || alwaysIncludeSelector(c) || (prioritySelector != null && prioritySelector(c))).ToList();
            }
            else
            {
                pool = ordered;
            }

            // Zero or one candidate needs no shuffle.
            if (pool.Count <= 1)
            {
                return pool;
            }

            // The same seed, turn and faction always give the same order. For example, seed 42,
            // turn 1 and a faction value of 0 give 42 ^ 397 = 423. The products wrap on overflow
            // without error.
            int shuffleSeed = randomSeed ^ (turnIndex * 397) ^ ((int)faction * 1009);

            if (prioritySelector == null)
            {
                return FisherYatesShuffle(pool, shuffleSeed);
            }

            // Campagna AI Comandante: candidate prioritarie provate per prime in ordine di punteggio,
            // poi il resto con mischia riproducibile.
            List<T> priority = pool.Where(prioritySelector).OrderByDescending(scoreSelector).ToList();
            // Only non-priority ships are shuffled. Priority ships stay ahead of them in
            // descending score order.
            List<T> rest = FisherYatesShuffle(pool.Where(c => !prioritySelector(c)).ToList(), shuffleSeed);
            List<T> result = new List<T>(priority.Count + rest.Count);
            result.AddRange(priority);
            result.AddRange(rest);
            return result;
        }

        public static List<T> BuildShuffledPool<T>(
            IEnumerable<T> candidates,
            Func<T, int> scoreSelector,
            int topCandidateShipsCount,
            int randomSeed,
            int turnIndex,
            Faction faction)
        {
            return BuildShuffledPool(candidates, scoreSelector, _ => false, topCandidateShipsCount, randomSeed, turnIndex, faction);
        }

        private static List<T> FisherYatesShuffle<T>(IReadOnlyList<T> source, int seed)
        {
            List<T> list = new List<T>(source);
            System.Random rng = new System.Random(seed);
            for (int i = list.Count - 1; i > 0; i--)
            {
                // j ranges over 0..i inclusive, so an element can stay in place. This gives every
                // permutation equal odds.
                int j = rng.Next(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }

            return list;
        }
    }
}
