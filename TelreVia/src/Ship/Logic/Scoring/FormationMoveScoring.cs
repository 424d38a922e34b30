/*
 * Scores a formation move, in which a leader carries members as laid out by a
 * FormationManager.FormationMovementPlan, as one integer net bonus. EvaluateFormationMoveNetBonus
 * drives the work: it builds a post-move simulation grid and grades the leader and each surviving
 * friendly member with EvaluateFormationMemberThreatScore and
 * EvaluateFormationPostAttackExposurePenalty. Two ref counters collect lethal exposures across
 * those calls for the final vetoes. Surviving friendlies then add MoveDestinationScoring terms and
 * shield weights, destroyed members add losses or kill credits, and
 * ApplySurvivalCriticalLandingsPenalty finishes the sum. FormationMoveCausesCertainFriendlyLoss
 * checks hard loss conditions as a boolean without simulating the grid.
 */
using System.Collections.Generic;
using TelreVia.Logic;
using TelreVia.Ship.Logic;
using TelreVia.Ship.Logic.Lookahead;
using TelreVia.Ship.Logic.Policy;
using UnityEngine;

namespace TelreVia.Ship.Logic.Scoring
{
    internal static class FormationMoveScoring
    {
        /// <summary>
        /// Counts distinct enemy ships whose attackable set on gridMap contains the defender's
        /// cell; each enemy adds at most one. When threatContext and moveFrom are both supplied,
        /// the count is handed to threatContext.CountThreateningAfterMove, and enemyPositions is
        /// only null-checked.
        /// </summary>
        internal static int CountEnemiesThreateningExposedDefender(
            ILogicSector defenderOnGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipMoveThreatContext threatContext = null,
            Vector2Int? moveFrom = null)
        {
            if (defenderOnGrid == null || gridMap == null || enemyPositions == null)
            {
                return 0;
            }

            if (threatContext != null && moveFrom.HasValue)
            {
                return threatContext.CountThreateningAfterMove(defenderOnGrid, moveFrom.Value, gridMap);
            }

            Vector2Int defenderCoords = defenderOnGrid.AxialCoords;
            int threateningCount = 0;

            foreach (ILogicSector enemySector in enemyPositions.Values)
            {
                // Sectors in enemyPositions that hold no ship are ignored.
                if (enemySector == null || enemySector.ShipInSector == ShipType.None)
                {
                    continue;
                }

                List<ILogicSector> enemyAttackable = MovementRules.GetReachableAndAttackableSectors(enemySector, gridMap).attackable;
                if (SimulationGridBuilder.IsCoordsInAttackableList(defenderCoords, enemyAttackable))
                {
                    threateningCount++;
                }
            }

            return threateningCount;
        }

        /// <summary>
        /// Penalises a member that, from its new cell, has a worthwhile attack that
        /// EnemyThreatLookahead judges suicidal next turn. It returns at the first such target, so
        /// the penalty applies at most once however many targets qualify. Mother ships and empty
        /// sectors score 0.
        /// </summary>
        internal static int EvaluateFormationPostAttackExposurePenalty(
            HeadlessLogicSector memberOnGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters)
        {
            if (memberOnGrid == null || gridMap == null || enemyPositions == null
                || memberOnGrid.ShipInSector == ShipType.None || memberOnGrid.ShipInSector == ShipType.Mother)
            {
                return 0;
            }

            List<ILogicSector> attackable = MovementRules.GetReachableAndAttackableSectors(memberOnGrid, gridMap).attackable;
            if (attackable == null)
            {
                return 0;
            }

            // The value is computed once, before the loop, because it depends only on the member,
            // not on the target.
            int internalValue = ShipLogicAgent.GetEffectiveInternalValue(memberOnGrid, gridMap, parameters);
            foreach (ILogicSector target in attackable)
            {
                if (target == null || target.ShipInSector == ShipType.None)
                {
                    continue;
                }

                if (!AttackScoring.IsAttackWorthwhile(memberOnGrid, target, gridMap, 0, parameters, enemyPositions))
                {
                    continue;
                }

                if (EnemyThreatLookahead.IsAttackSuicidalNextTurn(memberOnGrid, target, gridMap, enemyPositions, parameters, 0))
                {
                    return -(parameters.FormationMeleeExposurePenalty + internalValue * parameters.FormationFollowerLossValueWeight);
                }
            }

            return 0;
        }

