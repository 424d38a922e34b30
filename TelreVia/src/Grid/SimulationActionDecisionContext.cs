/*
 * Collects the scores and flags behind one candidate move or attack, and FormatSuffix renders them
 * as a " | "-separated suffix for a simulation log line. Only populated parts are written: rule
 * label, valid endgame context, the score summary and chosen action, alternatives, formation
 * bonuses, flags and board evaluation.
 */
using System.Collections.Generic;
using System.Text;

namespace TelreVia.Grid
{
    /// <summary>
    /// Contesto decisione candidata mossa/attacco per log SimulationAction.
    /// </summary>
    public struct SimulationActionDecisionContext
    {
        /// <summary>
        /// Always printed, as "nav=".
        /// </summary>
        public int CandidateScore;
        public bool AlwaysInclude;
        public bool IsSurvivalCritical;
        public bool CanCertainKillMother;
        public bool CanAttackEnemyMotherEscort;
        public bool CanAttackEscapeBlockingEscort;
        public bool EscortMinimaxForced;
        public bool CanDefendOwnMother;
        /// <summary>
        /// A null score omits its "att=" or "mov=" segment.
        /// </summary>
        public int? BestAttackScore;
        public int? BestMoveScore;
        public int FormationMoveNetScore;
        public int FormationAttackBonus;
        public int WorthwhileAttackCount;
        public int MoveAlternativeCount;
        public bool UseFormationMelee;
        public bool UseFormationMove;
        public bool PromotionChosenOverAttack;
        public bool PreferDecisiveMotherMelee;
        public bool MustEscapeSurvivalLimit;
        public bool MotherPrioritizeFormationMove;
        public bool IsMotherCheckDefense;
        public bool IsMotherCheckCounterattack;
        public bool ExecutedAttack;
        public bool CanHuntExposedEnemy;
        public bool IsOwnHangingPiece;
        /// <summary>
        /// When null or empty, the whole "regola" segment is omitted, including "+stat".
        /// </summary>
        public string HardRuleLabel;

        /// <summary>
        /// Adds "+stat" after the label unless the label is already "statistica"; it has no effect
        /// without a label.
        /// </summary>
        public bool UsesStatisticalScoring;

        /// <summary>
        /// Printed only when it has a value and IsValid is true, so a wrapped default instance is
        /// skipped.
        /// </summary>
        public EndgameMotherLogContext? EndgameMother;
        public string EscortTargetType;

        /// <summary>
        /// Both absolute values are needed to print this segment; the deltas also need both values
        /// present.
        /// </summary>
        public int? BoardEvalRed;
        public int? BoardEvalBlue;
        public int? BoardEvalDeltaRed;
        public int? BoardEvalDeltaBlue;

