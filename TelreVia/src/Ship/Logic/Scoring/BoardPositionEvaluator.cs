/*
 * Scores a hex-board position for one faction as a set of components: material, tactical, mother
 * safety, mobility, drone structure, formation and hazard. Each component is computed as own minus
 * enemy, so a positive value favours the faction asked about. EvaluateBreakdown is the core. It
 * returns a terminal mate value as soon as either mother is missing, and an all-zero stalemate
 * breakdown when the enemy mother is stalemated. Otherwise it builds both factions' position maps
 * once and passes them to the component helpers. Evaluate and EvaluateActionDelta reduce
 * breakdowns to totals, and the TryBuildGridAfter methods produce hypothetical boards so the same
 * scoring can be applied after an attack, a move or a formation move. The class keeps no state
 * beyond two constants; every input arrives as a parameter.
 */
using System.Collections.Generic;
using UnityEngine;
using TelreVia.Grid;
using TelreVia.Logic;
using static TelreVia.Logic.FormationManager;
using TelreVia.Ship.Logic.Defense;
using TelreVia.Ship.Logic.Lookahead;
using TelreVia.Ship.Logic.Policy;
using TelreVia.Ship.Logic.Scoring;

namespace TelreVia.Ship.Logic.Scoring
{
    /// <summary>
    /// Valora la posicion global del tablero (material propio menos material enemigo + amenaza sobre el mother).
    /// </summary>
    public static class BoardPositionEvaluator
    {
        /// <summary>
        /// Terminal magnitude placed in the last slot of a breakdown; +MateScore means the
        /// evaluated faction has won (enemy mother gone) and -MateScore means it has lost (own
        /// mother gone).
        /// </summary>
        public const int MateScore = 100000;
        /// <summary>
        /// Terminal value for the stalemate breakdown; because it is zero, that breakdown is
        /// indistinguishable by its terminal field alone from an ordinary non-terminal one.
        /// </summary>
        public const int StalemateScore = 0;

        /// <summary>
        /// Ventaja neta para el History de termometro (centesimas de unidad material; positivo = Red).
        /// MaxValue/MinValue si hay mate, NaN si hay stalemate.
        /// </summary>
        public static float ComputeThermometerDroneUnits(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters = null)
        {
            // A null map yields a neutral reading rather than a sentinel, so callers cannot tell
            // "no board" from "exactly level".
            if (gridMap == null)
                return 0f;

            // Both breakdowns are computed from their own faction's perspective, so each Total is
            // already an own-minus-enemy score for that faction.
            BoardEvalBreakdown red = EvaluateBreakdown(gridMap, Faction.Red, parameters);
            BoardEvalBreakdown blue = EvaluateBreakdown(gridMap, Faction.Blue, parameters);

            // A mate is recognised from either side's breakdown: Red winning or Blue losing both
            // map to float.MaxValue; mate takes priority over the stalemate test below.
            if (red.Terminal >= MateScore || blue.Terminal <= -MateScore)
                return float.MaxValue;
            if (blue.Terminal >= MateScore || red.Terminal <= -MateScore)
                return float.MinValue;
            // Stalemate is checked only after both mate checks fail, so a board with a missing
            // mother can never come back as NaN.
            if (IsThermometerStalemate(gridMap))
                return float.NaN;

            // Difference of the two faction-relative totals, scaled by 1/100; for example
            // red.Total 1200 and blue.Total -800 give (1200 - (-800)) / 100 = 20.
            return (red.Total - blue.Total) / 100f;
        }

        /// <summary>
        /// Stalemate test for the thermometer, which unlike EvaluateBreakdown checks both mothers,
        /// not just the enemy's.
        /// </summary>
        private static bool IsThermometerStalemate(IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            ILogicSector redMother = MotherDefenseEvaluator.FindOwnMotherSector(Faction.Red, gridMap);
            ILogicSector blueMother = MotherDefenseEvaluator.FindOwnMotherSector(Faction.Blue, gridMap);
            // Without both mothers there is no stalemate to report; the caller has already handled
            // the missing-mother case as mate.
            if (redMother == null || blueMother == null)
                return false;

            Dictionary<Vector2Int, ILogicSector> redUnits = SimulationGridBuilder.BuildFactionPositions(gridMap, Faction.Red);
            Dictionary<Vector2Int, ILogicSector> blueUnits = SimulationGridBuilder.BuildFactionPositions(gridMap, Faction.Blue);

            // Blue is tested first and the OR short-circuits, so Red's stalemate test runs only
            // when Blue is not stalemated; each call passes the stalemated side's units before its
            // opponent's.
            return EndgameEvaluator.IsStalematePosition(blueMother, Faction.Blue, gridMap, blueUnits, redUnits)
                   || EndgameEvaluator.IsStalematePosition(redMother, Faction.Red, gridMap, redUnits, blueUnits);
        }

