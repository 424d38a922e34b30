using System.Collections.Generic;
using TelreVia.Ship.Logic.Lookahead;
using TelreVia.Ship.Logic.Policy;
using TelreVia.Ship.Logic.Scoring;
using TelreVia.Ship.Logic.Defense;
using UnityEngine;
using TelreVia.Logic;
using static TelreVia.Logic.PromotionRules;

namespace TelreVia.Ship.Logic
{
    /// <summary>
    /// Core logic agent responsible for analyzing battlefield state and choosing a safe, tactically sound
    /// move for a single ship during AI turn evaluation.
    /// </summary>
    /// <remarks>
    /// This class encapsulates pathfinding constraints, threat evaluation, safety filtering, and behavior-
    /// specific scoring rules (survival, aggression, positional value) to keep move decisions consistent
    /// with the game's turn-based combat and coordinate-grid mechanics.
    /// </remarks>
    public class ShipLogicAgent
    {
        /// <summary>One simulated enemy action and the grid it leaves behind.</summary>
        public readonly struct SimulatedEnemyAction
        {
            /// <summary>Gets the acting ship sector for this simulated action.</summary>
            public ILogicSector Actor { get; }

            /// <summary>Gets a value indicating whether this simulated action is an attack.</summary>
            public bool IsAttack { get; }

            /// <summary>Gets the attack target sector when <see cref="IsAttack"/> is <c>true</c>; otherwise null.</summary>
            public ILogicSector Target { get; }

            /// <summary>Gets a value indicating whether the attack was remote.</summary>
            public bool RemoteAttack { get; }

            /// <summary>Gets the attack outcome for this action.</summary>
            public AttackResolution AttackResolution { get; }

            /// <summary>Gets the simulated grid snapshot after this action.</summary>
            public Dictionary<Vector2Int, ILogicSector> GridAfter { get; }

            /// <summary>
            /// The struct is readonly, but GridAfter holds a reference to the dictionary. Changes
            /// made to that dictionary later therefore show up through this action.
            /// </summary>
            public SimulatedEnemyAction(
                ILogicSector actor,
                bool isAttack,
                ILogicSector target,
                bool remoteAttack,
                AttackResolution attackResolution,
                Dictionary<Vector2Int, ILogicSector> gridAfter)
            {
                // When IsAttack is false, the target is expected to be null.
                Actor = actor;
                IsAttack = isAttack;
                Target = target;
                RemoteAttack = remoteAttack;
                AttackResolution = attackResolution;
                GridAfter = gridAfter;
            }
        }

        /// <summary>
        /// Set once in the constructor and not changed afterwards within this class.
        /// </summary>
        private ILogicSector _shipSector;
        private ShipData _shipData;
        private ShipType _shipType;
        private Faction _playerFaction;

        /// <summary>
        /// The grid and position maps are held by reference, so any change made to them by their
        /// owner is visible to this agent.
        /// </summary>
        private IReadOnlyDictionary<Vector2Int, ILogicSector> _gridMap;
        private IReadOnlyDictionary<Vector2Int, ILogicSector> _shipPositionsRed;
        private IReadOnlyDictionary<Vector2Int, ILogicSector> _shipPositionsBlue;
        private IReadOnlyDictionary<Vector2Int, ILogicSector> _celestialBodyPositions;
        private readonly ShipLogicAgentParameters _parameters;
        /// <summary>
        /// Both flags are passed into the two priority objects, and the survival flag also feeds
        /// the Mother action check.
        /// </summary>
        private readonly bool _isSurvivalCritical;
        private readonly bool _isResolvingMotherCheck;

        // --- LEGAL MOVE RESULTS ---
        /// <summary>Reachable sectors found by <see cref="LegalMoveFilter.GetMoves"/>.</summary>
        public List<ILogicSector> ReachableSectors => _reachable;
        /// <summary>Attackable sectors found by <see cref="LegalMoveFilter.GetMoves"/>.</summary>
        public List<ILogicSector> AttackableSectors => _attackable;
        /// <summary>
        /// These empty lists are replaced by the output parameters of GetMoves in the constructor,
        /// so each agent ends up holding the lists that GetMoves produced.
        /// </summary>
        private List<ILogicSector> _reachable = new List<ILogicSector>();
        private List<ILogicSector> _attackable = new List<ILogicSector>();

