// SuicideMoveGuard: blocca destinazioni dove il pezzo verrebbe mangiato al turno
// successivo dell'avversario (matto in 1 escluso).

using System.Collections.Generic;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Lookahead;
using UnityEngine;

namespace TelreVia.Ship.Logic.Policy
{
    /// <summary>
    /// Hard filter against destinations the opponent can capture on its next turn. For ordinary
    /// moves, the only exception is a move that checkmates the enemy Mother.
    /// </summary>
    public static class SuicideMoveGuard
    {
        /// <summary>
        /// Vero se BlockLethalDestinations e dest è catturabile nel prossimo turno avversario.
        /// </summary>
        public static bool ShouldRejectMoveAsSuicideUnlessMate(
            ILogicSector shipSector,
            ILogicSector destination,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters)
        {
            if (shipSector == null || destination == null || gridMap == null)
                return false;
            if (parameters == null)
                parameters = ShipLogicAgentParameters.Default;
            // The guard is disabled entirely when BlockLethalDestinations is false; null
            // parameters fall back to the default set.
            if (!parameters.BlockLethalDestinations)
                return false;
            // Below the root depth of enemy lookahead the guard answers false, so simulated moves
            // are never rejected by it.
            if (!EnemyThreatLookahead.IsAtRootEnemyLookaheadDepth)
                return false;

            // Usa enemyPositions se fornito (sets già pronti per turno), altrimenti li ricalcola
            IReadOnlyDictionary<Vector2Int, ILogicSector> resolvedEnemyPositions = enemyPositions
                ?? SimulationGridBuilder.BuildFactionPositions(
                    gridMap,
                    SimulationGridBuilder.OppositeFaction(shipSector.ShipFaction));

            // The enemy positions passed by the caller are used when present; when null, they are
            // rebuilt from the opposite faction on every call.
            bool destroyed = EnemyThreatLookahead.WouldBeDestroyedByEnemyNextTurn(
                shipSector, destination, gridMap, resolvedEnemyPositions, parameters);
            // A destination that cannot be captured is accepted without running the costlier
            // checkmate simulation.
            if (destroyed == false)
                return false;
            // Eccezione: se questa mossa consegna matto alla Mother avversaria, vale il rischio.
            return !WouldMoveDeliverCheckmateToEnemyMother(shipSector, destination, gridMap);
        }

        public static bool IsSuicidalDronePromotionDestination(
            ILogicSector droneSector,
            ILogicSector destination,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters)
        {
            // Only a drone whose destination would promote it is checked; any other move returns
            // false here.
            if (droneSector == null || destination == null || gridMap == null
                || droneSector.ShipInSector != ShipType.Drone
                || !PromotionRules.WouldPromoteDrone(destination, ShipType.Drone, droneSector.ShipFaction, gridMap))
                return false;
            // Unlike the general guard, this one neither rebuilds missing enemy positions nor
            // checks lookahead depth, and it makes no checkmate exception. With no enemies listed
            // it returns false.
            if (enemyPositions == null || enemyPositions.Count == 0)
                return false;
            if (parameters == null)
                parameters = ShipLogicAgentParameters.Default;
            if (!parameters.BlockLethalDestinations)
                return false;
            return EnemyThreatLookahead.WouldBeDestroyedByEnemyNextTurn(
                droneSector, destination, gridMap, enemyPositions, parameters);
        }

        public static bool WouldMoveDeliverCheckmateToEnemyMother(
            ILogicSector shipSector,
            ILogicSector destination,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (shipSector == null || destination == null || gridMap == null)
                return false;
            Faction enemyFaction = SimulationGridBuilder.OppositeFaction(shipSector.ShipFaction);
            if (enemyFaction == Faction.None)
                return false;
            // A simulated copy of the ship standing on the destination goes into a hypothetical
            // grid, and both faction maps are rebuilt from that grid.
            HeadlessLogicSector sim = SimulationGridBuilder.CreateHypotheticalDefender(shipSector, destination);
            Dictionary<Vector2Int, ILogicSector> after = SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                shipSector, destination, gridMap, sim);
            // Without a hypothetical grid no checkmate can be shown, so the move gets no
            // exception.
            if (after == null)
                return false;
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPos = SimulationGridBuilder.BuildFactionPositions(after, enemyFaction);
            IReadOnlyDictionary<Vector2Int, ILogicSector> defenderPos =
                SimulationGridBuilder.BuildFactionPositions(after, shipSector.ShipFaction);
            var checkResult = MotherCheckRules.Evaluate(enemyFaction, after, enemyPos, defenderPos);
            // Only Checkmate counts; a plain check on the enemy Mother does not justify a losing
            // move.
            return checkResult.State == MotherCheckState.Checkmate;
        }
    }
}
