/*
 * Runs the AI side of a match at runtime. Once the grid exists, it opens a log session and loops
 * turn by turn: it waits for animations to finish, has the headless solver play AI turns, and
 * waits for the human or an Ollama-controlled faction to change the turn. It also listens to
 * committed moves so the bot can react to the human's move on the UI panel. Per-faction flags keep
 * an intro or reaction visible until the AI's own move replaces it. Human-versus-human games only
 * get the log session, with no turns played. Disabling stops both coroutines, unsubscribes and
 * finalizes the log.
 */
using System;
using System.Collections;
using System.Text;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship.Logic.Lookahead;
using TelreVia.OllamaAI;
using TelreVia.Ship;
using TelreVia.UI;
using TelreVia.VFX;
using UnityEngine;

namespace TelreVia
{
	[DisallowMultipleComponent]
	public sealed class RuntimeMatchAiDriver : MonoBehaviour
	{
		/// <summary>
		/// Rich-text hex colors for the reaction, thinking and reply sections of the panel, applied
		/// through Colorize.
		/// </summary>
		private const string ReactionColor = "#E8C872";
		private const string ThinkingColor = "#A8B4C4";
		private const string ReplyColor = "#FFFFFF";

		/// <summary>
		/// When set, factions it reports as Ollama-driven are never solved here; the loop only
		/// waits for their turn to pass.
		/// </summary>
		[Header("Ollama (opzionale)")]
		[Tooltip("Se assegnato, i turni di quella fazione sono gestiti da OllamaMatchDriver.")]
		[SerializeField]
		private OllamaMatchDriver _ollamaDriver;

		/// <summary>
		/// Applied only when no player reaction is held for the moving faction; otherwise the loop
		/// waits a single frame.
		/// </summary>
		[Header("Timing IA")]
		[Tooltip("Pausa minima (secondi) prima che l'IA esegua la mossa, anche se la scena è già idle.")]
		[SerializeField]
		private float aiMoveDelaySeconds = 0.3f;

		/// <summary>
		/// Reaching this timeout only logs a warning and restarts the count, so WaitUntilIdle keeps
		/// waiting until presentation is idle.
		/// </summary>
		[Tooltip("Timeout (secondi) per aspettare che le animazioni finiscano prima di far muovere l'IA.")]
		[SerializeField]
		private float animationWaitTimeoutSeconds = 30f;

		/// <summary>
		/// Null setup is treated as human-versus-human, which leads to the logging-only path.
		/// </summary>
		private MatchSetupConfig _setup;

		private GameManager _gameManager;

		private GridGenerator _gridGenerator;

		private MatchManager _match;

		private PlayModeSimulationConfig _aiConfig;

		/// <summary>
		/// Per-faction solver memories, created only in AI mode and handed to TryPlayTurn for the
		/// faction that is moving.
		/// </summary>
		private MoveOscillationMemory _oscMemoryRed;

		private MoveOscillationMemory _oscMemoryBlue;

		private RepeatShipMoveTracker _repeatShipRed;

		private RepeatShipMoveTracker _repeatShipBlue;

		/// <summary>
		/// Final coordinates of each faction's last moved ship, set after a committed AI move and
		/// fed back to the solver on that faction's next turn.
		/// </summary>
		private Vector2Int? _lastMovedShipRed;

		private Vector2Int? _lastMovedShipBlue;

		/// <summary>
		/// True only after WaitForGridAndStart reaches AI mode; cleared on disable, which ends the
		/// loop and mutes HandlePlayerCommitted.
		/// </summary>
		private bool _driverActive;

		private bool _loggingOnly;

		/// <summary>
		/// Intro and reaction flags per faction; ShowAiThinkingOnPanel checks them so it does not
		/// overwrite a visible intro or reaction.
		/// </summary>
		private bool _introUpRed;

		private bool _introUpBlue;

		private bool _playerCommentRed;

