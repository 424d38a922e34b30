/*
 * Decides how one side's ship presses an attack on the enemy mother ship. Cheap prefilters decide
 * whether the bounded minimax mate search should run at all. DetectMateLine turns the search
 * result into a level and a first step, and TryApplyMateDetectFirstStep lets only the ship
 * standing on that step's actor hex play it, if the step's target appears in its legal moves or
 * attacks. Fallback selectors pick a certain mother kill, a mate-progress attack or move, or a
 * check-giving attack or move. Most move helpers build a projected grid after the ship's move and
 * compare the enemy mother's escape count before and after.
 */
using System.Collections.Generic;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Defense;
using TelreVia.Ship.Logic.Lookahead;
using TelreVia.Ship.Logic.Scoring;
using UnityEngine;

namespace TelreVia.Ship.Logic.Policy
{
    public static partial class AgentHardRules
    {
        /// <summary>Cheap A/B checks before minimax mate detect on enemy mother benchmark turns.</summary>
        public static bool PassesMateDetectPrefilters(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ILogicSector objectiveMother,
            Faction attackingFaction)
        {
            // Without a grid, an objective mother or a real attacking faction there is nothing to
            // search, so the caller skips the minimax.
            if (gridMap == null || objectiveMother == null || attackingFaction == Faction.None)
            {
                return false;
            }

            Vector2Int motherCoords = objectiveMother.AxialCoords;
            // Gate A runs only when EnableMateNoEscortGate is on. If the mother has an imperial
            // guard escort, the search is allowed only when an attacking bomber is within
            // MateThreatPrefilterDistance hexes of it. Otherwise the escorted mother fails the
            // prefilter.
            if (EnableMateNoEscortGate &&
                AttackRules.HasImperialGuardEscort(objectiveMother, gridMap) &&
                !HasBomberWithinMatePrefilter(gridMap, motherCoords, attackingFaction))
            {
                return false;
            }

            // With the hunter prefilter off, passing gate A is enough to run the search.
            if (!EnableMateHunterPrefilter)
            {
                return true;
            }

            // Gate B has two variants. The strict one demands a lethal threat: a bomber in range,
            // a promotable drone, or two destroyer or flagship units. The loose one accepts any
            // mate-line hunter type within range.
            if (EnableMateLethalExecutorOnly)
            {
                return HasAnyLethalMateThreatNearMother(gridMap, motherCoords, attackingFaction, MateThreatPrefilterDistance);
            }

            return HasAnyHunterNearMother(gridMap, motherCoords, attackingFaction, MateThreatPrefilterDistance);
        }

