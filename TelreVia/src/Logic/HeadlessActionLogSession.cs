/*
 * Scores the board for Red and Blue after a committed action, and records each score with its
 * change since the previous call. The previous scores live in this object, so the same instance
 * has to be reused across turns for the deltas to compare consecutive turns. Results are written
 * into the caller's decision context.
 */
using System;
using TelreVia.Grid;
using TelreVia.Ship;
using TelreVia.Ship.Logic;
using TelreVia.Ship.Logic.Policy;
using TelreVia.Ship.Logic.Scoring;

namespace TelreVia.Logic
{
    /// <summary>
    /// Stato headless-only: valutazione della board per fazione e relativo delta tra turni.
    /// </summary>
    public sealed class HeadlessActionLogSession
    {
        public bool LogBoardEvalEachTurn { get; set; } = true;
        public FactionSimulationWeights RedWeights { get; set; }
        public FactionSimulationWeights BlueWeights { get; set; }
        public int? PrevBoardEvalRed { get; set; }
        public int? PrevBoardEvalBlue { get; set; }
        public Action<string> Emit { get; set; }

        /// <summary>
        /// Does nothing when logging is disabled or the map is null, leaving both the context and
        /// the stored previous scores unchanged.
        /// </summary>
        public void ApplyPostCommitBoardEval(
            ref SimulationActionDecisionContext decisionContext,
            System.Collections.Generic.IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap,
            AiGamePhase gamePhase)
        {
            if (!LogBoardEvalEachTurn || gridMap == null)
            {
                return;
            }

            // Missing faction weights fall back to PlayModeSimulationConfig.DefaultWeights. A null
            // parameter set for the phase falls back to ShipLogicAgentParameters.Default.
            ShipLogicAgentParameters redParams =
                (RedWeights ?? PlayModeSimulationConfig.DefaultWeights).GetAgentParameters(gamePhase)
                ?? ShipLogicAgentParameters.Default;
            ShipLogicAgentParameters blueParams =
                (BlueWeights ?? PlayModeSimulationConfig.DefaultWeights).GetAgentParameters(gamePhase)
                ?? ShipLogicAgentParameters.Default;

            int boardRedAfter = BoardPositionEvaluator.Evaluate(
                gridMap,
                Faction.Red,
                redParams,
                new BoardEvalContext(),
                gamePhase);
            int boardBlueAfter = BoardPositionEvaluator.Evaluate(
                gridMap,
                Faction.Blue,
                blueParams,
                new BoardEvalContext(),
                gamePhase);

            // The delta is null on the first call. Example: a previous Red score of 120 and a new
            // one of 135 give 15.
            int? deltaRed = PrevBoardEvalRed.HasValue
                ? boardRedAfter - PrevBoardEvalRed.Value
                : null;
            int? deltaBlue = PrevBoardEvalBlue.HasValue
                ? boardBlueAfter - PrevBoardEvalBlue.Value
                : null;

            // Stored only after the deltas are computed, so each delta compares against the call
            // before.
            PrevBoardEvalRed = boardRedAfter;
            PrevBoardEvalBlue = boardBlueAfter;

            decisionContext.BoardEvalRed = boardRedAfter;
            decisionContext.BoardEvalBlue = boardBlueAfter;
            decisionContext.BoardEvalDeltaRed = deltaRed;
            decisionContext.BoardEvalDeltaBlue = deltaBlue;
        }
    }
}
