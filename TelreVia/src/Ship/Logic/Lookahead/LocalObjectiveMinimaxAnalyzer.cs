/*
 * Holds plain data for a bounded local search: settable options with defaults, an immutable step
 * type for recorded lines, and a mutable report of results. Nothing here runs a search; a caller
 * reads the options and fills the report. ExchangeLineStep is also what the escort minimax pushes
 * onto its current and best lines.
 */
using System;
using System.Collections.Generic;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Policy;
using TelreVia.Ship.Logic.Scoring;
using UnityEngine;

namespace TelreVia.Ship.Logic.Lookahead
{
    public sealed class LocalObjectiveOptions
    {
        public Faction ActingFaction { get; set; }

        /// <summary>
        /// Defaults: 2 reach moves, 6 candidates, depth 2, 4 actions per node, 200 nodes, all
        /// objectives.
        /// </summary>
        public int MaxReachMoves { get; set; } = 2;

        public int MaxCandidates { get; set; } = 6;
        public int MaxDepth { get; set; } = 2;
        public int MaxActionsPerNode { get; set; } = 4;
        public int MaxNodes { get; set; } = 200;
        public LocalObjectiveQuery Query { get; set; } = LocalObjectiveQuery.Any;
        /// <summary>
        /// Null here would be replaced by the default parameters, as in the escort analyzer's
        /// Analyze.
        /// </summary>
        public ShipLogicAgentParameters Parameters { get; set; }
        /// <summary>
        /// Left unset, this holds the enum's zero value, whereas the escort analyzer sets
        /// RawGeometry explicitly.
        /// </summary>
        public LegalMoveFilterMode MoveFilterMode { get; set; }
    }

    /// <summary>
    /// A readonly struct, so a copy in a best line keeps its field values after the path is popped,
    /// though Actor and TargetOrDestination still refer to live sector objects.
    /// </summary>
    public readonly struct ExchangeLineStep
    {
        public ExchangeLineStep(
            ILogicSector actor,
            bool isAttack,
            ILogicSector targetOrDestination,
            bool remoteAttack,
            string summary)
        {
            Actor = actor;
            IsAttack = isAttack;
            TargetOrDestination = targetOrDestination;
            RemoteAttack = remoteAttack;
            // Null becomes empty, so ToString never returns null.
            Summary = summary ?? string.Empty;
        }

        public ILogicSector Actor { get; }
        public bool IsAttack { get; }
        public ILogicSector TargetOrDestination { get; }
        public bool RemoteAttack { get; }
        public string Summary { get; }

        public override string ToString() => Summary;
    }

    public sealed class LocalObjectiveReport
    {
        /// <summary>
        /// Starts as empty arrays and an empty string rather than null, so readers can iterate
        /// before any result is stored.
        /// </summary>
        public IReadOnlyList<ILogicSector> CandidateShips { get; set; } = Array.Empty<ILogicSector>();
        public IReadOnlyList<ExchangeLineStep> BestLine { get; set; } = Array.Empty<ExchangeLineStep>();
        public string BestLineSummary { get; set; } = string.Empty;
        public int NodesVisited { get; set; }
        public bool StoppedByBudget { get; set; }
        /// <summary>
        /// The three verdict flags start false until set.
        /// </summary>
        public bool CanForceMate { get; set; }
        public bool CanEscape { get; set; }
        public bool CanCaptureThreat { get; set; }
    }
}
