/*
 * Names the display states of a sector, from Empty to the AI candidate and hanging-piece marks;
 * Empty is the zero default.
 */
namespace TelreVia.Sector
{
    public enum SectorStateView
    {
        Empty,

        Hovered,

        Selected,

        Reachable,

        Attackable,

        FormationMember,

        ExposedToCounterattack,

        AiCandidatePool,

        AiHangingPiece,
    }
}