		private bool _playerCommentBlue;

		/// <summary>
		/// Reaction text kept until ShowAiMoveOnPanel prefixes it to the move report and clears it.
		/// </summary>
		private string _reactionBodyRed = string.Empty;

		private string _reactionBodyBlue = string.Empty;

		/// <summary>
		/// Set while the solver commits, so HandlePlayerCommitted ignores the AI's own commit.
		/// </summary>
		private bool _aiCommitInProgress;

		/// <summary>
		/// Captured when a human turn begins and passed to the reaction narration after the human
		/// commits.
		/// </summary>
		private bool _humanWasInCheck;

		/// <summary>
		/// Guards against subscribing twice to the static OnMatchCommitted event or unsubscribing
		/// when not subscribed.
		/// </summary>
		private bool _reactionSubscribed;

		private Coroutine _waitForGridCoroutine;

		private Coroutine _aiCoroutine;

		/// <summary>
		/// Nulled after finalizing, so FinalizeLogsIfOwner acts at most once.
		/// </summary>
		private MatchRuntimeLogSession _logSession;

		private UIGameManager _ui;

		/// <summary>
		/// Disables itself under the play-mode test guard, then resolves scene objects; the AI
		/// config comes from the setup when one exists, otherwise from the scene.
		/// </summary>
		private void Start()
		{
			if (PlayModeTestRunGuard.IsActive)
			{
				enabled = false;
				return;
			}

			_setup = FindFirstObjectByType<MatchSetupConfig>();
			_gameManager = FindFirstObjectByType<GameManager>();
			_gridGenerator = FindFirstObjectByType<GridGenerator>();
			_ui = FindFirstObjectByType<UIGameManager>();
			_aiConfig = _setup != null ? _setup.ResolvedAiConfig : FindFirstObjectByType<PlayModeSimulationConfig>();

			// With no setup or two humans, the driver either switches off (no log flags) or keeps
			// running only to open the log session.
			if (_setup == null || (_setup.RedIsHuman && _setup.BlueIsHuman))
			{
				if (_aiConfig == null || (!_aiConfig.SaveActionsToTemp && !_aiConfig.SavePgnArchive))
				{
					Debug.Log("[RuntimeMatchAiDriver] HvH senza log (config assente o flag off).");
					enabled = false;
					return;
				}

				_loggingOnly = true;
				_waitForGridCoroutine = StartCoroutine(WaitForGridAndStart());
				return;
			}

			if (_aiConfig == null)
			{
				Debug.LogError("[RuntimeMatchAiDriver] PlayModeSimulationConfig non trovato in scena. Aggiungilo alla Game Grid Scene.");
				enabled = false;
				return;
			}

			// Oscillation and repeat trackers exist only in AI mode, so PlayAiTurn is never
			// reached without them.
			_oscMemoryRed = new MoveOscillationMemory();
			_oscMemoryBlue = new MoveOscillationMemory();
			_repeatShipRed = new RepeatShipMoveTracker();
			_repeatShipBlue = new RepeatShipMoveTracker();
			_waitForGridCoroutine = StartCoroutine(WaitForGridAndStart());
		}

		private void OnDisable()
		{
			_driverActive = false;
			if (_waitForGridCoroutine != null)
			{
				StopCoroutine(_waitForGridCoroutine);
				_waitForGridCoroutine = null;
			}

			if (_aiCoroutine != null)
			{
				StopCoroutine(_aiCoroutine);
				_aiCoroutine = null;
			}

			UnsubscribePlayerReaction();
			// The log is marked aborted only when a match exists and has not ended.
			FinalizeLogsIfOwner(_match != null && !_match.GameEnded);
		}