        /// <summary>
        /// Convenience wrapper that discards the per-component breakdown and returns only its
        /// Total, with the same defaults and early exits as EvaluateBreakdown.
        /// </summary>
        public static int Evaluate(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction faction,
            ShipLogicAgentParameters parameters = null,
            BoardEvalContext context = default,
            AiGamePhase? gamePhase = null)
        {
            return EvaluateBreakdown(gridMap, faction, parameters, context, gamePhase).Total;
        }

        /// <summary>
        /// Computes each component in a fixed order and packs them into a BoardEvalBreakdown whose
        /// final argument is the terminal value (0 for a normal position).
        /// </summary>
        public static BoardEvalBreakdown EvaluateBreakdown(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction faction,
            ShipLogicAgentParameters parameters = null,
            BoardEvalContext context = default,
            AiGamePhase? gamePhase = null)
        {
            // Faction.None has no opponent, so it is rejected here before Opposite would map it to
            // Red.
            if (gridMap == null || faction == Faction.None)
                return default;

            // Falling back to the shared default parameters means every weight below is read from
            // a non-null object.
            if (parameters == null)
                parameters = ShipLogicAgentParameters.Default;

            Faction enemy = Opposite(faction);
            ILogicSector ownMother = MotherDefenseEvaluator.FindOwnMotherSector(faction, gridMap);
            ILogicSector enemyMother = MotherDefenseEvaluator.FindEnemyMotherSector(faction, gridMap);
            // Own mother is checked before enemy mother, so if both are missing the result is a
            // loss (-MateScore), not a win.
            if (ownMother == null)
                return new BoardEvalBreakdown(0, 0, 0, 0, 0, 0, 0, -MateScore);
            if (enemyMother == null)
                return new BoardEvalBreakdown(0, 0, 0, 0, 0, 0, 0, MateScore);

            // Position maps are built once per evaluation and shared by the tactical,
            // mother-safety and mobility helpers instead of each rescanning the grid.
            Dictionary<Vector2Int, ILogicSector> ownPositions =
                SimulationGridBuilder.BuildFactionPositions(gridMap, faction);
            Dictionary<Vector2Int, ILogicSector> enemyPositions =
                SimulationGridBuilder.BuildFactionPositions(gridMap, enemy);
            
            // Only the enemy mother's stalemate is tested here; a stalemated enemy returns an
            // all-zero breakdown, so all material and positional terms are ignored in that case.
            if (EndgameEvaluator.IsStalematePosition(enemyMother, enemy, gridMap, enemyPositions, ownPositions))
            { return new BoardEvalBreakdown(0, 0, 0, 0, 0, 0, 0, StalemateScore); }

            // Material, drone structure, formation and hazard scan the full gridMap directly,
            // while the other components use the prebuilt position maps.
            int material = ComputeMaterialDelta(gridMap, faction, parameters);
            int tactical = ComputeTacticalDelta(gridMap, faction, ownPositions, enemyPositions, parameters);
            int motherSafety = ComputeMotherSafetyDelta(
                gridMap,
                faction,
                ownMother,
                enemyMother,
                ownPositions,
                enemyPositions,
                parameters,
                context,
                gamePhase);
            int mobility = ComputeMobilitySpaceDelta(gridMap, faction, ownPositions, enemyPositions, parameters, gamePhase);
            int droneStructure = ComputeDroneStructureDelta(gridMap, faction, parameters);
            int formation = ComputeFormationDelta(ownMother, enemyMother, gridMap, parameters);
            // Hazard takes the enemy faction explicitly because it does not go through Opposite
            // internally.
            int hazard = ComputeHazardDelta(gridMap, faction, enemy);
            return new BoardEvalBreakdown(
                material,
                tactical,
                motherSafety,
                mobility,
                droneStructure,
                formation,
                hazard,
                0);
        }

        /// <summary>Delta de <see cref="Evaluate"/> entre dos tableros (positivo = mejor para faction).</summary>
        public static int EvaluateActionDelta(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridBefore,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridAfter,
            Faction faction,
            ShipLogicAgentParameters parameters = null,
            BoardEvalContext contextBefore = default,
            BoardEvalContext contextAfter = default,
            AiGamePhase? gamePhase = null)
        {
            // A missing board yields int.MinValue so the action ranks below any real delta;
            // callers must not treat it as an ordinary score.
            if (gridBefore == null || gridAfter == null)
                return int.MinValue;

            // Both boards are scored from the same faction and phase, while each side gets its own
            // context, so flags such as mate-line threats can differ before and after the action.
            int before = Evaluate(gridBefore, faction, parameters, contextBefore, gamePhase);
            int after = Evaluate(gridAfter, faction, parameters, contextAfter, gamePhase);
            // Positive when the action improves the faction's score; for example a before score of
            // 300 and an after score of 450 give 150.
            return after - before;
        }

