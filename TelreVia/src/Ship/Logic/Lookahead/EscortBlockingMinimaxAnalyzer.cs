/*
 * Runs a small alpha-beta minimax over cloned simulation grids to judge whether the acting faction
 * can remove the enemy ships that AgentHardRules reports as blocking the enemy mother. Analyze
 * finds the enemy mother and those blockers, records their coordinates once, clones the grid and
 * searches at most two plies. The maximizing side uses the acting faction's hunter-type ships near
 * a blocker; the minimizing side uses the enemy mother, the blockers and ships close to the
 * mother. Each ply builds prioritized attacks and moves, applies each to a fresh simulated grid,
 * hands the turn over and recurses, and leaves are scored by EvaluatePosition. One EscortState
 * object carries the budgets, node count, current path and best root line through the whole
 * search, and ToDetectResult then maps the outcome to a None, Progress or Forced decision.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Policy;
using TelreVia.Ship.Logic.Scoring;
using UnityEngine;

namespace TelreVia.Ship.Logic.Lookahead
{
    /// <summary>
    /// In-search decision: can the acting side delete enemy ships currently blocking a remote mother line?
    /// </summary>
    public readonly struct EscortDetectResult
    {
        /// <summary>
        /// Pairs a detection level with the search evaluation and the first step to play; the
        /// factories below leave that step at its default value.
        /// </summary>
        public EscortDetectResult(EscortDetectLevel level, int evaluation, MateLineFirstStep firstStep)
        {
            Level = level;
            Evaluation = evaluation;
            FirstStep = firstStep;
        }

        public EscortDetectLevel Level { get; }
        public int Evaluation { get; }
        public MateLineFirstStep FirstStep { get; }
        public bool IsForced => Level == EscortDetectLevel.Forced;
        /// <summary>
        /// Compares by the enum's underlying order, so it is true for Progress and for any level
        /// declared after it.
        /// </summary>
        public bool HasProgress => Level >= EscortDetectLevel.Progress;

        /// <summary>
        /// Reports a forced result with the full removal score of 900 by default and no first step,
        /// whereas ToDetectResult builds Forced with the searched evaluation and a real first step.
        /// </summary>
        public static EscortDetectResult Forced(int evaluation = EscortBlockingMinimaxAnalyzer.ScoreEscortRemoved)
        {
            return new EscortDetectResult(
                EscortDetectLevel.Forced,
                evaluation,
                default(MateLineFirstStep));
        }

        public static EscortDetectResult Progress(int evaluation)
        {
            return new EscortDetectResult(
                EscortDetectLevel.Progress,
                evaluation,
                default(MateLineFirstStep));
        }

        /// <summary>
        /// Shared value for "nothing found": level None, evaluation 0 and a default first step.
        /// </summary>
        public static EscortDetectResult None { get; } = new EscortDetectResult(
            EscortDetectLevel.None,
            0,
            default(MateLineFirstStep));
    }

    /// <summary>
    /// Raw outcome of Analyze. DepthReached reports the clamped depth limit, not how deep the
    /// search actually got before any budget stop. HasCertainEscortCaptureInPv reflects only the
    /// first step of the best line.
    /// </summary>
    public readonly struct EscortMinimaxResult
    {
        public bool HasCertainEscortCaptureInPv { get; }
        public int Evaluation { get; }
        public int DepthReached { get; }
        public int NodesVisited { get; }
        public bool StoppedByBudget { get; }
        /// <summary>
        /// Holds an empty array when Analyze exits early and null when the search ran but never
        /// recorded a root line.
        /// </summary>
        public IReadOnlyList<ExchangeLineStep> BestLine { get; }

        public EscortMinimaxResult(
            bool hasCertainEscortCaptureInPv,
            int evaluation,
            int depthReached,
            int nodesVisited,
            bool stoppedByBudget,
            IReadOnlyList<ExchangeLineStep> bestLine)
        {
            HasCertainEscortCaptureInPv = hasCertainEscortCaptureInPv;
            Evaluation = evaluation;
            DepthReached = depthReached;
            NodesVisited = nodesVisited;
            StoppedByBudget = stoppedByBudget;
            BestLine = bestLine;
        }
    }

    /// <summary>
    /// Answers one narrow question inside the ship logic: can the acting side strip the enemy
    /// mother of its blocking escorts within one or two plies, under node, time and branching
    /// budgets?
    /// </summary>
    public static class EscortBlockingMinimaxAnalyzer
    {
        /// <summary>
        /// ToDetectResult reports Progress only when the evaluation reaches this value and a first
        /// step exists.
        /// </summary>
        public const int ProgressEvalThreshold = 200;
        /// <summary>
        /// Score for a position with no blockers left. Inside the search it is reduced by 10 for
        /// each ply already played, so with RootDepth 2 a clearing root attack scores 900 and a
        /// clear found one ply later scores 890, which makes quicker clears win.
        /// </summary>
        public const int ScoreEscortRemoved = 900;
        /// <summary>
        /// Acting-side hunters farther than this many hexes from the nearest live blocker are not
        /// used as candidates.
        /// </summary>
        public const int MaxHexFromEscort = 4;

        /// <summary>
        /// Search bounds. EvaluatePosition clamps to the range -500 to 900, so these sentinels sit
        /// outside any real leaf score and mark "no child evaluated".
        /// </summary>
        private const int ScoreNegInf = -10000;
        private const int ScorePosInf = 10000;

        /// <summary>
        /// Entry point. It returns an all-zero result with an empty line when the grid is null, the
        /// faction is None, the enemy has no mother or no blocking escorts exist. Otherwise it
        /// searches a clone and reports the root evaluation, node count, budget stop and best first
        /// action.
        /// </summary>
        public static EscortMinimaxResult Analyze(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction actingFaction,
            ShipLogicAgentParameters parameters = null,
            int maxDepth = 2,
            int maxNodes = 400,
            int maxMs = 15,
            int maxCandidates = 4,
            int maxActionsPerNode = 8)
        {
            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            // Depth is limited to one or two plies, so a request for 5 still searches 2. The other
            // limits are raised to at least 1 so the search can expand something.
            maxDepth = Mathf.Clamp(maxDepth, 1, 2);
            maxNodes = Mathf.Max(1, maxNodes);
            maxCandidates = Mathf.Max(1, maxCandidates);
            maxActionsPerNode = Mathf.Max(1, maxActionsPerNode);

            if (gridMap == null || actingFaction == Faction.None)
            {
                return new EscortMinimaxResult(false, 0, 0, 0, false, Array.Empty<ExchangeLineStep>());
            }

            Faction enemyFaction = SimulationGridBuilder.OppositeFaction(actingFaction);
            ILogicSector enemyMother = FindMother(gridMap, enemyFaction);
            if (enemyMother == null)
            {
                return new EscortMinimaxResult(false, 0, 0, 0, false, Array.Empty<ExchangeLineStep>());
            }

            Dictionary<Vector2Int, ILogicSector> enemyPositions =
                SimulationGridBuilder.BuildFactionPositions(gridMap, enemyFaction);
            List<ILogicSector> blockingEscorts =
                AgentHardRules.CollectBlockingMotherEscorts(enemyMother, gridMap, enemyPositions);
            if (blockingEscorts == null || blockingEscorts.Count == 0)
            {
                return new EscortMinimaxResult(false, 0, 0, 0, false, Array.Empty<ExchangeLineStep>());
            }

            // A deadline of 0 means no time limit. For example, maxMs 15 with a stopwatch
            // frequency of 10,000,000 sets the deadline 150,000 ticks ahead.
            long deadlineTs = 0L;
            if (maxMs > 0)
            {
                deadlineTs = Stopwatch.GetTimestamp() + (long)(maxMs * (double)Stopwatch.Frequency / 1000.0);
            }

            EscortState state = new EscortState
            {
                MaxNodes = maxNodes,
                DeadlineTimestamp = deadlineTs,
                MaxCandidates = maxCandidates,
                MaxActionsPerNode = maxActionsPerNode,
                RootDepth = maxDepth,
                ActingFaction = actingFaction,
                EnemyFaction = enemyFaction,
                EnemyMotherCoords = enemyMother.AxialCoords,
                Parameters = parameters,
                MoveFilterMode = LegalMoveFilterMode.RawGeometry
            };

            // Null entries are skipped. Coordinates are taken only once here, so every later check
            // looks at whatever ship stands on those cells in each simulated grid.
            for (int i = 0; i < blockingEscorts.Count; i++)
            {
                if (blockingEscorts[i] != null)
                {
                    state.BlockingEscortCoords.Add(blockingEscorts[i].AxialCoords);
                }
            }

            // The search works on a clone so the caller's map is never changed; the clone is
            // handed back to SimulationGridBuilder once the search ends.
            Dictionary<Vector2Int, ILogicSector> rootGrid =
                SimulationGridBuilder.CloneGridMapForSimulation(gridMap);

            // The root is a maximizing node, so the acting faction makes the first move.
            int evaluation = Minimax(
                rootGrid,
                maxDepth,
                ScoreNegInf,
                ScorePosInf,
                true,
                state);

            SimulationGridBuilder.ReturnSimulationGrid(rootGrid);

            // Copies the list so the result does not share EscortState's buffer. It is null when
            // no root child ever improved on the sentinel, for example when every child grid was
            // null.
            List<ExchangeLineStep> bestLine = state.BestLine.Count > 0
                ? new List<ExchangeLineStep>(state.BestLine)
                : null;

            // The certainty flag comes only from the first step of the best line, and a sentinel
            // evaluation is reported as 0.
            return new EscortMinimaxResult(
                state.BestCertainFlags.Count > 0 && state.BestCertainFlags[0],
                evaluation == ScoreNegInf ? 0 : evaluation,
                maxDepth,
                state.NodesVisited,
                state.StoppedByBudget,
                bestLine);
        }

        /// <summary>
        /// Forced needs a certain blocker kill as the first step, and that step must be an attack.
        /// Progress needs an evaluation of at least 200 and any first step. For example, evaluation
        /// 240 with a first move gives Progress, while evaluation 150 without a certain kill gives
        /// None.
        /// </summary>
        public static EscortDetectResult ToDetectResult(in EscortMinimaxResult result)
        {
            MateLineFirstStep firstStep = default;
            if (result.BestLine != null && result.BestLine.Count > 0)
            {
                firstStep = MateLineFirstStep.FromExchangeStep(result.BestLine[0]);
            }

            if (result.HasCertainEscortCaptureInPv && firstStep.HasValue && firstStep.IsAttack)
            {
                return new EscortDetectResult(EscortDetectLevel.Forced, result.Evaluation, firstStep);
            }

            if (result.Evaluation >= ProgressEvalThreshold && firstStep.HasValue)
            {
                return new EscortDetectResult(EscortDetectLevel.Progress, result.Evaluation, firstStep);
            }

            return EscortDetectResult.None;
        }

        /// <summary>
        /// Checks the node cap first and then the deadline. Either one sets the sticky
        /// StoppedByBudget flag, which Analyze reports even if the root value was still completed.
        /// </summary>
        private static bool IsBudgetExhausted(EscortState state)
        {
            if (state.NodesVisited >= state.MaxNodes)
            {
                state.StoppedByBudget = true;
                return true;
            }

            if (state.DeadlineTimestamp > 0L &&
                Stopwatch.GetTimestamp() >= state.DeadlineTimestamp)
            {
                state.StoppedByBudget = true;
                return true;
            }

            return false;
        }

        private static int Minimax(
            Dictionary<Vector2Int, ILogicSector> grid,
            int depth,
            int alpha,
            int beta,
            bool isMaximizing,
            EscortState state)
        {
            // With the budget spent, the node returns a static evaluation and is not counted, so
            // NodesVisited never goes past MaxNodes through this path.
            if (IsBudgetExhausted(state))
            {
                return EvaluatePosition(grid, state);
            }

            state.NodesVisited++;

            // Blockers are already gone at this node, so it scores as a clear, reduced by 10 per
            // ply used since the root.
            if (CountRemainingBlocking(grid, state) == 0)
            {
                return ScoreEscortRemoved - (state.RootDepth - depth) * 10;
            }

            if (depth <= 0)
            {
                return EvaluatePosition(grid, state);
            }

            // Only the highest-priority MaxActionsPerNode actions are searched; a node with no
            // actions is scored statically.
            List<EscortAction> actions = GenerateOrderedActions(grid, isMaximizing, state);
            if (actions.Count == 0)
            {
                return EvaluatePosition(grid, state);
            }

            int limit = Mathf.Min(state.MaxActionsPerNode, actions.Count);

            if (isMaximizing)
            {
                int best = ScoreNegInf;
                for (int i = 0; i < limit; i++)
                {
                    if (IsBudgetExhausted(state))
                    {
                        break;
                    }

                    EscortAction action = actions[i];
                    // A null child grid means the action could not be simulated, so it is skipped
                    // before anything is pushed onto the path.
                    Dictionary<Vector2Int, ILogicSector> child = ApplyAction(grid, action);
                    if (child == null)
                    {
                        continue;
                    }

                    // The step and its certainty flag are pushed before recursion and popped
                    // afterwards, so CurrentPath always mirrors the line from the root down to the
                    // current node.
                    state.CurrentPath.Add(new ExchangeLineStep(
                        action.Actor,
                        action.IsAttack,
                        action.TargetOrDestination,
                        action.RemoteAttack,
                        action.Summary));
                    state.CurrentCertainFlags.Add(action.CertainBlockingEscortKill);

                    int value;
                    // When this action clears every blocker, it is scored at once without giving
                    // the enemy a reply.
                    if (CountRemainingBlocking(child, state) == 0)
                    {
                        value = ScoreEscortRemoved - (state.RootDepth - depth) * 10;
                    }
                    else
                    {
                        // The turn passes to the enemy faction before the minimizing recursion so
                        // the simulated grid reflects whose move it is.
                        SimulationGridBuilder.SimulateTurnHandoff(
                            child,
                            SimulationGridBuilder.OppositeFaction(state.ActingFaction));
                        value = Minimax(child, depth - 1, alpha, beta, false, state);
                    }

                    // Each child grid is returned as soon as its subtree has been scored; it must
                    // not be used after this point.
                    SimulationGridBuilder.ReturnSimulationGrid(child);

                    if (value > best)
                    {
                        best = value;
                        // Capture happens only at the root, after the deeper steps have already
                        // been popped, so the recorded line holds just this one root action. The
                        // strict comparison keeps the earlier, higher-priority action when two
                        // actions score the same.
                        if (depth == state.RootDepth)
                        {
                            CaptureBestLine(state);
                        }
                    }

                    state.CurrentPath.RemoveAt(state.CurrentPath.Count - 1);
                    state.CurrentCertainFlags.RemoveAt(state.CurrentCertainFlags.Count - 1);

                    // Standard alpha-beta cutoff: once the maximizer's guaranteed value meets the
                    // minimizer's bound, the remaining siblings cannot change the result.
                    alpha = Mathf.Max(alpha, value);
                    if (beta <= alpha)
                    {
                        break;
                    }
                }

                // When no child was evaluated, because every child grid was null or the budget ran
                // out first, the node falls back to its static score instead of returning the
                // sentinel.
                return best == ScoreNegInf ? EvaluatePosition(grid, state) : best;
            }

            int bestMin = ScorePosInf;
            for (int i = 0; i < limit; i++)
            {
                if (IsBudgetExhausted(state))
                {
                    break;
                }

                EscortAction action = actions[i];
                Dictionary<Vector2Int, ILogicSector> child = ApplyAction(grid, action);
                if (child == null)
                {
                    continue;
                }

                state.CurrentPath.Add(new ExchangeLineStep(
                    action.Actor,
                    action.IsAttack,
                    action.TargetOrDestination,
                    action.RemoteAttack,
                    action.Summary));
                // Enemy actions never count as certain escort kills, so this flag is always false
                // here.
                state.CurrentCertainFlags.Add(false);

                // The turn passes back to the acting faction before the maximizing recursion.
                SimulationGridBuilder.SimulateTurnHandoff(child, state.ActingFaction);
                int value = Minimax(child, depth - 1, alpha, beta, true, state);
                SimulationGridBuilder.ReturnSimulationGrid(child);

                state.CurrentPath.RemoveAt(state.CurrentPath.Count - 1);
                state.CurrentCertainFlags.RemoveAt(state.CurrentCertainFlags.Count - 1);

                bestMin = Mathf.Min(bestMin, value);
                beta = Mathf.Min(beta, value);
                if (beta <= alpha)
                {
                    break;
                }
            }

            // Same fallback as the maximizing branch: if no reply was evaluated, the sentinel is
            // replaced by a static evaluation.
            if (bestMin == ScorePosInf)
            {
                return EvaluatePosition(grid, state);
            }

            return bestMin;
        }

        /// <summary>
        /// Replaces the stored best line with the current path. A flag missing from the parallel
        /// list is recorded as false.
        /// </summary>
        private static void CaptureBestLine(EscortState state)
        {
            state.BestLine.Clear();
            state.BestCertainFlags.Clear();
            for (int i = 0; i < state.CurrentPath.Count; i++)
            {
                state.BestLine.Add(state.CurrentPath[i]);
                state.BestCertainFlags.Add(
                    i < state.CurrentCertainFlags.Count &&
                    state.CurrentCertainFlags[i]);
            }
        }

        /// <summary>
        /// A recorded cell counts only while a non-mother enemy ship occupies it. A blocker that
        /// was destroyed, converted or moved away drops out, while an enemy escort stepping onto
        /// that cell counts again.
        /// </summary>
        private static int CountRemainingBlocking(
            Dictionary<Vector2Int, ILogicSector> grid,
            EscortState state)
        {
            int count = 0;
            foreach (Vector2Int coords in state.BlockingEscortCoords)
            {
                if (!grid.TryGetValue(coords, out ILogicSector sector) ||
                    sector == null ||
                    sector.ShipFaction != state.EnemyFaction ||
                    sector.ShipInSector == ShipType.None ||
                    sector.ShipInSector == ShipType.Mother)
                {
                    continue;
                }

                count++;
            }

            return count;
        }

        /// <summary>
        /// Static score. Each remaining blocker costs 120, the nearest acting hunter earns 40 for
        /// each hex closer than 5, each enemy-mother escape cell costs 15, and check or checkmate
        /// on the acting mother costs 80 or 500. For example, 2 blockers, a hunter 2 hexes away and
        /// 3 escapes give -240 + 120 - 45 = -165.
        /// </summary>
        private static int EvaluatePosition(
            Dictionary<Vector2Int, ILogicSector> grid,
            EscortState state)
        {
            int blocking = CountRemainingBlocking(grid, state);
            if (blocking == 0)
            {
                return ScoreEscortRemoved;
            }

            int score = 0;
            score -= blocking * 120;

            ILogicSector enemyMother = null;
            if (grid.TryGetValue(state.EnemyMotherCoords, out ILogicSector em) &&
                em != null &&
                em.ShipInSector == ShipType.Mother)
            {
                enemyMother = em;
            }

            // Starting at 10 means that with no acting hunters the proximity bonus below is 0.
            int minHunterDist = 10;
            foreach (ILogicSector friendly in grid.Values)
            {
                if (friendly == null ||
                    friendly.ShipFaction != state.ActingFaction ||
                    !AgentHardRules.IsLoneMotherConversionHunter(friendly.ShipInSector))
                {
                    continue;
                }

                int d = MinDistanceToBlocking(friendly.AxialCoords, grid, state);
                if (d < minHunterDist)
                {
                    minHunterDist = d;
                }
            }

            // A hunter at distance 1 adds 160; a hunter 5 or more hexes away adds nothing.
            score += (5 - Mathf.Min(minHunterDist, 5)) * 40;

            if (enemyMother != null)
            {
                int escapeCount = AgentHardRules.CollectEnemyMotherEscapeCoords(enemyMother, grid).Count;
                score -= escapeCount * 15;
            }

            // The check penalty applies only while the acting faction still has a mother on the
            // simulated grid.
            ILogicSector actingMother = FindMother(grid, state.ActingFaction);
            if (actingMother != null)
            {
                Dictionary<Vector2Int, ILogicSector> actingPos =
                    SimulationGridBuilder.BuildFactionPositions(grid, state.ActingFaction);
                Dictionary<Vector2Int, ILogicSector> enemyPos =
                    SimulationGridBuilder.BuildFactionPositions(grid, state.EnemyFaction);
                MotherCheckResult motherCheck =
                    MotherCheckRules.Evaluate(state.ActingFaction, grid, actingPos, enemyPos);
                if (motherCheck != null &&
                    motherCheck.State == MotherCheckState.Checkmate)
                {
                    score -= 500;
                }
                else if (motherCheck != null &&
                         motherCheck.State == MotherCheckState.Check)
                {
                    score -= 80;
                }
            }

            // The result is clamped to the range -500 to 900, so a checkmate cannot fall below the
            // -500 floor and a static score never goes above a clear.
            return Mathf.Clamp(
                score,
                -500,
                ScoreEscortRemoved);
        }

        /// <summary>
        /// Returns the hex distance to the nearest live blocker, using the same occupancy rule as
        /// CountRemainingBlocking, or 99 when none remains.
        /// </summary>
        private static int MinDistanceToBlocking(
            Vector2Int from,
            Dictionary<Vector2Int, ILogicSector> grid,
            EscortState state)
        {
            int min = 99;
            foreach (Vector2Int coords in state.BlockingEscortCoords)
            {
                if (!grid.TryGetValue(coords, out ILogicSector sector) ||
                    sector == null ||
                    sector.ShipFaction != state.EnemyFaction ||
                    sector.ShipInSector == ShipType.None ||
                    sector.ShipInSector == ShipType.Mother)
                {
                    continue;
                }

                int d = GridCoordinates.HexDistance(from, coords);
                if (d < min)
                {
                    min = d;
                }
            }

            return min;
        }

        /// <summary>
        /// Builds every candidate attack and move for the side to move, filters them toward the
        /// escort question, gives each a priority and returns them sorted with the highest priority
        /// first.
        /// </summary>
        private static List<EscortAction> GenerateOrderedActions(
            Dictionary<Vector2Int, ILogicSector> grid,
            bool isMaximizing,
            EscortState state)
        {
            List<EscortAction> actions = new List<EscortAction>();
            Faction sideToMove = isMaximizing ? state.ActingFaction : state.EnemyFaction;
            List<ILogicSector> candidates = CollectCandidates(grid, sideToMove, isMaximizing, state);
            if (candidates.Count == 0)
            {
                return actions;
            }

            (List<ILogicSector> moveBuf, List<ILogicSector> attackBuf,
                Dictionary<Vector2Int, ILogicSector> ownScratch,
                Dictionary<Vector2Int, ILogicSector> foeScratch) =
                MoveHotScratch.Value;

            // The thread-local scratch maps are refilled for this grid. The actions list is built
            // in full before Minimax recurses, so a deeper call reusing these buffers does not
            // change this node's list.
            SimulationGridBuilder.FillFactionPositions(grid, sideToMove, ownScratch);
            SimulationGridBuilder.FillFactionPositions(
                grid,
                SimulationGridBuilder.OppositeFaction(sideToMove),
                foeScratch);

            for (int c = 0; c < candidates.Count; c++)
            {
                ILogicSector actor = candidates[c];
                if (actor == null || actor.ShipInSector == ShipType.None)
                {
                    continue;
                }

                LegalMoveFilter.GetMovesInto(
                    actor,
                    grid,
                    sideToMove,
                    ownScratch,
                    foeScratch,
                    null,
                    0,
                    state.MoveFilterMode,
                    moveBuf,
                    attackBuf);

                for (int i = 0; i < attackBuf.Count; i++)
                {
                    ILogicSector target = attackBuf[i];
                    if (target == null || target.ShipInSector == ShipType.None)
                    {
                        continue;
                    }

                    bool targetIsBlockingEscort =
                        state.BlockingEscortCoords.Contains(target.AxialCoords) &&
                        target.ShipFaction == state.EnemyFaction;

                    // The maximizer only tries attacks on blockers, on any mother, or on enemy
                    // ships next to the enemy mother. The minimizer only tries attacks on
                    // acting-faction ships, on blockers or on a mother.
                    if (isMaximizing)
                    {
                        bool interestingAttack =
                            targetIsBlockingEscort ||
                            target.ShipInSector == ShipType.Mother ||
                            (target.ShipFaction == state.EnemyFaction &&
                             GridCoordinates.HexDistance(target.AxialCoords, state.EnemyMotherCoords) <= 1);

                        if (!interestingAttack)
                        {
                            continue;
                        }
                    }
                    else if (!(target.ShipFaction == state.ActingFaction ||
                               targetIsBlockingEscort ||
                               target.ShipInSector == ShipType.Mother))
                    {
                        continue;
                    }

                    (AttackResolution resolution, bool remoteAttack) =
                        EnemyThreatLookahead.SelectBestAttackResolution(
                            actor,
                            target,
                            grid,
                            state.Parameters);
                    // Targets for which no valid attack resolution exists are dropped.
                    if (!resolution.IsValid)
                    {
                        continue;
                    }

                    // A certain kill is only checked for maximizing attacks on a blocker, and it
                    // drives both the ordering and the Forced decision.
                    bool certainKill = false;
                    if (isMaximizing && targetIsBlockingEscort)
                    {
                        certainKill = AttackScoring.IsCertainKillTarget(actor, target, grid);
                    }

                    // For example, a certain kill on a blocker with internalValue 5 gets 20000 +
                    // 50 = 20050, an uncertain blocker attack gets 5050, and attacking a mother
                    // adds 1000.
                    int priority = 0;
                    if (certainKill)
                    {
                        priority += 20000;
                    }
                    else if (targetIsBlockingEscort)
                    {
                        priority += 5000;
                    }

                    if (target.ShipInSector == ShipType.Mother)
                    {
                        priority += 1000;
                    }

                    if (target.GetShipData(out ShipData targetData))
                    {
                        priority += targetData.internalValue * 10;
                    }

                    actions.Add(new EscortAction
                    {
                        Actor = actor,
                        IsAttack = true,
                        TargetOrDestination = target,
                        RemoteAttack = remoteAttack,
                        Resolution = resolution,
                        Priority = priority,
                        Summary = $"{actor.ShipFaction}/{actor.ShipInSector}@{actor.AxialCoords} " +
                                  $"atk→{target.ShipInSector}@{target.AxialCoords}",
                        CertainBlockingEscortKill = certainKill
                    });
                }

                for (int i = 0; i < moveBuf.Count; i++)
                {
                    ILogicSector empty = moveBuf[i];
                    if (empty == null || empty.ShipInSector != ShipType.None)
                    {
                        continue;
                    }

                    // Both distances are measured to the nearest live blocker on the current grid,
                    // with 99 when no blocker remains.
                    int fromDist = MinDistanceToBlocking(actor.AxialCoords, grid, state);
                    int toDist = MinDistanceToBlocking(empty.AxialCoords, grid, state);

                    // Maximizer moves must get strictly closer to a blocker; sideways and backward
                    // moves are dropped.
                    if (isMaximizing && toDist >= fromDist)
                    {
                        continue;
                    }

                    // The enemy mother and the blockers may move anywhere. Other enemy ships must
                    // approach a blocker, unless no live blocker remains, which is when fromDist
                    // is 99.
                    if (!isMaximizing &&
                        actor.ShipInSector != ShipType.Mother &&
                        !state.BlockingEscortCoords.Contains(actor.AxialCoords) &&
                        toDist >= fromDist &&
                        fromDist < 99)
                    {
                        continue;
                    }

                    // A maximizer move ending 2 hexes from a blocker gets 800. Attacks on blockers
                    // always outrank moves, and every enemy move gets a flat 50.
                    int priority = isMaximizing
                        ? (10 - Mathf.Min(toDist, 10)) * 100
                        : 50;

                    actions.Add(new EscortAction
                    {
                        Actor = actor,
                        IsAttack = false,
                        TargetOrDestination = empty,
                        RemoteAttack = false,
                        Resolution = default,
                        Priority = priority,
                        Summary = $"{actor.ShipFaction}/{actor.ShipInSector}@{actor.AxialCoords} " +
                                  $"move→{empty.AxialCoords}",
                        CertainBlockingEscortKill = false
                    });
                }
            }

            // Sorts with the highest priority first, so the MaxActionsPerNode cut in Minimax keeps
            // the most promising actions.
            actions.Sort((x, y) => y.Priority.CompareTo(x.Priority));
            return actions;
        }

        /// <summary>
        /// Chooses up to MaxCandidates ships for the side to move, nearest to a live blocker first.
        /// Maximizer candidates must be hunter-type ships within MaxHexFromEscort of a blocker.
        /// Minimizer candidates are the mother, ships on blocker cells, and ships within 2 hexes of
        /// the enemy mother's starting cell.
        /// </summary>
        private static List<ILogicSector> CollectCandidates(
            Dictionary<Vector2Int, ILogicSector> grid,
            Faction sideToMove,
            bool isMaximizing,
            EscortState state)
        {
            List<ILogicSector> list = new List<ILogicSector>(state.MaxCandidates);
            List<(ILogicSector sector, int dist)> scored = new List<(ILogicSector sector, int dist)>(16);

            foreach (ILogicSector s in grid.Values)
            {
                if (s == null ||
                    s.ShipFaction != sideToMove ||
                    s.ShipInSector == ShipType.None)
                {
                    continue;
                }

                if (isMaximizing)
                {
                    if (!AgentHardRules.IsLoneMotherConversionHunter(s.ShipInSector))
                    {
                        continue;
                    }

                    int dist = MinDistanceToBlocking(s.AxialCoords, grid, state);
                    if (dist <= MaxHexFromEscort)
                    {
                        scored.Add((s, dist));
                    }
                }
                else if (s.ShipInSector == ShipType.Mother ||
                         state.BlockingEscortCoords.Contains(s.AxialCoords) ||
                         GridCoordinates.HexDistance(s.AxialCoords, state.EnemyMotherCoords) <= 2)
                {
                    int dist = MinDistanceToBlocking(s.AxialCoords, grid, state);
                    scored.Add((s, dist));
                }
            }

            // For the minimizer a distance can be 99 when no blocker is live, which puts those
            // ships last.
            scored.Sort((a, b) => a.dist.CompareTo(b.dist));
            int take = Mathf.Min(state.MaxCandidates, scored.Count);
            for (int i = 0; i < take; i++)
            {
                list.Add(scored[i].sector);
            }

            return list;
        }

        /// <summary>
        /// Returns a new simulated grid for the action, or null when the actor, target or grid is
        /// null. Attacks use the precomputed resolution; moves place a hypothetical copy of the
        /// actor on the empty destination.
        /// </summary>
        private static Dictionary<Vector2Int, ILogicSector> ApplyAction(
            Dictionary<Vector2Int, ILogicSector> grid,
            in EscortAction action)
        {
            if (action.Actor == null || action.TargetOrDestination == null || grid == null)
            {
                return null;
            }

            if (action.IsAttack)
            {
                return SimulationGridBuilder.BuildGridAfterHypotheticalAttack(
                    action.Actor,
                    action.TargetOrDestination,
                    grid,
                    action.Resolution,
                    action.RemoteAttack);
            }

            HeadlessLogicSector movedShip = SimulationGridBuilder.CreateHypotheticalDefender(
                action.Actor,
                action.TargetOrDestination);
            return SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                action.Actor,
                action.TargetOrDestination,
                grid,
                movedShip);
        }

        /// <summary>
        /// Returns the first matching mother found while enumerating the grid's values, or null
        /// when the faction has none.
        /// </summary>
        private static ILogicSector FindMother(
            IReadOnlyDictionary<Vector2Int, ILogicSector> grid,
            Faction faction)
        {
            foreach (ILogicSector sector in grid.Values)
            {
                if (sector != null &&
                    sector.ShipInSector == ShipType.Mother &&
                    sector.ShipFaction == faction)
                {
                    return sector;
                }
            }

            return null;
        }

        /// <summary>
        /// One searchable action. Resolution is meaningful only for attacks, and
        /// CertainBlockingEscortKill is set only for maximizer attacks on blockers.
        /// </summary>
        private struct EscortAction
        {
            public ILogicSector Actor;
            public bool IsAttack;
            public ILogicSector TargetOrDestination;
            public bool RemoteAttack;
            public AttackResolution Resolution;
            public int Priority;
            public string Summary;
            public bool CertainBlockingEscortKill;
        }

        /// <summary>
        /// Mutable search context shared by every node of one Analyze call. Budgets and factions
        /// are set once, the counters and flags build up over the search, and the path lists grow
        /// and shrink with the recursion.
        /// </summary>
        private sealed class EscortState
        {
            public int NodesVisited;
            public bool StoppedByBudget;
            public int MaxNodes;
            public long DeadlineTimestamp;
            public int MaxCandidates;
            public int MaxActionsPerNode;
            public int RootDepth;
            public Faction ActingFaction;
            public Faction EnemyFaction;
            public Vector2Int EnemyMotherCoords;
            public ShipLogicAgentParameters Parameters;
            public LegalMoveFilterMode MoveFilterMode;
            /// <summary>
            /// Filled once at the root; it is never updated as ships move, so each check looks at
            /// the occupant of these cells.
            /// </summary>
            public HashSet<Vector2Int> BlockingEscortCoords = new HashSet<Vector2Int>();
            /// <summary>
            /// Holds the best root action captured by CaptureBestLine.
            /// </summary>
            public List<ExchangeLineStep> BestLine = new List<ExchangeLineStep>();
            public List<ExchangeLineStep> CurrentPath = new List<ExchangeLineStep>();
            /// <summary>Parallel to <see cref="CurrentPath"/>: MaxSide attack killed a blocking enemy-escort blocker.</summary>
            public List<bool> CurrentCertainFlags = new List<bool>();
            /// <summary>Parallel to <see cref="BestLine"/>.</summary>
            public List<bool> BestCertainFlags = new List<bool>();
        }

        /// <summary>
        /// Holds one set of scratch buffers per thread, with the move list, the attack list and the
        /// own and foe position maps, so searches on different threads do not write into the same
        /// buffers.
        /// </summary>
        private static readonly System.Threading.ThreadLocal<(
            List<ILogicSector>,
            List<ILogicSector>,
            Dictionary<Vector2Int, ILogicSector>,
            Dictionary<Vector2Int, ILogicSector>)
        > MoveHotScratch = new System.Threading.ThreadLocal<(
            List<ILogicSector>,
            List<ILogicSector>,
            Dictionary<Vector2Int, ILogicSector>,
            Dictionary<Vector2Int, ILogicSector>)>(
            () => (
                new List<ILogicSector>(32),
                new List<ILogicSector>(16),
                new Dictionary<Vector2Int, ILogicSector>(32),
                new Dictionary<Vector2Int, ILogicSector>(32)));
    }
}
