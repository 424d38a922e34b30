using TelreVia.Ship;

namespace TelreVia.Logic
{
    /// <summary>
    /// Victory condition triggered by the loss of a mothership: the opposing faction wins.
    /// </summary>
    public sealed class MotherShipVictoryCondition : IVictoryCondition
    {
        /// <summary>
        /// The destroyed faction is ignored, so losing any mothership triggers this condition.
        /// </summary>
        public bool IsTriggeredBy(Faction destroyedFaction, ShipType destroyedType)
            => destroyedType == ShipType.Mother;

        // If Blue's mother is lost, Red wins, and vice versa.
        public Faction GetWinner(Faction destroyedFaction)
            => destroyedFaction == Faction.Blue ? Faction.Red : Faction.Blue;
    }
}
