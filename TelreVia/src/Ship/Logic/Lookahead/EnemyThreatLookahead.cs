/*
 * Predicts the opposing side's reply on simulated copies of the board, so the ship AI can tell
 * whether a move or an attack leaves a unit open to attack or destruction one or two enemy actions
 * ahead. Single-turn checks build a hypothetical grid through SimulationGridBuilder. They then
 * test which enemies can reach the defender's cell and whether a close or remote strike from them
 * would be lethal. Two-turn checks run TrySimulateEnemyLookaheadChain, which takes the
 * highest-scoring enemy action at each step from TryFindBestEnemyActionForShip, follow the
 * defender's cell through those actions, and then apply the single-turn check to the resulting
 * board. A thread-local depth counter is raised while a chain runs, which stops
 * WouldAttackerDieAfterResolution from starting a nested chain. Finished chains can be memoised in
 * LookaheadSimulationCache, which ClearLookaheadSimulationCache empties.
 */
using System;
using System.Collections.Generic;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Lookahead;
using TelreVia.Ship.Logic.Scoring;
using UnityEngine;

namespace TelreVia.Ship.Logic.Lookahead
{
    /// <summary>
    /// Двухходовая проверка: после вашего хода на новой клетке противник может атаковать отряд.
    /// </summary>
    internal static class EnemyThreatLookahead
    {
        /// <summary>
        /// Потоково-локальная глубина вложенной симуляции хода врага.
        /// Значение &gt; 0 отключает рекурсивный двухходовой просчёт ответов противника.
        /// </summary>
        private static readonly System.Threading.ThreadLocal<int> EnemyLookaheadSimulationDepth =
            new System.Threading.ThreadLocal<int>(() => 0);

        /// <summary>
        /// True only when no TrySimulateEnemyLookaheadChain call is in progress on the current
        /// thread. WouldAttackerDieAfterResolution checks it, and that method is reached during
        /// chain simulation through TryFindBestEnemyActionForShip and SelectBestAttackResolution;
        /// attack evaluations made inside a chain therefore stop at the one-turn check.
        /// </summary>
        internal static bool IsAtRootEnemyLookaheadDepth => EnemyLookaheadSimulationDepth.Value == 0;

        /// <summary>
        /// Обмен выгоден, если чистая выгода положительна и не меньше порога из параметров (защита от плохих мен).
        /// </summary>
        internal static bool IsDecisiveKillTradeAcceptable(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus = 0)
        {
            // Without a target there is no trade to weigh.
            if (targetSector == null)
                return false;
            // A kill on a mother is judged only by whether the attacker can destroy it outright;
            // the value trade and threshold below are not consulted for it.
            if (targetSector.ShipInSector == ShipType.Mother)
                return AttackRules.CanDestroyMotherDirectly(attackerSector, targetSector, gridMap, formationAttackBonus);

            // Both conditions must hold, so the gain has to be strictly positive even when the
            // threshold is zero or negative. Example: a target worth 50 and an attacker worth 30
            // give 20, which passes a threshold of 10 and fails one of 25.
            int netTradeValue = ComputeNetTradeValue(attackerSector, targetSector, gridMap, parameters);
            return netTradeValue > 0 && netTradeValue >= parameters.AcceptableSacrificeNetThreshold;
        }

        /// <summary>
        /// Returns the target's effective value minus the attacker's, both taken from
        /// ShipLogicAgent.GetEffectiveInternalValue on the given grid; a positive result means the
        /// attacker is worth less than what it removes.
        /// </summary>
        internal static int ComputeNetTradeValue(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters)
        {
            int attackerValue = ShipLogicAgent.GetEffectiveInternalValue(attackerSector, gridMap, parameters);
            int targetValue = ShipLogicAgent.GetEffectiveInternalValue(targetSector, gridMap, parameters);
            return targetValue - attackerValue;
        }

        /// <summary>
        /// Reports whether the resolution removes the unit on the given target's cell; an invalid
        /// resolution or a null target never counts.
        /// </summary>
        internal static bool IsDecisiveKillOnPrimaryTarget(
            TelreVia.Logic.AttackResolution resolution,
            ILogicSector targetSector)
        {
            if (targetSector == null || !resolution.IsValid) return false;

            // The resolution's target is matched by axial coordinates, so a result that destroys a
            // ship on some other cell is not counted as a kill of this target.
            if (resolution.Outcome == AttackOutcomeKind.TargetDestroyed &&
                resolution.TargetSector != null &&
                resolution.TargetSector.AxialCoords == targetSector.AxialCoords)
                return true;

            // An escort sacrifice on the target's cell also counts as decisive here;
            // IsAttackSuicidalNextTurn excludes that outcome on its own before treating a kill as
            // a reason to accept risk.
            return resolution.Outcome == AttackOutcomeKind.EscortSacrificed &&
                   resolution.TargetSector != null &&
                   resolution.TargetSector.AxialCoords == targetSector.AxialCoords;
        }

        /// <summary>
        /// Состояние атакующей заранее на клетке после гипотетической атаки (ведомый при победе перемещается).
        /// </summary>
        internal static bool TryGetAttackerSectorAfterHypotheticalAttack(
            ILogicSector attackerSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridAfterAttack,
            TelreVia.Logic.AttackResolution resolution,
            bool remoteAttack,
            out ILogicSector attackerAfter)
        {
            // The out value stays null on every false path, including when the resolution already
            // destroys the attacker.
            attackerAfter = null;
            if (attackerSector == null || gridAfterAttack == null || resolution.IsAttackerDestroyed)
                return false;

            // When the resolution says the attacker advances (the answer depends on remoteAttack),
            // its new cell is the target's cell; otherwise it stays on its starting cell.
            var attackerCell = attackerSector.AxialCoords;
            if (resolution.ShouldAdvanceAttackerIntoTarget(remoteAttack) && resolution.TargetSector != null)
                attackerCell = resolution.TargetSector.AxialCoords;

            // The cell must still hold a ship of the attacker's faction, so an empty cell or an
            // enemy occupant means the attacker is treated as gone.
            return gridAfterAttack.TryGetValue(attackerCell, out attackerAfter) &&
                   attackerAfter != null &&
                   attackerAfter.ShipInSector != ShipType.None &&
                   attackerAfter.ShipFaction == attackerSector.ShipFaction;
        }

