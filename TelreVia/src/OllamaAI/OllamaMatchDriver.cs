/*
 * Lets a language model play one faction by keeping a chat history and asking it to pick an index
 * from a list of legal moves, then replays the chosen move as sector clicks on MatchManager. Start
 * checks settings and finds scene objects, WaitForGridAndStart waits for the grid and its
 * MatchManager, then OllamaGameLoop runs each turn: it waits for animations and input locks to
 * clear and for the driver's turn, then calls PlayOllamaTurn. A turn appends a user message from
 * OllamaTurnMessageBuilder, sends the history through OllamaChatClient, appends the reply, parses
 * an index with OllamaMoveParser and commits it; failures go to TryFallback, which can hand the
 * turn to HeadlessAiTurnSolver. Once initialised, _chatHistory keeps the system prompt at index 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship;
using TelreVia.VFX;
using UnityEngine;

namespace TelreVia.OllamaAI
{
    /// <summary>
    /// Attach to the same scene that contains MatchSetupConfig.
    /// Set <see cref="_ollamaFaction"/> to the faction Ollama plays
    /// and mark that faction as AI in MatchSetupConfig.
    /// Requires OllamaAiSettings asset (server URL + model name).
    /// On turn: sends a prompt to Ollama; commits the chosen move via
    /// HandleSectorClick; falls back to HeadlessAiTurnSolver if Ollama fails.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class OllamaMatchDriver : MonoBehaviour
    {
        [SerializeField]
        private OllamaAiSettings _settings;

        [Header("Ollama")]
        [SerializeField]
        private Faction _ollamaFaction = Faction.Blue;

        /// <summary>
        /// Pause before each of the driver's turns so its moves do not follow the opponent's
        /// instantly.
        /// </summary>
        [Header("Timing")]
        [SerializeField]
        private float moveDelaySeconds = 0.3f;

        /// <summary>
        /// Only decides how often WaitUntilIdle logs a warning; it never ends the wait.
        /// </summary>
        [SerializeField]
        private float animationWaitTimeoutSeconds = 30f;

        // ─── Ollama chat session state ───────────────────────────────────
        private readonly List<OllamaChatMessage> _chatHistory = new List<OllamaChatMessage>(32);

        // ─── Runtime state ───────────────────────────────────────────────
        private MatchSetupConfig _setup;
        private GameManager _gameManager;
        private GridGenerator _gridGenerator;
        private MatchManager _match;
        private PlayModeSimulationConfig _aiConfig;
        /// <summary>
        /// Set only after the MatchManager is found and cleared in OnDisable; OllamaGameLoop checks
        /// it before each turn.
        /// </summary>
        private bool _driverActive;
        /// <summary>
        /// Coroutine handles are kept so OnDisable can stop them.
        /// </summary>
        private Coroutine _waitForGridCoroutine;
        private Coroutine _loopCoroutine;
        /// <summary>
        /// Advances only after a turn the loop saw committed; passed to the turn message and to the
        /// fallback solver.
        /// </summary>
        private int _turnIndex;

        /// <summary>
        /// True quando il driver è attivo, le impostazioni sono assegnate
        /// e la fazione indicata è quella assegnata a Ollama.
        /// </summary>
        public bool IsOllamaFaction(Faction faction)
        {
            // isActiveAndEnabled turns false once Start disables the component for bad settings.
            return isActiveAndEnabled
                && _settings != null
                && faction == _ollamaFaction
                && faction != Faction.None;
        }

        /// <summary>
        /// Ripulisce la chat history e il contatore turn così la prossima
        /// runGame riparte come una partita nuova (vero reset memoria LLM):
        ///   - chat history → solo il system prompt (con la fazione del driver),
        ///   - _turnIndex → 0.
        /// </summary>
        public void ResetSession()
        {
            // Rebuilds the history around a fresh system prompt but does not stop or restart the
            // running loop.
            InitChatSession();
            _turnIndex = 0;
            Debug.Log("[OllamaMatchDriver] Sessione chat resettata.");
        }

        private void Start()
        {
            // Under the play-mode test guard the driver switches itself off so it does not play
            // during tests.
            if (PlayModeTestRunGuard.IsActive)
            {
                enabled = false;
                return;
            }

            if (_settings == null)
            {
                Debug.LogError("[OllamaMatchDriver] OllamaAiSettings non assegnato. Disabilito.");
                enabled = false;
                return;
            }

            // Faction.None or any value other than Red and Blue disables the driver.
            if (_ollamaFaction != Faction.Red && _ollamaFaction != Faction.Blue)
            {
                Debug.LogError("[OllamaMatchDriver] _ollamaFaction deve essere Red o Blue.");
                enabled = false;
                return;
            }

            _setup = FindFirstObjectByType<MatchSetupConfig>();
            _gameManager = FindFirstObjectByType<GameManager>();
            _gridGenerator = FindFirstObjectByType<GridGenerator>();
            // The AI config, needed only for fallback, comes from MatchSetupConfig when present,
            // otherwise from any config in the scene.
            _aiConfig = _setup != null ? _setup.ResolvedAiConfig : FindFirstObjectByType<PlayModeSimulationConfig>();

            // Only a warning: the driver keeps running even if the faction is set as human.
            if (_setup != null && !_setup.IsAi(_ollamaFaction))
            {
                Debug.LogWarning(
                    $"[OllamaMatchDriver] Fazione {_ollamaFaction} è umana in MatchSetupConfig. " +
                    $"Imposta quella fazione come AI affinché Ollama possa giocare.");
            }

            _waitForGridCoroutine = StartCoroutine(WaitForGridAndStart());
        }

        /// <summary>
        /// Unity calls Start only once, so after re-enabling the component these coroutines are not
        /// restarted by themselves.
        /// </summary>
        private void OnDisable()
        {
            _driverActive = false;
            if (_waitForGridCoroutine != null)
            {
                StopCoroutine(_waitForGridCoroutine);
                _waitForGridCoroutine = null;
            }

            if (_loopCoroutine != null)
            {
                StopCoroutine(_loopCoroutine);
                _loopCoroutine = null;
            }
        }

        /// <summary>
        /// Each wait gets up to about 15 seconds of unscaled time, first to find the GridGenerator
        /// and then for generation, so it still advances when timeScale is 0. A failure only logs
        /// and leaves the driver inactive, with no retry.
        /// </summary>
        private IEnumerator WaitForGridAndStart()
        {
            float t = 0f;
            while (_gridGenerator == null && t < 15f)
            {
                _gridGenerator = FindFirstObjectByType<GridGenerator>();
                t += Time.unscaledDeltaTime;
                yield return null;
            }

            if (_gridGenerator == null)
            {
                Debug.LogError("[OllamaMatchDriver] GridGenerator non trovato.");
                yield break;
            }

            t = 0f;
            while (!_gridGenerator.IsGridGenerated && t < 15f)
            {
                t += Time.unscaledDeltaTime;
                yield return null;
            }

            if (!_gridGenerator.IsGridGenerated)
            {
                Debug.LogError("[OllamaMatchDriver] Griglia non generata in tempo.");
                yield break;
            }

            _match = _gridGenerator.MatchLogic;
            if (_match == null)
            {
                Debug.LogError("[OllamaMatchDriver] MatchManager non disponibile.");
                yield break;
            }

            // The history must hold the system prompt before the first turn message is appended.
            InitChatSession();

            _driverActive = true;
            Debug.Log($"[OllamaMatchDriver] Avviato (chat session). Faction={_ollamaFaction}, " +
                      $"model={_settings.modelName}, endpoint={_settings.chatEndpointUrl}");
            _loopCoroutine = StartCoroutine(OllamaGameLoop());
        }

        // ═══════════════════════════════════════════════════════════════════
        //  CHAT SESSION MANAGEMENT
        // ═══════════════════════════════════════════════════════════════════

        /// <summary>Inizializza la chat history con il system prompt (regole gioco + formato).</summary>
        private void InitChatSession()
        {
            // Clearing first means the system prompt is always the only entry afterwards; the
            // faction name goes into the prompt.
            _chatHistory.Clear();
            string factionName = _ollamaFaction == Faction.Blue ? "Blue" : "Red";
            TextAsset prompt = _settings != null ? _settings.systemPromptAsset : null;
            string systemPrompt = OllamaSystemPromptBuilder.Build(factionName, prompt);
            _chatHistory.Add(OllamaChatMessage.System(systemPrompt));
        }

        /// <summary>
        /// Trimma la history mantenendo il system prompt (index 0) + ultimi N
        /// messaggi. Evita context overflow su partite lunghe.
        /// </summary>
        private void TrimChatHistory()
        {
            if (_settings == null)
                return;

            // At least two messages are kept after the system prompt. Example: maxHistoryMessages
            // 6 keeps 7 entries, so a 9-entry history loses indices 1 and 2 in turn. Removal is
            // one message at a time, so the oldest kept message can be an assistant reply.
            int maxMessages = Mathf.Max(2, _settings.maxHistoryMessages);
            // history = [system, user, assistant, user, assistant, ...]
            // Keep system + maxMessages messages after trimming.
            int keep = 1 + maxMessages;
            while (_chatHistory.Count > keep)
            {
                // Remove the oldest message after the system prompt.
                _chatHistory.RemoveAt(1);
            }
        }

        // ═══════════════════════════════════════════════════════════════════
        //  OLLAMA-DRIVEN GAME LOOP
        // ═══════════════════════════════════════════════════════════════════

        private IEnumerator OllamaGameLoop()
        {
            // Runs until the driver is deactivated, the match is gone or the game ends, or a turn
            // ends without a commit.
            while (_driverActive && _match != null && !_match.GameEnded)
            {
                // Nothing is sent while animations or input locks are active, so the board read
                // for the prompt is settled.
                yield return WaitUntilIdle();

                if (_match == null || _match.GameEnded)
                    break;

                Faction current = _match.CurrentTurnFaction;
                if (current != _ollamaFaction)
                {
                    // After the opponent's turn ends, the loop starts over so presentation is
                    // waited on again.
                    yield return WaitForTurnChange(current);
                    continue;
                }

                if (moveDelaySeconds > 0f)
                    yield return new WaitForSeconds(moveDelaySeconds);

                // Both checks are repeated because the game or turn may change during the delay.
                if (_match == null || _match.GameEnded)
                    break;

                if (_match.CurrentTurnFaction != _ollamaFaction)
                    continue;

                yield return PlayOllamaTurn();

                // If the turn still belongs to the driver, neither the model's move nor the
                // fallback committed, and the loop ends instead of asking again forever.
                if (!_match.GameEnded && _match.CurrentTurnFaction == _ollamaFaction)
                {
                    Debug.LogWarning(
                        $"[OllamaMatchDriver] Turno {_ollamaFaction} senza commit. Stop loop.");
                    break;
                }

                _turnIndex++;
            }
        }

        /// <summary>
        /// One model exchange per turn; every failure path ends in TryFallback, and the caller
        /// checks afterwards whether the turn changed.
        /// </summary>
        private IEnumerator PlayOllamaTurn()
        {
            Faction faction = _ollamaFaction;

            List<OllamaLegalAction> actions;
            // The builder returns the legal actions in the order the message lists them, so the
            // model's index maps directly onto this list.
            string turnMessage = OllamaTurnMessageBuilder.Build(_match, faction, _turnIndex, out actions);

            // With no legal actions the model is not contacted at all.
            if (actions == null || actions.Count == 0)
            {
                Debug.LogWarning("[OllamaMatchDriver] Nessuna mossa legale — provo fallback.");
                TryFallback(faction);
                yield break;
            }

            // If chat history is empty (first turn or driver was restarted), init session.
            if (_chatHistory.Count == 0)
                InitChatSession();

            // Append user message with the new board state and legal moves.
            _chatHistory.Add(OllamaChatMessage.User(turnMessage));

            // Trim history if too long.
            TrimChatHistory();

            Debug.Log($"[OllamaMatchDriver] Turno {_turnIndex} {faction}: " +
                      $"{actions.Count} mosse legali → Ollama chat ({_settings.modelName})…");

            // The callbacks write into these locals; yielding on the request coroutine waits until
            // it finishes, so they are set by the next line.
            string response = null;
            string error = null;

            yield return OllamaChatClient.SendChatRequest(
                _settings,
                _chatHistory,
                text => response = text,
                err => error = err);

            // Only an error drops the user message; the history then ends as it did before this
            // turn.
            if (!string.IsNullOrEmpty(error))
            {
                // Remove the user message we just added (model didn't get a valid exchange).
                RemoveLastIfRole("user");
                Debug.LogWarning($"[OllamaMatchDriver] Ollama errore: {error}");
                TryFallback(faction);
                yield break;
            }

            // Append assistant response to history for context on next turn.
            _chatHistory.Add(OllamaChatMessage.Assistant(response));

            // Trim again after adding the assistant response.
            TrimChatHistory();

            int index;
            // The parser takes the last integer in the reply that falls in 0..actions.Count-1, so
            // the index into actions below is always in range.
            if (!OllamaMoveParser.TryParseIndex(response, actions.Count, out index))
            {
                Debug.LogWarning($"[OllamaMatchDriver] Indice non valido dalla chat: '{Truncate(response)}'");
                TryFallback(faction);
                yield break;
            }

            OllamaLegalAction chosen = actions[index];
            Debug.Log($"[OllamaMatchDriver] Scelta indice {index}: {chosen.Label}");

            // A commit failure falls back even though the model's reply is already in the history.
            if (!TryCommitAction(chosen))
            {
                Debug.LogWarning("[OllamaMatchDriver] Commit fallito — provo fallback.");
                TryFallback(faction);
            }
        }

        /// <summary>
        /// Rimuove l'ultimo messaggio se ha il ruolo specificato.
        /// Usato in errore: l'user message è stato aggiunto ma il turno non è stato
        /// completato, quindi lo togliamo per non sporcare la history.
        /// </summary>
        private void RemoveLastIfRole(string role)
        {
            // Removes only when the last message has the given role, so an empty history or an
            // assistant message at the end is left untouched.
            if (_chatHistory.Count == 0)
                return;

            OllamaChatMessage last = _chatHistory[_chatHistory.Count - 1];
            if (last != null && last.role == role)
                _chatHistory.RemoveAt(_chatHistory.Count - 1);
        }

        /// <summary>
        /// Same flattening and cut as in the client; 80 characters by default for log lines.
        /// </summary>
        private static string Truncate(string text, int max = 80)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            text = text.Replace('\n', ' ').Trim();
            return text.Length <= max ? text : text.Substring(0, max) + "…";
        }

        /// <summary>
        /// Replays a move as two clicks, source then target, returning true only when the match
        /// reports the second click committed.
        /// </summary>
        private bool TryCommitAction(OllamaLegalAction action)
        {
            if (action == null || action.Source == null || action.Target == null)
                return false;

            // Clearing first makes the source click start a fresh selection instead of acting on
            // an earlier one.
            _match.ClearSelection();

            MatchCommitResult selectResult = _match.HandleSectorClick(action.Source, singleSelectionMode: true, isMeleeAttack: false);
            if (selectResult.IsRejected)
            {
                _match.ClearSelection();
                return false;
            }

            // The melee flag matters only for attacks; plain moves always click with it false.
            bool preferMelee = action.IsAttack && action.PreferMelee;
            MatchCommitResult cmd = _match.HandleSectorClick(
                action.Target,
                singleSelectionMode: true,
                isMeleeAttack: preferMelee);

            // A rejected attack is tried once more with the opposite melee flag after reselecting
            // the source. Example: PreferMelee true is tried as melee, then as non-melee.
            if (!cmd.IsCommitted && action.IsAttack)
            {
                _match.ClearSelection();
                selectResult = _match.HandleSectorClick(action.Source, singleSelectionMode: true, isMeleeAttack: false);
                if (!selectResult.IsRejected)
                    cmd = _match.HandleSectorClick(
                        action.Target,
                        singleSelectionMode: true,
                        isMeleeAttack: !preferMelee);
            }

            // Clearing on failure leaves no half-finished selection for the fallback or the next
            // turn.
            if (!cmd.IsCommitted)
            {
                _match.ClearSelection();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each early return leaves the turn uncommitted, which makes OllamaGameLoop stop.
        /// </summary>
        private void TryFallback(Faction faction)
        {
            if (_settings == null || !_settings.enableFallback)
            {
                Debug.LogWarning("[OllamaMatchDriver] Fallback disabilitato — turno non committato.");
                return;
            }

            if (_match == null || _match.GameEnded)
                return;

            if (_aiConfig == null)
            {
                Debug.LogWarning("[OllamaMatchDriver] Fallback: PlayModeSimulationConfig assente.");
                return;
            }

            Debug.Log("[OllamaMatchDriver] Fallback → HeadlessAiTurnSolver.");

            // The solver gets this faction's weights, the configured seed and the current turn
            // index, plus the board-eval ranking options.
            FactionSimulationWeights weights = _aiConfig.GetWeightsForFaction(faction);
            HeadlessAiTurnSolver.TryPlayTurn(
                _match,
                weights,
                _aiConfig.RandomSeed,
                _turnIndex,
                _aiConfig.EnableBoardEvalMoveRanking,
                _aiConfig.BoardEvalTopPlans);
        }

        // ═══════════════════════════════════════════════════════════════════
        //  PRESENTATION WAIT HELPERS
        // ═══════════════════════════════════════════════════════════════════

        private IEnumerator WaitUntilIdle()
        {
            // Waits with no upper limit; each time the timeout is reached it logs a warning and
            // restarts the count.
            float elapsed = 0f;
            while (IsPresentationBusy())
            {
                elapsed += Time.unscaledDeltaTime;
                if (elapsed >= animationWaitTimeoutSeconds)
                {
                    Debug.LogWarning(
                        $"[OllamaMatchDriver] Presentazione ancora in corso dopo " +
                        $"{animationWaitTimeoutSeconds:0}s: continuo ad aspettare.");
                    elapsed = 0f;
                }

                yield return null;
            }
        }

        /// <summary>
        /// Busy while the GameManager locks movement input or while the active Animations instance
        /// reports running animations.
        /// </summary>
        private bool IsPresentationBusy()
        {
            if (_gameManager != null && _gameManager.IsMovementInputLocked)
                return true;

            Animations animations = Animations.ActiveInstance;
            return animations != null && animations.IsAnyAnimationRunning;
        }

        /// <summary>
        /// Also ends when the match is gone or the game ends, so the loop cannot wait forever on a
        /// finished match.
        /// </summary>
        private IEnumerator WaitForTurnChange(Faction factionBefore)
        {
            while (_match != null && !_match.GameEnded && _match.CurrentTurnFaction == factionBefore)
                yield return null;
        }
    }
}
