/*
 * Picks one hard-coded rule decision for a single ship's turn by walking a fixed priority ladder
 * of checks. It returns at the first check that yields an attack, a move or a bare rule tag, and
 * otherwise hands back the statistical decision. Each check calls a helper from this partial class
 * with the same board views: grid map, enemy positions, legal moves and attacks, and parameters.
 * Earlier rungs shadow later ones, so reordering them changes behaviour. A few values are computed
 * once and shared down the ladder (the phase context, the own-piece threat flag, the best free
 * capture and the highest undefended hanging ally value), and every rung books its cost under its
 * rule's tag in the timing collector.
 */
using System.Collections.Generic;
using TelreVia.Ship.Logic.Policy;
using TelreVia.Ship.Logic.Lookahead;
using TelreVia.Logic;
using UnityEngine;

namespace TelreVia.Ship.Logic.Policy
{
    public static partial class AgentHardRules
    {
        /// <summary>
        /// Returns the decision of the first rung that matches; attack results go into the second
        /// constructor argument and move results into the third. The optional mate detect results
        /// take precedence over the plain bool mate flags, which only matter when the matching
        /// detect result has level None. A caller that already holds a phase context can pass it
        /// in; when it is null, one is built from the grid.
        /// </summary>
        public static AgentHardRuleDecision Resolve(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            bool isMotherCheckDefense,
            bool isMotherCheckCounterattack,
            bool isSurvivalCritical,
            bool canDefendOwnMother,
            bool opponentMateLineThreat = false,
            bool ownMateLineOpportunity = false,
            bool dangerousImminentOpponentCheck = false,
            MainOpponentThreat mainOpponentThreat = default,
            MotherDefenseLines motherDefenseLines = default,
            ILogicSector imminentCheckingEnemy = null,
            MoveOscillationMemory oscillationMemory = null,
            bool nonDroneKilledByEnemyAttack = false,
            bool enemyDroneNearPromotion = false,
            ILogicSector priorityEnemyPromoTargetDrone = null,
            HardRuleResolveTimings resolveTimings = null,
            ResolvePhaseContext? phaseContext = null,
            MateDetectResult opponentMateDetect = default,
            MateDetectResult ownMateDetect = default,
            EscortDetectResult escortDetect = default)
        {
            // Without the ship or the board no rule can be evaluated, so the caller gets the
            // statistical decision.
            if (shipSector == null || gridMap == null)
                return AgentHardRuleDecision.Statistical();

            // A null parameter set is replaced, so every helper below can use parameters directly.
            if (parameters == null)
                parameters = ShipLogicAgentParameters.Default;

            // The bool flags act as a fallback: a flag that is set while its detect result reports
            // level None is upgraded to a forced result built with 1000, so callers that pass only
            // the flags still reach the mate rungs. A detect result that already has a level keeps
            // it, and the flag is then ignored.
            if (ownMateDetect.Level == MateDetectLevel.None && ownMateLineOpportunity)
                ownMateDetect = MateDetectResult.Forced(1000);
            if (opponentMateDetect.Level == MateDetectLevel.None && opponentMateLineThreat)
                opponentMateDetect = MateDetectResult.Forced(1000);

            // ownMateForced gates only the forced-mate rung further down, while the two progress
            // flags open the own-mate and opponent-mate rungs near the top.
            bool ownMateForced = ownMateDetect.IsForced;
            bool ownMateProgress = ownMateDetect.HasProgress;
            bool opponentMateProgress = opponentMateDetect.HasProgress;
            // Setup work, including the hazard filter and the phase context, is timed apart from
            // any rule.
            long setupSw = HardRuleResolveTimings.Start(resolveTimings);
            // For a drone with at least one move, the move list is replaced by the filter's result
            // before any rule runs, so every later rung, including the mate and escape searches,
            // sees the filtered list. A null or empty list is left as it is.
            if (shipSector.ShipInSector == ShipType.Drone && HasAny(validMoves))
                validMoves = HazardDestinationGuard.FilterUnlessOnlyLegal(shipSector, validMoves, parameters);

            // A supplied context is used as is; otherwise it is computed from the grid, the ship's
            // faction and the flag for a non-drone lost to an enemy attack.
            var preCtx = phaseContext ?? ResolvePhaseContext.Compute(gridMap, shipSector.ShipFaction, nonDroneKilledByEnemyAttack);
            bool endgameMotherConvert = preCtx.EndgameMotherConvert;
            bool assemblingMotherConvert = preCtx.AssemblingMotherConvert;
            bool enemyMotherAlive = preCtx.EnemyMotherAlive;
            bool inOpeningPhase = preCtx.InOpeningPhase;
            // The lone-hunter role exists only in the endgame conversion phase. It switches
            // several mate rungs to the ConvertLoneEnemyMother tag and adds the stringi skip and
            // immediate-capture checks.
            bool isLoneMotherHunter = endgameMotherConvert && IsLoneMotherConversionHunter(shipSector.ShipInSector);
            HardRuleResolveTimings.AccSetup(resolveTimings, setupSw);

            long sw;
            // An own mother in check overrides everything else. The decision carries no target;
            // its fourth flag is set only for a counterattack when at least one attack is legal.
            // The sixth flag is set here, as it is for the survival escape and the
            // unfavorable-exchange avoidance.
            if (isMotherCheckDefense || isMotherCheckCounterattack)
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                var motherDecision = new AgentHardRuleDecision(
                    AgentHardRule.ResolveOwnMotherCheck,
                    null,
                    null,
                    isMotherCheckCounterattack && HasAny(validAttacks),
                    false,
                    true);
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.ResolveOwnMotherCheck, sw);
                return motherDecision;
            }