		/// <summary>
		/// Waits up to 15 unscaled seconds for a GridGenerator, then up to 15 more for the grid,
		/// before taking its MatchManager.
		/// </summary>
		private IEnumerator WaitForGridAndStart()
		{
			float timer = 0f;
			while (_gridGenerator == null && timer < 15f)
			{
				_gridGenerator = FindFirstObjectByType<GridGenerator>();
				timer += Time.unscaledDeltaTime;
				yield return null;
			}

			if (_gridGenerator == null)
			{
				Debug.LogError("[RuntimeMatchAiDriver] GridGenerator non trovato.");
				yield break;
			}

			timer = 0f;
			while (!_gridGenerator.IsGridGenerated && timer < 15f)
			{
				timer += Time.unscaledDeltaTime;
				yield return null;
			}

			if (!_gridGenerator.IsGridGenerated)
			{
				Debug.LogError("[RuntimeMatchAiDriver] Griglia non generata in tempo.");
				yield break;
			}

			_match = _gridGenerator.MatchLogic;
			if (_match == null)
			{
				Debug.LogError("[RuntimeMatchAiDriver] MatchManager non disponibile.");
				yield break;
			}

			// A null setup makes both roles "Human", matching the logging-only path.
			string redRole = _setup == null || _setup.RedIsHuman ? "Human" : "AI";
			string blueRole = _setup == null || _setup.BlueIsHuman ? "Human" : "AI";
			string sessionMode = _loggingOnly ? "Human" : "Runtime";
			_logSession = MatchRuntimeLogSession.EnsureStarted(_match, _aiConfig, sessionMode, redRole, blueRole, _aiConfig.RandomSeed);
			if (_loggingOnly)
			{
				Debug.Log("[RuntimeMatchAiDriver] HvH: solo log (nessun turno IA).");
				yield break;
			}

			_driverActive = true;
			Debug.Log($"[RuntimeMatchAiDriver] Avviato. Red={redRole}, Blue={blueRole}");
			SubscribePlayerReaction();
			// Subscribing before the loop starts means a human move made while the loop waits can
			// already produce a reaction.
			ShowOpeningChallenge();
			_aiCoroutine = StartCoroutine(AiGameLoop());
		}

		/// <summary>
		/// Loops while the driver is active and the match is running; each iteration waits for idle
		/// presentation before reading whose turn it is.
		/// </summary>
		private IEnumerator AiGameLoop()
		{
			while (_driverActive && _match != null && !_match.GameEnded)
			{
				yield return WaitUntilIdle();

				if (_match == null || _match.GameEnded)
				{
					break;
				}

				Faction current = _match.CurrentTurnFaction;
				if (_setup.IsAi(current))
				{
					// An Ollama faction's turn is committed elsewhere, so the loop just waits for
					// the turn to change and starts the next iteration.
					if (_ollamaDriver != null && _ollamaDriver.IsOllamaFaction(current))
					{
						yield return WaitForHumanTurnChange(current);
						if (!_match.GameEnded && _match.CurrentTurnFaction == current)
						{
							Debug.LogWarning(
								$"[RuntimeMatchAiDriver] Turno Ollama {current} senza commit. " +
								"Stop loop IA; log restano in flush live fino a stop Play.");
							yield break;
						}
						continue;
					}

					// A held reaction gets the thinking text appended under it and skips the move
					// delay, yielding only one frame.
					bool playerCommentHeld = PlayerCommentHeld(current);
					if (playerCommentHeld)
					{
						ShowThinkingUnderReaction(current);
					}
					else
					{
						ShowAiThinkingOnPanel(current);
					}

					if (!playerCommentHeld && aiMoveDelaySeconds > 0f)
					{
						yield return new WaitForSeconds(aiMoveDelaySeconds);
					}
					else
					{
						yield return null;
					}

					if (_match.GameEnded)
					{
						break;
					}

					// PlayAiTurn runs synchronously. If the turn still belongs to the same faction
					// afterwards, the loop stops instead of calling the solver on the same
					// position every frame.
					PlayAiTurn(current);
					if (!_match.GameEnded && _match.CurrentTurnFaction == current)
					{
						Debug.LogWarning(
							$"[RuntimeMatchAiDriver] Turno IA {current} senza commit. " +
							"Stop loop IA; log restano in flush live fino a stop Play.");
						yield break;
					}
				}
				else
				{
					// A human turn is marked pending in the log, and the check state is recorded
					// for the later reaction text.
					_logSession?.BeginPendingHuman(current);
					_humanWasInCheck = _match.IsMotherCheckActive;
					yield return WaitForHumanTurnChange(current);
					_logSession?.EndPendingHuman();
				}
			}

			// Logs are finalized here only when the game ended; otherwise they stay open until the
			// component is disabled.
			if (_match != null && _match.GameEnded)
			{
				FinalizeLogsIfOwner(false);
			}
			else if (_logSession != null)
			{
				Debug.Log("[RuntimeMatchAiDriver] Loop IA terminato senza esito — log restano aperti fino a stop Play.");
			}
		}

