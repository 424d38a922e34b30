/*
 * Packs an attack resolution with the defender's ship data, type and faction, so the result can be
 * written onto logic sectors in one call. ApplySectorState switches on the resolution's outcome.
 * Only the escort-sacrifice, target-destroyed and shield-knockback outcomes change any sector;
 * every other outcome leaves the board as it is.
 */
using TelreVia.Ship;

namespace TelreVia.Logic
{
    public readonly struct AttackComputationOutcome
    {
        public AttackResolution Resolution { get; }

        public ShipData DefendingShipData { get; }

        public ShipType TargetShipType { get; }

        public Faction TargetFaction { get; }

        public AttackComputationOutcome(
            AttackResolution resolution,
            ShipData defendingShipData,
            ShipType targetShipType,
            Faction targetFaction)
        {
            Resolution = resolution;
            DefendingShipData = defendingShipData;
            TargetShipType = targetShipType;
            TargetFaction = targetFaction;
        }

        /// <summary>
        /// Applies the attack outcome to the logic sectors only: destroyed sectors
        /// are emptied, and a knocked-back ship moves to the secondary sector with
        /// its shield bonus cleared.
        /// </summary>
        public void ApplySectorState(ILogicSector targetSector)
        {
            // A default (invalid) resolution or a missing target sector changes nothing.
            if (!Resolution.IsValid || targetSector == null)
            {
                return;
            }

            switch (Resolution.Outcome)
            {
                case AttackOutcomeKind.EscortSacrificed:
                    // This case empties the escort's sector, which is recorded in DestroyedShip,
                    // not the attacked target sector. Without that record nothing is cleared.
                    if (!Resolution.DestroyedShip.HasValue)
                    {
                        return;
                    }

                    Resolution.DestroyedShip.Value.Sector.SetShipState(ShipType.None, Faction.None);
                    break;

                case AttackOutcomeKind.TargetDestroyed:
                    targetSector.SetShipState(ShipType.None, Faction.None);
                    break;

                case AttackOutcomeKind.ShieldKnockback:
                    // The target is emptied first. Then the defender's type, faction and data,
                    // with the shield bonus set to 0, are placed in SecondarySector when there is
                    // one.
                    targetSector.SetShipState(ShipType.None, Faction.None);

                    var knockedBackShipData = DefendingShipData;
                    knockedBackShipData.SetShieldsBonus(0);

                    Resolution.SecondarySector?.SetShipState(TargetShipType, TargetFaction);
                    Resolution.SecondarySector?.SetShipData(knockedBackShipData);
                    break;
            }
        }
    }
}
