/*
 * Hard-rule helpers pick a single attack or move for a ship when an enemy drone is close to
 * promotion or when the ship's own mother faces check or mate. Inputs are the read-only sector
 * map, the enemy positions and the candidate lists, and no state is kept between calls.
 * TryResolveNeutralizeEnemyDronePromotion runs its stages in a fixed order: an attack on the
 * priority drone, then the best near-promotion drone capture, then an intercept move, and it wraps
 * the first hit in an AgentHardRuleDecision. The mother-defense helpers test what-if moves on
 * grids built by SimulationGridBuilder, and the move pickers run AllyExposureAfterMoveGuard before
 * they return a destination.
 */
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship.Logic;
using TelreVia.Ship.Logic.Defense;
using TelreVia.Ship.Logic.Lookahead;
using TelreVia.Ship.Logic.Scoring;
using System.Collections.Generic;
using UnityEngine;

namespace TelreVia.Ship.Logic.Policy
{
    public static partial class AgentHardRules
    {
        /// <summary>Innerhalb max. Promotion-Distanz angreifen (auch normaler Schlag ohne Freecapture).</summary>
        internal static bool TryFindNearPromotionEnemyDroneDefenseCapture(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            out ILogicSector captureTarget)
        {
            // The out value is cleared first, so every false return leaves captureTarget null.
            captureTarget = null;
            if (shipSector == null || validAttacks == null || gridMap == null || enemyPositions == null)
            {
                return false;
            }

            // Null parameters fall back to the defaults, so the distance threshold below can
            // always be read.
            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            int maxPromoDistance = parameters.DronePromotionZoneMaxDistance;
            ILogicSector best = null;
            // bestPromoDistance and bestIsFreeCapture hold the ranking keys of the current best,
            // so each candidate is compared against them without being evaluated again.
            int bestPromoDistance = int.MaxValue;
            bool bestIsFreeCapture = false;

            for (int i = 0; i < validAttacks.Count; i++)
            {
                ILogicSector candidate = validAttacks[i];
                if (candidate == null || candidate.ShipInSector != ShipType.Drone)
                {
                    continue;
                }

                // An attackable drone only counts if its coordinates appear in enemyPositions, so
                // drones missing from that map are skipped here.
                if (!enemyPositions.ContainsKey(candidate.AxialCoords))
                {
                    continue;
                }

                // Distance is measured toward the candidate's own faction's promotion rank, and
                // int.MaxValue is treated as having no usable distance. With
                // DronePromotionZoneMaxDistance 2, a drone at distance 3 is skipped and one at
                // distance 2 is kept.
                int promoStep = PromotionRules.GetPromotionDistance(candidate.AxialCoords, candidate.ShipFaction, gridMap);
                if (promoStep == int.MaxValue || promoStep > maxPromoDistance)
                {
                    continue;
                }

                bool isFreeCapture = AttackScoring.IsFreeCaptureTarget(shipSector, candidate, gridMap, formationAttackBonus, parameters, enemyPositions);
                bool worthwhile = AttackScoring.IsAttackWorthwhile(shipSector, candidate, gridMap, formationAttackBonus, parameters, enemyPositions);
                // A candidate is kept if either check passes, so a worthwhile trade that isn't a
                // free capture still counts.
                if (!isFreeCapture && !worthwhile)
                {
                    continue;
                }

                // Ranking: a free capture always beats a non-free one, and within the same kind
                // the smaller promotion distance wins, with ties keeping the earlier entry in
                // validAttacks. Example: A (worthwhile, distance 1) is replaced by B (free,
                // distance 3), and C (free, distance 2) then replaces B. A later non-free drone at
                // distance 0 never displaces a free best.
                bool replace = best == null;
                if (!replace && isFreeCapture && !bestIsFreeCapture)
                {
                    replace = true;
                }
                else if (!replace && isFreeCapture == bestIsFreeCapture && promoStep < bestPromoDistance)
                {
                    replace = true;
                }

                if (replace)
                {
                    best = candidate;
                    bestPromoDistance = promoStep;
                    bestIsFreeCapture = isFreeCapture;
                }
            }

            if (best == null)
            {
                return false;
            }

            captureTarget = best;
            return true;
        }