		/// <summary>
		/// Solves and commits one AI turn using that faction's weights, memories and last moved
		/// ship, then reports the outcome on the panel.
		/// </summary>
		private void PlayAiTurn(Faction faction)
		{
			if (_match == null || _match.GameEnded)
			{
				return;
			}

			if (_ollamaDriver != null && _ollamaDriver.IsOllamaFaction(faction))
			{
				return;
			}

			FactionSimulationWeights weights = _aiConfig.GetWeightsForFaction(faction);
			MoveOscillationMemory oscMemory = faction == Faction.Red ? _oscMemoryRed : _oscMemoryBlue;
			RepeatShipMoveTracker repeatShip = faction == Faction.Red ? _repeatShipRed : _repeatShipBlue;
			Vector2Int? lastMovedShip = faction == Faction.Red ? _lastMovedShipRed : _lastMovedShipBlue;

			// The turn index comes from the log session (0 without one) and is passed with the
			// configured seed to the solver.
			int turnIndex = _logSession?.TurnIndex ?? 0;
			_logSession?.BeginAiCommit();
			// The finally block clears the commit flag and closes the log commit even if the
			// solver throws.
			_aiCommitInProgress = true;
			HeadlessAiTurnSolver.TurnResult result = default;
			try
			{
				result = HeadlessAiTurnSolver.TryPlayTurn(
					_match,
					weights,
					_aiConfig.RandomSeed,
					turnIndex,
					_aiConfig.EnableBoardEvalMoveRanking,
					_aiConfig.BoardEvalTopPlans,
					null,
					false,
					false,
					1,
					_logSession?.ActionLogSession,
					oscMemory,
					lastMovedShip,
					repeatShip,
					null,
					null,
					null,
					null);
			}
			finally
			{
				_aiCommitInProgress = false;
				_logSession?.EndAiCommit(result.ActionTaken);
			}

			// The last moved ship is updated only when an action was taken and coordinates were
			// returned; otherwise the previous value is kept.
			if (result.ActionTaken && result.MovedShipFinalCoords.HasValue)
			{
				if (faction == Faction.Red)
				{
					_lastMovedShipRed = result.MovedShipFinalCoords;
				}
				else
				{
					_lastMovedShipBlue = result.MovedShipFinalCoords;
				}
			}

			ShowAiMoveOnPanel(faction, result);
		}

		/// <summary>
		/// Shows the intro for each AI faction that is not Ollama-driven, so an AI-versus-AI game
		/// gets two intros.
		/// </summary>
		private void ShowOpeningChallenge()
		{
			if (_setup == null)
			{
				return;
			}

			if (_setup.IsAi(Faction.Red) && !IsOllamaFaction(Faction.Red))
			{
				ShowIntroOnPanel(Faction.Red);
			}

			if (_setup.IsAi(Faction.Blue) && !IsOllamaFaction(Faction.Blue))
			{
				ShowIntroOnPanel(Faction.Blue);
			}
		}