        /// <summary>
        /// Scans every sector and returns true at the first bomber of the attacking faction whose
        /// hex distance to the mother is at most MateThreatPrefilterDistance. A bomber exactly at
        /// the limit counts, because the test is &lt;=. A grid without such a bomber returns false.
        /// </summary>
        public static bool HasBomberWithinMatePrefilter(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Vector2Int motherCoords,
            Faction attackingFaction)
        {
            if (gridMap == null || attackingFaction == Faction.None)
            {
                return false;
            }

            foreach (ILogicSector sector in gridMap.Values)
            {
                if (sector == null || sector.ShipFaction != attackingFaction)
                {
                    continue;
                }

                if (sector.ShipInSector != ShipType.Bomber)
                {
                    continue;
                }

                if (GridCoordinates.HexDistance(sector.AxialCoords, motherCoords) <= MateThreatPrefilterDistance)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool HasAnyHunterNearMother(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Vector2Int motherCoords,
            Faction hunterFaction,
            int maxDistance)
        {
            // A negative limit is rejected up front, so the caller gets false rather than a scan.
            if (gridMap == null || hunterFaction == Faction.None || maxDistance < 0)
            {
                return false;
            }

            foreach (ILogicSector sector in gridMap.Values)
            {
                if (sector == null || sector.ShipFaction != hunterFaction)
                {
                    continue;
                }

                // Which ship types count as hunters is decided entirely by
                // MateLineDetectCache.IsMateLineHunter. Only the first hunter found within
                // maxDistance matters.
                if (!MateLineDetectCache.IsMateLineHunter(sector.ShipInSector))
                {
                    continue;
                }

                if (GridCoordinates.HexDistance(sector.AxialCoords, motherCoords) <= maxDistance)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool HasAnyLethalMateThreatNearMother(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Vector2Int motherCoords,
            Faction attackingFaction,
            int maxDistance)
        {
            if (gridMap == null || attackingFaction == Faction.None || maxDistance < 0)
            {
                return false;
            }

            // Counts destroyers and flagships within maxDistance of the mother. Two of them
            // together count as a lethal threat; one alone does not.
            int finalAssaultUnits = 0;
            foreach (ILogicSector sector in gridMap.Values)
            {
                if (sector == null || sector.ShipFaction != attackingFaction)
                {
                    continue;
                }

                // Drones are judged by their distance to promotion, not their distance to the
                // mother, so a drone far from the mother can still make this return true. The
                // continue below keeps drones out of the range and unit-count checks that follow.
                if (sector.ShipInSector == ShipType.Drone)
                {
                    int droneDist = PromotionRules.GetPromotionDistance(
                        sector.AxialCoords,
                        attackingFaction,
                        gridMap);
                    // The drone qualifies only when its promotion distance is not int.MaxValue, is
                    // at most MateDronePromoMaxDistance, and HasEnemyFreePromotionChannel holds
                    // for it.
                    if (droneDist != int.MaxValue &&
                        droneDist <= MateDronePromoMaxDistance &&
                        DroneTeamScoring.HasEnemyFreePromotionChannel(sector, gridMap))
                    {
                        return true;
                    }

                    continue;
                }

                if (GridCoordinates.HexDistance(sector.AxialCoords, motherCoords) > maxDistance)
                {
                    continue;
                }

                // A single bomber within range is enough on its own, unlike destroyers and
                // flagships, which need a pair.
                if (sector.ShipInSector == ShipType.Bomber)
                {
                    return true;
                }

                if (sector.ShipInSector == ShipType.Destroyer || sector.ShipInSector == ShipType.Flagship)
                {
                    finalAssaultUnits++;
                    // Example: with maxDistance 2, a destroyer at distance 1 and a flagship at
                    // distance 2 bring the count to 2, so the method returns true. A lone
                    // destroyer leaves the count at 1, and the method ends with false unless some
                    // other unit qualifies.
                    if (finalAssaultUnits >= 2)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The ceiling is configuredMaxMs when positive, otherwise MaxMinimaxMs. Only a
        /// lone-enemy-mother conversion gets the full ceiling; every other board is capped by
        /// MaxMinimaxMsNonFinale. For example, with configuredMaxMs 400 and a non-finale cap of
        /// 150, a normal board gets 150 ms while a lone-mother board gets 400.
        /// </summary>
        public static int ResolveMateTimeBudgetMs(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction attackingFaction,
            int configuredMaxMs = 0)
        {
            // A zero or negative configuredMaxMs, including the default 0, means "use
            // MaxMinimaxMs".
            int ceiling = configuredMaxMs > 0 ? configuredMaxMs : MaxMinimaxMs;
            if (gridMap != null &&
                attackingFaction != Faction.None &&
                IsLoneEnemyMotherConversion(gridMap, attackingFaction))
            {
                return ceiling;
            }

            return Mathf.Min(ceiling, MaxMinimaxMsNonFinale);
        }

        /// <summary>
        /// Applies the same drone test as HasAnyLethalMateThreatNearMother to a single sector. It
        /// uses the drone's own faction for the promotion distance and returns false for
        /// non-drones, empty factions or a null grid.
        /// </summary>
        public static bool IsMateNearPromoDrone(
            ILogicSector sector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (sector == null ||
                sector.ShipInSector != ShipType.Drone ||
                sector.ShipFaction == Faction.None ||
                gridMap == null)
            {
                return false;
            }

            int promoDist = PromotionRules.GetPromotionDistance(
                sector.AxialCoords,
                sector.ShipFaction,
                gridMap);
            return promoDist != int.MaxValue &&
                   promoDist <= MateDronePromoMaxDistance &&
                   DroneTeamScoring.HasEnemyFreePromotionChannel(sector, gridMap);
        }

        /// <summary>
        /// Builds MinimaxOptions from the agent parameters, using fallbacks for unset values. It
        /// runs MinimaxMateAnalyzer.AnalyzeMate and condenses the result into a MateDetectResult
        /// holding a level, the evaluation and the first step of the best line.
        /// </summary>
        private static MateDetectResult DetectMateLine(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ILogicSector objectiveMother,
            Faction attackingFaction,
            ShipLogicAgentParameters parameters)
        {
            if (gridMap == null || objectiveMother == null || attackingFaction == Faction.None)
            {
                return MateDetectResult.None;
            }

            // Null parameters fall back to the defaults so the field reads below never dereference
            // null.
            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            // A positive MinimaxMateDepth wins; otherwise MaxMinimaxDepth is used. Either way the
            // depth is clamped to 1..5, so a configured depth of 8 searches only 5 plies.
            int depth = Mathf.Clamp(
                parameters.MinimaxMateDepth > 0 ? parameters.MinimaxMateDepth : MaxMinimaxDepth,
                1,
                5);
            // This value is passed as the configured ceiling. ResolveMateTimeBudgetMs may still
            // cut it down to MaxMinimaxMsNonFinale on boards that are not lone-mother conversions.
            int maxMs = parameters.MinimaxMateMaxMs > 0
                ? parameters.MinimaxMateMaxMs
                : MaxMinimaxMs;
            int mateMs = ResolveMateTimeBudgetMs(gridMap, attackingFaction, maxMs);
            // A non-positive MinimaxProgressThreshold falls back to ProgressEvalThreshold. This
            // threshold decides the Progress level below.
            int progressThreshold = parameters.MinimaxProgressThreshold > 0
                ? parameters.MinimaxProgressThreshold
                : ProgressEvalThreshold;

            // The search is bounded on several axes at once: depth, 2000 nodes, the time budget, 6
            // candidates within MateCandidateHexRadius, 10 actions per node and 2 reach moves.
            // Raising any of these widens the search on every mate-detect turn.
            MinimaxOptions options = new MinimaxOptions
            {
                MaxDepth = depth,
                MaxReachMoves = 2,
                MaxCandidates = 6,
                MaxActionsPerNode = 10,
                MaxCandidateHexDistance = MateCandidateHexRadius,
                MaxNodes = 2000,
                MaxMs = mateMs,
                UseIterativeDeepening = true,
                Parameters = parameters,
                MoveFilterMode = LegalMoveFilterMode.RawGeometry
            };

            MinimaxMateResult result = MinimaxMateAnalyzer.AnalyzeMate(
                gridMap,
                objectiveMother,
                attackingFaction,
                options);

            // firstStep stays default when the best line is null or empty. The Progress branch
            // then depends on firstStep.HasValue, so an empty line cannot yield Progress.
            MateLineFirstStep firstStep = default;
            if (result.BestLine != null && result.BestLine.Count > 0)
            {
                var step = result.BestLine[0];
                firstStep = MateLineFirstStep.FromExchangeStep(in step);
            }

            MateDetectLevel level;
            // Forced is chosen whenever CanForceMate is true, regardless of the evaluation.
            // Progress needs both an evaluation at or above the threshold and a first step. For
            // example, an evaluation of 120 against a threshold of 100 with an empty best line
            // gives None.
            if (result.CanForceMate)
            {
                level = MateDetectLevel.Forced;
            }
            else if (result.Evaluation >= progressThreshold && firstStep.HasValue)
            {
                level = MateDetectLevel.Progress;
            }
            else
            {
                level = MateDetectLevel.None;
            }

            return new MateDetectResult(level, result.Evaluation, firstStep);
        }

        /// <summary>
        /// Turns a detect result into a concrete action for one ship. The result is used only when
        /// detect.HasProgress and the first step is set, and only for the ship whose hex equals the
        /// step's ActorCoords. On any false return both out values are null.
        /// </summary>
        private static bool TryApplyMateDetectFirstStep(
            in MateDetectResult detect,
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyList<ILogicSector> validAttacks,
            out ILogicSector forcedAttack,
            out ILogicSector forcedMove)
        {
            forcedAttack = null;
            forcedMove = null;

            if (!detect.HasProgress || !detect.FirstStep.HasValue)
            {
                return false;
            }

            // The best line's first step belongs to one specific ship. Every other ship gets false
            // here.
            if (shipSector == null || shipSector.AxialCoords != detect.FirstStep.ActorCoords)
            {
                return false;
            }

            MateLineFirstStep step = detect.FirstStep;
            // Attack steps are matched only against validAttacks and move steps only against
            // validMoves. If the step's target hex is not in the matching list, nothing is forced
            // and the method returns false.
            if (step.IsAttack)
            {
                forcedAttack = FindSectorByCoords(validAttacks, step.TargetOrDestinationCoords);
                return forcedAttack != null;
            }

            forcedMove = FindSectorByCoords(validMoves, step.TargetOrDestinationCoords);
            return forcedMove != null;
        }

        /// <summary>
        /// A linear scan that returns the first non-null sector at the given coordinates. A null
        /// list or no match returns null.
        /// </summary>
        private static ILogicSector FindSectorByCoords(
            IReadOnlyList<ILogicSector> sectors,
            Vector2Int coords)
        {
            if (sectors == null)
            {
                return null;
            }

            for (int i = 0; i < sectors.Count; i++)
            {
                ILogicSector sector = sectors[i];
                if (sector != null && sector.AxialCoords == coords)
                {
                    return sector;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first mother in validAttacks that AttackRules.CanDestroyMotherDirectly
        /// confirms with the formation bonus. When several mothers qualify, the list order decides
        /// which one is returned.
        /// </summary>
        private static bool TryFindCertainMotherKill(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus,
            out ILogicSector motherTarget)
        {
            motherTarget = null;
            if (shipSector == null || validAttacks == null)
            {
                return false;
            }

            for (int i = 0; i < validAttacks.Count; i++)
            {
                ILogicSector candidate = validAttacks[i];
                if (candidate == null || candidate.ShipInSector != ShipType.Mother)
                {
                    continue;
                }

                if (AttackRules.CanDestroyMotherDirectly(shipSector, candidate, gridMap, formationAttackBonus))
                {
                    motherTarget = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Chooses an attack that advances the mate in priority order. First comes a mother of the
        /// objective's faction that is not an exposed sterile attack. Next is the highest-value
        /// escort that blocks the mother's retreat, then the highest-value escort of any kind.
        /// Targets must appear in enemyPositions.
        /// </summary>
        private static bool TryFindOwnMateProgressAttack(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            out ILogicSector mateProgressAttack)
        {
            mateProgressAttack = null;
            if (shipSector == null || validAttacks == null || gridMap == null || enemyPositions == null)
            {
                return false;
            }

            ILogicSector objectiveMother = MotherDefenseEvaluator.FindEnemyMotherSector(
                shipSector.ShipFaction,
                gridMap);
            if (objectiveMother == null)
            {
                return false;
            }

            ILogicSector preferredAttack = null;
            ILogicSector escortAttack = null;
            ILogicSector escortFallback = null;
            int escortBest = int.MinValue;
            int fallbackBest = int.MinValue;

            // The blocking escorts are copied into a set of coordinates so the loop below can test
            // membership by hex in constant time.
            List<ILogicSector> blockingEscorts = CollectBlockingMotherEscorts(
                objectiveMother,
                gridMap,
                enemyPositions);
            HashSet<Vector2Int> blockingEscortCoords = new HashSet<Vector2Int>();
            for (int i = 0; i < blockingEscorts.Count; i++)
            {
                if (blockingEscorts[i] != null)
                {
                    blockingEscortCoords.Add(blockingEscorts[i].AxialCoords);
                }
            }

            for (int i = 0; i < validAttacks.Count; i++)
            {
                ILogicSector target = validAttacks[i];
                if (target == null || !enemyPositions.ContainsKey(target.AxialCoords))
                {
                    continue;
                }

                // An escort here is any non-mother ship of the mother's faction that
                // AttackRules.IsGuardingOwnMother reports as guarding.
                bool isEscort = target.ShipFaction == objectiveMother.ShipFaction &&
                                target.ShipInSector != ShipType.Mother &&
                                AttackRules.IsGuardingOwnMother(target, gridMap);

                // Attacks that scoring deems worthwhile always pass. An attack that is not
                // worthwhile still passes when its target is an escort and the hit is a certain
                // kill. Non-escort targets that fail the worthwhile test are dropped.
                if (!AttackScoring.IsAttackWorthwhile(
                        shipSector,
                        target,
                        gridMap,
                        formationAttackBonus,
                        parameters,
                        enemyPositions) &&
                    (!isEscort || !AttackScoring.IsCertainKillTarget(
                        shipSector,
                        target,
                        gridMap,
                        formationAttackBonus)))
                {
                    continue;
                }

                // Any mother of the objective's faction is accepted, not only the objective sector
                // itself. A sterile exposed mother attack is skipped with continue, so escorts can
                // still be picked. An accepted mother ends the loop at once.
                if (target == objectiveMother ||
                    (target.ShipInSector == ShipType.Mother &&
                     target.ShipFaction == objectiveMother.ShipFaction))
                {
                    if (IsExposedSterileMotherAttack(
                            shipSector,
                            target,
                            objectiveMother,
                            gridMap,
                            formationAttackBonus,
                            parameters,
                            enemyPositions))
                    {
                        continue;
                    }

                    preferredAttack = target;
                    break;
                }

                if (!isEscort)
                {
                    continue;
                }

                // Both trackers use strict greater-than, so among equal-valued escorts the earlier
                // one in validAttacks keeps the slot. An escort only enters escortAttack if it is
                // also in the blocking set.
                int escortValue = ShipLogicAgent.GetEffectiveInternalValue(target, gridMap, parameters);
                bool escortBlocksRetreat = blockingEscortCoords.Contains(target.AxialCoords);
                if (escortBlocksRetreat && escortValue > escortBest)
                {
                    escortBest = escortValue;
                    escortAttack = target;
                }

                if (escortValue > fallbackBest)
                {
                    fallbackBest = escortValue;
                    escortFallback = target;
                }
            }

            // The null-coalescing chain enforces the priority: mother, then blocking escort, then
            // any escort.
            mateProgressAttack = preferredAttack ?? escortAttack ?? escortFallback;
            return mateProgressAttack != null;
        }

        /// <summary>
        /// Selects a move that advances the mate. It filters each empty destination through
        /// exposure, capture, direction, sterility, oscillation and stalemate checks, then ranks
        /// the survivors in two MateProgressMoveBest buckets. Optional escape-cut and attack-setup
        /// rules apply when requireEscapeCut is set.
        /// </summary>
        private static bool TryFindOwnMateProgressMove(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            bool rejectSterileCheckingApproaches,
            MoveOscillationMemory oscillationMemory,
            out ILogicSector mateProgressMove,
            bool requireEscapeCut = false,
            bool rejectImmediateCapture = false)
        {
            mateProgressMove = null;
            if (shipSector == null || validMoves == null || gridMap == null)
            {
                return false;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            ILogicSector objectiveMother = MotherDefenseEvaluator.FindEnemyMotherSector(
                shipSector.ShipFaction,
                gridMap);
            if (objectiveMother == null)
            {
                return false;
            }

            bool loneEnemyMother = IsLoneEnemyMotherConversion(gridMap, shipSector.ShipFaction);
            // Blocking escorts are collected only when requireEscapeCut is set. Without it,
            // blockingEscortsPresent is always false and the escort-specific branches below never
            // run.
            List<ILogicSector> blockingEscorts = requireEscapeCut
                ? CollectBlockingMotherEscorts(objectiveMother, gridMap, enemyPositions)
                : null;
            bool blockingEscortsPresent = blockingEscorts != null && blockingEscorts.Count > 0;

            // singleTurnLimit is true when the moving ship's SurvivalTurnLimit is false. It
            // decides which bucket a destination feeds further down.
            bool singleTurnLimit = !shipSector.SurvivalTurnLimit;
            int currentDistance = GridCoordinates.HexDistance(shipSector.AxialCoords, objectiveMother.AxialCoords);
            // Both buckets start from the ship's current distance to the mother. How Consider
            // ranks candidates against it is defined by MateProgressMoveBest.
            MateProgressMoveBest bestMultiTurn = MateProgressMoveBest.Create(currentDistance);
            MateProgressMoveBest bestSingleTurn = MateProgressMoveBest.Create(currentDistance);

            // The exposure baseline is built once before the loop and reused for every
            // destination, instead of being recomputed per move.
            AllyExposureAfterMoveGuard.BeforeCache exposureBefore =
                AllyExposureAfterMoveGuard.BeforeCache.Create(
                    shipSector.ShipFaction,
                    null,
                    gridMap,
                    enemyPositions,
                    parameters);

            for (int i = 0; i < validMoves.Count; i++)
            {
                ILogicSector destination = validMoves[i];
                // Only empty hexes are considered; occupied destinations are handled by the attack
                // selectors.
                if (destination == null || destination.ShipInSector != ShipType.None)
                {
                    continue;
                }

                if (AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                        shipSector,
                        destination,
                        gridMap,
                        enemyPositions,
                        parameters,
                        exposureBefore))
                {
                    continue;
                }

                if (rejectImmediateCapture &&
                    IsStringiMoveImmediatelyCapturable(
                        shipSector,
                        destination,
                        gridMap,
                        enemyPositions,
                        parameters))
                {
                    continue;
                }

                int blockingEscortRetreatCut = blockingEscortsPresent
                    ? CountBlockingEscortApproachAfterMove(
                        shipSector,
                        destination,
                        blockingEscorts)
                    : 0;
                bool towardsObjectiveMother =
                    MotherDefenseEvaluator.WouldMoveTowardInterceptTarget(
                        shipSector,
                        destination,
                        objectiveMother);
                // Direction rule. When blocking escorts exist, a move that does not head toward
                // the mother is still allowed if it cuts at least one escort approach. Without
                // escorts, every accepted move must head toward the mother.
                if (blockingEscortsPresent)
                {
                    if (!towardsObjectiveMother && blockingEscortRetreatCut <= 0)
                    {
                        continue;
                    }
                }
                else if (!towardsObjectiveMother)
                {
                    continue;
                }

                if (rejectSterileCheckingApproaches &&
                    IsSterileCheckingMove(shipSector, destination, objectiveMother, gridMap))
                {
                    continue;
                }

                if (IsOscillatingWithoutMotherProgress(
                        shipSector,
                        destination,
                        oscillationMemory,
                        gridMap,
                        objectiveMother))
                {
                    continue;
                }

                // On a lone-enemy-mother board, moves that would leave that mother stalemated are
                // rejected.
                if (loneEnemyMother &&
                    WouldMoveStalemateLoneEnemyMother(
                        shipSector,
                        destination,
                        objectiveMother,
                        gridMap))
                {
                    continue;
                }

                int distanceAfter = GridCoordinates.HexDistance(destination.AxialCoords, objectiveMother.AxialCoords);
                // The escape cut is the drop in the mother's escape count caused by this move. It
                // is 0 when the projected grid cannot be built.
                int mateEscapeCutAfter = CountEnemyMotherEscapeCutAfterMove(
                    shipSector,
                    destination,
                    objectiveMother,
                    gridMap);
                int attackSetupAfter = ScoreMotherOrEscortAttackSetupAfterMove(
                    shipSector,
                    destination,
                    objectiveMother,
                    gridMap,
                    enemyPositions,
                    parameters,
                    blockingEscortsPresent);

                // When an escape cut is required and the move cuts nothing, it survives only
                // through an attack setup. With escorts present, setup 3 (a blocking escort is
                // attackable) or 1 (a guard is attackable) or a positive escort cut qualifies;
                // setup 2, a direct mother approach, does not. Without escorts, any positive setup
                // is enough.
                if (requireEscapeCut && mateEscapeCutAfter <= 0)
                {
                    if (blockingEscortsPresent)
                    {
                        bool escortApproachSetup =
                            attackSetupAfter >= 3 ||
                            attackSetupAfter == 1 ||
                            blockingEscortRetreatCut > 0;
                        if (!escortApproachSetup)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        bool approachSetup = attackSetupAfter > 0;
                        if (!approachSetup)
                        {
                            continue;
                        }
                    }
                }

                // A destination with SurvivalTurnLimit goes to the single-turn bucket only when
                // the moving ship lacks that flag. All other destinations go to the multi-turn
                // bucket.
                if (singleTurnLimit && destination.SurvivalTurnLimit)
                {
                    bestSingleTurn.Consider(
                        destination,
                        distanceAfter,
                        mateEscapeCutAfter,
                        attackSetupAfter,
                        blockingEscortRetreatCut,
                        requireEscapeCut,
                        blockingEscortsPresent);
                }
                else
                {
                    bestMultiTurn.Consider(
                        destination,
                        distanceAfter,
                        mateEscapeCutAfter,
                        attackSetupAfter,
                        blockingEscortRetreatCut,
                        requireEscapeCut,
                        blockingEscortsPresent);
                }
            }

            // A multi-turn choice always wins; the single-turn bucket is used only when the
            // multi-turn bucket found nothing.
            mateProgressMove = bestMultiTurn.Destination ?? bestSingleTurn.Destination;
            return mateProgressMove != null;
        }

        /// <summary>
        /// Scores the attack opportunity that exists after a hypothetical move. It returns 3 for an
        /// attackable, worthwhile blocking escort (only when preferBlockingEscortSetup is set), 2
        /// for a positive direct mother approach score, 1 for an attackable, worthwhile ship next
        /// to the mother, and 0 otherwise. The first match returns, so higher scores take
        /// precedence.
        /// </summary>
        private static int ScoreMotherOrEscortAttackSetupAfterMove(
            ILogicSector shipSector,
            ILogicSector destination,
            ILogicSector enemyMother,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            bool preferBlockingEscortSetup = false)
        {
            if (shipSector == null || destination == null || enemyMother == null || gridMap == null)
            {
                return 0;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            // The mover is simulated on a copy of the grid at the destination. All attackability
            // checks below use gridAfterMove and hypotheticalMover, not the live board.
            HeadlessLogicSector hypotheticalMover = SimulationGridBuilder.CreateHypotheticalDefender(shipSector, destination);
            Dictionary<Vector2Int, ILogicSector> gridAfterMove =
                SimulationGridBuilder.BuildGridAfterHypotheticalMove(shipSector, destination, gridMap, hypotheticalMover);
            if (gridAfterMove == null || enemyPositions == null)
            {
                return 0;
            }

            Faction enemyFaction = enemyMother.ShipFaction;

            // Escorts are collected from the live grid but looked up by coordinates in the
            // projected grid. An escort missing from the projection is skipped.
            if (preferBlockingEscortSetup)
            {
                List<ILogicSector> blockingEscorts = CollectBlockingMotherEscorts(
                    enemyMother,
                    gridMap,
                    enemyPositions);
                for (int i = 0; i < blockingEscorts.Count; i++)
                {
                    ILogicSector escort = blockingEscorts[i];
                    if (escort == null ||
                        !gridAfterMove.TryGetValue(escort.AxialCoords, out ILogicSector escortAfter) ||
                        escortAfter == null ||
                        !MotherDefenseEvaluator.IsSectorAttackableFrom(hypotheticalMover, escortAfter, gridAfterMove) ||
                        !AttackScoring.IsAttackWorthwhile(
                            hypotheticalMover,
                            escortAfter,
                            gridAfterMove,
                            0,
                            parameters,
                            enemyPositions))
                    {
                        continue;
                    }

                    return 3;
                }
            }

            // The direct approach is scored against the live grid with a formation bonus of 0. Any
            // positive value counts the same, returning 2.
            int direct = MotherDefenseEvaluator.EvaluateMotherAttackApproachScore(
                shipSector,
                destination,
                gridMap,
                parameters,
                0,
                enemyPositions);
            if (direct > 0)
            {
                return 2;
            }

            // Only non-mother ships of the mother's faction within one hex of it are considered.
            // The first that is attackable from the new hex and worthwhile with bonus 0 yields 1.
            foreach (KeyValuePair<Vector2Int, ILogicSector> kv in enemyPositions)
            {
                ILogicSector enemy = kv.Value;
                if (enemy == null ||
                    enemy.ShipFaction != enemyFaction ||
                    enemy.ShipInSector == ShipType.None ||
                    enemy.ShipInSector == ShipType.Mother)
                {
                    continue;
                }

                if (GridCoordinates.HexDistance(enemy.AxialCoords, enemyMother.AxialCoords) > 1)
                {
                    continue;
                }

                if (!gridAfterMove.TryGetValue(enemy.AxialCoords, out ILogicSector enemyAfter) ||
                    enemyAfter == null ||
                    !MotherDefenseEvaluator.IsSectorAttackableFrom(hypotheticalMover, enemyAfter, gridAfterMove))
                {
                    continue;
                }

                if (!AttackScoring.IsAttackWorthwhile(
                        hypotheticalMover,
                        enemyAfter,
                        gridAfterMove,
                        0,
                        parameters,
                        enemyPositions))
                {
                    continue;
                }

                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Returns true only when the board is not a stalemate now but becomes one after the move.
        /// An existing stalemate therefore never causes a move to be rejected here. If the
        /// projection cannot be built, the method also returns false.
        /// </summary>
        private static bool WouldMoveStalemateLoneEnemyMother(
            ILogicSector shipSector,
            ILogicSector destination,
            ILogicSector enemyMother,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (shipSector == null || destination == null || enemyMother == null || gridMap == null)
            {
                return false;
            }

            Faction enemyFaction = enemyMother.ShipFaction;
            Dictionary<Vector2Int, ILogicSector> beforePositions =
                SimulationGridBuilder.BuildFactionPositions(gridMap, enemyFaction);
            Dictionary<Vector2Int, ILogicSector> beforeCombatPositions =
                SimulationGridBuilder.BuildFactionPositions(gridMap, shipSector.ShipFaction);
            if (EndgameEvaluator.IsStalematePosition(
                    enemyMother,
                    enemyFaction,
                    gridMap,
                    beforePositions,
                    beforeCombatPositions))
            {
                return false;
            }

            if (!TryBuildGridAfterOwnMove(
                    shipSector,
                    destination,
                    gridMap,
                    out var projectedGrid,
                    out var projectedEnemyMother,
                    out var projectedCombatPositions))
            {
                return false;
            }

            Dictionary<Vector2Int, ILogicSector> afterPositions =
                SimulationGridBuilder.BuildFactionPositions(projectedGrid, enemyFaction);

            return EndgameEvaluator.IsStalematePosition(
                projectedEnemyMother,
                enemyFaction,
                projectedGrid,
                afterPositions,
                projectedCombatPositions);
        }

        /// <summary>
        /// Among worthwhile attacks that would put the enemy mother in check, picks the highest
        /// effective value. A mother target is valued at int.MaxValue, so it beats any other
        /// candidate. Ties keep the earlier candidate because the comparison is strict.
        /// </summary>
        private static bool TryFindDeliverCheckAttack(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            out ILogicSector checkAttack)
        {
            checkAttack = null;
            if (shipSector == null || validAttacks == null || gridMap == null || enemyPositions == null)
            {
                return false;
            }

            ILogicSector objectiveMother = MotherDefenseEvaluator.FindEnemyMotherSector(
                shipSector.ShipFaction,
                gridMap);
            if (objectiveMother == null)
            {
                return false;
            }

            int bestValue = int.MinValue;
            for (int i = 0; i < validAttacks.Count; i++)
            {
                ILogicSector candidate = validAttacks[i];
                // Empty sectors are skipped because there is nothing to attack there.
                if (candidate == null || candidate.ShipInSector == ShipType.None)
                {
                    continue;
                }

                if (!AttackScoring.IsAttackWorthwhile(
                        shipSector,
                        candidate,
                        gridMap,
                        formationAttackBonus,
                        parameters,
                        enemyPositions))
                {
                    continue;
                }

                if (!WouldAttackGiveCheckToEnemyMother(
                        shipSector,
                        candidate,
                        objectiveMother,
                        gridMap,
                        parameters,
                        formationAttackBonus))
                {
                    continue;
                }

                int value = ShipLogicAgent.GetEffectiveInternalValue(candidate, gridMap, parameters);
                if (candidate.ShipInSector == ShipType.Mother)
                {
                    value = int.MaxValue;
                }

                if (value > bestValue)
                {
                    bestValue = value;
                    checkAttack = candidate;
                }
            }

            return checkAttack != null;
        }

        /// <summary>
        /// Among check-giving moves that pass the exposure, sterility and oscillation filters,
        /// picks the one that cuts the most mother escapes. Ties are broken by the smaller distance
        /// to the mother. For example, a cut of 1 at distance 3 loses to a cut of 1 at distance 2,
        /// and both lose to a cut of 2 at distance 4.
        /// </summary>
        private static bool TryFindDeliverCheckMove(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            bool rejectSterileChecks,
            MoveOscillationMemory oscillationMemory,
            out ILogicSector checkMove)
        {
            checkMove = null;
            if (shipSector == null || validMoves == null || gridMap == null)
            {
                return false;
            }

            ILogicSector objectiveMother = MotherDefenseEvaluator.FindEnemyMotherSector(
                shipSector.ShipFaction,
                gridMap);
            if (objectiveMother == null)
            {
                return false;
            }

            int bestEscapeCut = int.MinValue;
            int bestDistance = int.MaxValue;

            AllyExposureAfterMoveGuard.BeforeCache exposureBefore =
                AllyExposureAfterMoveGuard.BeforeCache.Create(
                    shipSector.ShipFaction,
                    null,
                    gridMap,
                    enemyPositions,
                    parameters);

            for (int i = 0; i < validMoves.Count; i++)
            {
                ILogicSector destination = validMoves[i];
                if (destination == null || destination.ShipInSector != ShipType.None)
                {
                    continue;
                }

                if (AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                        shipSector,
                        destination,
                        gridMap,
                        enemyPositions,
                        parameters,
                        exposureBefore))
                {
                    continue;
                }

                if (!WouldMoveGiveCheckToEnemyMother(
                        shipSector,
                        destination,
                        objectiveMother,
                        gridMap))
                {
                    continue;
                }

                if (rejectSterileChecks &&
                    IsSterileCheckingMove(shipSector, destination, objectiveMother, gridMap))
                {
                    continue;
                }

                if (IsOscillatingWithoutMotherProgress(
                        shipSector,
                        destination,
                        oscillationMemory,
                        gridMap,
                        objectiveMother))
                {
                    continue;
                }

                int escapeCut = CountEnemyMotherEscapeCutAfterMove(
                    shipSector,
                    destination,
                    objectiveMother,
                    gridMap);
                int distanceAfter = GridCoordinates.HexDistance(
                    destination.AxialCoords,
                    objectiveMother.AxialCoords);
                // Starting from int.MinValue and int.MaxValue, the first surviving destination
                // always fills the slot. Later ones replace it only by a strictly better cut, or
                // an equal cut at a strictly shorter distance.
                if (escapeCut > bestEscapeCut ||
                    (escapeCut == bestEscapeCut && distanceAfter < bestDistance))
                {
                    bestEscapeCut = escapeCut;
                    bestDistance = distanceAfter;
                    checkMove = destination;
                }
            }

            return checkMove != null;
        }

        /// <summary>
        /// A checking move is sterile when it gives check, but not mate, without reducing the
        /// mother's escapes. For example, three escapes before and three after is sterile, while
        /// three before and two after is not. Checkmate, no check, null inputs or a failed
        /// projection all return false.
        /// </summary>
        private static bool IsSterileCheckingMove(
            ILogicSector shipSector,
            ILogicSector destination,
            ILogicSector enemyMother,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            if (shipSector == null || destination == null || enemyMother == null || gridMap == null)
            {
                return false;
            }

            if (!TryBuildGridAfterOwnMove(
                    shipSector,
                    destination,
                    gridMap,
                    out var gridAfter,
                    out var enemyMotherAfter,
                    out var combatPositions))
            {
                return false;
            }

            MotherCheckResult check = MotherCheckRules.Evaluate(
                enemyMother.ShipFaction,
                gridAfter,
                SimulationGridBuilder.BuildFactionPositions(gridAfter, enemyMother.ShipFaction),
                combatPositions);
            if (check.State == MotherCheckState.Checkmate)
            {
                return false;
            }

            // Any state other than Check, including no check at all, is not treated as a sterile
            // check.
            if (check.State != MotherCheckState.Check)
            {
                return false;
            }

            int escapesBefore = CountEnemyMotherEscapes(enemyMother, gridMap);
            // The escape squares reported by the check evaluation are preferred. When that list is
            // null, the escapes are counted directly on the projected grid.
            int escapesAfter = check.MotherEscapeSectors?.Count ??
                               CountEnemyMotherEscapes(
                                   enemyMotherAfter,
                                   gridAfter,
                                   shipSector.ShipFaction);

            return escapesAfter >= escapesBefore;
        }

        /// <summary>
        /// Returns the escape count before the move minus the count after it. A move that opens
        /// escapes yields a negative number, and a failed projection yields 0. For example, 4
        /// escapes before and 2 after gives 2.
        /// </summary>
        private static int CountEnemyMotherEscapeCutAfterMove(
            ILogicSector shipSector,
            ILogicSector destination,
            ILogicSector enemyMother,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            int escapesBefore = CountEnemyMotherEscapes(enemyMother, gridMap);
            if (!TryBuildGridAfterOwnMove(
                    shipSector,
                    destination,
                    gridMap,
                    out var gridAfter,
                    out var enemyMotherAfter,
                    out _))
            {
                return 0;
            }

            int escapesAfter = CountEnemyMotherEscapes(
                enemyMotherAfter,
                gridAfter,
                shipSector.ShipFaction);
            return escapesBefore - escapesAfter;
        }

        /// <summary>
        /// Finds the enemy mother relative to ownFaction on the given grid and returns
        /// CountEnemyMotherEscapes for it. The mother lookup result is passed straight through
        /// without a null check.
        /// </summary>
        public static int CountLegalEnemyMotherEscapes(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction ownFaction)
        {
            ILogicSector enemyMother = MotherDefenseEvaluator.FindEnemyMotherSector(ownFaction, gridMap);
            return CountEnemyMotherEscapes(enemyMother, gridMap);
        }
    }
}