        /// <summary>
        /// Scans the whole grid for drones of the faction opposite ownFaction and reports the one
        /// with the smallest promotion distance that is no greater than maxDistance. Among equal
        /// distances, the first one met in the map's enumeration order is kept.
        /// </summary>
        public static bool DetectEnemyDroneNearPromotion(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction ownFaction,
            int maxDistance,
            out ILogicSector closestEnemyDrone)
        {
            closestEnemyDrone = null;
            // A faction of None or a negative limit gives no result. A limit of 0 is allowed and
            // matches only drones already at distance 0.
            if (gridMap == null || ownFaction == Faction.None || maxDistance < 0)
            {
                return false;
            }

            Faction enemyFaction = SimulationGridBuilder.OppositeFaction(ownFaction);
            // OppositeFaction may yield None, so that case is checked and stops the search instead
            // of matching unowned sectors.
            if (enemyFaction == Faction.None)
            {
                return false;
            }

            int bestDistance = int.MaxValue;
            foreach (KeyValuePair<Vector2Int, ILogicSector> kvp in gridMap)
            {
                ILogicSector sector = kvp.Value;
                if (sector == null || sector.ShipInSector != ShipType.Drone || sector.ShipFaction != enemyFaction)
                {
                    continue;
                }

                // Distance is computed toward the enemy's promotion rank, because that is the rank
                // the enemy drone is heading for.
                int promoDist = PromotionRules.GetPromotionDistance(sector.AxialCoords, enemyFaction, gridMap);
                if (promoDist == int.MaxValue || promoDist > maxDistance)
                {
                    continue;
                }

                // The strict comparison keeps the first drone found at a given distance.
                if (promoDist < bestDistance)
                {
                    bestDistance = promoDist;
                    closestEnemyDrone = sector;
                }
            }

            return closestEnemyDrone != null;
        }

