/*
 * Scores one candidate move of a ship from its current sector to a destination sector and returns
 * a single integer built from many weighted terms: progress along the board axis, sector bonuses,
 * next-turn and two-turn threat lookahead, shared-shield coverage, mother-defense terms, drone
 * promotion and ally exposure. EvaluateMoveDestination is the entry point. It optionally times the
 * work and hands off to the core, which first applies hard vetoes that return int.MinValue. The
 * core then builds one hypothetical defender and post-move grid and reuses them for every later
 * soft term. Several evaluators come in a grid-building form and an "OnGrid" form, so a caller
 * that already holds the simulated grid can skip rebuilding it. The class keeps no state of its
 * own; all methods are static and read only their arguments, the parameters object and the
 * root-lookahead flag on EnemyThreatLookahead.
 */
using System.Collections.Generic;
using System.Diagnostics;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Lookahead;
using TelreVia.Ship.Logic.Policy;
using UnityEngine;

namespace TelreVia.Ship.Logic.Scoring
{
    /// <summary>
    /// Shared destination-sector scoring for ShipLogicAgent move choices.
    /// </summary>
    internal static class MoveDestinationScoring
    {
        /// <summary>
        /// Board-wide faction progress score: gains toward the enemy side, losses as negative risk.
        /// </summary>
        internal static int ComputeAdvancementMoveScore(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters,
            ILogicSector enemyMother = null)
        {
            // Advancement is the signed row along the faction's forward direction, so a positive
            // gain means forward progress. Example: a Blue ship moving from y=2 to y=0 has before
            // -2, after 0, gain +2.
            int advancementBefore = ComputeAdvancement(shipSector.AxialCoords, faction);
            int advancementAfter = ComputeAdvancement(destinationSector.AxialCoords, faction);
            int advancementGain = advancementAfter - advancementBefore;

            // The moving ship's type is read from shipSector, not from the destination. Drones
            // score only axis progress, with an extra cost when they fail to move forward.
            if (shipSector.ShipInSector == ShipType.Drone)
            {
                int droneScore = ScoreAxisAdvancement(advancementGain, parameters);
                // Without a grid the promotion check cannot run, so it counts as no promotion and
                // the lateral penalty may still apply.
                bool wouldPromote = gridMap != null
                    && PromotionRules.WouldPromoteDrone(destinationSector, ShipType.Drone, faction, gridMap);

                // A non-advancing drone move is penalized unless it promotes. Example: gain 0, no
                // promotion, DroneLateralMovePenalty 5 gives a base of 0 and a result of -5. A
                // positive gain is never penalized here.
                if (advancementGain <= 0 && !wouldPromote && parameters.DroneLateralMovePenalty > 0)
                {
                    droneScore -= parameters.DroneLateralMovePenalty;
                }

                return droneScore;
            }

            // Mothers score pure axis progress and skip the enemy-mother approach logic below.
            if (shipSector.ShipInSector == ShipType.Mother)
            {
                return ScoreAxisAdvancement(advancementGain, parameters);
            }

            // For the remaining ship types, a caller-supplied enemy mother is used first.
            // Otherwise it is searched on the grid. If neither yields one, the method falls
            // through to the plain axis score at the end.
            if (enemyMother == null)
            {
                enemyMother = gridMap != null
                    ? TelreVia.Ship.Logic.Defense.MotherDefenseEvaluator.FindEnemyMotherSector(faction, gridMap)
                    : null;
            }

            if (enemyMother != null)
            {
                int distanceBefore = GridCoordinates.HexDistance(shipSector.AxialCoords, enemyMother.AxialCoords);
                int distanceAfter = GridCoordinates.HexDistance(destinationSector.AxialCoords, enemyMother.AxialCoords);
                // A positive value means the move closes in on the enemy mother.
                int enemyMotherDistanceGain = distanceBefore - distanceAfter;
                int advancementScore = ScoreAxisAdvancement(advancementGain, parameters);

                if (enemyMotherDistanceGain > 0)
                {
                    // Example: distance 5 to 3 gives gain 2, and with EnemyMotherApproachWeight 10
                    // the approach score is 20. The axis score is added only when it is a forward
                    // gain, so an approach that drifts backward on the axis is not reduced by the
                    // retreat term.
                    int approachScore = enemyMotherDistanceGain * parameters.EnemyMotherApproachWeight;
                    if (advancementGain > 0)
                    {
                        approachScore += advancementScore;
                    }

                    return approachScore;
                }

                if (enemyMotherDistanceGain < 0)
                {
                    // Moving away from the enemy mother is scaled by the retreat multiplier, and
                    // the axis score (possibly negative) is still added. Example: gain -1, weight
                    // 10, multiplier 2 gives -20 plus the axis score.
                    return enemyMotherDistanceGain
                        * parameters.EnemyMotherApproachWeight
                        * parameters.RetreatMovePenaltyMultiplier
                        + advancementScore;
                }

                // At an unchanged distance to the mother, the lateral penalty applies only when
                // the move also gains nothing on the axis.
                int lateralPenalty = advancementGain <= 0 && parameters.EnemyMotherLateralMovePenalty > 0
                    ? -parameters.EnemyMotherLateralMovePenalty
                    : 0;
                return lateralPenalty + advancementScore;
            }

            return ScoreAxisAdvancement(advancementGain, parameters);
        }