        /// <summary>
        /// Simulates an attack and reports whether a post-attack board was produced and whether the
        /// remote resolution was chosen.
        /// </summary>
        public static bool TryBuildGridAfterAttack(
            ILogicSector attacker,
            ILogicSector target,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus,
            out Dictionary<Vector2Int, ILogicSector> gridAfter,
            out bool usedRemote)
        {
            // Out values are reset first so every false return leaves gridAfter null and
            // usedRemote false.
            gridAfter = null;
            usedRemote = false;
            if (attacker == null || target == null || gridMap == null)
                return false;

            // Resolves both the close and the remote version of the attack up front; either, both
            // or neither may come back valid.
            EnemyThreatLookahead.ResolveCloseAndRemote(
                attacker,
                target,
                gridMap,
                formationAttackBonus,
                out AttackResolution closeResolution,
                out AttackResolution remoteResolution);

            AttackResolution resolution = default;
            bool useRemote = false;
            // When both options are valid, close combat wins if either ShipLogicAgent predicate
            // prefers it; the mother-kill predicate is evaluated first and the OR short-circuits
            // the general melee preference.
            if (closeResolution.IsValid && remoteResolution.IsValid)
            {
                bool preferClose = ShipLogicAgent.PreferMeleeForDecisiveMotherKill(
                                       attacker,
                                       target,
                                       gridMap,
                                       formationAttackBonus)
                                   || ShipLogicAgent.PreferMeleeAttack(
                                       attacker,
                                       target,
                                       gridMap,
                                       formationAttackBonus);
                if (preferClose)
                {
                    resolution = closeResolution;
                    useRemote = false;
                }
                else
                {
                    resolution = remoteResolution;
                    useRemote = true;
                }
            }
            else if (closeResolution.IsValid)
            {
                resolution = closeResolution;
                useRemote = false;
            }
            else if (remoteResolution.IsValid)
            {
                resolution = remoteResolution;
                useRemote = true;
            }
            else
            {
                // No valid resolution means the attack cannot happen, so no board is built.
                return false;
            }

            gridAfter = SimulationGridBuilder.BuildGridAfterHypotheticalAttack(
                attacker,
                target,
                gridMap,
                resolution,
                useRemote);
            // usedRemote records the chosen resolution even when the builder returns null,
            // although the method then returns false.
            usedRemote = useRemote;
            return gridAfter != null;
        }

        public static bool TryBuildGridAfterMove(
            ILogicSector ship,
            ILogicSector destination,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            out Dictionary<Vector2Int, ILogicSector> gridAfter)
        {
            gridAfter = null;
            if (ship == null || destination == null || gridMap == null)
                return false;

            // The moved ship is represented at its destination by a headless defender built from
            // the ship and destination, which the grid builder then places into the copied board.
            HeadlessLogicSector hypotheticalDefender =
                SimulationGridBuilder.CreateHypotheticalDefender(ship, destination);
            gridAfter = SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                ship,
                destination,
                gridMap,
                hypotheticalDefender);
            return gridAfter != null;
        }

        public static bool TryBuildGridAfterFormationMove(
            ILogicSector leader,
            ILogicSector destination,
            FormationMovementPlan plan,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            out Dictionary<Vector2Int, ILogicSector> gridAfter)
        {
            gridAfter = null;
            // A plan without members is rejected before simulation, so formation moves always
            // involve at least one follower besides the leader.
            if (leader == null || destination == null || gridMap == null || !plan.HasMembers)
                return false;

            // The builder's extra out value is discarded; only the resulting grid matters for
            // evaluation.
            gridAfter = SimulationGridBuilder.BuildFormationPostMoveSimulationGrid(
                leader,
                destination,
                plan,
                gridMap,
                out _);
            return gridAfter != null;
        }

        /// <summary>
        /// Raw material difference times BoardEvalMaterialWeight; for example own 900, enemy 700
        /// and weight 2 give 400.
        /// </summary>
        private static int ComputeMaterialDelta(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction faction,
            ShipLogicAgentParameters parameters)
        {
            int own = SumEffectiveInternalValue(gridMap, faction, parameters);
            int enemy = SumEffectiveInternalValue(gridMap, Opposite(faction), parameters);
            return (own - enemy) * parameters.BoardEvalMaterialWeight;
        }

