using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// A single executed move from one coordinate to another.
    /// </summary>
    public readonly struct MoveArc
    {
        public Vector2Int From { get; }
        public Vector2Int To { get; }

        public MoveArc(Vector2Int from, Vector2Int to)
        {
            From = from;
            To = to;
        }

        /// <summary>
        /// True when the move from → to walks this arc backwards; for example the arc (0,0)→(1,0)
        /// is reversed by (1,0)→(0,0).
        /// </summary>
        public bool IsReverseOf(Vector2Int from, Vector2Int to)
            => From == to && To == from;
    }

    /// <summary>
    /// Keeps the last two executed arcs so the AI can reject a move that undoes recent movement.
    /// </summary>
    public sealed class MoveOscillationMemory
    {
        public MoveArc? Last { get; private set; }
        public MoveArc? Previous { get; private set; }

        /// <summary>True if moving <paramref name="from"/> → <paramref name="to"/> would close a known oscillation.</summary>
        public bool IsOscillating(Vector2Int from, Vector2Int to)
        {
            // A direct undo of the most recent arc.
            if (Last.HasValue && Last.Value.IsReverseOf(from, to))
                return true;

            // A → B → A (last two arcs already undo)
            if (Previous.HasValue && Last.HasValue
                && Last.Value.To == from
                && Previous.Value.To == Last.Value.From
                && to == Previous.Value.From)
                return true;

            return false;
        }

        public void Record(MoveArc? executed)
        {
            // A null record forgets both arcs, so detection starts again from nothing.
            if (executed == null)
            {
                Previous = null;
                Last = null;
                return;
            }

            Previous = Last;
            Last = executed;
        }
    }
}