        /// <summary>
        /// Tiered threat grading on the post-move grid, ordered from most to least severe; the
        /// first matching tier wins. Lethal tiers scale the ship's value by
        /// FormationFollowerLossValueWeight, increment the matching ref counter and flag the result
        /// so ordinary destination scoring is skipped. Attackable-only tiers add the raw value and
        /// set no flag. Two-turn tiers run only when EnableTwoTurnLookahead is set. Example: value
        /// 4, weight 3 and next-turn death penalty 50 give (-62, true).
        /// </summary>
        internal static (int Score, bool ExcludeFromMean) EvaluateFormationMemberThreatScore(
            HeadlessLogicSector defenderOnFormationGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> formationGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int internalValue,
            ref int friendlyLethalExposures,
            ref int friendlyTwoTurnLethalExposures)
        {
            if (EnemyThreatLookahead.WouldBeDestroyedByEnemyNextTurnOnGrid(defenderOnFormationGrid, formationGrid, enemyPositions))
            {
                friendlyLethalExposures++;
                return (
                    -(parameters.FormationFollowerNextTurnDeathPenalty + internalValue * parameters.FormationFollowerLossValueWeight),
                    true);
            }

            if (parameters.EnableTwoTurnLookahead &&
                EnemyThreatLookahead.WouldBeDestroyedByEnemyWithinTwoTurnsOnGrid(
                    defenderOnFormationGrid,
                    formationGrid,
                    enemyPositions,
                    parameters))
            {
                friendlyTwoTurnLethalExposures++;
                return (
                    -(parameters.FormationFollowerTwoTurnDeathPenalty + internalValue * parameters.FormationFollowerLossValueWeight),
                    true);
            }

            if (EnemyThreatLookahead.IsAttackableByEnemyNextTurnOnGrid(defenderOnFormationGrid, formationGrid, enemyPositions))
            {
                return (-(parameters.FormationFollowerNextTurnAttackablePenalty + internalValue), false);
            }

            if (parameters.EnableTwoTurnLookahead &&
                EnemyThreatLookahead.IsAttackableByEnemyWithinTwoTurnsOnGrid(
                    defenderOnFormationGrid,
                    formationGrid,
                    enemyPositions,
                    parameters))
            {
                return (-(parameters.FormationFollowerTwoTurnAttackablePenalty + internalValue), false);
            }

            return (0, false);
        }

        /// <summary>
        /// Leaves netBonus unchanged for zero or one value. Otherwise it sorts the list descending
        /// in place and charges FormationFollowerLossPenalty plus the weighted value for every
        /// entry except the largest. Example: values 5, 9, 3 with penalty 100 and weight 2 sort to
        /// 9, 5, 3 and subtract 110 and 106.
        /// </summary>
        internal static int ApplySurvivalCriticalLandingsPenalty(
            int netBonus,
            List<int> survivalCriticalLandingValues,
            ShipLogicAgentParameters parameters)
        {
            if (survivalCriticalLandingValues.Count <= 1)
            {
                return netBonus;
            }

            survivalCriticalLandingValues.Sort((a, b) => b.CompareTo(a));
            for (int i = 1; i < survivalCriticalLandingValues.Count; i++)
            {
                netBonus -= parameters.FormationFollowerLossPenalty +
                            survivalCriticalLandingValues[i] * parameters.FormationFollowerLossValueWeight;
            }

            return netBonus;
        }

