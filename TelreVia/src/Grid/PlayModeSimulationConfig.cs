/*
 * Unity component holding the simulation-wide settings, among them the turn limit, the shuffle
 * seed, the pause, the logging and saving flags and board-eval ranking, plus a separate
 * FactionSimulationWeights instance for Red and one for Blue. Other code reads it only through
 * read-only properties, and GetWeightsForFaction picks the right weight set. OnValidate keeps the
 * numeric settings in range and passes clamping down to both weight sets. The static defaults hand
 * out a new weight set on each access and the shared ShipLogicAgentParameters.Default.
 */
using System;
using System.Linq;
using TelreVia.Ship;
using TelreVia.Ship.Logic;
using UnityEngine;

namespace TelreVia.Grid
{
    /// <summary>
    /// Configurazione della simulazione PlayMode, con pesi separati per fazione.
    /// </summary>
    public class PlayModeSimulationConfig : MonoBehaviour
    {
        [Header("Simulazione automatica")]
        [Tooltip("Numero massimo di mosse (una per fazione a turno alternato) prima di dichiarare pareggio.")]
        [SerializeField] private int maxTurns = 200;
        /// <summary>
        /// SimulationCandidateOrder.BuildShuffledPool mixes its seed argument with the turn index
        /// times 397 and the faction times 1009, so equal seed, turn and faction always give the
        /// same order.
        /// </summary>
        [Tooltip("Seed per mescolare l'ordine di prova delle navi candidate ogni turno (riproducibile a parità di seed e turno).")]
        [SerializeField] private int randomSeed = 42;
        [Tooltip("Ignorato in modalità step-by-step (pausa = pool IA visibile prima del commit, poi pannello dopo la mossa; a fine partita i pannelli mostrano l'esito).")]
        [SerializeField] private float pauseSeconds;

        [Header("Pesi IA — Fazione Red")]
        [SerializeField] private FactionSimulationWeights redWeights = new FactionSimulationWeights();
        [Header("Pesi IA — Fazione Blue")]
        [SerializeField] private FactionSimulationWeights blueWeights = new FactionSimulationWeights();

        /// <summary>
        /// Unity calls this in the editor when values change, so out-of-range inspector input is
        /// corrected there: maxTurns at least 1 and boardEvalTopPlans from 1 to 5 (8 becomes 5, 0
        /// becomes 1).
        /// </summary>
        private void OnValidate()
        {
            maxTurns = Mathf.Max(1, maxTurns);
            boardEvalTopPlans = Mathf.Clamp(boardEvalTopPlans, 1, 5);
            redWeights.ClampTopCandidateShipsCount();
            blueWeights.ClampTopCandidateShipsCount();
        }

        public int RandomSeed => randomSeed;
        public int MaxTurns => maxTurns;
        public float PauseSeconds => pauseSeconds;

        [Header("Metriche tuning (Fase 5–6)")]
        [Tooltip("Alla fine della simulazione PlayMode, stampa un riepilogo metriche (promozioni, attacchi anti-pedina, flotte finali).")]
        [SerializeField] private bool logMatchMetricsSummary = true;
        public bool LogMatchMetricsSummary => logMatchMetricsSummary;
        [Tooltip("Log aggiuntivo per ogni promozione Drone→Bomber e ogni scelta promozione-vs-attacco.")]
        [SerializeField] private bool logDronePromotionActions = false;
        public bool LogDronePromotionActions => logDronePromotionActions;

        [Header("Board eval (vantaggio posizione)")]
        [Tooltip("Se true, statistica: 1 miglior soft per nave, poi BoardEval sui top K piani.")]
        [SerializeField] private bool enableBoardEvalMoveRanking = true;
        [Tooltip("K: quanti piani soft (già 1 per nave) confrontare con BoardEval (1–5).")]
        [SerializeField] private int boardEvalTopPlans = 5;
        public bool EnableBoardEvalMoveRanking => enableBoardEvalMoveRanking;
        public int BoardEvalTopPlans => boardEvalTopPlans;

        [Tooltip("Dopo ogni azione committed, aggiunge BoardEval Red/Blue (e Δ) al log Console.")]
        [SerializeField] private bool logBoardEvalEachTurn = true;
        public bool LogBoardEvalEachTurn => logBoardEvalEachTurn;

        [Header("Salvataggio ~/temp")]
        [Tooltip("Scrive log azioni in ~/temp (test FullGame e MatchRuntimeLogSession in Game Grid).")]
        [SerializeField] private bool saveActionsToTemp = true;
        public bool SaveActionsToTemp => saveActionsToTemp;

        [Header("Archivio PGN ~/TelreVia-Archive")]
        [Tooltip("Scrive .spgn a ogni commit (test FullGame e MatchRuntimeLogSession: driver IA / MatchPgnArchiveHost HvH).")]
        [SerializeField] private bool savePgnArchive = true;
        public bool SavePgnArchive => savePgnArchive;

        public FactionSimulationWeights GetWeightsForFaction(Faction faction)
        {
            // Any faction other than Blue, not only Red, gets redWeights.
            return faction == Faction.Blue ? blueWeights : redWeights;
        }

        /// <summary>
        /// Pesi default per tutte le fazioni (fallback se il context non è ancora pronto).
        /// </summary>
        public static FactionSimulationWeights DefaultWeights => new FactionSimulationWeights();

        /// <summary>
        /// Riferimento ai parametri euristica default di <see cref="ShipLogicAgentParameters"/>.
        /// </summary>
        public static ShipLogicAgentParameters DefaultAgentParameters => ShipLogicAgentParameters.Default;
    }
}
