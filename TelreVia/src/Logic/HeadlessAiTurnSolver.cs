/*
 * Chooses and commits one action for the faction whose turn it is in a headless match, using the
 * same select-and-click calls a player would make on MatchManager. TryPlayTurn runs the board
 * detections and asks BuildCandidates for at most one scored Candidate per ship that has a legal
 * move or attack. It shuffles them into a pool and, in up to two passes, turns each into a Plan
 * through AgentHardRules.Resolve plus its own attack, move and formation choices. Plans driven by
 * a hard rule commit at once; plain statistical plans are gathered and tried in order of
 * board-evaluation gain, and if nothing commits, TryForceBestCommittableAction tries a separately
 * ranked list before checkmate resolution or a no-action report. Every commit goes through
 * TryCommitPlan, which tries attacks before moves, and is followed by updates to the optional
 * oscillation, repeat-ship and mate-stall trackers and by an action-log line.
 */
using System.Collections.Generic;
using System.Diagnostics;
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
    /// Has no fields of its own; between calls it keeps state only through the tracker and cache
    /// objects the caller passes to TryPlayTurn, plus the static caches on other types that it
    /// clears or prepares at the start of each turn.
    /// </summary>
    public static class HeadlessAiTurnSolver
    {
        /// <summary>
        /// The bonus FormationBonus reports in the selection diagnostics when there is no match or
        /// no sector to ask, so those snapshots are built as if no formation could join the attack.
        /// </summary>
        private const int FallbackFormationAttackBonus = 0;
        /// <summary>
        /// Sentinel score. OrderPlansByEvalDelta gives it as the delta of a plan whose simulated
        /// board cannot be built, which sorts that plan below any plan with a higher delta.
        /// TryPlayTurn treats a formation-move net score at or below it as self-blocked, which
        /// forbids the formation move.
        /// </summary>
        private const int BlockedScore = -536870912;

        /// <summary>
        /// Immutable outcome of one TryPlayTurn call; ActionTaken is true only on the paths that
        /// committed a move or attack, and Detail carries either the deciding rule's label or the
        /// reason nothing was done.
        /// </summary>
        public readonly struct TurnResult
        {
            public bool ActionTaken { get; }
            public string Detail { get; }
            /// <summary>
            /// Filled only when no action was taken: with a fixed message when no ship had any
            /// legal action, or with the formatted diagnostics when candidates existed but none
            /// committed.
            /// </summary>
            public string CommitDiagnose { get; }
            /// <summary>
            /// The text emitted to the action log for the committed action, or empty when no log
            /// session was given or nothing committed.
            /// </summary>
            public string ActionLogLine { get; }
            /// <summary>
            /// Where the acting ship stands after the commit: the destination for a move, the
            /// target sector for an attack only when the attacker advanced into it, and otherwise
            /// its starting sector; null when nothing committed.
            /// </summary>
            public Vector2Int? MovedShipFinalCoords { get; }
            /// <summary>
            /// Summary of the committed action for mate-line bookkeeping, built by
            /// BuildMateLineMoveDelta with the acting faction; null when nothing committed.
            /// </summary>
            public MateLineMoveDelta? CommittedMoveDelta { get; }

            public TurnResult(
                bool actionTaken,
                string detail,
                string commitDiagnose = null,
                string actionLogLine = null,
                Vector2Int? movedShipFinalCoords = null,
                MateLineMoveDelta? committedMoveDelta = null)
            {
                ActionTaken = actionTaken;
                // Null strings become empty, so every string property of a TurnResult can be read
                // without null checks.
                Detail = detail ?? string.Empty;
                CommitDiagnose = commitDiagnose ?? string.Empty;
                ActionLogLine = actionLogLine ?? string.Empty;
                MovedShipFinalCoords = movedShipFinalCoords;
                CommittedMoveDelta = committedMoveDelta;
            }
        }

        /// <summary>
        /// Plays the current faction's turn and returns after the first successful commit. The
        /// order is fixed: detections, candidate pool, pass 0 (hard-rule plans commit in pool
        /// order, statistical plans are gathered and then ranked by board-eval delta), pass 1
        /// (every plan commits as soon as it is built, with wider attack pools and no worthwhile
        /// filter), the force-commit planner, and finally checkmate resolution. Trackers, caches,
        /// metrics, log and timings are all optional and each is skipped when null.
        /// </summary>
        public static TurnResult TryPlayTurn(
            MatchManager match,
            FactionSimulationWeights weights,
            int randomSeed,
            int turnIndex,
            bool enableBoardEvalRanking = true,
            int boardEvalTopPlans = 5,
            SimulationMatchMetrics metrics = null,
            bool skipHeavyLookaheadDetections = false,
            bool fastCandidateBuild = false,
            int boardEvalSampleEveryTurns = 1,
            HeadlessActionLogSession actionLog = null,
            MoveOscillationMemory oscillationMemory = null,
            Vector2Int? lastMovedShipCoords = null,
            RepeatShipMoveTracker repeatShipTracker = null,
            MateLineStallTracker mateStallTracker = null,
            MateLineDetectCache mateDetectCache = null,
            TurnSoftScoreCache softScoreCache = null,
            HeadlessTurnPerfTimings turnPerf = null)
        {
            // Ended games and a missing match return at once with ActionTaken false and touch no
            // tracker.
            if (match == null || match.GameEnded)
                return new TurnResult(false, "game-ended");
            // Missing weights fall back to the play-mode defaults, and missing phase parameters
            // fall back to the agent defaults just below, so later calls get non-null tuning.
            if (weights == null)
                weights = PlayModeSimulationConfig.DefaultWeights;
            // An explicit lastMovedShipCoords wins; otherwise the tracker's last ship is used, and
            // this value is passed on to candidate scoring and to the force-commit planner.
            if (!lastMovedShipCoords.HasValue && repeatShipTracker != null)
                lastMovedShipCoords = repeatShipTracker.LastShipCoords;

            var gamePhase = match.CurrentGamePhase;
            var parameters = weights.GetAgentParameters(gamePhase) ?? ShipLogicAgentParameters.Default;
            // Clamped so ranking looks at 1 to 5 plans: a request of 0 becomes 1 and a request of
            // 8 becomes 5. The sample interval is raised to at least 1, which also keeps the
            // modulo in the metrics sampling test from dividing by zero.
            boardEvalTopPlans = Mathf.Clamp(boardEvalTopPlans, 1, 5);
            boardEvalSampleEveryTurns = Mathf.Max(1, boardEvalSampleEveryTurns);

            var aiFaction = match.CurrentTurnFaction;
            // Both maps follow the acting faction: Red reads its own ships from ShipPositionsRed
            // and its enemies from ShipPositionsBlue, and Blue the reverse.
            var ownAllies = aiFaction == Faction.Red ? match.ShipPositionsRed : match.ShipPositionsBlue;
            var enemyPositions = aiFaction == Faction.Red ? match.ShipPositionsBlue : match.ShipPositionsRed;

            // Cleared once per turn, before BuildCandidates builds any ShipLogicAgent for this
            // board.
            ShipLogicAgent.ClearLookaheadSimulationCache();

            // Defaults kept when heavy detections are skipped: no mate line either way, no
            // imminent check, no danger source, no mother-defense lines and a default main threat,
            // so every gate derived from them stays off.
            MateDetectResult opponentMateDetect = MateDetectResult.None;
            MateDetectResult ownMateDetect = MateDetectResult.None;
            var imminentCheck = false;
            ILogicSector dangerSource = null;
            var motherDefenseLines = default(MotherDefenseLines);
            MainOpponentThreat mainThreat = default;

            // enemyMotherAlive is true whenever loneEnemyMotherConvert is, so the context gets the
            // lone flag plus a separate assembling flag that is true only in the assembling case
            // and never together with the lone one.
            var loneEnemyMotherConvert = AgentHardRules.IsLoneEnemyMotherConversion(match.GridMap, aiFaction);
            var enemyMotherAlive = loneEnemyMotherConvert || AgentHardRules.IsAssemblingMotherConversion(match.GridMap, aiFaction);
            var hunterHasMotherPressure = AgentHardRules.FactionHunterHasConcreteMotherPressure(match.GridMap, aiFaction);
            var resolvePhaseContext = new ResolvePhaseContext(
                loneEnemyMotherConvert,
                enemyMotherAlive && !loneEnemyMotherConvert,
                AgentHardRules.IsOpeningPhase(match.GridMap, match.NonDroneKilledByEnemyAttack),
                hunterHasMotherPressure);
            // Prepared with the assembling flag before candidates are built and before any Resolve
            // call, both of which come after this line.
            AssemblingVanguardSupport.Prepare(match.GridMap, aiFaction, resolvePhaseContext.AssemblingMotherConvert);
            // The out drone is handed to every Resolve call along with the flag; the distance
            // limit comes from the phase parameters.
            var enemyDroneNearPromotion = AgentHardRules.DetectEnemyDroneNearPromotion(
                match.GridMap, aiFaction, parameters.EnemyDronePromotionHardRuleMaxDistance, out var enemyPromotionDrone);

            // Heavy detections, each timed into its own turnPerf bucket when timings are
            // collected; the timestamp is restarted before each call so every bucket holds only
            // that call's time.
            if (!skipHeavyLookaheadDetections)
            {
                long detectStart;
                // With a cache the two mate detections go through it and its extra out value is
                // discarded; without one the same detections are called directly. Both branches
                // fill the same two results.
                if (mateDetectCache != null)
                {
                    detectStart = Stopwatch.GetTimestamp();
                    opponentMateDetect = mateDetectCache.GetOrDetectOpponentMate(match.GridMap, aiFaction, parameters, out _);
                    if (turnPerf != null) turnPerf.DetectAntiMateMs += HeadlessTurnPerfTimings.ElapsedMs(detectStart);
                    detectStart = Stopwatch.GetTimestamp();
                    ownMateDetect = mateDetectCache.GetOrDetectOwnMate(match.GridMap, aiFaction, parameters, out _);
                    if (turnPerf != null) turnPerf.DetectOwnMateMs += HeadlessTurnPerfTimings.ElapsedMs(detectStart);
                }
                else
                {
                    detectStart = Stopwatch.GetTimestamp();
                    opponentMateDetect = AgentHardRules.DetectOpponentMateLineThreat(match.GridMap, aiFaction, parameters);
                    if (turnPerf != null) turnPerf.DetectAntiMateMs += HeadlessTurnPerfTimings.ElapsedMs(detectStart);
                    detectStart = Stopwatch.GetTimestamp();
                    ownMateDetect = AgentHardRules.DetectOwnMateLineOpportunity(match.GridMap, aiFaction, parameters);
                    if (turnPerf != null) turnPerf.DetectOwnMateMs += HeadlessTurnPerfTimings.ElapsedMs(detectStart);
                }

                detectStart = Stopwatch.GetTimestamp();
                // Besides the flag, this sets dangerSource, which stays null when the heavy
                // detections are skipped and is passed to every Resolve call.
                imminentCheck = AgentHardRules.DetectDangerousImminentOpponentCheck(match.GridMap, aiFaction, out dangerSource, parameters);
                if (turnPerf != null) turnPerf.DetectImminentCheckMs += HeadlessTurnPerfTimings.ElapsedMs(detectStart);
                detectStart = Stopwatch.GetTimestamp();
                AgentHardRules.DetectOwnMotherDefenseLines(match.GridMap, aiFaction, parameters, out motherDefenseLines);
                if (turnPerf != null) turnPerf.DetectMotherDefenseMs += HeadlessTurnPerfTimings.ElapsedMs(detectStart);
                detectStart = Stopwatch.GetTimestamp();
                AgentHardRules.DetectMainOpponentThreat(match.GridMap, aiFaction, parameters, out mainThreat);
                if (turnPerf != null) turnPerf.DetectMainThreatMs += HeadlessTurnPerfTimings.ElapsedMs(detectStart);
            }

            // Snapshot taken before any commit: RecordMateStallAfterTurn compares the escape count
            // and mother presence after the turn against these two values.
            var enemyMotherEscapesBefore = AgentHardRules.CountLegalEnemyMotherEscapes(match.GridMap, aiFaction);
            var enemyMotherAliveBefore = AgentHardRules.HasEnemyMother(match.GridMap, aiFaction);

            // Suppression may rewrite both detection results in place, so it must run before the
            // escort detection below, which reads ownMateDetect, and before the gates are derived
            // from them.
            if (mateStallTracker != null && !skipHeavyLookaheadDetections)
                mateStallTracker.ApplySuppression(ref ownMateDetect, ref opponentMateDetect);

            var escortDetect = EscortDetectResult.None;
            if (!skipHeavyLookaheadDetections)
            {
                long escortStart = Stopwatch.GetTimestamp();
                escortDetect = AgentHardRules.DetectBlockingEscortLine(match.GridMap, aiFaction, ownMateDetect, parameters);
                if (turnPerf != null) turnPerf.DetectEscortBlockingMs += HeadlessTurnPerfTimings.ElapsedMs(escortStart);
            }

            // A forced result turns on the hard gates passed to Resolve and to the board
            // evaluation, while mere progress only sets the flags used for pool priority and for
            // the mate-stall record.
            var forceAttackGate = opponentMateDetect.IsForced;
            var ownMateOpportunityGate = ownMateDetect.IsForced;
            var opponentMateLine = opponentMateDetect.HasProgress;
            var ownMateLine = ownMateDetect.HasProgress;

            // Built once and used both for evalBefore and for every simulated board in the
            // ranking, so each delta compares two evaluations made under the same gates.
            var evalContext = new BoardEvalContext(forceAttackGate, ownMateOpportunityGate, imminentCheck);
            // Metrics are sampled on turns divisible by the interval and on turn 0: with an
            // interval of 3, turns 0, 3 and 6 are sampled and turn 7 is not, since 7 % 3 = 1.
            bool sampleEvalForMetrics = metrics != null
                && (turnIndex % boardEvalSampleEveryTurns == 0 || turnIndex == 0);
            // Board eval parent: una volta per turno se serve per metriche o ranking.
            int evalBefore = 0;
            // evalBefore stays 0 when neither metrics sampling nor ranking needs it; the
            // force-commit planner still receives that 0, together with the ranking flag turned
            // off.
            if (sampleEvalForMetrics || enableBoardEvalRanking)
            {
                long boardEvalStart = Stopwatch.GetTimestamp();
                evalBefore = BoardPositionEvaluator.Evaluate(match.GridMap, aiFaction, parameters, evalContext, gamePhase);
                if (turnPerf != null) turnPerf.BoardEvalBeforeMs += HeadlessTurnPerfTimings.ElapsedMs(boardEvalStart);
            }
            if (sampleEvalForMetrics)
            {
                metrics.RecordBoardEvalSide(turnIndex, aiFaction, evalBefore);
            }

            long candidatePoolStart = Stopwatch.GetTimestamp();
            // Fast building applies only when heavy detections are also skipped. The escort boost
            // runs after building because it overwrites the chosen ship's Score, and that Score is
            // the one the shuffled pool receives.
            var candidates = BuildCandidates(match, aiFaction, ownAllies, enemyPositions, parameters, weights, motherDefenseLines, fastCandidateBuild && skipHeavyLookaheadDetections, lastMovedShipCoords, repeatShipTracker, resolvePhaseContext);
            ApplyEscortDetectBoost(candidates, escortDetect);
            if (turnPerf != null) turnPerf.PoolMs += HeadlessTurnPerfTimings.ElapsedMs(candidatePoolStart);
            // No ship has any legal move or attack. The stall tracker still records the turn, and
            // the match is asked to resolve this as checkmate before "no-candidates" is reported.
            if (candidates.Count == 0)
            {
                RecordMateStallAfterTurn(mateStallTracker, skipHeavyLookaheadDetections, ownMateLine, opponentMateLine, match, aiFaction, enemyMotherEscapesBefore, enemyMotherAliveBefore);
                if (TryResolveNoLegalActionAsEndgame(match, out var endgameResult))
                {
                    return endgameResult;
                }

                return new TurnResult(false, "no-candidates",
                    commitDiagnose: "Diagnostica: nessuna nave con mosse/attacchi legali ForCommit.");
            }

            // The pool gets each candidate's Score, an always-include test that also accepts ships
            // useful to the own-mother defense lines, a 0 argument, the seed, turn and faction,
            // and a priority test given by the lambda below.
            var pool = SimulationCandidateOrder.BuildShuffledPool(
                candidates,
                c => c.Score,
                c => AiTurnPoolPredicate.AlwaysIncludeOrMotherUseful(
                    c.AlwaysInclude,
                    motherDefenseLines.HasLines && motherDefenseLines.IsUsefulCandidate(c.Sector)),
                0,
                randomSeed,
                turnIndex,
                aiFaction,
                c =>
                {
                    // A candidate is priority when any tactical flag is set on it: mother attack
                    // or defense, survival, hanging piece, hunt, promotion or safe drone advance.
                    // While the own mate line has progress, every candidate is priority.
                    var hasPriorityFlag = c.IsMotherCheckCounterattack || c.IsMotherCheckDefense
                        || c.CanAttackEnemyMother || c.CanAttackEnemyMotherEscort
                        || c.CanSetupMotherAttack || c.CanDefendOwnMother
                        || (c.Agent != null && c.Agent.IsSurvivalCritical)
                        || c.IsOwnHangingPiece || c.CanDefendUndefendedHangingAlly || c.CanHuntExposedEnemy
                        || c.CanPromoteThisTurn || c.IsDroneNearPromotion || c.HasSafeDroneAdvance
                        || (opponentMateLine && c.CanDefendOwnMother)
                        || (imminentCheck && c.CanDefendOwnMother);
                    if (hasPriorityFlag || ownMateLine)
                        return true;
                    // Otherwise, during a lone enemy mother conversion the hunter ship types count
                    // as priority, and while either conversion case holds every drone does.
                    if (loneEnemyMotherConvert && c.Sector != null
                        && AgentHardRules.IsLoneMotherConversionHunter(c.Sector.ShipInSector))
                        return true;
                    return enemyMotherAlive && c.Sector != null && c.Sector.ShipInSector == ShipType.Drone;
                });
            // Receives statistical plans in pass 0 only; its capacity is the pool size because
            // each candidate yields at most one plan per pass.
            var onePerShip = new List<Plan>(pool.Count);
            long scanStart = Stopwatch.GetTimestamp();

            // Pass 0 commits hard-rule plans in pool order and collects statistical ones for
            // ranking. Pass 1 runs only when nothing committed in pass 0; it uses every legal
            // attack, drops the worthwhile-plan filter and commits each plan as soon as it is
            // built.
            for (var pass = 0; pass < 2; pass++)
            {
                var softScanOnly = pass == 1;
                // Pass 1 collects nothing, so the list is emptied of the pass 0 plans.
                if (softScanOnly) onePerShip.Clear();

                foreach (var cand in pool)
                {
                    // Mother ships sit out unless a mother check is active or the agent says the
                    // mother should act this turn.
                    if (cand.Agent.ShipType == ShipType.Mother && !match.IsMotherCheckActive && !cand.Agent.ShouldMotherActThisTurn)
                        continue;

                    var formationBonus = match.GetPotentialFormationAttackBonus(cand.Sector);
                    var canStartFormationHere = match.CanStartFormationWith(cand.Sector);
                    var isMotherCheckBranch = cand.IsMotherCheckDefense || cand.IsMotherCheckCounterattack;
                    // Mother-check branches and pass 1 plan over every legal attack; otherwise the
                    // worthwhile list is used. BuildCandidates always sets that list, possibly
                    // empty, so in pass 0 a ship with no worthwhile attack plans no attack.
                    var planningAttackPool = (isMotherCheckBranch || softScanOnly)
                        ? cand.ValidAttacks
                        : (cand.WorthwhileAttacks ?? cand.ValidAttacks);
                    // Resolve returns the hard-rule decision: an optional forced attack and forced
                    // move, flags that clear one action when the other is taken, a yield flag, the
                    // rule and its log label.
                    var decision = AgentHardRules.Resolve(
                        cand.Sector,
                        cand.ValidMoves,
                        planningAttackPool,
                        match.GridMap,
                        enemyPositions,
                        parameters,
                        formationBonus,
                        cand.IsMotherCheckDefense,
                        cand.IsMotherCheckCounterattack,
                        cand.Agent.IsSurvivalCritical,
                        cand.CanDefendOwnMother,
                        forceAttackGate,
                        ownMateOpportunityGate,
                        imminentCheck,
                        mainThreat,
                        motherDefenseLines,
                        dangerSource,
                        oscillationMemory,
                        match.NonDroneKilledByEnemyAttack,
                        enemyDroneNearPromotion,
                        enemyPromotionDrone,
                        null,
                        resolvePhaseContext,
                        opponentMateDetect,
                        ownMateDetect,
                        escortDetect);

                    if (decision.YieldsTurnForUnsaveableHanging)
                    {
                        // Pezzo in presa non salvabile: la nave non agisce in questo turno.
                        continue;
                    }

                    // A forced attack gets a baseline score of 0. Otherwise the highest
                    // ComputeAttackTargetScore over the planning pool wins, and ties keep the
                    // earlier target because the test is strict. An empty pool leaves no attack
                    // and the score at int.MinValue, which from here on means "no score".
                    ILogicSector attackTarget = decision.ForcedAttack;
                    var bestAttackScoreVal = attackTarget != null ? 0 : int.MinValue;
                    if (attackTarget == null)
                    {
                        foreach (var attack in planningAttackPool)
                        {
                            var score = weights.ComputeAttackTargetScore(
                                cand.Sector,
                                attack,
                                match.GridMap,
                                enemyPositions,
                                formationBonus,
                                gamePhase);
                            if (score > bestAttackScoreVal)
                            {
                                bestAttackScoreVal = score;
                                attackTarget = attack;
                            }
                        }
                    }

                    // Moves work the same way: a forced move starts at 0; otherwise the move is
                    // searched below, with its score left at int.MinValue.
                    var moveTarget = decision.ForcedMove;
                    var bestMoveScoreVal = moveTarget != null ? 0 : int.MinValue;

                    // True when the decision forced one action and asked to drop the other; in
                    // that case no fallback move is searched.
                    var clearMove = (decision.ForcedAttack != null && decision.ClearMoveIfAttack) ||
                                    (decision.ForcedMove != null && decision.ClearAttackIfMove);

                    // Mother-check branches, survival-critical ships and the survival escape rule
                    // must move somewhere even if the destination oscillates.
                    var motherCheckLocksDestination = isMotherCheckBranch ||
                                                      cand.Agent.IsSurvivalCritical ||
                                                      decision.Rule == AgentHardRule.SurvivalCriticalEscape;
                    // A forced move that would retrace a recent arc is dropped, and clearMove is
                    // reset so the fallback search below still runs.
                    if (moveTarget != null && oscillationMemory != null && !motherCheckLocksDestination &&
                        oscillationMemory.IsOscillating(cand.Sector.AxialCoords, moveTarget.AxialCoords))
                    {
                        moveTarget = null;
                        bestMoveScoreVal = int.MinValue;
                        clearMove = false;
                    }

                    // Fallback destination search, used when nothing forced a move and the
                    // decision did not ask to drop it.
                    if (!clearMove && moveTarget == null)
                    {
                        ILogicSector fallbackMove = null;
                        var fallbackScore = int.MinValue;
                        // The candidate's precomputed context is reused when present;
                        // BuildCandidates leaves it null only when the ship has no legal moves, so
                        // it is built here on demand.
                        var threatContext = cand.ThreatContext
                            ?? ShipMoveThreatContext.Create(cand.Sector, match.GridMap, enemyPositions);
                        // Own positions follow the ship's own faction, which matches aiFaction
                        // because BuildCandidates keeps only ships of that faction.
                        var ownPositions = cand.Sector.ShipFaction == Faction.Blue ? match.ShipPositionsBlue : match.ShipPositionsRed;
                        var allyExposureBefore = cand.AllyExposureBefore
                            ?? AllyExposureAfterMoveGuard.BeforeCache.Create(
                                cand.Sector.ShipFaction,
                                ownPositions,
                                match.GridMap,
                                enemyPositions,
                                weights.GetAgentParameters(gamePhase));
                        // The two-turn soft lookahead is forced for mother-check branches and for
                        // survival-critical, hanging or threatened ships; ShouldApplySoft2T
                        // combines that with the opening-phase flag.
                        var forcedSoft2TSingle = SoftTwoTurnPolicy.IsForcedSoft2TContext(
                            isMotherCheckBranch,
                            cand.Agent.IsSurvivalCritical,
                            cand.IsOwnHangingPiece,
                            cand.Agent.IsCurrentlyUnderThreat);
                        var applySoft2TSingle = SoftTwoTurnPolicy.ShouldApplySoft2T(
                            resolvePhaseContext.InOpeningPhase,
                            forcedSoft2TSingle);
                        // The scorer is told, call by call, whether the lookahead is wanted. A
                        // score is stored only when it used the lookahead, when lazy scanning is
                        // off, or when the lookahead does not apply to this ship. The cache is
                        // keyed by from and to coordinates alone, so a cheap score from a lazy
                        // first scan would otherwise come back later where a lookahead score is
                        // expected. Oscillating destinations are reported through the predicate,
                        // and the best and fallback destinations come back as outs.
                        SoftTwoTurnPolicy.SelectBestDestination(
                            cand.ValidMoves,
                            (dest, withSoft2T) => GetOrComputeMoveSoftScore(
                                softScoreCache,
                                weights,
                                cand.Sector,
                                dest,
                                match.GridMap,
                                enemyPositions,
                                gamePhase,
                                threatContext,
                                allyExposureBefore,
                                ownPositions,
                                resolvePhaseContext.InOpeningPhase,
                                turnPerf?.Soft,
                                applyTwoTurnLookahead: withSoft2T,
                                storeInCache: withSoft2T || !SoftTwoTurnPolicy.EnableLazyScan || !applySoft2TSingle),
                            dest => oscillationMemory != null && oscillationMemory.IsOscillating(cand.Sector.AxialCoords, dest.AxialCoords),
                            motherCheckLocksDestination,
                            applySoft2TSingle,
                            out moveTarget,
                            out bestMoveScoreVal,
                            out fallbackMove,
                            out fallbackScore);
                        // When the destination is locked and the selector found only a fallback,
                        // that fallback is taken together with its score.
                        if (moveTarget == null && motherCheckLocksDestination && fallbackMove != null)
                        {
                            moveTarget = fallbackMove;
                            bestMoveScoreVal = fallbackScore;
                        }

                        // Last resort for a survival-critical ship that still has no move: the
                        // first non-oscillating destination without a survival turn limit, else
                        // the first non-oscillating one, else the first non-null legal move.
                        if (moveTarget == null && cand.Agent != null && cand.Agent.IsSurvivalCritical && cand.ValidMoves != null)
                        {
                            ILogicSector zeroLimitCandidate = null;
                            ILogicSector anyNonOscillatingCandidate = null;
                            ILogicSector legalMoveFallback = null;
                            for (var moveIx = 0; moveIx < cand.ValidMoves.Count; moveIx++)
                            {
                                var dest = cand.ValidMoves[moveIx];
                                if (dest == null) continue;

                                var destOscillates = oscillationMemory != null
                                    && oscillationMemory.IsOscillating(cand.Sector.AxialCoords, dest.AxialCoords);

                                if (!dest.SurvivalTurnLimit && !destOscillates && zeroLimitCandidate == null) zeroLimitCandidate = dest;
                                if (!destOscillates && anyNonOscillatingCandidate == null) anyNonOscillatingCandidate = dest;
                            }

                            // The plain legal fallback is scanned only when no non-oscillating
                            // destination exists. A zero-limit pick is always non-oscillating too,
                            // so this is the case where every non-null move oscillates.
                            if (zeroLimitCandidate == null && anyNonOscillatingCandidate == null)
                            {
                                for (var moveIx = 0; moveIx < cand.ValidMoves.Count; moveIx++)
                                {
                                    if (cand.ValidMoves[moveIx] != null)
                                    {
                                        legalMoveFallback = cand.ValidMoves[moveIx];
                                        break;
                                    }
                                }
                            }

                            // The chosen move keeps no soft score, so it adds nothing to softScore
                            // and BestMoveScore stays null.
                            moveTarget = zeroLimitCandidate ?? anyNonOscillatingCandidate ?? legalMoveFallback;
                            // Sopravvivenza autonoma: sceglie in base a limite di sopravvivenza e oscillazione.
                            bestMoveScoreVal = int.MinValue;
                        }

                        // Fallback per pezzi in presa quando il planner ha lasciato Move=null.
                        if (moveTarget == null && cand.IsOwnHangingPiece
                                               && AgentHardRules.TryPickHangingEscapeFallbackMove(
                                                       cand.Sector,
                                                       cand.ValidMoves,
                                                       match.GridMap,
                                                       enemyPositions,
                                                       parameters,
                                                       out var hangFallbackMove))
                        {
                            // Escape move for a hanging piece, taken from the hard-rule fallback;
                            // like the survival pick it carries no soft score.
                            moveTarget = hangFallbackMove;
                            bestMoveScoreVal = int.MinValue;
                        }
                    }

                    // Applied after the fallback search, so a ClearMoveIfAttack decision also
                    // drops a fallback move whenever the attack scan found a target. Only one of
                    // the two clears can fire.
                    if (decision.ClearMoveIfAttack && attackTarget != null)
                    {
                        moveTarget = null;
                    }
                    else if (decision.ClearAttackIfMove && moveTarget != null)
                    {
                        attackTarget = null;
                    }

                    // A mother-check counterattack always keeps the attack over the move.
                    if (cand.IsMotherCheckCounterattack && attackTarget != null)
                    {
                        moveTarget = null;
                    }

                    // Checked only when the mother holds both an attack and a move and is neither
                    // survival-critical nor under threat.
                    var motherPrioritizeDefensiveAttack = cand.Agent.ShipType == ShipType.Mother
                                                       && moveTarget != null && attackTarget != null
                                                       && !cand.Agent.IsSurvivalCritical
                                                       && !cand.Agent.IsCurrentlyUnderThreat
                                                       && ShipLogicAgent.ShouldMotherPrioritizeDefensiveAttack(
                                                           cand.Sector,
                                                           attackTarget,
                                                           match.GridMap,
                                                           parameters,
                                                           formationBonus,
                                                           enemyPositions);

                    // A second test that can drop the move so the mother commits the defensive
                    // attack instead.
                    if (AiTurnMotherDefensePreference.ShouldClearMoveForDefensiveAttack(
                            cand.Agent.ShipType,
                            moveTarget != null,
                            attackTarget != null,
                            cand.Agent.IsSurvivalCritical,
                            cand.Agent.IsCurrentlyUnderThreat,
                            motherPrioritizeDefensiveAttack))
                    {
                        moveTarget = null;
                    }

                    // Under the hunt rule, a hunting ship with a scored attack drops its move
                    // unless it is survival-critical.
                    if (AiTurnHuntCommitPreference.ShouldClearMoveForForcedHuntAttack(
                            decision.Rule,
                            cand.CanHuntExposedEnemy,
                            moveTarget != null,
                            attackTarget != null,
                            bestAttackScoreVal > int.MinValue,
                            cand.Agent.IsSurvivalCritical))
                    {
                        moveTarget = null;
                    }

                    // May set attackTarget to null through ref when promotion beats the attack.
                    // Only then is the move replaced by the first safe promotion destination, and
                    // when none is found the earlier move stays.
                    var promotionChosenOverAttack = AiTurnPromotionPreference.TryClearAttackPreferringPromotion(
                        cand.Sector,
                        cand.ValidMoves,
                        ref attackTarget,
                        match.GridMap,
                        parameters,
                        formationBonus,
                        enemyPositions);
                    if (promotionChosenOverAttack)
                    {
                        var promotionMoveTarget = FindImmediatePromotionDestination(
                            cand,
                            match.GridMap,
                            enemyPositions,
                            parameters);
                        if (promotionMoveTarget != null)
                            moveTarget = promotionMoveTarget;
                    }

                    // Nothing is left to do with this ship, so the loop moves on to the next
                    // candidate.
                    if (attackTarget == null && moveTarget == null)
                        continue;

                    // A decisive melee on the enemy mother also counts as preferring melee, so it
                    // sets the melee mode TryCommitPlan tries first.
                    var decisiveMotherMelee = attackTarget != null
                                           && ShipLogicAgent.PreferMeleeForDecisiveMotherKill(
                                               cand.Sector, attackTarget, match.GridMap, formationBonus);
                    var preferMelee = decisiveMotherMelee
                                   || (attackTarget != null
                                       && ShipLogicAgent.PreferMeleeAttack(cand.Sector, attackTarget, match.GridMap, formationBonus, enemyPositions));

                    var survivalCriticalForFormation = cand.Agent != null && cand.Agent.IsSurvivalCritical;
                    var isMother = cand.Sector.ShipInSector == ShipType.Mother;
                    // Formation melee needs an attack, a ship able to start a formation with a
                    // positive bonus, a melee preference, and neither survival pressure nor a
                    // mother-check branch.
                    var formationMeleeSafe = !survivalCriticalForFormation
                                          && attackTarget != null
                                          && canStartFormationHere
                                          && formationBonus > 0
                                          && preferMelee
                                          && !isMotherCheckBranch;
                    if (decisiveMotherMelee && canStartFormationHere && formationBonus > 0 && !survivalCriticalForFormation && !isMotherCheckBranch)
                        formationMeleeSafe = true;
                    // The friendly-loss preview runs for ordinary formation melee but not for a
                    // decisive mother melee, which keeps formation even when the preview would
                    // show a certain loss.
                    if (formationMeleeSafe && !decisiveMotherMelee)
                    {
                        var formationPreviewAttack = match.PreviewFormationMovementPlan(cand.Sector, attackTarget);
                        if (formationPreviewAttack.HasMembers
                            && ShipLogicAgent.FormationMoveCausesCertainFriendlyLoss(
                                formationPreviewAttack, cand.Sector.ShipFaction, parameters, attackTarget))
                        {
                            formationMeleeSafe = false;
                        }
                    }

                    // Gate formation move: valuta la formazione prospettica del membro che raggiunge moveTarget.
                    FormationManager.FormationMovementPlan moveFormationPreview = default;
                    // Stays 0 when the ship cannot start a formation or the preview has no
                    // members.
                    var moveFormationNetScore = 0;
                    if (moveTarget != null && canStartFormationHere)
                    {
                        moveFormationPreview = match.PreviewFormationMovementPlan(cand.Sector, moveTarget);
                        if (moveFormationPreview.HasMembers)
                        {
                            moveFormationNetScore = weights.ComputeFormationMoveNetScore(
                                cand.Sector,
                                moveTarget,
                                moveFormationPreview,
                                match.GridMap,
                                enemyPositions,
                                gamePhase);
                        }
                    }

                    // The preview counts as activating when at least one member survives or is
                    // destroyed; null member lists count as zero.
                    var moveFormationActivates = (moveFormationPreview.SurvivingMembers?.Count ?? 0) > 0
                                              || (moveFormationPreview.DestroyedMembers?.Count ?? 0) > 0;
                    var moveFormationLoss = moveFormationPreview.HasMembers
                                         && ShipLogicAgent.FormationMoveCausesCertainFriendlyLoss(
                                             moveFormationPreview, cand.Sector.ShipFaction, parameters, moveTarget);
                    var moveFormationSelfBlocked = moveFormationNetScore <= BlockedScore;

                    // Without parameters the bias is 0, so the net score alone decides.
                    var moveFormationBias = parameters != null ? parameters.FormationMovePreferenceBias : 0;
                    // Drone che avanza: formation move ammessa se il punteggio netto con bias non e' negativo.
                    var droneForwardFormationMove = false;
                    if (cand.Sector.ShipInSector == ShipType.Drone && moveTarget != null)
                    {
                        // Forward for Blue is decreasing y, for Red increasing y. A Red drone
                        // going from y 3 to y 4 gives deltaY = 1 and counts as forward.
                        int deltaY = moveTarget.AxialCoords.y - cand.Sector.AxialCoords.y;
                        bool isForwardStep = cand.Sector.ShipFaction == Faction.Blue ? deltaY < 0 : deltaY > 0;
                        droneForwardFormationMove = isForwardStep && moveFormationNetScore + moveFormationBias >= 0;
                    }

                    // A formation move needs an activating, loss-free, not self-blocked preview
                    // and a net score that is not negative once the bias is added. A net of -30
                    // with bias 40 gives 10 and passes; a net of -50 with bias 40 gives -10 and
                    // fails unless the ship is a mother under threat.
                    var useFormationMove = moveTarget != null
                                        && canStartFormationHere
                                        && moveFormationPreview.HasMembers
                                        && moveFormationActivates
                                        && !moveFormationLoss
                                        && !moveFormationSelfBlocked
                                        && (moveFormationNetScore + moveFormationBias >= 0
                                            || droneForwardFormationMove
                                            || (isMother && cand.Agent != null && cand.Agent.IsCurrentlyUnderThreat));
                    // Dropped when moving the formation would leave the own mother open to a
                    // lethal threat; the move itself is then committed without formation.
                    if (useFormationMove
                        && MotherCheckRules.WouldAllyMoveExposeMotherToLethalThreat(
                            cand.Sector, moveTarget, aiFaction, ownAllies, enemyPositions, match.GridMap, moveFormationPreview))
                    {
                        useFormationMove = false;
                    }

                    // A mother with an attack is protective when it counterattacks under check or
                    // the defensive-attack test holds; a protective mother never gets
                    // formation-move priority.
                    var motherProtectiveMove = isMother
                                            && attackTarget != null
                                            && (cand.IsMotherCheckCounterattack
                                                || ShipLogicAgent.ShouldMotherPrioritizeDefensiveAttack(
                                                    cand.Sector, attackTarget, match.GridMap, parameters, formationBonus, enemyPositions));
                    // When true, TryCommitPlan tries this formation move before any attack.
                    var motherPrioritizeFormationMove = isMother
                                                     && useFormationMove
                                                     && !motherProtectiveMove
                                                     && !cand.IsMotherCheckCounterattack;

                    // The gate judges each score by the rule and the mother-check branch, and a
                    // rejected score is dropped together with its action. int.MinValue scores left
                    // by the fallbacks go through the same gate.
                    if (attackTarget != null && !AiTurnSuicidalScoreGate.AllowsScore(bestAttackScoreVal, decision.Rule, isMotherCheckBranch))
                    {
                        attackTarget = null;
                        bestAttackScoreVal = int.MinValue;
                    }
                    if (moveTarget != null && !AiTurnSuicidalScoreGate.AllowsScore(bestMoveScoreVal, decision.Rule, isMotherCheckBranch))
                    {
                        moveTarget = null;
                        bestMoveScoreVal = int.MinValue;
                    }
                    // Both actions may have been gated away, leaving nothing to plan.
                    if (attackTarget == null && moveTarget == null)
                        continue;

                    // In pass 0 a plan is kept when it attacks, has a forced move, carries a
                    // tactical flag, or its move score reaches the weights' minimum: with a
                    // minimum of 10, a quiet move scoring 7 is skipped and one scoring 12 is kept.
                    var worthPlanning = attackTarget != null
                                     || decision.ForcedMove != null
                                     || cand.CanPromoteThisTurn
                                     || cand.IsDroneNearPromotion
                                     || cand.HasSafeDroneAdvance
                                     || cand.Agent.IsSurvivalCritical
                                     || cand.IsOwnHangingPiece
                                     || cand.Agent.IsCurrentlyUnderThreat
                                     || cand.IsMotherCheckDefense
                                     || motherPrioritizeFormationMove
                                     || (moveTarget != null && bestMoveScoreVal >= weights.MinWorthwhileMoveScore);
                    // Pass 1 keeps unworthy plans as well, so some legal action can still commit.
                    if (!softScanOnly && !worthPlanning)
                        continue;

                    // The streak comes from the tracker when there is one; without one it is 1 if
                    // this ship was the last one moved and 0 otherwise.
                    var repeatShipStreak = repeatShipTracker?.GetStreak(cand.Sector.AxialCoords)
                        ?? (lastMovedShipCoords.HasValue && lastMovedShipCoords.Value == cand.Sector.AxialCoords ? 1 : 0);
                    // Sums only the scores that exist: a candidate score of 120 plus an attack
                    // score of 40, with no move score and no formation move, gives 160.
                    var softScore = cand.Score
                                  + (attackTarget != null && bestAttackScoreVal > int.MinValue ? bestAttackScoreVal : 0)
                                  + (moveTarget != null && bestMoveScoreVal > int.MinValue ? bestMoveScoreVal : 0)
                                  + (useFormationMove ? moveFormationNetScore : 0);
                    // Adjusted only for plain quiet statistical moves, using the repeat streak,
                    // the ship type and its base data.
                    softScore = AiTurnQuietStatisticalSoft.Apply(
                        softScore,
                        AiTurnQuietStatisticalSoft.IsPlainQuietMove(
                            decision.Rule == AgentHardRule.Statistical,
                            attackTarget != null,
                            moveTarget != null,
                            isMotherCheckBranch,
                            cand.Agent.IsSurvivalCritical,
                            cand.IsOwnHangingPiece),
                        repeatShipStreak,
                        cand.Sector.ShipInSector,
                        cand.Agent.BaseData,
                        weights,
                        resolvePhaseContext.InOpeningPhase);

                    // BestAttackScore and BestMoveScore are null when the action is absent or
                    // carries no score.
                    var plan = new Plan
                    {
                        Cand = cand,
                        Attack = attackTarget,
                        Move = moveTarget,
                        PreferMelee = preferMelee,
                        SoftScore = softScore,
                        HardRule = decision,
                        FormationAttackBonus = formationBonus,
                        PromotionChosenOverAttack = promotionChosenOverAttack,
                        BestAttackScore = attackTarget != null && bestAttackScoreVal > int.MinValue ? bestAttackScoreVal : (int?)null,
                        BestMoveScore = moveTarget != null && bestMoveScoreVal > int.MinValue ? bestMoveScoreVal : (int?)null,
                        WorthwhileAttackCount = planningAttackPool?.Count ?? 0,
                        PreferDecisiveMotherMelee = decisiveMotherMelee,
                        UseFormationMelee = formationMeleeSafe,
                        UseFormationMove = useFormationMove,
                        FormationMoveNetScore = moveFormationNetScore,
                        MotherPrioritizeFormationMove = motherPrioritizeFormationMove
                    };
                    // Set only when the endgame mother logging context applies to this rule and
                    // board.
                    if (AgentHardRules.TryComputeEndgameMotherLog(match.GridMap, aiFaction, decision.Rule, out var endgameMother))
                        plan.EndgameMother = endgameMother;

                    // Piani statistici: raccolti per il ranking board eval; le hard rule committano subito.
                    if (decision.Rule == AgentHardRule.Statistical && !isMotherCheckBranch && !cand.Agent.IsSurvivalCritical && !softScanOnly)
                    {
                        // Held back for board-eval ranking instead of committing now.
                        onePerShip.Add(plan);
                        continue;
                    }

                    // A failed commit leaves the loop to try the next candidate in pool order.
                    if (TryCommitPlan(match, plan, aiFaction, metrics, out var commitCapture))
                    {
                        RecordOscillationAfterCommit(oscillationMemory, commitCapture);
                        // The candidate's mother-check branch flag is passed here as the
                        // check-resolution flag.
                        RecordRepeatShipAfterCommit(
                            repeatShipTracker,
                            plan,
                            commitCapture,
                            match,
                            aiFaction,
                            isMotherCheckBranch);
                        RecordMateStallAfterTurn(mateStallTracker, skipHeavyLookaheadDetections, ownMateLine, opponentMateLine, match, aiFaction, enemyMotherEscapesBefore, enemyMotherAliveBefore);
                        // Scan time is closed before logging starts, so post-commit logging is
                        // measured in its own bucket.
                        if (turnPerf != null)
                        {
                            turnPerf.ScanMs += HeadlessTurnPerfTimings.ElapsedMs(scanStart);
                            scanStart = 0;
                        }
                        long loggingStart = Stopwatch.GetTimestamp();
                        var actionLogLine = EmitActionLogIfNeeded(
                            actionLog,
                            match,
                            plan,
                            commitCapture,
                            aiFaction,
                            turnIndex,
                            decision.LogLabel,
                            candidates,
                            match.GridMap,
                            enemyPositions,
                            parameters);
                        if (turnPerf != null) turnPerf.PostCommitLogMs += HeadlessTurnPerfTimings.ElapsedMs(loggingStart);
                        return new TurnResult(true, decision.LogLabel,
                            actionLogLine: actionLogLine,
                            movedShipFinalCoords: GetMovedShipFinalCoords(commitCapture),
                            committedMoveDelta: BuildMateLineMoveDelta(commitCapture, aiFaction));
                    }
                }

                // Ranking happens only at the end of pass 0, with ranking enabled and at least one
                // collected plan; otherwise the loop goes on to pass 1 or ends.
                if (softScanOnly || !enableBoardEvalRanking || onePerShip.Count == 0)
                    continue;

                if (turnPerf != null)
                {
                    turnPerf.ScanMs += HeadlessTurnPerfTimings.ElapsedMs(scanStart);
                    scanStart = 0;
                }

                long boardEvalRankStart = Stopwatch.GetTimestamp();
                // The top plans by soft score, reordered by how much each one improves the board
                // evaluation over evalBefore.
                var rankedForBoard = OrderPlansByEvalDelta(
                    TakeTopSoftPlans(onePerShip, boardEvalTopPlans),
                    match.GridMap,
                    aiFaction,
                    parameters,
                    evalBefore,
                    evalContext,
                    gamePhase);
                if (turnPerf != null) turnPerf.BoardEvalRankMs += HeadlessTurnPerfTimings.ElapsedMs(boardEvalRankStart);

                for (int i = 0; i < rankedForBoard.Count; i++)
                {
                    var p = rankedForBoard[i];
                    // The "+boardEval" suffix marks commits chosen by ranking, both in the detail
                    // and in the log.
                    var labelWithEval = p.HardRule.LogLabel + "+boardEval";
                    // Tried in ranked order; the first plan the match accepts ends the turn.
                    if (TryCommitPlan(match, p, aiFaction, metrics, out var commitCapture))
                    {
                        RecordOscillationAfterCommit(oscillationMemory, commitCapture);
                        RecordRepeatShipAfterCommit(
                            repeatShipTracker,
                            p,
                            commitCapture,
                            match,
                            aiFaction,
                            match.IsMotherCheckActive);
                        RecordMateStallAfterTurn(mateStallTracker, skipHeavyLookaheadDetections, ownMateLine, opponentMateLine, match, aiFaction, enemyMotherEscapesBefore, enemyMotherAliveBefore);
                        long loggingStart = Stopwatch.GetTimestamp();
                        var actionLogLine = EmitActionLogIfNeeded(
                            actionLog,
                            match,
                            p,
                            commitCapture,
                            aiFaction,
                            turnIndex,
                            labelWithEval,
                            candidates,
                            match.GridMap,
                            enemyPositions,
                            parameters);
                        if (turnPerf != null) turnPerf.PostCommitLogMs += HeadlessTurnPerfTimings.ElapsedMs(loggingStart);
                        return new TurnResult(true, labelWithEval,
                            actionLogLine: actionLogLine,
                            movedShipFinalCoords: GetMovedShipFinalCoords(commitCapture),
                            committedMoveDelta: BuildMateLineMoveDelta(commitCapture, aiFaction));
                    }
                }
                // Restarts scan timing for pass 1, since the ranking block already added its
                // share.
                scanStart = Stopwatch.GetTimestamp();
            }

            // Adds any scan time not yet counted; a zero start means it was already added.
            if (turnPerf != null && scanStart != 0)
            {
                turnPerf.ScanMs += HeadlessTurnPerfTimings.ElapsedMs(scanStart);
            }

            long forceCommitStart = Stopwatch.GetTimestamp();
            // Last chance: a separately built and ranked plan list, which reuses the candidate
            // pool for cached contexts and for the diagnostics.
            if (TryForceBestCommittableAction(
                match,
                aiFaction,
                ownAllies,
                enemyPositions,
                weights,
                parameters,
                enableBoardEvalRanking,
                evalBefore,
                evalContext,
                metrics,
                actionLog,
                turnIndex,
                oscillationMemory,
                lastMovedShipCoords,
                repeatShipTracker,
                candidates,
                softScoreCache,
                resolvePhaseContext.InOpeningPhase,
                match.IsMotherCheckActive,
                out var forceDetail,
                out var forceActionLogLine,
                out var forceMovedShipFinalCoords,
                out var forceCommittedMoveDelta,
                out var forceOrderedPlanCount,
                out var forceUsedOscillationFallback))
            {
                RecordMateStallAfterTurn(mateStallTracker, skipHeavyLookaheadDetections, ownMateLine, opponentMateLine, match, aiFaction, enemyMotherEscapesBefore, enemyMotherAliveBefore);
                if (turnPerf != null) turnPerf.ForceCommitMs += HeadlessTurnPerfTimings.ElapsedMs(forceCommitStart);
                return new TurnResult(true, forceDetail, actionLogLine: forceActionLogLine, movedShipFinalCoords: forceMovedShipFinalCoords, committedMoveDelta: forceCommittedMoveDelta);
            }

            if (turnPerf != null) turnPerf.ForceCommitMs += HeadlessTurnPerfTimings.ElapsedMs(forceCommitStart);
            // Nothing committed even from the forced list, so the match may now declare checkmate.
            if (TryResolveNoLegalActionAsEndgame(match, out var noCommitEndgameResult))
            {
                RecordMateStallAfterTurn(mateStallTracker, skipHeavyLookaheadDetections, ownMateLine, opponentMateLine, match, aiFaction, enemyMotherEscapesBefore, enemyMotherAliveBefore);
                return noCommitEndgameResult;
            }

            // The counts cover every candidate in the pool, including ships that sat out; the
            // force planner's plan count and oscillation-fallback flag also go into the
            // diagnostics.
            var noActionDetail = SummarizeNoAction(pool);
            var noActionCommitDiagnose = AiTurnNoActionCommitDiagnostics.Format(
                match,
                aiFaction,
                pool?.Count ?? 0,
                forceOrderedPlanCount,
                true,
                forceUsedOscillationFallback);
            RecordMateStallAfterTurn(mateStallTracker, skipHeavyLookaheadDetections, ownMateLine, opponentMateLine, match, aiFaction, enemyMotherEscapesBefore, enemyMotherAliveBefore);
            return new TurnResult(false, noActionDetail, commitDiagnose: noActionCommitDiagnose);
        }

        /// <summary>
        /// Asks the match to resolve a turn without any committable action as checkmate. On success
        /// the result reports ActionTaken false with the match's detail, or "checkmate" when it
        /// gives none.
        /// </summary>
        private static bool TryResolveNoLegalActionAsEndgame(MatchManager match, out TurnResult result)
        {
            result = default;
            if (match == null || match.GameEnded) return false;
            if (!match.TryResolveNoCommittableActionAsCheckmate(out var endGameDetail)) return false;
            result = new TurnResult(false, endGameDetail ?? "checkmate");
            return true;
        }

        /// <summary>Detail conciso da counter di pool/legali quando non c'è alcuna scelta.</summary>
        private static string SummarizeNoAction(List<Candidate> pool)
        {
            // Sums legal options over the pool: three ships with 2, 0 and 4 moves and 1, 0 and 0
            // attacks give "no-action:cand=3,legalMoves=6,legalAttacks=1". Drone move counts are
            // taken after the hazard filter.
            var legalMoves = 0;
            var legalAttacks = 0;
            for (var i = 0; i < pool.Count; i++)
            {
                var c = pool[i];
                legalMoves += c.ValidMoves?.Count ?? 0;
                legalAttacks += c.ValidAttacks?.Count ?? 0;
            }
            return $"no-action:cand={pool.Count},legalMoves={legalMoves},legalAttacks={legalAttacks}";
        }

        /// <summary>
        /// Consuma l'ordine ranked prodotto da <see cref="AiTurnForceCommitPlanner"/> e tenta i commit in sequenza
        /// fino al primo che produce una transizione valida.
        /// </summary>
        private static bool TryForceBestCommittableAction(
            MatchManager match,
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allies,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemies,
            FactionSimulationWeights weights,
            ShipLogicAgentParameters parameters,
            bool enableBoardEvalRanking,
            int evalBefore,
            BoardEvalContext evalContext,
            SimulationMatchMetrics metrics,
            HeadlessActionLogSession actionLog,
            int turnIndex,
            MoveOscillationMemory oscillationMemory,
            Vector2Int? lastMovedShipCoords,
            RepeatShipMoveTracker repeatShipTracker,
            List<Candidate> selectionPool,
            TurnSoftScoreCache softScoreCache,
            bool inOpeningPhase,
            bool isCheckResolution,
            out string detail,
            out string actionLogLine,
            out Vector2Int? movedShipFinalCoords,
            out MateLineMoveDelta? committedMoveDelta,
            out int orderedPlanCount,
            out bool usedOscillationFallback)
        {
            // Every out is reset first, so callers read empty values when this returns false.
            detail = string.Empty;
            actionLogLine = string.Empty;
            movedShipFinalCoords = null;
            committedMoveDelta = null;
            orderedPlanCount = 0;
            usedOscillationFallback = false;
            // With no match or no own positions there is nothing to plan.
            if (match == null || allies == null) return false;
            if (weights == null) weights = PlayModeSimulationConfig.DefaultWeights;
            if (parameters == null) parameters = ShipLogicAgentParameters.Default;

            // Riuso di threat context e ally-exposure già calcolati per le navi del pool, chiave = coordinate della nave.
            Dictionary<Vector2Int, ShipMoveThreatContext> threatContextCache = null;
            Dictionary<Vector2Int, AllyExposureAfterMoveGuard.BeforeCache> allyBeforeCache = null;
            // Contexts already built for pool ships are handed to the planner keyed by ship
            // coordinates; when two pool entries share coordinates, the first entry's context is
            // kept.
            if (selectionPool != null && selectionPool.Count > 0)
            {
                threatContextCache = new Dictionary<Vector2Int, ShipMoveThreatContext>(selectionPool.Count);
                allyBeforeCache = new Dictionary<Vector2Int, AllyExposureAfterMoveGuard.BeforeCache>(selectionPool.Count);
                for (int i = 0; i < selectionPool.Count; i++)
                {
                    var src = selectionPool[i];
                    if (src?.Sector == null) continue;
                    var key = src.Sector.AxialCoords;
                    if (src.ThreatContext != null && !threatContextCache.ContainsKey(key)) threatContextCache[key] = src.ThreatContext;
                    if (src.AllyExposureBefore != null && !allyBeforeCache.ContainsKey(key)) allyBeforeCache[key] = src.AllyExposureBefore;
                }
            }

            // The planner receives board state, faction, mother-check state, tuning, the
            // formation-bonus and must-move queries as delegates, oscillation and last-ship data,
            // the ranking inputs and the caches. It returns the ordered plans and whether it had
            // to fall back on oscillating moves.
            var built = AiTurnForceCommitPlanner.BuildRankedPlans(
                allies, enemies, match.GridMap, match.ShipPositionsRed, match.ShipPositionsBlue,
                match.CelestialBodyPositions, faction, match.MotherCheck, match.IsMotherCheckActive, weights, parameters,
                match.GetPotentialFormationAttackBonus, match.MustMoveThisTurnOrBeDestroyed,
                oscillationMemory, lastMovedShipCoords, enableBoardEvalRanking, evalBefore, evalContext,
                match.CurrentGamePhase, softScoreCache, threatContextCache, allyBeforeCache, inOpeningPhase);
            // Counts are reported even when nothing commits, because the no-action diagnostics
            // read them.
            orderedPlanCount = built.OrderedPlans?.Count ?? 0;
            usedOscillationFallback = built.UsedOscillationFallback;
            if (built.OrderedPlans == null || built.OrderedPlans.Count == 0) return false;

            // Per l'esecuzione riusiamo TryCommitPlan con un Candidate/Plan minimale ma completo dei campi
            // attack/move/prefer; la decisione resta Statistical.
            for (int i = 0; i < built.OrderedPlans.Count; i++)
            {
                var p = built.OrderedPlans[i];
                if (p?.Sector == null) continue;
                // The slice candidate has only sector, agent and score. Its tactical flags stay
                // false and its move list null, so the action log reports zero move alternatives
                // for it.
                var sliceCand = new Candidate
                {
                    Sector = p.Sector,
                    Agent = p.Agent,
                    Score = p.SoftScore
                };
                // Bridge plans carry Statistical as their hard rule and leave the formation flags
                // false, so TryCommitPlan tries the attack in both melee modes without formation,
                // then the move.
                var bridge = new Plan
                {
                    Cand = sliceCand,
                    Attack = p.Attack,
                    Move = p.Move,
                    PreferMelee = p.PreferMelee,
                    SoftScore = p.SoftScore,
                    HardRule = AgentHardRuleDecision.Statistical(),
                    FormationAttackBonus = p.FormationAttackBonus,
                    BestAttackScore = p.AttackSoft,
                    BestMoveScore = p.MoveSoft,
                    WorthwhileAttackCount = p.AttackCount,
                    PreferDecisiveMotherMelee = p.PreferDecisiveMotherMelee
                };
                if (TryCommitPlan(match, bridge, faction, metrics, out var capture))
                {
                    // The detail is the planner's label, which also reflects the oscillation
                    // fallback and the ranking mode.
                    detail = AiTurnForceCommitPlanner.FormatLogLabel(p, built.UsedOscillationFallback, enableBoardEvalRanking);
                    RecordOscillationAfterCommit(oscillationMemory, capture);
                    // isCheckResolution comes from the caller, which passes the match's
                    // mother-check flag.
                    RecordRepeatShipAfterCommit(
                        repeatShipTracker,
                        bridge,
                        capture,
                        match,
                        faction,
                        isCheckResolution);
                    movedShipFinalCoords = GetMovedShipFinalCoords(capture);
                    committedMoveDelta = BuildMateLineMoveDelta(capture, faction);
                    actionLogLine = EmitActionLogIfNeeded(actionLog, match, bridge, capture, faction, turnIndex, detail, selectionPool, match.GridMap, enemies, parameters);
                    return true;
                }
            }
            return false;
        }

        /// <summary>k primi per SoftScore; short-circuit se count ≤ k.</summary>
        private static List<Plan> TakeTopSoftPlans(List<Plan> onePerShip, int k)
        {
            // Returns a new list in every case, so the caller may reorder it freely. For k = 2 and
            // soft scores 50, 80 and 20, the result holds the plans scoring 80 and 50.
            if (onePerShip == null || onePerShip.Count == 0)
                return new List<Plan>();
            // A k below 1 is treated as 1.
            k = Mathf.Max(1, k);
            if (onePerShip.Count <= k)
                return new List<Plan>(onePerShip);

            var sorted = new List<Plan>(onePerShip);
            // Sorted by descending soft score; List.Sort is not stable, so the order among equal
            // scores is not fixed.
            sorted.Sort((a, b) => b.SoftScore.CompareTo(a.SoftScore));
            if (sorted.Count > k)
                sorted.RemoveRange(k, sorted.Count - k);
            return sorted;
        }

        /// <summary>
        /// Records one entry per commit so the memory can spot moves that retrace earlier arcs.
        /// </summary>
        private static void RecordOscillationAfterCommit(MoveOscillationMemory memory, CommitCapture capture)
        {
            if (memory == null) return;
            // Attacks, and commits lacking either end, record null instead of an arc.
            if (capture.IsAttack || capture.From == null || capture.To == null)
            {
                memory.Record(null);
                return;
            }
            memory.Record(new MoveArc(capture.From.AxialCoords, capture.To.AxialCoords));
        }

        private static void RecordRepeatShipAfterCommit(
            RepeatShipMoveTracker tracker,
            Plan plan,
            CommitCapture capture,
            MatchManager match,
            Faction faction,
            bool isCheckResolution)
        {
            // Needs a tracker and a plan with a source ship. The origin comes from the capture, or
            // from the plan's ship when the capture has none.
            if (tracker == null || plan?.Cand?.Sector == null) return;
            Vector2Int? trackedFrom = capture.From != null ? capture.From.AxialCoords : plan.Cand.Sector.AxialCoords;
            var trackedTo = GetMovedShipFinalCoords(capture);
            var isMotherProgressMove = false;
            // Mother progress is checked only for plain moves with a plan move and a grid. The
            // enemy mother is the first Mother found among enemy positions, and null is passed
            // when there is none.
            if (!capture.IsAttack && plan.Move != null && match?.GridMap != null)
            {
                ILogicSector mother = null;
                var enemyPositions = faction == Faction.Red ? match.ShipPositionsBlue : match.ShipPositionsRed;
                if (enemyPositions != null)
                {
                    foreach (var sector in enemyPositions.Values)
                    {
                        if (sector != null && sector.ShipInSector == ShipType.Mother)
                        {
                            mother = sector;
                            break;
                        }
                    }
                }
                isMotherProgressMove = AgentHardRules.IsMotherProgressMove(plan.Cand.Sector, plan.Move, match.GridMap, mother);
            }
            // The tracker gets the origin, the final coordinates and whether IsPassiveQuietCommit
            // classes this commit as passive, judged from the attack, statistical, check,
            // survival, hanging and mother-progress inputs.
            var passiveDrift = AiTurnQuietStatisticalSoft.IsPassiveQuietCommit(
                capture.IsAttack,
                plan.HardRule.Rule == AgentHardRule.Statistical,
                isCheckResolution,
                plan.Cand.Agent != null && plan.Cand.Agent.IsSurvivalCritical,
                plan.Cand.IsOwnHangingPiece,
                isMotherProgressMove);
            tracker.Record(trackedFrom, trackedTo, passiveDrift);
        }

        private static void RecordMateStallAfterTurn(
            MateLineStallTracker stallTracker,
            bool skipHeavyLookaheadDetections,
            bool ownMateDetected,
            bool opponentMateDetected,
            MatchManager match,
            Faction faction,
            int escapesBefore,
            bool enemyMotherAliveBefore)
        {
            // Skipped with no tracker or no match, and when heavy detections were skipped, since
            // the mate flags then hold only defaults.
            if (stallTracker == null | skipHeavyLookaheadDetections || match == null) return;
            var enemyMotherAliveAfter = AgentHardRules.HasEnemyMother(match.GridMap, faction);
            var escapesAfter = AgentHardRules.CountLegalEnemyMotherEscapes(match.GridMap, faction);
            // A prison break is gained when the enemy mother disappeared this turn or lost legal
            // escapes: 3 escapes before and 2 after counts, while 3 and 3 does not.
            var prisonBreakGained = (enemyMotherAliveBefore && !enemyMotherAliveAfter)
                                 || escapesAfter < escapesBefore;
            stallTracker.RecordTurn(ownMateDetected, opponentMateDetected, prisonBreakGained);
        }

        /// <summary>
        /// Null only when the capture holds neither end, as in a default capture.
        /// </summary>
        private static Vector2Int? GetMovedShipFinalCoords(CommitCapture capture)
        {
            if (capture.To == null && capture.From == null)
                return null;
            // For attacks, the target coordinates count only when the attacker advanced into them;
            // otherwise the ship stayed at its origin.
            if (capture.IsAttack)
            {
                if (capture.Result.AttackerAdvanced && capture.To != null)
                    return capture.To.AxialCoords;
                return capture.From != null
                    ? capture.From.AxialCoords
                    : (Vector2Int?)null;
            }
            // For moves, the destination, falling back to the origin.
            return capture.To != null ? capture.To.AxialCoords : capture.From?.AxialCoords;
        }

        /// <summary>Delta mate-line da CommitCapture con la fazione che ha agito.</summary>
        private static MateLineMoveDelta BuildMateLineMoveDelta(CommitCapture capture, Faction actingFaction)
        {
            // A missing end becomes a null coordinate.
            var from = capture.From != null ? capture.From.AxialCoords : (Vector2Int?)null;
            var to = capture.To != null ? capture.To.AxialCoords : (Vector2Int?)null;
            var isAttack = capture.IsAttack;
            // Either formation flag counts as a formation move in the delta.
            var hasFormationMove = capture.UseFormationMelee || capture.UseFormationMove;
            // ShipType.None after the action means no type change was captured, so the starting
            // type is reported.
            var afterType = capture.ActorTypeAfter != ShipType.None
                ? capture.ActorTypeAfter
                : capture.ActorType;
            return new MateLineMoveDelta(from, to, capture.ActorType, actingFaction, isAttack, afterType, hasFormationMove);
        }

        /// <summary>
        /// Simulates each plan on a pooled grid and sorts the plans by evaluation gain over
        /// evalBefore, breaking ties by soft score.
        /// </summary>
        private static List<Plan> OrderPlansByEvalDelta(
            List<Plan> plans,
            IReadOnlyDictionary<Vector2Int, ILogicSector> grid,
            Faction faction,
            ShipLogicAgentParameters parameters,
            int evalBefore,
            BoardEvalContext context,
            AiGamePhase gamePhase)
        {
            var scored = new List<(Plan Plan, int Delta, int SoftScore)>(plans.Count);
            foreach (var p in plans)
            {
                int delta;
                // A plan with neither an attack nor a move keeps a null grid and gets
                // BlockedScore.
                Dictionary<Vector2Int, ILogicSector> simGrid = null;
                if (p.Attack != null)
                {
                    // When the simulated attack grid cannot be built, the plan is kept but scored
                    // BlockedScore, so it ranks low rather than disappearing.
                    if (!BoardPositionEvaluator.TryBuildGridAfterAttack(p.Cand.Sector, p.Attack, grid, p.FormationAttackBonus, out simGrid, out _))
                    {
                        scored.Add((p, BlockedScore, p.SoftScore));
                        continue;
                    }
                }
                else if (p.Move != null)
                {
                    if (!BoardPositionEvaluator.TryBuildGridAfterMove(p.Cand.Sector, p.Move, grid, out simGrid))
                    {
                        scored.Add((p, BlockedScore, p.SoftScore));
                        continue;
                    }
                }

                // Gain over the turn's starting evaluation: 340 after the move against 300 before
                // gives 40.
                delta = simGrid != null
                    ? BoardPositionEvaluator.Evaluate(simGrid, faction, parameters, context, gamePhase) - evalBefore
                    : BlockedScore;
                // The simulated grid goes back to the builder's pool right after evaluation; null
                // is passed for plans without a grid.
                SimulationGridBuilder.ReturnSimulationGrid(simGrid);
                scored.Add((p, delta, p.SoftScore));
            }
            // Higher delta first, with equal deltas falling back to higher soft score. Deltas 40,
            // 40 and -10, with soft scores 5 and 9 on the first two, order as the 9 plan, the 5
            // plan, then the -10 plan.
            scored.Sort((a, b) =>
            {
                var byEval = b.Delta.CompareTo(a.Delta);
                return byEval != 0 ? byEval : b.SoftScore.CompareTo(a.SoftScore);
            });
            var ordered = new List<Plan>(scored.Count);
            for (var i = 0; i < scored.Count; i++) ordered.Add(scored[i].Plan);
            return ordered;
        }

        /// <summary>
        /// Esito di un commit player-style: snapshot post-commit per telemetria, oscillazione e action log.
        /// </summary>
        private struct CommitCapture
        {
            /// <summary>
            /// Set for attacks and left false for moves; GetMovedShipFinalCoords, the oscillation
            /// record and the log body all branch on it.
            /// </summary>
            public bool IsAttack;
            /// <summary>
            /// The melee mode that was requested when the attack committed.
            /// </summary>
            public bool IsMeleeAttack;
            public MatchCommitResult Result;
            public ILogicSector From;
            /// <summary>
            /// The attack's target sector or the move's destination; From is the acting ship's
            /// starting sector.
            /// </summary>
            public ILogicSector To;
            // Diagnostica action log: tipo e valore interno di attore e bersaglio (attore prima/dopo su promozione).
            public ShipType ActorType;
            public ShipType ActorTypeAfter;
            public ShipType TargetType;
            public bool TargetWasExposed;
            public int? ActorInternalValue;
            public int? TargetInternalValue;
            /// <summary>
            /// True for moves committed by a survival-critical ship.
            /// </summary>
            public bool SurvivalEscape;
            /// <summary>
            /// Whether formation was actually active when the commit succeeded, after any retry
            /// without formation.
            /// </summary>
            public bool UseFormationMelee;
            public bool UseFormationMove;
        }

        /// <summary>
        /// Fixed order: a mother's prioritized formation move, then the attack in the preferred
        /// melee mode, then in the other mode, then the move. The first one that commits wins and
        /// fills capture.
        /// </summary>
        private static bool TryCommitPlan(
            MatchManager match,
            Plan plan,
            Faction actingFaction,
            SimulationMatchMetrics metrics,
            out CommitCapture capture)
        {
            capture = default;
            if (plan?.Cand?.Sector == null) return false;

            // Tried first only for a mother that prioritized its formation move; if it fails, the
            // ordinary order still runs.
            if (plan.MotherPrioritizeFormationMove && plan.Move != null
                && TryCommitMove(match, plan, actingFaction, metrics, out capture))
            {
                return true;
            }

            // Attacco prima, con entrambe le modalità melee; poi la mossa.
            if (plan.Attack != null)
            {
                if (TryCommitAttack(match, plan, plan.PreferMelee, actingFaction, metrics, out capture))
                    return true;
                // The other melee mode is retried before the attack is given up.
                if (TryCommitAttack(match, plan, !plan.PreferMelee, actingFaction, metrics, out capture))
                    return true;
            }
            return plan.Move != null && TryCommitMove(match, plan, actingFaction, metrics, out capture);
        }

        /// <summary>
        /// Pre-selezione della nave sorgente (clear + select), con attivazione opzionale della formazione.
        /// </summary>
        private static bool TrySelectSourceForCommit(
            MatchManager match,
            ILogicSector ship,
            bool useFormation,
            out bool formationActive)
        {
            // Selects the ship as a player would: clear, click it, and when formation is wanted
            // click it again with the formation flag, then read whether formation mode actually
            // turned on.
            formationActive = false;
            match.ClearSelection();
            // A rejected click means the ship cannot be selected, so nothing is committed.
            if (match.HandleSectorClick(ship, true, false, false).IsRejected)
                return false;
            if (useFormation)
            {
                // The second click's result is not checked; formationActive reflects the match's
                // state afterwards.
                match.HandleSectorClick(ship, true, false, true);
                formationActive = match.IsFormationModeActive;
            }
            return true;
        }

        /// <summary>
        /// Esegue l'attacco come un giocatore (select + click bersaglio), con ripiego senza formazione.
        /// </summary>
        private static bool TryCommitAttack(MatchManager match, Plan plan, bool preferMelee, Faction actingFaction, SimulationMatchMetrics metrics, out CommitCapture capture)
        {
            // Target and actor data are read before the click because the commit changes the
            // sectors.
            capture = default;
            match.ClearSelection();
            var actorType = plan.Cand.Sector.ShipInSector;
            var targetType = plan.Attack?.ShipInSector;
            var targetWasExposed = plan.Attack != null && plan.Attack.IsExposedToImmediateCounterattack;
            var actorInternalValue = SimulationActionLogFormatter.GetShipInternalValue(plan.Cand.Sector);
            var targetInternalValue = SimulationActionLogFormatter.GetShipInternalValue(plan.Attack);
            // Formation melee is requested only for the melee mode.
            var useFormationMelee = plan.UseFormationMelee && preferMelee;
            // The out replaces the request with whether formation actually turned on.
            if (!TrySelectSourceForCommit(match, plan.Cand.Sector, useFormationMelee, out useFormationMelee))
                return false;
            var commit = match.HandleSectorClick(plan.Attack, true, preferMelee, false);
            // A formation attack the match refuses is retried once with a fresh selection and no
            // formation, in the same melee mode.
            if (!commit.IsCommitted)
            {
                if (useFormationMelee)
                {
                    if (!TrySelectSourceForCommit(match, plan.Cand.Sector, false, out _))
                        return false;
                    commit = match.HandleSectorClick(plan.Attack, true, preferMelee, false);
                    useFormationMelee = false;
                }

                if (!commit.IsCommitted)
                {
                    // Selection is cleared on failure so the next attempt starts from scratch.
                    match.ClearSelection();
                    return false;
                }
            }
            // Read after the commit: if the target sector now holds an own-faction ship, its type
            // is taken; otherwise the origin's current type if it still holds a ship; otherwise
            // the type before the attack.
            var actorTypeAfter = actorType;
            if (plan.Attack != null && plan.Attack.ShipFaction == actingFaction)
                actorTypeAfter = plan.Attack.ShipInSector;
            else if (plan.Cand.Sector.ShipInSector != ShipType.None)
                actorTypeAfter = plan.Cand.Sector.ShipInSector;

            // Recorded as an attack, with formation melee as actually used.
            metrics?.RecordExecutedAction(
                actingFaction,
                true,
                useFormationMelee,
                false,
                false,
                actorType,
                actorTypeAfter,
                targetType,
                false,
                commit);
            capture = new CommitCapture
            {
                IsAttack = true,
                IsMeleeAttack = preferMelee,
                Result = commit,
                From = plan.Cand.Sector,
                To = plan.Attack,
                ActorType = actorType,
                ActorTypeAfter = actorTypeAfter,
                TargetType = targetType.GetValueOrDefault(),
                TargetWasExposed = targetWasExposed,
                ActorInternalValue = actorInternalValue,
                TargetInternalValue = targetInternalValue,
                SurvivalEscape = false,
                UseFormationMelee = useFormationMelee
            };
            return true;
        }

        /// <summary>
        /// Esegue la mossa come un giocatore (select + click destinazione), con ripiego senza formazione.
        /// </summary>
        private static bool TryCommitMove(MatchManager match, Plan plan, Faction actingFaction, SimulationMatchMetrics metrics, out CommitCapture capture)
        {
            // Same select-and-click flow as TryCommitAttack, but the destination click carries no
            // melee or formation flag.
            capture = default;
            match.ClearSelection();
            var actorType = plan.Cand.Sector.ShipInSector;
            var actorInternalValue = SimulationActionLogFormatter.GetShipInternalValue(plan.Cand.Sector);
            // Moves by survival-critical ships are logged as survival escapes.
            var useSurvivalEscape = plan.Cand.Agent != null && plan.Cand.Agent.IsSurvivalCritical;
            var useFormationMove = plan.UseFormationMove;
            if (!TrySelectSourceForCommit(match, plan.Cand.Sector, useFormationMove, out useFormationMove))
                return false;
            var commit = match.HandleSectorClick(plan.Move, true, false, false);
            if (!commit.IsCommitted)
            {
                // A formation move the match refuses is retried once without formation.
                if (useFormationMove)
                {
                    if (!TrySelectSourceForCommit(match, plan.Cand.Sector, false, out _))
                        return false;
                    commit = match.HandleSectorClick(plan.Move, true, false, false);
                    useFormationMove = false;
                }

                if (!commit.IsCommitted)
                {
                    match.ClearSelection();
                    return false;
                }
            }
            // If the destination now holds an own-faction ship its type is taken, which captures a
            // promotion made by the move; otherwise the origin's current ship, or the type before
            // the move.
            var actorTypeAfter = actorType;
            if (plan.Move != null && plan.Move.ShipFaction == actingFaction)
                actorTypeAfter = plan.Move.ShipInSector;
            else if (plan.Cand.Sector.ShipInSector != ShipType.None)
                actorTypeAfter = plan.Cand.Sector.ShipInSector;

            // Recorded as a move, with formation move as actually used and whether promotion
            // replaced an attack.
            metrics?.RecordExecutedAction(
                actingFaction,
                false,
                false,
                useFormationMove,
                plan.PromotionChosenOverAttack,
                actorType,
                actorTypeAfter,
                null,
                false,
                commit);
            capture = new CommitCapture
            {
                IsAttack = false,
                IsMeleeAttack = false,
                Result = commit,
                From = plan.Cand.Sector,
                To = plan.Move,
                ActorType = actorType,
                ActorTypeAfter = actorTypeAfter,
                TargetType = ShipType.None,
                TargetWasExposed = false,
                ActorInternalValue = actorInternalValue,
                TargetInternalValue = null,
                SurvivalEscape = useSurvivalEscape,
                UseFormationMove = useFormationMove
            };
            return true;
        }

        /// <summary>
        /// Emits up to two lines, the selection diagnostics and then the action line, and returns
        /// the action line.
        /// </summary>
        private static string EmitActionLogIfNeeded(
            HeadlessActionLogSession actionLog, MatchManager match, Plan plan, CommitCapture capture,
            Faction faction, int turnIndex, string hardRuleLabel,
            List<Candidate> selectionPool, IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemies, ShipLogicAgentParameters parameters)
        {
            // Without a session or an emitter nothing is logged and the returned line is empty.
            if (actionLog?.Emit == null || plan?.Cand == null) return string.Empty;
            var body = capture.IsAttack ? FormatAttackBody(capture) : FormatMoveBody(capture);
            var cand = plan.Cand;
            // The suffix carries the plan's scores and flags. Statistical scoring is flagged when
            // the rule is statistical, when it uses a statistical tie-break, or when it forced no
            // attack.
            var statsSuffix = new SimulationActionDecisionContext
            {
                CandidateScore = cand.Score,
                AlwaysInclude = cand.AlwaysInclude,
                IsSurvivalCritical = cand.Agent != null && cand.Agent.IsSurvivalCritical,
                CanCertainKillMother = plan.HardRule.Rule == AgentHardRule.CertainEnemyMotherKill,
                CanAttackEnemyMotherEscort = false,
                CanAttackEscapeBlockingEscort = cand.CanAttackEscapeBlockingEscort,
                EscortMinimaxForced = cand.EscortMinimaxForced,
                CanDefendOwnMother = cand.CanDefendOwnMother,
                BestAttackScore = plan.BestAttackScore,
                BestMoveScore = plan.BestMoveScore,
                FormationMoveNetScore = plan.FormationMoveNetScore,
                FormationAttackBonus = plan.FormationAttackBonus,
                WorthwhileAttackCount = plan.WorthwhileAttackCount,
                MoveAlternativeCount = cand.ValidMoves?.Count ?? 0,
                UseFormationMelee = capture.UseFormationMelee,
                UseFormationMove = capture.UseFormationMove,
                PromotionChosenOverAttack = plan.PromotionChosenOverAttack,
                PreferDecisiveMotherMelee = plan.PreferDecisiveMotherMelee,
                MustEscapeSurvivalLimit = capture.SurvivalEscape,
                MotherPrioritizeFormationMove = plan.MotherPrioritizeFormationMove,
                IsMotherCheckDefense = cand.IsMotherCheckDefense,
                IsMotherCheckCounterattack = cand.IsMotherCheckCounterattack,
                ExecutedAttack = capture.IsAttack,
                CanHuntExposedEnemy = cand.CanHuntExposedEnemy,
                IsOwnHangingPiece = cand.IsOwnHangingPiece,
                HardRuleLabel = hardRuleLabel ?? plan.HardRule.LogLabel,
                UsesStatisticalScoring = plan.HardRule.UsesStatisticalTieBreak || plan.HardRule.Rule == AgentHardRule.Statistical || plan.HardRule.ForcedAttack == null
            };
            // Endgame mother fields are filled from the plan's context, with the target type
            // passed only for attacks.
            AgentHardRules.FillEndgameMotherDecisionLog(
                ref statsSuffix,
                plan.EndgameMother,
                plan.HardRule.Rule,
                capture.IsAttack ? capture.TargetType : ShipType.None);
            // Board evaluation after the commit, using the middlegame phase when there is no
            // match.
            actionLog.ApplyPostCommitBoardEval(
                ref statsSuffix,
                match?.GridMap,
                match != null ? match.CurrentGamePhase : AiGamePhase.Middlegame);
            var label = FormatSelectionDiagLine(
                turnIndex,
                faction,
                hardRuleLabel ?? plan.HardRule.LogLabel,
                cand,
                selectionPool,
                gridMap ?? match?.GridMap,
                enemies,
                parameters,
                match);
            // The diagnostics line goes out first, then the action line.
            if (!string.IsNullOrEmpty(label))
                actionLog.Emit(label);
            // For example, "Turno 12: Red " followed by the formatted body and the stats suffix.
            var line = $"Turno {turnIndex}: {faction} {body}{statsSuffix.FormatSuffix()}";
            actionLog.Emit(line);
            return line;
        }

        /// <summary>
        /// Riga diagnostica della selezione: una fotografia per ogni nave del pool, con la scelta marcata.
        /// </summary>
        private static string FormatSelectionDiagLine(
            int turnIndex,
            Faction faction,
            string hardRuleLabel,
            Candidate chosen,
            List<Candidate> selectionPool,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemies,
            ShipLogicAgentParameters parameters,
            MatchManager match)
        {
            // Local helper that asks the match for the formation bonus and uses
            // FallbackFormationAttackBonus when the match or the sector is missing.
            int FormationBonus(ILogicSector sector) =>
                match != null && sector != null ? match.GetPotentialFormationAttackBonus(sector) : FallbackFormationAttackBonus;
            // Nothing is reported without a chosen ship.
            if (chosen?.Sector == null) return string.Empty;
            if (parameters == null) parameters = ShipLogicAgentParameters.Default;
            var all = new List<AiTurnSelectionDiagFormatter.ShipSnap>(selectionPool != null ? selectionPool.Count : 1);
            if (selectionPool != null && selectionPool.Count > 0)
            {
                for (var i = 0; i < selectionPool.Count; i++)
                {
                    var c = selectionPool[i];
                    if (c?.Sector == null) continue;
                    var poolHanging = c.IsOwnHangingPiece;
                    // Self-save is computed only for hanging ships.
                    var poolSave = poolHanging && AiTurnSelectionDiagFormatter.ComputeHangCanSelfSave(
                        c.Sector, c.ValidMoves, c.ValidAttacks, gridMap, enemies, parameters, FormationBonus(c.Sector));
                    // Matched by reference, or by same coordinates and ship type, so force-commit
                    // bridge candidates, which are new objects, still mark the right pool ship.
                    var poolIsChosen = ReferenceEquals(c, chosen)
                        || (c.Sector.AxialCoords == chosen.Sector.AxialCoords
                            && c.Sector.ShipInSector == chosen.Sector.ShipInSector);
                    all.Add(AiTurnSelectionDiagFormatter.BuildSnap(
                        c.Sector,
                        poolHanging,
                        poolSave,
                        c.Agent != null && c.Agent.IsSurvivalCritical,
                        c.CanHuntExposedEnemy,
                        c.CanDefendUndefendedHangingAlly,
                        c.Score,
                        poolIsChosen));
                }
            }
            else
            {
                // Without a pool the line holds only the chosen ship, marked as chosen.
                var chosenHanging = chosen.IsOwnHangingPiece;
                var chosenSave = chosenHanging && AiTurnSelectionDiagFormatter.ComputeHangCanSelfSave(
                    chosen.Sector, chosen.ValidMoves, chosen.ValidAttacks, gridMap, enemies, parameters, FormationBonus(chosen.Sector));
                all.Add(AiTurnSelectionDiagFormatter.BuildSnap(
                    chosen.Sector,
                    chosenHanging,
                    chosenSave,
                    chosen.Agent != null && chosen.Agent.IsSurvivalCritical,
                    chosen.CanHuntExposedEnemy,
                    chosen.CanDefendUndefendedHangingAlly,
                    chosen.Score,
                    true));
            }
            return AiTurnSelectionDiagFormatter.FormatLine(
                turnIndex,
                faction,
                hardRuleLabel,
                all);
        }

        /// <summary>Corpo della riga di log per un attacco committato.</summary>
        private static string FormatAttackBody(CommitCapture capture)
        {
            // The sector the acting ship stands on after the attack: the target when it advanced,
            // else the origin.
            var actedSector = capture.Result.AttackerAdvanced && capture.To != null ? capture.To : capture.From;
            // Exposure of the acting ship is not reported for a mother attacker or for an emptied
            // sector.
            var actedExposed = capture.ActorType != ShipType.Mother && actedSector != null
                && actedSector.ShipInSector != ShipType.None && actedSector.IsExposedToImmediateCounterattack;
            return SimulationActionLogFormatter.FormatAttack(
                capture.From, capture.To, capture.Result, capture.UseFormationMelee, capture.IsMeleeAttack,
                capture.ActorType, capture.TargetType, capture.TargetWasExposed, actedExposed,
                capture.ActorInternalValue, capture.TargetInternalValue);
        }

        /// <summary>Corpo della riga di log per una mossa committata.</summary>
        private static string FormatMoveBody(CommitCapture capture)
        {
            return SimulationActionLogFormatter.FormatMove(
                capture.From, capture.To, capture.Result, capture.UseFormationMove, capture.SurvivalEscape,
                capture.ActorType, capture.ActorInternalValue);
        }

        /// <summary>
        /// Prima destinazione legale che promuove il drone e non è suicida; null se nessuna.
        /// </summary>
        private static ILogicSector FindImmediatePromotionDestination(
            Candidate cand,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters)
        {
            // Scans legal moves in order and returns the first one that promotes a drone without
            // being a suicidal promotion destination, or null.
            if (cand?.Sector == null || cand.ValidMoves == null || gridMap == null) return null;
            var faction = cand.Sector.ShipFaction;
            for (int i = 0; i < cand.ValidMoves.Count; i++)
            {
                var dest = cand.ValidMoves[i];
                if (dest == null) continue;
                if (!PromotionRules.WouldPromoteDrone(dest, ShipType.Drone, faction, gridMap)) continue;
                if (SuicideMoveGuard.IsSuicidalDronePromotionDestination(cand.Sector, dest, gridMap, enemyPositions, parameters)) continue;
                return dest;
            }
            return null;
        }

        /// <summary>Candidati per nave alleata con mosse/attacchi legali e punteggio di selezione.</summary>
        private static List<Candidate> BuildCandidates(MatchManager match, Faction faction, IReadOnlyDictionary<Vector2Int, ILogicSector> allies, IReadOnlyDictionary<Vector2Int, ILogicSector> enemies, ShipLogicAgentParameters parameters, FactionSimulationWeights weights, MotherDefenseLines motherDefenseLines, bool fastCandidateBuild, Vector2Int? lastMovedShipCoords, RepeatShipMoveTracker repeatShipTracker, ResolvePhaseContext resolvePhaseContext = default)
        {
            // Builds at most one Candidate per own sector holding a ship of the acting faction
            // with a legal move or attack. Score is a base attack or move score plus the bonuses
            // computed below.
            var list = new List<Candidate>();
            if (allies == null) return list;
            foreach (var ship in allies.Values)
            {
                // Empty sectors and ships of the other faction are skipped.
                if (ship == null || ship.ShipInSector == ShipType.None || ship.ShipFaction != faction) continue;

                var mustMove = match.MustMoveThisTurnOrBeDestroyed(ship);
                var motherCheck = match.IsMotherCheckActive;
                var formationBonus = match.GetPotentialFormationAttackBonus(ship);
                // The agent is built with the current board, the must-move and mother-check state
                // and the ship's formation bonus. Its reachable and attackable sectors become the
                // legal action lists, empty when null.
                var agent = new ShipLogicAgent(
                    ship,
                    match.GridMap,
                    match.ShipPositionsRed,
                    match.ShipPositionsBlue,
                    match.CelestialBodyPositions,
                    parameters,
                    mustMove,
                    motherCheck,
                    match.MotherCheck,
                    formationBonus,
                    true);
                var validMoves = agent.ReachableSectors ?? new List<ILogicSector>();
                var validAttacks = agent.AttackableSectors ?? new List<ILogicSector>();

                // A drone's moves pass through FilterUnlessOnlyLegal; if it returns a different
                // collection, that collection replaces the list, copied into a List when needed.
                if (ship.ShipInSector == ShipType.Drone && validMoves.Count > 0)
                {
                    var filteredDroneMoves = HazardDestinationGuard.FilterUnlessOnlyLegal(ship, validMoves, parameters);
                    if (!ReferenceEquals(filteredDroneMoves, validMoves))
                        validMoves = filteredDroneMoves as List<ILogicSector> ?? new List<ILogicSector>(filteredDroneMoves);
                }
                // Ships with no legal action after filtering never become candidates.
                if (validMoves.Count == 0 && validAttacks.Count == 0) continue;

                var hasAttacks = validAttacks.Count > 0;
                var worthwhileAttackList = new List<ILogicSector>();
                var hasCurrentlyWorthwhileAttack = false;
                // Worthwhile attacks are kept in order, and any one of them makes the base score
                // the attack score.
                if (hasAttacks)
                {
                    for (var i = 0; i < validAttacks.Count; i++)
                    {
                        if (ShipLogicAgent.IsAttackWorthwhile(ship, validAttacks[i], match.GridMap, formationBonus, parameters, enemies))
                        {
                            hasCurrentlyWorthwhileAttack = true;
                            worthwhileAttackList.Add(validAttacks[i]);
                        }
                    }
                }

                ShipMoveThreatContext moveThreatContext = null;
                AllyExposureAfterMoveGuard.BeforeCache moveAllyExposureBefore = null;
                // Contexts are built only for ships that can move, and are reused later by move
                // scoring and by the force commit.
                if (validMoves.Count > 0)
                {
                    moveThreatContext = ShipMoveThreatContext.Create(
                        ship,
                        match.GridMap,
                        enemies);
                    moveAllyExposureBefore = AllyExposureAfterMoveGuard.BeforeCache.Create(
                        faction,
                        allies,
                        match.GridMap,
                        enemies,
                        parameters);
                }

                // Mothers are never flagged as hanging pieces here.
                var threatenedByCurrentPositionForCandidate = ship.ShipInSector != ShipType.Mother
                    && AgentHardRules.IsOwnPieceUnderCaptureThreat(ship, match.GridMap, enemies, parameters);
                var repeatShipStreak = 0;
                // The repeat streak applies only to quiet ships: not forced to move, not under
                // mother check, with no worthwhile attack and not hanging.
                if (!mustMove && !motherCheck && !hasCurrentlyWorthwhileAttack && !threatenedByCurrentPositionForCandidate)
                    repeatShipStreak = repeatShipTracker?.GetStreak(ship.AxialCoords) ?? (lastMovedShipCoords.HasValue && lastMovedShipCoords.Value == ship.AxialCoords ? 1 : 0);

                var inOpeningPhase = resolvePhaseContext.InOpeningPhase;
                var baseScore = hasCurrentlyWorthwhileAttack
                    ? weights.ComputeAttackScore(agent, false, false)
                    : weights.ComputeMoveScore(agent, repeatShipStreak, inOpeningPhase);

                var canAttackEnemyMother = false;
                // Looks for a certain kill on the enemy mother and stops at the first one.
                for (var i = 0; i < validAttacks.Count && !canAttackEnemyMother; i++)
                {
                    var attack = validAttacks[i];
                    canAttackEnemyMother = attack != null
                        && attack.ShipInSector == ShipType.Mother
                        && ShipLogicAgent.IsCertainKillTarget(ship, attack, match.GridMap, formationBonus);
                }

                // Failing that, any worthwhile attack on a mother also counts.
                var canAttackEnemyMotherExplicit = canAttackEnemyMother;
                if (!canAttackEnemyMotherExplicit)
                {
                    for (var i = 0; i < validAttacks.Count; i++)
                    {
                        var attack = validAttacks[i];
                        if (attack == null || attack.ShipInSector != ShipType.Mother) continue;
                        if (ShipLogicAgent.IsAttackWorthwhile(ship, attack, match.GridMap, formationBonus, parameters, enemies))
                        {
                            canAttackEnemyMotherExplicit = true;
                            break;
                        }
                    }
                }

                // Each later tactical flag is checked only when the stronger ones above are false,
                // so a ship with a mother attack never also reports an escort attack, a mother
                // setup or an own-mother defense.
                var canAttackEnemyMotherEscort = !canAttackEnemyMotherExplicit
                    && ShipLogicAgent.CanAttackEnemyMotherEscort(ship, validAttacks, match.GridMap, formationBonus, parameters, enemies);
                var canAttackEscapeBlockingEscort = AgentHardRules.IsLoneMotherConversionHunter(ship.ShipInSector)
                    && AgentHardRules.IsLoneEnemyMotherConversion(match.GridMap, ship.ShipFaction)
                    && AgentHardRules.CanAttackEscapeBlockingEscort(ship, validAttacks, match.GridMap, parameters, formationBonus);

                var canSetupMotherAttack = !canAttackEnemyMotherExplicit && !canAttackEnemyMotherEscort
                    && ShipLogicAgent.HasMoveEnablingMotherAttack(ship, validMoves, match.GridMap, parameters, formationBonus, enemies);
                // Fast building skips both own-mother defense checks; the line check runs only
                // when the hard capture check failed.
                var canDefendOwnMother = !canAttackEnemyMotherExplicit && !canAttackEnemyMotherEscort && !fastCandidateBuild
                    && AgentHardRules.HasHardMotherDefenseCapture(ship, validAttacks, match.GridMap, enemies, parameters, formationBonus);
                var canDefendOwnMotherLine = !canAttackEnemyMotherExplicit && !canAttackEnemyMotherEscort && !fastCandidateBuild
                    && !canDefendOwnMother
                    && ShipLogicAgent.CanDefendThreatenedOwnMother(
                        ship,
                        validMoves,
                        validAttacks,
                        match.GridMap,
                        parameters,
                        formationBonus,
                        enemies);
                var canDefendOwnMotherMerged = canDefendOwnMother || canDefendOwnMotherLine;

                var canHuntExposedEnemy = false;
                var huntKillValue = 0;
                // The hunt value is the highest internal value among free captures, and the flag
                // is set only when that value is positive.
                if (!canAttackEnemyMotherExplicit && !canAttackEnemyMotherEscort && !canDefendOwnMother
                    && ShipLogicAgent.CanHuntExposedEnemy(ship, validAttacks, match.GridMap, formationBonus, parameters, enemies))
                {
                    for (var i = 0; i < validAttacks.Count; i++)
                    {
                        var target = validAttacks[i];
                        if (ShipLogicAgent.IsFreeCaptureTarget(ship, target, match.GridMap, formationBonus, parameters, enemies))
                        {
                            // A target without ship data counts as 0.
                            int v = target != null && target.GetShipData(out var sd) ? sd.internalValue : 0;
                            if (v > huntKillValue) huntKillValue = v;
                        }
                    }
                    canHuntExposedEnemy = huntKillValue > 0;
                }

                // Only one of these bonuses applies. A mother attack gets twice the priority bonus
                // (a bonus of 500 adds 1000), an escort attack or a mother-defense capture gets it
                // once, and a hanging ship with an acceptable self-save gets the hunt bonus plus
                // its own internal value times the penalty weight.
                if (canAttackEnemyMotherExplicit)
                {
                    baseScore += parameters.AttackMotherPriorityBonus * 2;
                }
                else if (canAttackEnemyMotherEscort)
                {
                    baseScore += parameters.AttackMotherPriorityBonus;
                }
                else if (canDefendOwnMother)
                {
                    baseScore += parameters.AttackMotherPriorityBonus;
                }
                else if (threatenedByCurrentPositionForCandidate
                    && AgentHardRules.HasAcceptableHangingSelfSave(
                        ship, validMoves, validAttacks, match.GridMap, enemies, parameters, 0))
                {
                    var selfInternal = ship.GetShipData(out var selfSd) ? selfSd.internalValue : 0;
                    baseScore += parameters.ExposedHuntSelectionBonus + selfInternal * parameters.InternalValuePenalty;
                }
                // Added on top of the chain: with a hunt bonus of 200, a value of 3 and a weight
                // of 10 it adds 200 + 30 + 1 = 231.
                if (canHuntExposedEnemy)
                {
                    baseScore += parameters.ExposedHuntSelectionBonus + huntKillValue * parameters.InternalValuePenalty + 1;
                }

                // Only non-hanging ships can defend a hanging ally, and the bonus uses the most
                // valuable such ally.
                var canDefendUndefendedHangingAlly = !threatenedByCurrentPositionForCandidate
                    && AgentHardRules.CanDefendUndefendedProtectableHanging(ship, validMoves, match.GridMap, enemies, parameters);
                if (canDefendUndefendedHangingAlly)
                {
                    var allyInternal = AgentHardRules.MaxUndefendedProtectableHangingBaseInternalValue(
                        ship, match.GridMap, enemies, parameters);
                    baseScore += parameters.ExposedHuntSelectionBonus + allyInternal * parameters.InternalValuePenalty;
                }

                // The defense-line hint uses a merge bonus of at least 1, and only a positive line
                // value is added to the score.
                var motherProtectMergeBonus = Mathf.Max(1, parameters.AttackMotherPriorityBonus);
                var lineValue = 0;
                if (motherDefenseLines.HasLines)
                    motherDefenseLines.GetPoolHints(ship, motherProtectMergeBonus, out _, out lineValue);
                if (lineValue > 0)
                    baseScore += lineValue;

                // Under mother check, only ships the check allows count as defense candidates; a
                // mother among them with an attack is also a counterattack candidate.
                var isMotherCheckDefenseCandidate = motherCheck && match.IsSectorAllowedUnderMotherCheck(ship);
                var isMotherCheckCounterattackCandidate = isMotherCheckDefenseCandidate
                                                       && ship.ShipInSector == ShipType.Mother
                                                       && validAttacks.Count > 0;

                // Promotion data is computed only for drones; for other ships the distance stays
                // int.MaxValue and the near-limit 0.
                var canPromoteThisTurnCandidate = ship.ShipInSector == ShipType.Drone
                    && ShipLogicAgent.HasReachableSafePromotionMove(ship, validMoves, match.GridMap, enemies, parameters);
                var isDroneNearPromotionCandidate = false;
                var hasSafeDroneAdvanceCandidate = false;
                var droneDistToPromo = int.MaxValue;
                var nearMax = 0;
                if (ship.ShipInSector == ShipType.Drone)
                {
                    droneDistToPromo = PromotionRules.GetPromotionDistance(ship.AxialCoords, faction, match.GridMap);
                    nearMax = AgentHardRules.GetDroneNearPromotionMaxDistance(match.GridMap, faction, parameters);
                    // Near promotion needs permission to approach, a known distance and a distance
                    // within the limit: a distance of 2 with a limit of 3 qualifies.
                    isDroneNearPromotionCandidate = AgentHardRules.MayApproachDronePromotionPush(ship, match.GridMap)
                        && droneDistToPromo != int.MaxValue
                        && droneDistToPromo <= nearMax;
                    hasSafeDroneAdvanceCandidate = AgentHardRules.HasSafeDroneAdvance(
                        ship,
                        validMoves,
                        match.GridMap,
                        enemies,
                        parameters,
                        resolvePhaseContext.HunterHasMotherPressure);
                }
                // The assembling-drone boost is added for every ship, with the drone inputs at
                // their defaults for non-drones.
                baseScore += AgentHardRules.GetAssemblingDronePromotionSelectionBoost(
                    isDroneNearPromotionCandidate,
                    hasSafeDroneAdvanceCandidate,
                    droneDistToPromo,
                    nearMax,
                    resolvePhaseContext.EnemyMotherAlive,
                    parameters,
                    resolvePhaseContext.HunterHasMotherPressure);

                // The candidate's CanDefendOwnMother is this merged flag, covering capture
                // defense, line defense and mother-check defense.
                var isMotherCriticalCandidate = canDefendOwnMotherMerged || isMotherCheckDefenseCandidate;
                var alwaysInclude = AiTurnPoolPredicate.ShouldAlwaysIncludeInPool(
                    hasCurrentlyWorthwhileAttack, mustMove, canAttackEnemyMotherExplicit, canAttackEnemyMotherEscort,
                    canSetupMotherAttack,
                    isMotherCriticalCandidate, threatenedByCurrentPositionForCandidate, canHuntExposedEnemy,
                    canPromoteThisTurnCandidate, isDroneNearPromotionCandidate, isMotherCheckDefenseCandidate,
                    hasSafeDroneAdvanceCandidate, canDefendUndefendedHangingAlly);

                list.Add(new Candidate
                {
                    Sector = ship,
                    Agent = agent,
                    ValidMoves = validMoves,
                    ValidAttacks = validAttacks,
                    WorthwhileAttacks = worthwhileAttackList,
                    ThreatContext = moveThreatContext,
                    AllyExposureBefore = moveAllyExposureBefore,
                    Score = baseScore,
                    AlwaysInclude = alwaysInclude,
                    CanAttackEnemyMother = canAttackEnemyMotherExplicit,
                    CanAttackEnemyMotherEscort = canAttackEnemyMotherEscort,
                    CanAttackEscapeBlockingEscort = canAttackEscapeBlockingEscort,
                    CanSetupMotherAttack = canSetupMotherAttack,
                    CanDefendOwnMother = isMotherCriticalCandidate,
                    IsMotherCheckDefense = isMotherCheckDefenseCandidate,
                    IsMotherCheckCounterattack = isMotherCheckCounterattackCandidate,
                    IsOwnHangingPiece = threatenedByCurrentPositionForCandidate,
                    CanHuntExposedEnemy = canHuntExposedEnemy,
                    CanPromoteThisTurn = canPromoteThisTurnCandidate,
                    IsDroneNearPromotion = isDroneNearPromotionCandidate,
                    HasSafeDroneAdvance = hasSafeDroneAdvanceCandidate,
                    CanDefendUndefendedHangingAlly = canDefendUndefendedHangingAlly
                });
            }
            return list;
        }

        // Punteggio soft di una destinazione, con cache per (FromCoords, ToCoords).
        private static int GetOrComputeMoveSoftScore(TurnSoftScoreCache softScoreCache, FactionSimulationWeights weights, ILogicSector shipSector, ILogicSector dest, IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, IReadOnlyDictionary<Vector2Int, ILogicSector> enemies, AiGamePhase gamePhase, ShipMoveThreatContext threatContext, AllyExposureAfterMoveGuard.BeforeCache allyExposureBefore, IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions, bool? inOpeningPhase = null, MoveSoftEvalTimings softTimings = null, bool applyTwoTurnLookahead = true, bool storeInCache = true)
        {
            // Scores a single destination, returning int.MinValue when an input is missing.
            if (shipSector == null || dest == null || weights == null) return int.MinValue;
            var from = shipSector.AxialCoords;
            var to = dest.AxialCoords;
            // The cache is read only when storing is allowed, so a lazy single-turn scan never
            // returns a stored lookahead score.
            if (storeInCache && softScoreCache != null && softScoreCache.TryGet(from, to, out var cached))
                return cached;
            var computed = weights.ComputeMoveDestinationScore(shipSector, dest, gridMap, enemies, gamePhase,
                threatContext, softTimings, allyExposureBefore, ownPositions, inOpeningPhase, applyTwoTurnLookahead);
            if (storeInCache) softScoreCache?.Store(from, to, computed);
            return computed;
        }

        /// <summary>
        /// Porta in testa al pool la nave del primo passo della linea di scorta che blocca la fuga:
        /// forzata → priorità assoluta; solo progresso → flag.
        /// </summary>
        private static void ApplyEscortDetectBoost(List<Candidate> candidates, in EscortDetectResult escortDetect)
        {
            // Only the ship at the detection's first-step coordinates is touched, and only when
            // such a step exists.
            if (candidates == null || candidates.Count == 0) return;
            if (escortDetect.Level == EscortDetectLevel.None || !escortDetect.FirstStep.HasValue) return;

            var actorCoords = escortDetect.FirstStep.ActorCoords;
            const int FullCycle = 100_000;
            const int Half = FullCycle / 2;

            for (var i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                if (c.Sector == null || c.Sector.AxialCoords != actorCoords) continue;
                if (escortDetect.IsForced)
                {
                    // Keeps the remainder modulo 100000, recentred around zero, as the local score
                    // passed to Compose: 250300 gives 50300, which becomes -49700, and -70000
                    // becomes 30000.
                    var localScore = c.Score % FullCycle;
                    if (localScore > Half - 1) localScore -= FullCycle;
                    else if (localScore < -Half + 1) localScore += FullCycle;
                    // A forced escort puts the ship in an absolute priority tier, always includes
                    // it in the pool and flags it for the log.
                    c.Score = AgentPriorityTiers.Compose(AgentAbsolutePriority.EscapeBlockingEscortAttack, localScore);
                    c.AlwaysInclude = true;
                    c.EscortMinimaxForced = true;
                }
                else if (escortDetect.HasProgress)
                {
                    c.EscortMinimaxProgress = true;
                }
                candidates[i] = c;
                // Stops at the first matching ship; the reassignment writes back the same
                // reference.
                return;
            }
        }

        /// <summary>
        /// Mutable per-ship record built by BuildCandidates; ApplyEscortDetectBoost may change
        /// Score and the escort flags after building.
        /// </summary>
        private sealed class Candidate
        {
            public ILogicSector Sector;
            public ShipLogicAgent Agent;
            /// <summary>
            /// Legal destinations, after the hazard filter for drones.
            /// </summary>
            public List<ILogicSector> ValidMoves;
            public List<ILogicSector> ValidAttacks;
            /// <summary>
            /// The subset of ValidAttacks that passed the worthwhile test, never null when built by
            /// BuildCandidates.
            /// </summary>
            public List<ILogicSector> WorthwhileAttacks;
            public ShipMoveThreatContext ThreatContext;
            public AllyExposureAfterMoveGuard.BeforeCache AllyExposureBefore;
            /// <summary>
            /// Selection score: the base attack or move score plus tactical bonuses, or an absolute
            /// tier for a forced escort.
            /// </summary>
            public int Score;
            public bool AlwaysInclude;
            public bool CanAttackEnemyMother;
            public bool CanAttackEnemyMotherEscort;
            public bool CanAttackEscapeBlockingEscort;
            public bool EscortMinimaxForced;
            public bool EscortMinimaxProgress;
            public bool CanSetupMotherAttack;
            /// <summary>
            /// Merged flag covering a mother-defense capture, a defense line or a mother-check
            /// defense.
            /// </summary>
            public bool CanDefendOwnMother;
            public bool IsMotherCheckDefense;
            public bool IsMotherCheckCounterattack;
            public bool IsOwnHangingPiece;
            public bool CanHuntExposedEnemy;
            public bool CanPromoteThisTurn;
            public bool IsDroneNearPromotion;
            public bool HasSafeDroneAdvance;
            public bool CanDefendUndefendedHangingAlly;
        }

        /// <summary>
        /// The chosen action set for one ship. TryCommitPlan reads Attack, Move, PreferMelee and
        /// the formation flags; the remaining fields feed ranking and logging.
        /// </summary>
        private sealed class Plan
        {
            public Candidate Cand;
            public ILogicSector Attack;
            public ILogicSector Move;
            public bool PreferMelee;
            /// <summary>
            /// Candidate score plus the attack, move and formation-move scores that exist, after
            /// the quiet adjustment; it picks the top plans in TakeTopSoftPlans and breaks eval
            /// ties.
            /// </summary>
            public int SoftScore;
            public AgentHardRuleDecision HardRule;
            public int FormationAttackBonus;
            public bool PromotionChosenOverAttack;
            public int? BestAttackScore;
            public int? BestMoveScore;
            public int WorthwhileAttackCount;
            public bool PreferDecisiveMotherMelee;
            public EndgameMotherLogContext? EndgameMother;
            public bool UseFormationMelee;
            public bool UseFormationMove;
            public int FormationMoveNetScore;
            public bool MotherPrioritizeFormationMove;
        }
    }
}