        /// <summary>
        /// Finds the single highest-scoring action for one enemy ship. It first scores every
        /// worthwhile attack on a defender-faction ship, then every reachable move, with all scores
        /// competing for one shared bestScore. It returns false when nothing scores or the chosen
        /// attack has no board.
        /// </summary>
        internal static bool TryFindBestEnemyActionForShip(
            ILogicSector enemySector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Dictionary<Vector2Int, ILogicSector> defenderPositions,
            Faction defenderFaction,
            ShipLogicAgentParameters parameters,
            out EnemyActionCandidate best)
        {
            best = default;
            if (enemySector == null || gridMap == null)
                return false;

            // A single movement query yields both the cells the ship can move to and the sectors
            // it can attack.
            var (reachable, attackable) = MovementRules.GetReachableAndAttackableSectors(enemySector, gridMap);
            int bestScore = int.MinValue;
            EnemyActionCandidate bestAttack = default;

            if (attackable != null)
            {
                for (int i = 0; i < attackable.Count; i++)
                {
                    var target = attackable[i];
                    // Only occupied cells of the defending faction count as targets; empty
                    // attackable cells and same-side ships are skipped.
                    if (target == null || target.ShipInSector == ShipType.None || target.ShipFaction != defenderFaction)
                        continue;
                    // Attacks rejected by the agent's worthwhileness test are never scored, so
                    // they cannot win however high their evaluation would be.
                    if (!ShipLogicAgent.IsAttackWorthwhile(enemySector, target, gridMap, 0, parameters, defenderPositions))
                        continue;

                    int evaluationScore = ShipLogicAgent.EvaluateAttackTarget(
                        enemySector, target, gridMap, parameters, 0, defenderPositions);
                    // The cheap score check comes before resolving the attack and building a
                    // board. Only a strictly higher score replaces the current best, so among
                    // equal scores the first one found stays.
                    if (evaluationScore <= bestScore)
                        continue;

                    var (resolution, remoteAttack) = SelectBestAttackResolution(
                        enemySector, target, gridMap, parameters, 0, defenderPositions);
                    // bestScore is updated only after both the resolution and the board succeed,
                    // so a high-scoring attack that cannot be simulated does not block
                    // lower-scoring valid ones.
                    if (!resolution.IsValid)
                        continue;

                    var gridAfterAttack = SimulationGridBuilder.BuildGridAfterHypotheticalAttack(
                        enemySector, target, gridMap, resolution, remoteAttack);
                    if (gridAfterAttack == null)
                        continue;

                    bestScore = evaluationScore;
                    bestAttack = new EnemyActionCandidate(
                        enemySector,
                        true,
                        target,
                        remoteAttack,
                        resolution,
                        gridAfterAttack,
                        evaluationScore);
                }
            }

            ILogicSector bestMoveTarget = null;
            int bestMoveScore = int.MinValue;
            if (reachable != null)
            {
                for (int i = 0; i < reachable.Count; i++)
                {
                    var destination = reachable[i];
                    if (destination == null)
                        continue;

                    int moveScore = ShipLogicAgent.EvaluateMoveDestination(
                        enemySector, destination, parameters, gridMap, defenderPositions, false, 0);
                    // Moves are compared against bestScore, which already holds the best attack
                    // score. A move is therefore kept only if it strictly beats every attack, and
                    // on a tie the attack stays preferred.
                    if (moveScore <= bestScore)
                        continue;

                    bestScore = moveScore;
                    // bestMoveScore keeps the move's own score for the candidate, because
                    // bestScore is shared with attacks.
                    bestMoveScore = moveScore;
                    bestMoveTarget = destination;
                }
            }

            // A chosen move takes precedence over the stored attack, since it only got here by
            // outscoring it.
            if (bestMoveTarget != null)
            {
                // The moving ship is recreated at its destination so that the board after the move
                // carries it on the new cell.
                var hypotheticalDefender = SimulationGridBuilder.CreateHypotheticalDefender(enemySector, bestMoveTarget);
                var gridAfterMove = SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                    enemySector, bestMoveTarget, gridMap, hypotheticalDefender);
                if (gridAfterMove == null)
                    return false;

                // A move candidate carries a default attack resolution and RemoteAttack set to
                // false, so consumers must check IsAttack before reading them.
                best = new EnemyActionCandidate(
                    enemySector,
                    false,
                    bestMoveTarget,
                    false,
                    default,
                    gridAfterMove,
                    bestMoveScore);
                return true;
            }

            // Reached when no move won. It fails if nothing scored at all or the stored attack has
            // no board.
            if (bestScore == int.MinValue || bestAttack.GridAfter == null)
                return false;

            best = bestAttack;
            return true;
        }

        /// <summary>
        /// Follows the defender through each simulated enemy action. It answers true if any step
        /// kills the defender, if the defender is lost track of, or if an enemy could destroy it
        /// next turn on the board left after the last action.
        /// </summary>
        internal static bool IsDefenderLethallyThreatenedAfterEnemyLookahead(
            ILogicSector defenderOnGrid,
            IReadOnlyList<ShipLogicAgent.SimulatedEnemyAction> actions,
            Faction enemyFaction)
        {
            if (defenderOnGrid == null || actions == null || actions.Count == 0)
                return false;

            foreach (var action in actions)
            {
                // An attack in the chain that is lethal on the defender's current cell ends the
                // check at once.
                if (action.IsAttack && action.AttackResolution.IsValid &&
                    SimulationGridBuilder.IsLethalAttackOutcomeForDefender(action.AttackResolution, defenderOnGrid.AxialCoords))
                {
                    return true;
                }

                // defenderOnGrid is reassigned at each step, so later actions are tested against
                // the defender's updated cell. If it can no longer be found as a same-faction
                // ship, it is assumed destroyed.
                if (!TryGetDefenderOnGridAfterEnemyAction(defenderOnGrid, action, out defenderOnGrid))
                    return true;
            }

            if (defenderOnGrid == null)
                return true;

            var lastAction = actions[actions.Count - 1];
            var defenderFaction = SimulationGridBuilder.OppositeFaction(enemyFaction);
            // The last action's board is copied into a new dictionary first, so the handoff edits
            // the copy and not the GridAfter that the action list, and a cached chain, still
            // reference.
            var gridAfterEnemyTurn = new Dictionary<Vector2Int, ILogicSector>(lastAction.GridAfter);
            // The handoff runs for the defending faction on the copied board before enemy threats
            // are measured on it.
            SimulationGridBuilder.SimulateTurnHandoff(gridAfterEnemyTurn, defenderFaction);

            // A defender missing from the handed-off board counts as destroyed.
            if (!gridAfterEnemyTurn.TryGetValue(defenderOnGrid.AxialCoords, out var defenderOnBoard))
                return true;

            // Enemy positions are rebuilt from this board, so ships that moved or were removed
            // during the chain are seen where they now are.
            var defenderPositionsOnBoard = SimulationGridBuilder.BuildFactionPositions(gridAfterEnemyTurn, enemyFaction);
            return WouldBeDestroyedByEnemyNextTurnOnGrid(defenderOnBoard, gridAfterEnemyTurn, defenderPositionsOnBoard);
        }