        /// <summary>
        /// Produces one score for a whole formation move. The leader and each surviving friendly
        /// member are graded on a simulated post-move grid. Surviving friendlies then add scaled
        /// destination scores and shield terms, and destroyed members add losses or kills. Finally,
        /// lethal exposures or multiple survival-limited landings replace the whole result with
        /// int.MinValue / 2. Parameters default to ShipLogicAgentParameters.Default.
        /// </summary>
        internal static int EvaluateFormationMoveNetBonus(
            ILogicSector leaderSourceSector,
            ILogicSector leaderDestinationSector,
            FormationManager.FormationMovementPlan plan,
            ShipLogicAgentParameters parameters = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null)
        {
            parameters ??= ShipLogicAgentParameters.Default;

            // A null leader source makes actingFaction None, so members are then split by
            // comparing their faction with None.
            Faction actingFaction = leaderSourceSector?.ShipFaction ?? Faction.None;
            List<int> survivalCriticalLandingValues = new List<int>();

            // The leader's landing on a survival-limited sector is recorded with its value at the
            // destination cell; this needs ship data from the source sector.
            if (leaderDestinationSector != null
                && leaderDestinationSector.SurvivalTurnLimit
                && leaderSourceSector != null
                && leaderSourceSector.GetShipData(out ShipData leaderLimitedData))
            {
                survivalCriticalLandingValues.Add(
                    ShipLogicAgent.GetEffectiveInternalValue(
                        leaderSourceSector.ShipInSector,
                        actingFaction,
                        leaderDestinationSector.AxialCoords,
                        leaderLimitedData,
                        gridMap,
                        parameters));
            }

            // A plan without members scores only the survival-landing term, which with at most one
            // entry comes to 0.
            if (!plan.HasMembers)
            {
                return ApplySurvivalCriticalLandingsPenalty(0, survivalCriticalLandingValues, parameters);
            }

            Dictionary<Vector2Int, ILogicSector> postMoveGrid = null;
            HeadlessLogicSector leaderAfterMove = null;
            // The shared post-move grid exists only when the map and both leader sectors are
            // present; otherwise members fall back to single-move grids.
            if (gridMap != null && leaderSourceSector != null && leaderDestinationSector != null)
            {
                postMoveGrid = SimulationGridBuilder.BuildFormationPostMoveSimulationGrid(
                    leaderSourceSector,
                    leaderDestinationSector,
                    plan,
                    gridMap,
                    out leaderAfterMove);
            }

            int netBonus = 0;
            int totalFriendlyShield = 0;
            int postMoveLethalExposures = 0;
            int postMoveTwoTurnLethalExposures = 0;

            if (postMoveGrid != null && enemyPositions != null && leaderAfterMove != null)
            {
                int leaderDefenderValue = ShipLogicAgent.GetEffectiveInternalValue(
                    leaderAfterMove,
                    gridMap,
                    parameters);
                (int leaderScore, _) = EvaluateFormationMemberThreatScore(
                    leaderAfterMove,
                    postMoveGrid,
                    enemyPositions,
                    parameters,
                    leaderDefenderValue,
                    ref postMoveLethalExposures,
                    ref postMoveTwoTurnLethalExposures);
                netBonus += leaderScore;
                netBonus += EvaluateFormationPostAttackExposurePenalty(
                    leaderAfterMove,
                    postMoveGrid,
                    enemyPositions,
                    parameters);
            }

            foreach (FormationManager.FormationMemberMove member in plan.SurvivingMembers)
            {
                if (member.SourceSector == null || member.DestinationSector == null)
                {
                    continue;
                }

                // A member of another faction scores only when it lands where it cannot survive,
                // as a trap bonus; nothing else about it is scored.
                if (member.ShipFaction != actingFaction)
                {
                    if (!ShipLogicAgent.CanSafelyEnterSurvivalLimitedSector(member.SourceSector, member.DestinationSector, parameters))
                    {
                        int enemyValue = ShipLogicAgent.GetEffectiveInternalValue(
                            member.ShipType,
                            member.ShipFaction,
                            member.DestinationSector.AxialCoords,
                            member.ShipData,
                            gridMap,
                            parameters);
                        netBonus += parameters.MotherCapturedEnemyHazardTrapBonus +
                                    enemyValue * parameters.MotherCapturedEnemyValueWeight;
                    }

                    continue;
                }

                // A friendly member landing where CanSafelyEnterSurvivalLimitedSector refuses is
                // charged as a loss and skips all further scoring, so it is never added to
                // survivalCriticalLandingValues.
                if (!ShipLogicAgent.CanSafelyEnterSurvivalLimitedSector(member.SourceSector, member.DestinationSector, parameters))
                {
                    netBonus -= parameters.FormationFollowerBlackHoleDeathPenalty +
                                ShipLogicAgent.GetFormationMemberEffectiveValue(member, gridMap, parameters) *
                                parameters.FormationFollowerLossValueWeight;
                    continue;
                }

                if (gridMap != null && enemyPositions != null)
                {
                    HeadlessLogicSector memberAfterMove =
                        SimulationGridBuilder.CreateHypotheticalDefender(member.SourceSector, member.DestinationSector);
                    // Without the shared grid, each member is judged on a grid where only that
                    // member has moved, so the rest of the formation stays at its source cells.
                    IReadOnlyDictionary<Vector2Int, ILogicSector> memberPostGrid =
                        postMoveGrid ?? SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                            member.SourceSector,
                            member.DestinationSector,
                            gridMap,
                            memberAfterMove);
                    (int followerScore, bool excludeFromTacticalMean) = EvaluateFormationMemberThreatScore(
                        memberAfterMove,
                        memberPostGrid,
                        enemyPositions,
                        parameters,
                        ShipLogicAgent.GetFormationMemberEffectiveValue(member, gridMap, parameters),
                        ref postMoveLethalExposures,
                        ref postMoveTwoTurnLethalExposures);
                    netBonus += followerScore;
                    netBonus += EvaluateFormationPostAttackExposurePenalty(
                        memberAfterMove,
                        memberPostGrid,
                        enemyPositions,
                        parameters);
                    // A lethally exposed member keeps its death penalty but gets no destination,
                    // shield or landing terms.
                    if (excludeFromTacticalMean)
                    {
                        continue;
                    }
                }

                int moveBonus = MoveDestinationScoring.EvaluateMoveDestination(
                    member.SourceSector,
                    member.DestinationSector,
                    parameters,
                    gridMap,
                    enemyPositions);
                // int.MinValue from EvaluateMoveDestination marks a rejected destination; it is
                // converted to the flat loss penalty instead of being added.
                if (moveBonus == int.MinValue)
                {
                    netBonus -= parameters.FormationFollowerLossPenalty;
                    continue;
                }

                // The divisor is clamped to at least 1, so a zero or negative setting cannot
                // divide by zero. Example: moveBonus 90 with divisor 3 adds 30.
                netBonus += moveBonus / Mathf.Max(1, parameters.FormationFollowerScoreDivisor);
                // Negative shield values are clamped to 0 before summing.
                totalFriendlyShield += Mathf.Max(0, member.ShipData.shields);

                if (postMoveGrid != null)
                {
                    netBonus += MoveDestinationScoring.EvaluateDefensiveShieldDeltaScore(
                        member.SourceSector,
                        member.DestinationSector,
                        gridMap,
                        enemyPositions,
                        parameters,
                        postMoveGrid);
                }

                if (member.DestinationSector.SurvivalTurnLimit)
                {
                    survivalCriticalLandingValues.Add(
                        ShipLogicAgent.GetFormationMemberEffectiveValue(member, gridMap, parameters));
                }
            }