        /// <summary>
        /// Sums effective internal values of one faction's ships, skipping empty sectors and
        /// mothers, whose loss is handled as a terminal state instead of as material.
        /// </summary>
        private static int SumEffectiveInternalValue(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction faction,
            ShipLogicAgentParameters parameters)
        {
            int sum = 0;
            foreach (var pair in gridMap)
            {
                ILogicSector sector = pair.Value;
                if (sector == null || sector.ShipInSector == ShipType.None || sector.ShipInSector == ShipType.Mother)
                    continue;
                if (sector.ShipFaction != faction)
                    continue;
                // Uses the effective value from ShipLogicAgent, which receives the whole grid,
                // rather than a fixed per-type value.
                sum += ShipLogicAgent.GetEffectiveInternalValue(sector, gridMap, parameters);
            }

            return sum;
        }

        /// <summary>
        /// Tactical term from one-move material swings: the best free capture available to the
        /// faction minus the most valuable of its ships left hanging, each scaled by its own
        /// weight.
        /// </summary>
        private static int ComputeTacticalDelta(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters)
        {
            int hanging = MaterialBalanceEvaluator.MaxHangingAllyBaseInternalValue(
                gridMap,
                faction,
                enemyPositions,
                parameters);
            int freeCapture = MaterialBalanceEvaluator.MaxAllyFreeCaptureBaseInternalValue(
                gridMap,
                faction,
                enemyPositions,
                parameters);

            // For example freeCapture 300 with weight 2 and hanging 200 with weight 3 give 600 -
            // 600 = 0.
            int score = freeCapture * parameters.BoardEvalFreeCaptureWeight
                        - hanging * parameters.BoardEvalHangingPenaltyWeight;
            return score;
        }

        /// <summary>
        /// Adds symmetric penalties and bonuses around both mothers: check, mate-line context
        /// flags, escort count, enemy pressure, bomber proximity, enemy escape options and the
        /// endgame second-hunter term.
        /// </summary>
        private static int ComputeMotherSafetyDelta(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction faction,
            ILogicSector ownMother,
            ILogicSector enemyMother,
            IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            BoardEvalContext context,
            AiGamePhase? gamePhase)
        {
            int score = 0;

            // A check on each side is worth the same BoardEvalMotherCheckPenalty, so mutual check
            // cancels out.
            bool ownInCheck = MotherCheckRules.HasLethalThreatToMother(ownMother, enemyPositions, gridMap);
            bool enemyInCheck = MotherCheckRules.HasLethalThreatToMother(enemyMother, ownPositions, gridMap);

            if (ownInCheck)
                score -= parameters.BoardEvalMotherCheckPenalty;
            if (enemyInCheck)
                score += parameters.BoardEvalMotherCheckPenalty;

            // Context flags come from the caller; the default context has no flags set, so these
            // terms contribute nothing unless they are supplied.
            if (context.OpponentMateLineThreat)
                score -= parameters.BoardEvalMateLinePenalty;
            if (context.OwnMateLineOpportunity)
                score += parameters.BoardEvalMateLinePenalty;
            // The imminent-check penalty has no matching bonus for the opponent being in the same
            // situation.
            if (context.DangerousImminentOpponentCheck)
                score -= parameters.BoardEvalImminentCheckPenalty;

            int ownAdjacent = AttackRules.CountAdjacentAlliedShips(ownMother, gridMap);
            int enemyAdjacent = AttackRules.CountAdjacentAlliedShips(enemyMother, gridMap);
            // Difference in ships adjacent to each mother; for example 3 own escorts, 1 enemy
            // escort and weight 50 add 100.
            score += (ownAdjacent - enemyAdjacent) * parameters.BoardEvalEscortWeight;

            // Any enemy ship inside the intercept range costs one flat penalty, regardless of how
            // many are there.
            if (MotherDefenseEvaluator.HasEnemyWithinMotherInterceptRange(
                    ownMother.AxialCoords,
                    enemyPositions,
                    parameters))
            {
                score -= parameters.BoardEvalMotherPressurePenalty;
            }

            if (MotherDefenseEvaluator.HasEnemyWithinMotherInterceptRange(
                    enemyMother.AxialCoords,
                    ownPositions,
                    parameters))
            {
                score += parameters.BoardEvalMotherPressurePenalty;
            }

            // Each mother's bomber penalty is computed against the opposing side's positions, then
            // subtracted for the own mother and added for the enemy's.
            BomberThreatContribution(ownMother, enemyPositions, parameters, out int ownBomberPenalty);
            BomberThreatContribution(enemyMother, ownPositions, parameters, out int enemyBomberPenalty);
            score -= ownBomberPenalty;
            score += enemyBomberPenalty;

            // Escape moves are counted only while the enemy mother is in check, so fewer escapes
            // mean a smaller deduction and a higher score for the attacker.
            if (enemyInCheck)
            {
                Faction enemyFaction = Opposite(faction);
                IReadOnlyList<ILogicSector> escapes = MotherCheckRules.GetMotherEscapeMoves(
                    enemyMother,
                    enemyFaction,
                    enemyPositions,
                    ownPositions,
                    gridMap);
                int escapeCount = escapes.Count;
                score -= escapeCount * parameters.BoardEvalEnemyMotherEscapeWeight;
            }

            // The second-hunter term applies in the endgame or when the enemy is reduced to a lone
            // mother, and is skipped entirely when its weight is zero.
            if ((gamePhase == AiGamePhase.Endgame || AgentHardRules.IsLoneEnemyMotherConversion(gridMap, faction))
                && parameters.BoardEvalSecondHunterConvergeWeight != 0)
            {
                score += ComputeSecondHunterConvergeBonus(
                    enemyMother,
                    ownPositions,
                    parameters.BoardEvalSecondHunterConvergeWeight);
            }

            return score;
        }

