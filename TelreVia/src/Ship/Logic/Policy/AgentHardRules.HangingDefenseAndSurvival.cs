/*
 * Picks forced moves for a ship before normal scoring: defending an ally left hanging, capturing
 * an enemy that can strike the ship, or escaping to a safer empty sector. It also provides entry
 * points that detect mate lines against either mothership. Most checks run on hypothetical boards:
 * SimulationGridBuilder moves the ship into a copy of gridMap, enemy positions are rebuilt from
 * that copy for the opposite faction, and EnemyThreatLookahead and AttackScoring judge threats
 * there. The escape pickers call IsSafeHangingEscapeDestination for each candidate and share one
 * AllyExposureAfterMoveGuard.BeforeCache, built from the unmoved board, across all candidates.
 * Candidates are ranked in tiers, and a lower tier is used only when every higher tier is empty.
 */
using System.Collections.Generic;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Defense;
using TelreVia.Ship.Logic.Scoring;
using TelreVia.Ship.Logic.Lookahead;
using UnityEngine;

namespace TelreVia.Ship.Logic.Policy
{
    /// <summary>
    /// Harte Prioritäts-Regeln vor dem Scoring.
    /// </summary>
    public static partial class AgentHardRules
    {
        /// <summary>
        /// Returns the highest base internal value among ships of excludeSector's faction that
        /// IsTrappedUndefendedProtectableHanging flags, skipping the sector at excludeSector's
        /// coordinates. Returns 0 for null maps, a null excludeSector or the faction None, and also
        /// when no ship qualifies. Because best starts at 0, values at or below zero never raise
        /// the result. Example: qualifying allies worth 3 and 6 yield 6.
        /// </summary>
        public static int MaxTrappedUndefendedProtectableHangingBaseInternalValue(
                ILogicSector excludeSector,
                IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
                IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
                ShipLogicAgentParameters parameters = null)
        {
                if (gridMap == null || enemyPositions == null) return 0;
                if (parameters == null) parameters = ShipLogicAgentParameters.Default;

                var faction = excludeSector?.ShipFaction ?? Faction.None;
                if (faction == Faction.None) return 0;

                int best = 0;
                var exclude = excludeSector?.AxialCoords;
                foreach (var kv in gridMap)
                {
                        var s = kv.Value;
                        // Sectors without a ship are skipped even when their faction matches.
                        if (s == null || s.ShipFaction != faction || s.ShipInSector == ShipType.None) continue;
                        // Exclusion here compares coordinates, not references, so any sector
                        // object at the excluded position is skipped.
                        if (exclude.HasValue && kv.Key == exclude.Value) continue;
                        if (!IsTrappedUndefendedProtectableHanging(s, gridMap, enemyPositions, parameters)) continue;
                        int iv = GetBaseInternalValue(s);
                        if (iv > best) best = iv;
                }

                return best;
        }

        /// <summary>
        /// Yes/no wrapper over TryFindDefendUndefendedHangingMove that discards the chosen
        /// destination. parameters may be null because the callee substitutes the defaults.
        /// </summary>
        public static bool CanDefendUndefendedProtectableHanging(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null)
        {
            return TryFindDefendUndefendedHangingMove(
                shipSector,
                validMoves,
                gridMap,
                enemyPositions,
                parameters,
                out _);
        }

