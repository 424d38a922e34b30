/*
 * Holds one faction's serializable tuning numbers for the PlayMode simulation and turns
 * ShipLogicAgent evaluations into weighted integer scores. A ship's selection score is its
 * MovePriorityValue times an attack or move weight, minus a capped per-move penalty, minus a
 * repeat-ship penalty. Attack-target, move-destination and formation scores first pick a
 * ShipLogicAgentParameters set by game phase, then call the matching ShipLogicAgent static
 * evaluator and multiply its result by one weight. The first-move bonus and the repeat penalty are
 * also public, so callers can apply them on their own. The only mutation outside serialization is
 * the clamp that PlayModeSimulationConfig.OnValidate calls.
 */
using TelreVia.Logic;
using TelreVia.Ship;
using TelreVia.Ship.Logic;
using TelreVia.Ship.Logic.Policy;
using TelreVia.Ship.Logic.Scoring;
using TelreVia.Ship.Logic.Lookahead;
using UnityEngine;

namespace TelreVia.Grid
{
    /// <summary>
    /// Pesi separati per fazione nella simulazione PlayMode: non dipendono dai Scriptable dei prefab del campo.
    /// </summary>
    [System.Serializable]
    public class FactionSimulationWeights
    {
        /// <summary>
        /// With the defaults of 3 here and 4 for movePriorityWeight, the same MovePriorityValue
        /// counts for less when ComputeAttackScore selects a ship that can attack, unless that ship
        /// is survival-critical.
        /// </summary>
        [Header("Selezione nave e mossa")]
        [Tooltip("Moltiplicatore di MovePriorityValue nel punteggio scelta nave (attacco).")]
        [SerializeField] private int attackMovePriorityWeight = 3;
        [Tooltip("Moltiplicatore del punteggio di attacco simulato nella scelta del bersaglio (vedi ShipLogicAgent.EvaluateAttackTarget).")]
        [SerializeField] private int attackTargetScoreWeight = 1;
        [Tooltip("Moltiplicatore del punteggio netto di formazione (guadagno follower - perdite) nella scelta del movimento in squadra.")]
        [SerializeField] private int formationMoveNetBonusWeight = 1;
        [Tooltip("Moltiplicatore di MovePriorityValue nel punteggio scelta nave (movimento).")]
        [SerializeField] private int movePriorityWeight = 4;
        [Tooltip("Moltiplicatore del punteggio destinazione nella scelta della mossa.")]
        [SerializeField] private int moveTargetPriorityWeight = 1;
        /// <summary>
        /// Subtracted once per recorded move, up to the cap below, so the defaults of 80 and 3 take
        /// at most 240 points off a ship's selection score.
        /// </summary>
        [Tooltip("Penalità per ogni azione già compiuta dalla nave nella partita (conteggio limitato da remainingMovesPenaltyMoveCap). Già favorisce i pezzi mai mossi in selezione (ComputeMove/AttackScore); il bonus esplicito prima mossa è firstMoveBonus sul soft statistico quieto.")]
        [SerializeField] private int remainingMovesPenalty = 80;
        [Tooltip("Tetto di azioni su cui applicare remainingMovesPenalty (0 = nessun tetto). Oltre la soglia il numero di mosse diventa ininfluente: come negli scacchi spinge a muovere tutti i pezzi nelle prime mosse, poi contano posizione e attacco.")]
        [SerializeField] private int remainingMovesPenaltyMoveCap = 3;
        /// <summary>
        /// GetFirstMoveSoftBonus uses integer division, so with 400 an internal value of 3 gives
        /// 133, and any internal value above 400 gives 0.
        /// </summary>
        [Tooltip("Scala soft prima mossa (NumberOfMoves==0): bonus = firstMoveBonus / max(1, internalValue). Solo statistico quieto. Drone prima, poi pezzi leggeri; Bomber e Mother esclusi (bonus 0).")]
        [SerializeField] private int firstMoveBonus = 400;
        [Tooltip("Deprecato/ignorato: la prima mossa usa firstMoveBonus / internalValue.")]
        [SerializeField] private int firstMoveDroneBonus = 80;
        /// <summary>
        /// Read through GetRepeatLastShipSoftPenalty, which scales it by the repeat streak and
        /// raises it by half in the opening.
        /// </summary>
        [Tooltip("Penalità base se si riseleziona la stessa nave dell'ultimo turno (solo soft statistico quieto). Moltiplicata per lo streak di mosse quiete consecutive (RepeatShipMoveTracker). In apertura ×1,5 sulla base.")]
        [SerializeField] private int repeatLastShipPenalty = 1600;
        [Tooltip("Punteggio minimo di destinazione perché valga la pena muovere una nave che non attacca e non è in pericolo. Sotto la soglia la mossa (tipico shuffle laterale inutile) viene rimandata: agisce prima una nave con avanzamento/attacco migliore; se nessuna, si esegue comunque come ripiego anti-stallo.")]
        [SerializeField] private int minWorthwhileMoveScore = 20;
        [Tooltip("Pool di navi da provare nel turno: 0 = tutte le navi vive; >0 = solo le N con priorità più alta. L'ordine di prova è mescolato con randomSeed.")]
        [SerializeField] private int topCandidateShipsCount;