        /// <summary>
        /// Uses the same tracking as the lethal check but asks whether any enemy could attack the
        /// defender after the chain. Here, losing track of the defender returns false instead of
        /// true, and attacks inside the chain are not tested for lethality.
        /// </summary>
        internal static bool IsDefenderAttackableAfterEnemyLookahead(
            ILogicSector defenderOnGrid,
            IReadOnlyList<ShipLogicAgent.SimulatedEnemyAction> actions,
            Faction enemyFaction)
        {
            if (defenderOnGrid == null || actions == null || actions.Count == 0)
                return false;

            foreach (var action in actions)
            {
                if (!TryGetDefenderOnGridAfterEnemyAction(defenderOnGrid, action, out defenderOnGrid))
                    return false;
            }

            if (defenderOnGrid == null)
                return false;

            var lastAction = actions[actions.Count - 1];
            var defenderFaction = SimulationGridBuilder.OppositeFaction(enemyFaction);
            var gridAfterEnemyTurn = new Dictionary<Vector2Int, ILogicSector>(lastAction.GridAfter);
            SimulationGridBuilder.SimulateTurnHandoff(gridAfterEnemyTurn, defenderFaction);

            if (!gridAfterEnemyTurn.TryGetValue(defenderOnGrid.AxialCoords, out var defenderOnBoard))
                return false;

            var defenderPositionsOnBoard = SimulationGridBuilder.BuildFactionPositions(gridAfterEnemyTurn, enemyFaction);
            // Only reachability is tested here and no attack is resolved, so a threat that would
            // not kill still returns true.
            return IsAttackableByEnemyNextTurnOnGrid(defenderOnBoard, gridAfterEnemyTurn, defenderPositionsOnBoard);
        }

        /// <summary>
        /// После атаки противника защитник мог сместиться на клетку цели (щиток). В симуляции обновляем координаты.
        /// </summary>
        internal static bool TryGetDefenderOnGridAfterEnemyAction(
            ILogicSector defenderOnGrid,
            ShipLogicAgent.SimulatedEnemyAction enemyAction,
            out ILogicSector defenderAfter)
        {
            // The out value stays null on both early false paths.
            defenderAfter = null;
            if (defenderOnGrid == null || enemyAction.GridAfter == null)
                return false;

            // Shield knockback moves the targeted defender to the resolution's secondary cell, so
            // the defender is looked up there. This branch requires only a same-faction sector on
            // that cell.
            if (enemyAction.IsAttack && enemyAction.AttackResolution.IsValid &&
                enemyAction.AttackResolution.Outcome == AttackOutcomeKind.ShieldKnockback &&
                enemyAction.AttackResolution.TargetSector != null &&
                enemyAction.AttackResolution.TargetSector.AxialCoords == defenderOnGrid.AxialCoords &&
                enemyAction.AttackResolution.SecondarySector != null &&
                enemyAction.GridAfter.TryGetValue(
                    enemyAction.AttackResolution.SecondarySector.AxialCoords,
                    out defenderAfter) &&
                defenderAfter != null &&
                defenderAfter.ShipFaction == defenderOnGrid.ShipFaction)
            {
                return true;
            }

            // In every other case the defender is expected on its old cell with a ship of its own
            // faction. A partly matched knockback falls through to this lookup, which overwrites
            // the out value.
            return enemyAction.GridAfter.TryGetValue(defenderOnGrid.AxialCoords, out defenderAfter) &&
                   defenderAfter != null &&
                   defenderAfter.ShipInSector != ShipType.None &&
                   defenderAfter.ShipFaction == defenderOnGrid.ShipFaction;
        }

        /// <summary>
        /// The melee resolution receives the formation bonus, while the remote resolution is always
        /// computed with a bonus of 0, so the two can differ against the same target.
        /// </summary>
        internal static void ResolveCloseAndRemote(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus,
            out TelreVia.Logic.AttackResolution closeResult,
            out TelreVia.Logic.AttackResolution remoteResult)
        {
            closeResult = AttackRules.ResolveAttackSimulation(
                attackerSector, targetSector, gridMap, false, formationAttackBonus);
            remoteResult = AttackRules.ResolveAttackSimulation(
                attackerSector, targetSector, gridMap, true, 0);
        }

        /// <summary>
        /// Evaluates the mother of the side opposing attackerFaction on the given board and answers
        /// true only for the Checkmate state. A null board, or a faction whose opposite is None,
        /// yields false.
        /// </summary>
        internal static bool IsEnemyMotherCheckmateOnGrid(
            Faction attackerFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridAfter)
        {
            if (gridAfter == null)
                return false;

            var defenderFaction = SimulationGridBuilder.OppositeFaction(attackerFaction);
            if (defenderFaction == Faction.None)
                return false;

            // Both position maps come from the same board, so the check sees the layout after the
            // attack.
            var defenderPositions = SimulationGridBuilder.BuildFactionPositions(gridAfter, defenderFaction);
            var attackerPositions = SimulationGridBuilder.BuildFactionPositions(gridAfter, attackerFaction);
            var mother = MotherCheckRules.Evaluate(defenderFaction, gridAfter, defenderPositions, attackerPositions);
            return mother.State == MotherCheckState.Checkmate;
        }

