/*
 * Names what a committed target produced, from a plain move through attack results to checkmate;
 * None is the zero default.
 */
namespace TelreVia.Logic
{
    public enum TargetCommitKind
    {
        None,

        MoveCommitted,

        AttackDestroyed,

        AttackMotherEscortDestroyed,

        AttackShieldKnockback,

        AttackSurvivedNoKnockback,

        AttackMotherCounterAttack,

        MotherCheckmate,
    }
}