        /// <summary>
        /// Axis advancement scoring; penalizes regression toward own mother when opted in via <see cref="ShipLogicAgentParameters.RetreatMovePenaltyMultiplier"/>.
        /// </summary>
        private static int ScoreAxisAdvancement(int advancementGain, ShipLogicAgentParameters parameters)
        {
            // Zero and forward gains are weighted linearly; only backward gains are multiplied by
            // RetreatMovePenaltyMultiplier. Example: with weight 3 and multiplier 2, gain +2 gives
            // 6 and gain -2 gives -12.
            if (advancementGain >= 0)
            {
                return advancementGain * parameters.DestinationAdvancementWeight;
            }

            return advancementGain * parameters.DestinationAdvancementWeight * parameters.RetreatMovePenaltyMultiplier;
        }

        /// <summary>
        /// Adds promotion-oriented terms for a moving drone: a bonus for landing on a promoting
        /// sector, closeness to promotion, penalties for drifting away, and a team-contact bonus
        /// versus a solo-advance penalty. advancementGain comes from the caller and must use the
        /// same axis definition as ComputeAdvancement.
        /// </summary>
        internal static int EvaluateDronePromotionMoveScore(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters,
            int advancementGain)
        {
            // Any missing input or a non-drone mover yields 0, so the caller can add the result
            // unconditionally.
            if (shipSector == null || destinationSector == null || gridMap == null || shipSector.ShipInSector != ShipType.Drone)
            {
                return 0;
            }

            Faction faction = shipSector.ShipFaction;
            if (faction == Faction.None)
            {
                return 0;
            }

            int distanceBefore = PromotionRules.GetPromotionDistance(shipSector.AxialCoords, faction, gridMap);
            int distanceAfter = PromotionRules.GetPromotionDistance(destinationSector.AxialCoords, faction, gridMap);
            // When both distances are int.MaxValue there is no term at all. If only the
            // destination is int.MaxValue, the checks below still run: no proximity bonus is
            // given, and the retreat penalty can fire because int.MaxValue exceeds the earlier
            // distance.
            if (distanceBefore == int.MaxValue && distanceAfter == int.MaxValue)
            {
                return 0;
            }

            int score = 0;
            bool wouldPromote = PromotionRules.WouldPromoteDrone(destinationSector, ShipType.Drone, faction, gridMap);
            if (wouldPromote)
            {
                score += parameters.DronePromotionDestinationBonus;
            }

            // Closer promotion distances earn more. Example: zone max 3, distanceAfter 1, weight 4
            // gives (3-1)*4 = 8. A destination at distance 0 earns the full margin.
            if (distanceAfter <= parameters.DronePromotionZoneMaxDistance)
            {
                int proximityMargin = parameters.DronePromotionZoneMaxDistance - distanceAfter;
                score += proximityMargin * parameters.DronePromotionMoveProximityWeight;
            }

            // backInPromotionZone is true when the drone already starts within the zone distance.
            // The two penalties that use it are independent, so a move that both lengthens the
            // distance and gains nothing on the axis pays DronePromotionRetreatPenalty twice.
            bool backInPromotionZone = distanceBefore <= parameters.DronePromotionZoneMaxDistance;
            if (backInPromotionZone && distanceAfter > distanceBefore)
            {
                score -= parameters.DronePromotionRetreatPenalty;
            }

            if (backInPromotionZone && advancementGain <= 0)
            {
                score -= parameters.DronePromotionRetreatPenalty;
            }

            // A drone leaving a start-zone sector without shortening a finite promotion distance
            // pays the spawn-retreat penalty. The int.MaxValue check keeps an unreachable starting
            // distance from triggering it.
            if (shipSector.SectorTypeZone == TelreVia.Sector.SectorType.StartZone
                && distanceBefore != int.MaxValue
                && distanceAfter >= distanceBefore)
            {
                score -= parameters.DroneSpawnRetreatPenalty;
            }

            bool adjacentToAllyDrone = DroneTeamScoring.IsAdjacentToAllyDrone(
                destinationSector.AxialCoords,
                faction,
                gridMap,
                shipSector.AxialCoords);
            // The contact bonus needs a positive parameter. If the destination is adjacent to an
            // ally but the bonus is 0, the else branch is still skipped by its own
            // !adjacentToAllyDrone test, so no solo penalty applies either.
            if (adjacentToAllyDrone && parameters.DroneTeamContactMoveBonus > 0)
            {
                score += parameters.DroneTeamContactMoveBonus;
            }
            else if (advancementGain > 0
                && parameters.DroneSoloAdvancePenalty > 0
                && !wouldPromote
                && !adjacentToAllyDrone)
            {
                score -= parameters.DroneSoloAdvancePenalty;
            }

            return score;
        }
        /// <summary>
        /// Drone promotion destinations bypass Mother-defense gates (interception, next-turn lethal, danger landing veto).
        /// Does not apply at the root enemy lookahead depth.
        /// </summary>
        internal static bool ShouldBypassLethalThreatForDronePromotion(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            // The root-depth flag is checked first, so at the root enemy lookahead depth this is
            // always false regardless of the board. The faction used for the promotion test is the
            // moving ship's own faction.
            return !EnemyThreatLookahead.IsAtRootEnemyLookaheadDepth
                && shipSector != null
                && destinationSector != null
                && gridMap != null
                && shipSector.ShipInSector == ShipType.Drone
                && PromotionRules.WouldPromoteDrone(destinationSector, ShipType.Drone, shipSector.ShipFaction, gridMap);
        }

