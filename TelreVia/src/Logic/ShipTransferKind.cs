/*
 * Names the kinds of ship transfer between sectors; FormationMove is the default.
 */
using TelreVia.Sector;

namespace TelreVia.Logic
{
    public enum ShipTransferKind
    {
        FormationMove,

        CollisionDestroyOnArrival,

        FollowerMeleeOnArrival,
    }
}
