/*
 * Combines many independent boolean signals into one yes/no answer about whether a ship's option
 * belongs in the attack commit pool. Any single true flag is enough, and the second helper just
 * adds a mother-usefulness signal on top.
 */
namespace TelreVia.Logic
{
    /// <summary>
    /// Soft "interesting" flags for the attack commit pool.
    /// </summary>
    public static class AiTurnPoolPredicate
    {
        /// <summary>
        /// Plain OR of all flags with no weighting. Omitted optional flags default to false and so
        /// never add a ship on their own.
        /// </summary>
        public static bool ShouldAlwaysIncludeInPool(
            bool hasWorthwhileAttack,
            bool isSurvivalCritical,
            bool canAttackEnemyMother,
            bool canAttackEnemyMotherEscort,
            bool canSetupMotherAttack,
            bool canDefendOwnMother,
            bool isOwnHangingPiece,
            bool canHuntExposedEnemy,
            bool canPromoteThisTurn,
            bool isDroneNearPromotion,
            bool isMotherCheckDefense,
            bool hasSafeDroneAdvance = false,
            bool canDefendUndefendedHangingAlly = false)
        {
            return hasWorthwhileAttack ||
                   isSurvivalCritical ||
                   canAttackEnemyMother ||
                   canAttackEnemyMotherEscort ||
                   canSetupMotherAttack ||
                   canDefendOwnMother ||
                   isOwnHangingPiece ||
                   canHuntExposedEnemy ||
                   canPromoteThisTurn ||
                   isDroneNearPromotion ||
                   isMotherCheckDefense ||
                   hasSafeDroneAdvance ||
                   canDefendUndefendedHangingAlly;
        }

        /// <summary>
        /// True when either input is true, so passing alwaysInclude true includes the option
        /// regardless of motherUseful.
        /// </summary>
        public static bool AlwaysIncludeOrMotherUseful(
            bool alwaysInclude,
            bool motherUseful)
        {
            return alwaysInclude || motherUseful;
        }
    }
}
