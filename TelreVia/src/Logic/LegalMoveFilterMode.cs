/*
 * Chooses between raw geometric move filtering and filtering for a committed move.
 */
namespace TelreVia.Logic
{
    public enum LegalMoveFilterMode
    {
        RawGeometry,

        ForCommit,
    }
}
