/*
 * Value types that describe the outcome of one committed action in a round. ShipSectorTransfer
 * records a single ship moving between two sectors and what happens when it arrives.
 * MatchCommitResult bundles a commit kind with the cleared sectors, transfers, promotion data and
 * the previous selection. FollowerMelee and FromAttackResolution take their outcome fields from an
 * AttackResolution. MatchCommitResult's constructor builds ClearedShipSectors from the two cleared
 * lists, so readers that use the single list still see everything removed.
 */
using TelreVia.Ship;
using System;
using System.Collections.Generic;

namespace TelreVia.Logic
{
    /// <summary>
    /// One ship's move from SourceSector to DestinationSector. Kind says what happens when it
    /// arrives, and the melee fields are only filled in by FollowerMelee.
    /// </summary>
    public readonly struct ShipSectorTransfer
    {
        /// <summary>
        /// Maps the flag to a kind: true gives CollisionDestroyOnArrival and false gives
        /// FormationMove, which matches the CollisionDestroy and FormationMove factories. All melee
        /// fields are left false or null.
        /// </summary>
        public ShipSectorTransfer(
            ILogicSector sourceSector,
            ILogicSector destinationSector,
            bool destroyOnArrival = false)
            : this(
                sourceSector,
                destinationSector,
                destroyOnArrival ? ShipTransferKind.CollisionDestroyOnArrival : ShipTransferKind.FormationMove,
                false,
                false,
                null,
                false)
        {
        }

        public ILogicSector SourceSector { get; }
        public ILogicSector DestinationSector { get; }
        public ShipTransferKind Kind { get; }
        public bool TargetDestroyed { get; }
        public bool AttackerDestroyed { get; }
        /// <summary>
        /// Null unless FollowerMelee was given a resolution whose RequiresSecondarySector is true.
        /// </summary>
        public ILogicSector KnockbackDestination { get; }
        public bool AttackerAdvancesIntoTarget { get; }

        // Legacy collision flag. New call sites should use ShipTransferKind.CollisionDestroyOnArrival.
        public bool DestroyOnArrival => Kind == ShipTransferKind.CollisionDestroyOnArrival;

        public static ShipSectorTransfer FormationMove(ILogicSector sourceSector, ILogicSector destinationSector)
        {
            return new ShipSectorTransfer(
                sourceSector,
                destinationSector,
                ShipTransferKind.FormationMove,
                false,
                false,
                null,
                false);
        }

        public static ShipSectorTransfer CollisionDestroy(ILogicSector sourceSector, ILogicSector destinationSector)
        {
            return new ShipSectorTransfer(
                sourceSector,
                destinationSector,
                ShipTransferKind.CollisionDestroyOnArrival,
                false,
                false,
                null,
                false);
        }

        /// <summary>
        /// AttackerDestroyed is the negation of attackerAdvancesIntoTarget. For example, passing
        /// false gives AttackerDestroyed true and AttackerAdvancesIntoTarget false, while passing
        /// true gives the reverse. TargetDestroyed is copied from the resolution, and the knockback
        /// sector is kept only when the resolution requires a secondary sector.
        /// </summary>
        public static ShipSectorTransfer FollowerMelee(
            ILogicSector sourceSector,
            ILogicSector destinationSector,
            AttackResolution attackResolution,
            bool attackerAdvancesIntoTarget)
        {
            return new ShipSectorTransfer(
                sourceSector,
                destinationSector,
                ShipTransferKind.FollowerMeleeOnArrival,
                attackResolution.IsDefenderDestroyedOnTarget,
                !attackerAdvancesIntoTarget,
                attackResolution.RequiresSecondarySector ? attackResolution.SecondarySector : null,
                attackerAdvancesIntoTarget);
        }

        /// <summary>
        /// Single place where every field is assigned. Each factory, and the public constructor,
        /// passes all seven arguments explicitly, so the optional defaults here are not relied on.
        /// </summary>
        private ShipSectorTransfer(
            ILogicSector sourceSector,
            ILogicSector destinationSector,
            ShipTransferKind kind,
            bool targetDestroyed = false,
            bool attackerDestroyed = false,
            ILogicSector knockbackDestination = null,
            bool attackerAdvancesIntoTarget = false)
        {
            SourceSector = sourceSector;
            DestinationSector = destinationSector;
            Kind = kind;
            TargetDestroyed = targetDestroyed;
            AttackerDestroyed = attackerDestroyed;
            KnockbackDestination = knockbackDestination;
            AttackerAdvancesIntoTarget = attackerAdvancesIntoTarget;
        }
    }