        /// <summary>
        /// Returns the effective comparable value for a ship on the given sector.
        /// For a drone near promotion with an enemy-free promotion channel this can exceed its base internal value.
        /// </summary>
        public static int GetEffectiveInternalValue(
            ILogicSector sector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters = null)
        {
            // A null sector, or a sector with no ship data, is worth 0. Empty sectors therefore
            // never raise a comparison.
            if (sector == null || !sector.GetShipData(out ShipData sectorShipData))
                return 0;

            return GetEffectiveInternalValue(
                sector.ShipInSector,
                sector.ShipFaction,
                sector.AxialCoords,
                sectorShipData,
                gridMap,
                parameters);
        }

        /// <summary>
        /// Same rule as the sector overload, taking the ship's fields directly. This lets callers
        /// value a ship at coordinates it does not occupy yet.
        /// </summary>
        public static int GetEffectiveInternalValue(
            ShipType shipType,
            Faction faction,
            Vector2Int coords,
            ShipData shipData,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters = null)
        {
            int baseValue = shipData.internalValue;
            // Only a drone on a known grid and with a real faction can be boosted. Every other
            // case returns the stored internal value unchanged.
            if (shipType != ShipType.Drone || gridMap == null || faction == Faction.None)
                return baseValue;

            parameters ??= ShipLogicAgentParameters.Default;
            int promotionDistance = GetPromotionDistance(coords, faction, gridMap);
            // int.MaxValue means no promotion distance was found. Both that case and a drone
            // farther out than the promotion zone keep the base value.
            if (promotionDistance == int.MaxValue || promotionDistance > parameters.DronePromotionZoneMaxDistance)
                return baseValue;

            // A drone inside the zone is boosted only when its promotion channel has no enemy in
            // it.
            if (!DroneTeamScoring.HasEnemyFreePromotionChannel(coords, faction, gridMap))
                return baseValue;

            // Mathf.Max means the promotion boost can raise a drone's value but never lower it.
            // For example, base 1 with a clear-channel value of 5 gives 5, while base 7 stays 7.
            return Mathf.Max(baseValue, parameters.DronePromotionClearChannelComparableValue);
        }

        internal static int GetFormationMemberEffectiveValue(
            FormationManager.FormationMemberMove member,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters)
        {
            // An empty formation slot counts as zero value.
            if (member.ShipType == ShipType.None)
                return 0;

            // A member that has a destination is valued at that destination, otherwise at its
            // source. Promotion distance is then measured from where the ship will end up.
            Vector2Int coords = member.DestinationSector != null
                ? member.DestinationSector.AxialCoords
                : member.SourceCoords;

            return GetEffectiveInternalValue(
                member.ShipType,
                member.ShipFaction,
                coords,
                member.ShipData,
                gridMap,
                parameters);
        }

        private bool HasMotherDestroyableTargetAmongTargets()
        {
            // Only a Mother can answer true; every other ship type returns false before the scan.
            if (_shipType != ShipType.Mother)
                return false;

            foreach (ILogicSector target in _attackable)
                if (CanMotherDestroyTarget(_shipSector, target, _gridMap))
                    return true;
            return false;
        }

        private bool HasMotherDefensiveAttackAmongTargets()
        {
            if (_shipType != ShipType.Mother)
                return false;

            // The enemy map is the Blue one for a Red ship and the Red one for a Blue ship.
            var enemyPositions = _playerFaction == Faction.Red ? _shipPositionsBlue : _shipPositionsRed;
            foreach (ILogicSector target in _attackable)
                if (ShouldMotherPrioritizeDefensiveAttack(_shipSector, target, _gridMap, _parameters, 0, enemyPositions))
                    return true;
            return false;
        }

        private bool HasLethalMotherCheckCounterattackAmongTargets()
        {
            if (_shipType != ShipType.Mother || _gridMap == null)
                return false;

            var ownPositions = _playerFaction == Faction.Red ? _shipPositionsRed : _shipPositionsBlue;
            var enemyPositions = _playerFaction == Faction.Red ? _shipPositionsBlue : _shipPositionsRed;
            // Any counterattack target at all is enough. The final null argument is passed through
            // to GetMotherCounterattackTargets unchanged.
            return MotherCheckRules.GetMotherCounterattackTargets(
                       _shipSector, _playerFaction, ownPositions, enemyPositions, _gridMap, null).Count > 0;
        }