        /// <summary>Bonus beam para tiebreaker si dos hunters ya estan acoplados en el mismo bloque del mother enemigo.</summary>
        public static int EvaluateSecondHunterConvergeBonus(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction faction,
            ShipLogicAgentParameters parameters = null,
            AiGamePhase? gamePhase = null)
        {
            if (gridMap == null || faction == Faction.None)
                return 0;

            if (parameters == null)
                parameters = ShipLogicAgentParameters.Default;

            // Only an explicit Endgame phase bypasses the lone-mother check; a null phase still
            // has to pass IsLoneEnemyMotherConversion.
            if (gamePhase != AiGamePhase.Endgame
                && !AgentHardRules.IsLoneEnemyMotherConversion(gridMap, faction))
            {
                return 0;
            }

            if (parameters.BoardEvalSecondHunterConvergeWeight == 0)
                return 0;

            // The enemy mother may be null here; ComputeSecondHunterConvergeBonus then returns 0.
            ILogicSector enemyMother = MotherDefenseEvaluator.FindEnemyMotherSector(faction, gridMap);
            Dictionary<Vector2Int, ILogicSector> ownPositions =
                SimulationGridBuilder.BuildFactionPositions(gridMap, faction);
            return ComputeSecondHunterConvergeBonus(
                enemyMother,
                ownPositions,
                parameters.BoardEvalSecondHunterConvergeWeight);
        }

        /// <summary>
        /// Rewards bringing a second hunter close to the enemy mother by penalising the distance of
        /// the second-closest hunter; the closest hunter's distance does not affect the result.
        /// </summary>
        private static int ComputeSecondHunterConvergeBonus(
            ILogicSector enemyMother,
            IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions,
            int weight)
        {
            if (enemyMother == null || ownPositions == null || weight == 0)
                return 0;

            // Two running minima: a new best pushes the old best down to second, and equal
            // distances fill the second slot, so two hunters both at distance 2 give best 2 and
            // second 2.
            int bestDistance = int.MaxValue;
            int secondBestDistance = int.MaxValue;
            int hunterCount = 0;

            foreach (var pair in ownPositions)
            {
                ILogicSector sector = pair.Value;
                // Only ships that AgentHardRules classifies as lone-mother conversion hunters are
                // counted; all other ships are ignored.
                if (sector == null || !AgentHardRules.IsLoneMotherConversionHunter(sector.ShipInSector))
                    continue;

                hunterCount++;
                int dist = GridCoordinates.HexDistance(sector.AxialCoords, enemyMother.AxialCoords);
                if (dist < bestDistance)
                {
                    secondBestDistance = bestDistance;
                    bestDistance = dist;
                }
                else if (dist < secondBestDistance)
                {
                    secondBestDistance = dist;
                }
            }

            // With fewer than two hunters there is no second distance to measure, so the term
            // stays neutral.
            if (hunterCount < 2 || secondBestDistance == int.MaxValue)
                return 0;

            // Menor distancia del hunter secundario => menor penalty.
            return -secondBestDistance * weight;
        }