        public string FormatSuffix()
        {
            var parts = new StringBuilder();
            if (!string.IsNullOrEmpty(HardRuleLabel))
            {
                parts.Append(" | regola=");
                SimulationActionLogFormatter.AppendHardRuleLabelWithEscort(parts, HardRuleLabel, EscortTargetType);

                if (UsesStatisticalScoring && HardRuleLabel != "statistica")
                {
                    parts.Append("+stat");
                }
            }

            if (EndgameMother is { IsValid: true } endgame)
            {
                parts.Append(" | ");
                parts.Append(endgame.FormatCompact());
            }

            // Example: nav 40, attack 55, no move score, an executed attack, 2 worthwhile attacks
            // and 1 move alternative give " | IA: nav=40 att=55 → attacco (alt: 2 att, 1 mov)".
            parts.Append(" | IA: nav=");
            parts.Append(CandidateScore);
            if (BestAttackScore.HasValue)
            {
                parts.Append(" att=");
                parts.Append(BestAttackScore.Value);
            }

            if (BestMoveScore.HasValue)
            {
                parts.Append(" mov=");
                parts.Append(BestMoveScore.Value);
            }

            parts.Append(" → ");
            parts.Append(ExecutedAttack ? "attacco" : "movimento");

            // If either count is positive, both counts are printed.
            if (WorthwhileAttackCount > 0 || MoveAlternativeCount > 0)
            {
                parts.Append(" (alt: ");
                parts.Append(WorthwhileAttackCount);
                parts.Append(" att, ");
                parts.Append(MoveAlternativeCount);
                parts.Append(" mov)");
            }

            if (FormationAttackBonus > 0)
            {
                parts.Append(" | formAtt+");
                parts.Append(FormationAttackBonus);
            }

            // The net score is shown only for formation moves and only when non-zero, so melee
            // alone prints just "formazione".
            if (UseFormationMelee || UseFormationMove)
            {
                parts.Append(" | formazione");
                if (UseFormationMove && FormationMoveNetScore != 0)
                {
                    parts.Append(" net=");
                    parts.Append(FormationMoveNetScore);
                }
            }

            var flags = BuildFlags();
            if (!string.IsNullOrEmpty(flags))
            {
                parts.Append(" | ");
                parts.Append(flags);
            }

            // Example: Red 12, Blue 8, deltas 3 and -2 give " | BoardEval Red=12 Blue=8 ΔR=+3
            // ΔB=-2".
            if (BoardEvalRed.HasValue && BoardEvalBlue.HasValue)
            {
                parts.Append(" | BoardEval Red=");
                parts.Append(BoardEvalRed.Value);
                parts.Append(" Blue=");
                parts.Append(BoardEvalBlue.Value);
                if (BoardEvalDeltaRed.HasValue && BoardEvalDeltaBlue.HasValue)
                {
                    parts.Append(" ΔR=");
                    AppendSigned(parts, BoardEvalDeltaRed.Value);
                    parts.Append(" ΔB=");
                    AppendSigned(parts, BoardEvalDeltaBlue.Value);
                }
            }

            return parts.ToString();
        }

        /// <summary>
        /// Only positive values get an explicit sign: 5 gives "+5", -3 gives "-3" and 0 gives "0".
        /// </summary>
        private static void AppendSigned(StringBuilder sb, int value)
        {
            if (value > 0)
            {
                sb.Append('+');
            }

            sb.Append(value);
        }

        /// <summary>
        /// Flags are listed in a fixed order and joined with ", "; an empty result makes
        /// FormatSuffix skip the segment.
        /// </summary>
        private string BuildFlags()
        {
            var flags = new List<string>();
            if (AlwaysInclude)
            {
                flags.Add("sempre-in-pool");
            }

            if (IsSurvivalCritical)
            {
                flags.Add("critica");
            }

            if (MustEscapeSurvivalLimit)
            {
                flags.Add("fuga-vita");
            }

            if (CanCertainKillMother)
            {
                flags.Add("kill-Mother");
            }

            if (CanAttackEnemyMotherEscort)
            {
                flags.Add("att-scorta-Mother");
            }

            if (CanAttackEscapeBlockingEscort)
            {
                flags.Add("scorta-blocking");
            }

            if (EscortMinimaxForced)
            {
                flags.Add("scorta-blocking-mm");
            }

            if (CanDefendOwnMother)
            {
                flags.Add("difesa-Mother");
            }

            if (IsOwnHangingPiece)
            {
                flags.Add("pezzo-in-presa");
            }

            if (IsMotherCheckDefense)
            {
                flags.Add("scacco-Mother");
            }

            if (IsMotherCheckCounterattack)
            {
                flags.Add("contrattacco-Mother");
            }

            if (CanHuntExposedEnemy)
            {
                flags.Add("caccia-esposto");
            }

            if (PreferDecisiveMotherMelee)
            {
                flags.Add("melee-Mother");
            }

            if (PromotionChosenOverAttack)
            {
                flags.Add("promozione>attacco");
            }

            if (MotherPrioritizeFormationMove)
            {
                flags.Add("Mother-form");
            }

            return flags.Count > 0 ? string.Join(", ", flags) : string.Empty;
        }
    }
}