        /// <summary>
        /// Unlike the Mother-only helpers, this runs for any ship type. Null entries are skipped,
        /// and only a target holding a Mother counts.
        /// </summary>
        private bool HasCertainKillOnEnemyMother()
        {
            foreach (ILogicSector target in _attackable)
                if (target != null && target.ShipInSector == ShipType.Mother &&
                    IsCertainKillTarget(_shipSector, target, _gridMap))
                    return true;
            return false;
        }
        
        // --- SCORE CACHE ---
        
        // Stored scores
        
        private int _positionalValue;
        /// <summary>
        /// All three scores are computed once in the constructor, so they describe the board as it
        /// was when the agent was built.
        /// </summary>
        private int _aggressivenessValue;
        private int _movePriorityValue;
        private readonly ShipSelectionPriority _selection;

        /// <summary>
        /// Whether the selected ship is currently under threat.
        /// </summary>
        public bool IsCurrentlyUnderThreat => _selection.IsUnderThreat();

        /// <summary>
        /// Gets the positional value of the sector that the selected ship occupies.
        /// </summary>
        public int PositionalValue => _positionalValue;
        /// <summary>
        /// Gets a value representing the aggressiveness score for the current selection context used
        /// for a simple aggressiveness evaluation.
        /// </summary>
        public int AggressivenessValue => _aggressivenessValue;
        /// <summary>
        /// Gets the relative priority level assigned to move the selected ship. Higher values indicate
        /// a more urgent need to conduct a move turn-choice over others.
        /// </summary>
        public int MovePriorityValue => _movePriorityValue;

        /// <summary>
        /// Whether this ship's survival is critical for the current turn.
        /// </summary>
        public bool IsSurvivalCritical => _isSurvivalCritical;

        /// <summary>
        /// A ship that is not a Mother always acts; a Mother acts only if one of these holds. The
        /// stored flags are checked first, and evaluation stops at the first true term, so the
        /// scans over the attackable list run only when the cheaper checks are false.
        /// </summary>
        public bool ShouldMotherActThisTurn =>
            _shipType != ShipType.Mother
            || _isSurvivalCritical
            || _selection.IsUnderThreat()
            || HasMotherDestroyableTargetAmongTargets()
            || HasMotherDefensiveAttackAmongTargets()
            || HasLethalMotherCheckCounterattackAmongTargets();

        /// <summary>
        /// The fixed base data of the ship. See `ShipData`.
        /// </summary>
        public ShipData BaseData => _shipData;
        /// <summary>
        /// The type of which the ship evaluated is. See `ShipType`.
        /// </summary>
        public ShipType ShipType => _shipType;
        