            // Destroyed members are charged or credited whether or not any simulated grid was
            // built.
            foreach (FormationManager.FormationMemberMove member in plan.DestroyedMembers)
            {
                if (member.ShipFaction == actingFaction)
                {
                    netBonus -= parameters.FormationFollowerLossPenalty +
                                ShipLogicAgent.GetFormationMemberEffectiveValue(member, gridMap, parameters) *
                                parameters.FormationFollowerLossValueWeight;
                }
                else
                {
                    netBonus += parameters.MotherCapturedEnemyKillBonus +
                                ShipLogicAgent.GetFormationMemberEffectiveValue(member, gridMap, parameters) *
                                parameters.MotherCapturedEnemyValueWeight;
                }
            }

            // A medium leader in the opening phase earns one flat bonus if at least one friendly
            // drone survives in the formation; the break keeps the bonus from stacking per drone.
            if (gridMap != null
                && leaderSourceSector != null
                && DroneTeamScoring.IsMediumShip(leaderSourceSector.ShipInSector)
                && AgentHardRules.IsOpeningPhase(gridMap)
                && plan.SurvivingMembers != null)
            {
                for (int m = 0; m < plan.SurvivingMembers.Count; m++)
                {
                    FormationManager.FormationMemberMove member = plan.SurvivingMembers[m];
                    if (member.ShipFaction == actingFaction && member.ShipType == ShipType.Drone)
                    {
                        netBonus += parameters.OpeningMediumDroneFormationNetBonus;
                        break;
                    }
                }
            }

