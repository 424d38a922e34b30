/*
 * Decides whether a ship should attack a target, and whether by melee (the "close" result) or
 * remote fire, by simulating both modes with EnemyThreatLookahead.ResolveCloseAndRemote and
 * classifying each AttackResolution outcome. The cheap checks only read those outcomes. The deeper
 * ones rebuild the board with SimulationGridBuilder as it would stand after the attack, then scan
 * it for enemy ships that could hit the attacker or for friendly ships that could finish an
 * exposed survivor. Checks that look at the enemy's reply run only when enemyPositions is
 * supplied, and most also need parameters.EnableTwoTurnLookahead and
 * EnemyThreatLookahead.IsAtRootEnemyLookaheadDepth. A null parameters argument falls back to
 * ShipLogicAgentParameters.Default. EvaluateAttackTarget turns all of this into one additive
 * score, and the boolean gates feed it or act as early exits for callers.
 */
using System.Collections.Generic;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Defense;
using TelreVia.Ship.Logic.Lookahead;
using UnityEngine;

namespace TelreVia.Ship.Logic.Scoring
{
    /// <summary>
    /// Whether an attack is certain, exposed, or worth enough to take.
    /// </summary>
    internal static class AttackScoring
    {
        /// <summary>
        /// Minimum internal value for autonomous instant-kill plays (never when low-value).
        /// </summary>
        internal const int HighValueFreeCaptureMinInternalValue = 3;

        /// <summary>
        /// Whether an attack outcome destroys the primary target with no forced sacrifice.
        /// </summary>
        internal static bool IsCertainKillAttackOutcome(AttackResolution resolution)
        {
            // Both outcomes count as a kill here, so an escort dying in the target's place
            // qualifies just like the target itself dying; ShieldKnockback, SurvivedNoKnockback
            // and every other outcome return false.
            return resolution.Outcome == AttackOutcomeKind.TargetDestroyed
                || resolution.Outcome == AttackOutcomeKind.EscortSacrificed;
        }

        /// <summary>
        /// Whether a resolved attack kills a target that can counter when still alive.
        /// </summary>
        internal static bool IsExposedVulnerableKillTarget(
            ILogicSector targetSector,
            AttackResolution closeResult,
            AttackResolution remoteResult)
        {
            // Mothers never qualify, nor does a null target or a target not flagged as exposed to
            // an immediate counterattack, so only ordinary ships that would strike back if left
            // alive pass this gate.
            if (targetSector == null || targetSector.ShipInSector == ShipType.Mother
                || !targetSector.IsExposedToImmediateCounterattack)
            {
                return false;
            }

            // Unlike IsCertainKillAttackOutcome, only TargetDestroyed counts, so an escort
            // sacrifice does not make the target an exposed kill; it is enough for either the
            // melee or the remote mode to destroy it.
            return closeResult.Outcome == AttackOutcomeKind.TargetDestroyed
                   || remoteResult.Outcome == AttackOutcomeKind.TargetDestroyed;
        }

        /// <summary>
        /// Whether an attack is likely to kill with no enemy counter (greedy early-exit gate).
        /// </summary>
        internal static bool IsFreeCaptureTarget(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0,
            ShipLogicAgentParameters parameters = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            // Empty squares and Mothers are never free captures; kills on a Mother are judged by
            // IsCertainKillTarget, IsAttackWorthwhile and EvaluateAttackTarget instead.
            if (attackerSector == null || targetSector == null || gridMap == null
                || targetSector.ShipInSector == ShipType.None
                || targetSector.ShipInSector == ShipType.Mother)
            {
                return false;
            }

            parameters ??= ShipLogicAgentParameters.Default;
            // The certain-kill test needs no lookahead, so it runs first and rejects targets that
            // neither mode can kill before any enemy-reply simulation is done.
            if (!IsCertainKillTarget(attackerSector, targetSector, gridMap, formationAttackBonus))
            {
                return false;
            }

            // With no enemy positions there is no way to simulate the reply, so any certain kill
            // counts as free; ShouldPreferPromotionMoveOverAttack uses this path on purpose by
            // passing null.
            if (enemyPositions == null)
            {
                return true;
            }

            // From here on only the single mode chosen by the lookahead is judged, so a target
            // that one mode kills safely can still fail if the lookahead prefers the other mode.
            var (selectedResult, selectedRemoteAttack) =
                EnemyThreatLookahead.SelectBestAttackResolution(
                    attackerSector,
                    targetSector,
                    gridMap,
                    parameters,
                    formationAttackBonus,
                    enemyPositions);

            // A certain kill by some mode is not enough here: the selected mode itself must be
            // decisive on the primary target.
            if (!EnemyThreatLookahead.IsDecisiveKillOnPrimaryTarget(selectedResult, targetSector))
            {
                return false;
            }

            // If, after the selected attack, any other enemy ship could hit the attacker in its
            // new square, the kill is defended and so not free.
            if (IsMeleeCaptureDefended(
                    attackerSector,
                    targetSector,
                    gridMap,
                    selectedResult,
                    selectedRemoteAttack))
            {
                return false;
            }

            // When the attacker survives the enemy reply to the selected attack, the capture is
            // free outright.
            if (!EnemyThreatLookahead.WouldAttackerDieAfterResolution(
                    attackerSector,
                    targetSector,
                    gridMap,
                    enemyPositions,
                    selectedResult,
                    selectedRemoteAttack,
                    parameters))
            {
                return true;
            }

            // When the attacker would be lost, the trade is judged on raw ShipData internal
            // values, with 0 for a sector that has no ship data, rather than the effective values
            // used elsewhere.
            int attackerBase = GetBaseInternalValue(attackerSector);
            int targetBase = GetBaseInternalValue(targetSector);
            int exchange = MaterialBalanceEvaluator.ComputeExchangeGapDelta(
                attackerBase,
                targetBase,
                true);
            // Only a strictly positive exchange delta keeps a losing-the-attacker trade as a free
            // capture; zero or a negative delta rejects it.
            return exchange > 0;
        }

        /// <summary>
        /// Whether an attack kills, or follows a shield knockback with a kill
        /// on the exposed survivor.
        /// </summary>
        internal static bool IsFreeCaptureOrExposingTarget(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyPositions = null,
            int formationAttackBonus = 0,
            ShipLogicAgentParameters parameters = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            // The direct-kill test runs first, and the knockback follow-up is tried only when it
            // fails.
            if (IsFreeCaptureTarget(
                    attackerSector,
                    targetSector,
                    gridMap,
                    formationAttackBonus,
                    parameters,
                    enemyPositions))
            {
                return true;
            }

            // A null allyPositions is passed through as is, and the follow-up check then builds
            // the attacker's faction positions from gridMap itself.
            return IsRemoteExposingFollowUpKill(
                attackerSector,
                targetSector,
                gridMap,
                allyPositions,
                formationAttackBonus,
                parameters,
                enemyPositions);
        }

