/*
 * Names the reasons a match may end in a draw.
 */
namespace TelreVia.Logic
{
    public enum DrawReason
    {
        Stalemate,

        InsufficientMaterial,

        ThreefoldRepetition,
    }
}