		private bool IsOllamaFaction(Faction faction)
		{
			return _ollamaDriver != null && _ollamaDriver.IsOllamaFaction(faction);
		}

		private void SubscribePlayerReaction()
		{
			if (_reactionSubscribed)
			{
				return;
			}

			MatchManager.OnMatchCommitted += HandlePlayerCommitted;
			_reactionSubscribed = true;
		}

		private void UnsubscribePlayerReaction()
		{
			if (!_reactionSubscribed)
			{
				return;
			}

			MatchManager.OnMatchCommitted -= HandlePlayerCommitted;
			_reactionSubscribed = false;
		}

		/// <summary>
		/// Turns a human commit into a reaction from the opposing bot. For example, when Red is
		/// human and Blue is AI, Red's commit gives actor Red, botFaction Blue, and the reaction
		/// appears on Blue's panel. On a mother checkmate, only an AI winner reacts.
		/// </summary>
		private void HandlePlayerCommitted(MatchCommitContext context)
		{
			if (!_driverActive || _loggingOnly || _aiCommitInProgress || _match == null || _setup == null)
			{
				return;
			}

			if (!context.Result.IsCommitted)
			{
				return;
			}

			if (context.Result.IsMotherCheckmate)
			{
				Faction winner = context.PgnActorFaction;
				if (winner != Faction.None && _setup.IsAi(winner))
				{
					ShowPlayerReaction(winner, context);
				}

				return;
			}

			Faction actor = context.PgnActorFaction;
			if (actor == Faction.None || _setup.IsAi(actor))
			{
				return;
			}

			Faction botFaction = actor == Faction.Red ? Faction.Blue : Faction.Red;
			if (!_setup.IsAi(botFaction))
			{
				return;
			}

			ShowPlayerReaction(botFaction, context);
		}

		/// <summary>
		/// Replaces the intro with the reaction and marks it held, so the AI loop shows thinking
		/// under it instead of replacing it.
		/// </summary>
		private void ShowPlayerReaction(Faction bot, MatchCommitContext context)
		{
			if (_ui == null)
			{
				_ui = FindFirstObjectByType<UIGameManager>();
			}

			if (_ui == null)
			{
				return;
			}

			if (bot == Faction.Red)
			{
				_introUpRed = false;
				_playerCommentRed = true;
			}
			else
			{
				_introUpBlue = false;
				_playerCommentBlue = true;
			}

			// True only when the bot is now to move and mother check is active, meaning the
			// human's move put the bot in check.
			bool givesCheck = _match != null && !_match.GameEnded &&
				_match.CurrentTurnFaction == bot &&
				_match.IsMotherCheckActive;
			string reaction = AiPlayerReactionNarration.Narrate(context, _humanWasInCheck, givesCheck);
			if (bot == Faction.Red)
			{
				_reactionBodyRed = reaction;
			}
			else
			{
				_reactionBodyBlue = reaction;
			}

			_ui.ShowAiSelectionDebug(bot, L("ai_panel_summary_reply"), Colorize(reaction, ReactionColor));
		}

		private void ShowIntroOnPanel(Faction faction)
		{
			if (_ui == null)
			{
				_ui = FindFirstObjectByType<UIGameManager>();
			}

			if (_ui == null || _match == null || _match.GameEnded)
			{
				return;
			}

			_ui.ShowAiSelectionDebug(faction, L("ai_panel_summary_intro"), L("ai_panel_intro_body"));
			if (faction == Faction.Red)
			{
				_introUpRed = true;
			}
			else
			{
				_introUpBlue = true;
			}
		}

		private bool IntroStillUp(Faction faction) => faction == Faction.Red ? _introUpRed : _introUpBlue;

		private bool PlayerCommentHeld(Faction faction) => faction == Faction.Red ? _playerCommentRed : _playerCommentBlue;

