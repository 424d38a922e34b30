/*
 * Lets a promotion-enabling quiet move take priority over an attack. The decision comes from
 * ShipLogicAgent, and this helper clears the caller's chosen attack through a ref.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelreVia.Logic
{
    public static class AiTurnPromotionPreference
    {
        /// <summary>
        /// Clears <paramref name="bestAttack"/> when a promotion-enabling quiet move should win tempo first.
        /// Returns true when the attack was cleared.
        /// </summary>
        public static bool TryClearAttackPreferringPromotion(
            ILogicSector shipSector,
            IReadOnlyList<ILogicSector> validMoves,
            ref ILogicSector bestAttack,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            TelreVia.Ship.Logic.ShipLogicAgentParameters parameters,
            int formationAttackBonus,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions)
        {
            // When the agent rule declines, bestAttack is left unchanged.
            if (!TelreVia.Ship.Logic.ShipLogicAgent.ShouldPreferPromotionMoveOverAttack(
                    shipSector,
                    validMoves,
                    bestAttack,
                    gridMap,
                    parameters,
                    formationAttackBonus,
                    enemyPositions))
            {
                return false;
            }

            // Returns true only if an attack was actually removed. A positive rule with a null
            // bestAttack returns false.
            bool hadAttack = bestAttack != null;
            bestAttack = null;
            return hadAttack;
        }
    }
}
