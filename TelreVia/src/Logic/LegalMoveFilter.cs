/*
 * Computes one ship's legal moves and attacks. MovementRules supplies the geometric reachable and
 * attackable sectors, and unless the mode is RawGeometry, ApplyCommitFilters narrows them with the
 * mothership check rules. GetMoves returns newly allocated lists, while GetMovesInto fills lists
 * the caller owns and keeps the intermediate geometry in per-thread scratch lists. The filters run
 * as a fixed chain, each taking the previous step's output: the two check restrictions run only
 * while a check is active, and the exposure filter runs afterwards in every case.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using TelreVia.Ship;

namespace TelreVia.Logic
{
    /// <summary>
    /// 合法行动的单点计算：几何可达 / 可攻击，再按模式应用母舰相关的提交过滤。
    /// </summary>
    public static class LegalMoveFilter
    {
        /// <summary>
        /// Each thread has its own pair of scratch lists, with initial capacities 32 and 16, so
        /// callers on different threads never share intermediate geometry. Their contents are never
        /// handed out; results are copied into the output lists.
        /// </summary>
        private static readonly ThreadLocal<(List<ILogicSector> reachable, List<ILogicSector> attackable)> GeometryScratch =
            new ThreadLocal<(List<ILogicSector>, List<ILogicSector>)>(() => (new List<ILogicSector>(32), new List<ILogicSector>(16)));

        /// <summary>
        /// 计算并返回新分配的可达与可攻击列表。
        /// </summary>
        public static void GetMoves(
            ILogicSector sector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction actingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips,
            MotherCheckResult motherCheck,
            int formationAttackBonus,
            LegalMoveFilterMode mode,
            out List<ILogicSector> reachable,
            out List<ILogicSector> attackable)
        {
            // The lists are new on every call, so the caller owns them and may keep them. Callers
            // that reuse lists can call GetMovesInto directly and skip this allocation.
            reachable = new List<ILogicSector>(32);
            attackable = new List<ILogicSector>(16);
            GetMovesInto(sector, gridMap, actingFaction, allyShips, enemyShips, motherCheck, formationAttackBonus, mode, reachable, attackable);
        }

        /// <summary>
        /// 将结果写入调用方提供的列表；<see cref="GeometryScratch"/> 为每线程各一份的临时缓冲。
        /// </summary>
        public static void GetMovesInto(
            ILogicSector sector,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            Faction actingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips,
            MotherCheckResult motherCheck,
            int formationAttackBonus,
            LegalMoveFilterMode mode,
            List<ILogicSector> reachableOut,
            List<ILogicSector> attackableOut)
        {
            // Without both output lists there is nowhere to write, so the call does nothing.
            // Outputs are cleared before the sector and grid null checks, so those cases yield
            // empty lists.
            if (reachableOut == null || attackableOut == null)
            {
                return;
            }

            reachableOut.Clear();
            attackableOut.Clear();
            if (sector == null || gridMap == null)
            {
                return;
            }

            (List<ILogicSector> reachable, List<ILogicSector> attackable) scratch = GeometryScratch.Value;
            List<ILogicSector> reachable = scratch.reachable;
            List<ILogicSector> attackable = scratch.attackable;

            MovementRules.FillReachableAndAttackable(sector, gridMap, reachable, attackable);
            // RawGeometry skips every mothership filter and returns the raw reachable and
            // attackable sectors.
            if (mode == LegalMoveFilterMode.RawGeometry)
            {
                // AddRange copies out of this thread's scratch lists, which the next call on the
                // same thread overwrites.
                reachableOut.AddRange(reachable);
                attackableOut.AddRange(attackable);
                return;
            }

            // The scratch lists go in only as inputs. ApplyCommitFilters filters its own copies,
            // so the scratch contents are not changed here.
            ApplyCommitFilters(sector, motherCheck, actingFaction, allyShips, enemyShips, gridMap, formationAttackBonus, reachable, attackable, out List<ILogicSector> filteredReachable, out List<ILogicSector> filteredAttackable);
            reachableOut.AddRange(filteredReachable);
            attackableOut.AddRange(filteredAttackable);
        }

        /// <summary>
        /// 复制输入列表后依次应用：母舰被将军时的过滤，以及避免母舰暴露于致命攻击的过滤。
        /// </summary>
        public static void ApplyCommitFilters(
            ILogicSector sector,
            MotherCheckResult motherCheck,
            Faction actingFaction,
            IReadOnlyDictionary<Vector2Int, ILogicSector> allyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> enemyShips,
            IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            int formationAttackBonus,
            IReadOnlyList<ILogicSector> reachable,
            IReadOnlyList<ILogicSector> attackable,
            out List<ILogicSector> filteredReachable,
            out List<ILogicSector> filteredAttackable)
        {
            // The copies keep the caller's lists unchanged, and a null input becomes an empty
            // list. With a null sector the copies come back unfiltered.
            filteredReachable = reachable != null ? new List<ILogicSector>(reachable) : new List<ILogicSector>();
            filteredAttackable = attackable != null ? new List<ILogicSector>(attackable) : new List<ILogicSector>();
            if (sector == null)
            {
                return;
            }

            // Under an active check, the moves are first limited by the check state and then to
            // actions that resolve it. Each call's out lists replace the current ones before the
            // next call runs.
            if (MotherCheckCommitGate.IsCheckActive(motherCheck))
            {
                MotherCheckCommitGate.FilterMovesUnderCheck(sector, motherCheck, filteredReachable, filteredAttackable, out filteredReachable, out filteredAttackable);
                MotherCheckCommitGate.FilterToResolvingActionsUnderCheck(sector, actingFaction, gridMap, formationAttackBonus, filteredReachable, filteredAttackable, out filteredReachable, out filteredAttackable);
            }

            // This filter runs whether or not a check is active, so any move it rejects is removed
            // even when the mothership is not in check.
            MotherCheckRules.FilterMovesAvoidingMotherLethalExposure(sector, actingFaction, allyShips, enemyShips, gridMap, filteredReachable, filteredAttackable, out filteredReachable, out filteredAttackable, formationAttackBonus);
        }
    }
}
