/*
 * Totals each faction's ship internalValue on a grid map and builds material comparisons from
 * those totals. Empty sectors and Mother ships are skipped, so they never count as material. The
 * totals give an own-minus-enemy gap and a prediction of that gap after a capture where the
 * attacker may die. Further checks weigh a capture's value against the most valuable threatened
 * own piece, or against the best capture another own piece could make. No state is kept: each call
 * rescans the map as it is at that moment.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelreVia.Ship.Logic.Scoring
{
    /// <summary>
    /// Graded material balance (value points), not raw piece counts.
    /// </summary>
    public static class MaterialBalanceEvaluator
    {
        /// <summary>
        /// A null map yields 0. A sector whose GetShipData fails adds nothing, even if it holds a
        /// ship of the faction.
        /// </summary>
        public static int SumBaseInternalValue(
            IReadOnlyDictionary<Vector2Int, TelreVia.Logic.ILogicSector> gridMap,
            Faction faction)
        {
            if (gridMap == null)
            {
                return 0;
            }

            var sum = 0;
            foreach (var sector in gridMap.Values)
            {
                // Mother ships are left out here and in GetBaseInternalValue, so gaps and
                // predicted sums stay consistent.
                if (sector == null || sector.ShipInSector == ShipType.None || sector.ShipInSector == ShipType.Mother)
                {
                    continue;
                }

                if (sector.ShipFaction != faction)
                {
                    continue;
                }

                if (sector.GetShipData(out var shipData))
                {
                    sum += shipData.internalValue;
                }
            }

            return sum;
        }

        public static FleetShipPoints GetFleetShipPoints(IReadOnlyDictionary<Vector2Int, TelreVia.Logic.ILogicSector> gridMap)
        {
            // GapFromRed on the result equals GetMaterialGap(gridMap, Faction.Red).
            return new FleetShipPoints(
                SumBaseInternalValue(gridMap, Faction.Red),
                SumBaseInternalValue(gridMap, Faction.Blue));
        }

        public static int GetMaterialGap(IReadOnlyDictionary<Vector2Int, TelreVia.Logic.ILogicSector> gridMap, Faction ownFaction)
        {
            if (gridMap == null || ownFaction == Faction.None)
            {
                return 0;
            }

            // Example: own pieces worth 12 and enemy pieces worth 9 give a gap of 3. A negative
            // gap means own material is behind.
            var enemy = ownFaction == Faction.Red ? Faction.Blue : Faction.Red;
            return SumBaseInternalValue(gridMap, ownFaction) - SumBaseInternalValue(gridMap, enemy);
        }

        /// <summary>
        /// Material score for a move that kills an enemy on target and may lose the attacker after.
        /// </summary>
        public static int ComputeExchangeGapDelta(int ownValueLostIfDies, int enemyValueRemoved, bool attackerDiesAfter)
        {
            // Example: removing 5 while losing a 3-point attacker scores 2; if the attacker
            // survives, the score is 5. A negative own value is clamped to 0, so it can never
            // raise the score.
            return enemyValueRemoved - (attackerDiesAfter ? Mathf.Max(0, ownValueLostIfDies) : 0);
        }

        public static void PredictBalanceAfterExchange(
            TelreVia.Logic.ILogicSector attackerSector,
            TelreVia.Logic.ILogicSector targetSector,
            bool attackerDiesAfter,
            IReadOnlyDictionary<Vector2Int, TelreVia.Logic.ILogicSector> gridMap,
            out int oldGap,
            out int newGap,
            out int newOwnSum,
            out int newEnemySum)
        {
            // All outputs are zeroed first, so an early return leaves every one at 0.
            oldGap = 0;
            newGap = 0;
            newOwnSum = 0;
            newEnemySum = 0;
            if (attackerSector == null || targetSector == null || gridMap == null)
            {
                return;
            }

            var ownFaction = attackerSector.ShipFaction;
            var enemyFaction = ownFaction == Faction.Red ? Faction.Blue : Faction.Red;
            var ownSum = SumBaseInternalValue(gridMap, ownFaction);
            var enemySum = SumBaseInternalValue(gridMap, enemyFaction);
            oldGap = ownSum - enemySum;

            // The exchange is applied to the current sums without touching the map. The target's
            // value is subtracted from the enemy sum without checking the target's faction.
            // Example: own 20, enemy 18, attacker worth 4 dies, target worth 6 gives own 16, enemy
            // 12, old gap 2, new gap 4.
            var lostOwnValue = attackerDiesAfter ? GetBaseInternalValue(attackerSector) : 0;
            var removedEnemyValue = GetBaseInternalValue(targetSector);
            newOwnSum = ownSum - lostOwnValue;
            newEnemySum = enemySum - removedEnemyValue;
            newGap = newOwnSum - newEnemySum;
        }

        /// <summary>Capture that ends with us material up instead of down.</summary>
        public static bool IsAdvantageousMaterialOutcome(int oldGap, int newGap, int newOwnSum, int newEnemySum)
        {
            // Also true when the gap shrinks but own material still leads. Example: old gap 5, new
            // gap 3, sums 16 against 13 returns true.
            return newGap > oldGap || newOwnSum > newEnemySum;
        }

        /// <summary>
        /// Highest effective value among own pieces under capture threat from enemy positions (excluding <paramref name="excludeSector"/>).
        /// </summary>
        public static int MaxHangingAllyBaseInternalValue(
            IReadOnlyDictionary<Vector2Int, TelreVia.Logic.ILogicSector> gridMap,
            Faction ownFaction,
            IReadOnlyDictionary<Vector2Int, TelreVia.Logic.ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null,
            TelreVia.Logic.ILogicSector excludeSector = null)
        {
            if (gridMap == null || enemyPositions == null || ownFaction == Faction.None)
            {
                return 0;
            }

            // A null parameters argument falls back to the shared Default set.
            parameters ??= ShipLogicAgentParameters.Default;
            var best = 0;
            foreach (var sector in gridMap.Values)
            {
                if (sector == null || sector.ShipInSector == ShipType.None || sector.ShipInSector == ShipType.Mother)
                {
                    continue;
                }

                if (sector.ShipFaction != ownFaction)
                {
                    continue;
                }

                // Pieces are matched by AxialCoords, not by reference, so any sector at the
                // excluded coordinates is skipped.
                if (excludeSector != null && excludeSector.AxialCoords == sector.AxialCoords)
                {
                    continue;
                }

                if (!Policy.AgentHardRules.IsOwnPieceUnderCaptureThreat(sector, gridMap, enemyPositions, parameters))
                {
                    continue;
                }

                // This uses the effective value from ShipLogicAgent rather than raw internalValue,
                // so the result can differ from the sums above. It stays 0 when no own piece is
                // threatened.
                var value = ShipLogicAgent.GetEffectiveInternalValue(sector, gridMap, parameters);
                if (value > best)
                {
                    best = value;
                }
            }

            return best;
        }

        /// <summary>Best free-capture target value among own pieces (same rules as opponent capture), excluding <paramref name="excludeSector"/>.</summary>
        public static int MaxAllyFreeCaptureBaseInternalValue(
            IReadOnlyDictionary<Vector2Int, TelreVia.Logic.ILogicSector> gridMap,
            Faction ownFaction,
            IReadOnlyDictionary<Vector2Int, TelreVia.Logic.ILogicSector> enemyPositions,
            ShipLogicAgentParameters parameters = null,
            TelreVia.Logic.ILogicSector excludeSector = null,
            int formationAttackBonus = 0)
        {
            // Unlike MaxHangingAllyBaseInternalValue, a null enemyPositions does not return early;
            // it is passed on to AttackScoring.
            if (gridMap == null || ownFaction == Faction.None)
            {
                return 0;
            }

            parameters ??= ShipLogicAgentParameters.Default;
            var best = 0;
            foreach (var sector in gridMap.Values)
            {
                if (sector == null || sector.ShipInSector == ShipType.None || sector.ShipInSector == ShipType.Mother)
                {
                    continue;
                }

                if (sector.ShipFaction != ownFaction)
                {
                    continue;
                }

                if (excludeSector != null && excludeSector.AxialCoords == sector.AxialCoords)
                {
                    continue;
                }

                // Only the attackable set is used; pieces that can attack nothing are skipped
                // before any scoring.
                var (_, allyAttackable) = TelreVia.Logic.MovementRules.GetReachableAndAttackableSectors(sector, gridMap);
                if (allyAttackable == null || allyAttackable.Count == 0)
                {
                    continue;
                }

                var freeValue = AttackScoring.GetBestFreeCaptureBaseInternalValue(
                    sector,
                    allyAttackable,
                    gridMap,
                    formationAttackBonus,
                    parameters,
                    enemyPositions);

                if (freeValue > best)
                {
                    best = freeValue;
                }
            }

            return best;
        }

        /// <summary>Do not free-capture a cheaper piece while a threatened own piece of higher value exists.</summary>
        public static bool IsFreeCaptureWorthVsHangingAllies(int freeCaptureTargetValue, int maxHangingAllyValue)
        {
            // A hanging value of 0 or less means nothing is threatened, so any capture passes.
            // Example: target 4 against hanging 7 is false; target 7 against 7 is true, since a
            // tie is allowed.
            return maxHangingAllyValue <= 0 || freeCaptureTargetValue >= maxHangingAllyValue;
        }

        public static bool AllyHasSuperiorFreeCapture(int hangingPieceValue, int maxAllyFreeCaptureValue)
        {
            // Ties count as superior. Example: hanging 5 and ally capture 5 returns true.
            return maxAllyFreeCaptureValue >= hangingPieceValue;
        }

        private static int GetBaseInternalValue(TelreVia.Logic.ILogicSector sector)
        {
            // Returns 0 for null, Mother, or missing ship data. Faction is not checked, so the
            // caller decides which side's sum the value is taken from.
            if (sector == null || sector.ShipInSector == ShipType.Mother || !sector.GetShipData(out var shipData))
            {
                return 0;
            }

            return shipData.internalValue;
        }

        public readonly struct FleetShipPoints
        {
            public FleetShipPoints(int red, int blue)
            {
                Red = red;
                Blue = blue;
            }

            public int Red { get; }
            public int Blue { get; }
            /// <summary>
            /// Positive when Red holds more material, negative when Blue does.
            /// </summary>
            public int GapFromRed => Red - Blue;
        }
    }
}