        /// <summary>
        /// Accumulates, per enemy bomber, a fixed penalty based on its hex distance from the given
        /// mother; ships of other types add nothing.
        /// </summary>
        private static void BomberThreatContribution(
            ILogicSector mother,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            out int penalty)
        {
            penalty = 0;
            if (mother == null || enemyPositions == null)
                return;

            foreach (var pair in enemyPositions)
            {
                ILogicSector enemy = pair.Value;
                if (enemy == null || enemy.ShipInSector != ShipType.Bomber)
                    continue;

                int dist = GridCoordinates.HexDistance(mother.AxialCoords, enemy.AxialCoords);
                // Adjacent or same-hex bombers take the in-range penalty; farther ones up to
                // MotherInterceptMaxDistance take the approach penalty; for example with range 3,
                // bombers at 1, 3 and 5 add inRange + approach + 0.
                if (dist <= 1)
                    penalty += parameters.BoardEvalBomberInRangePenalty;
                else if (dist <= parameters.MotherInterceptMaxDistance)
                    penalty += parameters.BoardEvalBomberApproachPenalty;
            }
        }

        /// <summary>
        /// Combines a mobility difference, a contact-pressure term and a center-control difference,
        /// each with its own weight; how mobility and center control are measured depends on the
        /// phase.
        /// </summary>
        private static int ComputeMobilitySpaceDelta(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction faction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            AiGamePhase? gamePhase)
        {
            int ownMobility;
            int enemyMobility;
            int centerControl;

            // The opening scoring is used when the phase is Opening, or when no phase is given or
            // the phase is Endgame and IsOpeningPhase reports an opening; Middlegame always uses
            // the general scoring.
            if (gamePhase == AiGamePhase.Opening
                || (gamePhase != AiGamePhase.Middlegame && AgentHardRules.IsOpeningPhase(gridMap, false)))
            {
                (int ownReach, int ownControl) = SumCrudeMobilityAndOpeningCenterControl(ownPositions, gridMap);
                (int enemyReach, int enemyControl) = SumCrudeMobilityAndOpeningCenterControl(enemyPositions, gridMap);
                ownMobility = ownReach;
                enemyMobility = enemyReach;
                // Integer division truncates toward zero, so a control difference of 7 adds 1 and
                // -7 adds -1.
                centerControl = (ownControl - enemyControl) / 4;
            }
            else
            {
                ownMobility = SumCrudeMobility(ownPositions, gridMap);
                enemyMobility = SumCrudeMobility(enemyPositions, gridMap);
                centerControl = EstimateCenterControl(ownPositions) - EstimateCenterControl(enemyPositions);
            }

            // Mobility counts are capped per faction by the samplers, so a side with more than
            // eight non-mother ships is not rewarded for the extra ones.
            int mobilityScore = (ownMobility - enemyMobility) * parameters.BoardEvalMobilityWeight;

            // Contact pressure depends only on the distance between the two sides' centroids, so
            // it is the same whichever faction is evaluated.
            int contactPressure = EstimateContactPressure(ownPositions, enemyPositions);
            return mobilityScore
                   + contactPressure * parameters.BoardEvalContactWeight
                   + centerControl * parameters.BoardEvalCenterWeight;
        }

        /// <summary>Reachable + attackable sobre la misma grilla (sin candidatos de misil).</summary>
        private static int SumCrudeMobility(
            IReadOnlyDictionary<Vector2Int, ILogicSector> positions,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            // Counts reachable and attackable sectors for up to eight non-mother ships; which
            // ships are sampled follows the dictionary's enumeration order.
            if (positions == null || gridMap == null)
                return 0;

            int total = 0;
            int sampled = 0;

            foreach (var pair in positions)
            {
                ILogicSector sector = pair.Value;
                if (sector == null || sector.ShipInSector == ShipType.None || sector.ShipInSector == ShipType.Mother)
                    continue;

                (List<ILogicSector> reachable, List<ILogicSector> attackable) =
                    MovementRules.GetReachableAndAttackableSectors(sector, gridMap);

                int attackCount = attackable?.Count ?? 0;
                int reachCount = reachable?.Count ?? 0;
                // A sector that is both reachable and attackable for a ship is counted once in
                // each list, and overlap between ships is not removed.
                total += reachCount + attackCount;
                sampled++;
                if (sampled >= 8)
                    break;
            }

            return total;
        }