            if (totalFriendlyShield > 0)
            {
                // Mother formations weight the summed member shields by
                // MotherImperialGuardShieldWeight, other formations by
                // FormationSharedShieldWeight.
                netBonus += plan.IsMotherFormation
                    ? totalFriendlyShield * parameters.MotherImperialGuardShieldWeight
                    : totalFriendlyShield * parameters.FormationSharedShieldWeight;
            }

            if (leaderSourceSector != null && leaderDestinationSector != null && gridMap != null)
            {
                netBonus += MoveDestinationScoring.EvaluateDefensiveShieldDeltaScore(
                    leaderSourceSector,
                    leaderDestinationSector,
                    gridMap,
                    enemyPositions,
                    parameters,
                    postMoveGrid);
            }

            // The vetoes are applied after all accumulation, so any one of them discards the whole
            // score. int.MinValue / 2 stays below every ordinary score while leaving room for
            // further negative additions without wrapping.
            if (parameters.BlockLethalDestinations && postMoveLethalExposures > 0)
            {
                return int.MinValue / 2;
            }

            if (parameters.EnableTwoTurnLookahead &&
                parameters.BlockTwoTurnLethalDestinations &&
                postMoveTwoTurnLethalExposures > 0)
            {
                return int.MinValue / 2;
            }

            // Two or more recorded survival-limited landings, the leader's included, are always
            // vetoed.
            if (survivalCriticalLandingValues.Count >= 2)
            {
                return int.MinValue / 2;
            }

            return ApplySurvivalCriticalLandingsPenalty(netBonus, survivalCriticalLandingValues, parameters);
        }

        /// <summary>
        /// Boolean check with no grid simulation. It is true when the plan destroys a friendly
        /// member, when a friendly member lands in a survival-limited sector it cannot safely
        /// enter, or when the leader and friendly members together make two or more
        /// survival-limited landings. Null member lists are tolerated.
        /// </summary>
        internal static bool FormationMoveCausesCertainFriendlyLoss(
            FormationManager.FormationMovementPlan plan,
            Faction leaderFaction,
            ShipLogicAgentParameters parameters = null,
            ILogicSector leaderDestinationSector = null)
        {
            parameters ??= ShipLogicAgentParameters.Default;

            if (plan.DestroyedMembers != null)
            {
                foreach (FormationManager.FormationMemberMove member in plan.DestroyedMembers)
                {
                    if (member.ShipFaction == leaderFaction)
                    {
                        return true;
                    }
                }
            }

            int survivalCriticalLandings = 0;
            // The leader's landing counts whenever its destination is survival-limited; its own
            // safety is not checked here.
            if (leaderDestinationSector != null && leaderDestinationSector.SurvivalTurnLimit)
            {
                survivalCriticalLandings++;
            }

            if (plan.SurvivingMembers != null)
            {
                foreach (FormationManager.FormationMemberMove member in plan.SurvivingMembers)
                {
                    if (member.ShipFaction != leaderFaction || member.DestinationSector == null)
                    {
                        continue;
                    }

                    if (member.DestinationSector.SurvivalTurnLimit)
                    {
                        survivalCriticalLandings++;
                        if (!ShipLogicAgent.CanSafelyEnterSurvivalLimitedSector(member.SourceSector, member.DestinationSector, parameters))
                        {
                            return true;
                        }
                    }
                }
            }

            return survivalCriticalLandings >= 2;
        }
    }
}
