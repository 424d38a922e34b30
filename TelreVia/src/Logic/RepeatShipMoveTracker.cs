/*
 * Follows one ship by its coordinates across moves and counts how many passive quiet moves it has
 * made in a row.
 */
using UnityEngine;

namespace TelreVia.Logic
{
    public sealed class RepeatShipMoveTracker
    {
        public Vector2Int? LastShipCoords { get; private set; }
        public int ConsecutivePassiveCount { get; private set; }

        public int GetStreak(Vector2Int shipCoords)
        {
            // A streak belongs only to the ship now at the last recorded final coordinates; any
            // other ship gets 0.
            if (!LastShipCoords.HasValue || LastShipCoords.Value != shipCoords)
                return 0;

            return ConsecutivePassiveCount;
        }

        public void Reset()
        {
            LastShipCoords = null;
            ConsecutivePassiveCount = 0;
        }

        public void Record(Vector2Int? fromCoordsBeforeMove, Vector2Int? finalCoords, bool wasPassiveQuiet)
        {
            // Without final coordinates there is no ship to follow, so tracking starts over.
            if (!finalCoords.HasValue)
            {
                Reset();
                return;
            }

            if (!wasPassiveQuiet)
            {
                LastShipCoords = finalCoords;
                ConsecutivePassiveCount = 0;
                return;
            }

            // The streak continues only when this move started where the last one ended. A to B,
            // then B to C, both passive, gives 2; a passive move by another ship restarts at 1.
            bool started = LastShipCoords.HasValue
                            && fromCoordsBeforeMove.HasValue
                            && LastShipCoords.Value == fromCoordsBeforeMove.Value;

            ConsecutivePassiveCount = started ? ConsecutivePassiveCount + 1 : 1;
            LastShipCoords = finalCoords;
        }
    }
}
