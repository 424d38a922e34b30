using TelreVia.Ship.Logic.Lookahead;

namespace TelreVia.Logic
{
    /// <summary>
    /// Counts consecutive turns where a mate line is detected but no progress is made.
    /// After <see cref="SuppressThreshold"/> stalled turns, the detected mate is suppressed
    /// so no mate credit is given for it.
    /// </summary>
    public sealed class MateLineStallTracker
    {
        /// <summary>
        /// Number of consecutive stall turns before mate credit is suppressed.
        /// </summary>
        public const int SuppressThreshold = 4;

        public int OwnMateStallCount { get; private set; }
        public int OppMateStallCount { get; private set; }

        /// <summary>
        /// Clears a detected mate flag once its stall count has reached the threshold.
        /// </summary>
        public void ApplySuppression(ref bool ownMate, ref bool opponentMate)
        {
            // Each flag is cleared only once its count is 4 or more. A flag that is already false
            // stays false.
            if (ownMate && OwnMateStallCount >= SuppressThreshold)
                ownMate = false;
            if (opponentMate && OppMateStallCount >= SuppressThreshold)
                opponentMate = false;
        }

        public void ApplySuppression(ref MateDetectResult ownMate, ref MateDetectResult opponentMate)
        {
            // Only results that report progress are replaced with None. A result without
            // HasProgress is left as it is.
            if (ownMate.HasProgress && OwnMateStallCount >= SuppressThreshold)
                ownMate = MateDetectResult.None;
            if (opponentMate.HasProgress && OppMateStallCount >= SuppressThreshold)
                opponentMate = MateDetectResult.None;
        }

        /// <summary>
        /// Call this once per turn. madeProgress resets both counters together, whichever side's
        /// line it belongs to.
        /// </summary>
        public void RecordTurn(bool ownMateDetected, bool opponentMateDetected, bool madeProgress)
        {
            OwnMateStallCount = NextCount(ownMateDetected, madeProgress, OwnMateStallCount);
            OppMateStallCount = NextCount(opponentMateDetected, madeProgress, OppMateStallCount);
        }

        private static int NextCount(bool detected, bool madeProgress, int current)
        {
            // A mate seen and stalled on four straight turns counts 1, 2, 3, 4, and it is
            // suppressed from 4 on. Any turn with no detection, or with progress, returns the
            // count to 0.
            if (!detected || madeProgress)
                return 0;

            return current + 1;
        }
    }
}
