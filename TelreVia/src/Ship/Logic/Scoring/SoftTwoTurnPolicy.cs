using System;
using System.Collections.Generic;
using TelreVia.Logic;
using UnityEngine;

namespace TelreVia.Ship.Logic.Scoring
{
    /// <summary>
    /// Policy per applicare o saltare il bonus soft 2T nello scoring destinazione.
    ///
    /// Quando applicarlo:
    ///   Skip in apertura (<see cref="EnableSkipInOpening"/>), salvo contesto forzato.
    ///
    /// Dove usare la reachability avversaria:
    ///   Applica il bonus alle destinazioni di un NUOVO pezzo solo quando il contesto
    ///   suggerisce difesa reattiva / valutazione di scambio significativa.
    /// </summary>
    public static class SoftTwoTurnPolicy
    {
        /// <summary>Skip in apertura.</summary>
        public static bool EnableSkipInOpening = true;

        /// <summary>
        /// Lazy scan per-pezzo: invece di scorrere TUTTE le destinazioni candidate del
        /// pezzo e calcolare soft2T per ciascuna, scorre solo le prime TopK per score
        /// revealed e calcola soft2T solo per quelle.
        /// </summary>
        public static bool EnableLazyScan = true;

        /// <summary>Numero di destinazioni top-revealed su cui calcolare il soft (lazy scan).</summary>
        public const int TopMovesPerShip = 3;

