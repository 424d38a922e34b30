/*
 * Runs a bounded, depth-limited search around one objective ship. It decides whether a short line
 * of attacks and moves forces mate on the objective's faction, takes the objective out of threat,
 * or hits a piece that threatens it. Analyze normalizes the options, checks that some ship can
 * plausibly reach the objective, clones the grid and calls Search. Search alternates sides and
 * asks GenerateRelevantActions for ranked actions, each carrying its own simulated grid, which
 * Search hands back to SimulationGridBuilder after exploring or skipping it. A SearchState shared
 * by all recursion frames holds the budgets, the objective's root identity, the found flags and
 * the shortest line, which become the report.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Defense;
using UnityEngine;

namespace TelreVia.Ship.Logic.Lookahead
{
    /// <summary>
    /// Analisi locale su un'astronave/fazione objective: mate, fuga e minaccia su cattura (solo relativo all'objective).
    /// Usa <see cref="SimulationGridBuilder"/>, <see cref="EnemyThreatLookahead.SelectBestAttackResolution"/>,
    /// <see cref="MotherDefenseEvaluator"/> e <see cref="MotherCheckRules"/>.
    /// </summary>
    public static class LocalObjectiveAnalyzer
    {
        /// <summary>
        /// Analyze clamps MaxDepth into 0..4 with this value, so a request for 7 plies still
        /// searches at most 4.
        /// </summary>
        private const int MaxDepthClamp = 4;

        /// <summary>
        /// Per-thread scratch reused by GenerateRelevantActions for move destinations, attack
        /// targets and both factions' position maps. Their contents are only valid inside one
        /// GenerateRelevantActions call. That call finishes before Search recurses, so deeper nodes
        /// on the same thread can refill them without disturbing a parent.
        /// </summary>
        private static readonly ThreadLocal<(List<ILogicSector> Legal, List<ILogicSector> DestTargets,
            Dictionary<Vector2Int, ILogicSector> Friends, Dictionary<Vector2Int, ILogicSector> Enemies)> MoveHotScratch =
            new ThreadLocal<(List<ILogicSector>, List<ILogicSector>,
                Dictionary<Vector2Int, ILogicSector>, Dictionary<Vector2Int, ILogicSector>)>(() =>
                (new List<ILogicSector>(32),
                 new List<ILogicSector>(16),
                 new Dictionary<Vector2Int, ILogicSector>(32),
                 new Dictionary<Vector2Int, ILogicSector>(32)));

        /// <summary>
        /// Mutable state shared by every Search frame of one Analyze call. Found flags raised
        /// anywhere in the tree stop the rest of the search for the matching query. The Objective
        /// fields record the objective as it was at the root, so simulated grids can re-find it.
        /// </summary>
        private sealed class SearchState
        {
            /// <summary>
            /// Counts expanded actions, one per branch taken, and is compared against MaxNodes
            /// before each expansion.
            /// </summary>
            public int NodesVisited;
            public bool StoppedByBudget;
            public bool FoundMate;
            public bool FoundEscape;
            public bool FoundCaptureThreat;
            public LocalObjectiveQuery Query;
            public ShipLogicAgentParameters Parameters;
            public LegalMoveFilterMode MoveFilterMode;
            public int MaxActionsPerNode;
            public int MaxNodes;
            public int MaxReachMoves;
            public int MaxCandidates;
            public Faction ActingFaction;
            public Vector2Int ObjectiveCoords;
            public ShipType ObjectiveShipType;
            public Faction ObjectiveFaction;
            /// <summary>
            /// Replaced by a fresh copy of the current path in CaptureBestLine, so it never shares
            /// storage with the live path list.
            /// </summary>
            public List<ExchangeLineStep> BestLine = new List<ExchangeLineStep>();
        }

        /// <summary>
        /// One candidate attack or move together with the grid it produces. Because this is a
        /// struct, code that releases GridAfter writes the copy back into the list so the null is
        /// seen later.
        /// </summary>
        private struct RankedAction
        {
            public ILogicSector Actor;
            public bool IsAttack;
            /// <summary>
            /// Holds the attacked sector when IsAttack is true and the destination sector for a
            /// move.
            /// </summary>
            public ILogicSector TargetOrDestination;
            public bool RemoteAttack;
            public AttackResolution Resolution;
            /// <summary>
            /// Owned by this action until Search recurses into it and returns it, or releases it
            /// unused through ReturnUnusedActionGrids.
            /// </summary>
            public Dictionary<Vector2Int, ILogicSector> GridAfter;
            public int Rank;
            public string Summary;
            public bool AchievesMate;
            public bool AchievesEscape;
            public bool AchievesCaptureThreat;
        }

        /// <summary>
        /// Keeps ships of the acting faction, plus opposite-faction ships when
        /// ShouldIncludeOppositeFaction allows, that pass TryScoreReachableCandidate. It sorts them
        /// by hex distance to the objective and keeps the nearest MaxCandidates. Example: distances
        /// 3, 1, 2 with MaxCandidates 2 give the ships at distances 1 and 2. List.Sort is not
        /// stable, so ships at equal distance can come out in either order.
        /// </summary>
        public static List<ILogicSector> CollectCandidateShips(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ILogicSector objective,
            LocalObjectiveOptions options)
        {
            List<ILogicSector> list = new List<ILogicSector>();
            // Null inputs or no acting faction give an empty list, which Analyze treats as "no
            // search".
            if (gridMap == null || objective == null || options == null || options.ActingFaction == Faction.None)
                return list;

            int maxReach = Mathf.Max(0, options.MaxReachMoves);
            int max = Mathf.Max(0, options.MaxCandidates);
            if (max == 0) return list;

            // The opponent is only considered when at least two plies are searched, because with
            // one ply only the acting faction moves.
            bool includeOpponent = ShouldIncludeOppositeFaction(options);
            Faction opp = SimulationGridBuilder.OppositeFaction(options.ActingFaction);
            List<(ILogicSector Sector, int Distance)> reachable = new List<(ILogicSector, int)>();

            foreach (ILogicSector sector in gridMap.Values)
            {
                if (sector == null || sector.ShipInSector == ShipType.None)
                    continue;
                if (sector.ShipFaction != options.ActingFaction && !(includeOpponent && sector.ShipFaction == opp))
                    continue;

                int distance;
                // Reachability is measured against the objective's current coordinates;
                // TryScoreReachableCandidate also decides whether the objective ship itself may be
                // a candidate.
                if (!TryScoreReachableCandidate(
                        sector, objective, objective.AxialCoords, options.ActingFaction,
                        options.Query, gridMap, maxReach, options.MoveFilterMode, out distance))
                    continue;

                reachable.Add((sector, distance));
            }

            reachable.Sort(static (a, b) => a.Distance.CompareTo(b.Distance));
            int take = Mathf.Min(max, reachable.Count);
            for (int i = 0; i < take; i++)
                list.Add(reachable[i].Sector);

            return list;
        }

        /// <summary>
        /// Runs Analyze on a copy of the options with the Mate query forced and returns only the
        /// mate flag.
        /// </summary>
        [Obsolete("Solo test/legacy. Detect mate produzione: MinimaxMateAnalyzer.AnalyzeMate.")]
        public static bool CanForceMate(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ILogicSector objective,
            LocalObjectiveOptions options = null)
        {
            LocalObjectiveOptions merged = CloneOptions(options, LocalObjectiveQuery.Mate);
            return Analyze(gridMap, objective, merged).CanForceMate;
        }

        /// <summary>
        /// Runs Analyze on a copy of the options with the Escape query forced; the caller's options
        /// object is left untouched.
        /// </summary>
        public static bool CanEscape(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ILogicSector objective,
            LocalObjectiveOptions options = null)
        {
            LocalObjectiveOptions merged = CloneOptions(options, LocalObjectiveQuery.Escape);
            return Analyze(gridMap, objective, merged).CanEscape;
        }

        /// <summary>
        /// Runs Analyze on a copy of the options with the CaptureThreat query forced.
        /// </summary>
        public static bool CanCaptureThreat(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ILogicSector objective,
            LocalObjectiveOptions options = null)
        {
            LocalObjectiveOptions merged = CloneOptions(options, LocalObjectiveQuery.CaptureThreat);
            return Analyze(gridMap, objective, merged).CanCaptureThreat;
        }

        /// <summary>
        /// Makes a new options object with every field copied and Query replaced. Analyze
        /// normalizes options in place, so the wrappers pass this copy to keep the caller's object
        /// unchanged. A null source gives default options with only Query set.
        /// </summary>
        private static LocalObjectiveOptions CloneOptions(LocalObjectiveOptions source, LocalObjectiveQuery query)
        {
            if (source == null)
            {
                return new LocalObjectiveOptions { Query = query };
            }

            return new LocalObjectiveOptions
            {
                ActingFaction = source.ActingFaction,
                MaxReachMoves = source.MaxReachMoves,
                MaxCandidates = source.MaxCandidates,
                MaxDepth = source.MaxDepth,
                MaxActionsPerNode = source.MaxActionsPerNode,
                MaxNodes = source.MaxNodes,
                Query = query,
                Parameters = source.Parameters,
                MoveFilterMode = source.MoveFilterMode
            };
        }

        /// <summary>
        /// Normalizes options in place, so a caller passing its own object sees it changed. For
        /// example, MaxDepth 7 becomes 4 and MaxActionsPerNode 0 becomes 1. It then gathers root
        /// candidates and runs Search on a cloned grid. Finally it copies the SearchState results
        /// into a new report.
        /// </summary>
        public static LocalObjectiveReport Analyze(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ILogicSector objective,
            LocalObjectiveOptions options = null)
        {
            if (options == null) options = new LocalObjectiveOptions();
            if (options.Parameters == null) options.Parameters = ShipLogicAgentParameters.Default;
            options.MaxDepth = Mathf.Clamp(options.MaxDepth, 0, MaxDepthClamp);
            options.MaxReachMoves = Mathf.Max(0, options.MaxReachMoves);
            options.MaxCandidates = Mathf.Max(0, options.MaxCandidates);
            options.MaxActionsPerNode = Mathf.Max(1, options.MaxActionsPerNode);
            options.MaxNodes = Mathf.Max(1, options.MaxNodes);

            LocalObjectiveReport report = new LocalObjectiveReport();
            // Without a grid, an objective or an acting faction, the report is returned with no
            // candidates and all flags false.
            if (gridMap == null || objective == null || options.ActingFaction == Faction.None)
                return report;

            List<ILogicSector> candidates = CollectCandidateShips(gridMap, objective, options);
            report.CandidateShips = candidates;

            // Records the objective's root coordinates, type and faction, which ResolveObjective
            // and the detectors use to find it again after simulated moves and captures.
            SearchState state = new SearchState
            {
                Query = options.Query,
                Parameters = options.Parameters,
                MoveFilterMode = options.MoveFilterMode,
                MaxActionsPerNode = options.MaxActionsPerNode,
                MaxNodes = options.MaxNodes,
                MaxReachMoves = options.MaxReachMoves,
                MaxCandidates = options.MaxCandidates,
                ActingFaction = options.ActingFaction,
                ObjectiveCoords = objective.AxialCoords,
                ObjectiveShipType = objective.ShipInSector,
                ObjectiveFaction = objective.ShipFaction
            };

            // Root candidates only decide whether the search runs at all. Each node recomputes its
            // own candidates with CollectCandidatesOnGrid.
            if (options.MaxDepth > 0 && candidates.Count > 0)
            {
                // The search works only on this clone, which is handed back to the builder when
                // Search returns, so the caller's grid is never modified.
                Dictionary<Vector2Int, ILogicSector> rootGrid = SimulationGridBuilder.CloneGridMapForSimulation(gridMap);
                List<ExchangeLineStep> path = new List<ExchangeLineStep>();
                // The acting faction takes the first ply.
                Search(rootGrid, options.ActingFaction, options.MaxDepth, path, state);
                SimulationGridBuilder.ReturnSimulationGrid(rootGrid);
            }

            report.NodesVisited = state.NodesVisited;
            report.StoppedByBudget = state.StoppedByBudget;
            report.CanForceMate = state.FoundMate;
            report.CanEscape = state.FoundEscape;
            report.CanCaptureThreat = state.FoundCaptureThreat;
            // The report gets an array copy of the best line and a summary joining each step's
            // text with " | ".
            report.BestLine = state.BestLine.ToArray();
            report.BestLineSummary = FormatLineSummary(state.BestLine);
            return report;
        }

        /// <summary>
        /// Depth-first search. Each node checks the early stops, re-resolves the objective,
        /// generates ranked actions and expands at most MaxActionsPerNode of them in rank order,
        /// each costing one node. A mate action is recorded and not explored further. Escape and
        /// capture-threat actions are recorded and, unless they match the query, also searched
        /// deeper. The flags are set by whichever side's action reaches a condition; no win or loss
        /// is scored between the sides.
        /// </summary>
        private static void Search(
            Dictionary<Vector2Int, ILogicSector> grid,
            Faction sideToMove,
            int remainingDepth,
            List<ExchangeLineStep> path,
            SearchState state)
        {
            // The Any query also stops here once mate is found, because WantsMate counts Any as a
            // mate query.
            if (state.FoundMate && WantsMate(state.Query))
                return;
            if (state.FoundEscape && state.Query == LocalObjectiveQuery.Escape)
                return;
            if (state.FoundCaptureThreat && state.Query == LocalObjectiveQuery.CaptureThreat)
                return;

            if (remainingDepth <= 0) return;

            // The budget is checked before actions are generated, so an exhausted budget creates
            // no simulated grids.
            if (state.NodesVisited >= state.MaxNodes)
            {
                state.StoppedByBudget = true;
                return;
            }

            // Null when the objective was captured or, for a non-Mother, moved away from its root
            // coordinates. In that case CollectCandidatesOnGrid returns nothing and this branch
            // ends.
            ILogicSector objective = ResolveObjective(grid, state);
            List<RankedAction> actions = GenerateRelevantActions(grid, sideToMove, objective, state);
            // Only the best-ranked branches are expanded, and ranking puts mate, then escape, then
            // capture threat first.
            int branchLimit = Mathf.Min(state.MaxActionsPerNode, actions.Count);

            for (int i = 0; i < branchLimit; i++)
            {
                // When the budget runs out midway, the grids of the remaining in-range branches
                // are returned before leaving.
                if (state.NodesVisited >= state.MaxNodes)
                {
                    state.StoppedByBudget = true;
                    ReturnUnusedActionGrids(actions, i, branchLimit);
                    return;
                }

                RankedAction action = actions[i];
                state.NodesVisited++;

                // path holds the line from the root to this action; each step is pushed here and
                // popped before moving to the next sibling.
                path.Add(new ExchangeLineStep(
                    action.Actor, action.IsAttack, action.TargetOrDestination,
                    action.RemoteAttack, action.Summary));

                // DetectsMate reports mate only for Mate or Any queries, both of which WantsMate
                // accepts, so this branch always ends the node after recording the line and
                // releasing the grid.
                if (action.AchievesMate)
                {
                    state.FoundMate = true;
                    CaptureBestLine(path, state);
                    path.RemoveAt(path.Count - 1);
                    SimulationGridBuilder.ReturnSimulationGrid(action.GridAfter);
                    action.GridAfter = null;
                    actions[i] = action;
                    if (WantsMate(state.Query))
                    {
                        ReturnUnusedActionGrids(actions, i + 1, branchLimit);
                        return;
                    }
                }
                else
                {
                    // Under Any, an escape is recorded but the search continues deeper through
                    // this action.
                    if (action.AchievesEscape)
                    {
                        state.FoundEscape = true;
                        CaptureBestLine(path, state);
                        if (state.Query == LocalObjectiveQuery.Escape)
                        {
                            path.RemoveAt(path.Count - 1);
                            SimulationGridBuilder.ReturnSimulationGrid(action.GridAfter);
                            action.GridAfter = null;
                            actions[i] = action;
                            ReturnUnusedActionGrids(actions, i + 1, branchLimit);
                            return;
                        }
                    }

                    // A single attack can set both escape and capture threat; the second
                    // CaptureBestLine call sees a line of equal length with the same first step
                    // and leaves it unchanged.
                    if (action.AchievesCaptureThreat)
                    {
                        state.FoundCaptureThreat = true;
                        CaptureBestLine(path, state);
                        if (state.Query == LocalObjectiveQuery.CaptureThreat)
                        {
                            path.RemoveAt(path.Count - 1);
                            SimulationGridBuilder.ReturnSimulationGrid(action.GridAfter);
                            action.GridAfter = null;
                            actions[i] = action;
                            ReturnUnusedActionGrids(actions, i + 1, branchLimit);
                            return;
                        }
                    }

                    // The grid is handed over to the other side before the child search, and
                    // released only after the child returns.
                    Faction nextSide = SimulationGridBuilder.OppositeFaction(sideToMove);
                    SimulationGridBuilder.SimulateTurnHandoff(action.GridAfter, nextSide);
                    Search(action.GridAfter, nextSide, remainingDepth - 1, path, state);
                    SimulationGridBuilder.ReturnSimulationGrid(action.GridAfter);
                    action.GridAfter = null;
                    actions[i] = action;
                    path.RemoveAt(path.Count - 1);

                    // These checks pass a goal found deeper in the tree upward. Each level
                    // releases its untried sibling grids and returns.
                    if (state.FoundMate && WantsMate(state.Query))
                    {
                        ReturnUnusedActionGrids(actions, i + 1, branchLimit);
                        return;
                    }
                    if (state.FoundEscape && state.Query == LocalObjectiveQuery.Escape)
                    {
                        ReturnUnusedActionGrids(actions, i + 1, branchLimit);
                        return;
                    }
                    if (state.FoundCaptureThreat && state.Query == LocalObjectiveQuery.CaptureThreat)
                    {
                        ReturnUnusedActionGrids(actions, i + 1, branchLimit);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the grids of actions in [fromInclusive, toExclusive) to the builder, clamped to
        /// the list length. Each entry is nulled and written back so the same grid is not returned
        /// twice.
        /// </summary>
        private static void ReturnUnusedActionGrids(List<RankedAction> actions, int fromInclusive, int toExclusive)
        {
            if (actions == null) return;
            for (int j = fromInclusive; j < toExclusive && j < actions.Count; j++)
            {
                RankedAction unused = actions[j];
                SimulationGridBuilder.ReturnSimulationGrid(unused.GridAfter);
                unused.GridAfter = null;
                actions[j] = unused;
            }
        }

        /// <summary>
        /// For each candidate of the side to move, this gets its legal moves and attack targets and
        /// drops those not relevant to the objective. It simulates each remaining action into a new
        /// grid, flags mate, escape and capture threat, and sorts by RankAction with the highest
        /// first.
        /// </summary>
        private static List<RankedAction> GenerateRelevantActions(
            Dictionary<Vector2Int, ILogicSector> grid,
            Faction sideToMove,
            ILogicSector objective,
            SearchState state)
        {
            List<RankedAction> actions = new List<RankedAction>();
            if (grid == null || sideToMove == Faction.None) return actions;

            // Candidates are limited by MaxReachMoves and MaxCandidates on this node's grid.
            List<ILogicSector> candidateSectors = CollectCandidatesOnGrid(grid, objective, sideToMove, state);
            var (moveLegalScratch, moveDestTargetScratch, moveFriendScratch, moveEnemyScratch) = MoveHotScratch.Value;

            // Both factions' position maps are filled once per node and shared by every actor's
            // move generation below.
            SimulationGridBuilder.FillFactionPositions(grid, sideToMove, moveFriendScratch);
            SimulationGridBuilder.FillFactionPositions(grid, SimulationGridBuilder.OppositeFaction(sideToMove), moveEnemyScratch);

            for (int i = 0; i < candidateSectors.Count; i++)
            {
                ILogicSector actor = candidateSectors[i];
                if (actor == null || actor.ShipInSector == ShipType.None) continue;

                // The code treats the first output list as move destinations and the second as
                // sectors it can attack, which must hold a ship to be used.
                LegalMoveFilter.GetMovesInto(actor, grid, sideToMove,
                    moveFriendScratch, moveEnemyScratch,
                    null, 0, state.MoveFilterMode, moveLegalScratch, moveDestTargetScratch);

                for (int j = 0; j < moveDestTargetScratch.Count; j++)
                {
                    ILogicSector target = moveDestTargetScratch[j];
                    if (target == null || target.ShipInSector == ShipType.None) continue;
                    // The relevance filter runs before SelectBestAttackResolution and grid
                    // building, so unrelated attacks cost no simulation.
                    if (!IsAttackRelevantToObjective(actor, target, objective, grid, state)) continue;

                    (AttackResolution resolution, bool remote) =
                        EnemyThreatLookahead.SelectBestAttackResolution(
                            actor, target, grid, state.Parameters);
                    if (!resolution.IsValid) continue;

                    Dictionary<Vector2Int, ILogicSector> gridAfter =
                        SimulationGridBuilder.BuildGridAfterHypotheticalAttack(actor, target, grid, resolution, remote);
                    if (gridAfter == null) continue;

                    // Mate may come from the attack resolution killing the objective. Escape
                    // treats the actor as the mover. Capture threat is judged on the grid before
                    // the attack, asking only whether the target threatened the objective, not how
                    // the attack ends.
                    bool mateReached = DetectsMate(gridAfter, state, resolution, target);
                    bool escapeReached = DetectsEscape(grid, gridAfter, actor, objective, state, isAttack: true);
                    bool threatReached = DetectsCaptureThreat(target, objective, grid, state);

                    actions.Add(new RankedAction
                    {
                        Actor = actor,
                        IsAttack = true,
                        TargetOrDestination = target,
                        RemoteAttack = remote,
                        Resolution = resolution,
                        GridAfter = gridAfter,
                        Rank = RankAction(mateReached, escapeReached, threatReached, true, target, objective),
                        Summary = FormatAttackSummary(actor, target, remote, resolution),
                        AchievesMate = mateReached,
                        AchievesEscape = escapeReached,
                        AchievesCaptureThreat = threatReached
                    });
                }

                for (int j = 0; j < moveLegalScratch.Count; j++)
                {
                    ILogicSector destination = moveLegalScratch[j];
                    if (destination == null) continue;
                    if (!IsMoveRelevantToObjective(actor, destination, objective, grid, state))
                        continue;

                    // The hypothetical ship stands for the actor at its destination and is used
                    // both to build the new grid and as the mover in the escape check.
                    HeadlessLogicSector hypothetical = SimulationGridBuilder.CreateHypotheticalDefender(actor, destination);
                    Dictionary<Vector2Int, ILogicSector> gridAfter =
                        SimulationGridBuilder.BuildGridAfterHypotheticalMove(actor, destination, grid, hypothetical);
                    if (gridAfter == null) continue;

                    // A move has no resolution or target, so only the after-grid checks in
                    // DetectsMate can report mate.
                    bool mateReached = DetectsMate(gridAfter, state, default, null);
                    bool escapeReached = DetectsEscape(grid, gridAfter, hypothetical, objective, state, isAttack: false);

                    actions.Add(new RankedAction
                    {
                        Actor = actor,
                        IsAttack = false,
                        TargetOrDestination = destination,
                        RemoteAttack = false,
                        Resolution = default,
                        GridAfter = gridAfter,
                        Rank = RankAction(mateReached, escapeReached, false, false, destination, objective),
                        Summary = $"{actor.ShipFaction}/{actor.ShipInSector}@{actor.AxialCoords} move → {destination.AxialCoords}",
                        AchievesMate = mateReached,
                        AchievesEscape = escapeReached,
                        AchievesCaptureThreat = false
                    });
                }
            }

            // Sorts from highest to lowest Rank. The sort is not stable, so actions with equal
            // rank keep no fixed order.
            actions.Sort(static (x, y) => y.Rank.CompareTo(x.Rank));
            return actions;
        }

        /// <summary>
        /// Works like CollectCandidateShips for a search node. It takes only the side to move and
        /// the budgets stored in SearchState, and measures distance from the objective's root
        /// coordinates.
        /// </summary>
        private static List<ILogicSector> CollectCandidatesOnGrid(
            Dictionary<Vector2Int, ILogicSector> grid,
            ILogicSector objective,
            Faction sideToMove,
            SearchState state)
        {
            List<ILogicSector> list = new List<ILogicSector>();
            // Without an objective there are no candidates, so the node produces no actions.
            if (objective == null) return list;

            ILogicSector focusObjective = objective;
            // Falls back to resolving the objective through the state when the given sector is
            // empty, and keeps the given sector if that also fails.
            if (focusObjective.ShipInSector == ShipType.None)
                focusObjective = ResolveObjective(grid, state) ?? focusObjective;

            List<(ILogicSector Sector, int Distance)> reachable = new List<(ILogicSector, int)>();
            foreach (ILogicSector sector in grid.Values)
            {
                if (sector == null || sector.ShipInSector == ShipType.None) continue;
                if (sector.ShipFaction != sideToMove) continue;
                // The distance prefilter uses the root coordinates, while the reachability search
                // aims at the focus objective's current position.
                if (!TryScoreReachableCandidate(
                        sector, focusObjective, state.ObjectiveCoords, sideToMove,
                        state.Query, grid, state.MaxReachMoves, state.MoveFilterMode, out int distance))
                    continue;

                reachable.Add((sector, distance));
            }

            reachable.Sort(static (a, b) => a.Distance.CompareTo(b.Distance));
            int take = Mathf.Min(state.MaxCandidates, reachable.Count);
            for (int i = 0; i < take; i++)
                list.Add(reachable[i].Sector);

            return list;
        }

        /// <summary>
        /// Candidato utile verso l'objective: il pezzo objective stesso sul nodo osservato nel lookahead, oppure
        /// altre navi raggiungibili in &lt;= MaxReachMoves verso l'objective.
        /// </summary>
        private static bool TryScoreReachableCandidate(
            ILogicSector sector,
            ILogicSector objectiveFocus,
            Vector2Int objectiveCoords,
            Faction sideFaction,
            LocalObjectiveQuery query,
            IReadOnlyDictionary<Vector2Int, ILogicSector> grid,
            int maxReachMoves,
            LegalMoveFilterMode moveFilterMode,
            out int distance)
        {
            // distance is always assigned, even when false is returned, and is the hex distance to
            // objectiveCoords.
            distance = GridCoordinates.HexDistance(sector.AxialCoords, objectiveCoords);

            // A ship on the objective's square counts only for Escape or Any queries and only when
            // it belongs to the faction being considered.
            if (sector.AxialCoords == objectiveCoords)
            {
                if (!(query == LocalObjectiveQuery.Escape || query == LocalObjectiveQuery.Any))
                    return false;
                if (sector.ShipFaction != sideFaction)
                    return false;
            }

            int maxStepPerMove = EstimateMaxStepPerMove(sector);
            // This is a cheap bound applied before the move search. With a largest step of 2 and
            // MaxReachMoves 1, the limit is 1*2+2 = 4 hexes, so a ship 5 hexes away is rejected at
            // once.
            if (distance > maxReachMoves * maxStepPerMove + maxStepPerMove)
                return false;

            if (!CanReachObjectiveWithinMoves(sector, objectiveFocus, grid, maxReachMoves, moveFilterMode))
                return false;

            return true;
        }

        /// <summary>
        /// Plausibilita' di raggiungere l'objective entro maxReachMoves turni.
        /// BFS livellato sulle mosse legali fornite da <see cref="LegalMoveFilter"/>.
        /// </summary>
        private static bool CanReachObjectiveWithinMoves(
            ILogicSector ship,
            ILogicSector objective,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int maxReachMoves,
            LegalMoveFilterMode mode)
        {
            // Any null input gives false.
            if (ship == null || objective == null || gridMap == null) return false;
            if (ship == objective || ship.AxialCoords == objective.AxialCoords) return true;

            // A friendly ship's goal is to end adjacent to the objective; an enemy ship's goal is
            // to be able to attack it.
            bool friendly = ship.ShipFaction == objective.ShipFaction && ship.ShipFaction != Faction.None;
            if (friendly && GridCoordinates.HexDistance(ship.AxialCoords, objective.AxialCoords) <= 1)
                return true;
            // With no moves allowed, a friendly ship not already adjacent fails, and an enemy ship
            // succeeds only if it can attack from where it stands.
            if (maxReachMoves <= 0)
            {
                if (friendly)
                {
                    return false;
                }

                return MotherDefenseEvaluator.IsSectorAttackableFrom(ship, objective, gridMap);
            }

            // Breadth-first search by turns. Squares are deduplicated by coordinates, and each
            // frontier entry is a hypothetical copy of the ship on a reached square. With
            // MaxReachMoves 2, the first turn expands the ship's own moves and the second expands
            // moves from those squares.
            HashSet<Vector2Int> visited = new HashSet<Vector2Int> { ship.AxialCoords };
            List<ILogicSector> frontier = new List<ILogicSector> { ship };

            for (int turn = 0; turn < maxReachMoves; turn++)
            {
                List<ILogicSector> next = new List<ILogicSector>();
                for (int f = 0; f < frontier.Count; f++)
                {
                    ILogicSector activeShip = frontier[f];
                    // Position maps are rebuilt from the unchanged gridMap for every frontier
                    // ship.
                    Dictionary<Vector2Int, ILogicSector> friendPositions =
                        SimulationGridBuilder.BuildFactionPositions(gridMap, activeShip.ShipFaction);
                    Dictionary<Vector2Int, ILogicSector> enemyPositions =
                        SimulationGridBuilder.BuildFactionPositions(gridMap, SimulationGridBuilder.OppositeFaction(activeShip.ShipFaction));

                    LegalMoveFilter.GetMoves(
                        activeShip,
                        gridMap,
                        activeShip.ShipFaction,
                        friendPositions,
                        enemyPositions,
                        null,
                        0,
                        mode,
                        out List<ILogicSector> legalMoves,
                        out List<ILogicSector> destTargets);

                    // An enemy ship that can already target the objective's square is done without
                    // moving.
                    if (!friendly)
                    {
                        for (int nt = 0; nt < destTargets.Count; nt++)
                        {
                            ILogicSector nTarget = destTargets[nt];
                            if (nTarget != null && nTarget.AxialCoords == objective.AxialCoords)
                                return true;
                        }
                    }

                    for (int m = 0; m < legalMoves.Count; m++)
                    {
                        ILogicSector dest = legalMoves[m];
                        // visited.Add returns false for a square seen before, so each square is
                        // expanded at most once.
                        if (dest == null || !visited.Add(dest.AxialCoords))
                            continue;

                        if (dest.AxialCoords == objective.AxialCoords)
                            return true;
                        if (friendly && GridCoordinates.HexDistance(dest.AxialCoords, objective.AxialCoords) <= 1)
                            return true;
                        // An enemy ship succeeds on a square from which the objective is
                        // attackable.
                        if (!friendly && MotherDefenseEvaluator.IsSectorAttackableFrom(
                                SimulationGridBuilder.CreateHypotheticalDefender(activeShip, dest),
                                objective,
                                gridMap))
                            return true;

                        next.Add(SimulationGridBuilder.CreateHypotheticalDefender(activeShip, dest));
                    }
                }

                frontier = next;
                // Stops early when a turn reaches no new squares.
                if (frontier.Count == 0) break;
            }

            return false;
        }

        private static bool IsAttackRelevantToObjective(
            ILogicSector actor,
            ILogicSector target,
            ILogicSector objective,
            IReadOnlyDictionary<Vector2Int, ILogicSector> grid,
            SearchState state)
        {
            // An attack is relevant when its target is the objective, threatens the objective, or
            // could destroy a Mother objective directly. It is also relevant when the target sits
            // on the root coordinates, or is the objective faction's Mother when the objective was
            // a Mother.
            if (target == null) return false;
            if (objective != null && target.AxialCoords == objective.AxialCoords)
                return true;

            if (objective != null && MotherDefenseEvaluator.IsSectorThreateningTarget(target, objective, grid))
                return true;

            if (objective != null && objective.ShipInSector == ShipType.Mother &&
                AttackRules.CanDestroyMotherDirectly(target, objective, grid))
                return true;

            if (target.AxialCoords == state.ObjectiveCoords)
                return true;

            if (state.ObjectiveShipType == ShipType.Mother && target.ShipInSector == ShipType.Mother &&
                target.ShipFaction == state.ObjectiveFaction)
                return true;

            return false;
        }

        private static bool IsMoveRelevantToObjective(
            ILogicSector actor,
            ILogicSector destination,
            ILogicSector objective,
            IReadOnlyDictionary<Vector2Int, ILogicSector> grid,
            SearchState state)
        {
            if (destination == null) return false;

            // Falls back to the root coordinates when the objective could not be resolved.
            Vector2Int objectiveCoords = objective != null ? objective.AxialCoords : state.ObjectiveCoords;
            int currentDistance = GridCoordinates.HexDistance(actor.AxialCoords, objectiveCoords);
            int afterDistance = GridCoordinates.HexDistance(destination.AxialCoords, objectiveCoords);

            // Example: an actor 3 hexes away moving to 2 hexes away is relevant here. A sideways
            // move that stays at 3 is relevant only if the objective is attackable from the new
            // square.
            if (afterDistance < currentDistance) return true;
            // When the actor is the piece on the objective square its current distance is 0, so
            // every move it makes counts as relevant.
            if (actor.AxialCoords == objectiveCoords && afterDistance > currentDistance) return true;

            HeadlessLogicSector after = SimulationGridBuilder.CreateHypotheticalDefender(actor, destination);
            ILogicSector target = objective;
            if (target == null && grid != null && grid.TryGetValue(state.ObjectiveCoords, out ILogicSector mapped))
                target = mapped;

            if (target != null && MotherDefenseEvaluator.IsSectorAttackableFrom(after, target, grid))
                return true;

            return false;
        }

        private static bool DetectsMate(
            Dictionary<Vector2Int, ILogicSector> gridAfter,
            SearchState state,
            AttackResolution resolution,
            ILogicSector attackTarget)
        {
            // Only Mate and Any queries look for mate.
            if (!WantsMate(state.Query) && state.Query != LocalObjectiveQuery.Any)
                return false;

            // Mate by a direct kill: the attack destroyed the defender on the root coordinates, or
            // a Mother of the objective's faction.
            if (resolution.IsValid && resolution.IsDefenderDestroyedOnTarget &&
                attackTarget != null &&
                (attackTarget.AxialCoords == state.ObjectiveCoords ||
                 (attackTarget.ShipInSector == ShipType.Mother && attackTarget.ShipFaction == state.ObjectiveFaction)))
                return true;

            ILogicSector afterMother = FindFactionMother(gridAfter, state.ObjectiveFaction);
            // A Mother objective whose faction has no Mother left after the action counts as
            // mated.
            if (state.ObjectiveShipType == ShipType.Mother && afterMother == null)
                return true;

            // For a non-Mother objective whose faction has no Mother on the grid, or with no
            // objective faction, there is no mate.
            if (afterMother == null || state.ObjectiveFaction == Faction.None)
                return false;

            Dictionary<Vector2Int, ILogicSector> friendPositions =
                SimulationGridBuilder.BuildFactionPositions(gridAfter, state.ObjectiveFaction);
            Dictionary<Vector2Int, ILogicSector> enemyPositions =
                SimulationGridBuilder.BuildFactionPositions(gridAfter, SimulationGridBuilder.OppositeFaction(state.ObjectiveFaction));

            // Otherwise mate means MotherCheckRules reports Checkmate for the objective's faction
            // on the grid after the action.
            MotherCheckResult check = MotherCheckRules.Evaluate(
                state.ObjectiveFaction, gridAfter, friendPositions, enemyPositions);
            return check != null && check.State == MotherCheckState.Checkmate;
        }

        private static bool DetectsEscape(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridBefore,
            Dictionary<Vector2Int, ILogicSector> gridAfter,
            ILogicSector movedOrActor,
            ILogicSector objectiveBefore,
            SearchState state,
            bool isAttack)
        {
            // Only Escape and Any queries look for escape.
            if (state.Query != LocalObjectiveQuery.Escape && state.Query != LocalObjectiveQuery.Any)
                return false;

            ILogicSector objectiveAfter = ResolveObjective(gridAfter, state);
            // If the objective can no longer be resolved after the action, nothing has escaped.
            if (objectiveAfter == null)
                return false;

            // Without the given objective, the pre-action objective is looked up at the root
            // coordinates of the previous grid.
            ILogicSector beforeObjective = objectiveBefore ?? (gridBefore != null &&
                                                               gridBefore.TryGetValue(state.ObjectiveCoords, out var b)
                ? b
                : null);

            bool threatenedBefore = IsObjectivelyThreatened(beforeObjective, gridBefore);
            bool threatenedAfter = IsObjectivelyThreatened(objectiveAfter, gridAfter);

            // An escape needs the objective to be threatened before and unthreatened after; an
            // objective never threatened cannot escape.
            return threatenedBefore && !threatenedAfter;
        }

        private static bool DetectsCaptureThreat(
            ILogicSector attackTarget,
            ILogicSector objective,
            IReadOnlyDictionary<Vector2Int, ILogicSector> grid,
            SearchState state)
        {
            // Only CaptureThreat and Any queries look for capture threats.
            if (state.Query != LocalObjectiveQuery.CaptureThreat &&
                state.Query != LocalObjectiveQuery.Any)
                return false;

            ILogicSector focus = objective;
            if (focus == null && grid != null && grid.TryGetValue(state.ObjectiveCoords, out var gridObj))
                focus = gridObj;
            if (focus == null || attackTarget == null)
                return false;

            // True when the attacked piece threatens the objective's sector, or can destroy a
            // Mother objective directly.
            if (MotherDefenseEvaluator.IsSectorThreateningTarget(attackTarget, focus, grid))
                return true;

            return focus.ShipInSector == ShipType.Mother &&
                   AttackRules.CanDestroyMotherDirectly(attackTarget, focus, grid);
        }

        private static bool IsObjectivelyThreatened(
            ILogicSector objective,
            IReadOnlyDictionary<Vector2Int, ILogicSector> grid)
        {
            // An empty or missing objective is never threatened.
            if (objective == null || grid == null || objective.ShipInSector == ShipType.None)
                return false;

            Faction enemy = SimulationGridBuilder.OppositeFaction(objective.ShipFaction);
            // Threatened when any ship of the opposite faction can destroy a Mother objective
            // directly or threatens the objective's sector.
            foreach (ILogicSector attacker in SimulationGridBuilder.EnumerateFactionShips(grid, enemy))
            {
                if (attacker == null) continue;

                if (objective.ShipInSector == ShipType.Mother &&
                    AttackRules.CanDestroyMotherDirectly(attacker, objective, grid))
                    return true;

                if (MotherDefenseEvaluator.IsSectorThreateningTarget(attacker, objective, grid))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The weights keep the categories strictly ordered. Mate (10000) beats escape, threat,
        /// attack and distance together (5000+3000+100+50 = 8150), and escape beats the rest
        /// (3150). Example: an attack that is a capture threat, on a target 2 hexes from the
        /// objective, scores 3000+100+48 = 3148. A plain move to a square 1 hex away scores 49.
        /// </summary>
        private static int RankAction(
            bool mate, bool escape, bool captureThreat,
            bool isAttack,
            ILogicSector targetOrDest,
            ILogicSector objective)
        {
            int score = 0;
            if (mate) score += 10000;
            if (escape) score += 5000;
            if (captureThreat) score += 3000;
            if (isAttack) score += 100;

            if (objective != null && targetOrDest != null)
            {
                int dist = GridCoordinates.HexDistance(targetOrDest.AxialCoords, objective.AxialCoords);
                // Closeness adds 50 minus the distance, so squares 50 or more hexes away add
                // nothing.
                score += 50 - Mathf.Min(50, dist);
            }

            return score;
        }

        private static ILogicSector ResolveObjective(
            Dictionary<Vector2Int, ILogicSector> grid,
            SearchState state)
        {
            // Returns the ship on the root coordinates if its faction matches, or if no faction
            // was recorded. Failing that, for a Mother objective it returns that faction's Mother
            // wherever it is, otherwise null.
            if (grid == null) return null;
            if (grid.TryGetValue(state.ObjectiveCoords, out ILogicSector sector) &&
                sector != null && sector.ShipInSector != ShipType.None)
            {
                if (state.ObjectiveFaction == Faction.None || sector.ShipFaction == state.ObjectiveFaction)
                    return sector;
            }

            if (state.ObjectiveShipType == ShipType.Mother && state.ObjectiveFaction != Faction.None)
                return FindFactionMother(grid, state.ObjectiveFaction);

            return null;
        }

        private static ILogicSector FindFactionMother(
            IReadOnlyDictionary<Vector2Int, ILogicSector> grid,
            Faction faction)
        {
            // Returns the first matching Mother in the dictionary's enumeration order.
            if (grid == null || faction == Faction.None) return null;
            foreach (ILogicSector s in grid.Values)
            {
                if (s != null && s.ShipInSector == ShipType.Mother && s.ShipFaction == faction)
                    return s;
            }

            return null;
        }

        private static bool ShouldIncludeOppositeFaction(LocalObjectiveOptions options)
        {
            // Escape never includes the opponent; the other queries include it only when at least
            // two plies are searched.
            if (options.MaxDepth <= 1) return false;
            return options.Query == LocalObjectiveQuery.Any ||
                   options.Query == LocalObjectiveQuery.Mate ||
                   options.Query == LocalObjectiveQuery.CaptureThreat;
        }

        private static int EstimateMaxStepPerMove(ILogicSector ship)
        {
            // Uses the largest of the horizontal, vertical and oblique movement values, at least
            // 1, and 1 when no ship data is available.
            if (ship == null || !ship.GetShipData(out ShipData data))
                return 1;
            int max = Mathf.Max(data.horizontalMovement, data.verticalMovement);
            max = Mathf.Max(max, data.obliqueMovement);
            return Mathf.Max(1, max);
        }

        private static bool WantsMate(LocalObjectiveQuery query)
        {
            // Any is treated as a mate query, so Any stops as soon as mate is found.
            return query == LocalObjectiveQuery.Mate || query == LocalObjectiveQuery.Any;
        }

        /// <summary>
        /// Keeps the shortest line, and the first one found wins a tie. Example: a best line of 3
        /// steps is replaced by a 2-step line. Under Any, an equal-length line that starts with an
        /// attack replaces one that starts with a move.
        /// </summary>
        private static void CaptureBestLine(List<ExchangeLineStep> path, SearchState state)
        {
            if (state.BestLine.Count == 0 || path.Count < state.BestLine.Count)
            {
                state.BestLine = new List<ExchangeLineStep>(path);
                return;
            }

            bool isAnyMode = state.Query == LocalObjectiveQuery.Any;
            if (isAnyMode && path.Count == state.BestLine.Count && path.Count > 0)
            {
                if (path[0].IsAttack && !state.BestLine[0].IsAttack)
                    state.BestLine = new List<ExchangeLineStep>(path);
            }
        }

        private static string FormatLineSummary(List<ExchangeLineStep> line)
        {
            // Returns an empty string for no line, otherwise each step's summary joined with " |
            // ".
            if (line == null || line.Count == 0) return string.Empty;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < line.Count; i++)
            {
                if (i > 0) sb.Append(" | ");
                sb.Append(line[i].Summary);
            }

            return sb.ToString();
        }

        private static string FormatAttackSummary(
            ILogicSector actor,
            ILogicSector target,
            bool remote,
            AttackResolution resolution)
        {
            // The text names the actor's faction, type and coordinates, whether the attack is
            // remote or melee, the target coordinates and the resolution outcome.
            string type = remote ? "remote-attack" : "melee-attack";
            return $"{actor.ShipFaction}/{actor.ShipInSector}@{actor.AxialCoords} {type} → {target.AxialCoords} ({resolution.Outcome})";
        }
    }
}
