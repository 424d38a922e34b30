/*
 * Decides agent hard rules on a hex grid: a forced escort-blocking line against a lone enemy
 * mother, an approach move toward the enemy mother, and whether a piece is hanging (under capture
 * threat) and can save itself. IsOwnPieceUnderCaptureThreat is the shared gate: the bomber skip
 * rule, the hanging-type tests, HasAcceptableHangingSelfSave and the max-value scans all call it
 * before doing more work. Self-save tries options in a fixed order, from profitable captures down
 * to a fallback escape, and stops at the first that succeeds. ShouldPrioritizeDefendTrappedHanging
 * compares two maxima of base internal value: one over trapped allies and one over allies that can
 * save themselves. Hypothetical positions are tested on simulated grids built from gridMap rather
 * than by editing it in place.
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
    /// <summary>
    /// Regole agent con priorità assoluta su mosse libere, risposte al minimax e filtri di sicurezza aggiuntivi.
    /// </summary>
    public static partial class AgentHardRules
    {
        /// <summary>
        /// Returns None unless the grid exists, own faction is set, no own mate was detected, the
        /// enemy mother is a lone conversion target and its escorts block its escapes. Only then
        /// does it run the escort minimax analyzer and convert its result.
        /// </summary>
        public static EscortDetectResult DetectBlockingEscortLine(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction ownFaction,
            MateDetectResult ownMateDetect,
            ShipLogicAgentParameters parameters = null)
        {
            if (gridMap == null || ownFaction == Faction.None) return EscortDetectResult.None;
            // Any own mate detection takes precedence, so escort analysis runs only when there is
            // no mate line at all.
            if (ownMateDetect.Level != MateDetectLevel.None) return EscortDetectResult.None;
            if (!IsLoneEnemyMotherConversion(gridMap, ownFaction, out ILogicSector enemyMother) ||
                enemyMother == null)
                return EscortDetectResult.None;

            // Positions of the enemy mother's own faction, needed to test whether its escorts
            // occupy the hexes it could escape to.
            var enemyPositions = SimulationGridBuilder.BuildFactionPositions(gridMap, enemyMother.ShipFaction);
            if (!HasEscortBlockingMotherEscapes(enemyMother, gridMap, enemyPositions))
                return EscortDetectResult.None;

            // The minimax search runs only after the cheaper checks above have passed.
            EscortMinimaxResult escortMinimax = EscortBlockingMinimaxAnalyzer.Analyze(gridMap, ownFaction, parameters);
            return EscortBlockingMinimaxAnalyzer.ToDetectResult(escortMinimax);
        }

        /// <summary>
        /// Acts only when the detection is forced, has a first step, and this ship is the actor
        /// that step names. Returns true only when that step is an attack and its target is among
        /// the legal attacks.
        /// </summary>
        public static bool TryApplyEscortDetectFirstStep(
            in EscortDetectResult detect,
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyList<ILogicSector> validAttacks,
            out ILogicSector forcedAttack,
            out ILogicSector forcedMove)
        {
            forcedAttack = null;
            forcedMove = null;
            // Each ship can call this, and the coordinate match makes sure that only the ship
            // named by the line acts on it.
            if (!detect.IsForced || !detect.FirstStep.HasValue || shipSector == null ||
                shipSector.AxialCoords != detect.FirstStep.ActorCoords)
                return false;

            MateLineFirstStep step = detect.FirstStep;
            if (step.IsAttack)
            {
                // The analyzer's target must also be a legal attack for this ship; if it is not in
                // validAttacks, nothing is forced and the result is false.
                forcedAttack = FindSectorByCoords(validAttacks, step.TargetOrDestinationCoords);
                return forcedAttack != null;
            }

            return false;
        }

        /// <summary>
        /// Sulla madre nemica: avvicina un ally per unire attacco e difesa entrambi a gittata.
        /// </summary>
        internal static bool TryFindAssemblingApproachToAttackRange(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            out ILogicSector approachMove)
        {
            // Each legal move that keeps or reduces distance to the enemy mother, passes the
            // exposure guard and has a companion nearby is simulated. It scores 3 if the moved
            // ship can make a worthwhile attack on a blocking escort, 2 on any other non-mother
            // enemy, 1 on the mother itself, otherwise 0.
            approachMove = null;
            if (shipSector == null || validMoves == null || gridMap == null || parameters == null)
                return false;

            ILogicSector motherSector =
                MotherDefenseEvaluator.FindEnemyMotherSector(shipSector.ShipFaction, gridMap);
            if (motherSector == null)
                return false;

            // Every enemy piece except the mother; the mother is scored separately, as the lowest
            // tier.
            var enemyAttackers = new List<ILogicSector>();
            if (enemyPositions != null)
            {
                foreach (ILogicSector e in enemyPositions.Values)
                {
                    if (e != null && e.ShipInSector != ShipType.None && e.ShipInSector != ShipType.Mother)
                        enemyAttackers.Add(e);
                }
            }

            // Escort coordinates go into a set so that each candidate's escort check is a
            // constant-time lookup.
            List<ILogicSector> blockingEscorts = CollectBlockingMotherEscorts(motherSector, gridMap, enemyPositions);
            var blockingEscortCoords = new HashSet<Vector2Int>();
            for (int i = 0; i < blockingEscorts.Count; i++)
            {
                if (blockingEscorts[i] != null)
                    blockingEscortCoords.Add(blockingEscorts[i].AxialCoords);
            }

            // Built once, before the loop, and shared by the exposure check of every candidate.
            AllyExposureAfterMoveGuard.BeforeCache beforeCache =
                AllyExposureAfterMoveGuard.BeforeCache.Create(
                    shipSector.ShipFaction, null, gridMap, enemyPositions, parameters);

            var candidates =
                new List<(ILogicSector sector, int score, bool survivesTurnLimit, int distToFriendly)>(8);

            int currentMotherDist = GridCoordinates.HexDistance(shipSector.AxialCoords, motherSector.AxialCoords);
            for (int i = 0; i < validMoves.Count; i++)
            {
                ILogicSector candidate = validMoves[i];
                if (candidate == null)
                    continue;
                // Moves that increase hex distance to the mother are dropped, while equal distance
                // is kept. Example: at distance 4, a candidate at 4 stays in and one at 5 is
                // skipped.
                if (GridCoordinates.HexDistance(candidate.AxialCoords, motherSector.AxialCoords) > currentMotherDist)
                    continue;
                if (AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                        shipSector, candidate, gridMap, enemyPositions, parameters, beforeCache, null))
                    continue;
                // Requires another piece near the destination, so the approach keeps the formation
                // assembled.
                if (!HasAssemblingCompanionNear(candidate.AxialCoords, shipSector, gridMap))
                    continue;

                // The mover is a copy of the ship placed at the candidate hex, and simGrid is the
                // board after that move. Targets are read from simGrid so that attack checks see
                // post-move positions.
                HeadlessLogicSector mover =
                    SimulationGridBuilder.CreateHypotheticalDefender(shipSector, candidate);
                Dictionary<Vector2Int, ILogicSector> simGrid =
                    SimulationGridBuilder.BuildGridAfterHypotheticalMove(shipSector, candidate, gridMap, mover);
                if (simGrid == null)
                    continue;

                int score = 0;
                // The tiers are exclusive: a lower tier is tried only when the higher ones scored
                // 0, so the final score is exactly 3, 2, 1 or 0 and never a sum.
                if (blockingEscortCoords.Count > 0)
                {
                    foreach (ILogicSector e in enemyAttackers)
                    {
                        if (e == null || !blockingEscortCoords.Contains(e.AxialCoords))
                            continue;
                        if (!simGrid.TryGetValue(e.AxialCoords, out ILogicSector eSim))
                            continue;
                        if (!MotherDefenseEvaluator.IsSectorAttackableFrom(mover, eSim, simGrid))
                            continue;
                        if (!AttackScoring.IsAttackWorthwhile(mover, eSim, simGrid, formationAttackBonus, parameters, enemyPositions))
                            continue;
                        score += 3;
                        break;
                    }
                }

                if (score == 0)
                {
                    foreach (ILogicSector e in enemyAttackers)
                    {
                        // Blocking escorts are also in enemyAttackers, so reaching here means no
                        // escort attack was worthwhile and any other enemy may qualify.
                        if (!simGrid.TryGetValue(e.AxialCoords, out ILogicSector eSim))
                            continue;
                        if (!MotherDefenseEvaluator.IsSectorAttackableFrom(mover, eSim, simGrid))
                            continue;
                        if (!AttackScoring.IsAttackWorthwhile(mover, eSim, simGrid, formationAttackBonus, parameters, enemyPositions))
                            continue;
                        score += 2;
                        break;
                    }
                }

                // Attacking the mother itself is the last resort and scores 1.
                if (score == 0)
                {
                    if (simGrid.TryGetValue(motherSector.AxialCoords, out ILogicSector mSim) &&
                        MotherDefenseEvaluator.IsSectorAttackableFrom(mover, mSim, simGrid) &&
                        AttackScoring.IsAttackWorthwhile(mover, mSim, simGrid, formationAttackBonus, parameters, enemyPositions))
                        score += 1;
                }

                // Candidates that scored 0 are discarded; for the rest, the distance to the
                // nearest friendly combat piece is stored as the tie-breaker.
                if (score > 0)
                {
                    int distToFriendly = MinDistanceToFriendlyCombatPiece(
                        candidate.AxialCoords, shipSector, gridMap);
                    candidates.Add((candidate, score, candidate.SurvivalTurnLimit, distToFriendly));
                }
            }

            if (candidates.Count == 0)
                return false;

            // If any candidate has SurvivalTurnLimit false, every candidate with it true is
            // excluded from selection; if all have it true, all stay eligible.
            bool anyNonTerminal = false;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (!candidates[i].survivesTurnLimit)
                {
                    anyNonTerminal = true;
                    break;
                }
            }

            int bestScore = 0;
            int bestDistFriendly = int.MaxValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                (ILogicSector sector, int score, bool survivesTurnLimit, int distToFriendly) =
                    candidates[i];
                if (anyNonTerminal && survivesTurnLimit)
                    continue;
                // Highest score wins and ties go to the smaller friendly distance, so (3, dist 2)
                // then (3, dist 1) picks the second. On a full tie the strict comparison keeps the
                // earlier one.
                if (score > bestScore || (score == bestScore && distToFriendly < bestDistFriendly))
                {
                    bestScore = score;
                    bestDistFriendly = distToFriendly;
                    approachMove = sector;
                }
            }

            // At least one candidate is always eligible and every score is above the initial 0, so
            // this is true whenever candidates was non-empty.
            return approachMove != null;
        }

        /// <summary>
        /// True only in endgame-hunter mode, for a ship that MayForceStringiMove accepts, and while
        /// an enemy mother is on the grid.
        /// </summary>
        static bool ShouldRequireEscapeCutForStringi(
            ILogicSector shipSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            bool endgameHunter)
        {
            if (!endgameHunter || !MayForceStringiMove(shipSector) || gridMap == null)
                return false;
            return MotherDefenseEvaluator.FindEnemyMotherSector(shipSector.ShipFaction, gridMap) != null;
        }

        /// <summary>
        /// Primario multi-pezzo che si sposta in una hex catturabile subito dopo dall'avversario.
        /// </summary>
        public static bool IsStringiMoveImmediatelyCapturable(
            ILogicSector shipSector,
            ILogicSector destination,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters)
        {
            // Pieces that are not primary mate executors are outside this rule and always get
            // false.
            if (shipSector == null || destination == null || gridMap == null ||
                !IsPrimaryMateExecutor(shipSector.ShipInSector))
                return false;

            if (parameters == null)
                parameters = ShipLogicAgentParameters.Default;
            // A move that delivers checkmate to the enemy mother is never reported as capturable,
            // whatever threat the destination faces.
            if (SuicideMoveGuard.WouldMoveDeliverCheckmateToEnemyMother(shipSector, destination, gridMap))
                return false;

            // Enemy positions are optional; when null, they are built from the grid for the
            // faction opposite the ship's.
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyMap =
                enemyPositions ?? SimulationGridBuilder.BuildFactionPositions(
                    gridMap, SimulationGridBuilder.OppositeFaction(shipSector.ShipFaction));
            // With no enemies on the board, nothing can capture the piece.
            if (enemyMap == null || enemyMap.Count == 0)
                return false;

            // A destination lethal on the very next enemy turn is always flagged.
            if (EnemyThreatLookahead.WouldBeDestroyedByEnemyNextTurn(
                    shipSector, destination, gridMap, enemyMap, parameters))
                return true;

            // The two-turn check runs only when both lookahead flags are enabled in parameters.
            return parameters.EnableTwoTurnLookahead
                && parameters.BlockTwoTurnLethalDestinations
                && EnemyThreatLookahead.WouldBeDestroyedByEnemyWithinTwoTurns(
                    shipSector, destination, gridMap, enemyMap, parameters);
        }

        /// <summary>
        /// True only for a bomber that is under capture threat and has no acceptable self-save.
        /// Non-bombers, unthreatened bombers and bombers that can save themselves all get false.
        /// </summary>
        public static bool ShouldSkipBomberStringiDueToHangingYield(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus = 0)
        {
            if (shipSector == null || shipSector.ShipInSector != ShipType.Bomber)
                return false;
            if (gridMap == null || enemyPositions == null)
                return false;

            if (parameters == null)
                parameters = ShipLogicAgentParameters.Default;

            if (!IsOwnPieceUnderCaptureThreat(shipSector, gridMap, enemyPositions, parameters))
                return false;

            return !HasAcceptableHangingSelfSave(
                shipSector, validMoves, validAttacks, gridMap, enemyPositions, parameters, formationAttackBonus);
        }

        /// <summary>
        /// Attackers are pieces of attackingFaction that can attack the contested sector as it
        /// stands. Defenders are pieces of the opposite faction that could attack that sector once
        /// an attacker's piece stands on it, which is the number of possible recaptures.
        /// </summary>
        public static void CountAttackersAndDefenders(
            ILogicSector contestedSector,
            Faction attackingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            out int attackers,
            out int defenders)
        {
            attackers = 0;
            defenders = 0;
            if (contestedSector == null || gridMap == null || attackingFaction == Faction.None)
                return;

            Faction defenderFaction = SimulationGridBuilder.OppositeFaction(attackingFaction);

            foreach (ILogicSector attacker in gridMap.Values)
            {
                if (attacker == null || attacker.ShipInSector == ShipType.None || attacker.ShipFaction != attackingFaction)
                    continue;
                if (MotherDefenseEvaluator.IsSectorAttackableFrom(attacker, contestedSector, gridMap))
                    attackers++;
            }

            // The copy keeps the contested sector's terrain attributes but puts a minimal drone of
            // the attacking faction on it, with every stat set to 1. The defender count therefore
            // reflects recapture reach onto that hex rather than the stats of its current
            // occupant.
            var contestedHypothetical = new HeadlessLogicSector(
                contestedSector.AxialCoords,
                contestedSector.SectorTypeZone,
                contestedSector.CoordinateScacchistica,
                contestedSector.SurvivalTurnLimit,
                contestedSector.CanAttackOrAttaccabele,
                contestedSector.IsTeamSpawn);
            contestedHypothetical.SetShipState(ShipType.Drone, attackingFaction);
            contestedHypothetical.SetShipData(new ShipData
            {
                attack = 1,
                maxAttack = 1,
                shiphull = 1,
                shields = 0,
                maxDefense = 1,
                horizontalMovement = 1,
                verticalMovement = 1,
                obliqueMovement = 1
            });

            // The hypothetical occupant is written into the dictionary returned by the clone call,
            // not into gridMap.
            Dictionary<Vector2Int, ILogicSector> cloned =
                SimulationGridBuilder.CloneGridMapForSimulation(gridMap);
            cloned[contestedSector.AxialCoords] = contestedHypothetical;

            foreach (ILogicSector defender in gridMap.Values)
            {
                if (defender == null || defender.ShipInSector == ShipType.None ||
                    defender.ShipFaction != defenderFaction)
                    continue;
                // The contested sector's own occupant is not counted as its own defender.
                if (defender.AxialCoords == contestedSector.AxialCoords)
                    continue;
                if (!cloned.TryGetValue(defender.AxialCoords, out ILogicSector defSim))
                    continue;
                // The loop walks the original grid, but reach is tested with the simulated
                // defender against the simulated occupant on the cloned grid.
                if (MotherDefenseEvaluator.IsSectorAttackableFrom(defSim, contestedHypothetical, cloned))
                    defenders++;
            }
        }

        /// <summary>
        /// True only when the attack is a certain kill, has a valid resolution, leaves the attacker
        /// dead afterward, and the exchange gap delta from base values is negative. Empty and
        /// mother targets are never counted as unfavorable here.
        /// </summary>
        public static bool IsUnfavorableExchange(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null,
            int formationAttackBonus = 0)
        {
            if (attackerSector == null || targetSector == null || gridMap == null ||
                targetSector.ShipInSector == ShipType.None ||
                targetSector.ShipInSector == ShipType.Mother)
                return false;

            if (parameters == null)
                parameters = ShipLogicAgentParameters.Default;

            // An attack that is not a certain kill is outside this rule and returns false.
            if (!AttackScoring.IsCertainKillTarget(attackerSector, targetSector, gridMap, formationAttackBonus))
                return false;

            (AttackResolution attackResolution, bool remoteAttack) =
                EnemyThreatLookahead.SelectBestAttackResolution(
                    attackerSector, targetSector, gridMap, parameters, formationAttackBonus, enemyPositions);
            if (!attackResolution.IsValid)
                return false;
            if (!EnemyThreatLookahead.WouldAttackerDieAfterResolution(
                    attackerSector, targetSector, gridMap, enemyPositions, attackResolution, remoteAttack, parameters))
                return false;

            // The base values of attacker and target feed the gap computation, and a result below
            // zero marks the trade as unfavorable.
            return MaterialBalanceEvaluator.ComputeExchangeGapDelta(
                GetBaseInternalValue(attackerSector), GetBaseInternalValue(targetSector), true) < 0;
        }

        /// <summary>
        /// Empty sectors and mothers are never reported as threatened. Otherwise the sector's own
        /// exposure flag, or any single enemy posing a lethal threat that is not a covered
        /// non-losing capture, makes the result true.
        /// </summary>
        public static bool IsOwnPieceUnderCaptureThreat(
            ILogicSector shipSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null)
        {
            if (shipSector == null || shipSector.ShipInSector == ShipType.None ||
                shipSector.ShipInSector == ShipType.Mother || gridMap == null || enemyPositions == null)
                return false;

            if (parameters == null)
                parameters = ShipLogicAgentParameters.Default;

            // The precomputed exposure flag short-circuits the scan over enemies.
            if (shipSector.IsExposedToImmediateCounterattack)
                return true;

            foreach (ILogicSector enemy in enemyPositions.Values)
            {
                if (enemy == null || enemy.ShipInSector == ShipType.None)
                    continue;
                if (!IsLethalStayThreat(enemy, shipSector, gridMap, parameters))
                    continue;
                // A lethal capture is ignored when it is defended in melee and the capturing enemy
                // is worth at least as much as our piece. Example: an enemy worth 5 taking our
                // piece worth 3, with recapture available, is not a threat; an enemy worth 2
                // taking our 5 still is.
                if (IsCoveredNonLosingCapture(enemy, shipSector, gridMap, parameters))
                    continue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The attacker must be able to reach the defender. A certain kill using the attacker's
        /// potential formation bonus is enough; otherwise the next-turn destruction test decides.
        /// </summary>
        static bool IsLethalStayThreat(
            ILogicSector attacker,
            ILogicSector defender,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters)
        {
            if (!MotherDefenseEvaluator.IsSectorAttackableFrom(attacker, defender, gridMap))
                return false;

            int formationBonus = AttackRules.GetPotentialFormationAttackBonus(attacker, gridMap);
            if (AttackScoring.IsCertainKillTarget(attacker, defender, gridMap, formationBonus))
                return true;

            // The enemy map passed to the destruction test holds only this attacker, so the test
            // measures its threat alone.
            var singleAttacker = new Dictionary<Vector2Int, ILogicSector> { [attacker.AxialCoords] = attacker };
            return ShipLogicAgent.WouldBeDestroyedByEnemyNextTurnOnGrid(defender, gridMap, singleAttacker);
        }

        /// <summary>
        /// Requires a valid best resolution and a capture that is defended in melee. The attacker's
        /// effective value must also be at least the defender's.
        /// </summary>
        static bool IsCoveredNonLosingCapture(
            ILogicSector attacker,
            ILogicSector defender,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters)
        {
            int formationBonus = AttackRules.GetPotentialFormationAttackBonus(attacker, gridMap);
            (AttackResolution attackResolution, bool remoteAttack) =
                EnemyThreatLookahead.SelectBestAttackResolution(
                    attacker, defender, gridMap, parameters, formationBonus);
            if (!attackResolution.IsValid)
                return false;
            if (!AttackScoring.IsMeleeCaptureDefended(attacker, defender, gridMap, attackResolution, remoteAttack))
                return false;

            int attackerValue = ShipLogicAgent.GetEffectiveInternalValue(attacker, gridMap, parameters);
            int defenderValue = ShipLogicAgent.GetEffectiveInternalValue(defender, gridMap, parameters);
            // Equal values count as non-losing, so a like-for-like trade is not treated as a
            // threat.
            return attackerValue >= defenderValue;
        }

        /// <summary>
        /// Only Warp, Cruiser, Destroyer and Drone qualify; every other type returns false.
        /// </summary>
        public static bool IsProtectableHangingType(ShipType shipType)
        {
            return shipType == ShipType.Warp || shipType == ShipType.Cruiser ||
                shipType == ShipType.Destroyer || shipType == ShipType.Drone;
        }

        /// <summary>
        /// Requires a protectable type, an active capture threat and at least one undefended melee
        /// threat.
        /// </summary>
        public static bool IsMeleeUndefendedProtectableHanging(
            ILogicSector allySector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null)
        {
            if (allySector == null || !IsProtectableHangingType(allySector.ShipInSector) ||
                gridMap == null || enemyPositions == null)
                return false;

            if (parameters == null)
                parameters = ShipLogicAgentParameters.Default;

            if (!IsOwnPieceUnderCaptureThreat(allySector, gridMap, enemyPositions, parameters))
                return false;

            return HasUndefendedMeleeThreat(allySector, gridMap, enemyPositions, parameters);
        }

        /// <summary>
        /// Only for drones: either an undefended melee threat or an undefended remote threat
        /// qualifies.
        /// </summary>
        public static bool IsUndefendedDroneHanging(
            ILogicSector allySector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null)
        {
            if (allySector == null || allySector.ShipInSector != ShipType.Drone ||
                gridMap == null || enemyPositions == null)
                return false;

            if (parameters == null)
                parameters = ShipLogicAgentParameters.Default;

            if (!IsOwnPieceUnderCaptureThreat(allySector, gridMap, enemyPositions, parameters))
                return false;

            return HasUndefendedMeleeThreat(allySector, gridMap, enemyPositions, parameters)
                || HasUndefendedRemoteThreat(allySector, gridMap, enemyPositions, parameters);
        }

        /// <summary>
        /// Pezzo proteggibile in minaccia senza difesa e senza fuga sicura.
        /// </summary>
        public static bool IsTrappedUndefendedProtectableHanging(
            ILogicSector allySector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null)
        {
            // Trapped means undefended and hanging, and also having no self-save among the piece's
            // own reachable and attackable sectors, evaluated with formation bonus 0.
            if (!IsUndefendedProtectableHanging(allySector, gridMap, enemyPositions, parameters))
                return false;

            if (parameters == null)
                parameters = ShipLogicAgentParameters.Default;

            (List<ILogicSector> validMoves, List<ILogicSector> validAttacks) =
                MovementRules.GetReachableAndAttackableSectors(allySector, gridMap);
            return !HasAcceptableHangingSelfSave(
                allySector, validMoves, validAttacks, gridMap, enemyPositions, parameters, 0);
        }

        /// <summary>
        /// Returns false both when no save exists and when the piece is not threatened at all, so
        /// false alone does not mean trapped. Options are tried in order and the first success
        /// returns true.
        /// </summary>
        public static bool HasAcceptableHangingSelfSave(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null,
            int formationAttackBonus = 0)
        {
            if (shipSector == null || gridMap == null || enemyPositions == null)
                return false;

            if (parameters == null)
                parameters = ShipLogicAgentParameters.Default;

            if (!IsOwnPieceUnderCaptureThreat(shipSector, gridMap, enemyPositions, parameters))
                return false;

            // Null move or attack lists become empty lists, so every helper below receives a list.
            if (validMoves == null)
                validMoves = new List<ILogicSector>();
            if (validAttacks == null)
                validAttacks = new List<ILogicSector>();

            // A capture worth more than the piece itself is the preferred save.
            if (TryFindCaptureBeatingOwnValue(
                    shipSector, validAttacks, gridMap, parameters, formationAttackBonus, out _))
                return true;

            // A free capture counts only if the captured piece's effective value is at least our
            // own. Example: our value 4 and a free capture worth 3 fails here and falls through to
            // the next option.
            if (TryFindBestFreeCapture(
                    shipSector, validAttacks, gridMap, enemyPositions, parameters, formationAttackBonus, out ILogicSector freeCapture)
                && ShipLogicAgent.GetEffectiveInternalValue(freeCapture, gridMap, parameters)
                >= ShipLogicAgent.GetEffectiveInternalValue(shipSector, gridMap, parameters))
                return true;

            // Capturing the threatening enemy only counts as a save when it is a certain kill.
            if (TryFindCaptureOfThreateningEnemy(
                    shipSector, validAttacks, gridMap, enemyPositions, parameters, formationAttackBonus, out ILogicSector threatCapture)
                && AttackScoring.IsCertainKillTarget(shipSector, threatCapture, gridMap, formationAttackBonus))
                return true;

            // A safe drone promotion counts as a save before any plain escape is tried.
            if (TryFindImmediateSafeDronePromotionMove(
                    shipSector, validMoves, gridMap, enemyPositions, parameters, out _))
                return true;

            if (TryFindBestSafeHangingEscape(
                    shipSector, validMoves, gridMap, enemyPositions, parameters, out _))
                return true;

            // The fallback escape is the last option, tried only after the safe escape search
            // found nothing.
            return TryPickHangingEscapeFallbackMove(
                shipSector, validMoves, gridMap, enemyPositions, parameters, out _);
        }

        /// <summary>
        /// Scans allies of excludeSector's faction, skipping excludeSector itself, mothers and
        /// unthreatened pieces. Returns the highest base value among those that can save
        /// themselves, or 0 if none can or if excludeSector is null.
        /// </summary>
        public static int MaxHangingSelfSaveBaseInternalValue(
            ILogicSector excludeSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null)
        {
            if (gridMap == null || enemyPositions == null)
                return 0;

            if (parameters == null)
                parameters = ShipLogicAgentParameters.Default;

            Faction friendlyFaction = excludeSector != null ? excludeSector.ShipFaction : Faction.None;
            if (friendlyFaction == Faction.None)
                return 0;

            int best = 0;
            Vector2Int? excludeCoords = excludeSector?.AxialCoords;
            foreach (KeyValuePair<Vector2Int, ILogicSector> kv in gridMap)
            {
                ILogicSector ally = kv.Value;
                if (ally == null || ally.ShipFaction != friendlyFaction || ally.ShipInSector == ShipType.None ||
                    ally.ShipInSector == ShipType.Mother)
                    continue;
                if (excludeCoords.HasValue && kv.Key == excludeCoords.Value)
                    continue;
                if (!IsOwnPieceUnderCaptureThreat(ally, gridMap, enemyPositions, parameters))
                    continue;

                (List<ILogicSector> moves, List<ILogicSector> attacks) =
                    MovementRules.GetReachableAndAttackableSectors(ally, gridMap);
                // Each ally's moves and attacks are regenerated from MovementRules and checked
                // with formation bonus 0, independent of any list the caller holds.
                if (!HasAcceptableHangingSelfSave(ally, moves, attacks, gridMap, enemyPositions, parameters, 0))
                    continue;

                // Base internal value is used, not effective value, so this maximum is on the same
                // measure as the other max scans.
                int value = GetBaseInternalValue(ally);
                if (value > best)
                    best = value;
            }

            return best;
        }

        /// <summary>
        /// True when the most valuable trapped, undefended protectable ally (other than shipSector)
        /// outranks the most valuable threatened ally that can save itself. Example: trapped max 5
        /// against self-save max 3 gives true, while 5 against 5 gives false.
        /// </summary>
        public static bool ShouldPrioritizeDefendTrappedHanging(
            ILogicSector shipSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null)
        {
            int trappedMax = MaxTrappedUndefendedProtectableHangingBaseInternalValue(
                shipSector, gridMap, enemyPositions, parameters);
            // With no trapped ally the result is false and the self-save scan is skipped.
            if (trappedMax <= 0)
                return false;

            int selfSaveMax = MaxHangingSelfSaveBaseInternalValue(
                shipSector, gridMap, enemyPositions, parameters);
            return trappedMax > selfSaveMax;
        }

        /// <summary>
        /// Same scan shape as the self-save maximum, but it keeps allies for which
        /// IsUndefendedProtectableHanging holds. Mothers are not filtered out here, and the faction
        /// can be inferred when excludeSector is null.
        /// </summary>
        public static int MaxUndefendedProtectableHangingBaseInternalValue(
            ILogicSector excludeSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null)
        {
            if (gridMap == null || enemyPositions == null)
                return 0;

            if (parameters == null)
                parameters = ShipLogicAgentParameters.Default;

            Faction friendlyFaction = excludeSector != null ? excludeSector.ShipFaction : Faction.None;
            if (friendlyFaction == Faction.None)
            {
                // The inferred faction is that of the first occupied sector with a faction that is
                // not in enemyPositions, in the grid's iteration order.
                foreach (ILogicSector s in gridMap.Values)
                {
                    if (s != null && s.ShipInSector != ShipType.None &&
                        s.ShipFaction != Faction.None &&
                        !enemyPositions.ContainsKey(s.AxialCoords))
                    {
                        friendlyFaction = s.ShipFaction;
                        break;
                    }
                }
            }

            // If no such sector exists, there is no friendly side to scan and the result is 0.
            if (friendlyFaction == Faction.None)
                return 0;

            int best = 0;
            Vector2Int? excludeCoords = excludeSector?.AxialCoords;
            foreach (KeyValuePair<Vector2Int, ILogicSector> kv in gridMap)
            {
                ILogicSector ally = kv.Value;
                if (ally == null || ally.ShipFaction != friendlyFaction || ally.ShipInSector == ShipType.None)
                    continue;
                if (excludeCoords.HasValue && kv.Key == excludeCoords.Value)
                    continue;
                if (!IsUndefendedProtectableHanging(ally, gridMap, enemyPositions, parameters))
                    continue;

                int value = GetBaseInternalValue(ally);
                if (value > best)
                    best = value;
            }

            return best;
        }
    }
}