        /// <summary>
        /// Knockback follow-up: attacker survives remote exposure and a follow-up shot kills an exposed enemy.
        /// </summary>
        private static bool IsRemoteExposingFollowUpKill(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyPositions,
            int formationAttackBonus,
            ShipLogicAgentParameters parameters,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions)
        {
            // Uses the same guards as IsFreeCaptureTarget, so empty squares and Mothers never
            // qualify here either.
            if (attackerSector == null || targetSector == null || gridMap == null
                || targetSector.ShipInSector == ShipType.None
                || targetSector.ShipInSector == ShipType.Mother)
            {
                return false;
            }

            parameters ??= ShipLogicAgentParameters.Default;
            // Only the remote result matters for this path; the melee result is thrown away.
            EnemyThreatLookahead.ResolveCloseAndRemote(
                attackerSector,
                targetSector,
                gridMap,
                formationAttackBonus,
                out _,
                out AttackResolution remoteResult);

            if (!remoteResult.IsValid)
            {
                return false;
            }

            // Only a remote shot that knocks the target back or leaves it alive qualifies; kills
            // are covered by IsFreeCaptureTarget, and every other outcome rejects.
            if (remoteResult.Outcome != AttackOutcomeKind.ShieldKnockback
                && remoteResult.Outcome != AttackOutcomeKind.SurvivedNoKnockback)
            {
                return false;
            }

            // The attacker has to survive its own remote shot, or no follow-up position exists to
            // reason about.
            if (remoteResult.IsAttackerDestroyed)
            {
                return false;
            }

            // The simulated grid is built for a remote attack (last argument true), so a
            // knocked-back survivor sits on its new square in simGrid.
            Dictionary<Vector2Int, ILogicSector> simGrid =
                SimulationGridBuilder.BuildGridAfterHypotheticalAttack(
                    attackerSector,
                    targetSector,
                    gridMap,
                    remoteResult,
                    true);

            if (simGrid == null)
            {
                return false;
            }

            // The survivor comes from the resolution, but what actually stands on its coordinates
            // afterwards is read from simGrid below.
            ILogicSector survivorSector = LogicSectorExposure.ResolveSurvivorSector(remoteResult);

            if (survivorSector == null)
            {
                return false;
            }

            // The survivor's square in the simulated grid must still hold a ship of the original
            // target's faction, otherwise nothing is left to finish off.
            if (!simGrid.TryGetValue(survivorSector.AxialCoords, out ILogicSector survivorOnGrid)
                || survivorOnGrid == null
                || survivorOnGrid.ShipInSector == ShipType.None
                || survivorOnGrid.ShipFaction != targetSector.ShipFaction)
            {
                return false;
            }

            // When the caller gives no ally positions, they are built from the pre-attack gridMap,
            // so every key is a pre-attack coordinate and has to be checked against simGrid.
            IReadOnlyDictionary<Vector2Int, ILogicSector> friendlySources = allyPositions
                                                                            ?? SimulationGridBuilder
                                                                                .BuildFactionPositions(
                                                                                    gridMap,
                                                                                    attackerSector
                                                                                        .ShipFaction);

            // With no friendly ships at all there is no possible follow-up shooter.
            if (friendlySources == null || friendlySources.Count == 0)
            {
                return false;
            }

            Faction factionAfter = attackerSector.ShipFaction;

            // Each friendly coordinate is tried as the source of the finishing shot, and the first
            // source that can surely kill the survivor ends the search.
            foreach (KeyValuePair<Vector2Int, ILogicSector> pair in friendlySources)
            {
                Vector2Int sourceCoords = pair.Key;

                // A pre-attack coordinate can be empty or occupied by someone else in simGrid.
                // Only the attacker's own origin gets a fallback, namely its post-attack sector,
                // and any other stale source is skipped.
                if (!simGrid.TryGetValue(sourceCoords, out ILogicSector existingSource)
                    || existingSource == null
                    || existingSource.ShipInSector == ShipType.None
                    || existingSource.ShipFaction != factionAfter)
                {
                    if (sourceCoords != attackerSector.AxialCoords
                        || !EnemyThreatLookahead.TryGetAttackerSectorAfterHypotheticalAttack(
                            attackerSector,
                            simGrid,
                            remoteResult,
                            true,
                            out ILogicSector survivorFallback)
                        || survivorFallback == null)
                    {
                        continue;
                    }

                    existingSource = survivorFallback;
                }

                // A source standing on the survivor's own square cannot attack it, so it is
                // skipped.
                if (existingSource.AxialCoords == survivorOnGrid.AxialCoords)
                {
                    continue;
                }

                // The source must be able to reach the survivor on the simulated board, not the
                // original one.
                if (!MotherDefenseEvaluator.IsSectorAttackableFrom(
                        existingSource,
                        survivorOnGrid,
                        simGrid))
                {
                    continue;
                }

                // The kill test runs on simGrid with the same formation bonus, so blockers and
                // shifted ships after the knockback are taken into account.
                if (IsCertainKillTarget(existingSource, survivorOnGrid, simGrid, formationAttackBonus))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether a melee kill on an enemy advances the attacker into a square another enemy can still hit.
        /// </summary>
        internal static bool IsMeleeCaptureDefended(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            AttackResolution resolution,
            bool remoteAttack)
        {
            // A failed simulation or an attacker that dies in the attack leaves nothing to defend
            // against, so the result is false rather than true.
            if (attackerSector == null || targetSector == null || gridMap == null
                || !resolution.IsValid || resolution.IsAttackerDestroyed)
            {
                return false;
            }

            // The grid follows the given mode, so after a melee advance the attacker is tested on
            // the target's former square.
            Dictionary<Vector2Int, ILogicSector> simGrid =
                SimulationGridBuilder.BuildGridAfterHypotheticalAttack(
                    attackerSector,
                    targetSector,
                    gridMap,
                    resolution,
                    remoteAttack);

            if (simGrid == null)
            {
                return false;
            }

            // If the attacker cannot be found on the simulated grid, the attack is not treated as
            // defended.
            if (!EnemyThreatLookahead.TryGetAttackerSectorAfterHypotheticalAttack(
                    attackerSector,
                    simGrid,
                    resolution,
                    remoteAttack,
                    out ILogicSector attackerAfter)
                || attackerAfter == null)
            {
                return false;
            }

            // The attacker's post-attack sector in simGrid is marked exposed before any enemy is
            // tested against it.
            LogicSectorExposure.SetExposed(attackerAfter, true, 0);

            // Every ship of the target's faction left on the simulated grid is a potential
            // defender, apart from anything on the attacker's own coordinates.
            Faction enemyFaction = targetSector.ShipFaction;
            Vector2Int attackerCoords = attackerAfter.AxialCoords;

            foreach (KeyValuePair<Vector2Int, ILogicSector> pair in simGrid)
            {
                ILogicSector sector = pair.Value;

                if (sector == null || sector.ShipInSector == ShipType.None
                    || sector.ShipFaction != enemyFaction
                    || pair.Key == attackerCoords)
                {
                    continue;
                }

                // One enemy able to attack the attacker's new square is enough to call the capture
                // defended.
                if (MotherDefenseEvaluator.IsSectorAttackableFrom(sector, attackerAfter, simGrid))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Raw internalValue from ShipData; a null sector or one without ship data yields 0, so
        /// empty squares compare as the lowest value.
        /// </summary>
        private static int GetBaseInternalValue(ILogicSector sector)
        {
            return sector != null && sector.GetShipData(out ShipData data)
                ? data.internalValue
                : 0;
        }

        /// <summary>
        /// Highest effective internal value among the free-capture targets.
        /// </summary>
        internal static int GetBestFreeCaptureTargetValue(
            ILogicSector attackerSector,
            IReadOnlyList<ILogicSector> attackableSectors,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0,
            ShipLogicAgentParameters parameters = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            // Null inputs return 0, the same value as finding no free capture, so callers cannot
            // tell the two cases apart.
            if (attackerSector == null || attackableSectors == null || gridMap == null)
            {
                return 0;
            }

            parameters ??= ShipLogicAgentParameters.Default;
            // Starting at 0 means a free capture with a value of 0 or less never beats the
            // default, so 0 reads as "nothing worth taking".
            int bestValue = 0;

            foreach (ILogicSector sector in attackableSectors)
            {
                if (!IsFreeCaptureTarget(
                        attackerSector,
                        sector,
                        gridMap,
                        formationAttackBonus,
                        parameters,
                        enemyPositions))
                {
                    continue;
                }

                // Ranking uses the effective value computed from the grid and parameters, unlike
                // GetBestFreeCaptureBaseInternalValue, which ranks by raw ship data.
                int value = ShipLogicAgent.GetEffectiveInternalValue(
                    sector,
                    gridMap,
                    parameters);

                // Strict comparison means ties keep the earlier value; only the value is returned,
                // not which target produced it.
                if (value > bestValue)
                {
                    bestValue = value;
                }
            }

            return bestValue;
        }

        /// <summary>
        /// Internal value of the best instant-kill target for greedy early-exit gates.
        /// </summary>
        internal static int GetBestFreeCaptureBaseInternalValue(
            ILogicSector attackerSector,
            IReadOnlyList<ILogicSector> attackableSectors,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0,
            ShipLogicAgentParameters parameters = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            if (attackerSector == null || attackableSectors == null || gridMap == null)
            {
                return 0;
            }

            parameters ??= ShipLogicAgentParameters.Default;
            int bestValue = 0;

            // Example: if targets with base values 2 and 5 are both free captures, the result is
            // 5; a target with value 7 that fails IsFreeCaptureTarget is ignored.
            foreach (ILogicSector sector in attackableSectors)
            {
                if (!IsFreeCaptureTarget(
                        attackerSector,
                        sector,
                        gridMap,
                        formationAttackBonus,
                        parameters,
                        enemyPositions))
                {
                    continue;
                }

                // Raw ShipData value, on the same scale as HighValueFreeCaptureMinInternalValue.
                int value = GetBaseInternalValue(sector);

                if (value > bestValue)
                {
                    bestValue = value;
                }
            }

            return bestValue;
        }

        /// <summary>
        /// Kill mode that does not sacrifice the attacker this turn or on the enemy reply.
        /// </summary>
        private static bool IsSafeCertainKillMode(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            AttackResolution resolution,
            bool remoteAttack,
            ShipLogicAgentParameters parameters)
        {
            // Only an outright TargetDestroyed makes a safe kill mode; an escort sacrifice or a
            // knockback never does.
            if (!resolution.IsValid || resolution.Outcome != AttackOutcomeKind.TargetDestroyed)
            {
                return false;
            }

            // The mode is safe only when the lookahead says the attacker survives the enemy reply;
            // remoteAttack tells the lookahead which mode's aftermath to simulate.
            return !EnemyThreatLookahead.WouldAttackerDieAfterResolution(
                attackerSector,
                targetSector,
                gridMap,
                enemyPositions,
                resolution,
                remoteAttack,
                parameters);
        }

        /// <summary>
        /// Whether the resolution removes or moves a ship.
        /// </summary>
        internal static bool HasConcreteAttackEffect(AttackResolution resolution)
        {
            // SurvivedNoKnockback, MotherCounterAttack and any other outcome leave the board
            // unchanged for this purpose.
            return resolution.Outcome == AttackOutcomeKind.TargetDestroyed
                   || resolution.Outcome == AttackOutcomeKind.EscortSacrificed
                   || resolution.Outcome == AttackOutcomeKind.ShieldKnockback;
        }

        /// <summary>
        /// Whether an attack executes the drone's victory advance onto a promotion target.
        /// </summary>
        internal static bool AttackAdvanceWouldPromote(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0)
        {
            // Only drones promote, so every other ship type returns false at once.
            if (attackerSector == null || targetSector == null || gridMap == null
                || attackerSector.ShipInSector != ShipType.Drone)
            {
                return false;
            }

            // Only the melee attack is simulated (remote flag false), because only a melee win
            // advances the drone into the target square.
            AttackResolution resolution =
                AttackRules.ResolveAttackSimulation(
                    attackerSector,
                    targetSector,
                    gridMap,
                    false,
                    formationAttackBonus);

            // The attack must change the board and move the drone onto the target square; a kill
            // that leaves the drone in place cannot promote it.
            if (!HasConcreteAttackEffect(resolution)
                || !resolution.ShouldAdvanceAttackerIntoTarget(false))
            {
                return false;
            }

            // Promotion is tested for a drone of the attacker's faction arriving on the target
            // square, checked against the pre-attack grid.
            return PromotionRules.WouldPromoteDrone(
                targetSector,
                ShipType.Drone,
                attackerSector.ShipFaction,
                gridMap);
        }

        /// <summary>
        /// Prefer an accepted promotion move over a low-value drone attack trade.
        /// </summary>
        internal static bool ShouldPreferPromotionMoveOverAttack(
            ILogicSector shipSector,
            System.Collections.Generic.IEnumerable<ILogicSector> reachableSectors,
            ILogicSector bestAttack,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters = null,
            int formationAttackBonus = 0,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            // Only drones have promotion moves, so this applies to no other ship type.
            if (shipSector == null || shipSector.ShipInSector != ShipType.Drone || gridMap == null)
            {
                return false;
            }

            parameters ??= ShipLogicAgentParameters.Default;
            // Without a reachable promotion move that MoveDestinationScoring judges safe, the
            // attack always wins.
            if (!MoveDestinationScoring.HasReachableSafePromotionMove(
                    shipSector,
                    reachableSectors,
                    gridMap,
                    enemyPositions,
                    parameters))
            {
                return false;
            }

            // With a safe promotion available and no attack candidate, the promotion is preferred.
            if (bestAttack == null)
            {
                return true;
            }

            // An attack whose advance itself promotes gets both benefits, so the attack is kept.
            if (AttackAdvanceWouldPromote(shipSector, bestAttack, gridMap, formationAttackBonus))
            {
                return false;
            }

            // A certain kill on a Mother always outranks promotion.
            if (bestAttack.ShipInSector == ShipType.Mother
                && IsCertainKillTarget(
                    shipSector,
                    bestAttack,
                    gridMap,
                    formationAttackBonus))
            {
                return false;
            }

            // enemyPositions is null here, so for any non-Mother target this reduces to the
            // certain-kill check and skips the reply lookahead.
            if (IsFreeCaptureTarget(
                    shipSector,
                    bestAttack,
                    gridMap,
                    formationAttackBonus,
                    parameters,
                    null))
            {
                return false;
            }

            // A certain kill on a target exposed to immediate counterattack is kept when the
            // lookahead accepts the resulting trade.
            if (bestAttack.IsExposedToImmediateCounterattack
                && IsCertainKillTarget(
                    shipSector,
                    bestAttack,
                    gridMap,
                    formationAttackBonus)
                && EnemyThreatLookahead.IsDecisiveKillTradeAcceptable(
                    shipSector,
                    bestAttack,
                    gridMap,
                    parameters,
                    formationAttackBonus))
            {
                return false;
            }

            // Everything else counts as the low-value drone trade, and the promotion move is
            // preferred.
            return true;
        }

        /// <summary>
        /// Whether a Mother can destroy the target with a certain kill.
        /// </summary>
        internal static bool CanMotherDestroyTarget(
            ILogicSector motherSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0)
        {
            // Only a Mother attacker against an occupied square is considered; any other pairing
            // returns false.
            if (motherSector == null || motherSector.ShipInSector != ShipType.Mother
                || targetSector == null || targetSector.ShipInSector == ShipType.None)
            {
                return false;
            }

            return IsCertainKillTarget(motherSector, targetSector, gridMap, formationAttackBonus);
        }

        /// <summary>
        /// Melee or remote attack that destroys the target with no forced sacrifice.
        /// </summary>
        internal static bool IsCertainKillTarget(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0)
        {
            if (attackerSector == null || targetSector == null || gridMap == null)
            {
                return false;
            }

            // A Mother target is judged only by the direct-destruction rule, so an escort
            // sacrifice never makes a Mother a certain kill.
            if (targetSector.ShipInSector == ShipType.Mother)
            {
                return AttackRules.CanDestroyMotherDirectly(
                    attackerSector,
                    targetSector,
                    gridMap,
                    formationAttackBonus);
            }

            EnemyThreatLookahead.ResolveCloseAndRemote(
                attackerSector,
                targetSector,
                gridMap,
                formationAttackBonus,
                out AttackResolution closeResult,
                out AttackResolution remoteResult);

            // Either mode qualifying is enough; the result does not say which mode kills.
            return IsCertainKillAttackOutcome(closeResult) || IsCertainKillAttackOutcome(remoteResult);
        }

        /// <summary>
        /// Whether an attack follows the archetype policy (kill closer, vulnerable ship, or acceptable trade).
        /// </summary>
        internal static bool IsAttackWorthwhile(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0,
            ShipLogicAgentParameters parameters = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            if (attackerSector == null || targetSector == null || gridMap == null)
            {
                return false;
            }

            parameters ??= ShipLogicAgentParameters.Default;

            // Mother targets follow a separate policy that ends in this block, and the general
            // rules below apply only to other ships.
            if (targetSector.ShipInSector == ShipType.Mother)
            {
                // A Mother that can be destroyed directly is always worth attacking, without any
                // lookahead.
                if (AttackRules.CanDestroyMotherDirectly(
                        attackerSector,
                        targetSector,
                        gridMap,
                        formationAttackBonus))
                {
                    return true;
                }

                EnemyThreatLookahead.ResolveCloseAndRemote(
                    attackerSector,
                    targetSector,
                    gridMap,
                    formationAttackBonus,
                    out AttackResolution motherClose,
                    out AttackResolution motherRemote);

                // If neither mode forces an escort sacrifice, attacking the Mother changes nothing
                // useful, so it is refused.
                bool motherAnySacrifice =
                    motherClose.Outcome == AttackOutcomeKind.EscortSacrificed
                    || motherRemote.Outcome == AttackOutcomeKind.EscortSacrificed;

                if (!motherAnySacrifice)
                {
                    return false;
                }

                // An escort sacrifice that checkmates the enemy Mother is accepted at once; each
                // mode is tested with its own remote flag (false for melee, true for remote).
                if ((motherClose.Outcome == AttackOutcomeKind.EscortSacrificed
                     && EnemyThreatLookahead.WouldAttackDeliverCheckmateToEnemyMother(
                         attackerSector,
                         targetSector,
                         gridMap,
                         motherClose,
                         false))
                    || (motherRemote.Outcome == AttackOutcomeKind.EscortSacrificed
                        && EnemyThreatLookahead.WouldAttackDeliverCheckmateToEnemyMother(
                            attackerSector,
                            targetSector,
                            gridMap,
                            motherRemote,
                            true)))
                {
                    return true;
                }

                // When melee against this Mother is suicidal, the attack stays worthwhile only
                // through a remote escort sacrifice.
                if (IsSuicidalMeleeAgainstLivingMother(
                        attackerSector,
                        targetSector,
                        gridMap,
                        formationAttackBonus,
                        parameters,
                        enemyPositions))
                {
                    if (motherRemote.Outcome != AttackOutcomeKind.EscortSacrificed)
                    {
                        return false;
                    }

                    // Even that remote option is refused when the root-depth two-turn lookahead
                    // finds it suicidal next turn.
                    if (enemyPositions != null && parameters.EnableTwoTurnLookahead
                        && EnemyThreatLookahead.IsAtRootEnemyLookaheadDepth
                        && EnemyThreatLookahead.IsAttackSuicidalNextTurn(
                            attackerSector,
                            targetSector,
                            gridMap,
                            enemyPositions,
                            parameters,
                            formationAttackBonus))
                    {
                        return false;
                    }
                }

                // For any remaining Mother attack, the root-depth lookahead refuses it if the
                // chosen mode leaves the attacker hittable or suicidal next turn.
                if (parameters.EnableTwoTurnLookahead && enemyPositions != null
                    && EnemyThreatLookahead.IsAtRootEnemyLookaheadDepth)
                {
                    (AttackResolution selectedResult, bool selectedRemoteAttack) =
                        EnemyThreatLookahead.SelectBestAttackResolution(
                            attackerSector,
                            targetSector,
                            gridMap,
                            parameters,
                            formationAttackBonus,
                            enemyPositions);

                    if (IsMeleeCaptureDefended(
                            attackerSector,
                            targetSector,
                            gridMap,
                            selectedResult,
                            selectedRemoteAttack))
                    {
                        return false;
                    }

                    if (EnemyThreatLookahead.IsAttackSuicidalNextTurn(
                            attackerSector,
                            targetSector,
                            gridMap,
                            enemyPositions,
                            parameters,
                            formationAttackBonus))
                    {
                        return false;
                    }
                }

                // Without lookahead, an escort sacrifice on the Mother that reaches this point is
                // accepted.
                return true;
            }

            EnemyThreatLookahead.ResolveCloseAndRemote(
                attackerSector,
                targetSector,
                gridMap,
                formationAttackBonus,
                out AttackResolution closeResult,
                out AttackResolution remoteResult);

            // Exposed-kill targets get their own acceptance path below, even when neither mode has
            // a concrete effect.
            bool exposedKillTarget = IsExposedVulnerableKillTarget(
                targetSector,
                closeResult,
                remoteResult);

            // An attack that neither kills an exposed target nor removes or moves any ship is not
            // worthwhile.
            if (!exposedKillTarget
                && !HasConcreteAttackEffect(closeResult)
                && !HasConcreteAttackEffect(remoteResult))
            {
                return false;
            }

            // Killing an exposed ship is accepted when the lookahead judges the decisive trade
            // acceptable; otherwise the attack falls through to the value rule.
            if (exposedKillTarget
                && EnemyThreatLookahead.IsDecisiveKillTradeAcceptable(
                    attackerSector,
                    targetSector,
                    gridMap,
                    parameters,
                    formationAttackBonus))
            {
                return true;
            }

            // A certain kill is only accepted on value when the target's raw value is strictly
            // greater: attacker 3 against target 3 fails, while attacker 3 against target 4
            // passes.
            bool certainKill = IsCertainKillTarget(
                               attackerSector,
                               targetSector,
                               gridMap,
                               formationAttackBonus)
                               && GetBaseInternalValue(targetSector)
                               > GetBaseInternalValue(attackerSector);

            if (certainKill)
            {
                return true;
            }

            // The rest are refused at root depth when defended or suicidal next turn; without
            // lookahead, any attack with a concrete effect passes.
            if (parameters.EnableTwoTurnLookahead && enemyPositions != null
                && EnemyThreatLookahead.IsAtRootEnemyLookaheadDepth)
            {
                (AttackResolution selectedResult, bool selectedRemoteAttack) =
                    EnemyThreatLookahead.SelectBestAttackResolution(
                        attackerSector,
                        targetSector,
                        gridMap,
                        parameters,
                        formationAttackBonus,
                        enemyPositions);

                if (IsMeleeCaptureDefended(
                        attackerSector,
                        targetSector,
                        gridMap,
                        selectedResult,
                        selectedRemoteAttack))
                {
                    return false;
                }

                if (EnemyThreatLookahead.IsAttackSuicidalNextTurn(
                        attackerSector,
                        targetSector,
                        gridMap,
                        enemyPositions,
                        parameters,
                        formationAttackBonus))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Whether the ship may hunt enemies that can be killed or exposed this turn.
        /// </summary>
        internal static bool CanHuntExposedEnemy(
            ILogicSector attackerSector,
            IReadOnlyList<ILogicSector> attackableSectors,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0,
            ShipLogicAgentParameters parameters = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            if (attackerSector == null || attackableSectors == null || gridMap == null)
            {
                return false;
            }

            parameters ??= ShipLogicAgentParameters.Default;

            // Friendly positions are built once and shared by every target, instead of being
            // rebuilt for each one inside the follow-up check.
            IReadOnlyDictionary<Vector2Int, ILogicSector> friendlySources =
                SimulationGridBuilder.BuildFactionPositions(
                    gridMap,
                    attackerSector.ShipFaction);

            // The first target that is a free capture or a knockback follow-up kill is enough.
            foreach (ILogicSector target in attackableSectors)
            {
                if (IsFreeCaptureOrExposingTarget(
                        attackerSector,
                        target,
                        gridMap,
                        friendlySources,
                        formationAttackBonus,
                        parameters,
                        enemyPositions))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scores an attack for the archetype's priority: kill a vulnerable Mother, kill closer, or trade on value.
        /// </summary>
        internal static int EvaluateAttackTarget(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters = null,
            int formationAttackBonus = 0,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            // int.MinValue is the "never choose" result; it is returned when either sector is
            // missing or has no ship data.
            if (attackerSector == null || targetSector == null || !attackerSector.GetShipData(out ShipData attackerData)
                || !targetSector.GetShipData(out ShipData targetData))
            {
                return int.MinValue;
            }

            parameters ??= ShipLogicAgentParameters.Default;

            bool attackerIsMother = attackerSector.ShipInSector == ShipType.Mother;
            // A Mother attacker notes whether the target is an enemy bomber threatening its own
            // Mother, and whether it is an enemy drone whose promotion threatens it; both lift the
            // ban below and add bonuses later.
            bool isBomberThreatToMother = attackerIsMother
                                          && targetSector.ShipInSector == ShipType.Bomber
                                          && MotherDefenseEvaluator.IsEnemyBomberThreateningOwnMother(
                                              attackerSector.ShipFaction,
                                              targetSector,
                                              gridMap);
            bool isDroneThreatToMother = attackerIsMother
                                         && targetSector.ShipInSector == ShipType.Drone
                                         && MotherDefenseEvaluator.IsEnemyPromotionDroneThreateningOwnMother(
                                             attackerSector.ShipFaction,
                                             targetSector,
                                             gridMap,
                                             parameters);

            // A Mother only attacks what it can certainly kill, or a bomber or drone threatening
            // it; anything else is ruled out.
            if (attackerIsMother && !CanMotherDestroyTarget(attackerSector, targetSector, gridMap, formationAttackBonus)
                                 && !isBomberThreatToMother
                                 && !isDroneThreatToMother)
            {
                return int.MinValue;
            }

            EnemyThreatLookahead.ResolveCloseAndRemote(
                attackerSector,
                targetSector,
                gridMap,
                formationAttackBonus,
                out AttackResolution closeResult,
                out AttackResolution remoteResult);

            // Each mode gets its own base score from its simulated outcome and the attacker's raw
            // value; the first argument is true for the melee result and false for the remote one.
            int closeScore = closeResult.GetSimulationScoreBonus(true, attackerData.internalValue);
            int remoteScore = remoteResult.GetSimulationScoreBonus(false, attackerData.internalValue);

            // This flag is set for every Mother target, whatever the outcome.
            bool motherTargetCaptured = targetSector.ShipInSector == ShipType.Mother;
            bool chooseCloseAttack;
            AttackResolution selection;
            int resolvedSelectionScore;

            if (motherTargetCaptured)
            {
                // Direct-destruction checks are made per mode, so the scorer can tell which mode
                // kills the Mother outright.
                bool closeDestroysMother = AttackRules.CanDestroyMotherDirectlyWithMelee(
                    attackerSector,
                    targetSector,
                    gridMap,
                    formationAttackBonus);
                bool remoteDestroysMother = AttackRules.CanDestroyMotherDirectlyWithRemote(
                    attackerSector,
                    targetSector,
                    gridMap);

                // A melee that destroys the Mother is always chosen, gets the formation bonus, and
                // gets AttackMotherPriorityBonus here when remote could not do the same; that is
                // separate from the bonus added after selection when the outcome is
                // TargetDestroyed.
                if (closeDestroysMother)
                {
                    chooseCloseAttack = true;
                    selection = closeResult;
                    resolvedSelectionScore = closeScore;

                    if (formationAttackBonus > 0)
                    {
                        // Example: a formation bonus of 2 with a FormationMeleeBonusWeight of 5
                        // adds 10.
                        resolvedSelectionScore += formationAttackBonus
                                                  * parameters.FormationMeleeBonusWeight;
                    }

                    if (!remoteDestroysMother)
                    {
                        resolvedSelectionScore += parameters.AttackMotherPriorityBonus;
                    }
                }
                else if (remoteDestroysMother)
                {
                    // Remote is chosen only when melee cannot destroy the Mother but remote can;
                    // no formation bonus applies to remote.
                    chooseCloseAttack = false;
                    selection = remoteResult;
                    resolvedSelectionScore = remoteScore;
                }
                else if (AttackRules.HasImperialGuardEscort(targetSector, gridMap))
                {
                    bool closeSacrificesEscort =
                        closeResult.Outcome == AttackOutcomeKind.EscortSacrificed;
                    bool remoteSacrificesEscort =
                        remoteResult.Outcome == AttackOutcomeKind.EscortSacrificed;

                    // An escorted Mother that neither mode can strip is scored -(1 << 30), i.e.
                    // -1073741824. That is far below any normal score but still above
                    // int.MinValue, so it is ranked last rather than ruled out.
                    if (!closeSacrificesEscort && !remoteSacrificesEscort)
                    {
                        return -(1 << 30);
                    }

                    bool closeDeliversCheckmate = closeSacrificesEscort
                                                 && EnemyThreatLookahead
                                                     .WouldAttackDeliverCheckmateToEnemyMother(
                                                         attackerSector,
                                                         targetSector,
                                                         gridMap,
                                                         closeResult,
                                                         false);
                    bool remoteDeliversCheckmate = remoteSacrificesEscort
                                                   && EnemyThreatLookahead
                                                       .WouldAttackDeliverCheckmateToEnemyMother(
                                                           attackerSector,
                                                           targetSector,
                                                           gridMap,
                                                           remoteResult,
                                                           true);

                    // If exactly one mode delivers checkmate, that mode is used; otherwise melee
                    // is used whenever it sacrifices an escort, and remote otherwise.
                    if (closeDeliversCheckmate && !remoteDeliversCheckmate)
                    {
                        chooseCloseAttack = true;
                    }
                    else if (remoteDeliversCheckmate && !closeDeliversCheckmate)
                    {
                        chooseCloseAttack = false;
                    }
                    else
                    {
                        chooseCloseAttack = closeSacrificesEscort;
                    }

                    selection = chooseCloseAttack ? closeResult : remoteResult;
                    resolvedSelectionScore = chooseCloseAttack ? closeScore : remoteScore;

                    // The formation bonus applies only when melee is chosen.
                    if (chooseCloseAttack && formationAttackBonus > 0)
                    {
                        resolvedSelectionScore += formationAttackBonus
                                                  * parameters.FormationMeleeBonusWeight;
                    }
                }
                else
                {
                    // An unescorted Mother that neither mode can destroy: the higher raw score
                    // wins, and ties go to melee.
                    chooseCloseAttack = closeScore >= remoteScore;
                    selection = chooseCloseAttack ? closeResult : remoteResult;
                    resolvedSelectionScore = chooseCloseAttack ? closeScore : remoteScore;
                }
            }
            else
            {
                // For other targets, a mode is a safe kill when it destroys the target outright
                // and the attacker survives the reply.
                bool closeSafeKill = IsSafeCertainKillMode(
                    attackerSector,
                    targetSector,
                    gridMap,
                    enemyPositions,
                    closeResult,
                    false,
                    parameters);
                bool remoteSafeKill = IsSafeCertainKillMode(
                    attackerSector,
                    targetSector,
                    gridMap,
                    enemyPositions,
                    remoteResult,
                    true,
                    parameters);

                // If exactly one mode is a safe kill, it wins; otherwise the higher raw score
                // decides, with ties going to melee.
                if (closeSafeKill && !remoteSafeKill)
                {
                    chooseCloseAttack = true;
                }
                else if (remoteSafeKill && !closeSafeKill)
                {
                    chooseCloseAttack = false;
                }
                else
                {
                    chooseCloseAttack = closeScore >= remoteScore;
                }

                selection = chooseCloseAttack ? closeResult : remoteResult;
                resolvedSelectionScore = chooseCloseAttack ? closeScore : remoteScore;

                // As with Mothers, the formation bonus is added only for melee.
                if (chooseCloseAttack && formationAttackBonus > 0)
                {
                    resolvedSelectionScore += formationAttackBonus
                                              * parameters.FormationMeleeBonusWeight;
                }
            }

            // These three flags apply only to Mother targets and split the chosen outcome into
            // kill, escort sacrifice or failure.
            bool selectedAttackKillsMother = motherTargetCaptured
                                           && selection.Outcome
                                           == AttackOutcomeKind.TargetDestroyed;
            bool selectedAttackSacrificesEscort = motherTargetCaptured
                                                && selection.Outcome
                                                == AttackOutcomeKind.EscortSacrificed;
            bool selectedMotherAttackFails = motherTargetCaptured
                                     && (selection.Outcome
                                         == AttackOutcomeKind.SurvivedNoKnockback
                                         || selection.Outcome
                                         == AttackOutcomeKind.MotherCounterAttack);
            // A Mother kill gets the priority bonus; since a Flagship target is never a Mother,
            // the else branch gives every Flagship target FlagShipBonus.
            if (selectedAttackKillsMother)
            {
                resolvedSelectionScore += parameters.AttackMotherPriorityBonus;
            }
            else if (targetSector.ShipInSector == ShipType.Flagship)
            {
                resolvedSelectionScore += parameters.FlagShipBonus;
            }

            // For non-Mother targets only TargetDestroyed counts as a kill, because
            // selectedAttackSacrificesEscort requires a Mother target.
            bool isKillOutcome = selection.Outcome == AttackOutcomeKind.TargetDestroyed
                                  || selectedAttackSacrificesEscort;
            // The free-capture test, with its own lookahead, runs only for non-Mother kills; for
            // all other cases it stays false.
            bool isFreeCaptureTarget = !motherTargetCaptured
                                       && isKillOutcome
                                       && IsFreeCaptureTarget(
                                           attackerSector,
                                           targetSector,
                                           gridMap,
                                           formationAttackBonus,
                                           parameters,
                                           enemyPositions);

            if (isKillOutcome)
            {
                // For an escort sacrifice the victim is the destroyed escort, valued by its raw
                // ship data (0 if that data is missing); otherwise the victim is the target, at
                // its effective value.
                int victimInternalValue = selectedAttackSacrificesEscort
                    ? (selection.DestroyedShip.HasValue
                        && selection.DestroyedShip.Value.Sector != null
                        && selection.DestroyedShip.Value.Sector.GetShipData(
                            out ShipData destroyedData)
                        ? destroyedData.internalValue
                        : 0)
                    : ShipLogicAgent.GetEffectiveInternalValue(targetSector, gridMap, parameters);
                // Example: AttackKillBonus 100, victim value 4 and TargetInternalValueWeight 10
                // add 140.
                resolvedSelectionScore += parameters.AttackKillBonus
                                          + victimInternalValue
                                          * parameters.TargetInternalValueWeight;

                // Net trade compares the victim with the attacker's own effective value, which is
                // what the attacker risks.
                int netTradeValue = victimInternalValue
                                    - ShipLogicAgent.GetEffectiveInternalValue(
                                        attackerSector,
                                        gridMap,
                                        parameters);
                // Winning trades add their net value times its weight, but only while that weight
                // is positive.
                if (netTradeValue > 0 && parameters.NetTradeValueWeight > 0)
                {
                    resolvedSelectionScore += netTradeValue * parameters.NetTradeValueWeight;
                }
                else if (!isFreeCaptureTarget
                         && !motherTargetCaptured
                         && !selectedAttackSacrificesEscort
                         && !attackerIsMother
                         && netTradeValue < parameters.AcceptableSacrificeNetThreshold
                         && parameters.NetTradeValueWeight > 0)
                {
                    // Losing trades below the threshold are penalised at triple weight, but never
                    // for free captures, Mother targets, escort sacrifices or a Mother attacker.
                    // Example: victim 2 against attacker 5 gives -3; with a threshold of -1 and
                    // weight 10 the score drops by 90.
                    resolvedSelectionScore += netTradeValue * parameters.NetTradeValueWeight * 3;
                }
            }

            // A melee or remote attack on a Mother that leaves it alive, or draws its
            // counterattack, is penalised.
            if (selectedMotherAttackFails)
            {
                resolvedSelectionScore -= parameters.MotherProtectedAttackPenalty;
            }

            // The attacker is treated as exposed after it destroys or knocks back the target,
            // since both change the board near the attacker.
            bool attackerExposed = selection.Outcome == AttackOutcomeKind.TargetDestroyed
                                    || selection.Outcome == AttackOutcomeKind.ShieldKnockback;
            if (!motherTargetCaptured && attackerExposed
                                      && AttackRules.IsGuardingOwnMother(targetSector, gridMap))
            {
                // Hitting a ship that guards its own Mother earns the escort bonus, and destroying
                // it adds half the Mother bonus, using integer division.
                resolvedSelectionScore += parameters.AttackMotherEscortPriorityBonus;

                if (selection.Outcome == AttackOutcomeKind.TargetDestroyed)
                {
                    resolvedSelectionScore += parameters.AttackMotherPriorityBonus / 2;
                }
            }

            // Threats to the attacker's own Mother, found earlier, are rewarded on top of
            // everything else.
            if (isBomberThreatToMother)
            {
                resolvedSelectionScore += parameters.BomberThreatToMotherAttackPriorityBonus;
            }

            if (isDroneThreatToMother)
            {
                resolvedSelectionScore += parameters.DronePromotionThreatAttackPriorityBonus;
            }

            // Every drone target gets the evaluator's promotion-threat bonus, whatever the
            // attacker; a Mother attacker facing a threatening drone also keeps the bonus added
            // just above.
            if (targetSector.ShipInSector == ShipType.Drone)
            {
                resolvedSelectionScore += MotherDefenseEvaluator.GetEnemyDronePromotionThreatBonus(
                    targetSector,
                    gridMap,
                    parameters);
            }

            // Free captures get the full exposed-target bonus, and other exposed non-Mother
            // targets a quarter of it, using integer division (50 becomes 12).
            if (isFreeCaptureTarget)
            {
                resolvedSelectionScore += parameters.ExposedTargetAttackBonus;
            }
            else if (targetSector.IsExposedToImmediateCounterattack && !motherTargetCaptured)
            {
                resolvedSelectionScore += parameters.ExposedTargetAttackBonus / 4;
            }

            int proximityDistance = GridCoordinates.HexDistance(
                attackerSector.AxialCoords,
                targetSector.AxialCoords);
            // Example: with AttackProximityMaxDistance 4, a target 1 hex away adds 3 times the
            // weight, while a target 4 or more hexes away adds nothing.
            resolvedSelectionScore += Mathf.Max(
                                     0,
                                     parameters.AttackProximityMaxDistance - proximityDistance)
                                 * parameters.AttackTargetProximityWeight;

            // Free captures skip this check because IsFreeCaptureTarget has already judged the
            // enemy reply to them.
            if (parameters.EnableTwoTurnLookahead && enemyPositions != null
                                                  && EnemyThreatLookahead
                                                      .IsAtRootEnemyLookaheadDepth
                                                  && !isFreeCaptureTarget)
            {
                bool suicidalNextTurn = EnemyThreatLookahead.IsAttackSuicidalNextTurn(
                    attackerSector,
                    targetSector,
                    gridMap,
                    enemyPositions,
                    parameters,
                    formationAttackBonus);

                if (suicidalNextTurn)
                {
                    // A suicidal attack on a Mother that cannot be destroyed directly keeps its
                    // score only if the chosen mode delivers checkmate; the remote flag is the
                    // opposite of chooseCloseAttack.
                    if (motherTargetCaptured
                        && !AttackRules.CanDestroyMotherDirectly(
                            attackerSector,
                            targetSector,
                            gridMap,
                            formationAttackBonus))
                    {
                        bool selectedAttackDeliversCheckmate =
                            EnemyThreatLookahead.WouldAttackDeliverCheckmateToEnemyMother(
                                attackerSector,
                                targetSector,
                                gridMap,
                                selection,
                                !chooseCloseAttack);

                        if (selectedAttackDeliversCheckmate)
                        {
                            return resolvedSelectionScore;
                        }

                        return int.MinValue;
                    }

                    // For other suicidal attacks, a positive ComputeNetTradeValue result and a
                    // positive penalty weight lower the score by their product; otherwise the
                    // attack is ruled out with int.MinValue.
                    int tradeSacrifice = EnemyThreatLookahead.ComputeNetTradeValue(
                        attackerSector,
                        targetSector,
                        gridMap,
                        parameters);

                    if (tradeSacrifice > 0 && parameters.SuicidalNetSacrificePenaltyWeight > 0)
                    {
                        return resolvedSelectionScore
                               - tradeSacrifice * parameters.SuicidalNetSacrificePenaltyWeight;
                    }

                    return int.MinValue;
                }
            }

            return resolvedSelectionScore;
        }

        /// <summary>
        /// Decides whether a melee attack on a living Mother that cannot destroy it directly leaves
        /// the attacker lost, hittable by that Mother, or doomed next turn. Null inputs, a
        /// non-Mother target, a direct kill, a failed simulation, no enemy Mother afterwards, or
        /// checkmate all return false.
        /// </summary>
        internal static bool IsSuicidalMeleeAgainstLivingMother(
            ILogicSector attackerSector,
            ILogicSector motherSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0,
            ShipLogicAgentParameters parameters = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            if (attackerSector == null || motherSector == null || gridMap == null
                || motherSector.ShipInSector != ShipType.Mother)
            {
                return false;
            }

            if (AttackRules.CanDestroyMotherDirectly(
                    attackerSector,
                    motherSector,
                    gridMap,
                    formationAttackBonus))
            {
                return false;
            }

            // Only melee is simulated (remote flag false), since that is the mode whose aftermath
            // is judged here.
            AttackResolution resolution = AttackRules.ResolveAttackSimulation(
                attackerSector,
                motherSector,
                gridMap,
                false,
                formationAttackBonus);

            if (!resolution.IsValid)
            {
                return false;
            }

            Dictionary<Vector2Int, ILogicSector> simGrid =
                SimulationGridBuilder.BuildGridAfterHypotheticalAttack(
                    attackerSector,
                    motherSector,
                    gridMap,
                    resolution,
                    false);

            if (simGrid == null)
            {
                return false;
            }

            // The enemy Mother is looked up again on the simulated grid, because the attack may
            // have moved or removed ships.
            ILogicSector enemyMotherAfter = MotherDefenseEvaluator.FindEnemyMotherSector(
                attackerSector.ShipFaction,
                simGrid);

            if (enemyMotherAfter == null || enemyMotherAfter.ShipInSector != ShipType.Mother)
            {
                return false;
            }

            // A melee that checkmates the enemy Mother is never called suicidal, whatever it costs
            // the attacker.
            if (EnemyThreatLookahead.IsEnemyMotherCheckmateOnGrid(
                    attackerSector.ShipFaction,
                    simGrid))
            {
                return false;
            }

            // The default assumes the attacker stayed on its own square.
            Vector2Int attackerCoords = attackerSector.AxialCoords;

            // If the Mother's square now holds a ship of the attacker's faction and type, the
            // attacker is taken to have advanced there, and that square is the one tested.
            if (simGrid.TryGetValue(motherSector.AxialCoords, out ILogicSector vacatedOrigin)
                && vacatedOrigin != null
                && vacatedOrigin.ShipFaction == attackerSector.ShipFaction
                && vacatedOrigin.ShipInSector == attackerSector.ShipInSector)
            {
                attackerCoords = motherSector.AxialCoords;
            }

            // If no ship of the attacker's faction is found on the expected square, the attacker
            // is treated as lost in the attack itself.
            if (!simGrid.TryGetValue(attackerCoords, out ILogicSector attackerAfter)
                || attackerAfter == null
                || attackerAfter.ShipFaction != attackerSector.ShipFaction)
            {
                return true;
            }

            // The surviving enemy Mother being able to reach the attacker's square makes the melee
            // suicidal.
            if (MotherDefenseEvaluator.CanMotherAttackCoords(
                    enemyMotherAfter,
                    attackerCoords,
                    simGrid))
            {
                return true;
            }

            // This method never substitutes default parameters, so a null parameters argument
            // skips the two-turn check entirely.
            if (enemyPositions != null && parameters != null
                && parameters.EnableTwoTurnLookahead
                && EnemyThreatLookahead.IsAttackSuicidalNextTurn(
                    attackerSector,
                    motherSector,
                    gridMap,
                    enemyPositions,
                    parameters,
                    formationAttackBonus))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Prefers melee over remote only when melee destroys the Mother directly.
        /// </summary>
        internal static bool PreferMeleeForDecisiveMotherKill(
            ILogicSector attackerSector,
            ILogicSector motherSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0)
        {
            if (attackerSector == null || motherSector == null || gridMap == null
                || motherSector.ShipInSector != ShipType.Mother)
            {
                return false;
            }

            // Melee is preferred only when it destroys the Mother outright; an escort sacrifice is
            // not enough on this path.
            return AttackRules.CanDestroyMotherDirectlyWithMelee(
                attackerSector,
                motherSector,
                gridMap,
                formationAttackBonus);
        }

        /// <summary>
        /// Picks melee versus remote for the same target.
        /// </summary>
        internal static bool PreferMeleeAttack(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            // A missing attacker or missing attacker data falls back to remote, the false result.
            if (attackerSector == null || targetSector == null
                || !attackerSector.GetShipData(out ShipData attackerData))
            {
                return false;
            }

            // Against a Mother, melee wins if it destroys it directly; otherwise melee must force
            // an escort sacrifice, and then is kept if it checkmates or is not suicidal.
            if (targetSector.ShipInSector == ShipType.Mother)
            {
                if (PreferMeleeForDecisiveMotherKill(
                        attackerSector,
                        targetSector,
                        gridMap,
                        formationAttackBonus))
                {
                    return true;
                }

                AttackResolution motherMelee = AttackRules.ResolveAttackSimulation(
                    attackerSector,
                    targetSector,
                    gridMap,
                    false,
                    formationAttackBonus);

                if (motherMelee.Outcome != AttackOutcomeKind.EscortSacrificed)
                {
                    return false;
                }

                if (EnemyThreatLookahead.WouldAttackDeliverCheckmateToEnemyMother(
                        attackerSector,
                        targetSector,
                        gridMap,
                        motherMelee,
                        false))
                {
                    return true;
                }

                // The suicide check always uses default parameters, so its two-turn lookahead
                // follows the default EnableTwoTurnLookahead, whatever the caller's settings.
                return !IsSuicidalMeleeAgainstLivingMother(
                    attackerSector,
                    targetSector,
                    gridMap,
                    formationAttackBonus,
                    ShipLogicAgentParameters.Default,
                    enemyPositions);
            }

            EnemyThreatLookahead.ResolveCloseAndRemote(
                attackerSector,
                targetSector,
                gridMap,
                formationAttackBonus,
                out AttackResolution closeResult,
                out AttackResolution remoteResult);

            // Safe-kill checks also use default parameters, for the same reason.
            bool closeSafe = IsSafeCertainKillMode(
                attackerSector,
                targetSector,
                gridMap,
                enemyPositions,
                closeResult,
                false,
                ShipLogicAgentParameters.Default);
            bool remoteSafe = IsSafeCertainKillMode(
                attackerSector,
                targetSector,
                gridMap,
                enemyPositions,
                remoteResult,
                true,
                ShipLogicAgentParameters.Default);

            // When exactly one mode is a safe kill, that mode decides, in the same way as
            // EvaluateAttackTarget's non-Mother branch.
            if (closeSafe && !remoteSafe)
            {
                return true;
            }

            if (remoteSafe && !closeSafe)
            {
                return false;
            }

            int closeScore = closeResult.GetSimulationScoreBonus(
                true,
                attackerData.internalValue);
            int remoteScore = remoteResult.GetSimulationScoreBonus(
                false,
                attackerData.internalValue);

            // Otherwise the raw simulation scores decide, with ties going to melee; unlike
            // EvaluateAttackTarget, no formation bonus is added here.
            return closeScore >= remoteScore;
        }
    }
}
