/*
 * Names how a match was won: Mother destroyed in combat or checkmated.
 */
using TelreVia.Ship;

namespace TelreVia.Logic
{
    public enum VictoryReason
    {
        MotherDestroyedInCombat,

        MotherCheckmate,
    }
}
