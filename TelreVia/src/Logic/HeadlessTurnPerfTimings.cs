/*
 * Holds the elapsed milliseconds for each phase of one headless turn, plus a nested breakdown of
 * soft evaluation. Its helpers turn a Stopwatch.GetTimestamp start value into elapsed
 * milliseconds. Clear resets every field, including the nested breakdown.
 */
using TelreVia.Ship.Logic.Scoring;

namespace TelreVia.Logic
{
    /// <summary>Breakdown tempi per fasi di un turno headless (solo diagnostica).</summary>
    public sealed class HeadlessTurnPerfTimings
    {
        public long DetectAntiMateMs;
        public long DetectOwnMateMs;
        public long DetectEscortBlockingMs;
        public long DetectImminentCheckMs;
        public long DetectMotherDefenseMs;
        public long DetectMainThreatMs;
        public long PoolMs;
        public long BoardEvalBeforeMs;
        public long ScanMs;
        public long BoardEvalRankMs;
        public long ForceCommitMs;
        public long PostCommitLogMs;
        /// <summary>
        /// Soft is readonly, so Clear resets it in place instead of replacing it.
        /// </summary>
        public readonly MoveSoftEvalTimings Soft = new MoveSoftEvalTimings();

        public void Clear()
        {
            DetectAntiMateMs = 0L;
            DetectOwnMateMs = 0L;
            DetectEscortBlockingMs = 0L;
            DetectImminentCheckMs = 0L;
            DetectMotherDefenseMs = 0L;
            DetectMainThreatMs = 0L;
            PoolMs = 0L;
            BoardEvalBeforeMs = 0L;
            ScanMs = 0L;
            BoardEvalRankMs = 0L;
            ForceCommitMs = 0L;
            PostCommitLogMs = 0L;
            Soft.Clear();
        }

        /// <summary>
        /// Truncates when converting: at 10,000,000 ticks per second, 25,000,000 ticks give 2500 ms
        /// and 9,999 ticks give 0. Zero or negative input returns 0.
        /// </summary>
        public static long TicksToMs(long ticks)
        {
            if (ticks <= 0L)
                return 0L;
            return (long)(ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
        }

        public static long ElapsedMs(long startTimestamp)
            => TicksToMs(System.Diagnostics.Stopwatch.GetTimestamp() - startTimestamp);
    }
}
