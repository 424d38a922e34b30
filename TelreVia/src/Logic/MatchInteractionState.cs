/*
 * Names the interaction stages of a match, from nothing selected through game ended.
 */
namespace TelreVia.Logic
{
    public enum MatchInteractionState
    {
        NoneSelected,

        SourceSelected,

        TargetSelected,

        Moving,

        RemoteAttacking,

        MeleeAttacking,

        Promoting,

        GameEnded,
    }
}