        /// <summary>
        /// True = applica il bonus soft2T per calcolare bestMoveScore. False = solo revealed.
        /// forceSoft2T=true bypassa SEMPRE lo skip (override invariante).
        /// </summary>
        public static bool ShouldApplySoft2T(bool inOpeningPhase, bool forceSoft2T)
        {
            // Checked before the opening test, so a forced context applies the bonus even when
            // EnableSkipInOpening is on.
            if (forceSoft2T)
            {
                return true;
            }

            // The bonus is skipped only when both hold; outside the opening, or with the flag off,
            // the result is always true.
            if (EnableSkipInOpening && inOpeningPhase)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Contesto critico che forza l'applicazione del soft anche in apertura.
        /// </summary>
        public static bool IsForcedSoft2TContext(
            bool isCheckResolution,
            bool isSurvivalCritical,
            bool isOwnHangingPiece,
            bool isCurrentlyUnderThreat)
        {
            // A single true flag is enough to force the bonus; all four false means no forcing.
            return isCheckResolution
                || isSurvivalCritical
                || isOwnHangingPiece
                || isCurrentlyUnderThreat;
        }

        /// <summary>
        /// Seleziona la miglior destinazione tra una lista di candidate, applicando (o
        /// saltando) il bonus soft 2T in modo consistente tra la fase di apertura e
        /// quella di controllo.
        ///
        /// Tre modalità:
        /// 1. <see cref="EnableLazyScan"/> = false (legacy/EXACT): scorre TUTTE le
        ///    candidate chiamando scoreDestination(applySoft2T). Costo pieno.
        ///    Usato come reference per A/B testing.
        /// 2. <see cref="EnableLazyScan"/> = true con <paramref name="applySoft2T"/> = false:
        ///    il soft2T viene skippato comunque (non ci sono top-K da riordinare),
        ///    quindi stesso comportamento di legacy ma è esso stesso veloce.
        /// 3. Lazy scan attivo + applySoft2T = true (caso hot): scora revealed-only per
        ///    tutte le candidate, ordina desc, calcola soft2T solo per top
        ///    <see cref="TopMovesPerShip"/>. Costo: N + T scoring per pezzo invece di N con soft.
        ///    Preserva soft2T per le K mosse più promettenti per pezzo, che sono quelle
        ///    che decidono la scelta finale.
        ///
        /// Invariante di sicurezza (lazy scan): se nessuna delle candidate produce
        /// uno score &gt; int.MinValue (tutte filtrate a monte), best resta null e il
        /// caller gestisce il fallback come prima.
        /// </summary>
        public static void SelectBestDestination(
            IList<ILogicSector> destinations,
            Func<ILogicSector, bool, int> scoreDestination,
            Func<ILogicSector, bool> isOscillating,
            bool allowOscillationFallback,
            bool applySoft2T,
            out ILogicSector best,
            out int bestScore,
            out ILogicSector bestIncludingOsc,
            out int bestIncludingOscScore)
        {
            // Outputs start at null and int.MinValue, so every early return reports "nothing
            // found", and callers test for int.MinValue.
            best = null;
            bestScore = int.MinValue;
            bestIncludingOsc = null;
            bestIncludingOscScore = int.MinValue;

            // A null or empty list, or a null scorer, returns with those defaults and makes no
            // scoring calls.
            if (destinations == null || destinations.Count == 0 || scoreDestination == null)
            {
                return;
            }

            // ---- Mode 1: Legacy full scan (no lazy) -----------------------------------
            // Ogni destinazione paga il costo completo del calc con soft2T.
            // Mantenuto come EXACT reference per A/B.
            if (!EnableLazyScan || !applySoft2T)
            {
                // Also taken when lazy scan is on but applySoft2T is false, so each destination is
                // scored exactly once with the caller's flag.
                for (int i = 0; i < destinations.Count; i++)
                {
                    ILogicSector d = destinations[i];
                    if (d == null)
                    {
                        continue;
                    }

                    int s = scoreDestination(d, applySoft2T);
                    // int.MinValue is the scorer's "filtered out" sentinel; since no int is
                    // smaller, this is an equality test.
                    if (s <= int.MinValue)
                    {
                        continue;
                    }

                    ConsiderCandidate(d, s, isOscillating, allowOscillationFallback, ref best, ref bestScore, ref bestIncludingOsc, ref bestIncludingOscScore);
                }

                if (best == null && allowOscillationFallback && bestIncludingOsc != null)
                {
                    best = bestIncludingOsc;
                    bestScore = bestIncludingOscScore;
                }

                return;
            }

            // ---- Mode 2: Lazy scan --------------------------------------------------
            // Step A: score revealed-only per tutte le candidate.
            List<(ILogicSector dest, int revealed)> quick =
                new List<(ILogicSector dest, int revealed)>(destinations.Count);
            for (int i = 0; i < destinations.Count; i++)
            {
                ILogicSector d = destinations[i];
                if (d == null)
                {
                    continue;
                }

                // Cheap pass: revealed-only score (false) for every non-null candidate; filtered
                // ones never reach the soft pass.
                int s = scoreDestination(d, false);
                if (s <= int.MinValue)
                {
                    continue;
                }

                quick.Add((d, s));
            }

            if (quick.Count == 0)
            {
                // Nessuna candidate valida: caller userà fallback su bonusScore == int.MinValue.
                return;
            }

            // Step B: sort desc per revealedScore.
            // NB: senza tie-break.
            quick.Sort((a, b) => b.revealed.CompareTo(a.revealed));

            // Step C: scan top-T applicando soft2T; se nessuno score è valido, prosegue
            // oltre T fino al primo score calcolabile.
            int topK = TopMovesPerShip;
            // counted includes candidates whose soft score was filtered, so those use up top-K
            // slots.
            int counted = 0;
            bool foundValid = false;
            for (int i = 0; i < quick.Count; i++)
            {
                // The cut applies only after one valid soft score. With K=3, if the first four
                // soft scores are int.MinValue and the fifth is valid, five candidates are scored
                // and the loop then stops.
                if (foundValid && counted >= topK)
                {
                    break;
                }

                ILogicSector cand = quick[i].dest;
                // Second scoring call for the same destination, now with the bonus. With 10
                // candidates and K=3, that is usually 10 revealed calls plus 3 soft calls.
                int withSoft = scoreDestination(cand, true);
                counted++;
                if (withSoft <= int.MinValue)
                {
                    continue;
                }

                foundValid = true;
                ConsiderCandidate(cand, withSoft, isOscillating, allowOscillationFallback, ref best, ref bestScore, ref bestIncludingOsc, ref bestIncludingOscScore);
            }

            if (best == null && allowOscillationFallback && bestIncludingOsc != null)
            {
                best = bestIncludingOsc;
                bestScore = bestIncludingOscScore;
            }
        }

        private static void ConsiderCandidate(
            ILogicSector dest,
            int score,
            Func<ILogicSector, bool> isOscillating,
            bool allowOscillationFallback,
            ref ILogicSector best,
            ref int bestScore,
            ref ILogicSector bestIncludingOsc,
            ref int bestIncludingOscScore)
        {
            // Recorded before the oscillation filter, so this tracks the top score over every
            // candidate.
            if (score > bestIncludingOscScore)
            {
                bestIncludingOscScore = score;
                bestIncludingOsc = dest;
            }

            // An oscillating destination is kept out of best only when fallback is disallowed; a
            // null isOscillating treats nothing as oscillating.
            if (isOscillating != null && isOscillating(dest) && !allowOscillationFallback)
            {
                return;
            }

            // Strict comparison: on equal scores the earlier candidate wins, which in lazy mode
            // means earlier in the sorted order.
            if (score > bestScore)
            {
                bestScore = score;
                best = dest;
            }
        }
    }
}
