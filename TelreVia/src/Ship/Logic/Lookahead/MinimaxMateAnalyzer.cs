/*
 * Searches a short game tree with minimax and alpha-beta pruning to decide whether ActingFaction
 * can force mate on one fixed enemy Mother, or whether the defence holds. AnalyzeMate normalizes
 * the options, stores the objective faction and coordinates in a shared MinimaxState, and runs
 * Minimax once per depth, optionally deepening from 1. Minimax alternates maximizing attacker
 * plies and minimizing defender plies over simulated grids. ApplyAction builds each child grid,
 * which is handed back to SimulationGridBuilder after its subtree. GenerateOrderedActions narrows
 * ships through LocalObjectiveAnalyzer and relevance filters, then sorts actions by priority so
 * pruning cuts earlier. Leaves score through TryTerminalScore or the EvaluatePosition heuristic,
 * while a node count and a Stopwatch deadline bound the whole search.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Policy;
using TelreVia.Ship.Logic.Defense;

namespace TelreVia.Ship.Logic.Lookahead
{
    /// <summary>
    /// Minimax zero-sum con poda alpha-beta para forzar o defender un Mate Estructural.
    /// Objetivo canónico fijado en la posición raíz (Mother rival) no cambia a mitad del árbol.
    /// Reutiliza <see cref="LocalObjectiveAnalyzer.CollectCandidateShips"/> para filtrar ramificación.
    /// </summary>
    public static class MinimaxMateAnalyzer
    {
        /// <summary>Umbral mínimo de puntuación para considerar la línea como "mate forzado".</summary>
        public const int MateForceThreshold = 800;

        /// <summary>
        /// Terminal scores lose one point per ply spent, so shorter mates win the comparison; for
        /// example, with RootDepth 3 a capture of the Mother at the root scores 1000 and one found
        /// two plies deeper scores 998.
        /// </summary>
        public const int ScoreMate = 1_000;
        public const int ScoreCheckmate = 900;

        /// <summary>
        /// Sentinels for the alpha-beta window and for "no child evaluated"; they lie outside every
        /// score the search returns.
        /// </summary>
        private const int ScoreNegInf = -10_000;
        private const int ScorePosInf = 10_000;

        /// <summary>
        /// Upper bound on MaxDepth: AnalyzeMate clamps a requested depth of 8 to 5 and a depth of 0
        /// to 1.
        /// </summary>
        private const int MaxDepthClamp = 5;

        public static MinimaxMateResult AnalyzeMate(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ILogicSector objectiveMother,
            Faction actingFaction,
            MinimaxOptions options = null)
        {
            // The caller's options instance is normalized in place, so its fields may differ after
            // the call; defaults fill a null object or null parameters.
            options ??= new MinimaxOptions();
            options.Parameters ??= ShipLogicAgentParameters.Default;
            options.MaxDepth = Mathf.Clamp(options.MaxDepth, 1, MaxDepthClamp);
            options.MaxNodes = Mathf.Max(1, options.MaxNodes);
            options.MaxReachMoves = Mathf.Max(0, options.MaxReachMoves);
            options.MaxCandidates = Mathf.Max(1, options.MaxCandidates);
            options.MaxActionsPerNode = Mathf.Max(1, options.MaxActionsPerNode);

            // Missing inputs yield an empty, unforced result before any budget or state is set up.
            if (gridMap == null || objectiveMother == null || actingFaction == Faction.None)
                return new MinimaxMateResult(false, 0, 0, 0, false, Array.Empty<ExchangeLineStep>());

            // Zero means no time limit. Otherwise the deadline is in Stopwatch ticks: MaxMs 50
            // with a frequency of 10,000,000 adds 500,000 ticks to the current timestamp.
            long deadlineTs = 0;
            if (options.MaxMs > 0)
            {
                double ms = options.MaxMs;
                long freq = Stopwatch.Frequency;
                deadlineTs = Stopwatch.GetTimestamp() + (long)(ms * freq / 1000.0);
            }

            // One state object is shared by every node of every iteration, so NodesVisited and
            // StoppedByBudget accumulate across depths rather than resetting.
            MinimaxState state = new MinimaxState
            {
                MaxNodes = options.MaxNodes,
                DeadlineTimestamp = deadlineTs,
                MaxReachMoves = options.MaxReachMoves,
                MaxCandidates = options.MaxCandidates,
                MaxActionsPerNode = options.MaxActionsPerNode,
                MaxCandidateHexDistance = options.MaxCandidateHexDistance,
                ActingFaction = actingFaction,
                ObjectiveFaction = objectiveMother.ShipFaction,
                ObjectiveCoords = objectiveMother.AxialCoords,
                Parameters = options.Parameters,
                MoveFilterMode = options.MoveFilterMode
            };

            int best = ScoreNegInf;
            int reachedDepth = 0;
            List<ExchangeLineStep> bestLine = null;

            // With iterative deepening, depths 1 through MaxDepth are searched in turn, each from
            // the root again; without it only MaxDepth is searched, once.
            int startDepth = options.UseIterativeDeepening ? 1 : options.MaxDepth;
            for (int d = startDepth; d <= options.MaxDepth; d++)
            {
                // A budget hit during an earlier depth ends deepening and keeps the best result
                // found so far.
                if (state.StoppedByBudget) break;

                state.RootDepth = d;
                // The path and best line are per-iteration buffers; clearing them stops a
                // shallower iteration's line from leaking into a deeper one.
                state.CurrentPath.Clear();
                state.BestLine.Clear();

                // Each depth gets its own grid from CloneGridMapForSimulation and hands it back
                // right after, so the search never receives the caller's dictionary.
                Dictionary<Vector2Int, ILogicSector> simGrid = SimulationGridBuilder.CloneGridMapForSimulation(gridMap);
                int score = Minimax(simGrid, d, ScoreNegInf, ScorePosInf, isMaximizing: true, state);
                SimulationGridBuilder.ReturnSimulationGrid(simGrid);
                // Records the last depth attempted, even when the budget cut that depth short.
                reachedDepth = d;

                // Only a strictly higher score replaces the best, so a deeper search that ends
                // equal or lower, for instance under a budget cut, keeps the earlier line.
                if (score > best)
                {
                    best = score;
                    // BestLine is empty only when no root child was scored, for example because
                    // every ApplyAction returned null or the budget ran out first; the result then
                    // carries a null line.
                    bestLine = state.BestLine.Count > 0
                        ? new List<ExchangeLineStep>(state.BestLine)
                        : null;
                }

                // A forced mate found at a shallow depth is already the shortest one found, so
                // deeper iterations are skipped.
                if (score >= MateForceThreshold)
                    break;
            }

            // The negative sentinel means no depth produced a score, and it is reported as 0.
            return new MinimaxMateResult(
                isForced: best >= MateForceThreshold,
                score: best == ScoreNegInf ? 0 : best,
                depthReached: reachedDepth,
                nodesVisited: state.NodesVisited,
                stoppedByBudget: state.StoppedByBudget,
                line: bestLine);
        }

        // ---------------------------------------------------------------------
        // Minimax + alpha-beta
        // ---------------------------------------------------------------------

        private static bool IsBudgetExhausted(MinimaxState state)
        {
            // Both the node limit and the time limit set StoppedByBudget, which stays set for the
            // rest of the analysis and also stops iterative deepening.
            if (state.NodesVisited >= state.MaxNodes)
            {
                state.StoppedByBudget = true;
                return true;
            }

            // A zero deadline means time is never checked.
            if (state.DeadlineTimestamp > 0 && Stopwatch.GetTimestamp() >= state.DeadlineTimestamp)
            {
                state.StoppedByBudget = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// maximizing: turno ActingFaction (forzador). minimizing: turno ObjectiveFaction (defensa).
        /// </summary>
        private static int Minimax(
            Dictionary<Vector2Int, ILogicSector> grid,
            int depth,
            int alpha,
            int beta,
            bool isMaximizing,
            MinimaxState state)
        {
            // On exhaustion the node still returns a heuristic value rather than a sentinel, so
            // the parent's min or max stays meaningful; this node is not counted.
            if (IsBudgetExhausted(state))
                return EvaluatePosition(grid, state);

            state.NodesVisited++;

            // Terminal checks come before the depth test, so a mate reached exactly at the horizon
            // still scores as a mate rather than heuristically.
            int terminalScore = TryTerminalScore(grid, state, depth);
            if (terminalScore != int.MinValue)
                return terminalScore;

            if (depth <= 0)
                return EvaluatePosition(grid, state);

            // The Mother may have moved away from the root coordinates, so the objective is
            // located again in this grid.
            ILogicSector objective = ResolveObjective(grid, state);
            List<MinimaxAction> actions = GenerateOrderedActions(
                grid,
                objective,
                isMaximizing,
                state);

            // With no relevant action, the position is scored statically; no pass or stalemate
            // rule applies here.
            if (actions.Count == 0)
                return EvaluatePosition(grid, state);

            // Only the highest-priority actions are searched, so ordering decides which lines
            // exist at all; with MaxActionsPerNode 6 and 20 generated actions, the first 6 are
            // explored.
            int limit = Mathf.Min(state.MaxActionsPerNode, actions.Count);

            if (isMaximizing)
            {
                int maxEval = ScoreNegInf;
                for (int i = 0; i < limit; i++)
                {
                    // Breaking leaves maxEval at the best child so far; if no child was scored,
                    // the return below falls back to the static evaluation.
                    if (IsBudgetExhausted(state)) break;

                    MinimaxAction action = actions[i];
                    Dictionary<Vector2Int, ILogicSector> next = ApplyAction(grid, action, state);
                    // An action that could not be simulated is skipped without touching the path.
                    if (next == null)
                        continue;

                    ExchangeLineStep step = new ExchangeLineStep(
                        action.Actor,
                        action.IsAttack,
                        action.TargetOrDestination,
                        action.RemoteAttack,
                        action.Summary);

                    // CurrentPath must be pushed before recursing and popped after, on every path
                    // through the loop, so it always mirrors the moves from the root to this node.
                    state.CurrentPath.Add(step);

                    int evalScore;
                    // A capture or checkmate ends the line here with no defender reply. The score
                    // uses this node's remaining depth, so with RootDepth 3 a mate delivered at
                    // depth 2 scores 1000 - 1 = 999.
                    if (action.ImmediateMate || IsObjectiveMated(next, state))
                    {
                        evalScore = ScoreMate - (state.RootDepth - depth);
                    }
                    else
                    {
                        // Hands the turn to the defending side before recursing into the
                        // minimizing ply.
                        SimulationGridBuilder.SimulateTurnHandoff(
                            next,
                            SimulationGridBuilder.OppositeFaction(state.ActingFaction));
                        evalScore = Minimax(next, depth - 1, alpha, beta, false, state);
                    }

                    // The child grid is handed back only after its whole subtree has finished with
                    // it.
                    SimulationGridBuilder.ReturnSimulationGrid(next);

                    if (evalScore > maxEval)
                    {
                        maxEval = evalScore;
                        // Only improvements at the root are captured. By then the child's deeper
                        // steps have been popped again, so the copied line holds this root move.
                        if (depth == state.RootDepth)
                            CaptureBestLine(state);
                    }

                    state.CurrentPath.RemoveAt(state.CurrentPath.Count - 1);

                    // Alpha-beta cut-off: once alpha reaches beta, the minimizing parent already
                    // has a better option, and further siblings cannot change its choice.
                    alpha = Mathf.Max(alpha, evalScore);
                    if (beta <= alpha)
                        break;
                }

                return maxEval == ScoreNegInf ? EvaluatePosition(grid, state) : maxEval;
            }

            // Defender ply: there is no immediate-mate shortcut here, because the child's
            // TryTerminalScore detects any mate left on the board.
            int minEval = ScorePosInf;
            for (int i = 0; i < limit; i++)
            {
                if (IsBudgetExhausted(state)) break;

                MinimaxAction action = actions[i];
                Dictionary<Vector2Int, ILogicSector> next = ApplyAction(grid, action, state);
                if (next == null)
                    continue;

                ExchangeLineStep step = new ExchangeLineStep(
                    action.Actor,
                    action.IsAttack,
                    action.TargetOrDestination,
                    action.RemoteAttack,
                    action.Summary);

                state.CurrentPath.Add(step);

                // Returns the turn to ActingFaction before the maximizing reply.
                SimulationGridBuilder.SimulateTurnHandoff(next, state.ActingFaction);
                int evalScore = Minimax(next, depth - 1, alpha, beta, true, state);

                SimulationGridBuilder.ReturnSimulationGrid(next);
                state.CurrentPath.RemoveAt(state.CurrentPath.Count - 1);

                minEval = Mathf.Min(minEval, evalScore);
                // Mirror of the maximizing cut-off, narrowing beta from above.
                beta = Mathf.Min(beta, evalScore);
                if (beta <= alpha)
                    break;
            }

            // The positive sentinel means no child was scored, so the static evaluation stands in.
            return minEval == ScorePosInf ? EvaluatePosition(grid, state) : minEval;
        }

        /// <summary>
        /// Copies the steps rather than keeping the list itself, since CurrentPath keeps changing
        /// as the search backtracks.
        /// </summary>
        private static void CaptureBestLine(MinimaxState state)
        {
            state.BestLine.Clear();
            for (int i = 0; i < state.CurrentPath.Count; i++)
                state.BestLine.Add(state.CurrentPath[i]);
        }

        // ---------------------------------------------------------------------
        // Evaluación determinista
        // ---------------------------------------------------------------------

        private static int TryTerminalScore(
            Dictionary<Vector2Int, ILogicSector> grid,
            MinimaxState state,
            int remainingDepth)
        {
            // A missing objective Mother counts as captured and scores as a full mate less the
            // plies used.
            ILogicSector objective = ResolveObjective(grid, state);
            if (objective == null || objective.ShipInSector != ShipType.Mother)
                return ScoreMate - (state.RootDepth - remainingDepth);

            // Positions are split by faction for MotherCheckRules, with the attacker taken as the
            // faction opposite the objective.
            Dictionary<Vector2Int, ILogicSector> defenderPositions = SimulationGridBuilder.BuildFactionPositions(
                grid,
                state.ObjectiveFaction);
            Dictionary<Vector2Int, ILogicSector> attackerPositions = SimulationGridBuilder.BuildFactionPositions(
                grid,
                SimulationGridBuilder.OppositeFaction(state.ObjectiveFaction));

            MotherCheckResult mateState = MotherCheckRules.Evaluate(
                state.ObjectiveFaction,
                grid,
                defenderPositions,
                attackerPositions);

            // Checkmate ranks just under capture: RootDepth 3 with remaining depth 1 gives 900 - 2
            // = 898, still above MateForceThreshold.
            if (mateState != null && mateState.State == MotherCheckState.Checkmate)
                return ScoreCheckmate - (state.RootDepth - remainingDepth);

            // int.MinValue is the "not terminal" sentinel checked by Minimax and IsObjectiveMated.
            return int.MinValue;
        }

        private static bool IsObjectiveMated(
            Dictionary<Vector2Int, ILogicSector> grid,
            MinimaxState state)
        {
            // The depth argument only shapes the score, which is discarded here; only terminal
            // versus not terminal matters.
            return TryTerminalScore(grid, state, 0) != int.MinValue;
        }

        /// <summary>
        /// Static score from the attacker's view: terminal cases come first, then a heuristic
        /// clamped to plus or minus 500, which stays below MateForceThreshold, so only real
        /// captures or checkmates can count as forced.
        /// </summary>
        private static int EvaluatePosition(
            Dictionary<Vector2Int, ILogicSector> grid,
            MinimaxState state)
        {
            ILogicSector objective = ResolveObjective(grid, state);
            // Unlike TryTerminalScore, the terminal scores here carry no ply penalty.
            if (objective == null || objective.ShipInSector != ShipType.Mother)
                return ScoreMate;

            Dictionary<Vector2Int, ILogicSector> defenderPositions = SimulationGridBuilder.BuildFactionPositions(
                grid,
                state.ObjectiveFaction);
            Dictionary<Vector2Int, ILogicSector> attackerPositions = SimulationGridBuilder.BuildFactionPositions(
                grid,
                SimulationGridBuilder.OppositeFaction(state.ObjectiveFaction));

            MotherCheckResult mateState = MotherCheckRules.Evaluate(
                state.ObjectiveFaction,
                grid,
                defenderPositions,
                attackerPositions);

            if (mateState != null && mateState.State == MotherCheckState.Checkmate)
                return ScoreCheckmate;

            int score = 0;
            int escapeMoves = MotherCheckRules.GetMotherEscapeMoves(
                objective,
                state.ObjectiveFaction,
                defenderPositions,
                attackerPositions,
                grid).Count;

            // Worked example: 2 escape moves (-80), nearest executor at 3 hexes (+175), one
            // adjacent escort (-15) and check (+100) give 180.
            score -= escapeMoves * 40;

            int minExecutorDist = MinExecutorDistance(grid, objective, state.ActingFaction);
            // MinExecutorDistance caps at 10, so with no executor this term is 0; each hex closer
            // than 10 adds 25.
            score += (10 - minExecutorDist) * 25;

            int escortCount = CountEscortStrength(grid, objective);
            score -= escortCount * 15;

            if (mateState != null && mateState.State == MotherCheckState.Check)
                score += 100;

            return Mathf.Clamp(score, -500, 500);
        }

        /// <summary>
        /// Returns the hex distance from the Mother to the nearest attackingFaction ship that
        /// IsLethalMateExecutor accepts, or 10 when none is closer than that.
        /// </summary>
        private static int MinExecutorDistance(
            Dictionary<Vector2Int, ILogicSector> grid,
            ILogicSector mother,
            Faction attackingFaction)
        {
            int best = 10;
            foreach (ILogicSector sector in grid.Values)
            {
                if (sector == null || sector.ShipFaction != attackingFaction)
                    continue;

                if (!AgentHardRules.IsLethalMateExecutor(sector.ShipInSector))
                    continue;

                int dist = GridCoordinates.HexDistance(sector.AxialCoords, mother.AxialCoords);
                if (dist < best)
                    best = dist;
            }

            return best;
        }

        /// <summary>
        /// Counts ships of the Mother's own faction within one hex, leaving out the Mother itself,
        /// drones and empty sectors; each one lowers the evaluation by 15.
        /// </summary>
        private static int CountEscortStrength(
            Dictionary<Vector2Int, ILogicSector> grid,
            ILogicSector mother)
        {
            const int radius = 1;
            int count = 0;
            Faction defenders = mother.ShipFaction;

            foreach (ILogicSector sector in grid.Values)
            {
                if (sector == null || sector.ShipFaction != defenders || sector.ShipInSector == ShipType.None)
                    continue;

                if (sector.ShipInSector == ShipType.Mother || sector.ShipInSector == ShipType.Drone)
                    continue;

                if (GridCoordinates.HexDistance(sector.AxialCoords, mother.AxialCoords) <= radius)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Prefers the root coordinates, then scans for any Mother of ObjectiveFaction; with
        /// several such Mothers, the first in dictionary enumeration order wins, and null means
        /// none remains.
        /// </summary>
        private static ILogicSector ResolveObjective(
            Dictionary<Vector2Int, ILogicSector> grid,
            MinimaxState state)
        {
            if (grid == null)
                return null;

            if (grid.TryGetValue(state.ObjectiveCoords, out ILogicSector sector) &&
                sector != null &&
                sector.ShipInSector == ShipType.Mother &&
                sector.ShipFaction == state.ObjectiveFaction)
            {
                return sector;
            }

            foreach (ILogicSector candidate in grid.Values)
            {
                if (candidate != null &&
                    candidate.ShipInSector == ShipType.Mother &&
                    candidate.ShipFaction == state.ObjectiveFaction)
                {
                    return candidate;
                }
            }

            return null;
        }

        // ---------------------------------------------------------------------
        // Acciones candidatas (filtro estructural + ordenación)
        // ---------------------------------------------------------------------

        private static readonly ThreadLocal<(List<ILogicSector> reach, List<ILogicSector> attack, Dictionary<Vector2Int, ILogicSector> ownScratch, Dictionary<Vector2Int, ILogicSector> foeScratch)> MoveHotScratch =
            new ThreadLocal<(List<ILogicSector>, List<ILogicSector>, Dictionary<Vector2Int, ILogicSector>, Dictionary<Vector2Int, ILogicSector>)>(
                () => (
                    new List<ILogicSector>(32),
                    new List<ILogicSector>(16),
                    new Dictionary<Vector2Int, ILogicSector>(32),
                    new Dictionary<Vector2Int, ILogicSector>(32)));

        /// <summary>
        /// Builds the action list for the side to move in four stages. Candidate ships come from
        /// LocalObjectiveAnalyzer with a one-ply query matching the side, pass an optional distance
        /// filter, and contribute their relevant attacks and moves, which are then sorted by
        /// descending priority. The per-thread lists and dictionaries from MoveHotScratch are
        /// refilled here and fully consumed before returning. The recursion depends on this, since
        /// deeper calls on the same thread refill them.
        /// </summary>
        private static List<MinimaxAction> GenerateOrderedActions(
            Dictionary<Vector2Int, ILogicSector> grid,
            ILogicSector objective,
            bool isMaximizing,
            MinimaxState state)
        {
            List<MinimaxAction> actions = new List<MinimaxAction>();
            if (grid == null || objective == null)
                return actions;

            // Attacker plies move ActingFaction; defender plies move the objective's faction.
            Faction movingFaction = isMaximizing ? state.ActingFaction : state.ObjectiveFaction;

            // Maximizing asks which ships could force checkmate next turn; minimizing asks which
            // could break checkmate this turn.
            LocalObjectiveOptions filterOptions = new LocalObjectiveOptions
            {
                ActingFaction = movingFaction,
                MaxReachMoves = state.MaxReachMoves,
                MaxCandidates = state.MaxCandidates,
                MaxDepth = 1,
                Query = isMaximizing ? LocalObjectiveQuery.CanForceCheckmateNextTurn : LocalObjectiveQuery.CanBreakCheckmateThisTurn,
                Parameters = state.Parameters,
                MoveFilterMode = state.MoveFilterMode
            };

            List<ILogicSector> candidates = LocalObjectiveAnalyzer.CollectCandidateShips(
                grid,
                objective,
                filterOptions);

            // Zero disables the distance filter; removal walks backwards so the remaining indices
            // stay valid.
            if (state.MaxCandidateHexDistance > 0)
            {
                for (int i = candidates.Count - 1; i >= 0; i--)
                {
                    if (!PassesCandidateHexFilter(candidates[i], objective, grid, state))
                        candidates.RemoveAt(i);
                }
            }

            (List<ILogicSector> reachMoves, List<ILogicSector> attackMoves, Dictionary<Vector2Int, ILogicSector> ownScratch, Dictionary<Vector2Int, ILogicSector> foeScratch) =
                MoveHotScratch.Value;
            // Own and foe position maps are filled once per node and shared by every candidate's
            // move query.
            SimulationGridBuilder.FillFactionPositions(grid, movingFaction, ownScratch);
            SimulationGridBuilder.FillFactionPositions(grid, SimulationGridBuilder.OppositeFaction(movingFaction), foeScratch);

            for (int ci = 0; ci < candidates.Count; ci++)
            {
                ILogicSector actor = candidates[ci];
                if (actor == null || actor.ShipInSector == ShipType.None)
                    continue;

                const int minInfluenceForDrone = 0;
                // Fills reachMoves and attackMoves for this actor; the same two lists are reused
                // for every candidate.
                LegalMoveFilter.GetMovesInto(
                    actor,
                    grid,
                    movingFaction,
                    ownScratch,
                    foeScratch,
                    null,
                    minInfluenceForDrone,
                    state.MoveFilterMode,
                    reachMoves,
                    attackMoves);

                for (int i = 0; i < attackMoves.Count; i++)
                {
                    ILogicSector target = attackMoves[i];
                    // Attacks need an occupied target sector.
                    if (target == null || target.ShipInSector == ShipType.None)
                        continue;

                    if (!IsAttackRelevant(actor, target, objective, grid, isMaximizing))
                        continue;

                    (AttackResolution resolution, bool remoteAttack) = EnemyThreatLookahead.SelectBestAttackResolution(
                        actor,
                        target,
                        grid,
                        state.Parameters);

                    // Attacks without a valid resolution are dropped here rather than reaching
                    // ApplyAction.
                    if (!resolution.IsValid)
                        continue;

                    // Stored on the action so the maximizing ply can score it as mate without a
                    // defender reply.
                    bool immediateMate = IsImmediateMateAttack(actor, target, resolution, objective, state);

                    actions.Add(new MinimaxAction
                    {
                        Actor = actor,
                        IsAttack = true,
                        TargetOrDestination = target,
                        RemoteAttack = remoteAttack,
                        Resolution = resolution,
                        Priority = ScoreAttackPriority(actor, target, objective, grid, immediateMate, isMaximizing),
                        Summary = $"{actor.ShipFaction}/{actor.ShipInSector}@{actor.AxialCoords} " +
                                  $"atk→{target.ShipInSector}@{target.AxialCoords}",
                        ImmediateMate = immediateMate
                    });
                }

                for (int i = 0; i < reachMoves.Count; i++)
                {
                    ILogicSector destination = reachMoves[i];
                    // Plain moves need an empty destination.
                    if (destination == null || destination.ShipInSector != ShipType.None)
                        continue;
                    if (!IsMoveRelevant(actor, destination, objective, isMaximizing))
                        continue;

                    actions.Add(new MinimaxAction
                    {
                        Actor = actor,
                        IsAttack = false,
                        TargetOrDestination = destination,
                        RemoteAttack = false,
                        Resolution = default,
                        Priority = ScoreMovePriority(actor, destination, objective, grid, isMaximizing),
                        Summary = $"{actor.ShipFaction}/{actor.ShipInSector}@{actor.AxialCoords} " +
                                  $"move→{destination.AxialCoords}",
                        ImmediateMate = false
                    });
                }
            }

            // Sorts by descending priority; List.Sort is not stable, so ties have no guaranteed
            // order.
            actions.Sort((x, y) => y.Priority.CompareTo(x.Priority));
            return actions;
        }

        /// <summary>
        /// Keeps the objective itself, candidates within MaxCandidateHexDistance of it, and ships
        /// that IsMateNearPromoDrone accepts at any distance.
        /// </summary>
        private static bool PassesCandidateHexFilter(
            ILogicSector actor,
            ILogicSector objective,
            IReadOnlyDictionary<Vector2Int, ILogicSector> grid,
            MinimaxState state)
        {
            if (actor == null || objective == null)
                return false;

            if (actor.AxialCoords == objective.AxialCoords)
                return true;

            if (GridCoordinates.HexDistance(actor.AxialCoords, objective.AxialCoords) <= state.MaxCandidateHexDistance)
                return true;

            // Strider posicional / doble flanco: no filtrar por distancia a la Madre.
            return AgentHardRules.IsMateNearPromoDrone(actor, grid);
        }

        /// <summary>
        /// True only when the resolution is valid and destroys the defender, and the target is the
        /// root objective square, an objective-faction Mother, or the current objective's square.
        /// </summary>
        private static bool IsImmediateMateAttack(
            ILogicSector actor,
            ILogicSector target,
            AttackResolution resolution,
            ILogicSector objective,
            MinimaxState state)
        {
            if (!resolution.IsValid || !resolution.IsDefenderDestroyedOnTarget)
                return false;

            if (target == null)
                return false;

            if (target.AxialCoords == state.ObjectiveCoords)
                return true;

            if (target.ShipInSector == ShipType.Mother && target.ShipFaction == state.ObjectiveFaction)
                return true;

            return objective != null && target.AxialCoords == objective.AxialCoords;
        }

        /// <summary>
        /// The attacker keeps attacks on the objective, on targets that IsSectorThreateningTarget
        /// flags against it, on ships that could destroy the Mother directly, and on
        /// objective-faction escorts within one hex. The defender keeps attacks on flagged targets
        /// and on lethal executors within 4 hexes.
        /// </summary>
        private static bool IsAttackRelevant(
            ILogicSector actor,
            ILogicSector target,
            ILogicSector objective,
            IReadOnlyDictionary<Vector2Int, ILogicSector> grid,
            bool isMaximizing)
        {
            if (target == null || objective == null)
                return false;

            if (target.AxialCoords == objective.AxialCoords)
                return true;

            if (isMaximizing)
            {
                if (MotherDefenseEvaluator.IsSectorThreateningTarget(target, objective, grid))
                    return true;

                if (objective.ShipInSector == ShipType.Mother)
                {
                    if (AttackRules.CanDestroyMotherDirectly(target, objective, grid))
                        return true;
                }

                if (target.ShipFaction == objective.ShipFaction &&
                    target.ShipInSector != ShipType.Mother &&
                    GridCoordinates.HexDistance(target.AxialCoords, objective.AxialCoords) <= 1)
                {
                    return true;
                }

                return false;
            }

            if (MotherDefenseEvaluator.IsSectorThreateningTarget(target, objective, grid))
                return true;

            if (AgentHardRules.IsLethalMateExecutor(target.ShipInSector) &&
                GridCoordinates.HexDistance(target.AxialCoords, objective.AxialCoords) <= 4)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Attacker moves must close distance to the objective: an actor at 3 hexes moving to a hex
        /// at distance 2 passes, but a move to another hex at distance 3 does not.
        /// </summary>
        private static bool IsMoveRelevant(
            ILogicSector actor,
            ILogicSector destination,
            ILogicSector objective,
            bool isMaximizing)
        {
            if (destination == null || objective == null || actor == null)
                return false;

            Vector2Int objAxial = objective.AxialCoords;
            int currentDist = GridCoordinates.HexDistance(actor.AxialCoords, objAxial);
            int destDist = GridCoordinates.HexDistance(destination.AxialCoords, objAxial);

            if (isMaximizing)
                return destDist < currentDist;

            // The Mother itself stands at distance 0, so only moves that step away pass, letting
            // it flee; other defenders must close in to shield it.
            if (actor.AxialCoords == objAxial)
                return destDist > currentDist || (destDist == currentDist && destDist > 0);

            return destDist < currentDist;
        }

        /// <summary>
        /// Weights add up so that an immediately mating attack (20,000) outranks a hit on the
        /// objective square (10,000), a defender hitting a lethal executor (4,000) and a hit on an
        /// adjacent escort (3,000); ship internal value times 10 separates the rest.
        /// </summary>
        private static int ScoreAttackPriority(
            ILogicSector attacker,
            ILogicSector target,
            ILogicSector objective,
            Dictionary<Vector2Int, ILogicSector> grid,
            bool immediateMate,
            bool isMaximizing)
        {
            int score = 0;

            if (immediateMate)
                score += 20_000;

            if (objective != null && target.AxialCoords == objective.AxialCoords)
                score += 10_000;

            if (objective != null &&
                target.ShipFaction == objective.ShipFaction &&
                target.ShipInSector != ShipType.Mother &&
                GridCoordinates.HexDistance(target.AxialCoords, objective.AxialCoords) <= 1)
            {
                score += 3_000;
            }

            if (!isMaximizing && AgentHardRules.IsLethalMateExecutor(target.ShipInSector))
                score += 4_000;

            if (target.GetShipData(out ShipData data))
                score += data.internalValue * 10;

            return score;
        }

        /// <summary>
        /// Attacker: a move giving check adds 4,000, closing in adds (10 - new distance) × 100, and
        /// ending where the Mother is attackable adds 500; from 3 hexes to 2 without check that is
        /// 800 or 1,300. Defender: the Mother stepping away adds 5,000, and any other defender
        /// closing in adds (6 - new distance) × 80, so 400 at distance 1.
        /// </summary>
        private static int ScoreMovePriority(
            ILogicSector ship,
            ILogicSector dest,
            ILogicSector objective,
            Dictionary<Vector2Int, ILogicSector> grid,
            bool isMaximizing)
        {
            if (ship == null || dest == null || objective == null)
                return 0;

            int score = 0;
            int destDist = GridCoordinates.HexDistance(dest.AxialCoords, objective.AxialCoords);
            int currentDist = GridCoordinates.HexDistance(ship.AxialCoords, objective.AxialCoords);

            if (isMaximizing)
            {
                if (WouldMoveGiveCheck(ship, dest, objective, grid))
                    score += 4_000;

                if (destDist < currentDist)
                    score += (10 - destDist) * 100;

                // Acercarse a rango de ataque directo.
                if (MotherDefenseEvaluator.IsSectorAttackableFrom(
                        SimulationGridBuilder.CreateHypotheticalDefender(ship, dest), objective, grid))
                {
                    score += 500;
                }
            }
            else
            {
                if (ship.AxialCoords == objective.AxialCoords && destDist > currentDist)
                    score += 5_000;
                else if (destDist < currentDist)
                    score += (6 - destDist) * 80;
            }

            return score;
        }

        /// <summary>
        /// Simulates the move, finds the Mother at its coordinates in the new grid, and asks
        /// HasLethalThreatToMother about the moving ship's faction; the temporary grid is handed
        /// back in finally on every path after it is built.
        /// </summary>
        private static bool WouldMoveGiveCheck(
            ILogicSector ship,
            ILogicSector destination,
            ILogicSector objectiveMother,
            Dictionary<Vector2Int, ILogicSector> grid)
        {
            if (ship == null || destination == null || objectiveMother == null || grid == null)
                return false;

            HeadlessLogicSector movedShip = SimulationGridBuilder.CreateHypotheticalDefender(ship, destination);
            Dictionary<Vector2Int, ILogicSector> simulated =
                SimulationGridBuilder.BuildGridAfterHypotheticalMove(ship, destination, grid, movedShip);

            if (simulated == null)
                return false;

            try
            {
                // If no Mother is found on that square after the move, the move is treated as
                // giving no check.
                if (!simulated.TryGetValue(objectiveMother.AxialCoords, out ILogicSector mother) ||
                    mother == null ||
                    mother.ShipInSector != ShipType.Mother)
                {
                    return false;
                }

                Dictionary<Vector2Int, ILogicSector> defenderAfter =
                    SimulationGridBuilder.BuildFactionPositions(simulated, ship.ShipFaction);

                return MotherCheckRules.HasLethalThreatToMother(
                    mother,
                    defenderAfter,
                    simulated);
            }
            finally
            {
                SimulationGridBuilder.ReturnSimulationGrid(simulated);
            }
        }

        /// <summary>
        /// Builds the child grid for an action: attacks reuse the resolution and remote flag chosen
        /// during generation, and moves place a hypothetical copy of the actor on the destination.
        /// Null means the action cannot be simulated, and callers skip it.
        /// </summary>
        private static Dictionary<Vector2Int, ILogicSector> ApplyAction(
            Dictionary<Vector2Int, ILogicSector> grid,
            in MinimaxAction action,
            MinimaxState state)
        {
            if (action.Actor == null || action.TargetOrDestination == null || grid == null)
                return null;

            if (action.IsAttack)
            {
                return SimulationGridBuilder.BuildGridAfterHypotheticalAttack(
                    action.Actor,
                    action.TargetOrDestination,
                    grid,
                    action.Resolution,
                    action.RemoteAttack);
            }

            HeadlessLogicSector destinationSector = SimulationGridBuilder.CreateHypotheticalDefender(
                action.Actor,
                action.TargetOrDestination);

            return SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                action.Actor,
                action.TargetOrDestination,
                grid,
                destinationSector);
        }

        /// <summary>
        /// Mutable search state shared by every Minimax call of one analysis; the limits are copied
        /// once from the normalized options.
        /// </summary>
        private sealed class MinimaxState
        {
            public int NodesVisited;
            public bool StoppedByBudget;
            public int MaxNodes;
            public long DeadlineTimestamp;
            public int MaxReachMoves;
            public int MaxCandidates;
            public int MaxActionsPerNode;
            public int MaxCandidateHexDistance;
            /// <summary>
            /// Depth of the current iteration, used to detect the root and to turn remaining depth
            /// into plies spent for score penalties.
            /// </summary>
            public int RootDepth;
            public Faction ActingFaction;
            public Faction ObjectiveFaction;
            /// <summary>
            /// Set once at the root; ResolveObjective falls back to a scan when the Mother has left
            /// these coordinates.
            /// </summary>
            public Vector2Int ObjectiveCoords;
            public ShipLogicAgentParameters Parameters;
            public LegalMoveFilterMode MoveFilterMode;
            /// <summary>
            /// BestLine holds the captured root line with the best score so far; CurrentPath is the
            /// stack of steps from the root to the node being searched.
            /// </summary>
            public List<ExchangeLineStep> BestLine = new List<ExchangeLineStep>();
            public List<ExchangeLineStep> CurrentPath = new List<ExchangeLineStep>();
        }

        /// <summary>
        /// One candidate move or attack, carrying its sort priority, a readable summary and whether
        /// it mates at once.
        /// </summary>
        private struct MinimaxAction
        {
            public ILogicSector Actor;
            public bool IsAttack;
            public ILogicSector TargetOrDestination;
            public bool RemoteAttack;
            /// <summary>
            /// Left at default for moves; only attacks carry a resolution.
            /// </summary>
            public AttackResolution Resolution;
            public int Priority;
            public string Summary;
            public bool ImmediateMate;
        }
    }
}
