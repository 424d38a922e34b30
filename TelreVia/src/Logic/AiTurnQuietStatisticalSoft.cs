/*
 * Adjusts soft scores of plain quiet moves and classifies moves as plain or passive. Apply leaves
 * every other move untouched. For plain quiet moves it subtracts a repeat-ship penalty and adds a
 * bonus for a ship's first move, both taken from the faction weights.
 */
using TelreVia.Grid;
using TelreVia.Ship;

namespace TelreVia.Logic
{
    /// <summary>
    /// Plain quiet-moves shared soft adjustments: repeat-ship friction and first-move statistical nudge.
    /// </summary>
    public static class AiTurnQuietStatisticalSoft
    {
        /// <summary>
        /// Quiet move from the statistical soft path, not check resolution,
        /// not survival-critical, not own hanging piece.
        /// </summary>
        public static bool IsPlainQuietMove(
            bool isStatisticalRule,
            bool hasAttack,
            bool hasMove,
            bool isCheckResolution,
            bool isSurvivalCritical,
            bool isOwnHangingPiece)
        {
            // All six conditions must hold; any attack, check resolution, survival case or hanging
            // piece disqualifies.
            return isStatisticalRule
                   && !hasAttack
                   && hasMove
                   && !isCheckResolution
                   && !isSurvivalCritical
                   && !isOwnHangingPiece;
        }

        public static bool IsPassiveQuietCommit(
            bool isAttack,
            bool isStatisticalRule,
            bool isCheckResolution,
            bool isSurvivalCritical,
            bool isOwnHangingPiece,
            bool isMotherProgressMove)
        {
            // A passive commit is a plain quiet move that is neither an attack nor mother
            // progress.
            return !isAttack
                   && !isMotherProgressMove
                   && IsPlainQuietMove(
                       isStatisticalRule,
                       hasAttack: false,
                       hasMove: true,
                       isCheckResolution,
                       isSurvivalCritical,
                       isOwnHangingPiece);
        }

        public static int Apply(
            int softScore,
            bool isPlainQuietMove,
            int repeatStreak,
            ShipType shipType,
            ShipData baseData,
            FactionSimulationWeights weights,
            bool inOpeningPhase = false)
        {
            // Non-plain moves, or missing weights, return the input score unchanged.
            if (!isPlainQuietMove || weights == null)
                return softScore;

            // The penalty size comes from the weights, which receive the streak length and the
            // opening-phase flag; a streak of 0 skips it.
            if (repeatStreak > 0)
                softScore -= weights.GetRepeatLastShipSoftPenalty(inOpeningPhase, repeatStreak);

            // The bonus applies only to ships whose NumberOfMoves is still 0.
            if (baseData.NumberOfMoves == 0)
                softScore += weights.GetFirstMoveSoftBonus(shipType, baseData);

            return softScore;
        }

        public static int Apply(
            int softScore,
            bool isPlainQuietMove,
            bool isRepeatShip,
            ShipType shipType,
            ShipData baseData,
            FactionSimulationWeights weights,
            bool inOpeningPhase = false)
        {
            // The boolean form maps a repeated ship to a streak of 1 and any other ship to 0.
            return Apply(
                softScore,
                isPlainQuietMove,
                isRepeatShip ? 1 : 0,
                shipType,
                baseData,
                weights,
                inOpeningPhase);
        }
    }
}