		private string ReactionBody(Faction faction) => faction == Faction.Red ? _reactionBodyRed : _reactionBodyBlue;

		private void ClearReaction(Faction faction)
		{
			if (faction == Faction.Red)
			{
				_reactionBodyRed = string.Empty;
			}
			else
			{
				_reactionBodyBlue = string.Empty;
			}
		}

		/// <summary>
		/// Builds the reaction, a blank line, then the thinking text; with no stored reaction only
		/// the thinking text is shown.
		/// </summary>
		private void ShowThinkingUnderReaction(Faction faction)
		{
			if (_ui == null)
			{
				_ui = FindFirstObjectByType<UIGameManager>();
			}

			if (_ui == null || _match == null || _match.GameEnded)
			{
				return;
			}

			string reaction = ReactionBody(faction);
			string content = string.IsNullOrEmpty(reaction)
				? Colorize(L("ai_panel_thinking_body"), ThinkingColor)
				: Colorize(reaction, ReactionColor) + "\n\n" + Colorize(L("ai_panel_thinking_body"), ThinkingColor);
			_ui.ShowAiSelectionDebug(faction, L("ai_panel_summary_reply"), content);
		}

		private void ShowAiThinkingOnPanel(Faction faction)
		{
			// L'intro e le reaction devono restare visibili finché non arriva la mossa IA: niente "sta pensando" sopra.
			if (IntroStillUp(faction) || PlayerCommentHeld(faction))
			{
				return;
			}

			// The UI manager is looked up lazily in case it was not present at Start.
			if (_ui == null)
			{
				_ui = FindFirstObjectByType<UIGameManager>();
			}

			if (_ui == null || _match == null || _match.GameEnded)
			{
				return;
			}

			_ui.ShowAiSelectionDebug(faction, L("ai_panel_summary_thinking"), L("ai_panel_thinking_body"));
		}

		/// <summary>
		/// Reports the AI's move. Clearing both flags lets the next thinking message appear. Any
		/// pending reaction is shown once as a prefix and then discarded.
		/// </summary>
		private void ShowAiMoveOnPanel(Faction faction, HeadlessAiTurnSolver.TurnResult result)
		{
			if (_ui == null || _match == null)
			{
				return;
			}

			if (faction == Faction.Red)
			{
				_introUpRed = false;
				_playerCommentRed = false;
			}
			else
			{
				_introUpBlue = false;
				_playerCommentBlue = false;
			}

			var body = new StringBuilder(256);
			string summary;
			// The summary names verb, ship and squares when a move delta exists, falls back to a
			// generic "done" when an action had no delta, and says "none" when nothing was played.
			if (result.ActionTaken && result.CommittedMoveDelta.HasValue)
			{
				MateLineMoveDelta delta = result.CommittedMoveDelta.Value;
				string shipLabel = SimulationActionLogFormatter.ShipTypeLabel(delta.MoverType);
				string origin = delta.HasFrom ? DescribeCoord(delta.From) : "?";
				string destination = delta.HasTo ? DescribeCoord(delta.To) : "?";
				string verb = delta.CapturedOrCombat ? L("ai_panel_attack") : L("ai_panel_move");
				summary = L("ai_panel_command_summary", verb, shipLabel, origin, destination);
				if (delta.MoverTypeAfter != delta.MoverType)
				{
					body.Append(L(
						"ai_panel_promotion",
						SimulationActionLogFormatter.ShipTypeLabel(delta.MoverTypeAfter))).Append('\n');
				}

				if (delta.InvolvesFormation)
				{
					body.Append(L("ai_panel_formation")).Append('\n');
				}
			}
			else if (result.ActionTaken)
			{
				summary = L("ai_panel_summary_done");
			}
			else
			{
				summary = L("ai_panel_summary_none");
			}

			// The destination is passed to the narration only when the committed delta has a
			// target square.
			string destinationForColor = result.ActionTaken && result.CommittedMoveDelta.HasValue &&
				result.CommittedMoveDelta.Value.HasTo
				? DescribeCoord(result.CommittedMoveDelta.Value.To)
				: null;

			body.Append('\n').Append(
				AiPlayerFacingNarration.Narrate(
						result.Detail,
						result.ActionLogLine,
						result.CommittedMoveDelta,
						destinationForColor))
				.Append('\n');
			if (_match.IsMotherCheckActive)
			{
				body.Append("\n<b>").Append(L("ai_panel_check")).Append("</b>\n");
			}

			// "Your turn" is added only if the opponent is human and the game continues.
			Faction human = faction == Faction.Red ? Faction.Blue : Faction.Red;
			if (!_match.GameEnded && _setup != null && !_setup.IsAi(human))
			{
				body.Append('\n').Append(L("ai_panel_your_turn"));
			}

			string replyColored = Colorize(body.ToString().Trim(), ReplyColor);
			string reactionPrefix = ReactionBody(faction);
			string content = string.IsNullOrEmpty(reactionPrefix)
				? replyColored
				: Colorize(reactionPrefix, ReactionColor) + "\n\n" + replyColored;
			ClearReaction(faction);
			_ui.ShowAiSelectionDebug(faction, summary, content);
		}

