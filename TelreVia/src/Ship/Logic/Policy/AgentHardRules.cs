/*
 * Hard-rule helpers for a ship agent's turn: they pick capture targets from a ship's valid attacks
 * and decide when and how the ship must defend its own mother sector. The attack helpers filter
 * valid attacks through AttackScoring checks and rank what survives by internal value, breaking
 * ties by safety or by local numerical superiority. The threat detectors read the whole grid for
 * one faction: one reports an imminent check, one replays the opponent's simulated lookahead
 * chain, and one asks LocalObjectiveAnalyzer for capture or escape lines.
 * TryResolveDefendOwnMother takes those lines and falls back through priority captures, then
 * escape or intercept moves vetted by AllyExposureAfterMoveGuard. It turns the first success into
 * an AgentHardRuleDecision.
 */
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Defense;
using TelreVia.Ship.Logic.Scoring;
using TelreVia.Ship.Logic.Lookahead;
using System.Collections.Generic;

namespace TelreVia.Ship.Logic.Policy
{
    public static partial class AgentHardRules
    {
        private const int NeutralizeActionTopK = 8;
        public const int EndgameDronePromotionApproachMaxDistance = 6;
        public const int GeometricWithoutChannelMaxDistance = 3;
        public const int AssemblingMinNonDroneDeveloped = 3;
        public const int AssemblingCompanionMaxHex = 3;
        /// <summary>
        /// The mate-threat limits share the reach, candidate, per-node action and node caps used in
        /// AnalyzeMotherDefenseQuery, but allow depth 3 where that query uses 1.
        /// </summary>
        private const int MateThreatMaxDepth = 3;
        private const int MateThreatMaxReachMoves = 2;
        private const int MateThreatMaxCandidates = 6;
        private const int MateThreatMaxActionsPerNode = 10;
        private const int MateThreatMaxNodes = 2000;
        private const int MateThreatMaxMs = 5000;
        private const int MateThreatMaxMsNonFinale = 2000;
        private const int MateThreatCandidateHexRadius = 5;
        private const int ImminentCheckMaxEnemies = 8;
        private const int ImminentCheckMaxMovesPerEnemy = 10;
        public const int MateThreatPrefilterDistance = 4;
        public const int MateDronePromoMaxDistance = 2;
        private const int OpeningCenterRingMin = 2;
        private const int OpeningCenterRingMaxDefault = 4;
        private const int OpeningEdgeAbsYMargin = 1;

        /// <summary>
        /// Picks the free capture (per AttackScoring) with the highest effective internal value; a
        /// null ship, attack list or grid yields false with no target. Safety only breaks exact
        /// ties, so a target that IsSuicidalCertainKill flags can still win on value. Example: free
        /// targets valued 5 (unsafe), 5 (safe), 4 (safe) give the second; in the order 5 (safe), 5
        /// (unsafe) the first stays, because only a safe tie can replace an unsafe best.
        /// </summary>
        private static bool TryFindBestFreeCapture(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            out ILogicSector freeTarget)
        {
            freeTarget = null;
            if (shipSector == null || validAttacks == null || gridMap == null)
            {
                return false;
            }

            // Starting from int.MinValue lets the first free target take the empty slot; bestSafe
            // starts false so a later safe tie can still displace an unsafe first pick.
            int bestValue = int.MinValue;
            bool bestSafe = false;

            for (int i = 0; i < validAttacks.Count; i++)
            {
                var target = validAttacks[i];
                if (!AttackScoring.IsFreeCaptureTarget(shipSector, target, gridMap, formationAttackBonus, parameters, enemyPositions))
                {
                    continue;
                }

                int value = ShipLogicAgent.GetEffectiveInternalValue(target, gridMap, parameters);
                // Safety is computed for every free target, even ones that lose on value, because
                // the tie comparison below needs it.
                bool safe = !IsSuicidalCertainKill(shipSector, target, gridMap, enemyPositions, parameters, formationAttackBonus);
                if (value > bestValue || (value == bestValue && safe && !bestSafe))
                {
                    bestValue = value;
                    bestSafe = safe;
                    freeTarget = target;
                }
            }

            return freeTarget != null;
        }

