/*
 * Names an agent's priority levels, with implicit values in declaration order: MotherIdle is 0 and
 * ResolveOwnMotherCheck is 15, so inserting a member renumbers every later one.
 */
namespace TelreVia.Ship.Logic.Scoring
{
    public enum AgentAbsolutePriority
    {
        MotherIdle,

        Passive,

        Normal,

        AssemblingHunterAdvance,

        SoftThreatened,

        EscapeBlockingEscortAttack,

        DroneNearPromotion,

        FreeEnemyCapture,

        DroneCanPromoteNow,

        SaveOwnHangingPiece,

        DefendUndefendedHangingAlly,

        SurvivalCritical,

        DefendOwnMother,

        MotherThreatened,

        CertainEnemyMotherKill,

        ResolveOwnMotherCheck,
    }
}