		/// <summary>
		/// Empty or null text returns an empty string, so no bare color tags reach the panel.
		/// </summary>
		private static string Colorize(string text, string hex)
		{
			if (string.IsNullOrEmpty(text))
			{
				return string.Empty;
			}

			return "<color=" + hex + ">" + text + "</color>";
		}

		private static string L(string key, params object[] args) => GameGridLocalizationManager.Text(key, args);

		/// <summary>
		/// Prefers the sector's chess-style coordinate; otherwise formats the axial pair, so (3,-2)
		/// becomes "(3,-2)".
		/// </summary>
		private string DescribeCoord(Vector2Int axial)
		{
			if (_match?.GridMap != null && _match.GridMap.TryGetValue(axial, out var sector) &&
				sector != null && !string.IsNullOrEmpty(sector.CoordinateScacchistica))
			{
				return sector.CoordinateScacchistica;
			}

			return $"({axial.x},{axial.y})";
		}

		/// <summary>
		/// Polls every frame while input is locked or animations run. Timeouts only log and reset,
		/// so this can wait indefinitely.
		/// </summary>
		private IEnumerator WaitUntilIdle()
		{
			float elapsed = 0f;
			while (IsPresentationBusy())
			{
				elapsed += Time.unscaledDeltaTime;
				if (elapsed >= animationWaitTimeoutSeconds)
				{
					// Timeout di sicurezza: non avanziamo il turno mentre una sequenza è ancora in volo.
					// Logghiamo come warning e ricominciamo il timer per evitare IA fantasma su animazioni full screen.
					Debug.LogWarning($"[RuntimeMatchAiDriver] Presentazione ancora in corso dopo {animationWaitTimeoutSeconds:0}s: continuo ad aspettare (animazioni devono terminare).");
					elapsed = 0f;
				}

				yield return null;
			}
		}

		private bool IsPresentationBusy()
		{
			if (_gameManager != null && _gameManager.IsMovementInputLocked)
			{
				return true;
			}

			Animations animations = Animations.ActiveInstance;
			return animations != null && animations.IsAnyAnimationRunning;
		}

		/// <summary>
		/// Polls each frame until the match ends or the side to move differs from factionBefore.
		/// </summary>
		private IEnumerator WaitForHumanTurnChange(Faction factionBefore)
		{
			while (_match != null && !_match.GameEnded && _match.CurrentTurnFaction == factionBefore)
			{
				yield return null;
			}
		}

		private void FinalizeLogsIfOwner(bool aborted)
		{
			if (_logSession == null)
			{
				return;
			}

			_logSession.FinalizeAndDispose(aborted);
			_logSession = null;
		}
	}
}