    /// <summary>
    /// Outcome of handling one target choice: a rejection, a selection change or a committed
    /// action, plus everything needed to show that action.
    /// </summary>
    public readonly struct MatchCommitResult
    {
        public bool IsRejected { get; }
        public TargetCommitKind Kind { get; }
        public ILogicSector PreviousSelectedShip { get; }
        public ILogicSector PreviousTarget { get; }
        public ILogicSector SecondarySector { get; }
        // Ships removed while the chosen action resolves.
        public IReadOnlyList<ILogicSector> ClearedDuringResolution { get; }
        // Ships removed by the end-of-turn cleanup pass after the chosen action.
        public IReadOnlyList<ILogicSector> ClearedEndTurn { get; }
        // Deprecated compatibility union of ClearedDuringResolution and ClearedEndTurn. Preserve order/dedup.
        public IReadOnlyList<ILogicSector> ClearedShipSectors { get; }
        // The attacker has entered the target sector.
        public bool AttackerAdvanced { get; }
        public IReadOnlyList<ShipSectorTransfer> ShipTransfers { get; }
        public IReadOnlyList<CelestialBodyTransfer> CelestialBodyTransfers { get; }
        public ILogicSector PromotionSector { get; }
        // Additional ships promoted by the same kill.
        public IReadOnlyList<ILogicSector> AdditionalPromotionSectors { get; }
        public ShipType PromotedShipType { get; }
        /// <summary>
        /// Both parts are required: a promotion sector whose type is None does not count as a
        /// promotion.
        /// </summary>
        public bool HasPromotion => PromotionSector != null && PromotedShipType != ShipType.None;
        // Legacy alias of IsCommitted.
        public bool IsCommittedStart => IsCommitted;
        /// <summary>
        /// Any non-None kind counts as committed, whether or not IsRejected is set.
        /// </summary>
        public bool IsCommitted => Kind != TargetCommitKind.None;
        /// <summary>
        /// True only for an accepted result with Kind None. A rejected result with Kind None is
        /// neither a selection change nor committed.
        /// </summary>
        public bool IsSelectionChange => !IsRejected && !IsCommitted;
        public bool IsMovement => Kind == TargetCommitKind.MoveCommitted;
        /// <summary>
        /// Five attack kinds. MoveCommitted and MotherCheckmate are not attacks.
        /// </summary>
        public bool IsAttack =>
            Kind == TargetCommitKind.AttackDestroyed ||
            Kind == TargetCommitKind.AttackMotherEscortDestroyed ||
            Kind == TargetCommitKind.AttackShieldKnockback ||
            Kind == TargetCommitKind.AttackSurvivedNoKnockback ||
            Kind == TargetCommitKind.AttackMotherCounterAttack;

        public bool IsMotherCheckmate => Kind == TargetCommitKind.MotherCheckmate;

        /// <summary>
        /// Only a plain AttackDestroyed qualifies, not AttackMotherEscortDestroyed.
        /// </summary>
        public bool ShowsTargetDestroyedOnClickedSector => Kind == TargetCommitKind.AttackDestroyed;
        public bool ShowsShieldKnockbackTransfer => Kind == TargetCommitKind.AttackShieldKnockback;

        /// <summary>
        /// If no cleared list is given but the mother sector is, that sector becomes a one-element
        /// cleared list. An empty list that is passed in is kept as it is. SecondarySector stays
        /// null.
        /// </summary>
        public static MatchCommitResult FromMotherCheckmate(
            ILogicSector motherSector,
            IReadOnlyList<ILogicSector> clearedDuringResolution = null)
        {
            IReadOnlyList<ILogicSector> destroyedSectors = clearedDuringResolution;
            // When both arguments are null, every cleared list on the result ends up null.
            if (destroyedSectors == null && motherSector != null)
            {
                destroyedSectors = new List<ILogicSector> { motherSector };
            }

            return new MatchCommitResult(
                TargetCommitKind.MotherCheckmate,
                null,
                destroyedSectors);
        }

        /// <summary>
        /// The kind comes from the resolution's ToTargetCommitKind. The previous selection and
        /// target are left null, and the result is never rejected here. Because null is passed for
        /// the legacy list, ClearedShipSectors is always derived from the two cleared lists.
        /// </summary>
        public static MatchCommitResult FromAttackResolution(
            AttackResolution attackResolution,
            ILogicSector presentationSecondarySector = null,
            IReadOnlyList<ILogicSector> clearedDuringResolution = null,
            IReadOnlyList<ILogicSector> clearedEndTurn = null,
            bool attackerAdvanced = false,
            ILogicSector promotionSector = null,
            ShipType promotedShipType = ShipType.None,
            IReadOnlyList<ShipSectorTransfer> shipTransfers = null,
            IReadOnlyList<CelestialBodyTransfer> celestialBodyTransfers = null,
            IReadOnlyList<ILogicSector> additionalPromotionSectors = null)
        {
            return new MatchCommitResult(
                attackResolution.ToTargetCommitKind(),
                presentationSecondarySector ?? attackResolution.SecondarySector,
                clearedDuringResolution,
                clearedEndTurn,
                null,
                null,
                false,
                attackerAdvanced,
                promotionSector,
                promotedShipType,
                shipTransfers,
                null,
                celestialBodyTransfers,
                additionalPromotionSectors);
        }

        /// <summary>
        /// Every optional argument defaults to null, false or None, so a call with only a kind is
        /// an accepted result with nothing cleared, moved or promoted.
        /// </summary>
        public MatchCommitResult(
            TargetCommitKind kind,
            ILogicSector secondarySector = null,
            IReadOnlyList<ILogicSector> clearedDuringResolution = null,
            IReadOnlyList<ILogicSector> clearedEndTurn = null,
            ILogicSector previousSelectedShip = null,
            ILogicSector previousTarget = null,
            bool isRejected = false,
            bool attackerAdvanced = false,
            ILogicSector promotionSector = null,
            ShipType promotedShipType = ShipType.None,
            IReadOnlyList<ShipSectorTransfer> shipTransfers = null,
            IReadOnlyList<ILogicSector> clearedShipSectors = null,
            IReadOnlyList<CelestialBodyTransfer> celestialBodyTransfers = null,
            IReadOnlyList<ILogicSector> additionalPromotionSectors = null)
        {
            IsRejected = isRejected;
            Kind = kind;
            PreviousSelectedShip = previousSelectedShip;
            PreviousTarget = previousTarget;
            SecondarySector = secondarySector;
            ClearedDuringResolution = clearedDuringResolution;
            ClearedEndTurn = clearedEndTurn;
            AttackerAdvanced = attackerAdvanced;
            ShipTransfers = shipTransfers;
            CelestialBodyTransfers = celestialBodyTransfers;
            PromotionSector = promotionSector;
            PromotedShipType = promotedShipType;
            AdditionalPromotionSectors = additionalPromotionSectors;
            // Runs after the other fields are set and depends only on the three list arguments.
            ClearedShipSectors = BuildLegacyClearedShipSectors(
                clearedDuringResolution,
                clearedEndTurn,
                clearedShipSectors);
        }

        /// <summary>
        /// An explicit legacy list wins even when it is empty. Otherwise the result is null when
        /// both lists are null or empty. When only one list has items, that same list instance is
        /// returned, with no null removal or deduplication.
        /// </summary>
        private static IReadOnlyList<ILogicSector> BuildLegacyClearedShipSectors(
            IReadOnlyList<ILogicSector> clearedDuringResolution,
            IReadOnlyList<ILogicSector> clearedEndTurn,
            IReadOnlyList<ILogicSector> legacyClearedShipSectors)
        {
            if (legacyClearedShipSectors != null)
            {
                return legacyClearedShipSectors;
            }

            bool hasDuringResolution = clearedDuringResolution != null && clearedDuringResolution.Count > 0;
            bool hasEndTurn = clearedEndTurn != null && clearedEndTurn.Count > 0;
            if (!hasDuringResolution && !hasEndTurn)
            {
                return null;
            }

            if (!hasEndTurn)
            {
                return clearedDuringResolution;
            }

            if (!hasDuringResolution)
            {
                return clearedEndTurn;
            }

            // The capacity is the sum of both counts, which is an upper bound because nulls and
            // duplicates are skipped.
            List<ILogicSector> combined = new List<ILogicSector>(clearedDuringResolution.Count + clearedEndTurn.Count);
            // Duplicates are detected with the HashSet's default equality for ILogicSector. For
            // example, during [A, B] and end-turn [B, C] give [A, B, C].
            HashSet<ILogicSector> seen = new HashSet<ILogicSector>();
            foreach (ILogicSector sector in clearedDuringResolution)
            {
                if (sector != null && seen.Add(sector))
                {
                    combined.Add(sector);
                }
            }

            // End-turn sectors are appended after the resolution sectors, so order follows the
            // sequence in which ships were removed.
            foreach (ILogicSector sector in clearedEndTurn)
            {
                if (sector != null && seen.Add(sector))
                {
                    combined.Add(sector);
                }
            }

            return combined;
        }
    }
}
