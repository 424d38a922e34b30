/*
 * Builds a ranked list of fallback commit candidates for one faction's turn. Each own ship with
 * legal moves adds one plan per attack target and one per empty destination. Every plan's soft
 * score is a per-ship base score plus a per-target or per-destination score. Move plans that the
 * oscillation memory flags are held aside unless the ship faces survival pressure or a mother
 * check, and they are used only when no other plan exists. The pool then goes through the
 * suicidal-score gate and is ordered either by board-evaluation delta or by soft score.
 * FormatLogLabel turns the chosen plan and the flags into a short log tag.
 */
using System;
using System.Collections.Generic;
using TelreVia.Grid;
using TelreVia.Ship;
using TelreVia.Ship.Logic;
using TelreVia.Ship.Logic.Policy;
using TelreVia.Ship.Logic.Scoring;
using TelreVia.Ship.Logic.Lookahead;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// One candidate action for a ship. Plans built here set either Attack or Move, never both.
    /// Agent is shared by all plans of the same ship.
    /// </summary>
    public sealed class AiTurnForceCommitPlan
    {
        public ILogicSector Sector;
        public ShipLogicAgent Agent;
        /// <summary>
        /// Target sector for an attack plan; null for move plans. The suicidal-score gate uses this
        /// field to tell attacks from moves.
        /// </summary>
        public ILogicSector Attack;
        public ILogicSector Move;
        /// <summary>
        /// Chosen melee/remote preference for an attack. A mother-check gate result can override
        /// the heuristic value here.
        /// </summary>
        public bool PreferMelee;
        public bool PreferDecisiveMotherMelee;
        /// <summary>
        /// Ranking key. For attacks it is the ship base score plus AttackSoft; for moves it is the
        /// quiet-adjusted base score plus MoveSoft. The gate may raise it when it floors MoveSoft.
        /// </summary>
        public int SoftScore;
        public int FormationAttackBonus;
        /// <summary>
        /// Number of attack targets the owning ship had, copied into every plan of that ship,
        /// including its move plans.
        /// </summary>
        public int AttackCount;
        /// <summary>
        /// Raw per-target or per-destination score, set only for the matching plan kind. The gate
        /// treats null or int.MinValue as a lethal plan.
        /// </summary>
        public int? AttackSoft;
        public int? MoveSoft;
    }

    public sealed class AiTurnForceCommitResult
    {
        /// <summary>
        /// True when the pool was filled only from held-back oscillating moves.
        /// </summary>
        public bool UsedOscillationFallback;
        /// <summary>
        /// Starts as an empty list, so callers get a non-null list even on the early-return paths.
        /// </summary>
        public List<AiTurnForceCommitPlan> OrderedPlans = new List<AiTurnForceCommitPlan>();
    }

    /// <summary>
    /// Ranking wymuszennego fallbacku commit-pass: walidator → eval → soft score → oscylacyjny fallback.
    /// </summary>
    public static class AiTurnForceCommitPlanner
    {
        /// <summary>
        /// Delta given to plans whose simulated grid cannot be built or evaluated. Its large
        /// negative value sorts them below plans with higher real deltas; soft score still breaks
        /// ties among them.
        /// </summary>
        private const int UnevaluatedDelta = -536870912;

        public static AiTurnForceCommitResult BuildRankedPlans(
            IReadOnlyDictionary<Vector2Int, ILogicSector> allies,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemies,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> shipPositionsRed,
            IReadOnlyDictionary<Vector2Int, ILogicSector> shipPositionsBlue,
            IReadOnlyDictionary<Vector2Int, ILogicSector> celestialBodyPositions,
            Faction faction,
            MotherCheckResult motherCheck,
            bool isMotherCheckActive,
            FactionSimulationWeights weights,
            ShipLogicAgentParameters parameters,
            Func<ILogicSector, int> getFormationAttackBonus,
            Func<ILogicSector, bool> mustMoveThisTurnOrBeDestroyed,
            MoveOscillationMemory oscillationMemory,
            Vector2Int? lastMovedShipCoords,
            bool enableBoardEvalRanking,
            int evalBefore,
            BoardEvalContext evalContext,
            AiGamePhase gamePhase = AiGamePhase.Middlegame,
            TurnSoftScoreCache softScoreCache = null,
            IReadOnlyDictionary<Vector2Int, ShipMoveThreatContext> threatByShip = null,
            IReadOnlyDictionary<Vector2Int, AllyExposureAfterMoveGuard.BeforeCache> allyExposureByShip = null,
            bool? inOpeningPhase = null)
        {
            // On the early returns below, the result has no plans and UsedOscillationFallback is
            // false.
            AiTurnForceCommitResult result = new AiTurnForceCommitResult();
            if (allies == null || gridMap == null)
                return result;

            // Null collaborators are replaced with defaults so the loop can call them without null
            // checks: no formation bonus, and no ship is in survival danger.
            if (weights == null)
                weights = PlayModeSimulationConfig.DefaultWeights;
            if (parameters == null)
                parameters = ShipLogicAgentParameters.Default;
            if (getFormationAttackBonus == null)
                getFormationAttackBonus = _ => 0;
            if (mustMoveThisTurnOrBeDestroyed == null)
                mustMoveThisTurnOrBeDestroyed = _ => false;

            // An explicit inOpeningPhase overrides the phase. For example, Middlegame with
            // inOpeningPhase true still scores as opening.
            bool openingPhase = inOpeningPhase ?? gamePhase == AiGamePhase.Opening;

            List<AiTurnForceCommitPlan> plans = new List<AiTurnForceCommitPlan>(32);
            List<AiTurnForceCommitPlan> oscillatingOnlyMoves = new List<AiTurnForceCommitPlan>(8);

            foreach (ILogicSector sector in allies.Values)
            {
                // Skips empty sectors and ships of the other faction, because allies may hold
                // either.
                if (sector == null || sector.ShipInSector == ShipType.None)
                    continue;
                if (sector.ShipFaction != faction)
                    continue;

                int formationBonus = getFormationAttackBonus(sector);
                LegalMoveFilter.GetMoves(
                    sector,
                    gridMap,
                    faction,
                    allies,
                    enemies,
                    motherCheck,
                    formationBonus,
                    LegalMoveFilterMode.ForCommit,
                    out List<ILogicSector> emptyMoves,
                    out List<ILogicSector> attackMoves);

                // Ships with no legal move or attack add no plans and build no agent.
                if ((emptyMoves == null || emptyMoves.Count == 0) &&
                    (attackMoves == null || attackMoves.Count == 0))
                {
                    continue;
                }

                bool survival = mustMoveThisTurnOrBeDestroyed(sector);
                // Marks plans of the ship that moved last, so the quiet adjustment can apply
                // repeat-ship friction.
                bool isRepeatShip = lastMovedShipCoords.HasValue && lastMovedShipCoords.Value == sector.AxialCoords;
                bool hanging = AgentHardRules.IsOwnPieceUnderCaptureThreat(sector, gridMap, enemies, parameters);
                // Under survival pressure or an active mother check, oscillating moves go straight
                // into the main pool instead of being held back.
                bool allowOscillationFallback = survival || isMotherCheckActive;

                // The agent is built once per ship and reused for base scoring and by every plan
                // of this ship.
                ShipLogicAgent agent = new ShipLogicAgent(
                    sector,
                    gridMap,
                    shipPositionsRed,
                    shipPositionsBlue,
                    celestialBodyPositions,
                    parameters,
                    survival,
                    isMotherCheckActive,
                    motherCheck,
                    formationBonus,
                    true);

                // The base score depends on the whole ship, not the plan. A ship with at least one
                // attack uses the attack score for all its plans, including its move plans.
                int baseScore = (attackMoves?.Count ?? 0) > 0
                    ? weights.ComputeAttackScore(agent, false, false)
                    : weights.ComputeMoveScore(agent, false, false);

                if (attackMoves != null)
                {
                    for (int i = 0; i < attackMoves.Count; i++)
                    {
                        ILogicSector target = attackMoves[i];
                        if (target == null)
                            continue;

                        // A decisive mother kill forces melee. Otherwise the general melee
                        // heuristic decides.
                        bool preferDecisiveMotherMelee =
                            ShipLogicAgent.PreferMeleeForDecisiveMotherKill(sector, target, gridMap, formationBonus);
                        bool preferMelee = preferDecisiveMotherMelee ||
                                           ShipLogicAgent.PreferMeleeAttack(sector, target, gridMap, formationBonus, enemies);

                        // While the mother check is active, each attack mode is checked with the
                        // commit gate. If exactly one mode is allowed, preferMelee is forced to
                        // that mode. If both or neither are allowed, the heuristic choice stays.
                        if (isMotherCheckActive)
                        {
                            bool meleeAllowed = MotherCheckCommitGate.CanCommitAttack(
                                isMotherCheckActive, sector, target, faction, gridMap, allies, enemies,
                                false, formationBonus, default(FormationManager.FormationMovementPlan), out _);
                            bool remoteAllowed = MotherCheckCommitGate.CanCommitAttack(
                                isMotherCheckActive, sector, target, faction, gridMap, allies, enemies,
                                true, formationBonus, default(FormationManager.FormationMovementPlan), out _);

                            if (remoteAllowed && !meleeAllowed)
                                preferMelee = false;
                            else if (meleeAllowed && !remoteAllowed)
                                preferMelee = true;
                        }

                        int attackSoft = weights.ComputeAttackTargetScore(
                            sector,
                            target,
                            gridMap,
                            enemies,
                            formationBonus,
                            gamePhase);

                        // The attack soft score adds the target score to the ship base score; for
                        // example, base 120 and target 35 give 155. No quiet adjustment is applied
                        // to attacks.
                        plans.Add(new AiTurnForceCommitPlan
                        {
                            Sector = sector,
                            Agent = agent,
                            Attack = target,
                            Move = null,
                            PreferMelee = preferMelee,
                            PreferDecisiveMotherMelee = preferDecisiveMotherMelee,
                            SoftScore = baseScore + attackSoft,
                            FormationAttackBonus = formationBonus,
                            AttackCount = attackMoves.Count,
                            AttackSoft = attackSoft
                        });
                    }
                }

                if (emptyMoves != null)
                {
                    // Per-ship precomputed contexts are used when the caller supplies a non-null
                    // entry for this ship; otherwise they are built here from the current grid.
                    Vector2Int shipCoords = sector.AxialCoords;
                    ShipMoveThreatContext threatContext = null;
                    if (threatByShip == null || !threatByShip.TryGetValue(shipCoords, out threatContext) || threatContext == null)
                        threatContext = ShipMoveThreatContext.Create(sector, gridMap, enemies);

                    // Any faction other than Blue reads the red position map.
                    IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions = sector.ShipFaction == Faction.Blue
                        ? shipPositionsBlue
                        : shipPositionsRed;
                    AllyExposureAfterMoveGuard.BeforeCache allyExposureBefore = null;
                    if (allyExposureByShip == null
                        || !allyExposureByShip.TryGetValue(shipCoords, out allyExposureBefore)
                        || allyExposureBefore == null)
                    {
                        allyExposureBefore = AllyExposureAfterMoveGuard.BeforeCache.Create(
                            sector.ShipFaction, ownPositions, gridMap, enemies, weights.GetAgentParameters(gamePhase));
                    }

                    // A check, survival, hanging-piece or current-threat situation can force the
                    // two-turn lookahead. Otherwise the opening phase and the policy decide
                    // through ShouldApplySoft2T.
                    bool forcedSoft2T = SoftTwoTurnPolicy.IsForcedSoft2TContext(
                        isMotherCheckActive, survival, hanging, agent.IsCurrentlyUnderThreat);
                    bool applySoft2T = SoftTwoTurnPolicy.ShouldApplySoft2T(openingPhase, forcedSoft2T);

                    // Scores one destination, using the turn cache keyed by (ship coords,
                    // destination coords). The cache is bypassed only when lazy scan is enabled,
                    // soft2T applies, and this call scores without it. That keeps a cheaper score
                    // from being stored under the key of a full score.
                    int ScoreMove(ILogicSector dest, bool withSoft2T)
                    {
                        bool attemptCache = withSoft2T || !SoftTwoTurnPolicy.EnableLazyScan || !applySoft2T;
                        if (attemptCache && softScoreCache != null
                            && softScoreCache.TryGet(shipCoords, dest.AxialCoords, out int cachedSoft))
                        {
                            return cachedSoft;
                        }

                        int s = weights.ComputeMoveDestinationScore(
                            sector,
                            dest,
                            gridMap,
                            enemies,
                            gamePhase,
                            threatContext,
                            allyExposureBefore: allyExposureBefore,
                            ownPositions: ownPositions,
                            inOpeningPhase: openingPhase,
                            applyTwoTurnLookahead: withSoft2T);

                        if (attemptCache)
                            softScoreCache?.Store(shipCoords, dest.AxialCoords, s);
                        return s;
                    }

                    void AddMovePlan(ILogicSector dest, int moveSoft)
                    {
                        // The quiet adjustment uses the same base score as attacks, plus moveSoft.
                        // Check resolution, survival or a hanging piece make isPlainQuietMove
                        // false, which leaves the sum unchanged.
                        int finalSoft = AiTurnQuietStatisticalSoft.Apply(
                            baseScore + moveSoft,
                            isPlainQuietMove: AiTurnQuietStatisticalSoft.IsPlainQuietMove(
                                isStatisticalRule: true,
                                hasAttack: false,
                                hasMove: true,
                                isCheckResolution: isMotherCheckActive,
                                isSurvivalCritical: survival,
                                isOwnHangingPiece: hanging),
                            isRepeatShip: isRepeatShip,
                            shipType: sector.ShipInSector,
                            baseData: agent.BaseData,
                            weights: weights,
                            inOpeningPhase: openingPhase);

                        AiTurnForceCommitPlan plan = new AiTurnForceCommitPlan
                        {
                            Sector = sector,
                            Agent = agent,
                            Attack = null,
                            Move = dest,
                            PreferMelee = false,
                            SoftScore = finalSoft,
                            FormationAttackBonus = formationBonus,
                            AttackCount = attackMoves?.Count ?? 0,
                            MoveSoft = moveSoft
                        };

                        // A move goes into the main pool unless three things hold together: no
                        // override applies, memory exists, and the ship-to-destination pair is
                        // marked as oscillating.
                        if (allowOscillationFallback
                            || oscillationMemory == null
                            || !oscillationMemory.IsOscillating(sector.AxialCoords, dest.AxialCoords))
                        {
                            plans.Add(plan);
                        }
                        else
                        {
                            oscillatingOnlyMoves.Add(plan);
                        }
                    }

                    for (int i = 0; i < emptyMoves.Count; i++)
                    {
                        ILogicSector dest = emptyMoves[i];
                        if (dest != null)
                            AddMovePlan(dest, ScoreMove(dest, applySoft2T));
                    }
                }
            }

            // Held-back moves are used only when every ship produced no other plan. Among them,
            // mother-progress moves are preferred, and the full set is used if none qualifies.
            if (plans.Count == 0 && oscillatingOnlyMoves.Count > 0)
            {
                List<AiTurnForceCommitPlan> motherOnly = FilterOscillatingMotherProgress(oscillatingOnlyMoves, gridMap);
                if (motherOnly.Count > 0)
                    plans.AddRange(motherOnly);
                else
                    plans.AddRange(oscillatingOnlyMoves);
                result.UsedOscillationFallback = true;
            }

            if (plans.Count == 0)
                return result;

            // Plans with lethal soft scores are dropped when alternatives exist, or floored
            // otherwise. The count is checked again because the gate can return an empty list.
            plans = AiTurnSuicidalScoreGate.EnsureNonEmptyForcePlans(plans);
            if (plans.Count == 0)
                return result;

            // Both orderings return a new list and leave the pool's order untouched. With the
            // board-eval ranking, evalBefore and evalContext must describe the current grid,
            // because deltas are measured against it.
            result.OrderedPlans = enableBoardEvalRanking
                ? OrderByEvalDelta(plans, gridMap, faction, parameters, evalBefore, evalContext, gamePhase)
                : OrderBySoftScore(plans);

            return result;
        }

        public static string FormatLogLabel(
            AiTurnForceCommitPlan plan,
            bool usedOscillationFallback,
            bool enableBoardEvalRanking)
        {
            // A null plan is labelled as a move. The oscillation tag is added only to move labels.
            // For example, a move under both flags gives "force-move+oscFallback+boardEval", while
            // an attack under both gives "force-attack+boardEval".
            string label = plan?.Attack != null ? "force-attack" : "force-move";
            if (usedOscillationFallback)
            {
                if (plan == null || plan.Attack == null)
                    label += "+oscFallback";
            }

            if (enableBoardEvalRanking)
                label += "+boardEval";
            return label;
        }

        private static List<AiTurnForceCommitPlan> FilterOscillatingMotherProgress(
            List<AiTurnForceCommitPlan> oscillatingOnlyMoves,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            // Keeps only held-back moves that AgentHardRules counts as mother progress. Plans
            // without a sector or move are skipped, and the order is preserved.
            List<AiTurnForceCommitPlan> motherOnly = new List<AiTurnForceCommitPlan>(oscillatingOnlyMoves.Count);
            for (int i = 0; i < oscillatingOnlyMoves.Count; i++)
            {
                AiTurnForceCommitPlan plan = oscillatingOnlyMoves[i];
                if (plan?.Sector == null || plan.Move == null)
                    continue;
                if (!AgentHardRules.IsMotherProgressMove(plan.Sector, plan.Move, gridMap, null))
                    continue;
                motherOnly.Add(plan);
            }

            return motherOnly;
        }

        private static List<AiTurnForceCommitPlan> OrderBySoftScore(List<AiTurnForceCommitPlan> plans)
        {
            List<AiTurnForceCommitPlan> ordered = new List<AiTurnForceCommitPlan>(plans);
            // Highest soft score first. List.Sort is not stable, so plans with equal scores can
            // come out in any order.
            ordered.Sort((a, b) => b.SoftScore.CompareTo(a.SoftScore));
            return ordered;
        }

        private static List<AiTurnForceCommitPlan> OrderByEvalDelta(
            List<AiTurnForceCommitPlan> plans,
            IReadOnlyDictionary<Vector2Int, ILogicSector> grid,
            Faction faction,
            ShipLogicAgentParameters parameters,
            int evalBefore,
            BoardEvalContext context,
            AiGamePhase gamePhase)
        {
            // Each entry pairs a plan with its board-evaluation delta and its soft score, used as
            // a tie-break.
            List<(AiTurnForceCommitPlan plan, int delta, int soft)> scored =
                new List<(AiTurnForceCommitPlan, int, int)>(plans.Count);

            foreach (AiTurnForceCommitPlan plan in plans)
            {
                Dictionary<Vector2Int, ILogicSector> simGrid = null;
                bool evaluated;
                // The simulated grid is built with the attack's own formation bonus, so the
                // outcome matches the bonus used when the plan was scored.
                if (plan.Attack != null)
                {
                    evaluated = BoardPositionEvaluator.TryBuildGridAfterAttack(
                        plan.Sector,
                        plan.Attack,
                        grid,
                        plan.FormationAttackBonus,
                        out simGrid,
                        out _);
                }
                else if (plan.Move != null)
                {
                    evaluated = BoardPositionEvaluator.TryBuildGridAfterMove(
                        plan.Sector,
                        plan.Move,
                        grid,
                        out simGrid);
                }
                else
                {
                    // A plan with neither attack nor move counts as evaluated but has no grid, so
                    // it ends up with UnevaluatedDelta below.
                    evaluated = true;
                }

                if (!evaluated)
                {
                    scored.Add((plan, UnevaluatedDelta, plan.SoftScore));
                    continue;
                }

                // The delta is the evaluation after the action minus evalBefore, from this
                // faction's view. For example, 310 after against 280 before gives +30.
                int delta = simGrid != null
                    ? BoardPositionEvaluator.Evaluate(simGrid, faction, parameters, context: context, gamePhase: gamePhase) - evalBefore
                    : UnevaluatedDelta;
                // Simulated grids come from SimulationGridBuilder and are handed back to it once
                // evaluated.
                SimulationGridBuilder.ReturnSimulationGrid(simGrid);

                scored.Add((plan, delta, plan.SoftScore));
            }

            // Ranks by delta first, then by soft score. For example, (delta 40, soft 5) ranks
            // above (40, 2), and both rank above (10, 900).
            scored.Sort((a, b) =>
            {
                int byDelta = b.delta.CompareTo(a.delta);
                if (byDelta != 0)
                    return byDelta;
                return b.soft.CompareTo(a.soft);
            });

            List<AiTurnForceCommitPlan> ordered = new List<AiTurnForceCommitPlan>(scored.Count);
            for (int i = 0; i < scored.Count; i++)
                ordered.Add(scored[i].plan);
            return ordered;
        }
    }
}
