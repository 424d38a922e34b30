/*
 * Records one match into a PGN session by listening to the static MatchManager.OnMatchCommitted
 * event. Attach creates the recorder, begins the archive from the match's current turn faction and
 * grid, and then subscribes. Each commit event goes through TelreViaPgnCommitAdapter.TryAppend.
 * When a token is appended and the match has ended, the outcome is stamped straight away. Dispose
 * unsubscribes from the static event; until it is called, the recorder keeps receiving commits.
 */
using System;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// Subscribes to <see cref="MatchManager.OnMatchCommitted"/> and appends SPGN tokens (Human or replay).
    /// </summary>
    public sealed class MatchPgnRecorder : IDisposable
    {
        /// <summary>
        /// Created in Attach; its LastWritePath backs ArchivePath.
        /// </summary>
        public TelreViaPgnSession Session { get; private set; }

        /// <summary>Live <c>.spgn</c> file path (for diagnostics).</summary>
        public string ArchivePath => Session?.LastWritePath ?? string.Empty;

        private MatchManager _match;
        /// <summary>
        /// Set by Dispose; afterwards the handler ignores every event.
        /// </summary>
        private bool _disposed;

        /// <param name="archiveDirectory">When set, writes a new game file immediately (flush on each token).</param>
        /// <param name="gameIndex1Based">g0001.spgn style index inside the batch folder.</param>
        public static MatchPgnRecorder Attach(
            MatchManager match,
            string archiveDirectory,
            TelreViaPgnGameMeta meta,
            int gameIndex1Based = 1)
        {
            if (match == null)
            {
                throw new ArgumentNullException(nameof(match));
            }

            MatchPgnRecorder recorder = new MatchPgnRecorder
            {
                _match = match,
                Session = new TelreViaPgnSession()
            };

            // The archive begins before the subscription, so the first commit already finds a
            // session that has begun.
            recorder.Session.BeginArchive(
                match.CurrentTurnFaction,
                match.GridMap,
                archiveDirectory,
                gameIndex1Based,
                meta);

            // The event is static and shared by every MatchManager, so TryAppend's BelongsToMatch
            // check is what drops commits from other matches.
            MatchManager.OnMatchCommitted += recorder.HandleCommitted;
            return recorder;
        }

        private void HandleCommitted(MatchCommitContext context)
        {
            if (_disposed || Session == null || _match == null)
            {
                return;
            }

            // Commits that are rejected, unrelated or have no actor return false here, so they
            // never trigger the outcome stamp.
            if (!TelreViaPgnCommitAdapter.TryAppend(Session, _match, context))
            {
                return;
            }

            // The outcome is stamped as not aborted as soon as the ending commit is appended.
            if (_match.GameEnded)
            {
                FinalizeFromMatch(_match, aborted: false);
            }
        }

        /// <summary>Stamps Outcome= and rewrites the archive file (inspector surr, app quit, etc.).</summary>
        public string FinalizeFromMatch(MatchManager match, bool aborted)
        {
            // Returns an empty string when no archive was begun, so callers can read empty as
            // "nothing written".
            if (Session == null || !Session.HasBegun)
            {
                return string.Empty;
            }

            // A null argument falls back to the attached match; if both are null, null outcome
            // values are passed on.
            if (match == null)
            {
                match = _match;
            }

            Session.UpdateOutcome(
                match?.WinnerFaction,
                match?.VictoryOutcome,
                match?.DrawOutcome,
                aborted: aborted);

            return Session.LastWritePath;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set before unsubscribing, so a second Dispose returns immediately.
            _disposed = true;
            MatchManager.OnMatchCommitted -= HandleCommitted;
        }
    }
}
