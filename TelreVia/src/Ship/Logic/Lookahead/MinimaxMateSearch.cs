/*
 * Carries the limits and the result of a minimax mate search. MinimaxOptions bounds depth, node
 * count, time, candidates and actions per node. MinimaxMateResult reports whether a forced mate
 * line was found, its score and move line, the depth reached, the nodes visited, and whether a
 * budget cut the search short.
 */
using System.Collections.Generic;
using TelreVia.Logic;
using UnityEngine;

namespace TelreVia.Ship.Logic.Lookahead
{
    public readonly struct MinimaxMateResult
    {
        /// <summary>指定の陣営から見て勝ち筋（マテライン）を発見できたか</summary>
        public bool CanForceMate { get; }

        /// <summary>局面を評価したスコア</summary>
        public int Evaluation { get; }

        /// <summary>発見された勝ち筋の手順</summary>
        public IReadOnlyList<ExchangeLineStep> BestLine { get; }

        /// <summary>探索が到達した深さ</summary>
        public int DepthReached { get; }

        /// <summary>探索ノード数</summary>
        public int NodesVisited { get; }

        /// <summary>探索が時間・ノード数制限で打ち切られたか</summary>
        public bool StoppedByBudget { get; }

        /// <summary>
        /// isForced maps to CanForceMate and score to Evaluation. The line reference is stored as
        /// given, so changing the passed list later also changes BestLine.
        /// </summary>
        public MinimaxMateResult(
            bool isForced,
            int score,
            int depthReached,
            int nodesVisited,
            bool stoppedByBudget,
            IReadOnlyList<ExchangeLineStep> line)
        {
            CanForceMate = isForced;
            Evaluation = score;
            DepthReached = depthReached;
            NodesVisited = nodesVisited;
            StoppedByBudget = stoppedByBudget;
            BestLine = line;
        }
    }

    /// <summary>
    /// Limits for the mate search. The defaults allow depth 3, at most 2000 nodes and 5000 ms.
    /// </summary>
    public sealed class MinimaxOptions
    {
        public ShipLogicAgentParameters Parameters { get; set; }
        
        // 合法手フィルタの設定
        public LegalMoveFilterMode MoveFilterMode { get; set; }
        
        // 探索の上限設定
        public int MaxDepth { get; set; } = 3;
        public int MaxNodes { get; set; } = 2000;
        /// <summary>
        /// Node and time caps are set separately. StoppedByBudget in the result reports that the
        /// search was cut off by such a limit.
        /// </summary>
        public int MaxMs { get; set; } = 5000;
        public int MaxReachMoves { get; set; } = 2;
        public int MaxCandidates { get; set; } = 6;
        public int MaxActionsPerNode { get; set; } = 10;
        /// <summary>
        /// Ranges are axial hex distances, as in GridCoordinates.HexDistance.
        /// </summary>
        public int MaxCandidateHexDistance { get; set; } = 5;
        
        public bool UseIterativeDeepening { get; set; } = true; // 反復深化
    }
}
