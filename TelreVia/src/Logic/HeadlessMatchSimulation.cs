/*
 * Plays complete AI-versus-AI matches with no scene, UI or input: RunOne plays a single game and
 * RunBatch plays many, sequentially or in parallel, into a BoardEvalBalanceReport. RunOne builds a
 * standard board from a seed, then loops, asking HeadlessAiTurnSolver for one turn of the faction
 * to move. It hands the solver per-faction memories and caches that persist for the whole game,
 * until the match ends, the turn cap is reached or the side to move stalls. Optional outputs (a
 * per-turn timing CSV, an action log and a PGN archive) are opened before the loop and disposed in
 * a finally block. RunBatch clones the options, fixes shared output folders once, and restores the
 * WinMatchManager flags it overrides.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TelreVia.Grid;
using TelreVia.Ship;
using TelreVia.Ship.Logic;
using TelreVia.Ship.Logic.Lookahead;
using TelreVia.Ship.Logic.Policy;
using TelreVia.Ship.Logic.Scoring;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace TelreVia.Logic
{
    /// <summary>
    /// Partite AI-vs-AI complete senza scena, UI o input — per analytics e CI.
    /// Riusa lo stesso motore del playtest (<see cref="HeadlessAiTurnSolver"/>).
    /// </summary>
    public static class HeadlessMatchSimulation
    {
        /// <summary>
        /// Plays one full game and returns its result. seedOffset is added to BaseSeed, so offset 3
        /// with BaseSeed 100 plays seed 103. The same offset also names the action log file and
        /// sets the one-based PGN game index.
        /// </summary>
        public static HeadlessMatchResult RunOne(HeadlessMatchSimulationOptions options, int seedOffset = 0)
        {
            // A null options argument falls back to a fresh default instance rather than throwing.
            if (options == null)
            {
                options = new HeadlessMatchSimulationOptions();
            }

            Stopwatch sw = Stopwatch.StartNew();
            int seed = options.BaseSeed + seedOffset;
            // A side without explicit weights uses PlayModeSimulationConfig.DefaultWeights, so a
            // run with neither set pits identical weights against each other.
            FactionSimulationWeights redW = options.RedWeights ?? PlayModeSimulationConfig.DefaultWeights;
            FactionSimulationWeights blueW = options.BlueWeights ?? PlayModeSimulationConfig.DefaultWeights;

            // The seed drives both the board creation and the match label; only the MatchManager
            // is kept from the factory result.
            MatchManager match = HeadlessBoardFactory.CreateStandard(
                options.SideLength,
                options.StartingFaction,
                options.IncludeDrones,
                $"headless-{seed}",
                seed).Match;
            TrapPatternCatalog.EnsureLoaded();

            SimulationMatchMetrics metrics = new SimulationMatchMetrics();
            int turn = 0;
            string endReason = string.Empty;
            string boardSnapshot = string.Empty;
            int midgameRedEval = 0;
            int midgameBlueEval = 0;
            bool captured = false;
            // Both the progress-log step and the pass limit are clamped to at least 1, so the
            // modulo check below never divides by zero. A pass limit of 0 behaves like 1, meaning
            // the first pass already ends the game as a stall.
            int progressLogStep = Math.Max(1, options.ProgressLogEveryTurns);
            int consecutivePasses = 0;
            int maxPasses = Math.Max(1, options.MaxConsecutivePasses);
            // Each tracker and cache exists once per faction and lives for the whole game, so
            // history gathered on Red turns is only handed to Red's solver calls, and likewise for
            // Blue.
            MoveOscillationMemory redOscMemoryHeadless = new MoveOscillationMemory();
            MoveOscillationMemory blueOscMemoryHeadless = new MoveOscillationMemory();
            RepeatShipMoveTracker redRepeatTrackerHeadless = new RepeatShipMoveTracker();
            RepeatShipMoveTracker blueRepeatTrackerHeadless = new RepeatShipMoveTracker();
            MateLineStallTracker redMateLineStallHeadless = new MateLineStallTracker();
            MateLineStallTracker blueMateLineStallHeadless = new MateLineStallTracker();
            MateLineDetectCache mateLineCacheRedHeadless = new MateLineDetectCache(Faction.Red);
            MateLineDetectCache mateLineCacheBlueHeadless = new MateLineDetectCache(Faction.Blue);
            TurnSoftScoreCache turnSoftScoreCacheRedHeadless = new TurnSoftScoreCache();
            TurnSoftScoreCache turnSoftScoreCacheBlueHeadless = new TurnSoftScoreCache();
            // Final coordinates of the ship each faction last moved; these stay null until that
            // faction's first move reports coordinates.
            Vector2Int? redLastShipCoordsHeadless = null;
            Vector2Int? blueLastShipCoordsHeadless = null;
            // Output handles start null and are created only when their option is on; the finally
            // block disposes whichever were opened.
            StreamWriter actionLogWriter = null;
            HeadlessActionLogSession actionLogSession = null;
            string actionLogPath = string.Empty;
            MatchPgnRecorder pgnRecorder = null;
            string pgnPath = string.Empty;
            StreamWriter turnPerfWriter = null;
            string turnPerfCsvPath = string.Empty;
            HeadlessTurnPerfTimings turnPerfTimings = null;
            // Running sum and count of per-turn wall times, used only for the mean printed in the
            // final progress log.
            long turnWallSumMs = 0;
            int turnWallCount = 0;

            try
            {
                // The timing CSV name carries the seed and a local timestamp with one-second
                // resolution. Its header fixes the column order that each row written after a turn
                // must follow.
                if (options.EnableTurnPerfCsv)
                {
                    string reportDir = BoardEvalBalanceReport.DefaultReportDirectory;
                    Directory.CreateDirectory(reportDir);
                    string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    turnPerfCsvPath = Path.Combine(reportDir, $"Headless-perf-fullAi-seed{seed}-{stamp}.csv");
                    // With AutoFlush, each row is written through immediately, so the file keeps
                    // every completed turn even if the game throws partway through.
                    turnPerfWriter = new StreamWriter(turnPerfCsvPath, false, Encoding.UTF8) { AutoFlush = true };
                    turnPerfWriter.WriteLine(
                        "turn,faction,wallMs,poolMs,scanMs,detectAntiMateMs,detectOwnMateMs,detectEscortBlockingMs,"
                        + "detectImminentCheckMs,detectMotherDefenseMs,detectMainThreatMs,boardEvalBeforeMs,"
                        + "boardEvalRankMs,forceCommitMs,postCommitLogMs,softTotalMs,softCloneMs,softAllyExposureMs,"
                        + "softMotherDefenseMs,softHuntMs,softLethal1TMs,softTwoTurnMs,softRestMs");
                    turnPerfTimings = new HeadlessTurnPerfTimings();
                    if (options.LogProgress)
                    {
                        Debug.Log($"[Headless] Turn perf CSV → {turnPerfCsvPath}");
                    }
                }

                if (options.LogActions)
                {
                    // Without an explicit directory, single runs write to a shared ad hoc folder
                    // under the report directory. RunBatch fills ActionLogDirectory beforehand, so
                    // all games of a batch land together.
                    string logDir = options.ActionLogDirectory;
                    if (string.IsNullOrWhiteSpace(logDir))
                    {
                        logDir = Path.Combine(
                            BoardEvalBalanceReport.DefaultReportDirectory,
                            "BoardEval-actions-adhoc");
                    }

                    Directory.CreateDirectory(logDir);
                    // For example, seed 103 with offset 3 gives actions-seed103-g3.txt. The writer
                    // opens with append set to false, so a second run with the same seed and
                    // offset into the same folder overwrites the file.
                    actionLogPath = Path.Combine(logDir, $"actions-seed{seed}-g{seedOffset}.txt");
                    actionLogWriter = new StreamWriter(actionLogPath, false, Encoding.UTF8) { AutoFlush = true };
                    actionLogWriter.WriteLine($"# Headless action log seed={seed} gameIndex={seedOffset} " +
                                              $"side={options.SideLength} boardEvalEachTurn={options.LogBoardEvalEachTurn}");
                    // The board map line is written only when the formatter returns a non-empty
                    // string.
                    string boardMap = TelreViaPgnFormatter.BuildBoardMap(match.GridMap);
                    if (!string.IsNullOrEmpty(boardMap))
                    {
                        actionLogWriter.WriteLine("# Board " + boardMap);
                    }

                    // The closure captures local copies of the writer, the console flag and the
                    // seed. Every emitted line goes to the file and, when console logging is
                    // enabled, also to the Unity console prefixed with the seed.
                    bool toConsole = options.LogActionsToConsole;
                    StreamWriter writer = actionLogWriter;
                    actionLogSession = new HeadlessActionLogSession
                    {
                        LogBoardEvalEachTurn = options.LogBoardEvalEachTurn,
                        RedWeights = redW,
                        BlueWeights = blueW,
                        Emit = line =>
                        {
                            writer.WriteLine(line);
                            if (toConsole)
                            {
                                Debug.Log($"[Headless] seed={seed} {line}");
                            }
                        },
                    };
                }

                if (options.SavePgnArchive)
                {
                    // When no PGN folder is given, one is created here and written back into
                    // options, so later calls with the same options object reuse it. RunBatch
                    // presets this folder, so parallel workers sharing one options instance never
                    // reach this write.
                    string pgnDir = options.PgnArchiveDirectory;
                    if (string.IsNullOrWhiteSpace(pgnDir))
                    {
                        pgnDir = TelreViaArchivePaths.CreateBatchDirectory(
                            string.IsNullOrWhiteSpace(options.PgnEventLabel) ? "Headless-adhoc" : options.PgnEventLabel,
                            null);
                        options.PgnArchiveDirectory = pgnDir;
                    }
                    else
                    {
                        Directory.CreateDirectory(pgnDir);
                    }

                    // The recorder is attached to the live match before the first turn and
                    // finalized after the loop. Its game index is one-based, so offset 0 is game
                    // 1.
                    pgnRecorder = MatchPgnRecorder.Attach(
                        match,
                        pgnDir,
                        new TelreViaPgnGameMeta
                        {
                            Event = string.IsNullOrWhiteSpace(options.PgnEventLabel) ? "Headless" : options.PgnEventLabel,
                            Site = "Headless",
                            Seed = seed.ToString(),
                            GameIndex = seedOffset.ToString(),
                            LocalDate = DateTime.Now,
                            Utc = DateTime.UtcNow,
                        },
                        gameIndex1Based: seedOffset + 1);
                    // This path is provisional; it is replaced by the value FinalizeFromMatch
                    // returns at the end.
                    pgnPath = pgnRecorder.ArchivePath;
                }

                if (options.LogProgress)
                {
                    Debug.Log(
                        $"[Headless] Partita seed={seed} avvio " +
                        $"(side={options.SideLength}, maxTurns={options.MaxTurns}, " +
                        $"drones={options.IncludeDrones}, skipHeavy={options.SkipHeavyLookaheadDetections}, " +
                        $"boardEvalRank={options.EnableBoardEvalRanking}, " +
                        $"evalSampleEvery={options.BoardEvalSampleEveryTurns}" +
                        (string.IsNullOrEmpty(actionLogPath) ? "" : $", actionLog={actionLogPath}") +
                        (pgnRecorder == null ? "" : $", pgnDir={options.PgnArchiveDirectory}")
                        + ")");
                }

                // Each iteration plays one turn of CurrentTurnFaction. The loop stops when the
                // match reports GameEnded, when turn reaches MaxTurns, or through one of the
                // breaks below. A MaxTurns of 0 or less skips the loop entirely and yields the
                // turn-limit draw reason.
                while (!match.GameEnded && turn < options.MaxTurns)
                {
                    Faction toMove = match.CurrentTurnFaction;
                    FactionSimulationWeights weights = toMove == Faction.Blue ? blueW : redW;
                    // Memoria oscillazione per-faction: ogni giocatore tiene il proprio storico, indipendente
                    // dall'altro. Senza questo, l'alternanza naturale mischierebbe i due flussi e la passata
                    // reverse-only si attiverebbe con falsi positivi (mossa Red vs ritorno Blue al turno prima).
                    MoveOscillationMemory oscMemory = toMove == Faction.Blue ? blueOscMemoryHeadless : redOscMemoryHeadless;
                    RepeatShipMoveTracker repeatTracker = toMove == Faction.Blue ? blueRepeatTrackerHeadless : redRepeatTrackerHeadless;
                    MateLineStallTracker mateStallTracker = toMove == Faction.Blue ? blueMateLineStallHeadless : redMateLineStallHeadless;
                    MateLineDetectCache mlCache = toMove == Faction.Blue ? mateLineCacheBlueHeadless : mateLineCacheRedHeadless;
                    TurnSoftScoreCache softScoreCache = toMove == Faction.Blue ? turnSoftScoreCacheBlueHeadless : turnSoftScoreCacheRedHeadless;
                    Vector2Int? lastShipCoords = toMove == Faction.Blue ? blueLastShipCoordsHeadless : redLastShipCoordsHeadless;
                    // Timings are cleared before every solver call, so each CSV row holds only
                    // this turn's figures. The stopwatch exists only when the CSV option is on.
                    turnPerfTimings?.Clear();
                    Stopwatch turnPerfSw = options.EnableTurnPerfCsv ? Stopwatch.StartNew() : null;
                    // The solver gets the shared metrics object every turn, plus only the
                    // per-faction state selected above; lastShipCoords passes that faction's
                    // previous final position.
                    HeadlessAiTurnSolver.TurnResult aiTurn = HeadlessAiTurnSolver.TryPlayTurn(
                        match,
                        weights,
                        seed,
                        turn,
                        options.EnableBoardEvalRanking,
                        options.BoardEvalTopPlans,
                        metrics,
                        options.SkipHeavyLookaheadDetections,
                        options.FastCandidateBuild,
                        options.BoardEvalSampleEveryTurns,
                        actionLogSession,
                        oscMemory,
                        lastShipCoords,
                        repeatTracker,
                        mateStallTracker,
                        mlCache,
                        softScoreCache,
                        turnPerfTimings);

                    // The CSV setup block creates all three objects together, so this is true
                    // exactly when EnableTurnPerfCsv is set. Wall time spans the whole TryPlayTurn
                    // call, while the soft-evaluation figures arrive in ticks and are converted
                    // with TicksToMs.
                    if (turnPerfSw != null && turnPerfWriter != null && turnPerfTimings != null)
                    {
                        turnPerfSw.Stop();
                        long turnWallMs = turnPerfSw.ElapsedMilliseconds;
                        turnWallSumMs += turnWallMs;
                        turnWallCount++;
                        MoveSoftEvalTimings st = turnPerfTimings.Soft;
                        turnPerfWriter.WriteLine(
                            $"{turn},{toMove},{turnWallMs}," +
                            $"{turnPerfTimings.PoolMs},{turnPerfTimings.ScanMs}," +
                            $"{turnPerfTimings.DetectAntiMateMs},{turnPerfTimings.DetectOwnMateMs}," +
                            $"{turnPerfTimings.DetectEscortBlockingMs},{turnPerfTimings.DetectImminentCheckMs}," +
                            $"{turnPerfTimings.DetectMotherDefenseMs},{turnPerfTimings.DetectMainThreatMs}," +
                            $"{turnPerfTimings.BoardEvalBeforeMs},{turnPerfTimings.BoardEvalRankMs}," +
                            $"{turnPerfTimings.ForceCommitMs},{turnPerfTimings.PostCommitLogMs}," +
                            $"{HeadlessTurnPerfTimings.TicksToMs(st.TotalTicks)},{HeadlessTurnPerfTimings.TicksToMs(st.CloneTicks)}," +
                            $"{HeadlessTurnPerfTimings.TicksToMs(st.AllyExposureTicks)},{HeadlessTurnPerfTimings.TicksToMs(st.MotherDefenseTicks)}," +
                            $"{HeadlessTurnPerfTimings.TicksToMs(st.HuntTicks)},{HeadlessTurnPerfTimings.TicksToMs(st.Lethal1TTicks)}," +
                            $"{HeadlessTurnPerfTimings.TicksToMs(st.TwoTurnTicks)},{HeadlessTurnPerfTimings.TicksToMs(st.RestTicks)}");
                    }

                    // The stored coordinates change only when an action was taken and reported a
                    // final position; otherwise the previous value carries over to that faction's
                    // next turn.
                    if (aiTurn.ActionTaken && aiTurn.MovedShipFinalCoords.HasValue)
                    {
                        if (toMove == Faction.Blue)
                        {
                            blueLastShipCoordsHeadless = aiTurn.MovedShipFinalCoords;
                        }
                        else
                        {
                            redLastShipCoordsHeadless = aiTurn.MovedShipFinalCoords;
                        }
                    }

                    // Propaga il delta della mossa committata a entrambe le cache.
                    // Al fallback no-op (ActionTaken=false) il CommittedMoveDelta è null e nessun evict avviene.
                    if (aiTurn.CommittedMoveDelta.HasValue)
                    {
                        // The delta is passed with in, so both notifications read the same struct
                        // by readonly reference.
                        MateLineMoveDelta committedDelta = aiTurn.CommittedMoveDelta.Value;
                        MateLineDetectCache.NotifyBothFactions(mateLineCacheRedHeadless, mateLineCacheBlueHeadless, in committedDelta, match.GridMap);
                        TurnSoftScoreCache.NotifyBothFactions(turnSoftScoreCacheRedHeadless, turnSoftScoreCacheBlueHeadless, in committedDelta);
                    }

                    // A game-ending move breaks out before turn is incremented and before
                    // RecordTurnCompleted is called, so the returned Turns excludes that final
                    // move. For example, a win at turn index 40 reports 40 turns, with the outcome
                    // formatted for turn 40.
                    if (match.GameEnded)
                    {
                        endReason = match.FormatMatchOutcome(turn);
                        break;
                    }

                    // When no action is taken and PassTurnWhenNoAction is on, the turn is handed
                    // over explicitly and counted. When it is off, the game ends at once as an
                    // operational stall with a board snapshot.
                    if (!aiTurn.ActionTaken)
                    {
                        if (options.PassTurnWhenNoAction)
                        {
                            // The counter is shared by both factions and reset by any real action.
                            // With a limit of 3, three back-to-back passes by either side stop the
                            // game.
                            consecutivePasses++;
                            if (options.LogProgress)
                            {
                                Debug.Log(
                                    $"[Headless] seed={seed} turno {turn}: nessuna azione " +
                                    $"({aiTurn.Detail}) per {toMove} → pass " +
                                    $"({consecutivePasses}/{maxPasses})");
                            }
                            if (consecutivePasses >= maxPasses)
                            {
                                endReason = $"Stallo operativo: {consecutivePasses} pass consecutivi " +
                                            $"({aiTurn.Detail}) al turno {turn} ({toMove})";
                                boardSnapshot = FormatOperationalStallSnapshot(match, seed, turn, toMove, aiTurn.Detail, aiTurn.CommitDiagnose);
                                break;
                            }
                            // This is the only SwitchTurn call in the loop. The pass itself can
                            // end the match, which is checked before the turn counts as completed.
                            match.SwitchTurn();
                            if (match.GameEnded)
                            {
                                endReason = match.FormatMatchOutcome(turn);
                                break;
                            }
                            metrics.RecordTurnCompleted();
                            turn++;
                            continue;
                        }

                        endReason = $"Stallo operativo: nessuna azione ({aiTurn.Detail}) " +
                                    $"al turno {turn} ({toMove})";
                        boardSnapshot = FormatOperationalStallSnapshot(match, seed, turn, toMove, aiTurn.Detail, aiTurn.CommitDiagnose);
                        break;
                    }

                    // A real action resets the pass streak and counts the turn as completed.
                    consecutivePasses = 0;
                    metrics.RecordTurnCompleted();
                    turn++;

                    // Progress is logged after the first turn and then whenever turn is a multiple
                    // of the step; with a step of 25 it logs turns 1, 25 and 50.
                    if (options.LogProgress && (turn % progressLogStep == 0 || turn == 1))
                    {
                        Debug.Log(
                            $"[Headless] seed={seed} turno {turn}/{options.MaxTurns} " +
                            $"mosso={toMove} azione={aiTurn.Detail} " +
                            $"E(R/B)={metrics.LastRedEval}/{metrics.LastBlueEval} " +
                            $"navi R/B={match.ShipPositionsRed.Count}/{match.ShipPositionsBlue.Count}");
                    }

                    // This runs once, the first time turn reaches half of MaxTurns using integer
                    // division (MaxTurns 201 gives turn 100). It scores the board for each side
                    // with that side's parameters for the current phase, falling back to
                    // ShipLogicAgentParameters.Default, and passes an empty BoardEvalContext.
                    if (!captured && turn >= options.MaxTurns / 2)
                    {
                        ShipLogicAgentParameters rp = redW.GetAgentParameters(match.CurrentGamePhase) ?? ShipLogicAgentParameters.Default;
                        ShipLogicAgentParameters bp = blueW.GetAgentParameters(match.CurrentGamePhase) ?? ShipLogicAgentParameters.Default;
                        midgameRedEval = BoardPositionEvaluator.Evaluate(
                            match.GridMap,
                            Faction.Red,
                            rp,
                            default(BoardEvalContext),
                            match.CurrentGamePhase);
                        midgameBlueEval = BoardPositionEvaluator.Evaluate(
                            match.GridMap,
                            Faction.Blue,
                            bp,
                            default(BoardEvalContext),
                            match.CurrentGamePhase);
                        captured = true;
                    }
                }

                // An empty reason here means the loop exited through its own condition. Either the
                // match ended on its own, or the turn cap was reached, which is recorded as a
                // draw.
                if (string.IsNullOrEmpty(endReason))
                {
                    endReason = match.GameEnded
                        ? match.FormatMatchOutcome(turn)
                        : $"Pareggio: limite {options.MaxTurns} turni";
                }

                metrics.CaptureFleetSnapshot(match);
                metrics.RecordMotherVictory(match.VictoryOutcome);

                // If the game ended before the halfway turn, the midgame values fall back to the
                // last evaluations stored in metrics.
                if (!captured)
                {
                    midgameRedEval = metrics.LastRedEval;
                    midgameBlueEval = metrics.LastBlueEval;
                }

                Faction? winner = match.WinnerFaction;
                bool evalFavoredWinnerAtMidgame = false;
                // A tie counts as favouring the winner; with no winner (a draw or a stall) the
                // flag stays false.
                if (winner.HasValue)
                {
                    evalFavoredWinnerAtMidgame = winner.Value == Faction.Red
                        ? midgameRedEval >= midgameBlueEval
                        : midgameBlueEval >= midgameRedEval;
                }

                // The stopwatch stops before the final log line and PGN finalization, so that file
                // work is not included in ElapsedMilliseconds.
                sw.Stop();

                if (actionLogWriter != null)
                {
                    actionLogWriter.WriteLine($"# fine turns={turn} winner={winner?.ToString() ?? "draw"} {endReason}");
                }

                if (pgnRecorder != null)
                {
                    // The net rule is as follows. An unfinished match is always finalized as a
                    // draw, and a finished match with a winner or a draw outcome never is. The
                    // prefix test decides only the remaining case, an ended match with neither.
                    bool declareDraw = !match.GameEnded
                        || endReason.StartsWith("Stallo operativo", StringComparison.Ordinal)
                        || endReason.StartsWith("Pareggio: limite", StringComparison.Ordinal);
                    if (match.GameEnded && (match.WinnerFaction.HasValue || match.DrawOutcome.HasValue))
                    {
                        declareDraw = false;
                    }

                    if (!match.GameEnded)
                    {
                        declareDraw = true;
                    }

                    pgnPath = pgnRecorder.FinalizeFromMatch(match, declareDraw);
                }

                if (options.LogProgress)
                {
                    string perfSuffix = string.Empty;
                    // The mean is printed only when the CSV was written and at least one turn was
                    // timed, which avoids dividing by zero.
                    if (!string.IsNullOrEmpty(turnPerfCsvPath) && turnWallCount > 0)
                    {
                        double meanTurnMs = (double)turnWallSumMs / turnWallCount;
                        perfSuffix = $", turnPerf={turnPerfCsvPath}, meanTurnWall={meanTurnMs:F1}ms (n={turnWallCount})";
                    }

                    Debug.Log(
                        $"[Headless] Partita seed={seed} fine: turns={turn}, " +
                        $"winner={winner?.ToString() ?? "draw"}, " +
                        $"{sw.Elapsed.TotalSeconds:F1}s, {endReason}" +
                        (string.IsNullOrEmpty(pgnPath) ? "" : $", pgn={pgnPath}")
                        + perfSuffix);
                }

                // Paths stay empty strings when their output was off, and BoardSnapshot is filled
                // only on stall endings.
                return new HeadlessMatchResult
                {
                    Seed = seed,
                    Turns = turn,
                    EndReason = endReason,
                    Winner = winner,
                    Metrics = metrics,
                    MidgameRedEval = midgameRedEval,
                    MidgameBlueEval = midgameBlueEval,
                    EvalFavoredWinnerAtMidgame = evalFavoredWinnerAtMidgame,
                    ElapsedMilliseconds = sw.ElapsedMilliseconds,
                    BoardSnapshot = boardSnapshot,
                    ActionLogPath = actionLogPath,
                    PgnPath = pgnPath,
                    TurnPerfCsvPath = turnPerfCsvPath,
                };
            }
            finally
            {
                // This runs on both normal return and exceptions, closing every file or recorder
                // opened above; the null checks skip outputs that were never enabled.
                turnPerfWriter?.Dispose();
                actionLogWriter?.Dispose();
                pgnRecorder?.Dispose();
            }
        }

        /// <summary>
        /// Builds the stall report text: a header with seed, turn, side to move and solver detail,
        /// then ship counts and each faction's ships, then the commit diagnosis when present.
        /// Access through match tolerates null, printing zero counts and "(nessuna)".
        /// </summary>
        private static string FormatOperationalStallSnapshot(
            MatchManager match,
            int seed,
            int turn,
            Faction toMove,
            string detail,
            string commitDiagnose = null)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"seed={seed}, turn={turn}, toMove={toMove}, detail={detail}");
            sb.AppendLine($"navi R/B={match?.ShipPositionsRed?.Count ?? 0}/{match?.ShipPositionsBlue?.Count ?? 0}");
            sb.AppendLine("--- Red ---");
            AppendFactionShipLines(sb, match?.ShipPositionsRed);
            sb.AppendLine("--- Blue ---");
            AppendFactionShipLines(sb, match?.ShipPositionsBlue);
            if (!string.IsNullOrEmpty(commitDiagnose))
            {
                sb.AppendLine();
                sb.AppendLine(commitDiagnose);
            }

            // TrimEnd removes the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Writes one line per ship, sorted by x and then y, so the output order does not depend on
        /// dictionary order. For example, keys (2,1), (0,5) and (0,3) print as (0,3), (0,5), (2,1).
        /// </summary>
        private static void AppendFactionShipLines(StringBuilder sb, System.Collections.Generic.IReadOnlyDictionary<Vector2Int, ILogicSector> ships)
        {
            if (ships == null || ships.Count == 0)
            {
                sb.AppendLine("  (nessuna)");
                return;
            }

            System.Collections.Generic.List<Vector2Int> coords = new System.Collections.Generic.List<Vector2Int>(ships.Keys);
            coords.Sort((a, b) =>
            {
                int byX = a.x.CompareTo(b.x);
                return byX != 0 ? byX : a.y.CompareTo(b.y);
            });

            for (int i = 0; i < coords.Count; i++)
            {
                Vector2Int c = coords[i];
                // Entries whose sector is missing or null are skipped without writing a line.
                if (!ships.TryGetValue(c, out ILogicSector sector) || sector == null)
                {
                    continue;
                }

                // The label is CoordinateScacchistica when it is non-empty, otherwise the raw
                // "x,y" pair. The axial pair is always printed as well, with " exposed" appended
                // when LogicSectorExposure marks the sector.
                string coordLabel = string.IsNullOrEmpty(sector.CoordinateScacchistica)
                    ? $"{c.x},{c.y}"
                    : sector.CoordinateScacchistica;
                string exposed = LogicSectorExposure.IsExposed(sector) ? " exposed" : string.Empty;
                sb.AppendLine($"  {coordLabel} axial=({c.x},{c.y}) {sector.ShipInSector}{exposed}");
            }
        }

        /// <summary>
        /// Runs at least one game, adds each result to a report, finalizes the aggregates and
        /// returns the report. It works on a copy of options, so the directory setup below never
        /// modifies the caller's instance.
        /// </summary>
        public static BoardEvalBalanceReport RunBatch(int games, HeadlessMatchSimulationOptions options = null)
        {
            if (options == null)
            {
                options = new HeadlessMatchSimulationOptions();
            }

            games = Math.Max(1, games);
            BoardEvalBalanceReport report = new BoardEvalBalanceReport { GamesRequested = games };

            HeadlessMatchSimulationOptions batchOptions = CloneOptions(options);
            // Fixes one timestamped action-log folder, named with the game count, for the whole
            // batch, so every game writes its file there instead of each run choosing its own.
            if (batchOptions.LogActions && string.IsNullOrWhiteSpace(batchOptions.ActionLogDirectory))
            {
                string batchStamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                batchOptions.ActionLogDirectory =
                    Path.Combine(BoardEvalBalanceReport.DefaultReportDirectory, $"BoardEval-actions-N{games}-{batchStamp}");
                Directory.CreateDirectory(batchOptions.ActionLogDirectory);
            }

            // The PGN event label gets the game count as a suffix: "Tune" with 50 games becomes
            // "Tune-N50", or "Headless-N50" when no label is set. One archive folder is created
            // for all games.
            if (batchOptions.SavePgnArchive && string.IsNullOrWhiteSpace(batchOptions.PgnArchiveDirectory))
            {
                string eventLabel = string.IsNullOrWhiteSpace(batchOptions.PgnEventLabel)
                    ? $"Headless-N{games}"
                    : $"{batchOptions.PgnEventLabel}-N{games}";
                batchOptions.PgnArchiveDirectory = TelreViaArchivePaths.CreateBatchDirectory(eventLabel, null);
                batchOptions.PgnEventLabel = eventLabel;
            }

            report.ActionLogsDirectory = batchOptions.LogActions ? batchOptions.ActionLogDirectory : null;
            report.PgnArchiveDirectory = batchOptions.SavePgnArchive ? batchOptions.PgnArchiveDirectory : null;

            // Games run in parallel only when the resolved degree exceeds 1.
            int degreeOfParallelism = ResolveParallelDegree(games, batchOptions.MaxParallelGames);
            bool useParallel = degreeOfParallelism > 1;

            Stopwatch batchClock = Stopwatch.StartNew();
            // These static flags are saved, forced on for the batch, and restored in the finally
            // block, so the caller's previous settings return even if a game throws.
            bool savedSuppress = WinMatchManager.SuppressSceneTimeFreeze;
            bool savedSuppressOutcome = WinMatchManager.SuppressOutcomeLogs;
            WinMatchManager.SuppressSceneTimeFreeze = true;
            WinMatchManager.SuppressOutcomeLogs = true;

            try
            {
                // The catalog is loaded once on the calling thread before any game starts; each
                // RunOne also calls this again.
                TrapPatternCatalog.EnsureLoaded();

                if (batchOptions.LogProgress)
                {
                    Debug.Log(
                        $"[Headless] Batch avvio: {games} partite, BaseSeed={batchOptions.BaseSeed}, " +
                        $"MaxTurns={batchOptions.MaxTurns}, SkipHeavy={batchOptions.SkipHeavyLookaheadDetections}, " +
                        $"parallel={degreeOfParallelism}" +
                        (string.IsNullOrEmpty(report.ActionLogsDirectory) ? "" : $", actionLogs={report.ActionLogsDirectory}") +
                        (string.IsNullOrEmpty(report.PgnArchiveDirectory) ? "" : $", pgnArchive={report.PgnArchiveDirectory}"));
                }

                if (!useParallel)
                {
                    for (int g = 0; g < games; g++)
                    {
                        if (batchOptions.LogProgress)
                        {
                            Debug.Log($"[Headless] Batch partita {g + 1}/{games}…");
                        }

                        // Sequential games use offsets 0 to games-1, so the seeds run from
                        // BaseSeed to BaseSeed+games-1, exactly as on the parallel path.
                        HeadlessMatchResult result = RunOne(batchOptions, g);
                        report.Add(result);

                        if (batchOptions.LogProgress)
                        {
                            Debug.Log(
                                $"[Headless] Batch partita {g + 1}/{games} ok: " +
                                $"turns={result.Turns}, winner={result.Winner?.ToString() ?? "draw"}");
                        }
                    }
                }
                else
                {
                    // All workers share one options copy with progress and console logging turned
                    // off; action log files and PGN archiving still follow the batch settings.
                    HeadlessMatchSimulationOptions workerOptions = CloneForParallelWorker(batchOptions);
                    // Each worker writes only its own slot, so results stay in game-index order
                    // regardless of which game finishes first.
                    HeadlessMatchResult[] results = new HeadlessMatchResult[games];
                    int completed = 0;
                    int logStride = Math.Max(1, games / 10);

                    // An exception in any game surfaces from Parallel.For as an
                    // AggregateException, and the finally block still restores the flags.
                    Parallel.For(
                        0,
                        games,
                        new ParallelOptions { MaxDegreeOfParallelism = degreeOfParallelism },
                        index =>
                        {
                            results[index] = RunOne(workerOptions, index);
                            Interlocked.Increment(ref completed);
                        });

                    // Progress is logged once, after all workers finish; logStride (a tenth of the
                    // games, at least 1) appears only in the message text.
                    if (batchOptions.LogProgress)
                    {
                        Debug.Log(
                            $"[Headless] Batch progresso: {completed}/{games} partite completate " +
                            $"(parallel={degreeOfParallelism}, strideLog={logStride})");
                    }

                    // Adding results in index order makes the report sequence match a sequential
                    // run with the same options.
                    for (int i = 0; i < games; i++)
                    {
                        report.Add(results[i]);
                    }
                }

                // Batch wall time covers all games, counting parallel overlap once, and is stored
                // before the aggregates are computed.
                batchClock.Stop();
                report.BatchWallMilliseconds = batchClock.ElapsedMilliseconds;
                report.FinalizeAggregates();

                if (batchOptions.LogProgress)
                {
                    Debug.Log($"[Headless] Batch completato.\n{report.BuildReport()}");
                }

                return report;
            }
            finally
            {
                WinMatchManager.SuppressSceneTimeFreeze = savedSuppress;
                WinMatchManager.SuppressOutcomeLogs = savedSuppressOutcome;
            }
        }

        /// <summary>
        /// The degree is the smallest of the game count, the configured cap and the processor
        /// count, each at least 1. For example, 3 games, cap 8 and 16 cores give 3, while a cap of
        /// 0 or less gives 1, which runs sequentially.
        /// </summary>
        private static int ResolveParallelDegree(int games, int maxParallelGames)
        {
            int cap = Math.Max(1, maxParallelGames);
            int cores = Math.Max(1, Environment.ProcessorCount);
            return Math.Min(games, Math.Min(cap, cores));
        }

        /// <summary>
        /// Copies each property by hand, and weight objects by reference, so clones share them. Any
        /// options property not listed here would take its default value in batch runs.
        /// </summary>
        private static HeadlessMatchSimulationOptions CloneOptions(HeadlessMatchSimulationOptions source)
        {
            return new HeadlessMatchSimulationOptions
            {
                SideLength = source.SideLength,
                MaxTurns = source.MaxTurns,
                BaseSeed = source.BaseSeed,
                IncludeDrones = source.IncludeDrones,
                EnableBoardEvalRanking = source.EnableBoardEvalRanking,
                BoardEvalTopPlans = source.BoardEvalTopPlans,
                StartingFaction = source.StartingFaction,
                RedWeights = source.RedWeights,
                BlueWeights = source.BlueWeights,
                SkipHeavyLookaheadDetections = source.SkipHeavyLookaheadDetections,
                FastCandidateBuild = source.FastCandidateBuild,
                BoardEvalSampleEveryTurns = source.BoardEvalSampleEveryTurns,
                LogActions = source.LogActions,
                LogBoardEvalEachTurn = source.LogBoardEvalEachTurn,
                LogActionsToConsole = source.LogActionsToConsole,
                ActionLogDirectory = source.ActionLogDirectory,
                SavePgnArchive = source.SavePgnArchive,
                PgnArchiveDirectory = source.PgnArchiveDirectory,
                PgnEventLabel = source.PgnEventLabel,
                LogProgress = source.LogProgress,
                ProgressLogEveryTurns = source.ProgressLogEveryTurns,
                PassTurnWhenNoAction = source.PassTurnWhenNoAction,
                MaxConsecutivePasses = source.MaxConsecutivePasses,
                MaxParallelGames = source.MaxParallelGames,
                EnableTurnPerfCsv = source.EnableTurnPerfCsv,
            };
        }

        /// <summary>
        /// Workers get a copy with LogProgress and LogActionsToConsole switched off, so only the
        /// batch-level messages reach the console.
        /// </summary>
        private static HeadlessMatchSimulationOptions CloneForParallelWorker(HeadlessMatchSimulationOptions source)
        {
            HeadlessMatchSimulationOptions clone = CloneOptions(source);
            clone.LogProgress = false;
            clone.LogActionsToConsole = false;
            return clone;
        }
    }
}