        /// <summary>
        /// Three parameter sets, one per phase, chosen by GetAgentParameters; a null opening or
        /// endgame set falls back to the base set.
        /// </summary>
        [Header("ShipLogicAgent")]
        [SerializeField] private ShipLogicAgentParameters agentParameters = new ShipLogicAgentParameters();
        [SerializeField] private ShipLogicAgentParameters openingAgentParameters = new ShipLogicAgentParameters();
        [SerializeField] private ShipLogicAgentParameters endgameAgentParameters = new ShipLogicAgentParameters();

        public int AttackMovePriorityWeight => attackMovePriorityWeight;
        public int AttackTargetScoreWeight => attackTargetScoreWeight;
        public int FormationMoveNetBonusWeight => formationMoveNetBonusWeight;
        public int MovePriorityWeight => movePriorityWeight;
        public int MoveTargetPriorityWeight => moveTargetPriorityWeight;
        public int RemainingMovesPenalty => remainingMovesPenalty;
        public int RemainingMovesPenaltyMoveCap => remainingMovesPenaltyMoveCap;
        public int FirstMoveBonus => firstMoveBonus;
        public int FirstMoveDroneBonus => firstMoveDroneBonus;
        public int RepeatLastShipPenalty => repeatLastShipPenalty;
        public int MinWorthwhileMoveScore => minWorthwhileMoveScore;
        public int TopCandidateShipsCount => topCandidateShipsCount;
        public ShipLogicAgentParameters AgentParameters => agentParameters;
        public ShipLogicAgentParameters OpeningAgentParameters => openingAgentParameters;
        public ShipLogicAgentParameters EndgameAgentParameters => endgameAgentParameters;

        /// <summary>
        /// Penalità ripetizione nave: <paramref name="streak"/> = mosse quiete consecutive per quella nave (≥1).
        /// Apertura (ply &lt; OpeningMaxPly): base ma ×1,5.
        /// </summary>
        public int GetRepeatLastShipSoftPenalty(bool inOpeningPhase, int streak = 1)
        {
            // A streak of zero or less means no repeat, which is how the bool overloads of
            // ComputeMoveScore and ComputeAttackScore pass "not the last ship".
            if (streak <= 0)
            {
                return 0;
            }

            // The opening adds half the base by integer division: 1600 becomes 2400, and an odd
            // base of 1601 becomes 2401; in the opening, a streak of 3 then costs 7200.
            int perMove = inOpeningPhase ? repeatLastShipPenalty + repeatLastShipPenalty / 2 : repeatLastShipPenalty;
            return perMove * streak;
        }