        /// <summary>
        /// Movilidad (reach + ataques) y control geometrico del centro compartido.
        /// </summary>
        private static (int reachTotal, int centerControl) SumCrudeMobilityAndOpeningCenterControl(
            IReadOnlyDictionary<Vector2Int, ILogicSector> positions,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap)
        {
            // Same sampling as SumCrudeMobility, but also collects the central sectors the sampled
            // ships can reach or attack.
            if (positions == null || gridMap == null)
                return (0, 0);

            int reachTotal = 0;
            // Hash sets remove duplicates across ships, so a central sector reached by several
            // ships counts only once.
            var centralControlled = new HashSet<Vector2Int>();
            var passageCentralControlled = new HashSet<Vector2Int>();
            int sampled = 0;

            foreach (var pair in positions)
            {
                ILogicSector sector = pair.Value;
                if (sector == null || sector.ShipInSector == ShipType.None || sector.ShipInSector == ShipType.Mother)
                    continue;

                (List<ILogicSector> reachable, List<ILogicSector> attackable) =
                    MovementRules.GetReachableAndAttackableSectors(sector, gridMap);

                reachTotal += (reachable?.Count ?? 0) + (attackable?.Count ?? 0);
                if (reachable != null)
                    AddCentralControlFromList(reachable, gridMap, centralControlled, passageCentralControlled);
                if (attackable != null)
                    AddCentralControlFromList(attackable, gridMap, centralControlled, passageCentralControlled);

                sampled++;
                if (sampled >= 8)
                    break;
            }

            // Passage sectors are recorded only after passing the central test, so each one is
            // counted in both sets and weighs twice.
            int control = centralControlled.Count + passageCentralControlled.Count;
            return (reachTotal, control);
        }

        /// <summary>
        /// Adds each listed sector that qualifies as opening central control, and additionally
        /// marks it as a passage when it also passes the passage test.
        /// </summary>
        private static void AddCentralControlFromList(
            List<ILogicSector> sectors,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            HashSet<Vector2Int> centralControlled,
            HashSet<Vector2Int> passageCentralControlled)
        {
            if (sectors == null || gridMap == null)
                return;

            foreach (ILogicSector sector in sectors)
            {
                if (sector == null || !AgentHardRules.IsOpeningCentralControlSector(sector, gridMap))
                    continue;

                centralControlled.Add(sector.AxialCoords);
                if (AgentHardRules.IsOpeningCentralPassageSector(sector, gridMap))
                    passageCentralControlled.Add(sector.AxialCoords);
            }
        }

        /// <summary>Presion de contacto: centroides ofensivos cercanos (sin predecir jugadas enemigas).</summary>
        private static int EstimateContactPressure(
            IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions)
        {
            if (ownPositions == null || enemyPositions == null
                                      || ownPositions.Count == 0 || enemyPositions.Count == 0)
            {
                return 0;
            }

            // A side whose map holds only empty sectors has no centroid, and contact pressure is
            // then zero.
            if (!TryFactionCentroid(ownPositions, out Vector2Int ownCentroid)
                || !TryFactionCentroid(enemyPositions, out Vector2Int enemyCentroid))
            {
                return 0;
            }

            int distance = GridCoordinates.HexDistance(ownCentroid, enemyCentroid);
            return Mathf.Max(0, 8 - distance);
        }

        /// <summary>
        /// Averages the position keys of non-empty sectors, mothers included, and rounds each axis
        /// with Mathf.RoundToInt; for example keys (0,0), (2,2) and (1,4) give (1,2).
        /// </summary>
        private static bool TryFactionCentroid(
            IReadOnlyDictionary<Vector2Int, ILogicSector> positions,
            out Vector2Int centroid)
        {
            centroid = default;
            int sumX = 0;
            int sumY = 0;
            int count = 0;
            foreach (var pair in positions)
            {
                ILogicSector sector = pair.Value;
                if (sector == null || sector.ShipInSector == ShipType.None)
                    continue;
                sumX += pair.Key.x;
                sumY += pair.Key.y;
                count++;
            }

            if (count <= 0)
                return false;

            // The average is taken on raw axial components, so the centroid may be a coordinate
            // that holds no sector on the board.
            centroid = new Vector2Int(
                Mathf.RoundToInt(sumX / (float)count),
                Mathf.RoundToInt(sumY / (float)count));
            return true;
        }

        /// <summary>Control del centro del tablero (hasta 3 saltos respecto del origen).</summary>
        private static int EstimateCenterControl(IReadOnlyDictionary<Vector2Int, ILogicSector> positions)
        {
            if (positions == null)
                return 0;

            int score = 0;
            foreach (Vector2Int coords in positions.Keys)
            {
                int dist = GridCoordinates.HexDistance(coords, Vector2Int.zero);
                score += Mathf.Max(0, ShipLogicAgentScoring.CenterControlMaxDistance - dist);
            }

            return score;
        }

        /// <summary>
        /// Valor posicional de drones (propio vs rival): cercania a promocion, avance en eje r
        /// y bono por promocion inminente (distancia 0–1).
        /// </summary>
        private static int ComputeDroneStructureDelta(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction faction,
            ShipLogicAgentParameters parameters)
        {
            int own = ScoreDrones(gridMap, faction, parameters);
            int enemy = ScoreDrones(gridMap, Opposite(faction), parameters);
            return own - enemy;
        }

