/*
 * Treats an int.MinValue soft score as a marker of a suicidal plan. AllowsScore lets such a score
 * through only on check resolution or one of the listed hard rules. The plan filters drop these
 * plans when safe alternatives exist; otherwise they raise marked move scores to a fixed floor so
 * the pool is not left empty.
 */
using System.Collections.Generic;
using TelreVia.Ship;
using TelreVia.Ship.Logic.Policy;

namespace TelreVia.Logic
{
    /// <summary>
    /// Score równy int.MinValue = samobójcza miękka ocena.
    /// Taki score przechodzi tylko wtedy, gdy uzasadnia go rozwiązanie szacha lub wybrana twarda reguła.
    /// </summary>
    public static class AiTurnSuicidalScoreGate
    {
        /// <summary>
        /// Wąska lista twardych reguł, które mogą usprawiedliwić cienką wymianę / anomalię score.
        /// Wszystkie pozostałe twarde reguły — gate blokujący.
        /// </summary>
        public static bool JustifiesSuicidalSoft(
            AgentHardRule rule,
            bool isCheckResolution)
        {
            // Check resolution justifies a suicidal score whatever the rule.
            if (isCheckResolution)
                return true;

            switch (rule)
            {
                case AgentHardRule.ResolveOwnMotherCheck:
                case AgentHardRule.CertainEnemyMotherKill:
                case AgentHardRule.PreventOpponentMateLine:
                case AgentHardRule.PursueOwnMateLine:
                case AgentHardRule.DefendOwnMother:
                case AgentHardRule.SurvivalCriticalEscape:
                case AgentHardRule.SaveOwnHangingPiece:
                case AgentHardRule.FreeEnemyCapture:
                case AgentHardRule.PreventImminentOpponentCheck:
                case AgentHardRule.TakeFavorableExchange:
                case AgentHardRule.ConvertLoneEnemyMother:
                case AgentHardRule.DefendUndefendedHangingAlly:
                    return true;
                default:
                    return false;
            }
        }

        public static bool AllowsScore(
            int score,
            AgentHardRule hardRule,
            bool isCheckResolution)
        {
            // Every score above int.MinValue passes; only the exact minimum needs a justification.
            if (score > int.MinValue)
                return true;

            return JustifiesSuicidalSoft(hardRule, isCheckResolution);
        }

        public static bool IsLethalSoftPlan(AiTurnForceCommitPlan plan)
        {
            // A null plan, or one with neither attack nor move, counts as lethal. A missing
            // AttackSoft or MoveSoft for its kind also counts as lethal.
            if (plan == null)
                return true;
            if (plan.Attack != null)
                return (plan.AttackSoft ?? int.MinValue) <= int.MinValue;
            if (plan.Move != null)
                return (plan.MoveSoft ?? int.MinValue) <= int.MinValue;
            return true;
        }

        /// <summary>
        /// Filtr score równego int.MinValue: usuwa samobójcze plany, jeśli są alternatywy.
        /// </summary>
        public static List<AiTurnForceCommitPlan> PreferNonLethalPlans(
            List<AiTurnForceCommitPlan> plans,
            bool allowLethalFallback)
        {
            // Null input yields a new empty list; an empty list is returned as is.
            if (plans == null || plans.Count == 0)
                return plans ?? new List<AiTurnForceCommitPlan>();

            List<AiTurnForceCommitPlan> safe = new List<AiTurnForceCommitPlan>(plans.Count);
            for (int i = 0; i < plans.Count; i++)
            {
                AiTurnForceCommitPlan plan = plans[i];
                if (!IsLethalSoftPlan(plan))
                    safe.Add(plan);
            }

            // If any plan is non-lethal, only those plans are kept, in their original order.
            if (safe.Count > 0)
                return safe;

            if (!allowLethalFallback)
                return new List<AiTurnForceCommitPlan>();

            // Without safe plans, lethal move-only plans are floored in place and returned. Lethal
            // attacks are dropped if at least one such move exists.
            List<AiTurnForceCommitPlan> floored = new List<AiTurnForceCommitPlan>(plans.Count);
            for (int i = 0; i < plans.Count; i++)
            {
                AiTurnForceCommitPlan plan = plans[i];
                if (plan?.Move != null && plan.Attack == null)
                {
                    FloorMoveSoftInPlace(plan);
                    floored.Add(plan);
                }
            }

            if (floored.Count > 0)
                return floored;

            // Only attacks (or invalid plans) are left. Flooring changes no attack plan, and the
            // original list comes back.
            for (int i = 0; i < plans.Count; i++)
                FloorMoveSoftInPlace(plans[i]);

            return plans;
        }

        /// <summary>
        /// Panika: nigdy 0 wydarzeń przez same suicide.
        /// </summary>
        public static List<AiTurnForceCommitPlan> EnsureNonEmptyForcePlans(List<AiTurnForceCommitPlan> plans)
        {
            if (plans == null || plans.Count == 0)
                return plans ?? new List<AiTurnForceCommitPlan>();

            // The lethal fallback is enabled so that a non-empty input is never reduced to no
            // plans at all.
            List<AiTurnForceCommitPlan> withAlt = PreferNonLethalPlans(plans, allowLethalFallback: true);
            if (withAlt != null && withAlt.Count > 0)
                return withAlt;

            for (int i = 0; i < plans.Count; i++)
                FloorMoveSoftInPlace(plans[i]);
            return plans;
        }

        /// <summary>
        /// Raises a MoveSoft of exactly int.MinValue to the floor and shifts SoftScore by the same
        /// amount, keeping SoftScore minus MoveSoft constant.
        /// </summary>
        private static void FloorMoveSoftInPlace(AiTurnForceCommitPlan plan)
        {
            if (plan?.Move == null || !plan.MoveSoft.HasValue)
                return;

            const int floor = -1073741824;
            if (plan.MoveSoft.Value > int.MinValue)
                return;

            // For example, MoveSoft int.MinValue gives delta 1073741824; MoveSoft becomes
            // -1073741824 and SoftScore rises by 1073741824.
            int delta = floor - plan.MoveSoft.Value;
            plan.MoveSoft = floor;
            plan.SoftScore += delta;
        }
    }
}