        /// <summary>
        /// Bonus prima mossa inversamente proporzionale al valore interno: <c>firstMoveBonus / internalValue</c>.
        /// Drone (valore bassissimo) ha il bonus più alto, seguito da pezzi leggeri; Bomber e Mother → 0.
        /// </summary>
        /// <param name="internalValue">Valore interno della nave (se ≤ 0 usa 1 per evitare divisione per zero).</param>
        public int GetFirstMoveSoftBonus(ShipType type, int internalValue)
        {
            // Bomber and Mother are rejected before any division, so their internal value never
            // matters.
            if (type == ShipType.Bomber || type == ShipType.Mother)
            {
                return 0;
            }

            // Zero or negative values become 1, so the full firstMoveBonus is returned instead of
            // a division by zero.
            int divisor = Mathf.Max(1, internalValue);
            return firstMoveBonus / divisor;
        }

        /// <inheritdoc cref="GetFirstMoveSoftBonus(ShipType, int)" />
        public int GetFirstMoveSoftBonus(ShipType type, ShipData shipData)
        {
            // Reads the internal value from ShipData and shares the same Bomber/Mother and divisor
            // rules.
            return GetFirstMoveSoftBonus(type, shipData.internalValue);
        }

        public ShipLogicAgentParameters GetAgentParameters(AiGamePhase phase)
        {
            // Only Opening and Endgame have their own sets; Middlegame and every other phase use
            // the base set, and ShipLogicAgentParameters.Default is the last fallback when a set
            // is null.
            return phase switch
            {
                AiGamePhase.Opening => openingAgentParameters ?? agentParameters ?? ShipLogicAgentParameters.Default,
                AiGamePhase.Endgame => endgameAgentParameters ?? agentParameters ?? ShipLogicAgentParameters.Default,
                _ => agentParameters ?? ShipLogicAgentParameters.Default
            };
        }

        public int ComputeMoveScore(ShipLogicAgent agent, bool isRepeatLastShip, bool inOpeningPhase = false)
        {
            // The bool becomes a streak of 1 or 0, so a repeat costs exactly one penalty unit
            // (1600 by default, 2400 in the opening).
            return ComputeShipSelectionScore(agent, false, isRepeatLastShip ? 1 : 0, inOpeningPhase);
        }

        public int ComputeMoveScore(ShipLogicAgent agent, int repeatStreak, bool inOpeningPhase = false)
        {
            return ComputeShipSelectionScore(agent, false, repeatStreak, inOpeningPhase);
        }

        /// <summary>
        /// Same calculation as ComputeMoveScore, but it asks for the attack weight, which
        /// survival-critical ships still don't get.
        /// </summary>
        public int ComputeAttackScore(ShipLogicAgent agent, bool isRepeatLastShip, bool inOpeningPhase = false)
        {
            return ComputeShipSelectionScore(agent, true, isRepeatLastShip ? 1 : 0, inOpeningPhase);
        }

        /// <summary>
        /// Punteggio di selezione per navi che <b>possono attaccare</b> (driver soft e pool):
        /// usa lo stesso <c>MovePriorityValue</c> delle navi di movimento ma con
        /// <c>attackMovePriorityWeight</c>.
        /// Le navi <b>critiche di sopravvivenza</b> restano valutate col peso <i>movimento</i>.
        /// </summary>
        private int ComputeShipSelectionScore(ShipLogicAgent agent, bool canAttack, int repeatStreak, bool inOpeningPhase = false)
        {
            // The attack weight applies only when the ship can attack and isn't survival-critical;
            // every other case uses movePriorityWeight.
            int moveWeight = canAttack && (agent == null || !agent.IsSurvivalCritical)
                ? attackMovePriorityWeight
                : movePriorityWeight;

            // Le mosse già effettuate sono ininfluenti oltre il tetto: tutti i pezzi si sviluppano
            // nelle prime mosse (come negli scacchi), poi contano posizione e scontro.
            int movesForPenalty = remainingMovesPenaltyMoveCap > 0
                ? Mathf.Min(agent.BaseData.NumberOfMoves, remainingMovesPenaltyMoveCap)
                : agent.BaseData.NumberOfMoves;

            // With the defaults, a ship that can attack, has MovePriorityValue 50, has made 5
            // moves and repeats once in the middlegame scores 50·3 − 3·80 − 1600 = −1690; scored
            // as a movement ship it gets 200 − 240 − 1600 = −1640.
            return
                agent.MovePriorityValue * moveWeight
                - movesForPenalty * remainingMovesPenalty
                - GetRepeatLastShipSoftPenalty(inOpeningPhase, repeatStreak);
        }

