/*
 * Describes an attack result as an immutable value built only through the static factories.
 * Callers read flags derived from Outcome to decide whether the attacker advances, only registers
 * its action, or is lost, and which sectors change. The same value also feeds a simulation score
 * and a commit kind. DestroyedShipInfo names the ship that was removed, which for an escort
 * sacrifice is not the ship in the target sector.
 */
using TelreVia.Ship;
using System;

namespace TelreVia.Logic
{
    /// <summary>
    /// Records the removed ship and the sector it was in. TargetDestroyed fills it with the target
    /// itself; EscortSacrificed fills it with the escort.
    /// </summary>
    public readonly struct DestroyedShipInfo
    {
        public ILogicSector Sector { get; }
        public ShipType ShipType { get; }
        public Faction Faction { get; }

        public DestroyedShipInfo(ILogicSector sector, ShipType shipType, Faction faction)
        {
            Sector = sector;
            ShipType = shipType;
            Faction = faction;
        }
    }
}

namespace TelreVia.Logic
{
    public readonly struct AttackResolution
    {
        public AttackOutcomeKind Outcome { get; }
        public ILogicSector TargetSector { get; }
        public DestroyedShipInfo? DestroyedShip { get; }
        public ILogicSector SecondarySector { get; }
        /// <summary>
        /// Only EscortSacrificed sets this, and only for a melee attack. It marks the attacker as
        /// lost even though that outcome is not MotherCounterAttack.
        /// </summary>
        private readonly bool _destroysAttacker;

        public bool HasDestroyedShip => DestroyedShip.HasValue;
        public bool IsValid => Outcome != AttackOutcomeKind.None;
        /// <summary>
        /// A shield knockback counts as defeating the enemy even though the defending ship survives
        /// in another sector.
        /// </summary>
        public bool IsEnemyDefeated => Outcome is AttackOutcomeKind.TargetDestroyed
            or AttackOutcomeKind.EscortSacrificed
            or AttackOutcomeKind.ShieldKnockback;
        /// <summary>
        /// The attacker is lost in two cases: a melee attack on a Mother (MotherCounterAttack), or
        /// a melee attack that sacrifices an escort.
        /// </summary>
        public bool IsAttackerDestroyed => Outcome == AttackOutcomeKind.MotherCounterAttack || _destroysAttacker;
        public bool IsDefenderDestroyedOnTarget => Outcome == AttackOutcomeKind.TargetDestroyed;
        public bool IsCollateralDestruction => Outcome == AttackOutcomeKind.EscortSacrificed;
        public bool RequiresSecondarySector => Outcome == AttackOutcomeKind.ShieldKnockback;

        /// <summary>
        /// Example: remote TargetDestroyed gives true here and false in
        /// ShouldAdvanceAttackerIntoTarget. Remote EscortSacrificed also gives true. Melee
        /// EscortSacrificed gives false in both methods, because the attacker is destroyed.
        /// </summary>
        public bool ShouldRegisterAttackerWithoutAdvance(bool remoteAttack)
        {
            return !IsAttackerDestroyed && (remoteAttack || Outcome == AttackOutcomeKind.EscortSacrificed);
        }

        public bool ShouldAdvanceAttackerIntoTarget(bool remoteAttack)
        {
            // This is never true together with ShouldRegisterAttackerWithoutAdvance: one needs a
            // melee attack without escort sacrifice, the other needs a remote attack or escort
            // sacrifice. Example: melee TargetDestroyed or ShieldKnockback gives true here.
            return !remoteAttack && !IsAttackerDestroyed && Outcome != AttackOutcomeKind.EscortSacrificed;
        }

        private AttackResolution(
            AttackOutcomeKind outcome,
            ILogicSector targetSector,
            ILogicSector secondarySector = null,
            DestroyedShipInfo? destroyedShip = null,
            bool destroysAttacker = false)
        {
            Outcome = outcome;
            TargetSector = targetSector;
            SecondarySector = secondarySector;
            DestroyedShip = destroyedShip;
            _destroysAttacker = destroysAttacker;
        }

        /// <summary>
        /// The default value has no sectors and no destroyed ship.
        /// </summary>
        public static AttackResolution Invalid() => default;

        public static AttackResolution TargetDestroyed(ILogicSector target, ShipType shipType, Faction shipFaction)
        {
            return new AttackResolution(
                AttackOutcomeKind.TargetDestroyed,
                target,
                destroyedShip: new DestroyedShipInfo(target, shipType, shipFaction));
        }

        /// <summary>
        /// The attacker survives a remote attack but is lost with the escort in a melee attack.
        /// SecondarySector stays null in this case.
        /// </summary>
        public static AttackResolution EscortSacrificed(
            ILogicSector target,
            ILogicSector escort,
            ShipType escortShipType,
            Faction escortShipFaction,
            bool remoteAttack)
        {
            return new AttackResolution(
                AttackOutcomeKind.EscortSacrificed,
                target,
                destroyedShip: new DestroyedShipInfo(escort, escortShipType, escortShipFaction),
                destroysAttacker: !remoteAttack);
        }

        public static AttackResolution ShieldKnockback(ILogicSector target, ILogicSector destination)
        {
            return new AttackResolution(
                AttackOutcomeKind.ShieldKnockback,
                target,
                secondarySector: destination);
        }

        /// <summary>
        /// A remote attack on a Mother just fails with no knockback. A melee attack becomes a
        /// counterattack, which destroys the attacker.
        /// </summary>
        public static AttackResolution MotherWithstoodAttack(ILogicSector target, bool remoteAttack)
        {
            return new AttackResolution(
                remoteAttack
                    ? AttackOutcomeKind.SurvivedNoKnockback
                    : AttackOutcomeKind.MotherCounterAttack,
                target);
        }

        public static AttackResolution StartZoneDefenderSurvived(ILogicSector target)
        {
            return new AttackResolution(AttackOutcomeKind.SurvivedNoKnockback, target);
        }

        /// <summary>
        /// Example: melee escort sacrifice with attackerInternalValue 15 gives -Max(20, 30) = -30,
        /// and with value 5 gives -20. A counterattack ignores isMelee, so value 10 gives -Max(25,
        /// 30) = -30. An invalid result scores 0.
        /// </summary>
        public int GetSimulationScoreBonus(bool isMelee, int attackerInternalValue = 0)
        {
            return Outcome switch
            {
                AttackOutcomeKind.TargetDestroyed => isMelee ? 35 : 20,
                AttackOutcomeKind.EscortSacrificed => isMelee
                    ? -Math.Max(20, attackerInternalValue * 2)
                    : 14,
                AttackOutcomeKind.ShieldKnockback => isMelee ? 18 : 10,
                AttackOutcomeKind.SurvivedNoKnockback => isMelee ? 4 : 3,
                AttackOutcomeKind.MotherCounterAttack => -Math.Max(25, attackerInternalValue * 3),
                _ => 0
            };
        }

        /// <summary>
        /// Outcomes without a case here map to None.
        /// </summary>
        public TargetCommitKind ToTargetCommitKind()
        {
            return Outcome switch
            {
                AttackOutcomeKind.TargetDestroyed => TargetCommitKind.AttackDestroyed,
                AttackOutcomeKind.EscortSacrificed => TargetCommitKind.AttackMotherEscortDestroyed,
                AttackOutcomeKind.ShieldKnockback => TargetCommitKind.AttackShieldKnockback,
                AttackOutcomeKind.SurvivedNoKnockback => TargetCommitKind.AttackSurvivedNoKnockback,
                AttackOutcomeKind.MotherCounterAttack => TargetCommitKind.AttackMotherCounterAttack,
                _ => TargetCommitKind.None
            };
        }
    }
}
