/*
 * Scores one ship as a candidate for the agent's next move by combining a tier from an ordered
 * ladder of absolute priorities with a bounded soft score. The caller builds one instance per ship
 * with its sector, the board maps, its reachable and attackable lists and precomputed positional
 * and aggressiveness values. CalculateMovePriority asks ResolveAbsolutePriority for the tier and
 * CalculateSoftMovePriority for the soft part, then hands both to AgentPriorityTiers.Compose. Both
 * paths read the same readonly fields and share helpers such as IsUnderThreat, IsOwnPieceHanging
 * and EvaluateMotherDefenseIntent, so calls may come in any order. The static
 * CalculatePositionalValue needs no instance and scores a single sector on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Defense;
using TelreVia.Ship.Logic.Lookahead;
using TelreVia.Ship.Logic.Policy;
using UnityEngine;

namespace TelreVia.Ship.Logic.Scoring
{
    /// <summary>
    /// Holds one ship's view of the board for a single evaluation; every field is readonly and set
    /// once by the constructor, so repeated calls see the same inputs.
    /// </summary>
    internal sealed class ShipSelectionPriority
    {
        private readonly ILogicSector _shipSector;
        private readonly ShipData _shipData;
        private readonly ShipType _shipType;
        private readonly Faction _playerFaction;
        private readonly IReadOnlyDictionary<Vector2Int, ILogicSector> _gridMap;
        /// <summary>
        /// Both faction maps are keyed by axial coordinates; methods pick the opponent map by
        /// testing _playerFaction against Red, so any other faction value, None included, treats
        /// the red map as the enemy.
        /// </summary>
        private readonly IReadOnlyDictionary<Vector2Int, ILogicSector> _shipPositionsRed;
        private readonly IReadOnlyDictionary<Vector2Int, ILogicSector> _shipPositionsBlue;
        private readonly IReadOnlyDictionary<Vector2Int, ILogicSector> _celestialBodyPositions;
        private readonly ShipLogicAgentParameters _parameters;
        /// <summary>
        /// Supplied by the caller; besides selecting the SurvivalCritical tier it stops the
        /// negative advancement adjustment and the Passive tier from applying.
        /// </summary>
        private readonly bool _isSurvivalCritical;
        /// <summary>
        /// When set, ResolveAbsolutePriority returns ResolveOwnMotherCheck before testing anything
        /// else.
        /// </summary>
        private readonly bool _isResolvingMotherCheck;
        /// <summary>
        /// CalculateBomberInterceptMovePriorityBonus and
        /// CalculateDronePromotionInterceptMovePriorityBonus read _reachable.Count with no null
        /// test, so this list must be non-null whenever those run; the other helpers accept null.
        /// </summary>
        private readonly List<ILogicSector> _reachable;
        private readonly List<ILogicSector> _attackable;
        /// <summary>
        /// The soft score starts from the sum of this value and _aggressivenessValue; both are
        /// supplied by the caller, not computed here.
        /// </summary>
        private readonly int _positionalValue;
        private readonly int _aggressivenessValue;
        /// <summary>
        /// Invoked only inside ResolveAbsolutePriority, and only after the mother-check test fails,
        /// so any cost it carries is paid late or not at all.
        /// </summary>
        private readonly Func<bool> _hasCertainKillOnEnemyMother;

        internal ShipSelectionPriority(
            ILogicSector shipSector,
            ShipData shipData,
            ShipType shipType,
            Faction playerFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> shipPositionsRed,
            IReadOnlyDictionary<Vector2Int, ILogicSector> shipPositionsBlue,
            IReadOnlyDictionary<Vector2Int, ILogicSector> celestialBodyPositions,
            ShipLogicAgentParameters parameters,
            bool isSurvivalCritical,
            bool isResolvingMotherCheck,
            List<ILogicSector> reachable,
            List<ILogicSector> attackable,
            int positionalValue,
            int aggressivenessValue,
            Func<bool> hasCertainKillOnEnemyMother)
        {
            // Only references are stored, so the lists and maps stay shared with the caller and
            // any change the caller makes later is seen by subsequent calls.
            _shipSector = shipSector;
            _shipData = shipData;
            _shipType = shipType;
            _playerFaction = playerFaction;
            _gridMap = gridMap;
            _shipPositionsRed = shipPositionsRed;
            _shipPositionsBlue = shipPositionsBlue;
            _celestialBodyPositions = celestialBodyPositions;
            _parameters = parameters;
            _isSurvivalCritical = isSurvivalCritical;
            _isResolvingMotherCheck = isResolvingMotherCheck;
            _reachable = reachable;
            _attackable = attackable;
            _positionalValue = positionalValue;
            _aggressivenessValue = aggressivenessValue;
            _hasCertainKillOnEnemyMother = hasCertainKillOnEnemyMother;
        }

        /// <summary>
        /// Bundles the hard mother-defense flag, used by ResolveAbsolutePriority, with the two
        /// intercept bonuses, used by CalculateSoftMovePriority.
        /// </summary>
        internal MotherDefenseIntent EvaluateMotherDefenseIntent()
        {
            int bomberSelectionBonus = CalculateBomberInterceptMovePriorityBonus();
            int droneSelectionBonus = CalculateDronePromotionInterceptMovePriorityBonus();
            bool hasBomberDefendNeed = false;
            // A mother never gets the hard defense flag, and a null grid skips the test as well;
            // the two intercept bonuses are still computed for every ship type.
            if (_shipType != ShipType.Mother && _gridMap != null)
            {
                IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = _playerFaction == Faction.Red
                    ? _shipPositionsBlue
                    : _shipPositionsRed;
                hasBomberDefendNeed = AgentHardRules.HasHardMotherDefenseCapture(
                    _shipSector,
                    _attackable,
                    _gridMap,
                    enemyPositions,
                    _parameters,
                    0);
            }

            return new MotherDefenseIntent(hasBomberDefendNeed, bomberSelectionBonus, droneSelectionBonus);
        }

        /// <summary>
        /// Builds a score as a sum of independent weighted terms: advancement, nearness to the
        /// enemy mother, nearness to the board centre, bonus movement, hazard and attack-capability
        /// adjustments, then per-neighbour ally, enemy and celestial terms.
        /// </summary>
        internal static int CalculatePositionalValue(
            ILogicSector sector,
            Faction playerFaction,
            ShipData shipData,
            IReadOnlyDictionary<Vector2Int, ILogicSector> shipPositionsRed,
            IReadOnlyDictionary<Vector2Int, ILogicSector> shipPositionsBlue,
            IReadOnlyDictionary<Vector2Int, ILogicSector> celestialBodyPositions,
            ShipLogicAgentParameters parameters)
        {
            Vector2Int axial = sector.AxialCoords;
            int score = 0;

            IReadOnlyDictionary<Vector2Int, ILogicSector> friendlyPositions = playerFaction == Faction.Red
                ? shipPositionsRed
                : shipPositionsBlue;
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = playerFaction == Faction.Red
                ? shipPositionsBlue
                : shipPositionsRed;

            // Red advances toward larger y and Blue toward smaller y; a Blue ship at y = -3 scores
            // 3 × ProgressionWeight, while a Red ship on that sector scores -3 ×
            // ProgressionWeight.
            int advancement = playerFaction == Faction.Blue ? -axial.y : axial.y;
            score += advancement * parameters.ProgressionWeight;

            // A mother does not earn the approach-the-enemy-mother term, and the term is also
            // skipped when no enemy mother is found.
            if (sector.ShipInSector != ShipType.Mother)
            {
                var enemyMother = MotherDefenseEvaluator.FindMotherInShipPositions(enemyPositions);
                if (enemyMother != null)
                {
                    int motherDistance = GridCoordinates.HexDistance(axial, enemyMother.AxialCoords);
                    // Linear falloff clamped at zero: with a maximum distance of 6, a distance of
                    // 2 gives 4 × EnemyMotherProximityWeight and a distance of 8 gives nothing.
                    score += Mathf.Max(0, parameters.EnemyMotherProximityMaxDistance - motherDistance) *
                             parameters.EnemyMotherProximityWeight;
                }
            }

            int centerDistance = GridCoordinates.HexDistance(axial, Vector2Int.zero);
            // The centre is axial (0,0) and uses the same clamped linear falloff as the
            // enemy-mother term.
            score += Mathf.Max(0, parameters.CenterControlMaxDistance - centerDistance) * parameters.CenterControlWeight;

            if (sector.BonusMovement != 0)
            {
                score += sector.BonusMovement * parameters.BonusMovementWeight;
            }

            if (HazardDestinationGuard.IsBlackHoleHazardSector(sector))
            {
                // The parameter is added as it stands, so whether it lowers the score depends on
                // the sign it is configured with; the same holds for CannotAttackPenalty below.
                score += parameters.SurvivalTurnLimitPenalty;
            }

            if (!sector.CanAttackOrAttaccabele)
            {
                score += parameters.CannotAttackPenalty;
            }

            // A null distance list is treated as empty; entries at distance zero or below are
            // skipped.
            foreach (var distInfo in sector.DistancesToOthers ?? Enumerable.Empty<global::TelreVia.Sector.SectorDistanceInfo>())
            {
                if (distInfo.distance <= 0) continue;
                // Floored at 1 so distant pieces still count a little: with ProximityMaxDistance
                // 4, distance 2 gives 2 and distance 6 gives 1.
                int proximityBonus = Mathf.Max(1, parameters.ProximityMaxDistance - distInfo.distance);
                if (friendlyPositions.ContainsKey(distInfo.targetAxialCoords))
                {
                    score += proximityBonus * parameters.AllyProximityWeight;
                }

                if (enemyPositions.TryGetValue(distInfo.targetAxialCoords, out var enemySector))
                {
                    // Every enemy in the list adds an opportunity scaled by this ship's attack;
                    // the shield-threat term is subtracted only when the enemy's ship data is
                    // available. With proximity 2, enemy attack 5 and own shields 3, it subtracts
                    // 2 × 2 × EnemyShieldThreatWeight, and nothing when the enemy's attack does
                    // not exceed the shields.
                    score += proximityBonus * shipData.attack * parameters.EnemyAttackOpportunityWeight;
                    if (enemySector.GetShipData(out var enemyData))
                    {
                        score -= proximityBonus * Mathf.Max(0, enemyData.attack - shipData.shields) * parameters.EnemyShieldThreatWeight;
                    }
                }

                        // Checked independently of the ship maps, so one neighbour entry can
                        // contribute both ship and celestial terms.
                        if (celestialBodyPositions.TryGetValue(distInfo.targetAxialCoords, out var celestialSector))
                {
                    switch (celestialSector.CelestialBodyInSector)
                    {
                        case global::TelreVia.Planet.CelestialBodyType.Planet:
                            // A planet counts only when exactly adjacent, an asteroid field only
                            // at distance 1 or less and only for ships that can enter one, and a
                            // star anywhere within StarProximityRange.
                            if (distInfo.distance == 1)
                            {
                                score += parameters.AdjacentPlanetBonus;
                            }
                            break;
                        case global::TelreVia.Planet.CelestialBodyType.Asteroids:
                            if (shipData.canEnterAsteroidField && distInfo.distance <= 1)
                            {
                                score += parameters.AsteroidFieldBonus;
                            }
                            break;
                        case global::TelreVia.Planet.CelestialBodyType.Star:
                        {
                            if (distInfo.distance <= parameters.StarProximityRange)
                            {
                                score += parameters.StarProximityBonus;
                            }
                            break;
                        }
                    }
                }
            }

            return score;
        }

        /// <summary>
        /// Picks the enemy map from the sector's own ShipFaction rather than _playerFaction, and
        /// scores only enemies that appear in DistancesToOthers, have ship data and are in
        /// _attackable.
        /// </summary>
        internal int CalculateAggressiveness()
        {
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips = _shipSector.ShipFaction == Faction.Red
                ? _shipPositionsBlue
                : _shipPositionsRed;

            int score = 0;
            bool anyValidAttack = false;
            foreach (var distInfo in _shipSector.DistancesToOthers ?? Enumerable.Empty<global::TelreVia.Sector.SectorDistanceInfo>())
            {
                if (enemyShips.TryGetValue(distInfo.targetAxialCoords, out var opponentSector) &&
                    opponentSector.GetShipData(out var opponentShipData) &&
                    MovementRules.IsInSectorList(opponentSector, _attackable))
                {
                    anyValidAttack = true;
                    int attackScorePerTarget = 0;
                    // With AttackProximityMaxDistance 5, a target at distance 1 gives ×4 and one
                    // at distance 6 gives ×1; the multiplier applies only to attackScorePerTarget,
                    // not to the bomber and drone bonuses added straight to score.
                    int proximityMultiplier = Mathf.Max(1, _parameters.AttackProximityMaxDistance - distInfo.distance);

                    // The close and remote breakdowns from the lookahead are turned into bonuses
                    // below, with true marking the close one.
                    EnemyThreatLookahead.ResolveCloseAndRemote(
                        _shipSector,
                        opponentSector,
                        _gridMap,
                        0,
                        out var closeBreakdown,
                        out var remoteBreakdown);

                    // Attacking a bomber that threatens this side's mother adds a flat bonus once
                    // per such target, outside the proximity multiplier.
                    if (opponentSector.ShipInSector == ShipType.Bomber && IsThreateningOwnMother(opponentSector))
                    {
                        score += _parameters.BomberThreatToMotherAttackPriorityBonus;
                    }

                    // Prioridad de ataque ofensivo sobre drones enemigos cerca de promoción
                    if (opponentSector.ShipInSector == ShipType.Drone)
                    {
                        score += MotherDefenseEvaluator.GetEnemyDronePromotionThreatBonus(
                            opponentSector, _gridMap, _parameters);
                    }

                    // Target value is the effective internal value times
                    // TargetInternalValueWeight, with a flat extra for a mother or a flagship.
                    attackScorePerTarget += ShipLogicAgent.GetEffectiveInternalValue(
                        opponentSector, _gridMap, _parameters) * _parameters.TargetInternalValueWeight;
                    if (opponentSector.ShipInSector == ShipType.Mother)
                    {
                        attackScorePerTarget += _parameters.MotherShipBonus;
                    }
                    else if (opponentSector.ShipInSector == ShipType.Flagship)
                    {
                        attackScorePerTarget += _parameters.FlagShipBonus;
                    }

                    attackScorePerTarget += closeBreakdown.GetSimulationScoreBonus(true, _shipData.internalValue);
                    attackScorePerTarget += remoteBreakdown.GetSimulationScoreBonus(false, _shipData.internalValue);
                    // Attack 6 against shields 4 adds 2 × AttackVsShieldsWeight; an enemy attack
                    // of 7 against own total life 5 subtracts 2 × EnemyAttackVsLifePenalty, and
                    // either term is zero when the difference is not positive.
                    attackScorePerTarget += Mathf.Max(0, _shipData.attack - opponentShipData.shields) * _parameters.AttackVsShieldsWeight;
                    attackScorePerTarget -= Mathf.Max(0, opponentShipData.attack - _shipData.TotalLife) * _parameters.EnemyAttackVsLifePenalty;

                    score += attackScorePerTarget * proximityMultiplier;
                }
            }

            // Applied only when no enemy passed all three filters, so a ship with nothing to
            // strike still gets a defined adjustment.
            if (!anyValidAttack)
            {
                score += _parameters.NoValidAttackPenalty;
            }

            // These two adjustments depend only on the ship itself and are added whether or not
            // any target exists.
            if (_shipData.shields <= 0)
            {
                score += _parameters.ZeroShieldsDesperationBonus;
            }

            if (_shipData.restrictedForwardOnly)
            {
                score += _parameters.RestrictedForwardOnlyAggressionBonus;
            }

            return score;
        }

        internal int CalculateMovePriority()
        {
            // The tier and the soft score are computed independently; how they combine, and
            // therefore whether a higher tier always outranks any soft score, is left to
            // AgentPriorityTiers.Compose.
            AgentAbsolutePriority absoluteTier = ResolveAbsolutePriority();
            int softScore = CalculateSoftMovePriority();
            return AgentPriorityTiers.Compose(absoluteTier, softScore);
        }

        /// <summary>
        /// Starts from the caller's positional and aggressiveness values, applies the hanging,
        /// threat and status terms, adds intercept, promotion, advancement, free-capture and
        /// drone-wave bonuses, then rounds and clamps.
        /// </summary>
        internal int CalculateSoftMovePriority()
        {
            int positionalScore = _positionalValue;
            int aggressivenessScore = _aggressivenessValue;

            bool pieceHangingOnCurrentSector = IsOwnPieceHanging();
            bool isUnderThreat = IsUnderThreat();
            float totalScore = positionalScore + aggressivenessScore;

            // A hanging piece gains its internal value times InternalValuePenalty and a safe piece
            // loses it; with internal value 4 and a penalty of 10 that is +40 against -40, a gap
            // of 80.
            if (pieceHangingOnCurrentSector)
            {
                totalScore += _shipData.internalValue * _parameters.InternalValuePenalty;
            }
            else
            {
                totalScore -= _shipData.internalValue * _parameters.InternalValuePenalty;
            }

            // The multiplier scales the running total, negative totals included, before the later
            // flat bonuses are added; hanging pieces and mothers are excluded.
            if (!pieceHangingOnCurrentSector && isUnderThreat && _shipType != ShipType.Mother)
            {
                totalScore *= _parameters.ThreatenedMultiplier;
            }

            if (_shipData.restrictedForwardOnly)
            {
                totalScore += _parameters.RestrictedForwardOnlyPriorityBonus;
            }

            if (_shipSector.SurvivalTurnLimit)
            {
                totalScore += _parameters.SurvivalTurnLimitPriorityBonus;
            }

            if (!_shipSector.CanAttackOrAttaccabele)
            {
                totalScore += _parameters.CannotAttackPriorityPenalty;
            }

            // Evaluated again here rather than shared with ResolveAbsolutePriority; only the soft
            // bonuses are used on this path.
            var intent = EvaluateMotherDefenseIntent();
            totalScore += intent.BomberInterceptSoftBonus;
            totalScore += intent.DroneInterceptSoftBonus;

            // Drone cerca de promoción: bonus de selección cuando la promoción está cerca
            // pero no disponible este turno.
            if (_shipType == ShipType.Drone && _gridMap != null &&
                !ShipLogicAgent.HasReachablePromotionMove(_shipSector, _reachable, _gridMap) &&
                AgentHardRules.MayApproachDronePromotionPush(_shipSector, _gridMap))
            {
                int promDist = PromotionRules.GetPromotionDistance(
                    _shipSector.AxialCoords, _playerFaction, _gridMap);
                int pushMax = AgentHardRules.GetDroneNearPromotionMaxDistance(_gridMap, _playerFaction, _parameters);
                if (promDist <= pushMax)
                {
                    totalScore += _parameters.DroneNearPromotionMovePriorityBonus;
                }
            }

            totalScore += CalculateBestAdvancementSelectionAdjustment();
            totalScore += CalculateFreeCaptureSelectionBonus();
            totalScore += CalculateDroneTeamWaveSelectionBonus();

            // The total is rounded and then held to -49999 through 49999; 62000 becomes 49999 and
            // -70000 becomes -49999.
            int scaledTotal = Mathf.RoundToInt(totalScore);
            int maxSoft = 50000;
            return Mathf.Clamp(scaledTotal, -maxSoft + 1, maxSoft - 1);
        }

        /// <summary>
        /// Tests tiers from highest to lowest and returns the first that matches, so reordering the
        /// checks changes which tier wins when several apply.
        /// </summary>
        internal AgentAbsolutePriority ResolveAbsolutePriority()
        {
            if (_isResolvingMotherCheck)
            {
                return AgentAbsolutePriority.ResolveOwnMotherCheck;
            }

            if (_hasCertainKillOnEnemyMother())
            {
                return AgentAbsolutePriority.CertainEnemyMotherKill;
            }

            // A mother that can be attacked, or that has a certain kill on any sector in its
            // attackable list, takes this tier before any defense or survival tier.
            if (_shipType == ShipType.Mother &&
                (IsUnderThreat() || HasMotherCertainKillOnAdjacentEnemy()))
            {
                return AgentAbsolutePriority.MotherThreatened;
            }

            bool hasMotherBlockDefendNeed = EvaluateMotherDefenseIntent().HasDefendAbsoluteNeed;

            if (hasMotherBlockDefendNeed)
            {
                return AgentAbsolutePriority.DefendOwnMother;
            }

            if (_isSurvivalCritical)
            {
                return AgentAbsolutePriority.SurvivalCritical;
            }

            bool pieceHanging = IsOwnPieceHanging();
            // Short-circuits, so the ally comparison is computed only for a hanging piece.
            bool allyHasSuperiorFreeCapture = pieceHanging && AllyHasSuperiorFreeCaptureThanSelf();
            var enemyShipPositions = _playerFaction == Faction.Red
                ? _shipPositionsBlue
                : _shipPositionsRed;
            bool hasAcceptableHangingSelfSave = pieceHanging && AgentHardRules.HasAcceptableHangingSelfSave(
                _shipSector,
                _reachable,
                _attackable,
                _gridMap,
                enemyShipPositions,
                _parameters,
                0);
            // Defending an ally is tested before saving this piece, so a hanging ship that can
            // also defend a trapped ally takes the defend tier.
            if (CanDefendUndefendedProtectableHangingAlly() &&
                AgentHardRules.ShouldPrioritizeDefendTrappedHanging(
                    _shipSector,
                    _gridMap,
                    enemyShipPositions,
                    _parameters))
            {
                return AgentAbsolutePriority.DefendUndefendedHangingAlly;
            }

            // Self-rescue needs a hanging piece with an acceptable save, and yields when some ally
            // has a more valuable free capture.
            if (pieceHanging && hasAcceptableHangingSelfSave && !allyHasSuperiorFreeCapture)
            {
                return AgentAbsolutePriority.SaveOwnHangingPiece;
            }

            // Promotion this turn outranks a free capture, and a free capture outranks a
            // near-promotion push.
            if (_shipType == ShipType.Drone && _gridMap != null &&
                ShipLogicAgent.HasReachablePromotionMove(_shipSector, _reachable, _gridMap))
            {
                return AgentAbsolutePriority.DroneCanPromoteNow;
            }

            if (HasFreeEnemyCapture() && !allyHasSuperiorFreeCapture)
            {
                return AgentAbsolutePriority.FreeEnemyCapture;
            }

            if (_shipType == ShipType.Drone && _gridMap != null &&
                AgentHardRules.MayApproachDronePromotionPush(_shipSector, _gridMap) &&
                PromotionRules.GetPromotionDistance(
                    _shipSector.AxialCoords, _playerFaction, _gridMap) <=
                AgentHardRules.GetDroneNearPromotionMaxDistance(_gridMap, _playerFaction, _parameters))
            {
                return AgentAbsolutePriority.DroneNearPromotion;
            }

            // Every mother reaching this point gets MotherIdle, so no mother is ever assigned
            // SoftThreatened, the hunter tiers, Passive or Normal.
            if (_shipType == ShipType.Mother)
            {
                return AgentAbsolutePriority.MotherIdle;
            }

            if (IsUnderThreat())
            {
                return AgentAbsolutePriority.SoftThreatened;
            }

            // The two hunter tiers require the piece not to be hanging and a ship type that
            // AgentHardRules accepts as a lone-mother-conversion hunter.
            if (!pieceHanging &&
                AgentHardRules.IsLoneMotherConversionHunter(_shipType) &&
                AgentHardRules.IsLoneEnemyMotherConversion(_gridMap, _playerFaction) &&
                AgentHardRules.CanAttackEscapeBlockingEscort(
                    _shipSector,
                    _attackable,
                    _gridMap,
                    _parameters,
                    0))
            {
                return AgentAbsolutePriority.EscapeBlockingEscortAttack;
            }

            if (!pieceHanging &&
                AgentHardRules.IsLoneMotherConversionHunter(_shipType) &&
                !HasCurrentAttackOnEnemyEscortOrMother() &&
                AgentHardRules.HasAssemblingFleetDevelopment(_gridMap, _playerFaction) &&
                !AgentHardRules.IsAssemblingHunterLone(_shipSector, _gridMap) &&
                AgentHardRules.IsAssemblingMotherConversion(_gridMap, _playerFaction))
            {
                return AgentAbsolutePriority.AssemblingHunterAdvance;
            }

            // Reached only by non-mothers that are not under threat and match no higher tier; see
            // IsOnlyLateralMovementAvailable for when a ship counts as unable to advance.
            if (IsOnlyLateralMovementAvailable())
            {
                return AgentAbsolutePriority.Passive;
            }

            return AgentAbsolutePriority.Normal;
        }

        /// <summary>
        /// Returns true when any attackable sector lies at an enemy ship position, whatever ship
        /// type stands there; null entries are skipped.
        /// </summary>
        private bool HasCurrentAttackOnEnemyEscortOrMother()
        {
            if (_attackable == null || _attackable.Count == 0)
            {
                return false;
            }

            var enemyShipPositions = _playerFaction == Faction.Red
                ? _shipPositionsBlue
                : _shipPositionsRed;

            foreach (var candidate in _attackable)
            {
                if (candidate != null && enemyShipPositions.ContainsKey(candidate.AxialCoords))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Always false for non-mothers; for a mother it tests each attackable sector in turn and
        /// stops at the first certain kill.
        /// </summary>
        private bool HasMotherCertainKillOnAdjacentEnemy()
        {
            if (_shipType != ShipType.Mother || _attackable == null)
            {
                return false;
            }

            foreach (var candidate in _attackable)
            {
                if (ShipLogicAgent.IsCertainKillTarget(_shipSector, candidate, _gridMap, 0))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A capture counts as free only when AttackScoring allows hunting an exposed enemy and the
        /// best capture's base value is judged worth more than the most valuable hanging ally.
        /// </summary>
        private bool HasFreeEnemyCapture()
        {
            if (_attackable == null || _attackable.Count == 0 || _gridMap == null)
            {
                return false;
            }

            var enemyShipPositions = _playerFaction == Faction.Red
                ? _shipPositionsBlue
                : _shipPositionsRed;
            if (!AttackScoring.CanHuntExposedEnemy(
                    _shipSector,
                    _attackable,
                    _gridMap,
                    0,
                    _parameters,
                    enemyShipPositions))
            {
                return false;
            }

            int bestFreeCaptureValue = AttackScoring.GetBestFreeCaptureBaseInternalValue(
                _shipSector,
                _attackable,
                _gridMap,
                0,
                _parameters,
                enemyShipPositions);
            int hangingAllyValue = MaterialBalanceEvaluator.MaxHangingAllyBaseInternalValue(
                _gridMap,
                _playerFaction,
                enemyShipPositions,
                _parameters,
                _shipSector);

            return MaterialBalanceEvaluator.IsFreeCaptureWorthVsHangingAllies(
                bestFreeCaptureValue,
                hangingAllyValue);
        }

        /// <summary>
        /// Compares this ship's own effective internal value with the best base value any ally
        /// could take for free; the verdict comes from
        /// MaterialBalanceEvaluator.AllyHasSuperiorFreeCapture.
        /// </summary>
        private bool AllyHasSuperiorFreeCaptureThanSelf()
        {
            if (_gridMap == null)
            {
                return false;
            }

            var enemyShipPositions = _playerFaction == Faction.Red
                ? _shipPositionsBlue
                : _shipPositionsRed;
            int allyFreeCaptureValue = MaterialBalanceEvaluator.MaxAllyFreeCaptureBaseInternalValue(
                _gridMap,
                _playerFaction,
                enemyShipPositions,
                _parameters,
                _shipSector,
                0);
            int selfInternalValue = ShipLogicAgent.GetEffectiveInternalValue(
                _shipSector, _gridMap, _parameters);

            return MaterialBalanceEvaluator.AllyHasSuperiorFreeCapture(
                selfInternalValue,
                allyFreeCaptureValue);
        }

        /// <summary>
        /// Fails fast without a grid or any reachable sector, or when no undefended protectable
        /// ally is hanging (value zero or below).
        /// </summary>
        private bool CanDefendUndefendedProtectableHangingAlly()
        {
            if (_gridMap == null || _reachable == null || _reachable.Count == 0)
            {
                return false;
            }

            var enemyShipPositions = _playerFaction == Faction.Red
                ? _shipPositionsBlue
                : _shipPositionsRed;
            int hangingValue = AgentHardRules.MaxUndefendedProtectableHangingBaseInternalValue(
                _shipSector,
                _gridMap,
                enemyShipPositions,
                _parameters);
            if (hangingValue <= 0)
            {
                return false;
            }

            // Declines to defend when this ship's own best free capture is worth at least as much
            // as the ally; a hanging value of 3 against a capture of 3 returns false.
            if (_attackable != null && _attackable.Count > 0 &&
                AttackScoring.GetBestFreeCaptureBaseInternalValue(
                    _shipSector,
                    _attackable,
                    _gridMap,
                    0,
                    _parameters,
                    enemyShipPositions) >= hangingValue)
            {
                return false;
            }

            return AgentHardRules.CanDefendUndefendedProtectableHanging(
                _shipSector,
                _reachable,
                _gridMap,
                enemyShipPositions,
                _parameters);
        }

        /// <summary>
        /// Repeats the cheap guards before HasFreeEnemyCapture and then scores the best target;
        /// with ExposedHuntSelectionBonus 200, target value 3 and weight 10 the bonus is 230.
        /// </summary>
        private int CalculateFreeCaptureSelectionBonus()
        {
            if (_attackable == null || _attackable.Count == 0 || _gridMap == null)
            {
                return 0;
            }

            if (!HasFreeEnemyCapture())
            {
                return 0;
            }

            var enemyShipPositions = _playerFaction == Faction.Red
                ? _shipPositionsBlue
                : _shipPositionsRed;
            // Uses the target value here, whereas HasFreeEnemyCapture decided with the base
            // internal value.
            int bestFreeCaptureValue = AttackScoring.GetBestFreeCaptureTargetValue(
                _shipSector,
                _attackable,
                _gridMap,
                0,
                _parameters,
                enemyShipPositions);
            if (bestFreeCaptureValue <= 0)
            {
                return 0;
            }

            return _parameters.ExposedHuntSelectionBonus +
                   bestFreeCaptureValue * _parameters.TargetInternalValueWeight;
        }

        /// <summary>
        /// Bonus de selección para drones que avanzan geométricamente hacia la promoción, dentro
        /// de la ventana de aproximación de
        /// <see cref="TelreVia.Ship.Logic.Policy.AgentHardRules.MayApproachDronePromotionPush"/>,
        /// cuando al menos dos drones del mismo bando también avanzan (oleada).
        /// </summary>
        private int CalculateDroneTeamWaveSelectionBonus()
        {
            // Disabled for non-drones, without a grid, for Faction.None, or when the configured
            // bonus is zero or negative.
            if (_shipType != ShipType.Drone ||
                _gridMap == null ||
                _playerFaction == Faction.None ||
                _parameters.DroneTeamWaveSelectionBonus <= 0)
            {
                return 0;
            }

            // El dron debe poder dar un paso geométrico hacia la promoción.
            if (!DroneTeamScoring.HasGeometricAdvance(_shipSector, _gridMap))
            {
                return 0;
            }
            // El dron también debe estar en ventana de promoción corta.
            if (!AgentHardRules.MayApproachDronePromotionPush(_shipSector, _gridMap))
            {
                return 0;
            }
            // Fewer than two advancing ally drones, as counted by DroneTeamScoring, means no wave
            // and no bonus.
            if (DroneTeamScoring.CountAllyDronesWithGeometricAdvance(_gridMap, _playerFaction) < 2)
            {
                return 0;
            }

            return _parameters.DroneTeamWaveSelectionBonus;
        }

        /// <summary>
        /// True only for a non-mother with at least one reachable sector, no attackable sector, not
        /// survival-critical and not under threat, whose best advancement adjustment is negative.
        /// </summary>
        private bool IsOnlyLateralMovementAvailable()
        {
            if (_shipType == ShipType.Mother ||
                _reachable == null ||
                _reachable.Count == 0)
            {
                return false;
            }

            if (_attackable != null && _attackable.Count > 0)
            {
                return false;
            }

            if (_isSurvivalCritical || IsUnderThreat())
            {
                return false;
            }

            return CalculateBestAdvancementSelectionAdjustment() < 0;
        }

        /// <summary>
        /// Scores the best reachable destination by progress, preferring steps that close on the
        /// enemy mother, and returns that best score when positive, zero when threatened or
        /// survival-critical, and otherwise a flat -EnemyMotherApproachWeight.
        /// </summary>
        private int CalculateBestAdvancementSelectionAdjustment()
        {
            if (_shipType == ShipType.Mother || _reachable == null)
            {
                return 0;
            }

            // Any available attack turns this adjustment off entirely.
            if (_attackable != null && _attackable.Count > 0)
            {
                return 0;
            }

            int currentAdvancement = MoveDestinationScoring.ComputeAdvancement(
                _shipSector.AxialCoords,
                _playerFaction);
            ILogicSector enemyMother = null;
            int currentMotherDistance = 0;
            // Drones, a null grid and a missing enemy mother all fall back to plain advancement
            // scoring.
            bool useMotherApproach = _shipType != ShipType.Drone && _gridMap != null;

            if (useMotherApproach)
            {
                enemyMother = MotherDefenseEvaluator.FindMotherInShipPositions(
                    _playerFaction == Faction.Red ? _shipPositionsBlue : _shipPositionsRed);
                if (enemyMother == null)
                {
                    useMotherApproach = false;
                }
                else
                {
                    currentMotherDistance = GridCoordinates.HexDistance(
                        _shipSector.AxialCoords,
                        enemyMother.AxialCoords);
                }
            }

            int bestAdvancementValue = int.MinValue;
            foreach (var candidate in _reachable)
            {
                int candidateAdvancement = MoveDestinationScoring.ComputeAdvancement(
                    candidate.AxialCoords,
                    _playerFaction) - currentAdvancement;
                int candidateMotherDistanceDelta = 0;
                if (useMotherApproach)
                {
                    candidateMotherDistanceDelta = currentMotherDistance -
                                                   GridCoordinates.HexDistance(
                                                       candidate.AxialCoords,
                                                       enemyMother.AxialCoords);
                }
                else
                {
                    // Without a mother target the advancement gain moves into the delta slot, so
                    // it is scored with EnemyMotherApproachWeight rather than
                    // DestinationAdvancementWeight.
                    candidateMotherDistanceDelta = candidateAdvancement;
                    candidateAdvancement = 0;
                }
                int candidateValue;
                if (!useMotherApproach)
                {
                    // A gain of 3 is capped at 2, giving 2 × EnemyMotherApproachWeight; no gain
                    // gives -EnemyMotherApproachWeight.
                    candidateValue = candidateMotherDistanceDelta > 0
                        ? Mathf.Min(candidateMotherDistanceDelta, 2) * _parameters.EnemyMotherApproachWeight
                        : -_parameters.EnemyMotherApproachWeight;
                }
                else if (candidateMotherDistanceDelta > 0 && candidateAdvancement > 0)
                {
                    // When a candidate both closes on the mother and advances, the distance gain
                    // is not capped: closing by 3 and advancing by 3 with weights 10 and 5 gives
                    // 30 + 10 = 40, whereas closing by 3 alone gives 2 × 10 = 20.
                    candidateValue = candidateMotherDistanceDelta * _parameters.EnemyMotherApproachWeight +
                                     Mathf.Min(candidateAdvancement, 2) * _parameters.DestinationAdvancementWeight;
                }
                else if (candidateMotherDistanceDelta > 0)
                {
                    candidateValue = Mathf.Min(candidateMotherDistanceDelta, 2) * _parameters.EnemyMotherApproachWeight;
                }
                else if (candidateAdvancement > 0)
                {
                    candidateValue = Mathf.Min(candidateAdvancement, 2) * _parameters.DestinationAdvancementWeight;
                }
                else
                {
                    candidateValue = -_parameters.EnemyMotherApproachWeight;
                }

                if (candidateValue > bestAdvancementValue)
                {
                    bestAdvancementValue = candidateValue;
                }
            }

            // Still int.MinValue only when _reachable is empty, which yields zero.
            if (bestAdvancementValue == int.MinValue)
            {
                return 0;
            }

            if (bestAdvancementValue > 0)
            {
                return bestAdvancementValue;
            }

            // A threatened or survival-critical ship is not penalised for lacking a forward step.
            if (_isSurvivalCritical || IsUnderThreat())
            {
                return 0;
            }

            return -_parameters.EnemyMotherApproachWeight;
        }

        /// <summary>
        /// Adds a bonus for each enemy bomber threatening this side's mother that this ship cannot
        /// attack now but can move closer to.
        /// </summary>
        internal int CalculateBomberInterceptMovePriorityBonus()
        {
            if (_reachable.Count == 0)
            {
                return 0;
            }

            ILogicSector ownMother = MotherDefenseEvaluator.FindOwnMotherSector(_playerFaction, _gridMap);
            if (ownMother == null)
            {
                return 0;
            }

            var enemyShipPositions = _playerFaction == Faction.Red
                ? _shipPositionsBlue
                : _shipPositionsRed;

            var threats = MotherDefenseEvaluator.GetEnemyBombersThreateningMother(ownMother, _gridMap, enemyShipPositions);
            if (threats.Count == 0)
            {
                return 0;
            }

            int bonus = 0;
            foreach (var (enemySquare, threatLevel) in threats)
            {
                if (enemySquare == null || MovementRules.IsInSectorList(enemySquare, _attackable))
                {
                    continue;
                }

                if (!HasReachableMoveToward(enemySquare))
                {
                    continue;
                }

                // AlreadyInRange adds half the attack bonus by integer division (301 gives 150),
                // ReachableNotYetInRange adds the move bonus, and any other level adds nothing.
                if (threatLevel == MotherDefenseEvaluator.BomberThreatLevel.AlreadyInRange)
                {
                    bonus += _parameters.BomberThreatToMotherAttackPriorityBonus / 2;
                }
                else if (threatLevel == MotherDefenseEvaluator.BomberThreatLevel.ReachableNotYetInRange)
                {
                    bonus += _parameters.BomberThreatToMotherMoveBonus;
                }
            }

            return bonus;
        }

        /// <summary>
        /// Adds a flat DronePromotionThreatMoveBonus, not the threat bonus itself, for every enemy
        /// ship with a positive promotion threat that is not attackable now but can be approached.
        /// </summary>
        internal int CalculateDronePromotionInterceptMovePriorityBonus()
        {
            if (_reachable.Count == 0)
            {
                return 0;
            }

            var enemyShipPositions = _playerFaction == Faction.Red
                ? _shipPositionsBlue
                : _shipPositionsRed;

            int bonus = 0;
            foreach (var enemyShip in enemyShipPositions.Values)
            {
                int threatBonus = MotherDefenseEvaluator.GetEnemyDronePromotionThreatBonus(
                    enemyShip, _gridMap, _parameters);
                if (threatBonus <= 0 || MovementRules.IsInSectorList(enemyShip, _attackable))
                {
                    continue;
                }

                if (!HasReachableMoveToward(enemyShip))
                {
                    continue;
                }

                bonus += _parameters.DronePromotionThreatMoveBonus;
            }

            return bonus;
        }

        /// <summary>
        /// Counts only a strict decrease in hex distance: from a current distance of 4, a candidate
        /// at 3 qualifies and one at 4 does not.
        /// </summary>
        private bool HasReachableMoveToward(ILogicSector targetSector)
        {
            if (targetSector == null)
            {
                return false;
            }

            int currentDistance = GridCoordinates.HexDistance(_shipSector.AxialCoords, targetSector.AxialCoords);
            foreach (var candidate in _reachable)
            {
                if (candidate == null)
                {
                    continue;
                }

                if (GridCoordinates.HexDistance(candidate.AxialCoords, targetSector.AxialCoords) < currentDistance)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Used by CalculateAggressiveness to give the bomber-threat bonus only for bombers that
        /// threaten this side's own mother.
        /// </summary>
        private bool IsThreateningOwnMother(ILogicSector enemySector)
        {
            return ShipLogicAgent.IsEnemyBomberThreateningOwnMother(_playerFaction, enemySector, _gridMap);
        }

        /// <summary>
        /// Computed on demand and returned by value; it carries no reference to the instance that
        /// made it.
        /// </summary>
        internal readonly struct MotherDefenseIntent
        {
            public readonly bool HasDefendAbsoluteNeed;
            public readonly int BomberInterceptSoftBonus;
            public readonly int DroneInterceptSoftBonus;

            public MotherDefenseIntent(
                bool hasDefendAbsoluteNeed,
                int bomberInterceptSoftBonus,
                int droneInterceptSoftBonus)
            {
                HasDefendAbsoluteNeed = hasDefendAbsoluteNeed;
                BomberInterceptSoftBonus = bomberInterceptSoftBonus;
                DroneInterceptSoftBonus = droneInterceptSoftBonus;
            }
        }

        /// <summary>
        /// Recomputes every enemy ship's reachable and attackable sectors and returns true at the
        /// first one whose attackable list contains this ship's sector; enemies without ship data
        /// are skipped.
        /// </summary>
        internal bool IsUnderThreat()
        {
            IReadOnlyDictionary<Vector2Int, ILogicSector> opponentShips
                = (_playerFaction == Faction.Red) ? _shipPositionsBlue : _shipPositionsRed;
            List<ILogicSector> opponentReachable, opponentAttackable;
            foreach (ILogicSector oppositeShipSector in opponentShips.Values)
            {
                if (oppositeShipSector.GetShipData(out ShipData oppositeShipData))
                {
                    (opponentReachable, opponentAttackable) = MovementRules.GetReachableAndAttackableSectors(oppositeShipSector, _gridMap);
                    if (MovementRules.IsInSectorList(_shipSector, opponentAttackable))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A mother is never treated as hanging, and neither is any ship when the enemy map is null
        /// or empty; otherwise AgentHardRules decides.
        /// </summary>
        private bool IsOwnPieceHanging()
        {
            if (_shipType == ShipType.Mother || _gridMap == null)
            {
                return false;
            }

            var enemyShips = _playerFaction == Faction.Red ? _shipPositionsBlue : _shipPositionsRed;
            if (enemyShips == null || enemyShips.Count == 0)
            {
                return false;
            }

            return AgentHardRules.IsOwnPieceUnderCaptureThreat(_shipSector, _gridMap, enemyShips, _parameters);
        }
    }
}