        /// <summary>
        /// Tries three stages in a fixed order and stops at the first success: attack the priority
        /// drone, attack the best drone within the promotion zone, or move to intercept. The attack
        /// stages fill the decision's target slot and leave the move slot null, and the intercept
        /// stage does the reverse.
        /// </summary>
        private static bool TryResolveNeutralizeEnemyDronePromotion(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            ILogicSector priorityEnemyPromoTargetDrone,
            out AgentHardRuleDecision decision)
        {
            decision = default;
            // validAttacks and validMoves may be null here. Each stage below checks the list it
            // uses, so a null attack list still lets the intercept stage run.
            if (shipSector == null || gridMap == null || enemyPositions == null)
            {
                return false;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            // The priority drone is matched by coordinates against validAttacks, so the decision
            // carries the sector instance from that list. This stage checks neither ship type nor
            // promotion distance, only that the attack is free or worthwhile.
            if (priorityEnemyPromoTargetDrone != null
                && validAttacks != null
                && TryMatchAttackTarget(validAttacks, priorityEnemyPromoTargetDrone, out ILogicSector priorityAttack))
            {
                bool priorityFreeCapture = AttackScoring.IsFreeCaptureTarget(
                    shipSector, priorityAttack, gridMap, formationAttackBonus, parameters, enemyPositions);
                bool priorityWorthwhile = AttackScoring.IsAttackWorthwhile(
                    shipSector, priorityAttack, gridMap, formationAttackBonus, parameters, enemyPositions);
                if (priorityFreeCapture || priorityWorthwhile)
                {
                    decision = new AgentHardRuleDecision(
                        AgentHardRule.NeutralizeEnemyDronePromotion,
                        priorityAttack,
                        null,
                        true,
                        false,
                        false);
                    return true;
                }
            }

            // When no priority target exists, or it can't be hit profitably, the general scan
            // ranks all attackable enemy drones within DronePromotionZoneMaxDistance.
            if (TryFindNearPromotionEnemyDroneDefenseCapture(
                    shipSector,
                    validAttacks,
                    gridMap,
                    enemyPositions,
                    parameters,
                    formationAttackBonus,
                    out ILogicSector captureTarget))
            {
                decision = new AgentHardRuleDecision(
                    AgentHardRule.NeutralizeEnemyDronePromotion,
                    captureTarget,
                    null,
                    true,
                    false,
                    false);
                return true;
            }

            // Movement is the last resort. The priority drone is passed on, so the intercept aims
            // at the same drone when it is still valid.
            if (TryFindEnemyDronePromotionInterceptMove(
                    shipSector,
                    validMoves,
                    gridMap,
                    enemyPositions,
                    parameters,
                    priorityEnemyPromoTargetDrone,
                    out ILogicSector interceptMove))
            {
                decision = new AgentHardRuleDecision(
                    AgentHardRule.NeutralizeEnemyDronePromotion,
                    null,
                    interceptMove,
                    false,
                    true,
                    false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first entry in validAttacks whose coordinates equal the desired sector's
        /// coordinates. Matching by coordinates rather than by reference lets a sector taken from
        /// another source map to the list's own instance.
        /// </summary>
        private static bool TryMatchAttackTarget(
            IReadOnlyList<ILogicSector> validAttacks,
            ILogicSector desired,
            out ILogicSector matched)
        {
            matched = null;
            if (validAttacks == null || desired == null)
            {
                return false;
            }

            Vector2Int wanted = desired.AxialCoords;
            for (int i = 0; i < validAttacks.Count; i++)
            {
                ILogicSector candidate = validAttacks[i];
                if (candidate != null && candidate.AxialCoords == wanted)
                {
                    matched = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks an empty, guard-approved destination that blocks or approaches an enemy drone's
        /// path to its promotion rank, using the priority drone if it is still valid and otherwise
        /// the closest detected one.
        /// </summary>
        private static bool TryFindEnemyDronePromotionInterceptMove(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            ILogicSector priorityEnemyPromoTargetDrone,
            out ILogicSector interceptMove)
        {
            interceptMove = null;
            if (shipSector == null || validMoves == null || gridMap == null || !HasAny(validMoves))
            {
                return false;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            // The priority drone is used only if it is still a drone and still listed in
            // enemyPositions. Otherwise a fresh search runs with
            // EnemyDronePromotionHardRuleMaxDistance, which is a different limit from the
            // DronePromotionZoneMaxDistance used for captures.
            ILogicSector enemyDrone = priorityEnemyPromoTargetDrone;
            if (enemyDrone == null
                || enemyDrone.ShipInSector != ShipType.Drone
                || !enemyPositions.ContainsKey(enemyDrone.AxialCoords))
            {
                if (!DetectEnemyDroneNearPromotion(
                        gridMap,
                        shipSector.ShipFaction,
                        parameters.EnemyDronePromotionHardRuleMaxDistance,
                        out enemyDrone)
                    || enemyDrone == null)
                {
                    return false;
                }
            }

            Faction enemyFaction = enemyDrone.ShipFaction;
            int enemyRankY = PromotionRules.GetEnemyPromotionRankY(enemyFaction, gridMap);
            // A promotion rank of 0 is treated as unavailable, and no intercept is tried.
            if (enemyRankY == 0)
            {
                return false;
            }

            Vector2Int droneCoords = enemyDrone.AxialCoords;
            // The ship's current distance to the drone is used only by the fallback below, which
            // must strictly shorten it.
            int currentDistance = GridCoordinates.HexDistance(shipSector.AxialCoords, droneCoords);

            // The before-move snapshot is built once and shared by every guard call in this
            // method, so it is not rebuilt for each candidate.
            AllyExposureAfterMoveGuard.BeforeCache beforeCache = AllyExposureAfterMoveGuard.BeforeCache.Create(
                shipSector.ShipFaction,
                null,
                gridMap,
                enemyPositions,
                parameters);

            ILogicSector bestIntercept = null;
            int bestScore = int.MinValue;
            int bestDistance = int.MaxValue;

            for (int i = 0; i < validMoves.Count; i++)
            {
                ILogicSector candidate = validMoves[i];
                // Only empty sectors count as intercept destinations, so occupied entries in
                // validMoves are skipped.
                if (candidate == null || candidate.ShipInSector != ShipType.None)
                {
                    continue;
                }

                if (AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                        shipSector,
                        candidate,
                        gridMap,
                        enemyPositions,
                        parameters,
                        beforeCache,
                        null))
                {
                    continue;
                }

                Vector2Int coords = candidate.AxialCoords;
                int score;
                // Scoring uses the axial x as the drone's column. 300 means standing on the
                // drone's column at the promotion rank, 200 means standing on that column between
                // the drone and the rank, and 100 means any other move that closes in on the
                // drone. Example: with the drone at (3,5) and rank 8, (3,8) scores 300, (3,6)
                // scores 200, and (4,6) scores 100 only if it moves toward the drone.
                if (coords.x == droneCoords.x && coords.y == enemyRankY)
                {
                    score = 300;
                }
                else if (coords.x == droneCoords.x && IsBetweenDroneAndPromotionRank(coords.y, droneCoords.y, enemyRankY))
                {
                    score = 200;
                }
                else
                {
                    // Off-column moves that don't head toward the drone are dropped instead of
                    // being scored.
                    if (!MotherDefenseEvaluator.WouldMoveTowardInterceptTarget(shipSector, candidate, enemyDrone))
                    {
                        continue;
                    }

                    score = 100;
                }

                int distanceAfter = GridCoordinates.HexDistance(coords, droneCoords);
                // Higher score wins. On equal score the destination closer to the drone wins, and
                // full ties keep the earlier move.
                if (score > bestScore || (score == bestScore && distanceAfter < bestDistance))
                {
                    bestScore = score;
                    bestDistance = distanceAfter;
                    bestIntercept = candidate;
                }
            }

            // Fallback when nothing scored: take the toward-target pick over all validMoves, but
            // only if the guard accepts it and it strictly reduces the hex distance to the drone.
            // A pick that stays at the same distance is refused.
            if (bestIntercept == null
                && MotherDefenseEvaluator.TryPickMoveTowardTarget(shipSector, validMoves, enemyDrone, out ILogicSector towardTarget)
                && towardTarget != null
                && !AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                    shipSector,
                    towardTarget,
                    gridMap,
                    enemyPositions,
                    parameters,
                    beforeCache,
                    null)
                && GridCoordinates.HexDistance(towardTarget.AxialCoords, droneCoords) < currentDistance)
            {
                bestIntercept = towardTarget;
            }

            if (bestIntercept == null)
            {
                return false;
            }

            interceptMove = bestIntercept;
            return true;
        }

        /// <summary>
        /// Direction-aware range test on the y axis: the drone's own row is excluded and the
        /// promotion row is included. With drone y 2 and rank 6, y 3 to 6 pass. With drone y 6 and
        /// rank 1, y 1 to 5 pass. If rank and drone rows are equal, nothing passes.
        /// </summary>
        private static bool IsBetweenDroneAndPromotionRank(int y, int droneY, int promotionRankY)
        {
            if (promotionRankY > droneY)
            {
                return y > droneY && y <= promotionRankY;
            }

            return promotionRankY < droneY && y < droneY && y >= promotionRankY;
        }

        private static bool IsPriorityMotherDefenseFreeCaptureTarget(
            ILogicSector target,
            ILogicSector ownMother,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters)
        {
            if (target == null || ownMother == null || gridMap == null)
            {
                return false;
            }

            // A target that threatens the own mother or could destroy it directly qualifies
            // whatever its type.
            if (MotherDefenseEvaluator.IsSectorThreateningTarget(target, ownMother, gridMap)
                || AttackRules.CanDestroyMotherDirectly(target, ownMother, gridMap, 0))
            {
                return true;
            }

            ShipType shipType = target.ShipInSector;
            // Flagships and bombers qualify by type alone, with no threat or distance check.
            if (shipType == ShipType.Flagship || shipType == ShipType.Bomber)
            {
                return true;
            }

            if (shipType == ShipType.Drone)
            {
                // Default parameters are needed only in the drone branch, because only that branch
                // reads a threshold.
                if (parameters == null)
                {
                    parameters = ShipLogicAgentParameters.Default;
                }

                int promotionDistance = PromotionRules.GetPromotionDistance(
                    target.AxialCoords,
                    target.ShipFaction,
                    gridMap);
                // A drone qualifies only within DronePromotionZoneMaxDistance of its own promotion
                // rank. Other ship types that pose no threat fall through to false.
                return promotionDistance != int.MaxValue && promotionDistance <= parameters.DronePromotionZoneMaxDistance;
            }

            return false;
        }

        /// <summary>
        /// Converts the first step of an exchange line into one of this ship's valid attacks. It
        /// succeeds only if that step is an attack, its actor sits at the ship's coordinates and
        /// its target's coordinates appear in validAttacks. Later steps of the line are not read.
        /// </summary>
        private static bool TryMatchDefenseLineAttack(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyList<ExchangeLineStep> line,
            out ILogicSector attackTarget)
        {
            attackTarget = null;
            if (shipSector == null || validAttacks == null || line == null || line.Count == 0)
            {
                return false;
            }

            ExchangeLineStep first = line[0];
            // The actor is compared by coordinates, so a line built on a copied or simulated grid
            // still matches the live ship.
            if (!first.IsAttack
                || first.Actor == null
                || first.Actor.AxialCoords != shipSector.AxialCoords
                || first.TargetOrDestination == null)
            {
                return false;
            }

            Vector2Int targetAxial = first.TargetOrDestination.AxialCoords;
            for (int i = 0; i < validAttacks.Count; i++)
            {
                ILogicSector candidate = validAttacks[i];
                if (candidate != null && candidate.AxialCoords == targetAxial)
                {
                    attackTarget = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Mirror of TryMatchDefenseLineAttack for moves: the first step must be a non-attack by
        /// this ship, and its destination is looked up by coordinates in validMoves.
        /// </summary>
        private static bool TryMatchDefenseLineMove(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyList<ExchangeLineStep> line,
            out ILogicSector destination)
        {
            destination = null;
            if (shipSector == null || validMoves == null || line == null || line.Count == 0)
            {
                return false;
            }

            ExchangeLineStep first = line[0];
            if (first.IsAttack
                || first.Actor == null
                || first.Actor.AxialCoords != shipSector.AxialCoords
                || first.TargetOrDestination == null)
            {
                return false;
            }

            Vector2Int destAxial = first.TargetOrDestination.AxialCoords;
            for (int i = 0; i < validMoves.Count; i++)
            {
                ILogicSector candidate = validMoves[i];
                if (candidate != null && candidate.AxialCoords == destAxial)
                {
                    destination = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies only when the ship being moved is the own mother itself. If the mother is
        /// attackable next turn or under lethal threat, it returns the first empty destination, in
        /// list order, where the simulated mother is no longer in danger. No ranking is done
        /// between safe destinations.
        /// </summary>
        private static bool TryPickMoveRemovingThreatToOwnMother(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            out ILogicSector escapeMove)
        {
            escapeMove = null;
            if (shipSector == null || validMoves == null || gridMap == null || enemyPositions == null)
            {
                return false;
            }

            ILogicSector ownMother = MotherDefenseEvaluator.FindOwnMotherSector(shipSector.ShipFaction, gridMap);
            if (ownMother == null)
            {
                return false;
            }

            // A ship that is not the mother can't move the mother out of danger, so the rule is
            // skipped for it.
            if (shipSector.AxialCoords != ownMother.AxialCoords)
            {
                return false;
            }

            // Danger means either signal: a plain next-turn attack or a lethal threat as reported
            // by MotherCheckRules.
            bool inDanger = EnemyThreatLookahead.IsAttackableByEnemyNextTurnOnGrid(
                    ownMother,
                    gridMap,
                    enemyPositions,
                    null,
                    null)
                || MotherCheckRules.HasLethalThreatToMother(ownMother, enemyPositions, gridMap);

            if (!inDanger)
            {
                return false;
            }

            for (int i = 0; i < validMoves.Count; i++)
            {
                ILogicSector move = validMoves[i];
                if (move == null || move.ShipInSector != ShipType.None)
                {
                    continue;
                }

                // Each destination is tested on its own simulated grid in which the mother has
                // moved, so the danger checks see the board after the move.
                HeadlessLogicSector hypothetical = SimulationGridBuilder.CreateHypotheticalDefender(shipSector, move);
                Dictionary<Vector2Int, ILogicSector> simulationAfter = SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                    shipSector,
                    move,
                    gridMap,
                    hypothetical);

                // The simulated grid must hold a mother at the destination. Otherwise the
                // simulation doesn't reflect the move and the candidate is skipped.
                if (simulationAfter == null
                    || !simulationAfter.TryGetValue(move.AxialCoords, out ILogicSector ownMotherAfterMove)
                    || ownMotherAfterMove.ShipInSector != ShipType.Mother)
                {
                    continue;
                }

                Faction enemyFaction = SimulationGridBuilder.OppositeFaction(shipSector.ShipFaction);
                // Enemy positions are rebuilt from the simulated grid so the threat checks use the
                // same board as the moved mother.
                Dictionary<Vector2Int, ILogicSector> enemyAfter = SimulationGridBuilder.BuildFactionPositions(
                    simulationAfter,
                    enemyFaction);

                bool stillInDanger = EnemyThreatLookahead.IsAttackableByEnemyNextTurnOnGrid(
                        ownMotherAfterMove,
                        simulationAfter,
                        enemyAfter,
                        null,
                        null)
                    || MotherCheckRules.HasLethalThreatToMother(ownMotherAfterMove, enemyAfter, simulationAfter);

                if (!stillInDanger)
                {
                    escapeMove = move;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks for an attack on an enemy that threatens the own mother. Attacks on pieces that
        /// can destroy the mother directly form a first tier, ranked by effective internal value
        /// with no worthwhile check. Threatening pieces that can't destroy it form a second tier
        /// and are accepted only if the attack is worthwhile.
        /// </summary>
        private static bool TryFindAntiMateAttack(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            out ILogicSector antiMateAttack)
        {
            antiMateAttack = null;
            if (shipSector == null || validAttacks == null || gridMap == null || enemyPositions == null)
            {
                return false;
            }

            ILogicSector ownMother = MotherDefenseEvaluator.FindOwnMotherSector(shipSector.ShipFaction, gridMap);
            if (ownMother == null)
            {
                return false;
            }

            ILogicSector bestThreatRemovalAttack = null;
            int bestThreatRemovalScore = int.MinValue;
            ILogicSector bestWorthwhileAttack = null;
            int bestWorthwhileScore = int.MinValue;

            for (int i = 0; i < validAttacks.Count; i++)
            {
                ILogicSector candidate = validAttacks[i];
                if (candidate == null || !enemyPositions.ContainsKey(candidate.AxialCoords))
                {
                    continue;
                }

                // CanDestroyMotherDirectly is called with 0 as its last argument here, and
                // IsPriorityMotherDefenseFreeCaptureTarget and TryFindDefendMotherAttack pass the
                // same value.
                bool canDestroyMother = AttackRules.CanDestroyMotherDirectly(candidate, ownMother, gridMap, 0);
                bool removesMateThreat = canDestroyMother
                    || MotherDefenseEvaluator.IsSectorThreateningTarget(candidate, ownMother, gridMap);
                if (!removesMateThreat)
                {
                    continue;
                }

                // On equal value the earlier attack in the list is kept, because both tiers use a
                // strict greater-than.
                int score = ShipLogicAgent.GetEffectiveInternalValue(candidate, gridMap, parameters);
                if (canDestroyMother)
                {
                    if (score > bestThreatRemovalScore)
                    {
                        bestThreatRemovalScore = score;
                        bestThreatRemovalAttack = candidate;
                    }
                }
                else if (AttackScoring.IsAttackWorthwhile(
                             shipSector,
                             candidate,
                             gridMap,
                             formationAttackBonus,
                             parameters,
                             enemyPositions)
                         && score > bestWorthwhileScore)
                {
                    bestWorthwhileScore = score;
                    bestWorthwhileAttack = candidate;
                }
            }

            // Any direct-destruction removal wins over every worthwhile attack in the second tier,
            // whatever their values.
            antiMateAttack = bestThreatRemovalAttack ?? bestWorthwhileAttack;
            return antiMateAttack != null;
        }

        /// <summary>
        /// Takes the defend-mother pick over all moves if the exposure guard accepts it. Otherwise
        /// it re-runs the picker on a list without that pick and without every other guard-rejected
        /// move. If the first pick fails outright, no second pass is made.
        /// </summary>
        private static bool TryFindAntiMateMove(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            out ILogicSector antiMateMove)
        {
            antiMateMove = null;

            if (!MotherDefenseEvaluator.TryPickDefendMotherMove(
                    shipSector,
                    validMoves,
                    gridMap,
                    parameters,
                    enemyPositions,
                    out ILogicSector bestDefendMove)
                || bestDefendMove == null)
            {
                return false;
            }

            // One before-move snapshot serves the first guard call and every guard call in the
            // filtering loop.
            AllyExposureAfterMoveGuard.BeforeCache beforeCache = AllyExposureAfterMoveGuard.BeforeCache.Create(
                shipSector.ShipFaction,
                null,
                gridMap,
                enemyPositions,
                parameters);

            if (!AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                    shipSector,
                    bestDefendMove,
                    gridMap,
                    enemyPositions,
                    parameters,
                    beforeCache,
                    null))
            {
                antiMateMove = bestDefendMove;
                return true;
            }

            if (validMoves == null || validMoves.Count == 0)
            {
                return false;
            }

            var robustCandidates = new List<ILogicSector>(validMoves.Count);
            for (int i = 0; i < validMoves.Count; i++)
            {
                ILogicSector candidate = validMoves[i];
                // The rejected first pick is excluded by reference. All remaining moves still go
                // through the guard.
                if (candidate == null || candidate == bestDefendMove)
                {
                    continue;
                }

                if (AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                        shipSector,
                        candidate,
                        gridMap,
                        enemyPositions,
                        parameters,
                        beforeCache,
                        null))
                {
                    continue;
                }

                robustCandidates.Add(candidate);
            }

            if (robustCandidates.Count == 0)
            {
                return false;
            }

            // The picker's own result is returned, and it writes antiMateMove directly.
            return MotherDefenseEvaluator.TryPickDefendMotherMove(
                shipSector,
                robustCandidates,
                gridMap,
                parameters,
                enemyPositions,
                out antiMateMove);
        }

        /// <summary>
        /// Returns the first attack in list order on an enemy that threatens or could directly
        /// destroy the own mother and that is judged worthwhile. Unlike TryFindAntiMateAttack, no
        /// ranking is done.
        /// </summary>
        private static bool TryFindDefendMotherAttack(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            out ILogicSector defendAttack)
        {
            defendAttack = null;
            if (shipSector == null || validAttacks == null || gridMap == null || enemyPositions == null)
            {
                return false;
            }

            ILogicSector ownMother = MotherDefenseEvaluator.FindOwnMotherSector(shipSector.ShipFaction, gridMap);
            if (ownMother == null)
            {
                return false;
            }

            for (int i = 0; i < validAttacks.Count; i++)
            {
                ILogicSector candidate = validAttacks[i];
                if (candidate == null || !enemyPositions.ContainsKey(candidate.AxialCoords))
                {
                    continue;
                }

                if (!MotherDefenseEvaluator.IsSectorThreateningTarget(candidate, ownMother, gridMap)
                    && !AttackRules.CanDestroyMotherDirectly(candidate, ownMother, gridMap, 0))
                {
                    continue;
                }

                if (!AttackScoring.IsAttackWorthwhile(shipSector, candidate, gridMap, formationAttackBonus, parameters, enemyPositions))
                {
                    continue;
                }

                defendAttack = candidate;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks for an enemy that could, with one move to an empty sector, create a lethal threat
        /// to the own mother that IsDangerousCheckOnSimulation also flags. It returns the first
        /// such enemy. Attack options are not simulated, only plain moves.
        /// </summary>
        private static bool TryFindImminentCheckingEnemy(
            ILogicSector ownMother,
            Faction ownFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            out ILogicSector checkingEnemy)
        {
            checkingEnemy = null;
            if (ownMother == null || gridMap == null || enemyPositions == null)
            {
                return false;
            }

            int enemiesScanned = 0;
            foreach (ILogicSector enemy in enemyPositions.Values)
            {
                if (enemy == null || enemy.ShipInSector == ShipType.None)
                {
                    continue;
                }

                // The counter is raised before the comparison, so at most ImminentCheckMaxEnemies
                // non-empty enemies are simulated. With a limit of 3, the fourth enemy ends the
                // scan.
                if (++enemiesScanned > ImminentCheckMaxEnemies)
                {
                    break;
                }

                // Item1 of the returned pair is used as the move list. Only its empty sectors are
                // simulated below.
                List<ILogicSector> moveSectors = MovementRules.GetReachableAndAttackableSectors(enemy, gridMap).Item1;
                if (moveSectors == null || moveSectors.Count == 0)
                {
                    continue;
                }

                int emptyMovesScanned = 0;
                for (int i = 0; i < moveSectors.Count; i++)
                {
                    ILogicSector moveCandidate = moveSectors[i];
                    if (moveCandidate == null || moveCandidate.ShipInSector != ShipType.None)
                    {
                        continue;
                    }

                    // The same cap pattern limits each enemy to ImminentCheckMaxMovesPerEnemy
                    // simulated empty destinations.
                    if (++emptyMovesScanned > ImminentCheckMaxMovesPerEnemy)
                    {
                        break;
                    }

                    HeadlessLogicSector hypotheticalEnemy = SimulationGridBuilder.CreateHypotheticalDefender(enemy, moveCandidate);
                    Dictionary<Vector2Int, ILogicSector> simulationAfter = SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                        enemy,
                        moveCandidate,
                        gridMap,
                        hypotheticalEnemy);
                    Dictionary<Vector2Int, ILogicSector> enemyAfter = SimulationGridBuilder.BuildFactionPositions(
                        simulationAfter,
                        enemy.ShipFaction);

                    // The mother is looked up at its old coordinates on the simulated grid,
                    // falling back to the original sector if those coordinates are absent.
                    ILogicSector ownMotherAfter = simulationAfter.TryGetValue(
                        ownMother.AxialCoords,
                        out ILogicSector mSector)
                        ? mSector
                        : ownMother;
                    // A move must first create a lethal threat and then also pass the stricter
                    // danger test before its enemy is reported.
                    if (!MotherCheckRules.HasLethalThreatToMother(ownMotherAfter, enemyAfter, simulationAfter))
                    {
                        continue;
                    }

                    if (!IsDangerousCheckOnSimulation(ownFaction, simulationAfter, enemyAfter))
                    {
                        continue;
                    }

                    checkingEnemy = enemy;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether a simulated position is a dangerous check for ownFaction: always for
        /// checkmate, never without check, always when the mother has at most one way out, and
        /// otherwise only when some own non-mother piece can also be captured.
        /// </summary>
        private static bool IsDangerousCheckOnSimulation(
            Faction ownFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> simulationGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositionsAfter)
        {
            Dictionary<Vector2Int, ILogicSector> ownAfter = SimulationGridBuilder.BuildFactionPositions(
                simulationGrid,
                ownFaction);
            MotherCheckResult checkAfter = MotherCheckRules.Evaluate(
                ownFaction,
                simulationGrid,
                ownAfter,
                enemyPositionsAfter);

            if (checkAfter.State == MotherCheckState.Checkmate)
            {
                return true;
            }

            if (checkAfter.State != MotherCheckState.Check)
            {
                return false;
            }

            // Escape options add up mother escape sectors, mother counterattack targets and ally
            // defense moves. For example, 1 + 0 + 0 = 1 counts as dangerous, while 1 + 1 + 0 = 2
            // goes on to the capture check.
            int escapeOptions = checkAfter.MotherEscapeSectors.Count
                + checkAfter.MotherCounterattackTargets.Count
                + checkAfter.AllyDefenseMoves.Count;
            if (escapeOptions <= 1)
            {
                return true;
            }

            // With two or more ways out, the check is still dangerous if some own piece, the
            // mother excluded, is under capture threat on the simulated board.
            foreach (ILogicSector ownSector in ownAfter.Values)
            {
                if (ownSector == null || ownSector.ShipInSector == ShipType.None
                    || ownSector.ShipInSector == ShipType.Mother)
                {
                    continue;
                }

                if (IsOwnPieceUnderCaptureThreat(ownSector, simulationGrid, enemyPositionsAfter, null))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the given checking enemy, or finds one if none is passed, and then returns the
        /// valid attack whose coordinates match that enemy. No worthwhile check is made, so
        /// stopping the check takes priority over the trade value.
        /// </summary>
        private static bool TryFindPreventImminentCheckAttack(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ILogicSector imminentCheckingEnemy,
            out ILogicSector preventAttack)
        {
            preventAttack = null;
            if (shipSector == null || validAttacks == null || gridMap == null || enemyPositions == null)
            {
                return false;
            }

            ILogicSector checkingEnemy = imminentCheckingEnemy;
            if (checkingEnemy == null)
            {
                ILogicSector ownMother = MotherDefenseEvaluator.FindOwnMotherSector(
                    shipSector.ShipFaction,
                    gridMap);
                if (ownMother == null
                    || !TryFindImminentCheckingEnemy(
                        ownMother,
                        shipSector.ShipFaction,
                        gridMap,
                        enemyPositions,
                        out checkingEnemy))
                {
                    return false;
                }
            }

            for (int i = 0; i < validAttacks.Count; i++)
            {
                ILogicSector candidate = validAttacks[i];
                if (candidate == null || candidate.AxialCoords != checkingEnemy.AxialCoords)
                {
                    continue;
                }

                preventAttack = candidate;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries to move toward the checking enemy and, if that fails or is rejected, falls back to
        /// a defend-mother move. Both must pass the exposure guard, which here gets no before-move
        /// snapshot.
        /// </summary>
        private static bool TryFindPreventImminentCheckMove(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            ILogicSector imminentCheckingEnemy,
            out ILogicSector preventMove)
        {
            preventMove = null;
            if (shipSector == null || validMoves == null || gridMap == null || enemyPositions == null)
            {
                return false;
            }

            ILogicSector checkingEnemy = imminentCheckingEnemy;
            if (checkingEnemy == null)
            {
                ILogicSector ownMother = MotherDefenseEvaluator.FindOwnMotherSector(
                    shipSector.ShipFaction,
                    gridMap);
                if (ownMother == null)
                {
                    return false;
                }

                // The search result is ignored, so checkingEnemy may stay null. In that case the
                // toward-enemy step below is skipped and only the defend-mother fallback runs.
                TryFindImminentCheckingEnemy(
                    ownMother,
                    shipSector.ShipFaction,
                    gridMap,
                    enemyPositions,
                    out checkingEnemy);
            }

            if (checkingEnemy != null
                && MotherDefenseEvaluator.TryPickMoveTowardTarget(
                    shipSector,
                    validMoves,
                    checkingEnemy,
                    out preventMove)
                && !AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                    shipSector,
                    preventMove,
                    gridMap,
                    enemyPositions,
                    parameters,
                    null,
                    null))
            {
                return true;
            }

            // TryPickDefendMotherMove may overwrite preventMove with a value the guard rejected
            // earlier, so it is reset to null on every failure below.
            if (!MotherDefenseEvaluator.TryPickDefendMotherMove(
                    shipSector,
                    validMoves,
                    gridMap,
                    parameters,
                    enemyPositions,
                    out preventMove)
                || preventMove == null)
            {
                preventMove = null;
                return false;
            }

            if (!AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                    shipSector,
                    preventMove,
                    gridMap,
                    enemyPositions,
                    parameters,
                    null,
                    null))
            {
                return true;
            }

            // The defend-mother pick was rejected by the guard, so the out value is cleared to
            // keep the false result free of a stale destination.
            preventMove = null;
            return false;
        }
    }
}