        /// <summary>
        /// This variant takes a resolution that has already been chosen. SelectBestAttackResolution
        /// calls this overload rather than the one below, which keeps the two methods from calling
        /// each other in a loop.
        /// </summary>
        internal static bool WouldAttackDeliverCheckmateToEnemyMother(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            TelreVia.Logic.AttackResolution resolution,
            bool remoteAttack)
        {
            if (attackerSector == null || targetSector == null || gridMap == null || !resolution.IsValid)
                return false;

            // The check runs on a board with the attack applied, including any advance of the
            // attacker into the target cell.
            var gridAfter = SimulationGridBuilder.BuildGridAfterHypotheticalAttack(
                attackerSector, targetSector, gridMap, resolution, remoteAttack);
            if (gridAfter == null)
                return false;

            return IsEnemyMotherCheckmateOnGrid(attackerSector.ShipFaction, gridAfter);
        }

        /// <summary>
        /// Lets SelectBestAttackResolution pick melee or remote first and then tests that choice;
        /// an attack with no valid resolution never mates.
        /// </summary>
        internal static bool WouldAttackDeliverCheckmateToEnemyMother(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters = null,
            int formationAttackBonus = 0,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            var (resolution, remoteAttack) = SelectBestAttackResolution(
                attackerSector, targetSector, gridMap, parameters, formationAttackBonus, enemyPositions);
            if (!resolution.IsValid)
                return false;

            return WouldAttackDeliverCheckmateToEnemyMother(
                attackerSector, targetSector, gridMap, resolution, remoteAttack);
        }

        /// <summary>
        /// Chooses melee or remote through a fixed priority. The order is: a direct melee kill of a
        /// mother, then a single checkmating option, then survival tie-breaks between mating
        /// options, then suicide avoidance against a mother, then survival among decisive kills,
        /// and finally the higher simulation score, with melee winning ties. The flag in the result
        /// is true only when the remote resolution is returned.
        /// </summary>
        internal static (TelreVia.Logic.AttackResolution attackResolution, bool remoteAttack) SelectBestAttackResolution(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus = 0,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            // Both resolutions are computed first because every later rule compares them;
            // attackerSector and targetSector are expected to be non-null.
            ResolveCloseAndRemote(attackerSector, targetSector, gridMap, formationAttackBonus, out var close, out var remote);

            // The attacker's own value is needed for the final score comparison, so without ship
            // data no attack is offered.
            if (!attackerSector.GetShipData(out var attackerData))
                return (default, false);

            // If melee can kill a mother outright and the melee resolution is valid, it wins
            // before any other rule is checked.
            if (targetSector.ShipInSector == ShipType.Mother &&
                AttackRules.CanDestroyMotherDirectlyWithMelee(attackerSector, targetSector, gridMap, formationAttackBonus) &&
                close.IsValid)
                return (close, false);

            // Checkmate testing builds a board for each option, so it only runs when the target is
            // a mother or is guarding its own mother.
            bool guardingMother = targetSector.ShipInSector == ShipType.Mother ||
                                  AttackRules.IsGuardingOwnMother(targetSector, gridMap);

            bool closeMatesMother = guardingMother && close.IsValid &&
                                    WouldAttackDeliverCheckmateToEnemyMother(
                                        attackerSector, targetSector, gridMap, close, false);
            bool remoteMatesMother = guardingMother && remote.IsValid &&
                                     WouldAttackDeliverCheckmateToEnemyMother(
                                         attackerSector, targetSector, gridMap, remote, true);

            // If exactly one option mates, that option is taken regardless of score.
            if (closeMatesMother && !remoteMatesMother)
                return (close, false);
            if (remoteMatesMother && !closeMatesMother)
                return (remote, true);

            // When both options mate and enemy positions are known, remote is chosen only if it
            // keeps the attacker alive while melee does not. Every other combination keeps melee.
            if (closeMatesMother && remoteMatesMother && enemyPositions != null)
            {
                bool closeAttackerDies = WouldAttackerDieAfterResolution(
                    attackerSector, targetSector, gridMap, enemyPositions, close, false, parameters);
                bool remoteAttackerDies = WouldAttackerDieAfterResolution(
                    attackerSector, targetSector, gridMap, enemyPositions, remote, true, parameters);
                if (!remoteAttackerDies && closeAttackerDies)
                    return (remote, true);
                return (close, false);
            }

            // When both mate and there are no enemy positions, melee is kept without any survival
            // check.
            if (closeMatesMother && remoteMatesMother)
                return (close, false);

            // Against a mother where melee is judged suicidal, remote is used if it is valid.
            if (targetSector.ShipInSector == ShipType.Mother && close.IsValid && remote.IsValid &&
                AttackScoring.IsSuicidalMeleeAgainstLivingMother(
                    attackerSector,
                    targetSector,
                    gridMap,
                    formationAttackBonus,
                    parameters,
                    enemyPositions))
            {
                return (remote, true);
            }

            // If only melee is valid and it is judged suicidal against a mother, a default
            // resolution is returned instead of the melee.
            if (targetSector.ShipInSector == ShipType.Mother && close.IsValid && !remote.IsValid &&
                AttackScoring.IsSuicidalMeleeAgainstLivingMother(
                    attackerSector,
                    targetSector,
                    gridMap,
                    formationAttackBonus,
                    parameters,
                    enemyPositions))
            {
                return (default, false);
            }

            // When both options kill the target and enemy positions are known, the one that leaves
            // the attacker alive wins. If both survive or both die, the decision falls through to
            // scoring.
            if (enemyPositions != null && close.IsValid && remote.IsValid &&
                IsDecisiveKillOnPrimaryTarget(close, targetSector) &&
                IsDecisiveKillOnPrimaryTarget(remote, targetSector))
            {
                bool closeAttackerDies = WouldAttackerDieAfterResolution(
                    attackerSector, targetSector, gridMap, enemyPositions, close, false, parameters);
                bool remoteAttackerDies = WouldAttackerDieAfterResolution(
                    attackerSector, targetSector, gridMap, enemyPositions, remote, true, parameters);
                if (!remoteAttackerDies && closeAttackerDies)
                    return (remote, true);
                if (!closeAttackerDies && remoteAttackerDies)
                    return (close, false);
            }

            // An invalid option scores int.MinValue, so it can never beat a valid one. The boolean
            // argument tells GetSimulationScoreBonus which kind of attack it is scoring.
            int closeScore = close.IsValid
                ? close.GetSimulationScoreBonus(true, attackerData.internalValue)
                : int.MinValue;
            int remoteScore = remote.IsValid
                ? remote.GetSimulationScoreBonus(false, attackerData.internalValue)
                : int.MinValue;

            // Melee wins ties: scores of 40 and 40 return melee. An invalid melee with a valid
            // remote returns remote, and when both are invalid the default is returned with
            // remoteAttack set to false.
            if (closeScore >= remoteScore && close.IsValid)
                return (close, false);
            if (remote.IsValid)
                return (remote, true);
            return (default, false);
        }