        /// <summary>
        /// Builds a hypothetical defender standing on the destination and the grid after the move,
        /// then delegates. Callers that already hold that grid should call the OnGrid form directly
        /// to avoid a second clone.
        /// </summary>
        internal static int EvaluateExposedDestinationHuntBonus(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus = 0)
        {
            if (shipSector == null || destinationSector == null || gridMap == null || enemyPositions == null)
            {
                return 0;
            }

            HeadlessLogicSector defenderOnGrid = SimulationGridBuilder.CreateHypotheticalDefender(shipSector, destinationSector);
            Dictionary<Vector2Int, ILogicSector> gridAfterMove =
                SimulationGridBuilder.BuildGridAfterHypotheticalMove(shipSector, destinationSector, gridMap, defenderOnGrid);

            return EvaluateExposedDestinationHuntBonusOnGrid(
                defenderOnGrid,
                gridAfterMove,
                enemyPositions,
                parameters,
                formationAttackBonus);
        }

        /// <summary>
        /// Returns the flat ExposedDestinationHuntBonus when the defender, from its new sector, can
        /// hunt an exposed enemy, and 0 otherwise. The bonus does not scale with the number of
        /// targets.
        /// </summary>
        internal static int EvaluateExposedDestinationHuntBonusOnGrid(
            ILogicSector defenderOnGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridAfterMove,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus = 0)
        {
            if (defenderOnGrid == null || gridAfterMove == null || enemyPositions == null)
            {
                return 0;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            // Only the attackable set from the post-move position is used; the reachable set is
            // discarded.
            var (_, defenderTargets) = TelreVia.Logic.MovementRules.GetReachableAndAttackableSectors(defenderOnGrid, gridAfterMove);
            if (defenderTargets == null
                || !AttackScoring.CanHuntExposedEnemy(
                    defenderOnGrid,
                    defenderTargets,
                    gridAfterMove,
                    formationAttackBonus,
                    parameters,
                    enemyPositions))
            {
                return 0;
            }

            return parameters.ExposedDestinationHuntBonus;
        }

        /// <summary>
        /// Penalizes exposed destinations where two or more enemies threaten the defender but it cannot hunt back.
        /// </summary>
        internal static int EvaluateExposedPostMoveRiskPenalty(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters)
        {
            if (shipSector == null || destinationSector == null || gridMap == null || enemyPositions == null
                || shipSector.ShipInSector == ShipType.Mother)
            {
                return 0;
            }

            HeadlessLogicSector defenderOnGrid = SimulationGridBuilder.CreateHypotheticalDefender(shipSector, destinationSector);
            Dictionary<Vector2Int, ILogicSector> gridAfterMove =
                SimulationGridBuilder.BuildGridAfterHypotheticalMove(shipSector, destinationSector, gridMap, defenderOnGrid);

            return EvaluateExposedPostMoveRiskPenaltyOnGrid(
                shipSector.ShipInSector,
                defenderOnGrid,
                gridAfterMove,
                enemyPositions,
                parameters);
        }

        /// <summary>
        /// Returns a non-negative amount that callers subtract. threatContext and moveFrom are
        /// passed through to the threat count unchanged.
        /// </summary>
        internal static int EvaluateExposedPostMoveRiskPenaltyOnGrid(
            ShipType shipType,
            ILogicSector defenderOnGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridAfterMove,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            ShipMoveThreatContext threatContext = null,
            Vector2Int? moveFrom = null)
        {
            if (defenderOnGrid == null || gridAfterMove == null || enemyPositions == null || shipType == ShipType.Mother)
            {
                return 0;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            var (_, defenderTargets) = TelreVia.Logic.MovementRules.GetReachableAndAttackableSectors(defenderOnGrid, gridAfterMove);
            // If the defender can hunt back from the destination, it is not treated as exposed.
            // Unlike the hunt bonus, formation bonus is fixed at 0 here.
            if (defenderTargets != null
                && AttackScoring.CanHuntExposedEnemy(
                    defenderOnGrid,
                    defenderTargets,
                    gridAfterMove,
                    formationAttackBonus: 0,
                    parameters,
                    enemyPositions))
            {
                return 0;
            }

            int threatCount = FormationMoveScoring.CountEnemiesThreateningExposedDefender(
                defenderOnGrid,
                gridAfterMove,
                enemyPositions,
                threatContext,
                moveFrom);

            // A single threatening enemy costs nothing; the penalty starts at two. Example: 3
            // threats with ExposedPostMoveThreatPenalty 15 returns 45.
            if (threatCount < 2)
            {
                return 0;
            }

            return threatCount * parameters.ExposedPostMoveThreatPenalty;
        }
        /// <summary>
        /// Weights the change in estimated defensive shared-shield coverage between the current
        /// sector on the real grid and the destination on the post-move grid. A pre-built grid and
        /// defender can be passed to skip cloning; any one that is missing is built here.
        /// </summary>
        internal static int EvaluateDefensiveShieldDeltaScore(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            IReadOnlyDictionary<Vector2Int, ILogicSector> afterMoveGrid = null,
            ILogicSector afterMoveDefender = null)
        {
            if (shipSector == null || destinationSector == null || gridMap == null)
            {
                return 0;
            }

            int coverageBefore = AttackRules.EstimateDefensiveSharedShieldCoverage(shipSector, gridMap, enemyPositions);
            ILogicSector resolvedAfterDefender = afterMoveDefender;
            IReadOnlyDictionary<Vector2Int, ILogicSector> resolvedAfterGrid = afterMoveGrid;
            if (resolvedAfterGrid == null || resolvedAfterDefender == null)
            {
                HeadlessLogicSector hypotheticalDefender = SimulationGridBuilder.CreateHypotheticalDefender(shipSector, destinationSector);
                if (resolvedAfterGrid == null)
                {
                    resolvedAfterGrid = SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                        shipSector,
                        destinationSector,
                        gridMap,
                        hypotheticalDefender);
                }

                if (resolvedAfterDefender == null)
                {
                    resolvedAfterDefender = hypotheticalDefender;
                }
            }

            int coverageAfter = AttackRules.EstimateDefensiveSharedShieldCoverage(
                resolvedAfterDefender,
                resolvedAfterGrid,
                enemyPositions);
            // Example: coverage rising from 2 to 4 with DefensiveShieldDeltaWeight 5 gives +10.
            // Losing coverage gives a negative value.
            int coverageDelta = (coverageAfter - coverageBefore) * parameters.DefensiveShieldDeltaWeight;

            if (parameters.IsolatedDestinationPenalty > 0)
            {
                int alliesBefore = AttackRules.CountAdjacentAlliedShips(shipSector, gridMap);
                int alliesAfter = AttackRules.CountAdjacentAlliedShips(resolvedAfterDefender, resolvedAfterGrid);
                // The isolation penalty applies only when the ship had at least one adjacent ally
                // before and none after. A ship already alone is not penalized again.
                if (alliesBefore > 0 && alliesAfter == 0)
                {
                    coverageDelta -= parameters.IsolatedDestinationPenalty;
                }
            }

            return coverageDelta;
        }

        /// <summary>
        /// Returns the largest step count along any axis. Mothers use only their base axis values.
        /// Other ships add the sector's BonusMovement plus the first-turn bonus, applied while
        /// NumberOfMoves is 0.
        /// </summary>
        internal static int ComputeMaxReachableSteps(ShipData shipData, ShipType shipType, ILogicSector sector)
        {
            if (shipType == ShipType.Mother)
            {
                return Mathf.Max(
                    shipData.horizontalMovement,
                    Mathf.Max(shipData.obliqueMovement, shipData.verticalMovement));
            }

            int additionalMovement = shipData.NumberOfMoves == 0 ? shipData.firstTurnMoveBonus : 0;
            int sectorBonusAfterFirstTurn = sector.BonusMovement + additionalMovement;
            // The vertical axis gets about half the bonus, with the sign of the sector's own
            // BonusMovement and a magnitude of at least 1. Integer division truncates. Example:
            // BonusMovement 2 with first-turn bonus 2 gives sum 4 and cost 2. BonusMovement -1
            // alone gives sum -1, |-1/2| = 0, raised to 1, so the cost is -1. Unity's Mathf.Sign
            // returns 1 for 0, so BonusMovement 0 with a first-turn bonus of 2 gives cost +1.
            int oppositeAxisCost = sectorBonusAfterFirstTurn == 0
                ? 0
                : (int)Mathf.Sign(sector.BonusMovement) * Mathf.Max(1, Mathf.Abs((sector.BonusMovement + additionalMovement) / 2));

            int horizontalSteps = shipData.horizontalMovement + sectorBonusAfterFirstTurn;
            int obliqueSteps = shipData.obliqueMovement + sectorBonusAfterFirstTurn;
            int verticalSteps = shipData.verticalMovement + oppositeAxisCost;

            return Mathf.Max(horizontalSteps, Mathf.Max(obliqueSteps, verticalSteps));
        }

        internal static int ComputeAdvancement(Vector2Int coords, Faction faction)
        {
            // Blue advances toward negative y; every other faction value, including None, advances
            // toward positive y.
            return faction == Faction.Blue ? -coords.y : coords.y;
        }

        internal static int EvaluateDestinationSectorBonus(ILogicSector destinationSector, ShipLogicAgentParameters parameters)
        {
            int score = 0;

            // Bonus movement is weighted linearly, so a negative sector bonus lowers the score.
            if (destinationSector.BonusMovement != 0)
            {
                score += destinationSector.BonusMovement * parameters.BonusMovementWeight;
            }

            // CannotAttackPenalty is added as stored, so its sign in the parameters decides
            // whether such sectors are penalized.
            if (!destinationSector.CanAttackOrAttaccabele)
            {
                score += parameters.CannotAttackPenalty;
            }

            return score;
        }

        /// <summary>
        /// Public entry point for destination scoring. It returns int.MinValue when either sector
        /// is null or the source sector yields no ship data, and otherwise delegates to the core. A
        /// null parameters object falls back to ShipLogicAgentParameters.Default.
        /// </summary>
        internal static int EvaluateMoveDestination(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            ShipLogicAgentParameters parameters = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null,
            bool applyTwoTurnLookahead = true,
            int formationAttackBonus = 0,
            ShipMoveThreatContext threatContext = null,
            MoveSoftEvalTimings softTimings = null,
            AllyExposureAfterMoveGuard.BeforeCache allyExposureBefore = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions = null,
            bool? inOpeningPhase = null)
        {
            if (shipSector == null || destinationSector == null || !shipSector.GetShipData(out ShipData shipData))
            {
                return int.MinValue;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            Vector2Int moveFrom = shipSector.AxialCoords;
            long wallTicks = 0L;
            long namedTicksBefore = 0L;
            // Timing is enabled only when a softTimings sink is supplied. The start timestamp and
            // prior named total are captured so the finally block can report the remainder on
            // every exit path, including the core's early int.MinValue returns and exceptions.
            bool timing = softTimings != null;
            if (timing)
            {
                wallTicks = Stopwatch.GetTimestamp();
                namedTicksBefore = softTimings.NamedTotalTicks;
            }

            try
            {
                return EvaluateMoveDestinationCore(
                    shipSector,
                    destinationSector,
                    parameters,
                    gridMap,
                    enemyPositions,
                    applyTwoTurnLookahead,
                    formationAttackBonus,
                    threatContext,
                    softTimings,
                    shipData,
                    moveFrom,
                    timing,
                    allyExposureBefore,
                    ownPositions,
                    inOpeningPhase);
            }
            finally
            {
                if (timing)
                {
                    softTimings.AddRestFromMethod(wallTicks, namedTicksBefore);
                }
            }
        }

        private static int EvaluateMoveDestinationCore(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            ShipLogicAgentParameters parameters,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            bool applyTwoTurnLookahead,
            int formationAttackBonus,
            ShipMoveThreatContext threatContext,
            MoveSoftEvalTimings softTimings,
            ShipData defenderData,
            Vector2Int moveFrom,
            bool timing,
            AllyExposureAfterMoveGuard.BeforeCache allyExposureBefore,
            IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions,
            bool? inOpeningPhase)
        {
            // Hard veto for survival-limited sectors the ship cannot safely enter. The only
            // exception is a drone whose landing would promote it on a SurvivalTurnLimit sector
            // and that is not judged suicidal. When enemyPositions is null, the suicide check is
            // skipped and the promotion is allowed.
            if (!ShipLogicAgent.CanSafelyEnterSurvivalLimitedSector(shipSector, destinationSector, parameters))
            {
                bool allowSuicidalDronePromotion =
                    shipSector.ShipInSector == ShipType.Drone
                    && destinationSector.SurvivalTurnLimit
                    && gridMap != null
                    && PromotionRules.WouldPromoteDrone(
                        destinationSector,
                        ShipType.Drone,
                        shipSector.ShipFaction,
                        gridMap)
                    && (enemyPositions == null
                        || !SuicideMoveGuard.IsSuicidalDronePromotionDestination(
                            shipSector,
                            destinationSector,
                            gridMap,
                            enemyPositions,
                            parameters));

                if (!allowSuicidalDronePromotion)
                {
                    return int.MinValue;
                }
            }

            // The defender clone and post-move grid are built once here and reused by every later
            // check. With no gridMap they stay null, and all grid-dependent terms below are
            // skipped.
            HeadlessLogicSector hypotheticalDefender = null;
            Dictionary<Vector2Int, ILogicSector> gridAfterHypotheticalMove = null;

            if (gridMap != null)
            {
                long cloneTicks = timing ? Stopwatch.GetTimestamp() : 0L;
                hypotheticalDefender = SimulationGridBuilder.CreateHypotheticalDefender(shipSector, destinationSector);
                gridAfterHypotheticalMove = SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                    shipSector,
                    destinationSector,
                    gridMap,
                    hypotheticalDefender);
                if (timing)
                {
                    softTimings.AddClone(Stopwatch.GetTimestamp() - cloneTicks);
                }
            }
            long motherDefenseTicks = timing ? Stopwatch.GetTimestamp() : 0L;
            // Three independent reasons can waive the threat filters: a mother intercept, this
            // drone's own promotion, or intercepting an enemy drone's promotion. Any one of them
            // sets bypassThreatFilters.
            bool bypassLethalThreat =
                gridMap != null
                && enemyPositions != null
                && TelreVia.Ship.Logic.Defense.MotherDefenseEvaluator.ShouldBypassLethalThreatForMotherIntercept(
                    shipSector,
                    destinationSector,
                    gridMap,
                    enemyPositions);

            bool dronePromotionBypass = ShouldBypassLethalThreatForDronePromotion(
                shipSector,
                destinationSector,
                gridMap);

            bool enemyDronePromotionBypass =
                gridMap != null
                && enemyPositions != null
                && TelreVia.Ship.Logic.Defense.MotherDefenseEvaluator.ShouldBypassLethalThreatForEnemyDronePromotionIntercept(
                    shipSector,
                    destinationSector,
                    gridMap,
                    enemyPositions,
                    parameters);

            bool bypassThreatFilters = bypassLethalThreat || dronePromotionBypass || enemyDronePromotionBypass;
            if (timing)
            {
                softTimings.AddMotherDefense(Stopwatch.GetTimestamp() - motherDefenseTicks);
            }

            long lethal1TTicks = timing ? Stopwatch.GetTimestamp() : 0L;
            // Computed even when the filters are bypassed, because it still feeds the lethal
            // penalty further down.
            bool destinationIsLethal = gridAfterHypotheticalMove != null
                                       && enemyPositions != null
                                       && EnemyThreatLookahead.WouldBeDestroyedByEnemyNextTurnOnGrid(
                                           hypotheticalDefender,
                                           gridAfterHypotheticalMove,
                                           enemyPositions,
                                           threatContext,
                                           moveFrom);
            if (timing)
            {
                softTimings.AddLethal1T(Stopwatch.GetTimestamp() - lethal1TTicks);
            }

            // At the root enemy lookahead depth, the bypass flags are ignored. A lethal landing
            // that would promote a drone is always rejected there, and other lethal landings are
            // rejected only when the suicide guard says so. Below the root, any lethal landing is
            // rejected unless a bypass applies.
            if (destinationIsLethal && parameters.BlockLethalDestinations)
            {
                bool keepPromotionIntercept = shipSector.ShipInSector == ShipType.Drone
                    && PromotionRules.WouldPromoteDrone(
                        destinationSector,
                        ShipType.Drone,
                        shipSector.ShipFaction,
                        gridMap);
                if (EnemyThreatLookahead.IsAtRootEnemyLookaheadDepth)
                {
                    if (keepPromotionIntercept
                        || SuicideMoveGuard.ShouldRejectMoveAsSuicideUnlessMate(
                            shipSector,
                            destinationSector,
                            gridMap,
                            enemyPositions,
                            parameters))
                    {
                        return int.MinValue;
                    }
                }
                else if (!bypassThreatFilters)
                {
                    return int.MinValue;
                }
            }

            // allyExposure stays at its default until Analyze runs; allyExposureReady records that
            // the result is real. A HardReject vetoes the move outright, and the soft part is
            // applied near the end.
            AllyExposureAfterMoveGuard.Analysis allyExposure = default;
            bool allyExposureReady = false;
            if (gridAfterHypotheticalMove != null && enemyPositions != null)
            {
                long exposeTicks = timing ? Stopwatch.GetTimestamp() : 0L;
                allyExposure = AllyExposureAfterMoveGuard.Analyze(
                    shipSector,
                    destinationSector,
                    gridMap,
                    enemyPositions,
                    parameters,
                    hypotheticalDefender,
                    gridAfterHypotheticalMove,
                    allyExposureBefore,
                    ownPositions);
                if (timing)
                {
                    softTimings.AddAllyExposure(Stopwatch.GetTimestamp() - exposeTicks);
                }

                allyExposureReady = true;

                if (allyExposure.HardReject)
                {
                    return int.MinValue;
                }
            }

            bool destinationExitsEnemyLethal = false;
            bool destinationExitsEnemyAttackable = false;
            // The two-turn lookahead needs the caller's flag, the parameter switch, a post-move
            // grid, enemy positions and no bypass. If the enemy faction resolves to None, the
            // simulation fails or it yields no lookahead, both flags stay false.
            if (applyTwoTurnLookahead
                && parameters.EnableTwoTurnLookahead
                && gridAfterHypotheticalMove != null
                && enemyPositions != null
                && !bypassThreatFilters)
            {
                long twoTurnTicks = timing ? Stopwatch.GetTimestamp() : 0L;
                Faction enemyFaction = SimulationGridBuilder.ResolveEnemyFaction(enemyPositions, shipSector.ShipFaction);
                if (enemyFaction != Faction.None
                    && EnemyThreatLookahead.TrySimulateEnemyLookaheadChain(
                        gridAfterHypotheticalMove,
                        enemyFaction,
                        parameters,
                        out var afterEnemyTurns,
                        out var enemyLookahead)
                    && enemyLookahead != null
                    && enemyLookahead.Count > 0)
                {
                    destinationExitsEnemyLethal = EnemyThreatLookahead.IsDefenderLethallyThreatenedAfterEnemyLookahead(
                        hypotheticalDefender,
                        enemyLookahead,
                        enemyFaction);
                    destinationExitsEnemyAttackable = EnemyThreatLookahead.IsDefenderAttackableAfterEnemyLookahead(
                        hypotheticalDefender,
                        enemyLookahead,
                        enemyFaction);
                }

                if (timing)
                {
                    softTimings.AddTwoTurn(Stopwatch.GetTimestamp() - twoTurnTicks);
                }
            }

            // A two-turn lethal destination is vetoed only when BlockTwoTurnLethalDestinations is
            // set; otherwise it is penalized below.
            if (destinationExitsEnemyLethal && parameters.BlockTwoTurnLethalDestinations && !bypassThreatFilters)
            {
                return int.MinValue;
            }

            Faction faction = shipSector.ShipFaction;
            ILogicSector enemyMother = threatContext?.EnemyMother;
            // The opening-phase flag is resolved once and reused for the center bonus and the
            // medium-drone escort bonus.
            bool openingPhase = inOpeningPhase ?? AgentHardRules.IsOpeningPhase(gridMap, false);
            int advancementAfter = ComputeAdvancement(destinationSector.AxialCoords, faction);
            int advancementBefore = ComputeAdvancement(shipSector.AxialCoords, faction);
            // This repeats the gain that ComputeAdvancementMoveScore derives internally, so that
            // the mother-defense and promotion terms can receive it.
            int advancementGain = advancementAfter - advancementBefore;
            int score = ComputeAdvancementMoveScore(
                shipSector,
                destinationSector,
                faction,
                gridMap,
                parameters,
                enemyMother);
            score += EvaluateDestinationSectorBonus(destinationSector, parameters);
            score += HazardDestinationGuard.SoftSurvivalLandingPenalty(
                shipSector,
                destinationSector,
                parameters);
            score += AssemblingVanguardSupport.EvaluateMoveBonus(
                shipSector,
                destinationSector,
                parameters);
            // Without a grid, the opening-phase rule cannot be evaluated and the distance-based
            // center bonus is used even in the opening. Example: CenterControlMaxDistance 4,
            // destination distance 1, weight 3 gives +9; distances of 4 or more add nothing.
            if (gridMap != null && openingPhase)
            {
                score += AgentHardRules.GetOpeningCentralControlDestinationBonus(
                    destinationSector,
                    gridMap,
                    parameters);
            }
            else
            {
                int hexDistanceFromBoardCenter = GridCoordinates.HexDistance(
                    destinationSector.AxialCoords,
                    Vector2Int.zero);
                score += Mathf.Max(0, parameters.CenterControlMaxDistance - hexDistanceFromBoardCenter)
                         * parameters.DestinationCenterBonusWeight;
            }

            // A non-mother move that strictly closes on the enemy mother suppresses the one-turn
            // and two-turn "attackable" penalties, but not the lethal ones. The exemption is
            // withdrawn when two or more enemies threaten the exposed defender.
            bool reducesDistanceToEnemyMother = shipSector.ShipInSector != ShipType.Mother
                                                && gridMap != null
                                                && MoveReducesDistanceToEnemyMother(
                                                    shipSector,
                                                    destinationSector,
                                                    enemyMother,
                                                    faction,
                                                    gridMap);
            if (reducesDistanceToEnemyMother && enemyPositions != null
                && gridAfterHypotheticalMove != null)
            {
                long approachLethalTicks = timing ? Stopwatch.GetTimestamp() : 0L;
                if (FormationMoveScoring.CountEnemiesThreateningExposedDefender(
                        hypotheticalDefender,
                        gridAfterHypotheticalMove,
                        enemyPositions,
                        threatContext,
                        moveFrom) >= 2)
                {
                    reducesDistanceToEnemyMother = false;
                }
                if (timing)
                {
                    softTimings.AddLethal1T(Stopwatch.GetTimestamp() - approachLethalTicks);
                }
            }

            // Reached only when the lethal landing was not vetoed: either BlockLethalDestinations
            // is off, or at root depth the suicide guard let it pass. The penalty grows with the
            // ship's effective value at the destination.
            if (destinationIsLethal && !bypassThreatFilters)
            {
                int threatenedValue = ShipLogicAgent.GetEffectiveInternalValue(
                    shipSector.ShipInSector,
                    faction,
                    destinationSector.AxialCoords,
                    defenderData,
                    gridMap,
                    parameters);
                score -= parameters.NextTurnLethalThreatPenalty
                         + threatenedValue * parameters.NextTurnLethalThreatValueWeight;
            }
            else if (!bypassThreatFilters && !reducesDistanceToEnemyMother
                                          && gridAfterHypotheticalMove != null
                                          && enemyPositions != null)
            {
                // The milder attackable penalty applies only when the move is neither lethal,
                // bypassed, nor an approach to the enemy mother.
                long attackableTicks = timing ? Stopwatch.GetTimestamp() : 0L;
                bool attackableNextTurn = EnemyThreatLookahead.IsAttackableByEnemyNextTurnOnGrid(
                    hypotheticalDefender,
                    gridAfterHypotheticalMove,
                    enemyPositions,
                    threatContext,
                    moveFrom);
                if (timing)
                {
                    softTimings.AddLethal1T(Stopwatch.GetTimestamp() - attackableTicks);
                }

                if (attackableNextTurn)
                {
                    score -= parameters.NextTurnAttackablePenalty;
                }
            }

            // The two-turn penalties mirror the one-turn ones, using the separate TwoTurn weights,
            // and are likewise waived by a bypass or, for the attackable case, by an enemy-mother
            // approach.
            if (destinationExitsEnemyLethal && !bypassThreatFilters)
            {
                int lookaheadThreatenedValue = ShipLogicAgent.GetEffectiveInternalValue(
                    shipSector.ShipInSector,
                    shipSector.ShipFaction,
                    destinationSector.AxialCoords,
                    defenderData,
                    gridMap,
                    parameters);
                score -= parameters.TwoTurnLethalThreatPenalty
                         + lookaheadThreatenedValue * parameters.TwoTurnLethalThreatValueWeight;
            }
            else if (!bypassThreatFilters && !reducesDistanceToEnemyMother && destinationExitsEnemyAttackable)
            {
                score -= parameters.TwoTurnAttackablePenalty;
            }

            // Everything up to the matching timing call is recorded in the mother-defense bucket,
            // including the shield delta and all MotherDefenseEvaluator terms.
            long mdBonusTicks = timing ? Stopwatch.GetTimestamp() : 0L;
            if (gridAfterHypotheticalMove != null)
            {
                int defensiveShieldDelta = EvaluateDefensiveShieldDeltaScore(
                    shipSector,
                    destinationSector,
                    gridMap,
                    enemyPositions,
                    parameters,
                    gridAfterHypotheticalMove,
                    hypotheticalDefender);
                // For mothers, the coverage change, including any isolation penalty, is scaled by
                // MotherDefensiveCoverageMultiplier.
                if (shipSector.ShipInSector == ShipType.Mother)
                {
                    defensiveShieldDelta *= parameters.MotherDefensiveCoverageMultiplier;
                }

                score += defensiveShieldDelta;
            }

            if (shipSector.ShipInSector == ShipType.Mother && gridMap != null)
            {
                score += TelreVia.Ship.Logic.Defense.MotherDefenseEvaluator.EvaluateMotherDefensiveDestinationBonus(
                    shipSector,
                    destinationSector,
                    gridMap,
                    parameters,
                    advancementGain);
            }

            if (shipSector.ShipInSector != ShipType.Mother && gridMap != null)
            {
                score += TelreVia.Ship.Logic.Defense.MotherDefenseEvaluator.EvaluateMotherEscortScore(
                    shipSector,
                    destinationSector,
                    gridMap,
                    enemyPositions,
                    parameters);
            }

            // The bomber-threat and enemy-promotion-threat terms run only when
            // applyTwoTurnLookahead is true, so evaluations made with lookahead off omit both.
            if (applyTwoTurnLookahead && gridMap != null && enemyPositions != null)
            {
                score += TelreVia.Ship.Logic.Defense.MotherDefenseEvaluator.EvaluateBomberThreatToMotherScore(
                    shipSector,
                    destinationSector,
                    gridMap,
                    enemyPositions,
                    parameters);
            }

            if (applyTwoTurnLookahead && gridMap != null && enemyPositions != null)
            {
                score += TelreVia.Ship.Logic.Defense.MotherDefenseEvaluator.EvaluateDronePromotionThreatScore(
                    shipSector,
                    destinationSector,
                    gridMap,
                    enemyPositions,
                    parameters);
            }

            if (gridMap != null)
            {
                score += TelreVia.Ship.Logic.Defense.MotherDefenseEvaluator.EvaluateMotherAttackApproachScore(
                    shipSector,
                    destinationSector,
                    gridMap,
                    parameters,
                    formationAttackBonus,
                    enemyPositions);
            }
            if (timing)
            {
                softTimings.AddMotherDefense(Stopwatch.GetTimestamp() - mdBonusTicks);
            }

            if (gridMap != null)
            {
                score += EvaluateDronePromotionMoveScore(
                    shipSector,
                    destinationSector,
                    gridMap,
                    parameters,
                    advancementGain);
            }

            if (gridMap != null)
            {
                score += DroneTeamScoring.EvaluateOpeningMediumDroneEscortBonus(
                    shipSector,
                    destinationSector,
                    gridMap,
                    parameters,
                    openingPhase);
            }

            // The hunt bonus is added, and the risk penalty, which is returned as a positive
            // amount, is subtracted.
            if (gridAfterHypotheticalMove != null && enemyPositions != null)
            {
                long huntRiskTicks = timing ? Stopwatch.GetTimestamp() : 0L;
                score += EvaluateExposedDestinationHuntBonusOnGrid(
                    hypotheticalDefender,
                    gridAfterHypotheticalMove,
                    enemyPositions,
                    parameters,
                    formationAttackBonus);
                score -= EvaluateExposedPostMoveRiskPenaltyOnGrid(
                    shipSector.ShipInSector,
                    hypotheticalDefender,
                    gridAfterHypotheticalMove,
                    enemyPositions,
                    parameters,
                    threatContext,
                    moveFrom);
                if (allyExposureReady)
                {
                    if (allyExposure.SoftMaxVictimBaseIv > 0)
                    {
                        // The soft ally-exposure cost scales with the highest base value among
                        // exposed allies. Example: SoftMaxVictimBaseIv 30 with weight 2 subtracts
                        // 60.
                        score -= allyExposure.SoftMaxVictimBaseIv
                            * parameters.DestinationExposeAllyPenaltyWeight;
                    }
                }
                else
                {
                    score -= AllyExposureAfterMoveGuard.SoftExposeAllyPenalty(
                        shipSector,
                        destinationSector,
                        gridMap,
                        enemyPositions,
                        parameters,
                        allyExposureBefore,
                        ownPositions);
                }

                score += Policy.TrapApplySoftBias.SoftBonus(shipSector, destinationSector);
                if (timing)
                {
                    softTimings.AddHunt(Stopwatch.GetTimestamp() - huntRiskTicks);
                }
            }

            return score;
        }

        /// <summary>
        /// Strict decrease only: equal distance counts as no approach. An enemy mother not supplied
        /// by the caller is searched on the grid, and none found means false.
        /// </summary>
        private static bool MoveReducesDistanceToEnemyMother(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            ILogicSector enemyMother,
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (enemyMother == null)
            {
                enemyMother = TelreVia.Ship.Logic.Defense.MotherDefenseEvaluator.FindEnemyMotherSector(
                    faction,
                    gridMap);
            }

            if (enemyMother == null)
            {
                return false;
            }

            int distanceBefore = GridCoordinates.HexDistance(shipSector.AxialCoords, enemyMother.AxialCoords);
            int distanceAfter = GridCoordinates.HexDistance(destinationSector.AxialCoords, enemyMother.AxialCoords);
            return distanceAfter < distanceBefore;
        }

        internal static bool HasReachablePromotionMove(
            ILogicSector shipSector,
            IEnumerable<ILogicSector> reachableSectors,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            // Delegates with no enemy positions, so the suicide check is skipped and any reachable
            // promoting sector counts.
            return HasReachableSafePromotionMove(shipSector, reachableSectors, gridMap, null, null);
        }

        /// <summary>
        /// Returns true at the first reachable sector where the drone would promote and that is not
        /// flagged as a suicidal promotion. Null entries are skipped, and a non-drone mover or
        /// missing grid or list gives false.
        /// </summary>
        internal static bool HasReachableSafePromotionMove(
            ILogicSector shipSector,
            IEnumerable<ILogicSector> reachableSectors,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters)
        {
            if (shipSector == null || shipSector.ShipInSector != ShipType.Drone || gridMap == null
                || reachableSectors == null)
            {
                return false;
            }

            Faction faction = shipSector.ShipFaction;
            foreach (ILogicSector sector in reachableSectors)
            {
                if (sector == null || !PromotionRules.WouldPromoteDrone(sector, ShipType.Drone, faction, gridMap))
                {
                    continue;
                }

                if (enemyPositions != null
                    && SuicideMoveGuard.IsSuicidalDronePromotionDestination(
                        shipSector,
                        sector,
                        gridMap,
                        enemyPositions,
                        parameters))
                {
                    continue;
                }

                return true;
            }

            return false;
        }
    }
}
