/*
 * Holds the outcome of the agent's hard-rule evaluation as an immutable value. That value is the
 * rule that fired, an optional forced attack sector and forced move sector, two clear flags and a
 * statistical tie-break flag, all set once by the constructor. Statistical() builds a decision
 * that forces nothing and turns the tie-break on. The remaining members only read these values:
 * one tests for the hanging-piece rule with no target, and the other turns the rule into a short
 * log tag.
 */
using TelreVia.Logic;

namespace TelreVia.Ship.Logic.Policy
{
    /// <summary>
    /// Decisione risultante dalla valutazione delle regole hard dell'agent
    /// (check/anti-check/difesa/exchange/drone promotion). Centralizza lo schema
    /// "force + cleanup" della scelta mossa dell'agent.
    /// </summary>
    public readonly struct AgentHardRuleDecision
    {
        /// <summary>
        /// YieldsTurnForUnsaveableHanging and LogLabel both derive their result from this value
        /// alone.
        /// </summary>
        public AgentHardRule Rule { get; }
        /// <summary>
        /// Null when the rule forces no attack. Under SaveOwnHangingPiece, a null here together
        /// with a null ForcedMove makes YieldsTurnForUnsaveableHanging true.
        /// </summary>
        public ILogicSector ForcedAttack { get; }
        public ILogicSector ForcedMove { get; }
        /// <summary>
        /// Stored as given, like ClearAttackIfMove; nothing inside this struct reads either flag.
        /// </summary>
        public bool ClearMoveIfAttack { get; }
        public bool ClearAttackIfMove { get; }
        public bool UsesStatisticalTieBreak { get; }

        /// <summary>
        /// Every parameter after the rule has a default, so new AgentHardRuleDecision(rule) gives
        /// no forced sector, both clear flags false and the tie-break off.
        /// </summary>
        public AgentHardRuleDecision(
            AgentHardRule rule,
            ILogicSector forcedAttack = null,
            ILogicSector forcedMove = null,
            bool clearMoveIfAttack = false,
            bool clearAttackIfMove = false,
            bool usesStatisticalTieBreak = false)
        {
            Rule = rule;
            ForcedAttack = forcedAttack;
            ForcedMove = forcedMove;
            ClearMoveIfAttack = clearMoveIfAttack;
            ClearAttackIfMove = clearAttackIfMove;
            UsesStatisticalTieBreak = usesStatisticalTieBreak;
        }

        public static AgentHardRuleDecision Statistical()
        {
            // Same as the constructor defaults except that the rule is Statistical and
            // UsesStatisticalTieBreak is true; this is the only factory here that sets that flag.
            return new AgentHardRuleDecision(
                AgentHardRule.Statistical,
                null,
                null,
                false,
                false,
                true);
        }

        /// <summary>
        /// True se la regola è "salva pezzo in presa" ma non ha trovato alcuna mossa o attacco
        /// legale per metterla in esecuzione: in questo caso il turno va ceduto volontariamente
        /// invece di cadere nel punteggio statistico.
        /// </summary>
        public bool YieldsTurnForUnsaveableHanging =>
            Rule == AgentHardRule.SaveOwnHangingPiece && ForcedMove == null && ForcedAttack == null;

        public string LogLabel
        {
            get
            {
                // Each listed rule maps to its own fixed tag, for example DeliverEnemyMotherCheck
                // gives "scacco" and Statistical gives "statistica". Any value not listed,
                // including an integer cast to the enum with no named member, falls through to
                // "nessuna".
                switch (Rule)
                {
                    case AgentHardRule.ResolveOwnMotherCheck:
                        return "scacco-Mother";
                    case AgentHardRule.CertainEnemyMotherKill:
                        return "kill-Mother";
                    case AgentHardRule.PreventOpponentMateLine:
                        return "anti-matto-≤3";
                    case AgentHardRule.PursueOwnMateLine:
                        return "matto-≤3";
                    case AgentHardRule.DefendOwnMother:
                        return "difesa-Mother";
                    case AgentHardRule.SurvivalCriticalEscape:
                        return "fuga-vita";
                    case AgentHardRule.SaveOwnHangingPiece:
                        return "pezzo-in-presa";
                    case AgentHardRule.FreeEnemyCapture:
                        return "pezzo-gratis";
                    case AgentHardRule.DefendUndefendedHangingAlly:
                        return "difesa-pezzo";
                    case AgentHardRule.PreventImminentOpponentCheck:
                        return "anti-scacco";
                    case AgentHardRule.NeutralizeMainOpponentThreat:
                        return "minaccia-principale";
                    case AgentHardRule.DeliverEnemyMotherCheck:
                        return "scacco";
                    case AgentHardRule.TakeFavorableExchange:
                        return "scambio-favorevole";
                    case AgentHardRule.AvoidUnfavorableExchange:
                        return "no-scambio-sfavorevole";
                    case AgentHardRule.DronePromotionApproach:
                        return "drone-promo";
                    case AgentHardRule.ConvertLoneEnemyMother:
                        return "stringi-Mother";
                    case AgentHardRule.AttritionEnemyMotherEscort:
                        return "logora-scorta";
                    case AgentHardRule.ForceBlockingEscortCapture:
                        return "scorta-blocking";
                    case AgentHardRule.AssemblingApproachMove:
                        return "assembling-avvicinamento";
                    case AgentHardRule.NeutralizeEnemyDronePromotion:
                        return "anti-drone-promo";
                    case AgentHardRule.Statistical:
                        return "statistica";
                    default:
                        return "nessuna";
                }
            }
        }
    }
}