        /// <summary>
        /// Constructor of the Agent logic.
        /// </summary>
        public ShipLogicAgent(
            ILogicSector        shipSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> shipPositionsRed,
            IReadOnlyDictionary<Vector2Int, ILogicSector> shipPositionsBlue,
            IReadOnlyDictionary<Vector2Int, ILogicSector> celestialBodyPositions,
            ShipLogicAgentParameters parameters = null,
            bool isSurvivalCritical = false,
            bool isResolvingMotherCheck = false,
            MotherCheckResult motherCheckForCommitFilter = null,
            int formationAttackBonusForCommitFilter = 0,
            bool applyCommitLegalityFilters = false)
        {
            _parameters = parameters ?? ShipLogicAgentParameters.Default;
            _isSurvivalCritical = isSurvivalCritical;
            _isResolvingMotherCheck = isResolvingMotherCheck;
            // Ship data is read before the type and faction, and every later step uses this same
            // value.
            shipSector.GetShipData(out _shipData);
            
            _shipType = shipSector.ShipInSector;
            _playerFaction = shipSector.ShipFaction;
            _shipSector = shipSector;
            _gridMap = gridMap;
            _shipPositionsRed = shipPositionsRed;
            _shipPositionsBlue = shipPositionsBlue;
            _celestialBodyPositions = celestialBodyPositions;
            
            // Own and enemy maps are chosen from the ship's faction. Both are handed to the move
            // filter and are used only for this call.
            var ownPositions = _playerFaction == Faction.Blue ? _shipPositionsBlue : _shipPositionsRed;
            var enemyPositions = _playerFaction == Faction.Blue ? _shipPositionsRed : _shipPositionsBlue;
            
            // This must run before any scoring. The reachable and attackable lists it fills feed
            // the positional value, both priority objects, and the HasMother and HasCertainKill
            // helpers. Commit mode applies the mother-check and formation-bonus legality filters;
            // otherwise only candidate moves are gathered.
            LegalMoveFilter.GetMoves(
                shipSector,
                gridMap,
                _playerFaction,
                ownPositions,
                enemyPositions,
                motherCheckForCommitFilter,
                formationAttackBonusForCommitFilter,
                applyCommitLegalityFilters
                    ? LegalMoveFilterMode.ForCommit
                    : LegalMoveFilterMode.RawGeometry,
                out _reachable,
                out _attackable);
            
            // Computed before either priority object, because both receive it as an input.
            _positionalValue = ShipSelectionPriority.CalculatePositionalValue(_shipSector, _playerFaction,
                _shipData, _shipPositionsRed, _shipPositionsBlue, 
                _celestialBodyPositions, _parameters);

            // This first priority object gets an aggressiveness of 0 because that value is still
            // being computed. It is used only to produce the aggressiveness, and is then replaced
            // by the object built below.
            var tempPriority = new ShipSelectionPriority(
                _shipSector, _shipData, _shipType, _playerFaction, _gridMap,
                _shipPositionsRed, _shipPositionsBlue, _celestialBodyPositions,
                _parameters, _isSurvivalCritical, _isResolvingMotherCheck, _reachable, _attackable, _positionalValue, 0,
                HasCertainKillOnEnemyMother);
            
            _aggressivenessValue = tempPriority.CalculateAggressiveness();

            // Rebuilt with the real aggressiveness, so the move priority reflects it. Computing
            // move priority from the temporary object would silently ignore aggressiveness.
            _selection = new ShipSelectionPriority(
                _shipSector, _shipData, _shipType, _playerFaction, _gridMap,
                _shipPositionsRed, _shipPositionsBlue, _celestialBodyPositions,
                _parameters, _isSurvivalCritical, _isResolvingMotherCheck, _reachable, _attackable, _positionalValue, _aggressivenessValue,
                HasCertainKillOnEnemyMother);
            // Move priority is computed last, since it depends on every value computed above.
            _movePriorityValue = _selection.CalculateMovePriority();
        }

        /// <summary>Whether this ship has a move or attack that defends the threatened own Mother.</summary>
        public static bool CanDefendThreatenedOwnMother(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> reachableSectors,
            IReadOnlyList<ILogicSector> attackableSectors,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters = null,
            int formationAttackBonus = 0,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null) =>
            MotherDefenseEvaluator.CanDefendThreatenedOwnMother(
                shipSector, reachableSectors, attackableSectors, gridMap, parameters, formationAttackBonus, enemyPositions);

        /// <summary>True if a move makes a Mother attack available.</summary>
        public static bool HasMoveEnablingMotherAttack(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> reachableSectors,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters = null,
            int formationAttackBonus = 0,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null) =>
            MotherDefenseEvaluator.HasMoveEnablingMotherAttack(
                shipSector, reachableSectors, gridMap, parameters, formationAttackBonus, enemyPositions);

        /// <summary>
        /// True when the enemy bomber on <paramref name="enemySector"/> threatens the own Mother.
        /// </summary>
        public static bool IsEnemyBomberThreateningOwnMother(
            Faction shipFaction,
            ILogicSector enemySector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap) =>
            MotherDefenseEvaluator.IsEnemyBomberThreateningOwnMother(shipFaction, enemySector, gridMap);

        /// <summary>Whether the own Mother should prioritize attacking <paramref name="attackTarget"/> in its defense.</summary>
        public static bool ShouldMotherPrioritizeDefensiveAttack(
            ILogicSector motherSector,
            ILogicSector attackTarget,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters = null,
            int formationAttackBonus = 0,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null) =>
            MotherDefenseEvaluator.ShouldMotherPrioritizeDefensiveAttack(
                motherSector, attackTarget, gridMap, parameters, formationAttackBonus, enemyPositions);

