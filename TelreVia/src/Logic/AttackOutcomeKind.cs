/*
 * Names the possible results of one attack; None is the zero default.
 */
namespace TelreVia.Logic
{
    public enum AttackOutcomeKind
    {
        None,

        TargetDestroyed,

        EscortSacrificed,

        ShieldKnockback,

        SurvivedNoKnockback,

        MotherCounterAttack,
    }
}