        /// <summary>
        /// Ranks enemy ships for the breadth limit in TrySimulateMostProbableEnemyTurn. The rank is
        /// the ship's effective value plus 10 for each hex the nearest defender lies inside a range
        /// of 8; a null ship ranks lowest.
        /// </summary>
        internal static int EstimateEnemyShipSelectionPriority(
            ILogicSector enemySector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> defenderPositions,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters)
        {
            if (enemySector == null)
                return int.MinValue;

            int score = ShipLogicAgent.GetEffectiveInternalValue(enemySector, gridMap, parameters);
            if (defenderPositions != null && defenderPositions.Count > 0)
            {
                int minDistance = int.MaxValue;
                foreach (var defender in defenderPositions.Values)
                {
                    if (defender == null)
                        continue;
                    int distance = GridCoordinates.HexDistance(enemySector.AxialCoords, defender.AxialCoords);
                    if (distance < minDistance)
                        minDistance = distance;
                }

                // Example: a value of 30 with the nearest defender 3 hexes away scores 30 + (8 -
                // 3) * 10 = 80. At 8 hexes or more the bonus is 0, and if no defender is non-null
                // only the value counts.
                if (minDistance < int.MaxValue)
                    score += Mathf.Max(0, 8 - minDistance) * 10;
            }

            return score;
        }

        /// <summary>
        /// Moves the ship to destinationSector on a new board and asks whether any listed enemy
        /// could then attack it. Enemy sectors come from enemyPositions, while their reach is
        /// measured on the new board.
        /// </summary>
        internal static bool IsAttackableByEnemyNextTurn(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (shipSector == null || destinationSector == null || enemyPositions == null || gridMap == null)
                return false;

            var hypotheticalDefender = SimulationGridBuilder.CreateHypotheticalDefender(shipSector, destinationSector);
            var gridAfterMove = SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                shipSector, destinationSector, gridMap, hypotheticalDefender);