        /// <summary>Whether this ship can attack an escort of the enemy Mother.</summary>
        public static bool CanAttackEnemyMotherEscort(
            ILogicSector attackerSector,
            IReadOnlyList<ILogicSector> attackableSectors,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0,
            ShipLogicAgentParameters parameters = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null) =>
            MotherDefenseEvaluator.CanAttackEnemyMotherEscort(
                attackerSector, attackableSectors, gridMap, formationAttackBonus, parameters, enemyPositions);

        /// <summary>
        /// The two-turn lookahead is on by default. A null opening-phase flag is passed through
        /// unchanged for the scorer to handle.
        /// </summary>
        public static int EvaluateMoveDestination(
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
            bool? inOpeningPhase = null) =>
            MoveDestinationScoring.EvaluateMoveDestination(
                shipSector, destinationSector, parameters, gridMap, enemyPositions,
                applyTwoTurnLookahead, formationAttackBonus, threatContext, softTimings, allyExposureBefore,
                ownPositions, inOpeningPhase);

        /// <summary>
        /// Whether a reachable sector promotes the ship per <see cref="PromotionRules"/>.
        /// </summary>
        public static bool HasReachablePromotionMove(
            ILogicSector shipSector,
            IEnumerable<ILogicSector> reachableSectors,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap) =>
            MoveDestinationScoring.HasReachablePromotionMove(shipSector, reachableSectors, gridMap);

        /// <summary>
        /// Whether a reachable promotion sector is also safe from the enemy, with default safety parameters
        /// when none are provided.
        /// </summary>
        public static bool HasReachableSafePromotionMove(
            ILogicSector shipSector,
            IEnumerable<ILogicSector> reachableSectors,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null) =>
            MoveDestinationScoring.HasReachableSafePromotionMove(
                shipSector, reachableSectors, gridMap, enemyPositions, parameters);

        /// <summary>
        /// Whether a promotion move should be preferred over <paramref name="bestAttack"/>.
        /// </summary>
        public static bool ShouldPreferPromotionMoveOverAttack(
            ILogicSector shipSector,
            IEnumerable<ILogicSector> reachableSectors,
            ILogicSector bestAttack,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters = null,
            int formationAttackBonus = 0,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null) =>
            AttackScoring.ShouldPreferPromotionMoveOverAttack(
                shipSector, reachableSectors, bestAttack, gridMap, parameters, formationAttackBonus, enemyPositions);
        
        /// <summary>
        /// The formation bonus defaults to 0, so by default only the Mother's own attack decides
        /// the kill.
        /// </summary>
        public static bool CanMotherDestroyTarget(
            ILogicSector motherSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0) =>
            AttackScoring.CanMotherDestroyTarget(motherSector, targetSector, gridMap, formationAttackBonus);
        
        /// <summary>
        /// True when the attack is certain to destroy the target.
        /// </summary>
        public static bool IsCertainKillTarget(ILogicSector attackerSector, ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, int formationAttackBonus = 0) =>
            AttackScoring.IsCertainKillTarget(attackerSector, targetSector, gridMap, formationAttackBonus);


        /// <summary>
        /// Whether attacking the target is worthwhile for the attacker.
        /// </summary>
        public static bool IsAttackWorthwhile(ILogicSector attackerSector, ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, int formationAttackBonus = 0, ShipLogicAgentParameters parameters = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null) =>
            AttackScoring.IsAttackWorthwhile(attackerSector, targetSector, gridMap, formationAttackBonus, parameters, enemyPositions);

        /// <summary>
        /// Whether a stronger, exposed enemy is worth advancing on to hunt it.
        /// </summary>
        public static bool CanHuntExposedEnemy(
            ILogicSector attackerSector,
            IReadOnlyList<ILogicSector> attackableSectors,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus = 0,
            ShipLogicAgentParameters parameters = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null) =>
            AttackScoring.CanHuntExposedEnemy(
                attackerSector, attackableSectors, gridMap, formationAttackBonus, parameters, enemyPositions);