        /// <summary>
        /// Ranks by value like TryFindBestFreeCapture, but over targets that AttackScoring calls
        /// free captures or exposing targets, and without a safety tie-break. Empty sectors and
        /// mothers are never chosen. Targets whose raw internalValue is below minInternalValue are
        /// dropped before the AttackScoring check.
        /// </summary>
        private static bool TryFindBestFreeCaptureOrExposing(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> enemyPositions,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> allyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            int minInternalValue,
            out ILogicSector freeOrExposingTarget)
        {
            freeOrExposingTarget = null;
            if (shipSector == null || validAttacks == null || gridMap == null)
            {
                return false;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            // Caller-supplied ally positions are reused; otherwise they are rebuilt from the grid
            // for the ship's own faction, once for the whole loop rather than per target.
            var resolvedAllyPositions = allyPositions ?? SimulationGridBuilder.BuildFactionPositions(gridMap, shipSector.ShipFaction);
            int bestValue = int.MinValue;

            for (int i = 0; i < validAttacks.Count; i++)
            {
                var target = validAttacks[i];
                if (target == null || target.ShipInSector == ShipType.None || target.ShipInSector == ShipType.Mother)
                {
                    continue;
                }

                // The threshold uses the raw ship-data value while ranking uses ShipLogicAgent's
                // effective value, so a target just under minInternalValue is skipped even if its
                // effective value would rank highest.
                if (GetBaseInternalValue(target) < minInternalValue)
                {
                    continue;
                }

                if (!AttackScoring.IsFreeCaptureOrExposingTarget(shipSector, target, gridMap, resolvedAllyPositions, formationAttackBonus, parameters, enemyPositions))
                {
                    continue;
                }

                int value = ShipLogicAgent.GetEffectiveInternalValue(target, gridMap, parameters);
                // Strictly greater is required, so among equal effective values the earliest
                // target in validAttacks is kept.
                if (value <= bestValue)
                {
                    continue;
                }

                bestValue = value;
                freeOrExposingTarget = target;
            }

            return freeOrExposingTarget != null;
        }

        /// <summary>
        /// Resolves the strongest attack the attacker can make on the target, ranged or melee, and
        /// asks EnemyThreatLookahead whether the attacker dies after it. Any null input or an
        /// invalid resolution returns false, so an unresolvable case never counts against a target.
        /// </summary>
        private static bool IsSuicidalCertainKill(
            ILogicSector attacker,
            ILogicSector target,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus)
        {
            if (enemyPositions == null || attacker == null || target == null || gridMap == null)
            {
                return false;
            }

            var (attackOutcome, isRangedAttack) = EnemyThreatLookahead.SelectBestAttackResolution(
                attacker,
                target,
                gridMap,
                parameters,
                formationAttackBonus,
                enemyPositions);

            if (!attackOutcome.IsValid)
            {
                return false;
            }

            return EnemyThreatLookahead.WouldAttackerDieAfterResolution(
                attacker,
                target,
                gridMap,
                enemyPositions,
                attackOutcome,
                isRangedAttack,
                parameters);
        }

        /// <summary>
        /// Finds a certain-kill target whose effective value is strictly above the attacker's own
        /// effective value, skipping melee captures that AttackScoring marks as defended. The
        /// threshold starts at the attacker's value and rises to each accepted target's value, so
        /// the last accepted target is the maximum. Example: attacker 3 and targets valued 2, 5, 4,
        /// 7 accept 5 and then 7, while 2 and 4 fail the threshold.
        /// </summary>
        private static bool TryFindCaptureBeatingOwnValue(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            out ILogicSector captureTarget)
        {
            captureTarget = null;
            if (shipSector == null || validAttacks == null || gridMap == null)
            {
                return false;
            }

            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            int attackerValue = ShipLogicAgent.GetEffectiveInternalValue(shipSector, gridMap, parameters);
            for (int i = 0; i < validAttacks.Count; i++)
            {
                var target = validAttacks[i];
                if (target == null || target.ShipInSector == ShipType.None || target.ShipInSector == ShipType.Mother)
                {
                    continue;
                }

                if (!AttackScoring.IsCertainKillTarget(shipSector, target, gridMap, formationAttackBonus))
                {
                    continue;
                }

                // The resolved outcome and its ranged flag feed the defended-melee test below;
                // enemy positions are passed as null here, unlike in IsSuicidalCertainKill.
                var (attackOutcome, isRangedAttack) = EnemyThreatLookahead.SelectBestAttackResolution(
                    shipSector,
                    target,
                    gridMap,
                    parameters,
                    formationAttackBonus,
                    null);

                // Ranged captures skip the defended test entirely; only a melee capture can be
                // vetoed by it.
                if (!isRangedAttack && AttackScoring.IsMeleeCaptureDefended(shipSector, target, gridMap, attackOutcome, isRangedAttack))
                {
                    continue;
                }

                int targetValue = ShipLogicAgent.GetEffectiveInternalValue(target, gridMap, parameters);
                // A value equal to the current threshold is rejected, so an equal-value trade
                // never qualifies here.
                if (targetValue <= attackerValue)
                {
                    continue;
                }

                attackerValue = targetValue;
                captureTarget = target;
            }

            return captureTarget != null;
        }

        /// <summary>
        /// Looks for a capture that is not free but is a certain kill that IsUnfavorableExchange
        /// does not flag. The target's raw value must be at least the attacker's raw value, and the
        /// ship's side must count more pieces around the target than the enemy. Unlike the
        /// free-capture helpers it needs enemyPositions. The best target has the highest raw value,
        /// with ties going to the larger ally-minus-enemy margin.
        /// </summary>
        private static bool TryFindBestFavorableExchange(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            out ILogicSector exchangeTarget)
        {
            exchangeTarget = null;
            if (shipSector == null || validAttacks == null || gridMap == null || enemyPositions == null)
            {
                return false;
            }

            int attackerValue = GetBaseInternalValue(shipSector);
            int bestValue = int.MinValue;
            int bestMargin = int.MinValue;
            // Caches the ally and enemy counts per target coordinate, so a coordinate appearing
            // more than once in validAttacks is counted only once.
            var targetSupportCounts = new Dictionary<UnityEngine.Vector2Int, (int allyCount, int enemyCount)>();

            for (int i = 0; i < validAttacks.Count; i++)
            {
                var target = validAttacks[i];
                if (target == null || target.ShipInSector == ShipType.None || target.ShipInSector == ShipType.Mother)
                {
                    continue;
                }

                // Free captures are excluded here, leaving targets that are certain kills and not
                // flagged as unfavorable exchanges.
                if (AttackScoring.IsFreeCaptureTarget(shipSector, target, gridMap, formationAttackBonus, parameters, enemyPositions)
                    || !AttackScoring.IsCertainKillTarget(shipSector, target, gridMap, formationAttackBonus)
                    || IsUnfavorableExchange(shipSector, target, gridMap, enemyPositions, parameters, formationAttackBonus))
                {
                    continue;
                }

                int targetValue = GetBaseInternalValue(target);
                // Equal raw values pass, so a like-for-like trade is allowed as long as the local
                // count favors the ship's side.
                if (targetValue < attackerValue)
                {
                    continue;
                }

                UnityEngine.Vector2Int targetCoords = target.AxialCoords;
                if (!targetSupportCounts.TryGetValue(targetCoords, out var supportCounts))
                {
                    CountAttackersAndDefenders(target, shipSector.ShipFaction, gridMap, out int allyCount, out int enemyCount);
                    supportCounts = (allyCount, enemyCount);
                    targetSupportCounts[targetCoords] = supportCounts;
                }

                // A tie in local counts is rejected: with 2 allies and 2 enemies around the target
                // the trade is skipped, with 3 against 2 it goes ahead with margin 1.
                if (supportCounts.allyCount <= supportCounts.enemyCount)
                {
                    continue;
                }

                int margin = supportCounts.allyCount - supportCounts.enemyCount;
                // Skips unless the value is strictly higher, or equal with a strictly larger
                // margin. Example: (value 4, margin 1), then (4, 2), then (3, 5) ends on the
                // second, because the third loses on value despite its margin.
                if (targetValue <= bestValue && (targetValue != bestValue || margin <= bestMargin))
                {
                    continue;
                }

                bestValue = targetValue;
                bestMargin = margin;
                exchangeTarget = target;
            }

            return exchangeTarget != null;
        }

        /// <summary>
        /// True when some valid attack hits a non-mother ship of the enemy mother's faction on a
        /// hex at distance 1 or less from that mother. Returns false without an enemy mother or
        /// with any null input, and stops at the first match.
        /// </summary>
        private static bool HasAdjacentEnemyMotherEscortAttack(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap)
        {
            if (shipSector == null || validAttacks == null || gridMap == null)
            {
                return false;
            }

            var enemyMother = MotherDefenseEvaluator.FindEnemyMotherSector(shipSector.ShipFaction, gridMap);
            if (enemyMother == null)
            {
                return false;
            }

            for (int i = 0; i < validAttacks.Count; i++)
            {
                var target = validAttacks[i];
                if (target == null
                    || target.ShipFaction != enemyMother.ShipFaction
                    || target.ShipInSector == ShipType.None
                    || target.ShipInSector == ShipType.Mother)
                {
                    continue;
                }

                if (GridCoordinates.HexDistance(target.AxialCoords, enemyMother.AxialCoords) <= 1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True only when the ship has at least one certain-kill attack on a non-mother ship and
        /// every such attack is an unfavorable exchange. An empty list, or one with no certain
        /// kills, gives false. The first certain kill that is not unfavorable returns false at
        /// once, and attacks that are not certain kills are ignored.
        /// </summary>
        private static bool HasOnlyUnfavorableExchangeAttacks(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus)
        {
            if (shipSector == null || validAttacks == null || gridMap == null)
            {
                return false;
            }

            bool hasCertainKill = false;
            for (int i = 0; i < validAttacks.Count; i++)
            {
                var target = validAttacks[i];
                if (target == null || target.ShipInSector == ShipType.None || target.ShipInSector == ShipType.Mother)
                {
                    continue;
                }

                if (!AttackScoring.IsCertainKillTarget(shipSector, target, gridMap, formationAttackBonus))
                {
                    continue;
                }

                hasCertainKill = true;
                if (!IsUnfavorableExchange(
                        shipSector,
                        target,
                        gridMap,
                        enemyPositions,
                        parameters,
                        formationAttackBonus))
                {
                    return false;
                }
            }

            return hasCertainKill;
        }

        /// <summary>
        /// Raw internalValue from the ship data with no board adjustment, unlike
        /// ShipLogicAgent.GetEffectiveInternalValue; null sectors and sectors without ship data
        /// count as 0.
        /// </summary>
        private static int GetBaseInternalValue(ILogicSector sector)
        {
            return sector != null && sector.GetShipData(out var data) ? data.internalValue : 0;
        }

        /// <summary>
        /// Overload that discards which enemy was found.
        /// </summary>
        public static bool DetectDangerousImminentOpponentCheck(
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap,
            Faction ownFaction,
            ShipLogicAgentParameters parameters = null)
        {
            return DetectDangerousImminentOpponentCheck(gridMap, ownFaction, out _, parameters);
        }

        /// <summary>
        /// Returns the enemy found by TryFindImminentCheckingEnemy against the own mother, but only
        /// while HasLethalThreatToMother finds no lethal threat on the current board. Returns false
        /// with no grid, Faction.None, no own mother or no opponent ship on the board.
        /// </summary>
        public static bool DetectDangerousImminentOpponentCheck(
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap,
            Faction ownFaction,
            out ILogicSector imminentCheckingEnemy,
            ShipLogicAgentParameters parameters = null)
        {
            imminentCheckingEnemy = null;
            if (gridMap == null || ownFaction == Faction.None)
            {
                return false;
            }

            var ownMother = MotherDefenseEvaluator.FindOwnMotherSector(ownFaction, gridMap);
            if (ownMother == null)
            {
                return false;
            }

            var opponent = SimulationGridBuilder.OppositeFaction(ownFaction);
            // Opponent positions are built from the grid on every call, so the result reflects
            // exactly the board passed in.
            var enemyPositions = SimulationGridBuilder.BuildFactionPositions(gridMap, opponent);
            if (enemyPositions.Count == 0)
            {
                return false;
            }

            // Уже существующая смертельная угроза матрице здесь не считается:
            // нас интересует именно предупреждение.
            if (MotherCheckRules.HasLethalThreatToMother(ownMother, enemyPositions, gridMap))
            {
                return false;
            }

            return TryFindImminentCheckingEnemy(ownMother, ownFaction, gridMap, enemyPositions, out imminentCheckingEnemy);
        }

        /// <summary>
        /// Runs the opponent's simulated lookahead chain and classifies only its first action, then
        /// falls back to the board after the full chain. A lethal first-step attack on the own
        /// mother gives MotherKill, and one on another own ship with positive raw value gives
        /// HighValueCapture. Failing that, a mother missing from the resulting grid gives
        /// MotherKill, and a surviving mother under lethal threat there gives MotherLethalCheck.
        /// Actor coordinates always come from the first action, even when the danger only appears
        /// after later steps.
        /// </summary>
        public static bool DetectMainOpponentThreat(
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap,
            Faction ownFaction,
            ShipLogicAgentParameters parameters,
            out MainOpponentThreat threat)
        {
            threat = MainOpponentThreat.None;
            if (gridMap == null || ownFaction == Faction.None)
            {
                return false;
            }

            // Null parameters fall back to the defaults before the simulation uses them.
            parameters ??= ShipLogicAgentParameters.Default;

            var opponent = SimulationGridBuilder.OppositeFaction(ownFaction);
            // A failed simulation, or one producing no actions, means there is nothing to report.
            if (!EnemyThreatLookahead.TrySimulateEnemyLookaheadChain(
                    gridMap,
                    opponent,
                    parameters,
                    out var gridAfter,
                    out var chainActions)
                || chainActions == null
                || chainActions.Count == 0)
            {
                return false;
            }

            var action = chainActions[0];
            if (action.Actor == null)
            {
                return false;
            }

            var actorCoords = action.Actor.AxialCoords;
            var ownMother = MotherDefenseEvaluator.FindOwnMotherSector(ownFaction, gridMap);

            // Only attacks that land on an own-faction ship are classified here; any other first
            // action goes straight to the after-chain checks.
            if (action.IsAttack && action.Target != null && action.Target.ShipFaction == ownFaction)
            {
                int targetValue = GetBaseInternalValue(action.Target);
                var targetCoords = action.Target.AxialCoords;
                bool targetIsOwnMother = action.Target.ShipInSector == ShipType.Mother;
                bool lethal = SimulationGridBuilder.IsLethalAttackOutcomeForDefender(action.AttackResolution, targetCoords);

                if (targetIsOwnMother && lethal)
                {
                    threat = new MainOpponentThreat(
                        MainOpponentThreatKind.MotherKill,
                        actorCoords,
                        targetCoords,
                        isAttack: true,
                        targetValue);
                    return true;
                }

                // A lethal attack on a ship with raw value 0 is not reported here, though the
                // after-chain checks below can still fire.
                if (!targetIsOwnMother && lethal && targetValue > 0)
                {
                    threat = new MainOpponentThreat(
                        MainOpponentThreatKind.HighValueCapture,
                        actorCoords,
                        targetCoords,
                        isAttack: true,
                        targetValue);
                    return true;
                }
            }

            // The after-chain checks need a mother on the current board; without one, only the
            // direct-attack cases above can be reported.
            if (ownMother != null && gridAfter != null)
            {
                var ownMotherAfter = MotherDefenseEvaluator.FindOwnMotherSector(ownFaction, gridAfter);
                if (ownMotherAfter == null)
                {
                    // Coordinates and value come from the mother before the chain, since it no
                    // longer exists in gridAfter.
                    threat = new MainOpponentThreat(
                        MainOpponentThreatKind.MotherKill,
                        actorCoords,
                        ownMother.AxialCoords,
                        action.IsAttack,
                        GetBaseInternalValue(ownMother));
                    return true;
                }

                // Opponent positions are rebuilt from gridAfter so the lethal test sees the pieces
                // where the chain left them.
                var enemiesAfter = SimulationGridBuilder.BuildFactionPositions(gridAfter, opponent);
                if (MotherCheckRules.HasLethalThreatToMother(ownMotherAfter, enemiesAfter, gridAfter))
                {
                    threat = new MainOpponentThreat(
                        MainOpponentThreatKind.MotherLethalCheck,
                        actorCoords,
                        ownMotherAfter.AxialCoords,
                        action.IsAttack,
                        GetBaseInternalValue(ownMotherAfter));
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Asks LocalObjectiveAnalyzer whether the side can capture the threat to its mother or
        /// escape it, and packs the analyzer's best line into MotherDefenseLines. Returns false
        /// with no grid, Faction.None, no own mother, or when neither capture nor escape is
        /// possible; otherwise the result is lines.HasLines.
        /// </summary>
        public static bool DetectOwnMotherDefenseLines(
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap,
            Faction ownFaction,
            ShipLogicAgentParameters parameters,
            out MotherDefenseLines lines)
        {
            lines = MotherDefenseLines.None;
            if (gridMap == null || ownFaction == Faction.None)
            {
                return false;
            }

            var ownMother = MotherDefenseEvaluator.FindOwnMotherSector(ownFaction, gridMap);
            if (ownMother == null)
            {
                return false;
            }

            parameters ??= ShipLogicAgentParameters.Default;
            var captureReport = AnalyzeMotherDefenseQuery(
                gridMap,
                ownMother,
                ownFaction,
                parameters,
                LocalObjectiveQuery.Any);
            bool canCaptureThreat = captureReport.CanCaptureThreat;
            bool canEscape = captureReport.CanEscape;

            if (!canCaptureThreat && !canEscape)
            {
                return false;
            }

            var summaryLine = captureReport.BestLine;
            // The best line is read as a capture line when its first step is an attack and as an
            // escape line otherwise.
            bool captureFirst = summaryLine != null
                && summaryLine.Count > 0
                && summaryLine[0].IsAttack;

            IReadOnlyList<ExchangeLineStep> captureLine = null;
            // At most one of captureLine and escapeLine gets the summary line. If both are
            // possible and the first step is an attack, capture gets it; if the first step is a
            // move, escape gets it. If only one is possible, that one gets it whatever the first
            // step is.
            if (canCaptureThreat)
            {
                if (captureFirst || !canEscape)
                {
                    captureLine = summaryLine;
                }
            }

            IReadOnlyList<ExchangeLineStep> escapeLine = null;
            if (canEscape)
            {
                if (!captureFirst || !canCaptureThreat)
                {
                    escapeLine = summaryLine;
                }
            }

            // Candidate ships from the report are kept only if they are occupied own-faction
            // sectors, each coordinate once.
            var candidates = new List<ILogicSector>();
            AppendOwnFactionCandidates(candidates, captureReport.CandidateShips, ownFaction);

            lines = new MotherDefenseLines(canEscape, canCaptureThreat, captureLine, escapeLine, candidates);
            return lines.HasLines;
        }

        /// <summary>
        /// Search limits are fixed constants local to this method; only the query and parameters
        /// come from the caller, and the analysis is centred on the own mother for the acting
        /// faction.
        /// </summary>
        private static LocalObjectiveReport AnalyzeMotherDefenseQuery(
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap,
            ILogicSector ownMother,
            Faction ownFaction,
            ShipLogicAgentParameters parameters,
            LocalObjectiveQuery query)
        {
            const int motherDefenseThreatDepth = 1;
            const int motherDefenseMaxReachMoves = 2;
            const int motherDefenseMaxCandidates = 6;
            const int motherDefenseMaxActionsPerNode = 10;
            const int motherDefenseMaxNodes = 2000;

            var options = new LocalObjectiveOptions
            {
                ActingFaction = ownFaction,
                MaxDepth = motherDefenseThreatDepth,
                MaxReachMoves = motherDefenseMaxReachMoves,
                MaxCandidates = motherDefenseMaxCandidates,
                MaxActionsPerNode = motherDefenseMaxActionsPerNode,
                MaxNodes = motherDefenseMaxNodes,
                Query = query,
                Parameters = parameters,
                MoveFilterMode = LegalMoveFilterMode.RawGeometry
            };

            return LocalObjectiveAnalyzer.Analyze(gridMap, ownMother, options);
        }

        /// <summary>
        /// Appends occupied ownFaction sectors from source to destination, skipping nulls, other
        /// factions, empty sectors and any coordinate already in destination, whether it was
        /// present before the call or added earlier in the loop. First-appearance order is kept.
        /// The duplicate check is a linear scan, so its cost grows with source size times
        /// destination size.
        /// </summary>
        private static void AppendOwnFactionCandidates(
            List<ILogicSector> destination,
            IReadOnlyList<ILogicSector> source,
            Faction ownFaction)
        {
            if (destination == null || source == null)
            {
                return;
            }

            for (int i = 0; i < source.Count; i++)
            {
                var sector = source[i];
                if (sector == null || sector.ShipFaction != ownFaction || sector.ShipInSector == ShipType.None)
                {
                    continue;
                }

                bool alreadyPresent = false;
                for (int e = 0; e < destination.Count; e++)
                {
                    if (destination[e] != null && destination[e].AxialCoords == sector.AxialCoords)
                    {
                        alreadyPresent = true;
                        break;
                    }
                }

                if (!alreadyPresent)
                {
                    destination.Add(sector);
                }
            }
        }

        /// <summary>
        /// Chooses the ship's action when its mother needs defending and reports it as a
        /// DefendOwnMother decision. With defense lines present, the preference order is: an attack
        /// matching the capture line, a priority defense capture, an escape or intercept move, and
        /// finally a bare capture signal. Without lines, canDefendOwnMother gates a shorter chain:
        /// priority capture, then a defend move for the mother itself or an intercept move for any
        /// other ship.
        /// </summary>
        private static bool TryResolveDefendOwnMother(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            bool canDefendOwnMother,
            MotherDefenseLines motherDefenseLines,
            out AgentHardRuleDecision decision)
        {
            decision = default;

            if (motherDefenseLines.HasLines)
            {
                // When lines exist, a ship they do not count as useful gets no decision at all,
                // and the no-lines fallback below is not tried either.
                if (!motherDefenseLines.IsUsefulCandidate(shipSector))
                {
                    return false;
                }

                // Only an attack on the capture line is tried here; any other attack falls through
                // to the priority capture.
                if (motherDefenseLines.CanCaptureThreat
                    && TryMatchDefenseLineAttack(shipSector, validAttacks, motherDefenseLines.CaptureThreatLine, out var lineTarget))
                {
                    // An attack decision sets the first flag; move decisions set the second flag
                    // and the bare capture signal sets the third.
                    decision = new AgentHardRuleDecision(
                        AgentHardRule.DefendOwnMother,
                        lineTarget,
                        null,
                        true,
                        false,
                        false);
                    return true;
                }

                // Runs whether or not the lines allow a capture, so a priority capture is tried
                // before any escape move.
                if (TryFindMotherDefensePriorityCapture(
                        shipSector,
                        validAttacks,
                        gridMap,
                        enemyPositions,
                        parameters,
                        formationAttackBonus,
                        out var priorityTarget))
                {
                    decision = new AgentHardRuleDecision(
                        AgentHardRule.DefendOwnMother,
                        priorityTarget,
                        null,
                        true,
                        false,
                        false);
                    return true;
                }

                if (motherDefenseLines.CanEscape)
                {
                    // The ship's position decides which pickers apply: the mother itself tries the
                    // line's move, then a move removing the threat, then a general defend move,
                    // while any other ship can only intercept.
                    var ownMotherBeforeMove = MotherDefenseEvaluator.FindOwnMotherSector(
                        shipSector.ShipFaction,
                        gridMap);
                    bool shipIsOwnMother = ownMotherBeforeMove != null
                        && shipSector.AxialCoords == ownMotherBeforeMove.AxialCoords;
                    ILogicSector escapeMove = null;
                    bool hasEscapeMove = false;
                    if (shipIsOwnMother)
                    {
                        if (TryMatchDefenseLineMove(
                                shipSector,
                                validMoves,
                                motherDefenseLines.EscapeLine,
                                out escapeMove)
                            || TryPickMoveRemovingThreatToOwnMother(
                                shipSector,
                                validMoves,
                                gridMap,
                                enemyPositions,
                                out escapeMove)
                            || MotherDefenseEvaluator.TryPickDefendMotherMove(
                                shipSector,
                                validMoves,
                                gridMap,
                                parameters,
                                enemyPositions,
                                out escapeMove))
                        {
                            // A picker that returns true with a null move still leaves
                            // hasEscapeMove false, so no decision is built without a destination.
                            hasEscapeMove = escapeMove != null;
                        }
                    }
                    else if (TryPickMotherDefenseInterceptMove(
                                 shipSector,
                                 validMoves,
                                 gridMap,
                                 enemyPositions,
                                 parameters,
                                 out escapeMove))
                    {
                        hasEscapeMove = escapeMove != null;
                    }

                    // Each escape or intercept move must pass the ally-exposure guard; a rejected
                    // move leaves only the capture-signal check below.
                    if (hasEscapeMove
                        && !AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                            shipSector,
                            escapeMove,
                            gridMap,
                            enemyPositions,
                            parameters))
                    {
                        decision = new AgentHardRuleDecision(
                            AgentHardRule.DefendOwnMother,
                            null,
                            escapeMove,
                            false,
                            true,
                            false);
                        return true;
                    }
                }

                // The last resort carries neither target nor move, only the third flag set when
                // HasHardMotherDefenseCapture finds a capture.
                if (canDefendOwnMother
                    && HasHardMotherDefenseCapture(
                        shipSector,
                        validAttacks,
                        gridMap,
                        enemyPositions,
                        parameters,
                        formationAttackBonus))
                {
                    decision = new AgentHardRuleDecision(
                        AgentHardRule.DefendOwnMother,
                        null,
                        null,
                        false,
                        false,
                        true);
                    return true;
                }

                return false;
            }

            // Without defense lines, the rule acts only when the caller allows defending the
            // mother.
            if (!canDefendOwnMother)
            {
                return false;
            }

            if (TryFindMotherDefensePriorityCapture(
                    shipSector,
                    validAttacks,
                    gridMap,
                    enemyPositions,
                    parameters,
                    formationAttackBonus,
                    out var captureTarget))
            {
                decision = new AgentHardRuleDecision(
                    AgentHardRule.DefendOwnMother,
                    captureTarget,
                    null,
                    true,
                    false,
                    false);
                return true;
            }

            var ownMother = MotherDefenseEvaluator.FindOwnMotherSector(shipSector.ShipFaction, gridMap);
            ILogicSector defendMove;
            // For the mother itself the defend move must pass the guard inside this condition. If
            // it fails, the intercept picker still runs, but for the mother's own coordinates it
            // returns false at once and sets defendMove to null.
            if ((ownMother != null && shipSector.AxialCoords == ownMother.AxialCoords
                    && MotherDefenseEvaluator.TryPickDefendMotherMove(
                        shipSector,
                        validMoves,
                        gridMap,
                        parameters,
                        enemyPositions,
                        out defendMove)
                    && !AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                        shipSector,
                        defendMove,
                        gridMap,
                        enemyPositions,
                        parameters))
                || TryPickMotherDefenseInterceptMove(
                    shipSector,
                    validMoves,
                    gridMap,
                    enemyPositions,
                    parameters,
                    out defendMove))
            {
                // Both branches meet here and the guard runs again on whichever move was picked; a
                // null move yields no decision.
                if (defendMove != null
                    && !AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                        shipSector,
                        defendMove,
                        gridMap,
                        enemyPositions,
                        parameters))
                {
                    decision = new AgentHardRuleDecision(
                        AgentHardRule.DefendOwnMother,
                        null,
                        defendMove,
                        false,
                        true,
                        false);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Для корабля, стоящего не на матрице, выбирает ход на пустую клетку,
        /// с которой он перехватывает угрозу своей матрице выигрывающей атакой
        /// и при этом не подставляет союзников.
        /// </summary>
        private static bool TryPickMotherDefenseInterceptMove(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            out ILogicSector interceptMove)
        {
            // The first empty destination in validMoves order that passes both tests is returned,
            // not a best-scored one.
            interceptMove = null;
            if (shipSector == null || validMoves == null || gridMap == null || enemyPositions == null)
            {
                return false;
            }

            var ownMother = MotherDefenseEvaluator.FindOwnMotherSector(shipSector.ShipFaction, gridMap);
            // This picker returns false for the mother's own sector; TryResolveDefendOwnMother
            // handles the mother with its defend-move pickers.
            if (ownMother == null || shipSector.AxialCoords == ownMother.AxialCoords)
            {
                return false;
            }

            // The guard's pre-move snapshot is created once for the ship's faction and reused for
            // every candidate move instead of being rebuilt per move.
            var beforeCache = AllyExposureAfterMoveGuard.BeforeCache.Create(
                shipSector.ShipFaction,
                null,
                gridMap,
                enemyPositions,
                parameters);

            for (int i = 0; i < validMoves.Count; i++)
            {
                var move = validMoves[i];
                // Occupied destinations are skipped, so an intercept move never lands on a ship.
                if (move == null || move.ShipInSector != ShipType.None)
                {
                    continue;
                }

                // The guard runs before the intercept test, so a move it rejects is dropped even
                // if it would intercept.
                if (AllyExposureAfterMoveGuard.ShouldRejectMoveDestinationUnlessMate(
                        shipSector,
                        move,
                        gridMap,
                        enemyPositions,
                        parameters,
                        beforeCache: beforeCache))
                {
                    continue;
                }

                if (MotherDefenseEvaluator.WouldInterceptMotherThreatWithWinningAttack(
                        shipSector,
                        move,
                        ownMother,
                        gridMap,
                        enemyPositions))
                {
                    interceptMove = move;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Yes-or-no form of TryFindMotherDefensePriorityCapture; uses default parameters when none
        /// are passed and a formation bonus of 0 unless given.
        /// </summary>
        public static bool HasHardMotherDefenseCapture(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null,
            int formationAttackBonus = 0)
        {
            return TryFindMotherDefensePriorityCapture(
                shipSector,
                validAttacks,
                gridMap,
                enemyPositions,
                parameters ?? ShipLogicAgentParameters.Default,
                formationAttackBonus,
                out _);
        }

        /// <summary>
        /// Tries three sources in fixed order and returns the first hit: TryFindDefendMotherAttack,
        /// then TryFindNearPromotionEnemyDroneDefenseCapture, then the best free capture. The free
        /// capture counts only if the own mother exists and
        /// IsPriorityMotherDefenseFreeCaptureTarget accepts it for that mother. A free capture that
        /// fails this test makes the method return false.
        /// </summary>
        public static bool TryFindMotherDefensePriorityCapture(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validAttacks,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<UnityEngine.Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            out ILogicSector captureTarget)
        {
            captureTarget = null;
            if (parameters == null)
            {
                parameters = ShipLogicAgentParameters.Default;
            }

            if (TryFindDefendMotherAttack(shipSector, validAttacks, gridMap, enemyPositions, parameters, formationAttackBonus, out captureTarget))
            {
                return true;
            }

            if (TryFindNearPromotionEnemyDroneDefenseCapture(
                    shipSector,
                    validAttacks,
                    gridMap,
                    enemyPositions,
                    parameters,
                    formationAttackBonus,
                    out captureTarget))
            {
                return true;
            }

            if (!TryFindBestFreeCapture(
                    shipSector,
                    validAttacks,
                    gridMap,
                    enemyPositions,
                    parameters,
                    formationAttackBonus,
                    out var freeTarget)
                || freeTarget == null)
            {
                return false;
            }

            var ownMother = MotherDefenseEvaluator.FindOwnMotherSector(shipSector.ShipFaction, gridMap);
            if (ownMother == null)
            {
                return false;
            }

            // Обычный бесплатный захват оставляется захватному правилу.
            if (!IsPriorityMotherDefenseFreeCaptureTarget(freeTarget, ownMother, gridMap, parameters))
            {
                return false;
            }

            captureTarget = freeTarget;
            return true;
        }
    }
}