            return IsAttackableByEnemyNextTurnOnGrid(hypotheticalDefender, gridAfterMove, enemyPositions);
        }

        internal static bool IsAttackableByEnemyNextTurnOnGrid(
            ILogicSector defenderOnSimulationGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> simulationGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipMoveThreatContext threatContext = null,
            Vector2Int? moveFrom = null)
        {
            if (defenderOnSimulationGrid == null || simulationGrid == null || enemyPositions == null)
                return false;

            // The precomputed threat context is used only when both the context and the origin
            // cell are supplied; otherwise each enemy's attackable list is recomputed.
            // enemyPositions must be non-null even on the context path.
            if (threatContext != null && moveFrom.HasValue)
            {
                return threatContext.IsAttackableAfterMove(
                    defenderOnSimulationGrid.AxialCoords,
                    moveFrom.Value,
                    simulationGrid);
            }

            var defenderCoords = defenderOnSimulationGrid.AxialCoords;
            foreach (var enemy in enemyPositions.Values)
            {
                if (enemy == null || enemy.ShipInSector == ShipType.None)
                    continue;

                // Movement is computed on the simulation grid, so the hypothetical layout, and not
                // the live board, decides which cells are in reach.
                var (_, attackable) = MovementRules.GetReachableAndAttackableSectors(enemy, simulationGrid);
                if (SimulationGridBuilder.IsCoordsInAttackableList(defenderCoords, attackable))
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool WouldBeDestroyedByEnemyNextTurn(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null)
        {
            if (shipSector == null || destinationSector == null || gridMap == null || enemyPositions == null)
                return false;

            var hypotheticalDefender = SimulationGridBuilder.CreateHypotheticalDefender(shipSector, destinationSector);
            var gridAfterMove = SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                shipSector, destinationSector, gridMap, hypotheticalDefender);
            return WouldBeDestroyedByEnemyNextTurnOnGrid(hypotheticalDefender, gridAfterMove, enemyPositions);
        }

        /// <summary>
        /// Answers true as soon as one enemy could destroy the defender next turn. An exposed
        /// defender dies to any enemy able to attack its cell. Otherwise both melee and remote
        /// resolutions are tried with the enemy's potential formation bonus, and a lethal result
        /// from either counts. For a mother that is not exposed, the bomber test does not require
        /// its cell to be in the bomber's attackable list.
        /// </summary>
        internal static bool WouldBeDestroyedByEnemyNextTurnOnGrid(
            ILogicSector defenderOnSimulationGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> simulationGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipMoveThreatContext threatContext = null,
            Vector2Int? moveFrom = null)
        {
            if (defenderOnSimulationGrid == null || simulationGrid == null || enemyPositions == null)
                return false;

            var defenderCoords = defenderOnSimulationGrid.AxialCoords;
            bool defenderIsMother = defenderOnSimulationGrid.ShipInSector == ShipType.Mother;
            // Exposure is read once from the defender. WouldAttackerDieAfterResolution sets it on
            // a surviving non-mother attacker, so that any enemy able to reach its cell counts as
            // fatal.
            bool defenderWasExposed = defenderOnSimulationGrid.IsExposedToImmediateCounterattack;

            // The context path loops over the context's own enemy list, not enemyPositions, and
            // asks the context whether each enemy can reach the defender's cell given the move
            // origin.
            if (threatContext != null && moveFrom.HasValue)
            {
                var from = moveFrom.Value;
                for (int i = 0; i < threatContext.Enemies.Count; i++)
                {
                    var entry = threatContext.Enemies[i];
                    var enemySector = entry.Sector;
                    if (enemySector == null || enemySector.ShipInSector == ShipType.None)
                        continue;

                    if (!defenderWasExposed && defenderIsMother && enemySector.ShipInSector == ShipType.Bomber)
                    {
                        if (AttackRules.IsBomberLethalAgainstMother(enemySector, defenderOnSimulationGrid, simulationGrid))
                            return true;
                    }

                    if (!threatContext.CanEnemyAttackCellAfterMove(entry, defenderCoords, from, simulationGrid))
                        continue;

                    // An exposed defender needs no resolution, because reachability alone is
                    // treated as lethal.
                    if (defenderWasExposed)
                        return true;

                    // The formation bonus is estimated from the enemy's position on the simulated
                    // board and, through ResolveCloseAndRemote, affects only the melee resolution.
                    int formationBonus = AttackRules.GetPotentialFormationAttackBonus(enemySector, simulationGrid);
                    ResolveCloseAndRemote(enemySector, defenderOnSimulationGrid, simulationGrid, formationBonus,
                        out var close, out var remote);

                    if (SimulationGridBuilder.IsLethalAttackOutcomeForDefender(close, defenderCoords) ||
                        SimulationGridBuilder.IsLethalAttackOutcomeForDefender(remote, defenderCoords))
                    {
                        return true;
                    }
                }

                return false;
            }

            // This fallback path follows the same rules but recomputes each enemy's attackable
            // sectors on the simulation grid.
            foreach (var enemy in enemyPositions.Values)
            {
                if (enemy == null || enemy.ShipInSector == ShipType.None)
                    continue;

                if (!defenderWasExposed && defenderIsMother &&
                    enemy.ShipInSector == ShipType.Bomber)
                {
                    if (AttackRules.IsBomberLethalAgainstMother(enemy, defenderOnSimulationGrid, simulationGrid))
                        return true;
                }

                var (_, attackable) = MovementRules.GetReachableAndAttackableSectors(enemy, simulationGrid);
                if (!SimulationGridBuilder.IsCoordsInAttackableList(defenderCoords, attackable))
                    continue;

                if (defenderWasExposed)
                    return true;

                int formationBonus = AttackRules.GetPotentialFormationAttackBonus(enemy, simulationGrid);

                ResolveCloseAndRemote(enemy, defenderOnSimulationGrid, simulationGrid, formationBonus,
                    out var close, out var remote);

                if (SimulationGridBuilder.IsLethalAttackOutcomeForDefender(close, defenderCoords) ||
                    SimulationGridBuilder.IsLethalAttackOutcomeForDefender(remote, defenderCoords))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether attacking targetSector leaves the attacker dead after the enemy replies.
        /// It returns false when no valid attack exists, when the chosen attack mates the enemy
        /// mother, or when it is a decisive kill, other than an escort sacrifice, that passes the
        /// value-trade threshold; otherwise WouldAttackerDieAfterResolution decides.
        /// </summary>
        internal static bool IsAttackSuicidalNextTurn(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null,
            int formationAttackBonus = 0)
        {
            if (attackerSector == null || targetSector == null || gridMap == null || enemyPositions == null)
                return false;
            // A null parameter set falls back to the defaults, and those defaults also go to
            // SelectBestAttackResolution.
            parameters = parameters ?? ShipLogicAgentParameters.Default;

            var (chosen, remote) = SelectBestAttackResolution(
                attackerSector, targetSector, gridMap, parameters, formationAttackBonus, enemyPositions);
            if (!chosen.IsValid)
                return false;

            // Мат защитника всегда оправдывает даже рискованный/дальний вариант атаки.
            if (WouldAttackDeliverCheckmateToEnemyMother(
                    attackerSector, targetSector, gridMap, chosen, remote))
                return false;

            // An escort sacrifice is excluded here, so the attacker's risk is still checked even
            // though IsDecisiveKillOnPrimaryTarget counts that outcome as a kill.
            if (chosen.Outcome != AttackOutcomeKind.EscortSacrificed &&
                IsDecisiveKillOnPrimaryTarget(chosen, targetSector) &&
                IsDecisiveKillTradeAcceptable(
                    attackerSector, targetSector, gridMap, parameters, formationAttackBonus))
            {
                return false;
            }

            return WouldAttackerDieAfterResolution(
                attackerSector, targetSector, gridMap, enemyPositions, chosen, remote, parameters);
        }

        /// <summary>
        /// Applies the attack on a copied board and finds where the attacker ends up. It then
        /// checks whether the enemy could destroy it next turn and, if enabled, over the two-turn
        /// chain.
        /// </summary>
        internal static bool WouldAttackerDieAfterResolution(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            TelreVia.Logic.AttackResolution resolution,
            bool remoteAttack,
            ShipLogicAgentParameters parameters = null)
        {
            // Missing inputs or an invalid resolution are treated as fatal, so a caller comparing
            // melee and remote never prefers an option that cannot be simulated.
            if (attackerSector == null || targetSector == null || gridMap == null || !resolution.IsValid)
                return true;
            if (resolution.IsAttackerDestroyed)
                return true;
            // Without enemy positions nothing is counted as threatening the attacker.
            if (enemyPositions == null)
                return false;
            parameters = parameters ?? ShipLogicAgentParameters.Default;

            var gridAfterAttack = SimulationGridBuilder.BuildGridAfterHypotheticalAttack(
                attackerSector, targetSector, gridMap, resolution, remoteAttack);
            if (gridAfterAttack == null)
                return false;

            // An attacker that cannot be found on its expected cell after the attack is counted as
            // dead.
            if (!TryGetAttackerSectorAfterHypotheticalAttack(
                    attackerSector, gridAfterAttack, resolution, remoteAttack, out var attackerAfter))
                return true;

            // A surviving non-mother attacker is marked exposed on the simulated board, so
            // WouldBeDestroyedByEnemyNextTurnOnGrid treats any enemy able to reach its cell as
            // lethal. A mother keeps the resolution-based check.
            if (attackerAfter.ShipInSector != ShipType.Mother)
                LogicSectorExposure.SetExposed(attackerAfter, true, 0);

            var attackerFaction = attackerSector.ShipFaction;
            var enemyFaction = SimulationGridBuilder.ResolveEnemyFaction(enemyPositions, attackerFaction);
            // Enemy positions are rebuilt from the board after the attack, so a target removed by
            // this attack no longer counts as a threat.
            var enemyPositionsAfter = SimulationGridBuilder.BuildFactionPositions(gridAfterAttack, enemyFaction);

            if (WouldBeDestroyedByEnemyNextTurnOnGrid(attackerAfter, gridAfterAttack, enemyPositionsAfter))
                return true;

            // The two-turn chain runs only when it is enabled and no chain is already running on
            // this thread. This bounds recursion, because chain simulation itself reaches this
            // method through SelectBestAttackResolution.
            return parameters.EnableTwoTurnLookahead && IsAtRootEnemyLookaheadDepth &&
                   WouldBeDestroyedByEnemyWithinTwoTurnsOnGrid(
                       attackerAfter, gridAfterAttack, enemyPositionsAfter, parameters);
        }

        /// <summary>
        /// Один цельный (до вложенного просчёта) ответный ход ИИ противника на клетке <paramref name="gridMap"/>.
        /// </summary>
        internal static bool TrySimulateMostProbableEnemyTurn(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction enemyFaction,
            ShipLogicAgentParameters parameters,
            out ShipLogicAgent.SimulatedEnemyAction action)
        {
            // A null board or an enemy faction of None means no turn can be simulated; null
            // parameters fall back to the defaults.
            action = default;
            if (gridMap == null || enemyFaction == Faction.None)
                return false;
            parameters = parameters ?? ShipLogicAgentParameters.Default;

            var defenderFaction = SimulationGridBuilder.OppositeFaction(enemyFaction);
            // Defender positions are built once and shared by the ship ranking and by every
            // per-ship action search.
            var defenderPositions = SimulationGridBuilder.BuildFactionPositions(gridMap, defenderFaction);
            var enemySectors = new List<ILogicSector>(
                SimulationGridBuilder.EnumerateFactionShips(gridMap, enemyFaction));
            int enemyLookaheadLimit = parameters.EnemyLookaheadTopCandidates;
            // With a positive limit and more ships than that limit, ships are sorted by descending
            // priority and only the first limit are kept; for example, 6 ships with a limit of 3
            // keep the three highest. A limit of 0 or less searches every ship.
            if (enemyLookaheadLimit > 0 && enemySectors.Count > enemyLookaheadLimit)
            {
                // The comparer evaluates b against a to sort in descending order, and both
                // priorities are recomputed on each comparison.
                enemySectors.Sort((a, b) =>
                    EstimateEnemyShipSelectionPriority(b, defenderPositions, gridMap, parameters)
                        .CompareTo(EstimateEnemyShipSelectionPriority(a, defenderPositions, gridMap, parameters)));
                enemySectors.RemoveRange(enemyLookaheadLimit, enemySectors.Count - enemyLookaheadLimit);
            }

            var candidates = new List<EnemyActionCandidate>();
            for (int e = 0; e < enemySectors.Count; e++)
            {
                if (TryFindBestEnemyActionForShip(
                        enemySectors[e],
                        gridMap,
                        defenderPositions,
                        defenderFaction,
                        parameters,
                        out var candidate))
                {
                    candidates.Add(candidate);
                }
            }

            if (candidates.Count == 0)
                return false;

            // Candidates from all ships compete on one score, where attack and move scores are
            // mixed. List.Sort is not stable, so among equal top scores any of them can end up
            // first.
            candidates.Sort((a, b) => b.Score.CompareTo(a.Score));
            var best = candidates[0];
            // Guards against a top candidate that carries no score or no board.
            if (best.Score == int.MinValue || best.GridAfter == null)
                return false;

            // Only the action fields are copied into the result; the score is dropped.
            action = new ShipLogicAgent.SimulatedEnemyAction(
                best.Actor,
                best.IsAttack,
                best.Target,
                best.RemoteAttack,
                best.AttackResolution,
                best.GridAfter);
            return true;
        }

        /// <summary>
        /// Дерево противника: при <see cref="ShipLogicAgentParameters.EnableDeepEnemyActionLookahead"/> —
        /// два последовательных ответных хода на картах без рекурсивного <see cref="WouldAttackerDieAfterResolution"/>.
        /// </summary>
        internal static bool TrySimulateEnemyLookaheadChain(
            IReadOnlyDictionary<Vector2Int, ILogicSector> initialGrid,
            Faction enemyFaction,
            ShipLogicAgentParameters parameters,
            out Dictionary<Vector2Int, ILogicSector> gridAfterChain,
            out List<ShipLogicAgent.SimulatedEnemyAction> simulatedActions)
        {
            // Both outputs start null. A cache hit returns whatever the cache held and succeeds
            // only if that holds at least one action.
            simulatedActions = null;
            gridAfterChain = null;
            if (initialGrid == null || enemyFaction == Faction.None)
                return false;
            parameters = parameters ?? ShipLogicAgentParameters.Default;

            // Deep lookahead simulates two consecutive enemy actions; otherwise only one.
            int maxEnemyActions = parameters.EnableDeepEnemyActionLookahead ? 2 : 1;
            // Breadth is clamped at 0. Together with the depth, the starting board and the
            // faction, it forms the cache key, so runs with different limits do not share entries.
            int enemyBreadth = Mathf.Max(0, parameters.EnemyLookaheadTopCandidates);

            if (parameters.EnableLookaheadSimulationCache &&
                LookaheadSimulationCache.TryGet(
                    initialGrid, enemyFaction, maxEnemyActions, enemyBreadth,
                    out gridAfterChain, out simulatedActions))
            {
                return simulatedActions != null && simulatedActions.Count > 0;
            }

            // The counter is raised before any enemy action is simulated and lowered in finally,
            // so nested WouldAttackerDieAfterResolution calls see a non-root depth and the count
            // is restored even if an exception escapes.
            EnemyLookaheadSimulationDepth.Value++;
            try
            {
                // The chain works on a clone, so the handoff and the simulated actions do not
                // change initialGrid.
                var currentGrid = SimulationGridBuilder.CloneGridMapForSimulation(initialGrid);
                simulatedActions = new List<ShipLogicAgent.SimulatedEnemyAction>();

                for (int enemyDepth = 0; enemyDepth < maxEnemyActions; enemyDepth++)
                {
                    // The handoff to the enemy happens only before the first action; the second
                    // action runs on the first action's board without another handoff.
                    if (enemyDepth == 0)
                        SimulationGridBuilder.SimulateTurnHandoff(currentGrid, enemyFaction);

                    if (!TrySimulateMostProbableEnemyTurn(
                            currentGrid, enemyFaction, parameters, out var action))
                    {
                        // The chain stops early when the enemy has no scoring action, and the
                        // actions found so far are kept.
                        break;
                    }

                    simulatedActions.Add(action);
                    // Each step continues from the previous action's board.
                    currentGrid = action.GridAfter;
                }

                // A chain with no actions is reported as a failure and is not cached, so it is
                // recomputed on the next call.
                if (simulatedActions.Count == 0)
                {
                    simulatedActions = null;
                    return false;
                }

                gridAfterChain = currentGrid;
                if (parameters.EnableLookaheadSimulationCache)
                {
                    // Only successful chains are stored. The stored board is the last action's
                    // GridAfter, and the same list instance is returned to the caller.
                    LookaheadSimulationCache.Store(
                        initialGrid, enemyFaction, maxEnemyActions, enemyBreadth,
                        gridAfterChain, simulatedActions);
                }

                return true;
            }
            finally
            {
                EnemyLookaheadSimulationDepth.Value--;
            }
        }

        /// <summary>
        /// Empties the lookahead cache and the promotion back-rank cache and resets the depth
        /// counter. Because the counter is ThreadLocal, the reset affects only the calling thread.
        /// </summary>
        internal static void ClearLookaheadSimulationCache()
        {
            LookaheadSimulationCache.Clear();
            PromotionRules.ClearBoardBackRankCache();
            EnemyLookaheadSimulationDepth.Value = 0;
        }

        /// <summary>
        /// Runs the enemy chain on gridMap and applies the lethal-threat tracking to its result.
        /// Here enemyPositions serves only to find the enemy faction; a failed chain or an unknown
        /// faction gives false.
        /// </summary>
        internal static bool WouldBeDestroyedByEnemyWithinTwoTurnsOnGrid(
            ILogicSector defenderOnGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null)
        {
            if (defenderOnGrid == null || gridMap == null || enemyPositions == null)
                return false;
            parameters = parameters ?? ShipLogicAgentParameters.Default;

            var enemyFaction = SimulationGridBuilder.ResolveEnemyFaction(enemyPositions, defenderOnGrid.ShipFaction);
            if (enemyFaction == Faction.None)
                return false;

            if (!TrySimulateEnemyLookaheadChain(
                    gridMap,
                    enemyFaction,
                    parameters,
                    out _,
                    out var simulatedActions))
            {
                return false;
            }

            return IsDefenderLethallyThreatenedAfterEnemyLookahead(defenderOnGrid, simulatedActions, enemyFaction);
        }

        /// <summary>
        /// Moves the ship to destinationSector on a new board before running the two-turn lethal
        /// check for it there.
        /// </summary>
        internal static bool WouldBeDestroyedByEnemyWithinTwoTurns(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null)
        {
            if (shipSector == null || destinationSector == null || gridMap == null || enemyPositions == null)
                return false;

            var hypotheticalDefender = SimulationGridBuilder.CreateHypotheticalDefender(shipSector, destinationSector);
            var gridAfterMove = SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                shipSector, destinationSector, gridMap, hypotheticalDefender);
            return WouldBeDestroyedByEnemyWithinTwoTurnsOnGrid(
                hypotheticalDefender, gridAfterMove, enemyPositions, parameters);
        }

        /// <summary>
        /// Counterpart of the two-turn lethal check that uses the same chain, but true here means
        /// some enemy could attack the defender afterwards, whether or not that attack would kill.
        /// </summary>
        internal static bool IsAttackableByEnemyWithinTwoTurnsOnGrid(
            ILogicSector defenderOnGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null)
        {
            if (defenderOnGrid == null || gridMap == null || enemyPositions == null)
                return false;
            parameters = parameters ?? ShipLogicAgentParameters.Default;

            var enemyFaction = SimulationGridBuilder.ResolveEnemyFaction(enemyPositions, defenderOnGrid.ShipFaction);
            if (enemyFaction == Faction.None)
                return false;

            if (!TrySimulateEnemyLookaheadChain(
                    gridMap,
                    enemyFaction,
                    parameters,
                    out _,
                    out var simulatedActions))
            {
                return false;
            }

            return IsDefenderAttackableAfterEnemyLookahead(defenderOnGrid, simulatedActions, enemyFaction);
        }

        /// <summary>
        /// Moves the ship to destinationSector on a new board before the two-turn attackability
        /// check.
        /// </summary>
        internal static bool IsAttackableByEnemyWithinTwoTurns(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null)
        {
            if (shipSector == null || destinationSector == null || gridMap == null || enemyPositions == null)
                return false;

            var hypotheticalDefender = SimulationGridBuilder.CreateHypotheticalDefender(shipSector, destinationSector);
            var gridAfterMove = SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                shipSector, destinationSector, gridMap, hypotheticalDefender);
            return IsAttackableByEnemyWithinTwoTurnsOnGrid(
                hypotheticalDefender, gridAfterMove, enemyPositions, parameters);
        }

        /// <summary>
        /// Immutable result of TryFindBestEnemyActionForShip. It holds the acting ship, whether it
        /// attacks, the target or move destination, the resolution chosen for an attack, the board
        /// afterwards and the winning score. For a move, AttackResolution is default and
        /// RemoteAttack is false, and attack and move scores share one ranking.
        /// </summary>
        internal readonly struct EnemyActionCandidate
        {
            public EnemyActionCandidate(
                ILogicSector actor,
                bool isAttack,
                ILogicSector target,
                bool remoteAttack,
                TelreVia.Logic.AttackResolution attackResolution,
                Dictionary<Vector2Int, ILogicSector> gridAfter,
                int score)
            {
                Actor = actor;
                IsAttack = isAttack;
                Target = target;
                RemoteAttack = remoteAttack;
                AttackResolution = attackResolution;
                GridAfter = gridAfter;
                Score = score;
            }

            public ILogicSector Actor { get; }
            public bool IsAttack { get; }
            public ILogicSector Target { get; }
            public bool RemoteAttack { get; }
            public TelreVia.Logic.AttackResolution AttackResolution { get; }
            /// <summary>
            /// GridAfter becomes the next board in the chain; a Dictionary is a reference type, so
            /// it is handed on rather than copied.
            /// </summary>
            public Dictionary<Vector2Int, ILogicSector> GridAfter { get; }
            public int Score { get; }
        }
    }
}
