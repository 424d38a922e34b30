/*
 * Carries the result of testing defence lines for the own Mother, either escaping or capturing the
 * threat, and turns it into hints for the candidate pool. IsUsefulCandidate admits a ship listed
 * in CandidateShips or acting first in either line, comparing by axial coordinates rather than by
 * reference. GetPoolHints adds a score boost that ranks a capture opener above an escape opener,
 * and both above any other candidate. The default value has no lines and admits nothing.
 */
using System.Collections.Generic;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Lookahead;
using UnityEngine;

namespace TelreVia.Ship.Logic.Policy
{
    /// <summary>
    /// Linee di difesa della propria Mother: fuga o cattura della minaccia, con i pezzi
    /// che sono il PRIMO passo di una linea testata.
    /// </summary>
    public readonly struct MotherDefenseLines
    {
        public bool CanEscape { get; }

        public bool CanCaptureThreat { get; }

        public IReadOnlyList<ExchangeLineStep> CaptureThreatLine { get; }

        public IReadOnlyList<ExchangeLineStep> EscapeLine { get; }

        public IReadOnlyList<ILogicSector> CandidateShips { get; }

        public MotherDefenseLines(
            bool canEscape,
            bool canCaptureThreat,
            IReadOnlyList<ExchangeLineStep> captureThreatLine,
            IReadOnlyList<ExchangeLineStep> escapeLine,
            IReadOnlyList<ILogicSector> candidateShips)
        {
            CanEscape = canEscape;
            CanCaptureThreat = canCaptureThreat;
            CaptureThreatLine = captureThreatLine;
            EscapeLine = escapeLine;
            CandidateShips = candidateShips;
        }

        public bool HasLines => CanEscape || CanCaptureThreat;

        public static MotherDefenseLines None => default(MotherDefenseLines);

        /// <summary>Il pezzo diventa permesso in pool: è il PRIMO passo di una linea testata.</summary>
        public bool IsUsefulCandidate(ILogicSector ship)
        {
            if (ship == null || !HasLines)
                return false;
            Vector2Int c = ship.AxialCoords;
            if (CandidateShips != null)
            {
                for (int i = 0; i < CandidateShips.Count; i++)
                {
                    ILogicSector x = CandidateShips[i];
                    if (x != null && x.AxialCoords == c)
                        return true;
                }
            }

            // This first-step check ignores CanEscape and CanCaptureThreat. The opener of a line
            // whose flag is false is still useful, but it only gets the base boost.
            if (IsFirstStepActor(CaptureThreatLine, c) || IsFirstStepActor(EscapeLine, c))
                return true;
            return false;
        }

        public int GetPoolScoreBoost(ILogicSector ship, int basePriorityBonus)
        {
            GetPoolHints(ship, basePriorityBonus, out _, out int boost);
            return boost;
        }

        /// <summary>Una sola iterazione su CandidateShips per pool (profiling).</summary>
        public void GetPoolHints(ILogicSector ship, int basePriorityBonus, out bool useful, out int boost)
        {
            useful = IsUsefulCandidate(ship);
            boost = 0;
            // Example with basePriorityBonus 50: the capture opener gets 100150, the escape opener
            // 100 and any other useful ship 50. A bonus of zero or less gives no boost at all.
            if (!useful || basePriorityBonus <= 0)
                return;

            Vector2Int c = ship.AxialCoords;
            // The 100000 offset keeps a capture opener above an escape opener for any ordinary
            // bonus size.
            if (CanCaptureThreat && IsFirstStepActor(CaptureThreatLine, c))
                boost = 100000 + basePriorityBonus * 3;
            else if (CanEscape && IsFirstStepActor(EscapeLine, c))
                boost = basePriorityBonus * 2;
            else
                boost = basePriorityBonus;
        }

        private static bool IsFirstStepActor(IReadOnlyList<ExchangeLineStep> line, Vector2Int coords)
        {
            if (line == null || line.Count == 0)
                return false;
            // Only step 0 matters; later actors in a line are not treated as candidates.
            ILogicSector step0 = line[0].Actor;
            return step0 != null && step0.AxialCoords == coords;
        }
    }
}