        /// <summary>
        /// Finds an empty destination after which an undefended hanging ally of the same faction no
        /// longer faces an undefended decisive threat. Returns false for null or empty inputs, when
        /// the moving ship is a mothership, or when no such ally exists. On success defendMove
        /// holds the chosen sector; otherwise it stays null.
        /// </summary>
        public static bool TryFindDefendUndefendedHangingMove(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            out ILogicSector defendMove)
        {
            defendMove = null;
            if (shipSector == null || validMoves == null || validMoves.Count == 0 ||
                gridMap == null || enemyPositions == null)
                return false;

            // Motherships are never used as defenders by this rule.
            if (shipSector.ShipInSector == ShipType.Mother) return false;

            if (parameters == null) parameters = ShipLogicAgentParameters.Default;

            // The primary ally has the highest base internal value among undefended hanging
            // allies, and the first pass below only tries to cover this one.
            if (!TryFindMaxUndefendedProtectableHanging(
                shipSector, gridMap, enemyPositions, parameters, out var ally) || ally == null)
                return false;

            ILogicSector bestDefend = null;
            int bestDefendIv = int.MinValue;

            // Built once from the unmoved board and reused for every destination in both passes,
            // so each move is compared against the same before-state.
            var allyGuardCache = AllyExposureAfterMoveGuard.BeforeCache.Create(
                shipSector.ShipFaction, null, gridMap, enemyPositions, parameters);

            for (int i = 0; i < validMoves.Count; i++)
            {
                var dest = validMoves[i];
                // Occupied destinations are skipped; only moves onto empty sectors are considered.
                if (dest == null || dest.ShipInSector != ShipType.None) continue;
                // The guard runs before DoesMoveDefendUndefendedProtectableHanging, which builds a
                // whole hypothetical grid for each destination it is given.
                if (AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                    shipSector, dest, gridMap, enemyPositions, parameters, allyGuardCache))
                    continue;
                if (!DoesMoveDefendUndefendedProtectableHanging(
                    shipSector, dest, ally, gridMap, enemyPositions, parameters)) continue;

                // A drone ally is defended only when its strongest undefended attacker is not much
                // stronger than this ship, as decided by IsAcceptableDroneDefenseCost.
                if (ally.ShipInSector == ShipType.Drone &&
                    !IsAcceptableDroneDefenseCost(
                        shipSector, ally, gridMap, enemyPositions, parameters))
                    continue;

                // The ally is fixed in this pass, so iv is the same for every destination. With
                // the strict comparison, the first qualifying destination in validMoves order is
                // kept.
                int iv = GetBaseInternalValue(ally);
                if (bestDefend == null || iv > bestDefendIv)
                {
                    bestDefend = dest;
                    bestDefendIv = iv;
                }
            }

            // Fallback pass, used when no move covers the primary ally. Every other undefended
            // hanging ally of the faction is tried, and the destination covering the ally with the
            // highest base internal value wins; ties keep the earlier find. Example: if one move
            // covers an ally worth 4 and another covers one worth 9, the second is returned.
            if (bestDefend == null)
            {
                foreach (var kv in gridMap)
                {
                    var candidateAlly = kv.Value;
                    // Both are skipped by reference: the primary ally already failed above, and
                    // the moving ship cannot defend itself.
                    if (candidateAlly == null || ReferenceEquals(candidateAlly, ally) ||
                        ReferenceEquals(candidateAlly, shipSector)) continue;
                    if (candidateAlly.ShipFaction != shipSector.ShipFaction) continue;
                    if (!IsUndefendedProtectableHanging(
                            candidateAlly, gridMap, enemyPositions, parameters)) continue;

                    for (int i = 0; i < validMoves.Count; i++)
                    {
                        var dest = validMoves[i];
                        if (dest == null || dest.ShipInSector != ShipType.None) continue;
                        if (AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                            shipSector, dest, gridMap, enemyPositions, parameters, allyGuardCache))
                            continue;
                        if (!DoesMoveDefendUndefendedProtectableHanging(
                            shipSector, dest, candidateAlly, gridMap, enemyPositions, parameters))
                            continue;

                        if (candidateAlly.ShipInSector == ShipType.Drone &&
                            !IsAcceptableDroneDefenseCost(
                                shipSector, candidateAlly, gridMap, enemyPositions, parameters))
                            continue;

                        int iv = GetBaseInternalValue(candidateAlly);
                        if (bestDefend == null || iv > bestDefendIv)
                        {
                            bestDefend = dest;
                            bestDefendIv = iv;
                        }
                    }
                }
            }