        public int ComputeAttackTargetScore(
            ILogicSector attackerSector,
            ILogicSector targetSector,
            System.Collections.Generic.IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            System.Collections.Generic.IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions = null,
            int formationAttackBonus = 0,
            AiGamePhase phase = AiGamePhase.Middlegame)
        {
            ShipLogicAgentParameters p = GetAgentParameters(phase);
            // The phase-chosen parameters, the formation bonus and the optional enemy map go
            // straight to EvaluateAttackTarget, whose result is then multiplied by
            // attackTargetScoreWeight (1 by default leaves it unchanged).
            int raw = ShipLogicAgent.EvaluateAttackTarget(
                attackerSector,
                targetSector,
                gridMap,
                p,
                formationAttackBonus,
                enemyPositions);
            return raw * attackTargetScoreWeight;
        }

        public int ComputeMoveDestinationScore(
            ILogicSector shipSector,
            ILogicSector destinationSector,
            System.Collections.Generic.IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            System.Collections.Generic.IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            AiGamePhase phase = AiGamePhase.Middlegame,
            ShipMoveThreatContext threatContext = null,
            MoveSoftEvalTimings softTimings = null,
            AllyExposureAfterMoveGuard.BeforeCache allyExposureBefore = null,
            System.Collections.Generic.IReadOnlyDictionary<Vector2Int, ILogicSector> ownPositions = null,
            bool? inOpeningPhase = null,
            bool applyTwoTurnLookahead = true)
        {
            ShipLogicAgentParameters p = GetAgentParameters(phase);
            // Forwards the lookahead flag, threat context, timings, ally-exposure cache, own
            // positions and the nullable opening flag unchanged, then scales the result by
            // moveTargetPriorityWeight.
            int raw = ShipLogicAgent.EvaluateMoveDestination(
                shipSector,
                destinationSector,
                p,
                gridMap,
                enemyPositions,
                applyTwoTurnLookahead,
                0,
                threatContext,
                softTimings,
                allyExposureBefore,
                ownPositions,
                inOpeningPhase);
            return raw * moveTargetPriorityWeight;
        }

        public int ComputeFormationMoveNetScore(
            ILogicSector leaderSourceSector,
            ILogicSector leaderDestinationSector,
            TelreVia.Logic.FormationManager.FormationMovementPlan plan,
            System.Collections.Generic.IReadOnlyDictionary<Vector2Int, ILogicSector> gridMap,
            System.Collections.Generic.IReadOnlyDictionary<Vector2Int, ILogicSector> enemyPositions,
            AiGamePhase phase = AiGamePhase.Middlegame)
        {
            ShipLogicAgentParameters p = GetAgentParameters(phase);
            // The leader's source and destination plus the formation plan go to
            // EvaluateFormationMoveNetBonus, and the net result is multiplied by
            // formationMoveNetBonusWeight.
            int raw = ShipLogicAgent.EvaluateFormationMoveNetBonus(
                leaderSourceSector,
                leaderDestinationSector,
                plan,
                p,
                gridMap,
                enemyPositions);
            return raw * formationMoveNetBonusWeight;
        }

        /// <summary>
        /// Besides the candidate count, this also raises a negative move-penalty cap to 0, so 0 for
        /// either field means "all ships" and "no cap".
        /// </summary>
        internal void ClampTopCandidateShipsCount()
        {
            topCandidateShipsCount = Mathf.Max(0, topCandidateShipsCount);
            remainingMovesPenaltyMoveCap = Mathf.Max(0, remainingMovesPenaltyMoveCap);
        }
    }
}