            sw = HardRuleResolveTimings.Start(resolveTimings);
            // A certain kill of the enemy mother beats every other rung, including both mate
            // lines.
            if (TryFindCertainMotherKill(shipSector, validAttacks, gridMap, formationAttackBonus, out var certainMotherKill))
            {
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.CertainEnemyMotherKill, sw);
                return new AgentHardRuleDecision(
                    AgentHardRule.CertainEnemyMotherKill,
                    certainMotherKill,
                    null,
                    true,
                    false);
            }
            // A failed search is still booked under this rule, so misses count toward its cost.
            HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.CertainEnemyMotherKill, sw);

            // The escort rung runs only when escort detection is forced and the endgame conversion
            // phase is active. Only the capture from the first step becomes the decision, placed
            // in the attack slot.
            if (escortDetect.IsForced && endgameMotherConvert)
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                if (TryApplyEscortDetectFirstStep(escortDetect, shipSector, validMoves, validAttacks, out var escortAttack, out var escortMove))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.ForceBlockingEscortCapture, sw);
                    return new AgentHardRuleDecision(AgentHardRule.ForceBlockingEscortCapture, escortAttack, null, true, false);
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.ForceBlockingEscortCapture, sw);
            }

            // Own mate progress tries the detect result's first step, then a mate-progress attack,
            // then a mate-progress move. For a lone hunter, the skip check can veto the stringi
            // move and both fallbacks, so this block may fall through without a decision.
            if (ownMateProgress)
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                // This is computed only for a lone hunter; for any other ship it stays false and
                // vetoes nothing below.
                bool skipMateStringi = isLoneMotherHunter
                    && ShouldSkipBomberStringiDueToHangingYield(shipSector, validMoves, validAttacks, gridMap, enemyPositions, parameters, formationAttackBonus);
                // A successful first step yields searchMove, which goes into the attack slot of
                // the decision, and/or searchStringiMove, which goes into the move slot.
                if (TryApplyMateDetectFirstStep(ownMateDetect, shipSector, validMoves, validAttacks, out var searchMove, out var searchStringiMove))
                {
                    var tag = isLoneMotherHunter ? AgentHardRule.ConvertLoneEnemyMother : AgentHardRule.PursueOwnMateLine;
                    bool allowSearchStringiMove = true;
                    // A lone hunter drops the stringi move when the skip check says so, or when
                    // the stringi destination could be captured at once. The direct searchMove is
                    // dropped with it, because both are returned only while allowSearchStringiMove
                    // holds.
                    if (tag == AgentHardRule.ConvertLoneEnemyMother && skipMateStringi)
                        allowSearchStringiMove = false;
                    else if (tag == AgentHardRule.ConvertLoneEnemyMother && searchStringiMove != null
                        && IsStringiMoveImmediatelyCapturable(shipSector, searchStringiMove, gridMap, enemyPositions, parameters))
                    {
                        allowSearchStringiMove = false;
                    }

                    // When the first step offers only a stringi move whose SurvivalTurnLimit is
                    // set while the ship's own is clear, a lone hunter looks for another
                    // mate-progress move and swaps it in only if that move has SurvivalTurnLimit
                    // clear. Example: the search stringi move is limited, the ship is not, and the
                    // alternate is not, so the alternate is used. If the alternate is also
                    // limited, the original stays.
                    if (allowSearchStringiMove
                        && tag == AgentHardRule.ConvertLoneEnemyMother
                        && searchMove == null
                        && searchStringiMove != null
                        && searchStringiMove.SurvivalTurnLimit
                        && !shipSector.SurvivalTurnLimit
                        && TryFindOwnMateProgressMove(
                            shipSector, validMoves, gridMap, enemyPositions, parameters,
                            false,
                            oscillationMemory,
                            out var alternateStringiMove,
                            requireEscapeCut: ShouldRequireEscapeCutForStringi(shipSector, gridMap, true),
                            rejectImmediateCapture: IsPrimaryMateExecutor(shipSector.ShipInSector))
                        && alternateStringiMove != null
                        && !alternateStringiMove.SurvivalTurnLimit)
                    {
                        searchStringiMove = alternateStringiMove;
                    }

                    // searchMove wins over the stringi move when both are set.
                    if (allowSearchStringiMove)
                    {
                        HardRuleResolveTimings.Acc(resolveTimings, tag, sw);
                        if (searchMove != null)
                            return new AgentHardRuleDecision(tag, searchMove, null, true, false);
                        return new AgentHardRuleDecision(tag, null, searchStringiMove, false, true);
                    }
                }
                // When the first step gives nothing usable, a mate-progress attack is tried before
                // a move; the lone hunter's skip check blocks both.
                if (!skipMateStringi
                    && TryFindOwnMateProgressAttack(shipSector, validAttacks, gridMap, enemyPositions, parameters, formationAttackBonus, out var mateProgressAttack))
                {
                    var attackTag = isLoneMotherHunter ? AgentHardRule.ConvertLoneEnemyMother : AgentHardRule.PursueOwnMateLine;
                    HardRuleResolveTimings.Acc(resolveTimings, attackTag, sw);
                    return new AgentHardRuleDecision(
                        attackTag,
                        mateProgressAttack,
                        null,
                        true,
                        false);
                }
                // Only a lone hunter that is also a primary mate executor asks the move search to
                // reject destinations open to immediate capture.
                bool useCuttingStringiAttack = isLoneMotherHunter
                    && IsPrimaryMateExecutor(shipSector.ShipInSector);
                if (!skipMateStringi
                    && TryFindOwnMateProgressMove(
                    shipSector,
                    validMoves,
                    gridMap,
                    enemyPositions,
                    parameters,
                    true,
                    oscillationMemory,
                    out var mateProgressMove,
                    requireEscapeCut: false,
                    rejectImmediateCapture: useCuttingStringiAttack))
                {
                    // A lone hunter's move keeps the lone-conversion tag only if
                    // MayForceStringiMove allows it; otherwise the same move is tagged as plain
                    // mate pursuit.
                    var tag = isLoneMotherHunter && MayForceStringiMove(shipSector)
                        ? AgentHardRule.ConvertLoneEnemyMother
                        : AgentHardRule.PursueOwnMateLine;
                    HardRuleResolveTimings.Acc(resolveTimings, tag, sw);
                    return new AgentHardRuleDecision(
                        tag,
                        null,
                        mateProgressMove,
                        false,
                        true);
                }
                // When nothing is found, the time is booked under PursueOwnMateLine, even for a
                // lone hunter.
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.PursueOwnMateLine, sw);
            }

            // While the enemy mother lives, a drone that is not itself under capture threat
            // advances toward promotion ahead of opponent mate defence. The exception is when the
            // opponent has mate progress and an anti-mate attack exists; that attack is then taken
            // by the opponent rung below.
            if (enemyMotherAlive && shipSector.ShipInSector == ShipType.Drone)
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                if (!IsOwnPieceUnderCaptureThreat(shipSector, gridMap, enemyPositions, parameters))
                {
                    if (TryFindSafeDroneAdvanceMove(
                        shipSector,
                        validMoves,
                        gridMap,
                        enemyPositions,
                        parameters,
                        null,
                        out var droneApproach,
                        allowGeometricWithoutChannelGate: false) &&
                        !(opponentMateProgress && TryFindAntiMateAttack(
                            shipSector, validAttacks, gridMap, enemyPositions, parameters, formationAttackBonus, out _)))
                    {
                        HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DronePromotionApproach, sw);
                        return new AgentHardRuleDecision(
                            AgentHardRule.DronePromotionApproach,
                            null,
                            droneApproach,
                            false,
                            true);
                    }
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DronePromotionApproach, sw);
            }

            // Opponent mate defence tries the detect result's first step, then an anti-mate
            // attack, then an anti-mate move.
            if (opponentMateProgress)
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                // The slot layout matches the own-mate first step: blockMove goes in as an attack
                // and blockStringiMove as a move.
                if (TryApplyMateDetectFirstStep(opponentMateDetect, shipSector, validMoves, validAttacks, out var blockMove, out var blockStringiMove))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.PreventOpponentMateLine, sw);
                    if (blockMove != null)
                        return new AgentHardRuleDecision(AgentHardRule.PreventOpponentMateLine, blockMove, null, true, false);
                    return new AgentHardRuleDecision(AgentHardRule.PreventOpponentMateLine, null, blockStringiMove, false, true);
                }
                if (TryFindAntiMateAttack(
                    shipSector,
                    validAttacks,
                    gridMap,
                    enemyPositions,
                    parameters,
                    formationAttackBonus,
                    out var antiMateAttack))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.PreventOpponentMateLine, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.PreventOpponentMateLine,
                        antiMateAttack,
                        null,
                        true,
                        false);
                }
                // The anti-mate move is skipped for a drone that still has a safe promotion
                // advance while the enemy mother lives; such a drone falls through toward the
                // later advance rungs.
                if (!enemyMotherAlive
                    || shipSector.ShipInSector != ShipType.Drone
                    || !TryFindSafeDroneAdvanceMove(
                        shipSector,
                        validMoves,
                        gridMap,
                        enemyPositions,
                        parameters,
                        null,
                        out _,
                        allowGeometricWithoutChannelGate: false))
                {
                    if (TryFindAntiMateMove(
                        shipSector,
                        validMoves,
                        gridMap,
                        enemyPositions,
                        parameters,
                        out var antiMateMove))
                    {
                        HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.PreventOpponentMateLine, sw);
                        return new AgentHardRuleDecision(
                            AgentHardRule.PreventOpponentMateLine,
                            null,
                            antiMateMove,
                            false,
                            true);
                    }
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.PreventOpponentMateLine, sw);
            }

            // Forced own mate, or lone-hunter duty, acts after opponent defence and only outside
            // the assembling phase. Because isLoneMotherHunter needs the endgame phase, this rung
            // also serves lone hunters whose detection showed no progress above.
            if (!assemblingMotherConvert && (ownMateForced || isLoneMotherHunter))
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                bool forcedSkipMateStringi = isLoneMotherHunter
                    && ShouldSkipBomberStringiDueToHangingYield(shipSector, validMoves, validAttacks, gridMap, enemyPositions, parameters, formationAttackBonus);
                if (!forcedSkipMateStringi
                    && TryFindOwnMateProgressAttack(shipSector, validAttacks, gridMap, enemyPositions, parameters, formationAttackBonus, out var forcedMateAttack))
                {
                    var forcedAttackTag = isLoneMotherHunter ? AgentHardRule.ConvertLoneEnemyMother : AgentHardRule.PursueOwnMateLine;
                    HardRuleResolveTimings.Acc(resolveTimings, forcedAttackTag, sw);
                    return new AgentHardRuleDecision(
                        forcedAttackTag,
                        forcedMateAttack,
                        null,
                        true,
                        false);
                }
                // A lone hunter may move only when MayForceStringiMove allows it; other ships may
                // always move. The positional flag passed to the move search is true for
                // non-hunters and false for lone hunters, and the escape-cut and capture-rejection
                // requirements are derived for each ship.
                bool mayMoveForcedStringi = !isLoneMotherHunter || MayForceStringiMove(shipSector);
                bool forcedMoveFlag = !isLoneMotherHunter;
                bool forcedRequireEscapeCut = ShouldRequireEscapeCutForStringi(shipSector, gridMap, isLoneMotherHunter);
                bool forcedPrimaryExecutor = isLoneMotherHunter && IsPrimaryMateExecutor(shipSector.ShipInSector);
                if (!forcedSkipMateStringi && mayMoveForcedStringi
                    && TryFindOwnMateProgressMove(
                    shipSector,
                    validMoves,
                    gridMap,
                    enemyPositions,
                    parameters,
                    forcedMoveFlag,
                    oscillationMemory,
                    out var forcedMateMove,
                    requireEscapeCut: forcedRequireEscapeCut,
                    rejectImmediateCapture: forcedPrimaryExecutor))
                {
                    var forcedMoveTag = isLoneMotherHunter ? AgentHardRule.ConvertLoneEnemyMother : AgentHardRule.PursueOwnMateLine;
                    HardRuleResolveTimings.Acc(resolveTimings, forcedMoveTag, sw);
                    return new AgentHardRuleDecision(
                        forcedMoveTag,
                        null,
                        forcedMateMove,
                        false,
                        true);
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.PursueOwnMateLine, sw);
            }

            // Mother defence runs when precomputed defence lines exist or the caller says the
            // mother can be defended. The helper builds the whole decision, so that decision's own
            // Rule is used for timing.
            if (motherDefenseLines.HasLines || canDefendOwnMother)
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                if (TryResolveDefendOwnMother(
                    shipSector,
                    validMoves,
                    validAttacks,
                    gridMap,
                    enemyPositions,
                    parameters,
                    formationAttackBonus,
                    canDefendOwnMother,
                    motherDefenseLines,
                    out var defendMotherDecision))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, defendMotherDecision.Rule, sw);
                    return defendMotherDecision;
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DefendOwnMother, sw);
            }

            // Neutralizing an enemy drone's promotion follows the same pattern, passing the
            // optional priority drone through to the helper.
            if (enemyDroneNearPromotion)
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                if (TryResolveNeutralizeEnemyDronePromotion(
                    shipSector,
                    validMoves,
                    validAttacks,
                    gridMap,
                    enemyPositions,
                    parameters,
                    formationAttackBonus,
                    priorityEnemyPromoTargetDrone,
                    out var neutralizePromotionDecision))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, neutralizePromotionDecision.Rule, sw);
                    return neutralizePromotionDecision;
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.NeutralizeEnemyDronePromotion, sw);
            }

            // A survival-critical ship with any legal move always returns here. The search's
            // boolean result is ignored, so the decision is returned with whatever the out move
            // holds. With no legal moves, the rung is skipped.
            if (isSurvivalCritical && HasAny(validMoves))
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                TryFindBestSurvivalEscapeMove(shipSector, validMoves, gridMap, enemyPositions, parameters, oscillationMemory, out var survivalEscapeMove);
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.SurvivalCriticalEscape, sw);
                return new AgentHardRuleDecision(
                    AgentHardRule.SurvivalCriticalEscape,
                    null,
                    survivalEscapeMove,
                    false,
                    true,
                    true);
            }

            // Threat status and the best free capture are evaluated once here and reused by most
            // rungs below; the threat check is timed under SaveOwnHangingPiece and the capture
            // under FreeEnemyCapture.
            sw = HardRuleResolveTimings.Start(resolveTimings);
            bool ownPieceThreatened = IsOwnPieceUnderCaptureThreat(shipSector, gridMap, enemyPositions, parameters);
            HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.SaveOwnHangingPiece, sw);
            sw = HardRuleResolveTimings.Start(resolveTimings);
            bool hasFreeCapture = TryFindBestFreeCapture(
                shipSector,
                validAttacks,
                gridMap,
                enemyPositions,
                parameters,
                formationAttackBonus,
                out var freeCaptureTarget);
            HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.FreeEnemyCapture, sw);

            // A threatened ship first prefers a capture judged to beat its own value, before any
            // escape is tried.
            if (ownPieceThreatened
                && TryFindCaptureBeatingOwnValue(shipSector, validAttacks, gridMap, parameters, formationAttackBonus, out var bestOwnHangingMoveProfitCapture))
            {
                // Timing is started and booked at once, so this return adds no cost beyond the
                // searches already timed above.
                sw = HardRuleResolveTimings.Start(resolveTimings);
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.FreeEnemyCapture, sw);
                return new AgentHardRuleDecision(
                    AgentHardRule.FreeEnemyCapture,
                    bestOwnHangingMoveProfitCapture,
                    null,
                    true,
                    false);
            }

            // Next, the free capture is taken when its target's effective value is at least the
            // ship's own. Example: target 4 and own 4 gives a capture; target 3 and own 5 falls
            // through to the rescue steps.
            if (ownPieceThreatened && hasFreeCapture
                && ShipLogicAgent.GetEffectiveInternalValue(freeCaptureTarget, gridMap, parameters)
                >= ShipLogicAgent.GetEffectiveInternalValue(shipSector, gridMap, parameters))
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.FreeEnemyCapture, sw);
                return new AgentHardRuleDecision(
                    AgentHardRule.FreeEnemyCapture,
                    freeCaptureTarget,
                    null,
                    true,
                    false);
            }

            // The rescue ladder for a threatened piece runs in this order: capture the threatener,
            // promote at once, advance a drone to a square that also counts as a safe escape, take
            // the best safe escape, then take the fallback escape.
            if (ownPieceThreatened)
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                if (TryFindCaptureOfThreateningEnemy(shipSector, validAttacks, gridMap, enemyPositions, parameters, formationAttackBonus, out var threatenedValueCapture))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.SaveOwnHangingPiece, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.SaveOwnHangingPiece,
                        threatenedValueCapture,
                        null,
                        true,
                        false);
                }
                // A drone that can promote right away on a safe square does so rather than only
                // fleeing.
                if (TryFindImmediateSafeDronePromotionMove(shipSector, validMoves, gridMap, enemyPositions, parameters, out var hangingPromoMove))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DronePromotionApproach, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.DronePromotionApproach,
                        null,
                        hangingPromoMove,
                        false,
                        true);
                }
                if (enemyMotherAlive)
                {
                    if (TryFindSafeDroneAdvanceMove(
                        shipSector,
                        validMoves,
                        gridMap,
                        enemyPositions,
                        parameters,
                        null,
                        out var hangingDroneAdvance,
                        allowGeometricWithoutChannelGate: false))
                    {
                        // The advance is accepted only if its destination also passes the
                        // hanging-escape safety check; otherwise the plain escape searches follow.
                        if (IsSafeHangingEscapeDestination(shipSector, hangingDroneAdvance, gridMap, enemyPositions, parameters, null))
                        {
                            HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DronePromotionApproach, sw);
                            return new AgentHardRuleDecision(
                                AgentHardRule.DronePromotionApproach,
                                null,
                                hangingDroneAdvance,
                                false,
                                true);
                        }
                    }
                }
                if (TryFindBestSafeHangingEscape(shipSector, validMoves, gridMap, enemyPositions, parameters, out var hangingEscapeMove))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.SaveOwnHangingPiece, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.SaveOwnHangingPiece,
                        null,
                        hangingEscapeMove,
                        false,
                        true);
                }
                // The fallback is tried only after no safe escape was found.
                if (TryPickHangingEscapeFallbackMove(shipSector, validMoves, gridMap, enemyPositions, parameters, out var hangingFallbackMove))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.SaveOwnHangingPiece, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.SaveOwnHangingPiece,
                        null,
                        hangingFallbackMove,
                        false,
                        true);
                }
                // If every escape search fails but moves exist, the decision names the rule with
                // no target, leaving the choice of move to the caller. With no legal moves, the
                // block falls through with ownPieceThreatened still true, which disables every
                // later rung guarded by !ownPieceThreatened.
                if (HasAny(validMoves))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.SaveOwnHangingPiece, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.SaveOwnHangingPiece,
                        null,
                        null,
                        false,
                        true);
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.SaveOwnHangingPiece, sw);
            }

            // While assembling, a free capture whose target guards its own mother, as judged by
            // AttackRules.IsGuardingOwnMother, is taken as escort attrition.
            if (assemblingMotherConvert && !ownPieceThreatened && hasFreeCapture)
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                if (TelreVia.Logic.AttackRules.IsGuardingOwnMother(freeCaptureTarget, gridMap))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.AttritionEnemyMotherEscort, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.AttritionEnemyMotherEscort,
                        freeCaptureTarget,
                        null,
                        true,
                        false);
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.AttritionEnemyMotherEscort, sw);
            }

            sw = HardRuleResolveTimings.Start(resolveTimings);
            // This is the highest base value among undefended, protectable hanging allies. A value
            // of 0 or less means there are none, and in the assembling phase that sets
            // allowMotherEscortCaptureWhileAssemblingUndefended.
            int undefendedHangingAlly = MaxUndefendedProtectableHangingBaseInternalValue(shipSector, gridMap, enemyPositions, parameters);
            HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DefendUndefendedHangingAlly, sw);
            bool allowMotherEscortCaptureWhileAssemblingUndefended = assemblingMotherConvert && undefendedHangingAlly <= 0;

            // The free capture is taken only if its target's base value is at least that ally
            // value, so a capture worth 3 is passed over while an ally worth 5 hangs. In the
            // assembling phase with no such ally, the capture is deferred to the free-capture rung
            // near the end.
            if (hasFreeCapture && GetBaseInternalValue(freeCaptureTarget) >= undefendedHangingAlly
                && !allowMotherEscortCaptureWhileAssemblingUndefended)
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.FreeEnemyCapture, sw);
                return new AgentHardRuleDecision(
                    AgentHardRule.FreeEnemyCapture,
                    freeCaptureTarget,
                    null,
                    true,
                    false);
            }

            // An unthreatened ship may instead move to defend an undefended hanging ally.
            if (!ownPieceThreatened)
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                if (TryFindDefendUndefendedHangingMove(shipSector, validMoves, gridMap, enemyPositions, parameters, out var hangingDefendMove))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DefendUndefendedHangingAlly, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.DefendUndefendedHangingAlly,
                        null,
                        hangingDefendMove,
                        false,
                        true);
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DefendUndefendedHangingAlly, sw);
            }

            // While the enemy mother lives, drone promotion first tries the approach search with
            // the argument 6. Then, unless the hunter has mother pressure, it tries a safe advance
            // with the geometric gate allowed and GeometricWithoutChannelMaxDistance as the limit.
            if (enemyMotherAlive && !ownPieceThreatened)
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                if (TryFindDronePromotionApproachMove(
                    shipSector,
                    validMoves,
                    gridMap,
                    enemyPositions,
                    parameters,
                    6,
                    out var closeDroneApproach))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DronePromotionApproach, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.DronePromotionApproach,
                        null,
                        closeDroneApproach,
                        false,
                        true);
                }
                if (!preCtx.HunterHasMotherPressure
                    && TryFindSafeDroneAdvanceMove(
                    shipSector,
                    validMoves,
                    gridMap,
                    enemyPositions,
                    parameters,
                    GeometricWithoutChannelMaxDistance,
                    out var safeForwardDrone,
                    allowGeometricWithoutChannelGate: true))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DronePromotionApproach, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.DronePromotionApproach,
                        null,
                        safeForwardDrone,
                        false,
                        true);
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DronePromotionApproach, sw);
            }

            // An imminent opponent check is countered by an attack first, then a move; both
            // searches get the caller's checking enemy, which may be null.
            if (dangerousImminentOpponentCheck)
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                if (TryFindPreventImminentCheckAttack(
                    shipSector,
                    validAttacks,
                    gridMap,
                    enemyPositions,
                    imminentCheckingEnemy,
                    out var preventCheckAttack))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.PreventImminentOpponentCheck, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.PreventImminentOpponentCheck,
                        preventCheckAttack,
                        null,
                        true,
                        false);
                }
                if (TryFindPreventImminentCheckMove(
                    shipSector,
                    validMoves,
                    gridMap,
                    enemyPositions,
                    parameters,
                    imminentCheckingEnemy,
                    out var preventCheckMove))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.PreventImminentOpponentCheck, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.PreventImminentOpponentCheck,
                        null,
                        preventCheckMove,
                        false,
                        true);
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.PreventImminentOpponentCheck, sw);
            }

            // A valid main opponent threat is answered by the neutralizing search, which reports
            // an attack or a move.
            if (mainOpponentThreat.IsValid)
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                if (TryFindNeutralizingAction(
                    shipSector,
                    validMoves,
                    validAttacks,
                    gridMap,
                    enemyPositions,
                    parameters,
                    formationAttackBonus,
                    mainOpponentThreat,
                    out var neutralizeAttack,
                    out var neutralizeMove))
                {
                    // The attack is preferred; otherwise the move set by the same successful
                    // search is returned.
                    if (neutralizeAttack != null)
                    {
                        HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.NeutralizeMainOpponentThreat, sw);
                        return new AgentHardRuleDecision(
                            AgentHardRule.NeutralizeMainOpponentThreat,
                            neutralizeAttack,
                            null,
                            true,
                            false);
                    }
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.NeutralizeMainOpponentThreat, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.NeutralizeMainOpponentThreat,
                        null,
                        neutralizeMove,
                        false,
                        true);
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.NeutralizeMainOpponentThreat, sw);
            }
            // While assembling and unthreatened, a mate-progress attack is reported as escort
            // attrition rather than mate pursuit.
            if (assemblingMotherConvert && !ownPieceThreatened)
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                if (TryFindOwnMateProgressAttack(
                    shipSector,
                    validAttacks,
                    gridMap,
                    enemyPositions,
                    parameters,
                    formationAttackBonus,
                    out var mateAttritionCapture))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.AttritionEnemyMotherEscort, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.AttritionEnemyMotherEscort,
                        mateAttritionCapture,
                        null,
                        true,
                        false);
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.AttritionEnemyMotherEscort, sw);
            }

            if (!ownPieceThreatened)
            {
                // Faction positions for the exposing check are rebuilt from the grid, and only
                // when the ship is unthreatened.
                var factionOnlyEnemies = SimulationGridBuilder.BuildFactionPositions(gridMap, shipSector.ShipFaction);
                sw = HardRuleResolveTimings.Start(resolveTimings);
                // Targets of internal value 3 or more; the pick must still meet the same
                // hanging-ally threshold as the plain free capture.
                if (TryFindBestFreeCaptureOrExposing(
                        shipSector,
                        validAttacks,
                        gridMap,
                        enemyPositions,
                        factionOnlyEnemies,
                        parameters,
                        formationAttackBonus,
                        minInternalValue: 3,
                        out var freeCaptureOrExpose)
                    && GetBaseInternalValue(freeCaptureOrExpose) >= undefendedHangingAlly)
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.FreeEnemyCapture, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.FreeEnemyCapture,
                        freeCaptureOrExpose,
                        null,
                        true,
                        false);
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.FreeEnemyCapture, sw);
            }

            // This tests the ship type with IsLoneMotherConversionHunter directly, not
            // isLoneMotherHunter, which needs the endgame. So an assembling hunter type that is
            // past the opening, unthreatened and backed by fleet development moves toward attack
            // range.
            if (assemblingMotherConvert && !inOpeningPhase && !ownPieceThreatened
                && IsLoneMotherConversionHunter(shipSector.ShipInSector)
                && HasAssemblingFleetDevelopment(gridMap, shipSector.ShipFaction))
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                if (TryFindAssemblingApproachToAttackRange(
                    shipSector,
                    validMoves,
                    gridMap,
                    enemyPositions,
                    parameters,
                    formationAttackBonus,
                    out var assemblingApproach))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.AssemblingApproachMove, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.AssemblingApproachMove,
                        null,
                        assemblingApproach,
                        false,
                        true);
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.AssemblingApproachMove, sw);
            }
            // This is the deferred free capture. It is taken unless the assembling no-hanging-ally
            // case holds and the target is a drone that is not guarding its mother; such a drone
            // target is left to the rungs below.
            if (hasFreeCapture)
            {
                if (!allowMotherEscortCaptureWhileAssemblingUndefended
                    || freeCaptureTarget == null
                    || freeCaptureTarget.ShipInSector != ShipType.Drone
                    || TelreVia.Logic.AttackRules.IsGuardingOwnMother(freeCaptureTarget, gridMap))
                {
                    sw = HardRuleResolveTimings.Start(resolveTimings);
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.FreeEnemyCapture, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.FreeEnemyCapture,
                        freeCaptureTarget,
                        null,
                        true,
                        false);
                }
            }

            // Outside the opening and both conversion phases, checks on the enemy mother are
            // delivered by attack first, then by move with the flag false; the endgame rung
            // repeats this with the flag true.
            if (!assemblingMotherConvert && !endgameMotherConvert && !inOpeningPhase)
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                if (TryFindDeliverCheckAttack(
                    shipSector,
                    validAttacks,
                    gridMap,
                    enemyPositions,
                    parameters,
                    formationAttackBonus,
                    out var directCheckAttack))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DeliverEnemyMotherCheck, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.DeliverEnemyMotherCheck,
                        directCheckAttack,
                        null,
                        true,
                        false);
                }
                if (TryFindDeliverCheckMove(
                    shipSector,
                    validMoves,
                    gridMap,
                    enemyPositions,
                    parameters,
                    false,
                    oscillationMemory,
                    out var checkMove))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DeliverEnemyMotherCheck, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.DeliverEnemyMotherCheck,
                        null,
                        checkMove,
                        false,
                        true);
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DeliverEnemyMotherCheck, sw);
            }

            // A favorable exchange is taken whenever one exists, once no capture or check above
            // has applied.
            sw = HardRuleResolveTimings.Start(resolveTimings);
            if (TryFindBestFavorableExchange(shipSector, validAttacks, gridMap, enemyPositions, parameters, formationAttackBonus, out var favorableExchangeAttack))
            {
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.TakeFavorableExchange, sw);
                return new AgentHardRuleDecision(AgentHardRule.TakeFavorableExchange, favorableExchangeAttack, null, true, false);
            }
            HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.TakeFavorableExchange, sw);

            // If every available attack is an unfavorable exchange and a move exists, the decision
            // carries no target and sets the sixth flag. In the endgame, this rung is skipped when
            // an adjacent enemy mother escort can be attacked.
            if (HasAny(validMoves)
                && !(endgameMotherConvert && HasAdjacentEnemyMotherEscortAttack(shipSector, validAttacks, gridMap)))
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                if (HasOnlyUnfavorableExchangeAttacks(
                    shipSector,
                    validAttacks,
                    gridMap,
                    enemyPositions,
                    parameters,
                    formationAttackBonus))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.AvoidUnfavorableExchange, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.AvoidUnfavorableExchange,
                        null,
                        null,
                        false,
                        true,
                        true);
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.AvoidUnfavorableExchange, sw);
            }

            // For the fallback promotion approach, the argument is 6 while the enemy mother lives
            // and null otherwise.
            sw = HardRuleResolveTimings.Start(resolveTimings);
            if (TryFindDronePromotionApproachMove(
                shipSector,
                validMoves,
                gridMap,
                enemyPositions,
                parameters,
                enemyMotherAlive ? 6 : null,
                out var promoMove))
            {
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DronePromotionApproach, sw);
                return new AgentHardRuleDecision(
                    AgentHardRule.DronePromotionApproach,
                    null,
                    promoMove,
                    false,
                    true);
            }
            HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DronePromotionApproach, sw);

            // This endgame rung tests the ship type, so it runs whatever the earlier mate
            // detection found. It tries an attack first, then a stringi move gated by the skip
            // check and MayForceStringiMove, with capture rejection for a primary executor.
            if (endgameMotherConvert && IsLoneMotherConversionHunter(shipSector.ShipInSector))
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                bool loneSkipMateStringi =
                    ShouldSkipBomberStringiDueToHangingYield(shipSector, validMoves, validAttacks, gridMap, enemyPositions, parameters, formationAttackBonus);
                if (!loneSkipMateStringi && TryFindOwnMateProgressAttack(shipSector, validAttacks, gridMap, enemyPositions, parameters, formationAttackBonus, out var loneMateCapture))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.ConvertLoneEnemyMother, sw);
                    return new AgentHardRuleDecision(AgentHardRule.ConvertLoneEnemyMother, loneMateCapture, null, true, false);
                }
                bool loneMoveCut = IsPrimaryMateExecutor(shipSector.ShipInSector);
                if (!loneSkipMateStringi && MayForceStringiMove(shipSector) && TryFindOwnMateProgressMove(
                    shipSector,
                    validMoves,
                    gridMap,
                    enemyPositions,
                    parameters,
                    false,
                    oscillationMemory,
                    out var loneMateMove,
                    requireEscapeCut: ShouldRequireEscapeCutForStringi(shipSector, gridMap, true),
                    rejectImmediateCapture: loneMoveCut))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.ConvertLoneEnemyMother, sw);
                    return new AgentHardRuleDecision(AgentHardRule.ConvertLoneEnemyMother, null, loneMateMove, false, true);
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.ConvertLoneEnemyMother, sw);
            }

            // Endgame check delivery applies to any ship type, first by attack and then by move.
            if (endgameMotherConvert)
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                if (TryFindDeliverCheckAttack(
                    shipSector,
                    validAttacks,
                    gridMap,
                    enemyPositions,
                    parameters,
                    formationAttackBonus,
                    out var endgameCheckAttack))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DeliverEnemyMotherCheck, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.DeliverEnemyMotherCheck,
                        endgameCheckAttack,
                        null,
                        true,
                        false);
                }
                // Unlike the mid-game check move, this passes true for the flag.
                if (TryFindDeliverCheckMove(
                    shipSector,
                    validMoves,
                    gridMap,
                    enemyPositions,
                    parameters,
                    true,
                    oscillationMemory,
                    out var endgameCheckMove))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DeliverEnemyMotherCheck, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.DeliverEnemyMotherCheck,
                        null,
                        endgameCheckMove,
                        false,
                        true);
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DeliverEnemyMotherCheck, sw);
            }

            // The safe drone advance is tried without the geometric gate; the last rung retries it
            // with the gate when the enemy mother lives and the hunter has no mother pressure.
            sw = HardRuleResolveTimings.Start(resolveTimings);
            if (TryFindSafeDroneAdvanceMove(shipSector, validMoves, gridMap, enemyPositions, parameters, null, out var droneApproach2,
                allowGeometricWithoutChannelGate: false))
            {
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DronePromotionApproach, sw);
                return new AgentHardRuleDecision(
                    AgentHardRule.DronePromotionApproach,
                    null,
                    droneApproach2,
                    false,
                    true);
            }
            HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DronePromotionApproach, sw);

            if (enemyMotherAlive && !preCtx.HunterHasMotherPressure)
            {
                sw = HardRuleResolveTimings.Start(resolveTimings);
                if (TryFindSafeDroneAdvanceMove(
                    shipSector,
                    validMoves,
                    gridMap,
                    enemyPositions,
                    parameters,
                    GeometricWithoutChannelMaxDistance,
                    out var skipWinSafeDroneStep,
                    allowGeometricWithoutChannelGate: true))
                {
                    HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DronePromotionApproach, sw);
                    return new AgentHardRuleDecision(
                        AgentHardRule.DronePromotionApproach,
                        null,
                        skipWinSafeDroneStep,
                        false,
                        true);
                }
                HardRuleResolveTimings.Acc(resolveTimings, AgentHardRule.DronePromotionApproach, sw);
            }

            // No rung applied, so the statistical decision is returned.
            return AgentHardRuleDecision.Statistical();
        }
    }
}
