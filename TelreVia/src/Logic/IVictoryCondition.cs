/*
 * Tests whether a destroyed ship's faction and type end the match, and names the winner.
 */
using TelreVia.Ship;

namespace TelreVia.Logic
{
    public interface IVictoryCondition
    {
        bool IsTriggeredBy(Faction destroyedFaction, ShipType destroyedType);
        Faction GetWinner(Faction destroyedFaction);
    }
}
