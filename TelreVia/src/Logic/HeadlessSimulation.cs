/*
 * Holds the outcome of one headless simulated match and the settings that configure such
 * simulations. The options class starts from property defaults, and its factory methods return
 * ready-made setups. One is a light smoke run on a smaller board; the other is a full run with
 * drones, board evaluation ranking, logging and PGN archiving.
 */
using System;
using TelreVia.Ship;
using TelreVia.Grid;

namespace TelreVia.Logic
{
    /// <summary>
    /// The string properties start empty rather than null, so an unset path or reason reads as an
    /// empty string.
    /// </summary>
    public sealed class HeadlessMatchResult
    {
        public int Seed { get; set; }
        public int Turns { get; set; }
        public Faction? Winner { get; set; }
        /// <summary>
        /// A match with no winner counts as a draw, whatever its end reason.
        /// </summary>
        public bool IsDraw => !Winner.HasValue;
        public string EndReason { get; set; } = string.Empty;
        public string BoardSnapshot { get; set; } = string.Empty;
        public string ActionLogPath { get; set; } = string.Empty;
        public string PgnPath { get; set; } = string.Empty;
        public string TurnPerfCsvPath { get; set; } = string.Empty;
        public SimulationMatchMetrics Metrics { get; set; }
        public int MidgameRedEval { get; set; }
        public int MidgameBlueEval { get; set; }
        public bool EvalFavoredWinnerAtMidgame { get; set; }
        public long ElapsedMilliseconds { get; set; }
    }

    /// <summary>
    /// Options for headless AI vs AI simulation.
    /// </summary>
    public sealed class HeadlessMatchSimulationOptions
    {
        public FactionSimulationWeights RedWeights { get; set; }
        public FactionSimulationWeights BlueWeights { get; set; }
        public bool SkipHeavyLookaheadDetections { get; set; }
        public bool FastCandidateBuild { get; set; }

        /// <summary>
        /// Trades depth for speed: side length 6, no drones, one evaluated plan, heavy lookahead
        /// and full candidate building off, and evaluation sampled every 10 turns. It also turns
        /// off the action log and the PGN archive and allows a pass when no action is found.
        /// Properties not set here, such as StartingFaction and the log directories, keep their
        /// defaults.
        /// </summary>
        public static HeadlessMatchSimulationOptions CreateFastSmoke(int baseSeed = 1000)
        {
            return new HeadlessMatchSimulationOptions
            {
                SideLength = 6,
                MaxTurns = 500,
                BaseSeed = baseSeed,
                IncludeDrones = false,
                EnableBoardEvalRanking = false,
                BoardEvalTopPlans = 1,
                SkipHeavyLookaheadDetections = true,
                FastCandidateBuild = true,
                BoardEvalSampleEveryTurns = 10,
                LogActions = false,
                LogBoardEvalEachTurn = false,
                LogActionsToConsole = false,
                SavePgnArchive = false,
                LogProgress = true,
                ProgressLogEveryTurns = 20,
                PassTurnWhenNoAction = true,
                MaxConsecutivePasses = 4,
                MaxParallelGames = Math.Max(1, Environment.ProcessorCount)
            };
        }

        /// <summary>
        /// Equals a default-constructed options object with baseSeed applied, except that
        /// LogProgress is turned on and PgnEventLabel is set.
        /// </summary>
        public static HeadlessMatchSimulationOptions CreateFullAiBoard8(int baseSeed = 1000)
        {
            return new HeadlessMatchSimulationOptions
            {
                SideLength = 8,
                MaxTurns = 500,
                BaseSeed = baseSeed,
                IncludeDrones = true,
                EnableBoardEvalRanking = true,
                BoardEvalTopPlans = 5,
                SkipHeavyLookaheadDetections = false,
                FastCandidateBuild = false,
                BoardEvalSampleEveryTurns = 5,
                LogActions = true,
                LogBoardEvalEachTurn = true,
                LogActionsToConsole = false,
                SavePgnArchive = true,
                PgnEventLabel = "Headless",
                LogProgress = true,
                ProgressLogEveryTurns = 10,
                PassTurnWhenNoAction = false,
                MaxConsecutivePasses = 4,
                MaxParallelGames = Math.Max(1, Environment.ProcessorCount)
            };
        }

        /// <summary>Alias for <see cref="CreateFullAiBoard8"/>.</summary>
        public static HeadlessMatchSimulationOptions CreateBoard8Calibration(int baseSeed = 1000) =>
            CreateFullAiBoard8(baseSeed);

        public int SideLength { get; set; } = 8;
        public int MaxTurns { get; set; } = 500;
        /// <summary>
        /// The presets take the seed as a parameter and default it to 1000 as well.
        /// </summary>
        public int BaseSeed { get; set; } = 1000;
        public bool IncludeDrones { get; set; } = true;
        public bool EnableBoardEvalRanking { get; set; } = true;
        public int BoardEvalTopPlans { get; set; } = 5;
        public Faction StartingFaction { get; set; } = Faction.Red;
        public int BoardEvalSampleEveryTurns { get; set; } = 5;
        public bool LogActions { get; set; } = true;
        public bool LogActionsToConsole { get; set; }
        public bool LogBoardEvalEachTurn { get; set; } = true;
        public bool SavePgnArchive { get; set; } = true;
        public int ProgressLogEveryTurns { get; set; } = 10;
        public bool LogProgress { get; set; }
        public bool PassTurnWhenNoAction { get; set; } = false;
        public bool EnableTurnPerfCsv { get; set; }
        public int MaxConsecutivePasses { get; set; } = 4;

        /// <summary>
        /// Defaults to the processor count, clamped to at least one.
        /// </summary>
        public int MaxParallelGames { get; set; } =
            Math.Max(1, Environment.ProcessorCount);

        public string ActionLogDirectory { get; set; }

        public string PgnArchiveDirectory { get; set; }

        public string PgnEventLabel { get; set; }
    }
}