            defendMove = bestDefend;
            return defendMove != null;
        }

        /// <summary>
        /// Scans gridMap for same-faction sectors other than excludeSector that
        /// IsUndefendedProtectableHanging flags, and returns the one with the highest base internal
        /// value. Ties keep the first in dictionary enumeration order. excludeSector must not be
        /// null, because its faction is read directly.
        /// </summary>
        private static bool TryFindMaxUndefendedProtectableHanging(
            ILogicSector excludeSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            out ILogicSector bestAlly)
        {
            bestAlly = null;
            int bestIv = int.MinValue;
            var faction = excludeSector.ShipFaction;

            foreach (var kv in gridMap)
            {
                var allySector = kv.Value;
                if (allySector == null || allySector.ShipFaction != faction) continue;
                if (ReferenceEquals(allySector, excludeSector)) continue;

                if (!IsUndefendedProtectableHanging(
                    allySector, gridMap, enemyPositions, parameters)) continue;

                int iv = GetBaseInternalValue(allySector);
                // Checking bestAlly == null lets the first candidate win even when its value
                // equals int.MinValue.
                if (bestAlly == null || iv > bestIv)
                {
                    bestAlly = allySector;
                    bestIv = iv;
                }
            }

            return bestAlly != null;
        }

        /// <summary>
        /// Drones are judged by IsUndefendedDroneHanging; every other sector, including a null one,
        /// goes through the melee variant.
        /// </summary>
        private static bool IsUndefendedProtectableHanging(
            ILogicSector allySector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters)
        {
            if (allySector != null && allySector.ShipInSector == ShipType.Drone)
                return IsUndefendedDroneHanging(allySector, gridMap, enemyPositions, parameters);

            return IsMeleeUndefendedProtectableHanging(allySector, gridMap, enemyPositions, parameters);
        }

        /// <summary>
        /// Returns true as soon as it finds one enemy ship with three properties: it can reach
        /// allySector, its best attack is non-remote and decisively kills the ally, and
        /// AttackScoring does not count that capture as defended. Remote attacks are ignored here
        /// and counted by HasUndefendedRemoteThreat.
        /// </summary>
        private static bool HasUndefendedMeleeThreat(
            ILogicSector allySector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters)
        {
            foreach (var enemy in enemyPositions.Values)
            {
                if (enemy == null || enemy.ShipInSector == ShipType.None) continue;
                if (!MotherDefenseEvaluator.IsSectorAttackableFrom(enemy, allySector, gridMap))
                    continue;

                // Only the single best resolution per enemy is judged. An enemy whose best option
                // is remote therefore never counts here, even if it could also attack in melee.
                var (attack, isRemote) = EnemyThreatLookahead.SelectBestAttackResolution(
                    enemy, allySector, gridMap, parameters);

                if (isRemote) continue;
                if (!EnemyThreatLookahead.IsDecisiveKillOnPrimaryTarget(attack, allySector)) continue;
                if (AttackScoring.IsMeleeCaptureDefended(
                    enemy, allySector, gridMap, attack, remoteAttack: false))
                    continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Mirror of HasUndefendedMeleeThreat that counts only enemies whose best resolution is
        /// remote, and passes remoteAttack: true to the defended-capture check.
        /// </summary>
        private static bool HasUndefendedRemoteThreat(
            ILogicSector allySector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters)
        {
            foreach (var enemy in enemyPositions.Values)
            {
                if (enemy == null || enemy.ShipInSector == ShipType.None) continue;
                if (!MotherDefenseEvaluator.IsSectorAttackableFrom(enemy, allySector, gridMap))
                    continue;

                var (attack, isRemote) = EnemyThreatLookahead.SelectBestAttackResolution(
                    enemy, allySector, gridMap, parameters);

                if (!isRemote) continue;
                if (!EnemyThreatLookahead.IsDecisiveKillOnPrimaryTarget(attack, allySector)) continue;
                if (AttackScoring.IsMeleeCaptureDefended(
                    enemy, allySector, gridMap, attack, remoteAttack: true))
                    continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the highest base internal value among enemies holding an undefended decisive
        /// threat on allySector, whether melee or remote, or 0 when there is none. Unlike the two
        /// threat checks above, the defended-capture test uses whichever attack kind the enemy's
        /// best resolution has.
        /// </summary>
        private static int GetMaxUndefendedThreatAttackerBaseIv(
            ILogicSector allySector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters)
        {
            int maxIv = 0;

            foreach (var enemy in enemyPositions.Values)
            {
                if (enemy == null || enemy.ShipInSector == ShipType.None) continue;
                if (!MotherDefenseEvaluator.IsSectorAttackableFrom(enemy, allySector, gridMap))
                    continue;

                var (attack, isRemote) = EnemyThreatLookahead.SelectBestAttackResolution(
                    enemy, allySector, gridMap, parameters);

                if (!EnemyThreatLookahead.IsDecisiveKillOnPrimaryTarget(attack, allySector))
                    continue;
                if (AttackScoring.IsMeleeCaptureDefended(
                    enemy, allySector, gridMap, attack, remoteAttack: isRemote))
                    continue;

                int iv = GetBaseInternalValue(enemy);
                if (iv > maxIv) maxIv = iv;
            }

            return maxIv;
        }

        /// <summary>
        /// Eine Drohne wird nur verteidigt, wenn der stärkste unverteidigte Angreifer
        /// auf sie höchstens IV(Verteidiger) + 2 hat. Ohne solchen Angreifer ist die
        /// Verteidigung immer erlaubt.
        /// </summary>
        private static bool IsAcceptableDroneDefenseCost(
            ILogicSector defenderSector,
            ILogicSector droneAlly,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters)
        {
            int maxAttackerIv = GetMaxUndefendedThreatAttackerBaseIv(
                droneAlly, gridMap, enemyPositions, parameters);
            // Attackers whose own value is 0 or less also end up here, so they never block the
            // defense.
            if (maxAttackerIv <= 0) return true;

            int defenderIv = GetBaseInternalValue(defenderSector);
            // Example: a defender worth 5 accepts attackers up to 7, while an attacker worth 8
            // makes the defense unacceptable.
            return maxAttackerIv <= defenderIv + 2;
        }

        /// <summary>
        /// Simulates shipSector moving to destination and tests whether allySector is then free of
        /// undefended decisive threats. Returns false if the hypothetical grid is null, or if the
        /// ally's coordinates no longer hold a ship in it.
        /// </summary>
        private static bool DoesMoveDefendUndefendedProtectableHanging(
            ILogicSector shipSector,
            ILogicSector destination,
            ILogicSector allySector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters)
        {
            var hypothetical = SimulationGridBuilder.CreateHypotheticalDefender(
                shipSector, destination);
            var afterAlliedGrid = SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                shipSector, destination, gridMap, hypothetical);

            // The ally is looked up by coordinates in the new grid, so the checks below see its
            // post-move state rather than the original sector object.
            if (afterAlliedGrid == null ||
                !afterAlliedGrid.TryGetValue(allySector.AxialCoords, out var allyAfterMove) ||
                allyAfterMove == null ||
                allyAfterMove.ShipInSector == ShipType.None)
                return false;

            var shipFaction = shipSector.ShipFaction;
            var opponentFaction =
                SimulationGridBuilder.OppositeFaction(shipFaction);
            // Enemy positions are rebuilt from the hypothetical grid for the opposite faction, so
            // the threat checks below run entirely on the post-move board.
            var enemyAfterHypothetical =
                SimulationGridBuilder.BuildFactionPositions(
                    afterAlliedGrid, opponentFaction);

            // Bei Drohnen zählen nach dem hypothetischen Zug auch Remote-Threats,
            // bei allen anderen Schiffen nur Melee-Threats.
            bool UndefendedMeleeThreat(ILogicSector a) =>
                HasUndefendedMeleeThreat(a, afterAlliedGrid, enemyAfterHypothetical, parameters);
            bool UndefendedRemoteThreat(ILogicSector a) =>
                HasUndefendedRemoteThreat(a, afterAlliedGrid, enemyAfterHypothetical, parameters);

            // A melee threat that stays undefended makes the move fail for every ship type.
            if (UndefendedMeleeThreat(allyAfterMove)) return false;
            if (allySector.ShipInSector == ShipType.Drone
                && UndefendedRemoteThreat(allyAfterMove)) return false;
            return true;
        }

        /// <summary>
        /// Picks one enemy to capture among the targets in validAttacks that could themselves
        /// attack shipSector. Targets where both sides would kill each other with certainty skip
        /// the worthwhile check and form a preferred group. Every other target must pass
        /// IsAttackWorthwhile. Within each group the highest effective internal value wins, and
        /// ties keep the earlier target.
        /// </summary>
        private static bool TryFindCaptureOfThreateningEnemy(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            out ILogicSector captureTarget)
        {
            captureTarget = null;
            if (shipSector == null || validAttacks == null || gridMap == null || enemyPositions == null)
                return false;

            ILogicSector bestDefendedCapture = null;
            int bestDefendedIV = int.MinValue;
            ILogicSector bestUndefendedCapture = null;
            int bestUndefendedIV = int.MinValue;

            for (int i = 0; i < validAttacks.Count; i++)
            {
                var target = validAttacks[i];
                // Only sectors listed in enemyPositions count; any other entry in validAttacks is
                // ignored.
                if (target == null || !enemyPositions.ContainsKey(target.AxialCoords))
                    continue;

                // The argument order makes target the attacker, so only enemies able to strike
                // shipSector are considered.
                if (!MotherDefenseEvaluator.IsSectorAttackableFrom(target, shipSector, gridMap))
                    continue;

                bool enemyKillsUs = AttackScoring.IsCertainKillTarget(
                    target, shipSector, gridMap);
                // formationAttackBonus is applied only to our own kill check, not to the enemy's.
                bool weKillEnemy = AttackScoring.IsCertainKillTarget(
                    shipSector, target, gridMap, formationAttackBonus);

                if (!(enemyKillsUs && weKillEnemy) &&
                    !AttackScoring.IsAttackWorthwhile(
                    shipSector, target, gridMap, formationAttackBonus, parameters, enemyPositions))
                    continue;

                int iv = ShipLogicAgent.GetEffectiveInternalValue(target, gridMap, parameters);

                // Mutual certain kills are ranked apart from the rest. Example: a mutual-kill
                // target worth 3 is chosen over a merely worthwhile target worth 10.
                if (enemyKillsUs && weKillEnemy)
                {
                    if (iv > bestDefendedIV)
                    {
                        bestDefendedIV = iv;
                        bestDefendedCapture = target;
                    }
                    continue;
                }

                if (iv > bestUndefendedIV)
                {
                    bestUndefendedIV = iv;
                    bestUndefendedCapture = target;
                }
            }

            captureTarget = bestDefendedCapture ?? bestUndefendedCapture;
            return captureTarget != null;
        }

        /// <summary>
        /// Bester sicherer Escape auf ein leeres Feld. Felder ohne Survival-Turn-Limit
        /// werden bevorzugt.
        /// </summary>
        private static bool TryFindBestSafeHangingEscape(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            out ILogicSector escapeMove)
        {
            // Scores every empty destination that passes IsSafeHangingEscapeDestination with
            // EvaluateMoveDestination, and drops any destination scored int.MinValue. Ties keep
            // the earlier destination.
            escapeMove = null;
            if (shipSector == null || validMoves == null || gridMap == null || enemyPositions == null)
                return false;
            if (parameters == null) parameters = ShipLogicAgentParameters.Default;

            int bestNonSlt = int.MinValue;
            ILogicSector bestNonSltMove = null;
            int bestSlt = int.MinValue;
            ILogicSector bestSltMove = null;

            // One cache serves both the safety check and the scoring call for every destination.
            var escapeAllyCache = AllyExposureAfterMoveGuard.BeforeCache.Create(
                shipSector.ShipFaction, null, gridMap, enemyPositions, parameters);

            for (int i = 0; i < validMoves.Count; i++)
            {
                var dest = validMoves[i];
                if (dest == null) continue;
                if (dest.ShipInSector != ShipType.None) continue;
                if (!IsSafeHangingEscapeDestination(
                    shipSector, dest, gridMap, enemyPositions, parameters, escapeAllyCache))
                    continue;

                int sc = MoveDestinationScoring.EvaluateMoveDestination(
                    shipSector,
                    dest,
                    parameters,
                    gridMap,
                    enemyPositions,
                    true,
                    0,
                    null,
                    null,
                    escapeAllyCache);
                // int.MinValue marks a destination the scorer rejected, so it never becomes a
                // candidate.
                if (sc == int.MinValue) continue;

                if (dest.SurvivalTurnLimit)
                {
                    if (sc > bestSlt)
                    {
                        bestSlt = sc;
                        bestSltMove = dest;
                    }
                }
                else if (sc > bestNonSlt)
                {
                    bestNonSlt = sc;
                    bestNonSltMove = dest;
                }
            }

            // Example: an unlimited field scoring 10 beats a survival-limited field scoring 50.
            // The limited field is used only when no unlimited field qualifies.
            escapeMove = bestNonSltMove ?? bestSltMove;
            return escapeMove != null;
        }

        /// <summary>
        /// Only blocks entering a survival-limited field from an unlimited one. A ship already on a
        /// limited field, or a move to an unlimited field, is never forbidden here. Every other
        /// case is decided by HazardDestinationGuard.
        /// </summary>
        private static bool IsForbiddenVoluntarySurvivalLimitedDestination(
            ILogicSector shipSector,
            ILogicSector destination,
            ShipLogicAgentParameters parameters = null)
        {
            if (shipSector == null || destination == null) return false;
            if (!destination.SurvivalTurnLimit) return false;
            if (shipSector.SurvivalTurnLimit) return false;
            return HazardDestinationGuard.IsForbiddenVoluntaryDestination(
                shipSector, destination, parameters);
        }

        /// <summary>
        /// Bester Survival-Escape: sichere Felder vor unsicheren, nicht oszillierende
        /// vor oszillierenden Zügen; innerhalb einer Gruppe entscheidet der
        /// Advancement-Score.
        /// </summary>
        private static bool TryFindBestSurvivalEscapeMove(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            MoveOscillationMemory oscillationMemory,
            out ILogicSector bestEscape)
        {
            // A destination counts as safe here when it has no survival turn limit and, if both
            // maps are given, the ship would not be destroyed there next turn. With a null gridMap
            // or enemyPositions, the destruction check is skipped and every unlimited field counts
            // as safe. The Slt-named groups therefore also hold unlimited fields that fail the
            // destruction check.
            bestEscape = null;
            if (shipSector == null || validMoves == null) return false;
            if (parameters == null) parameters = ShipLogicAgentParameters.Default;

            ILogicSector bestNonSltNotOsc = null;
            int bestNonSltNotOscAdv = int.MinValue;
            ILogicSector bestSltNotOsc = null;
            int bestSltNotOscAdv = int.MinValue;
            ILogicSector bestNonSltOsc = null;
            int bestNonSltOscAdv = int.MinValue;
            ILogicSector bestSltOsc = null;
            int bestSltOscAdv = int.MinValue;

            // The enemy mothership is looked up once and passed to every advancement score; it
            // stays null when there is no grid.
            var enemyMother = gridMap != null
                ? MotherDefenseEvaluator.FindEnemyMotherSector(shipSector.ShipFaction, gridMap)
                : null;


            for (int i = 0; i < validMoves.Count; i++)
            {
                var dest = validMoves[i];
                if (dest == null || dest.ShipInSector != ShipType.None) continue;

                // Without oscillation memory, no move counts as oscillating.
                bool isOsc = oscillationMemory != null
                    && oscillationMemory.IsOscillating(shipSector.AxialCoords, dest.AxialCoords);

                bool safeForEscape = !dest.SurvivalTurnLimit;
                if (safeForEscape && gridMap != null && enemyPositions != null
                    && EnemyThreatLookahead.WouldBeDestroyedByEnemyNextTurn(
                        shipSector, dest, gridMap, enemyPositions, parameters))
                {
                    safeForEscape = false;
                }

                // Advancement is computed for every candidate, safe or not, because all four
                // groups are ranked by it.
                int advScore = MoveDestinationScoring.ComputeAdvancementMoveScore(
                    shipSector, dest, shipSector.ShipFaction, gridMap, parameters, enemyMother);

                if (safeForEscape)
                {
                    if (!isOsc)
                        ConsiderSurvivalEscapeCandidate(
                            ref bestNonSltNotOsc, ref bestNonSltNotOscAdv, dest, advScore);
                    else
                        ConsiderSurvivalEscapeCandidate(
                            ref bestNonSltOsc, ref bestNonSltOscAdv, dest, advScore);
                }
                else
                {
                    if (!isOsc)
                        ConsiderSurvivalEscapeCandidate(
                            ref bestSltNotOsc, ref bestSltNotOscAdv, dest, advScore);
                    else
                        ConsiderSurvivalEscapeCandidate(
                            ref bestSltOsc, ref bestSltOscAdv, dest, advScore);
                }
            }

            // Example: a safe oscillating move with advancement 3 is chosen over an unsafe
            // non-oscillating move with advancement 20.
            bestEscape = bestNonSltNotOsc
                ?? bestNonSltOsc
                ?? bestSltNotOsc
                ?? bestSltOsc;
            return bestEscape != null;
        }

        /// <summary>
        /// Stores candidate when the slot is empty or its score is strictly higher. Ties therefore
        /// keep the earlier destination, and the first candidate is accepted even at int.MinValue.
        /// </summary>
        private static void ConsiderSurvivalEscapeCandidate(
            ref ILogicSector best,
            ref int bestScore,
            ILogicSector candidate,
            int score)
        {
            if (best == null || score > bestScore)
            {
                best = candidate;
                bestScore = score;
            }
        }

        /// <summary>
        /// Prüft, ob ein Fluchtfeld sicher ist: kein verbotenes Survival-Limit-Feld,
        /// keine Zerstörung im nächsten (optional übernächsten) Zug, keine Gefährdung
        /// der Verbündeten und keine verbleibende Capture-Drohung.
        /// </summary>
        public static bool IsSafeHangingEscapeDestination(
            ILogicSector shipSector,
            ILogicSector destination,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null,
            AllyExposureAfterMoveGuard.BeforeCache allyExposureBefore = null)
        {
            // Null inputs count as unsafe. The checks short-circuit in order, so the final capture
            // check, which builds a hypothetical grid, runs only for destinations that passed
            // every earlier test.
            if (shipSector == null || destination == null
                || gridMap == null || enemyPositions == null) return false;
            if (parameters == null) parameters = ShipLogicAgentParameters.Default;

            if (IsForbiddenVoluntarySurvivalLimitedDestination(shipSector, destination, parameters))
                return false;

            if (EnemyThreatLookahead.WouldBeDestroyedByEnemyNextTurn(
                shipSector, destination, gridMap, enemyPositions, parameters))
                return false;

            // The two-turn lookahead applies only when both parameter flags are set.
            if (parameters.EnableTwoTurnLookahead && parameters.BlockTwoTurnLethalDestinations
                && EnemyThreatLookahead.WouldBeDestroyedByEnemyWithinTwoTurns(
                    shipSector, destination, gridMap, enemyPositions, parameters))
                return false;

            // Callers that scan many destinations pass one BeforeCache built from the unmoved
            // board; a null cache is passed on as given.
            if (AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                shipSector,
                destination,
                gridMap,
                enemyPositions,
                parameters,
                allyExposureBefore,
                null))
                return false;

            return !WouldRemainUnderCaptureThreatAfterMove(
                shipSector, destination, gridMap, enemyPositions, parameters);
        }

        /// <summary>
        /// Checks whether, after the hypothetical move, an own piece is still
        /// under capture threat by the opposing faction.
        /// </summary>
        public static bool WouldRemainUnderCaptureThreatAfterMove(
            ILogicSector shipSector,
            ILogicSector destination,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null)
        {
            // A null ship, destination or grid, or a failed simulation, returns false, so these
            // cases read as no remaining threat. When enemyPositions is null, null is handed on
            // instead of rebuilt enemy positions.
            if (shipSector == null || destination == null || gridMap == null) return false;
            if (parameters == null) parameters = ShipLogicAgentParameters.Default;

            var hypothetical = SimulationGridBuilder.CreateHypotheticalDefender(shipSector, destination);
            var afterMoveGrid = SimulationGridBuilder.BuildGridAfterHypotheticalMove(
                shipSector, destination, gridMap, hypothetical);
            if (afterMoveGrid == null || hypothetical == null) return false;

            var enemyAfter = enemyPositions != null
                ? SimulationGridBuilder.BuildFactionPositions(
                    afterMoveGrid, SimulationGridBuilder.OppositeFaction(shipSector.ShipFaction))
                : null;
            // The hypothetical moved ship, not the original sector, is checked against the
            // post-move grid.
            return IsOwnPieceUnderCaptureThreat(
                hypothetical, afterMoveGrid, enemyAfter, parameters);
        }

        /// <summary>
        /// Fallback-Escape: bevorzugt sichere Felder, danach Felder, auf denen das Schiff
        /// den nächsten Zug überlebt und keine Capture-Drohung bestehen bleibt.
        /// Felder ohne Survival-Turn-Limit gehen jeweils vor.
        /// </summary>
        public static bool TryPickHangingEscapeFallbackMove(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            out ILogicSector escapeMove)
        {
            // Unlike the other escape pickers, each tier keeps the first qualifying destination in
            // validMoves order, not the best-scoring one. The tiers are taken in this order:
            // primary, secondary, sltPrimary, sltSecondary. For example, an unlimited field that
            // only survives the next turn beats a survival-limited field that is fully safe.
            escapeMove = null;
            if (shipSector == null || validMoves == null || validMoves.Count == 0) return false;
            if (parameters == null) parameters = ShipLogicAgentParameters.Default;
            if (gridMap == null || enemyPositions == null) return false;

            ILogicSector primary = null;
            ILogicSector secondary = null;
            ILogicSector sltPrimary = null;
            ILogicSector sltSecondary = null;
            var escapeAllyCache = AllyExposureAfterMoveGuard.BeforeCache.Create(
                shipSector.ShipFaction, null, gridMap, enemyPositions, parameters);
            for (int i = 0; i < validMoves.Count; i++)
            {
                var dest = validMoves[i];
                if (dest == null || dest.ShipInSector != ShipType.None) continue;
                // Forbidden survival-limited fields are dropped before either tier is tested.
                if (IsForbiddenVoluntarySurvivalLimitedDestination(shipSector, dest, parameters))
                    continue;
                bool destSurvivalTurnLimit = dest.SurvivalTurnLimit;
                if (IsSafeHangingEscapeDestination(
                    shipSector, dest, gridMap, enemyPositions, parameters, escapeAllyCache))
                {
                    if (!destSurvivalTurnLimit)
                    {
                        if (primary == null) primary = dest;
                    }
                    else if (sltPrimary == null)
                        sltPrimary = dest;

                    continue;
                }

                // Secondary tier. It repeats the ally guard, the capture check and the next-turn
                // lethality check but skips the two-turn lookahead, so it accepts fields that only
                // survive the next enemy turn.
                if (AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                    shipSector, dest, gridMap, enemyPositions, parameters, escapeAllyCache))
                    continue;
                if (!WouldRemainUnderCaptureThreatAfterMove(
                    shipSector, dest, gridMap, enemyPositions, parameters)
                    && !EnemyThreatLookahead.WouldBeDestroyedByEnemyNextTurn(
                        shipSector, dest, gridMap, enemyPositions, parameters))
                {
                    if (!destSurvivalTurnLimit)
                    {
                        if (secondary == null) secondary = dest;
                    }
                    else if (sltSecondary == null)
                        sltSecondary = dest;
                }
            }

            escapeMove = primary ?? secondary ?? sltPrimary ?? sltSecondary;
            return escapeMove != null;
        }

        /// <summary>
        /// Erkennt eine Mate-Line der gegnerischen Faction gegen das eigene Mutterschiff.
        /// Ohne eigenes Mutterschiff oder ohne bestandene Prefilter wird
        /// <see cref="MateDetectResult.None"/> geliefert.
        /// </summary>
        public static MateDetectResult DetectOpponentMateLineThreat(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction ownFaction,
            ShipLogicAgentParameters parameters = null)
        {
            // The opposite faction is the attacker and the own mothership is the target;
            // DetectMateLine receives the target mothership followed by the attacking faction.
            if (gridMap == null || ownFaction == Faction.None) return MateDetectResult.None;

            var ownMother = MotherDefenseEvaluator.FindOwnMotherSector(ownFaction, gridMap);
            if (ownMother == null) return MateDetectResult.None;

            Faction anchorFaction = SimulationGridBuilder.OppositeFaction(ownFaction);
            if (!PassesMateDetectPrefilters(gridMap, ownMother, anchorFaction)) return MateDetectResult.None;

            return DetectMateLine(gridMap, ownMother, anchorFaction, parameters);
        }

        /// <summary>
        /// Erkennt eine eigene Mate-Line gegen das gegnerische Mutterschiff.
        /// </summary>
        public static MateDetectResult DetectOwnMateLineOpportunity(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction ownFaction,
            ShipLogicAgentParameters parameters = null)
        {
            // Same call shape as the opponent check with the roles swapped: the own faction
            // attacks the enemy mothership, and the prefilters use the own faction as the anchor.
            if (gridMap == null || ownFaction == Faction.None) return MateDetectResult.None;

            var enemyMother = MotherDefenseEvaluator.FindEnemyMotherSector(ownFaction, gridMap);
            if (enemyMother == null) return MateDetectResult.None;

            if (!PassesMateDetectPrefilters(gridMap, enemyMother, ownFaction))
                return MateDetectResult.None;

            return DetectMateLine(gridMap, enemyMother, ownFaction, parameters);
        }

        /// <summary>
        /// Bomber, Destroyer und Flagship können ein Mate ausführen.
        /// </summary>
        public static bool IsLethalMateExecutor(ShipType type)
        {
            return type == ShipType.Bomber
                || type == ShipType.Destroyer
                || type == ShipType.Flagship;
        }

        /// <summary>
        /// Reichweite in Hex für den Mate-Prefilter.
        /// </summary>
        public static int GetMatePrefilterReachHex(ILogicSector ship)
        {
            // Every ship gets the same reach, the shared MateThreatPrefilterDistance.
            return MateThreatPrefilterDistance;
        }
    }
}
