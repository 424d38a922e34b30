/*
 * Keeps one static active logging session for a Play-mode match. Depending on
 * PlayModeSimulationConfig, the session writes a temp action log, a live .spgn archive, or both.
 * EnsureStarted creates the session once and stores it in _active. Begin opens the temp log with
 * an Emit callback that sends each line to the Unity console and the file, attaches a
 * MatchPgnRecorder for the archive, and subscribes to commits only when a temp log exists. AI code
 * wraps its commits in BeginAiCommit and EndAiCommit so the commit handler skips them; human
 * commits are formatted here and numbered by TurnIndex. FinalizeAndDispose writes a closing line,
 * finalizes the archive, releases everything and clears _active.
 */
using System;
using TelreVia.Grid;
using TelreVia.Ship;
using TelreVia.Ship.Logic;
using TelreVia.Ship.Logic.Policy;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// Temp action log (+ optional <c>.spgn</c>) for any Play-mode match — AI, human, no scene rig required.
    /// </summary>
    public sealed class MatchRuntimeLogSession : IDisposable
    {
        /// <summary>
        /// The single running session; cleared by ResetStatic and by FinalizeAndDispose.
        /// </summary>
        private static MatchRuntimeLogSession _active;
        private readonly MatchManager _match;
        private SimulationTempActionLog _tempActionLog;
        private MatchPgnRecorder _pgnRecorder;
        private bool _loggingAiCommit;
        private bool _subscribedCommit;
        private bool _finalized;
        private Faction? _pendingHumanFaction;

        /// <summary>
        /// Runs when Play mode starts, before the scene loads, so an _active left over from an
        /// earlier run is dropped.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatic()
        {
            _active = null;
        }

        public static MatchRuntimeLogSession Active => _active;

        public HeadlessActionLogSession ActionLogSession { get; private set; }

        /// <summary>
        /// Number shown in "Turno N" lines; human commits advance it here, and EndAiCommit advances
        /// it when the AI acted.
        /// </summary>
        public int TurnIndex { get; private set; }

        private MatchRuntimeLogSession(MatchManager match)
        {
            _match = match;
        }

        /// <summary>Start once per match (AI controller or <see cref="MatchPgnArchiveHost"/>).</summary>
        public static MatchRuntimeLogSession EnsureStarted(
            MatchManager match,
            PlayModeSimulationConfig config,
            string eventLabel = "Runtime",
            string redPlayer = "AI",
            string bluePlayer = "AI",
            int? seedOverride = null)
        {
            // Later callers get the existing session, so the arguments of every call after the
            // first are ignored.
            if (_active != null)
            {
                return _active;
            }

            if (match == null || config == null)
            {
                return null;
            }

            // Returns null when neither output is enabled, so callers must handle a null session.
            if (!config.SaveActionsToTemp && !config.SavePgnArchive)
            {
                return null;
            }

            MatchRuntimeLogSession session = new MatchRuntimeLogSession(match);
            // seedOverride, when given, takes the place of config.RandomSeed in both the temp log
            // and the archive metadata.
            session.Begin(config, eventLabel, redPlayer, bluePlayer, seedOverride ?? config.RandomSeed);
            _active = session;
            return session;
        }

        private void Begin(
            PlayModeSimulationConfig config,
            string eventLabel,
            string redPlayer,
            string bluePlayer,
            int seed)
        {
            if (config.SaveActionsToTemp)
            {
                _tempActionLog = SimulationTempActionLog.CreatePlayMode(
                    seed,
                    config.LogBoardEvalEachTurn,
                    TelreViaPgnFormatter.BuildBoardMap(_match.GridMap));

                SimulationTempActionLog tempLog = _tempActionLog;
                ActionLogSession = new HeadlessActionLogSession
                {
                    LogBoardEvalEachTurn = config.LogBoardEvalEachTurn,
                    RedWeights = config.GetWeightsForFaction(Faction.Red),
                    BlueWeights = config.GetWeightsForFaction(Faction.Blue),
                    Emit = line =>
                    {
                        // Null or empty lines are dropped before reaching the console or the file.
                        if (string.IsNullOrEmpty(line))
                        {
                            return;
                        }

                        Debug.Log(line);
                        tempLog?.WriteLine(line);
                    }
                };

                Debug.Log("[MatchRuntimeLog] Log azioni → " + _tempActionLog.ActionLogPath);
            }

            if (config.SavePgnArchive)
            {
                // Each session gets its own timestamped batch folder. A blank label becomes
                // "Runtime" for the folder name, while the metadata keeps eventLabel as passed.
                string batchDir = TelreViaArchivePaths.CreateBatchDirectory(
                    string.IsNullOrWhiteSpace(eventLabel) ? "Runtime" : eventLabel);
                _pgnRecorder = MatchPgnRecorder.Attach(
                    _match,
                    batchDir,
                    new TelreViaPgnGameMeta
                    {
                        Event = eventLabel,
                        Site = "PlayMode",
                        Red = redPlayer,
                        Blue = bluePlayer,
                        Seed = seed.ToString(),
                        GameIndex = "0",
                        LocalDate = DateTime.Now,
                        Utc = DateTime.UtcNow
                    },
                    gameIndex1Based: 1);
                Debug.Log("[MatchRuntimeLog] Archivio PGN (flush live) → " + _pgnRecorder.ArchivePath);
            }

            // Human-commit logging writes through the temp log's Emit, so without a temp log there
            // is no subscription; the PGN recorder listens for commits on its own.
            if (_tempActionLog != null)
            {
                MatchManager.OnMatchCommitted += HandleMatchCommitted;
                _subscribedCommit = true;
            }
        }

        /// <summary>AI already emitted <c>Turno N:</c>.</summary>
        public void BeginAiCommit()
        {
            // While this flag is set, HandleMatchCommitted skips events, because the AI writes its
            // own turn line.
            _loggingAiCommit = true;
        }

        public void EndAiCommit(bool actionTaken)
        {
            _loggingAiCommit = false;
            // TurnIndex advances only when the AI actually took an action.
            if (actionTaken)
            {
                TurnIndex++;
            }
        }

        public void BeginPendingHuman(Faction faction)
        {
            // A faction set here takes precedence over the actor faction on the commit context and
            // over inference.
            _pendingHumanFaction = faction;
        }

        public void EndPendingHuman()
        {
            _pendingHumanFaction = null;
        }

        private void HandleMatchCommitted(MatchCommitContext context)
        {
            if (_loggingAiCommit || _finalized)
            {
                return;
            }

            if (ActionLogSession?.Emit == null)
            {
                return;
            }

            MatchCommitResult result = context.Result;
            // Only committed results are logged.
            if (!result.IsCommitted)
            {
                return;
            }

            // The mover is chosen in this order: the pending human faction, then the context's PGN
            // actor faction if it is not None, then InferMoverFaction.
            Faction mover = _pendingHumanFaction
                ?? (context.PgnActorFaction != Faction.None
                    ? context.PgnActorFaction
                    : InferMoverFaction(context));
            string body = FormatManualActionBody(context);
            // A Mother checkmate is labelled "matto" and counts as an attack; every other commit
            // is labelled "manuale".
            SimulationActionDecisionContext decisionContext = new SimulationActionDecisionContext
            {
                HardRuleLabel = result.IsMotherCheckmate ? "matto" : "manuale",
                ExecutedAttack = result.IsAttack || result.IsMotherCheckmate
            };
            // The board is evaluated after the commit has been applied; without a match, the phase
            // defaults to Middlegame.
            ActionLogSession.ApplyPostCommitBoardEval(
                ref decisionContext,
                _match?.GridMap,
                _match != null ? _match.CurrentGamePhase : AiGamePhase.Middlegame);

            // For example, with TurnIndex 3, mover Red and a plain move, the line is "Turno 3: Red
            // [ship] movimento 1,2→1,3" followed by the evaluation suffix.
            ActionLogSession.Emit(string.Format("Turno {0}: {1} {2}{3}", TurnIndex, mover, body, decisionContext.FormatSuffix()));
            TurnIndex++;
        }

        /// <summary>
        /// Actor faction for human logging. When context lacks it, infer from who just played: after VOID unpaired, roles swap.
        /// </summary>
        private Faction InferMoverFaction(MatchCommitContext context)
        {
            // The source tile's own ship faction is used first when it has one.
            if (context.Source != null && context.Source.ShipFaction != Faction.None)
            {
                return context.Source.ShipFaction;
            }

            if (_match == null)
            {
                return Faction.None;
            }

            // Once the game has ended, the current turn faction is returned as it is, without
            // swapping.
            if (_match.GameEnded)
            {
                return _match.CurrentTurnFaction;
            }

            // Otherwise the side opposite the current turn is returned: Blue to move gives Red,
            // Red to move gives Blue, and any other value gives None.
            Faction side = _match.CurrentTurnFaction;
            if (side == Faction.Red)
            {
                return Faction.Blue;
            }

            if (side == Faction.Blue)
            {
                return Faction.Red;
            }

            return Faction.None;
        }

        private static string FormatManualActionBody(MatchCommitContext context)
        {
            MatchCommitResult result = context.Result;
            string shipName = SimulationActionLogFormatter.ShipTypeLabel(context.PgnActorType);
            string from = FormatCoord(context.PgnFrom);
            string to = FormatCoord(context.PgnTo);
            // Formation is decided from the transfer kinds, by the same test the PGN adapter uses.
            bool formation = TelreViaPgnCommitAdapter.IsFormationCommit(result);

            if (result.IsMotherCheckmate)
            {
                return "[" + shipName + "] matto " + from + "→" + to;
            }

            // Remote takes precedence: a remote formation attack is logged as "attacco remoto",
            // and only non-remote formation attacks get "attacco formazione".
            if (result.IsAttack)
            {
                string kind = formation && !context.IsRemoteAttack
                    ? "attacco formazione"
                    : context.IsRemoteAttack
                        ? "attacco remoto"
                        : "attacco";
                return "[" + shipName + "] " + kind + " " + from + "→" + to;
            }

            string move = formation ? "movimento formazione" : "movimento";
            return "[" + shipName + "] " + move + " " + from + "→" + to;
        }

        private static string FormatCoord(Vector2Int c)
        {
            // Produces "x,y"; for example, (4,-2) becomes "4,-2".
            return string.Format("{0},{1}", c.x, c.y);
        }

        public void FinalizeAndDispose(bool aborted)
        {
            // Repeated calls, including the call from Dispose, return here after the first.
            if (_finalized)
            {
                return;
            }

            _finalized = true;

            // Unsubscribes first, so no commit is logged while the session is being torn down.
            if (_subscribedCommit)
            {
                MatchManager.OnMatchCommitted -= HandleMatchCommitted;
                _subscribedCommit = false;
            }

            if (_match != null && _tempActionLog != null)
            {
                // An ended match uses FormatMatchOutcome with the final TurnIndex; otherwise the
                // aborted flag chooses between the partial-log and end-of-session messages.
                string outcome = _match.GameEnded
                    ? _match.FormatMatchOutcome(TurnIndex)
                    : aborted
                        ? "Partita interrotta — log parziale salvato in ~/temp."
                        : "Fine sessione log.";
                _tempActionLog.WriteLine(string.Format("# end turn={0}: {1}", TurnIndex, outcome));
                Debug.Log("[MatchRuntimeLog] Fine log azioni → " + _tempActionLog.ActionLogPath);
            }

            if (_pgnRecorder != null)
            {
                if (_match != null)
                {
                    // The archive is marked aborted only when aborted was requested and the match
                    // has not actually ended.
                    _pgnRecorder.FinalizeFromMatch(_match, aborted && !_match.GameEnded);
                }

                _pgnRecorder.Dispose();
                _pgnRecorder = null;
            }

            _tempActionLog?.Dispose();
            _tempActionLog = null;
            // Clearing ActionLogSession makes any late commit return at the Emit null check.
            ActionLogSession = null;

            // The static slot is cleared only if it still points at this session.
            if (_active == this)
            {
                _active = null;
            }
        }

        public void Dispose()
        {
            // Disposing while the match is unfinished counts as an abort.
            FinalizeAndDispose(aborted: _match != null && !_match.GameEnded);
        }
    }
}