        /// <summary>Is the <paramref name="targetSector"/> a free capture target for the attacker.</summary>
        public static bool IsFreeCaptureTarget(ILogicSector attackerSector, ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, int formationAttackBonus = 0,
            ShipLogicAgentParameters parameters = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null) =>
            AttackScoring.IsFreeCaptureTarget(attackerSector, targetSector, gridMap, formationAttackBonus, parameters,
                enemyPositions);

        /// <summary>
        /// Scores an attack of the attacker on <paramref name="targetSector"/>.
        /// </summary>
        public static int EvaluateAttackTarget(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            ShipLogicAgentParameters parameters = null,
            int formationAttackBonus = 0,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null) =>
            AttackScoring.EvaluateAttackTarget(
                attackerSector, targetSector, gridMap, parameters, formationAttackBonus, enemyPositions);
        
        /// <summary>
        /// Whether a melee attack should be preferred for a decisive kill on the enemy Mother.
        /// </summary>
        public static bool PreferMeleeForDecisiveMotherKill(ILogicSector attackerSector, ILogicSector motherSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, int formationAttackBonus = 0) =>
            AttackScoring.PreferMeleeForDecisiveMotherKill(attackerSector, motherSector, gridMap, formationAttackBonus);

        /// <summary>
        /// Same inputs as the decisive-Mother check, plus the enemy positions, for targets of any
        /// type.
        /// </summary>
        public static bool PreferMeleeAttack(ILogicSector attackerSector, ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap, int formationAttackBonus = 0,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null) =>
            AttackScoring.PreferMeleeAttack(attackerSector, targetSector, gridMap, formationAttackBonus, enemyPositions);

        /// <summary>Net score bonus for moving as a formation.</summary>
        public static int EvaluateFormationMoveNetBonus(
            ILogicSector leaderSourceSector,
            ILogicSector leaderDestinationSector,
            FormationManager.FormationMovementPlan plan,
            ShipLogicAgentParameters parameters = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap = null,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null) =>
            FormationMoveScoring.EvaluateFormationMoveNetBonus(
                leaderSourceSector, leaderDestinationSector, plan, parameters, gridMap, enemyPositions);

        /// <summary>
        /// True when the formation move leads to a certain loss of a friendly ship.
        /// </summary>
        public static bool FormationMoveCausesCertainFriendlyLoss(
            FormationManager.FormationMovementPlan plan,
            Faction leaderFaction,
            ShipLogicAgentParameters parameters = null,
            ILogicSector leaderDestinationSector = null) =>
            FormationMoveScoring.FormationMoveCausesCertainFriendlyLoss(
                plan, leaderFaction, parameters, leaderDestinationSector);

        /// <summary>
        /// True when the defender can be attacked by the enemy next turn on the simulation grid.
        /// </summary>
        public static bool IsAttackableByEnemyNextTurnOnGrid(
            ILogicSector defenderOnSimulationGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> simulationGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions) =>
            EnemyThreatLookahead.IsAttackableByEnemyNextTurnOnGrid(
                defenderOnSimulationGrid, simulationGrid, enemyPositions, null, null);

        /// <summary>True when the enemy could kill this ship on its next turn (lookahead outcome check).</summary>
        public static bool WouldBeDestroyedByEnemyNextTurn(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null) =>
            EnemyThreatLookahead.WouldBeDestroyedByEnemyNextTurn(
                shipSector, destinationSector, gridMap, enemyPositions, parameters);

        /// <summary>
        /// Both trailing arguments are passed as null, as in the attackability check above.
        /// </summary>
        public static bool WouldBeDestroyedByEnemyNextTurnOnGrid(
            ILogicSector defenderOnSimulationGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> simulationGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions) =>
            EnemyThreatLookahead.WouldBeDestroyedByEnemyNextTurnOnGrid(
                defenderOnSimulationGrid, simulationGrid, enemyPositions, null, null);

        /// <summary>
        /// True when the attacker (or the attacking formation) would be destroyed on the enemy's next turn
        /// after the attack.
        /// </summary>
        public static bool IsAttackSuicidalNextTurn(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null,
            int formationAttackBonus = 0) =>
            EnemyThreatLookahead.IsAttackSuicidalNextTurn(
                attackerSector, targetSector, gridMap, enemyPositions, parameters, formationAttackBonus);