        /// <summary>
        /// Proximidad a la zona de promocion mas avance en eje r
        /// (Red asciende en eje r; Blue desciende en eje r).
        /// </summary>
        private static int ScoreDrones(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction faction,
            ShipLogicAgentParameters parameters)
        {
            int sum = 0;
            foreach (KeyValuePair<Vector2Int, ILogicSector> pair in gridMap)
            {
                ILogicSector sector = pair.Value;
                if (sector == null || sector.ShipInSector != ShipType.Drone || sector.ShipFaction != faction)
                    continue;

                int distance = PromotionRules.GetPromotionDistance(sector.AxialCoords, faction, gridMap);
                // Drones with no promotion distance are skipped entirely, so they also get no
                // advancement score.
                if (distance == int.MaxValue)
                    continue;

                if (distance <= parameters.DronePromotionZoneMaxDistance)
                {
                    // For example with zone max 3, proximity weight 10 and distance 1: (3-1)*10 =
                    // 20, plus the imminent bonus because the distance is at most 1.
                    sum += (parameters.DronePromotionZoneMaxDistance - distance)
                           * parameters.BoardEvalDronePromotionProximityWeight;
                    if (distance <= 1)
                        sum += parameters.BoardEvalDroneImminentPromotionBonus;
                }

                // Advancement is the raw y coordinate, negated for Blue, so it can be negative for
                // drones on their own side of the origin.
                int rAdvancement = faction == Faction.Blue ? -sector.AxialCoords.y : sector.AxialCoords.y;
                sum += rAdvancement * parameters.BoardEvalDroneAdvancementWeight;
            }

            return sum;
        }

        /// <summary>
        /// Own escort compactness minus the enemy's, with both sides scored by the same rule around
        /// their own mother.
        /// </summary>
        private static int ComputeFormationDelta(
            ILogicSector ownMother,
            ILogicSector enemyMother,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters)
        {
            int ownCompact = ScoreEscortCompactness(ownMother, gridMap, parameters);
            int enemyCompact = ScoreEscortCompactness(enemyMother, gridMap, parameters);
            return ownCompact - enemyCompact;
        }

        /// <summary>
        /// The faction is read from the mother sector itself, so the score counts ships allied to
        /// whichever mother is passed in.
        /// </summary>
        private static int ScoreEscortCompactness(
            ILogicSector mother,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters)
        {
            if (mother == null || gridMap == null)
                return 0;

            int score = 0;
            Faction faction = mother.ShipFaction;

            foreach (KeyValuePair<Vector2Int, ILogicSector> pair in gridMap)
            {
                ILogicSector sector = pair.Value;
                if (sector == null || sector.ShipInSector == ShipType.None || sector.ShipInSector == ShipType.Mother)
                    continue;
                if (sector.ShipFaction != faction)
                    continue;

                int dist = GridCoordinates.HexDistance(sector.AxialCoords, mother.AxialCoords);
                // Closer escorts score more, and one at exactly the limit still scores one unit;
                // for example limit 3, distance 1 and weight 5 give (3-1+1)*5 = 15.
                if (dist <= parameters.MotherEscortMaxDistance)
                    score += (parameters.MotherEscortMaxDistance - dist + 1) * parameters.BoardEvalFormationCompactWeight;
            }

            return score;
        }

        /// <summary>
        /// Fixed weight of 150 per exposure point: for example enemy exposure 3 and own exposure 2
        /// give 150.
        /// </summary>
        private static int ComputeHazardDelta(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction faction,
            Faction enemy)
        {
            int ownExposure = CountHazardExposure(gridMap, faction);
            int enemyExposure = CountHazardExposure(gridMap, enemy);
            return (enemyExposure - ownExposure) * 150;
        }

        /// <summary>
        /// Counts hazard points for every ship of the faction, mothers included: 2 for a survival
        /// turn limit and 3 for sitting in a black hole, so a ship with both scores 5.
        /// </summary>
        private static int CountHazardExposure(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction faction)
        {
            int count = 0;
            foreach (var pair in gridMap)
            {
                ILogicSector sector = pair.Value;
                if (sector == null || sector.ShipInSector == ShipType.None || sector.ShipFaction != faction)
                    continue;
                if (sector.SurvivalTurnLimit)
                    count += 2;
                if (sector.CelestialBodyInSector == Planet.CelestialBodyType.BlackHole)
                    count += 3;
            }

            return count;
        }

        /// <summary>
        /// Any faction other than Red maps to Red, so callers exclude Faction.None before relying
        /// on this.
        /// </summary>
        private static Faction Opposite(Faction faction)
        {
            return faction == Faction.Red ? Faction.Blue : Faction.Red;
        }
    }
}
