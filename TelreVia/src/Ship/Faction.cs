/*
 * Names the two playing factions plus None, which is the zero default.
 */
namespace TelreVia.Ship
{
    public enum Faction
    {
        None,

        Red,

        Blue
    }
}
