/*
 * Names the rules an AI agent can act on, each pinned to an explicit number. Because the values
 * are explicit, reordering members never changes the stored numbers. Declaration order and numeric
 * order differ: for example, DefendUndefendedHangingAlly is 18 but is listed right after
 * FreeEnemyCapture at 8.
 */
namespace TelreVia.Ship.Logic.Policy
{
    public enum AgentHardRule
    {
        None = 0,

        ResolveOwnMotherCheck = 1,

        CertainEnemyMotherKill = 2,

        PreventOpponentMateLine = 3,

        PursueOwnMateLine = 4,

        DefendOwnMother = 5,

        SurvivalCriticalEscape = 6,

        SaveOwnHangingPiece = 7,

        FreeEnemyCapture = 8,

        DefendUndefendedHangingAlly = 18,

        PreventImminentOpponentCheck = 9,

        NeutralizeMainOpponentThreat = 10,

        DeliverEnemyMotherCheck = 11,

        TakeFavorableExchange = 12,

        AvoidUnfavorableExchange = 13,

        DronePromotionApproach = 16,

        ConvertLoneEnemyMother = 17,

        AttritionEnemyMotherEscort = 19,

        ForceBlockingEscortCapture = 22,

        AssemblingApproachMove = 20,

        NeutralizeEnemyDronePromotion = 21,

        Statistical = 14,
    }
}
