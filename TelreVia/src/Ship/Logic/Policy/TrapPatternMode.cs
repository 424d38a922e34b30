/*
 * Chooses whether trap patterns are avoided or applied; Avoid is the default.
 */
namespace TelreVia.Ship.Logic.Policy
{
    public enum TrapPatternMode
    {
        Avoid,

        Apply,
    }
}