        /// <summary>
        /// True when performing the attack would leave the enemy mother with no actions available
        /// — game over.
        /// </summary>
        public static bool WouldAttackDeliverCheckmateToEnemyMother(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            AttackResolution resolution,
            bool remoteAttack) =>
            EnemyThreatLookahead.WouldAttackDeliverCheckmateToEnemyMother(
                attackerSector, targetSector, gridMap, resolution, remoteAttack);

        /// <summary>
        /// Picks the single most probable enemy action on <paramref name="gridMap"/>.
        /// </summary>
        public static bool TrySimulateMostProbableEnemyTurn(
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction enemyFaction,
            ShipLogicAgentParameters parameters,
            out SimulatedEnemyAction action) =>
            EnemyThreatLookahead.TrySimulateMostProbableEnemyTurn(gridMap, enemyFaction, parameters, out action);

        /// <summary>
        /// Simulates the enemy's chain of most probable actions starting from <paramref name="initialGrid"/>,
        /// returning the grid after the chain and the simulated actions.
        /// </summary>
        public static bool TrySimulateEnemyLookaheadChain(
            IReadOnlyDictionary<Vector2Int, ILogicSector> initialGrid,
            Faction enemyFaction,
            ShipLogicAgentParameters parameters,
            out Dictionary<Vector2Int, ILogicSector> gridAfterChain,
            out List<SimulatedEnemyAction> simulatedActions) =>
            EnemyThreatLookahead.TrySimulateEnemyLookaheadChain(
                initialGrid, enemyFaction, parameters, out gridAfterChain, out simulatedActions);

        /// <summary>
        /// The method takes no agent or grid, so it clears state shared by every caller of the
        /// lookahead and not just this agent's.
        /// </summary>
        public static void ClearLookaheadSimulationCache() =>
            EnemyThreatLookahead.ClearLookaheadSimulationCache();

        /// <summary>
        /// True when the defender would be destroyed by the enemy within two turns on the given grid.
        /// </summary>
        public static bool WouldBeDestroyedByEnemyWithinTwoTurnsOnGrid(
            ILogicSector defenderOnGrid,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null) =>
            EnemyThreatLookahead.WouldBeDestroyedByEnemyWithinTwoTurnsOnGrid(
                defenderOnGrid, gridMap, enemyPositions, parameters);

        /// <summary>
        /// True when the ship would be destroyed by the enemy within two turns after moving to
        /// <paramref name="destinationSector"/>.
        /// </summary>
        public static bool WouldBeDestroyedByEnemyWithinTwoTurns(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null) =>
            EnemyThreatLookahead.WouldBeDestroyedByEnemyWithinTwoTurns(
                shipSector, destinationSector, gridMap, enemyPositions, parameters);

        /// <summary>
        /// Time limited sectors need enough remaining AP to exit. Black holes use <see cref="ShipLogicAgentParameters.BlackHoleMinSafeMovementSteps"/>, stars always need one AP left.
        /// </summary>
        public static bool CanSafelyEnterSurvivalLimitedSector(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            ShipLogicAgentParameters parameters = null)
        {
            // Nothing needs checking when either sector is missing or the destination has no
            // survival turn limit, so entry is allowed.
            if (shipSector == null || destinationSector == null || !destinationSector.SurvivalTurnLimit)
                return true;

            // Without ship data the remaining movement cannot be computed, so entry is refused.
            if (!shipSector.GetShipData(out ShipData shipData))
                return false;

            parameters ??= ShipLogicAgentParameters.Default;

            // Movement steps still available once the ship has entered the destination, which is
            // what it has left for getting out again.
            int stepsAfterEntry = MoveDestinationScoring.ComputeMaxReachableSteps(
                shipData,
                shipSector.ShipInSector,
                destinationSector);

            // Stars always need one step left; every other limited sector uses the black-hole
            // setting. For example, with that setting at 2, a ship left with 1 step may enter a
            // star but not a black hole.
            int required = HazardDestinationGuard.IsStarSector(destinationSector)
                ? 1
                : parameters.BlackHoleMinSafeMovementSteps;

            // The check is inclusive, so having exactly the required number of steps is enough.
            return stepsAfterEntry >= required;
        }
    }
}
