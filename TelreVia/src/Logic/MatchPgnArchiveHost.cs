/*
 * Starts a shared runtime log session for a Play-mode match once the grid exists, and closes that
 * session when this component is destroyed. Start disables the component during test runs;
 * otherwise it launches a coroutine. The coroutine waits one frame and checks that the simulation
 * config asks for a PGN archive or an action log. It then polls for up to 15 unscaled seconds for
 * a GridGenerator, and again for its grid to be generated. Finally it passes the grid's
 * MatchManager and the player labels to MatchRuntimeLogSession.EnsureStarted. OnDestroy finalizes
 * the session only if this host started it and it is still the active one.
 */
using System.Collections;
using TelreVia.Grid;
using UnityEngine;

namespace TelreVia.Logic
{
    /// <summary>
    /// Attaches Play-mode PGN + action logging to the real grid match (event label Human).
    /// Skipped during tests.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MatchPgnArchiveHost : MonoBehaviour
    {
        /// <summary>
        /// Used as the session's event label; a blank or whitespace value falls back to "Human"
        /// when the session starts.
        /// </summary>
        [SerializeField] private string eventLabel = "Human";
        /// <summary>
        /// Used only when the scene has no MatchSetupConfig.
        /// </summary>
        [SerializeField] private string redPlayer = "Human";
        [SerializeField] private string bluePlayer = "Human";

        /// <summary>
        /// Stays null when the coroutine exits early, which tells OnDestroy there is nothing to
        /// finalize.
        /// </summary>
        private MatchRuntimeLogSession _session;
        private MatchManager _matchManager;

        private void Start()
        {
            // In test runs the component turns itself off, so no log files or archives are
            // created.
            if (PlayModeTestRunGuard.IsActive)
            {
                enabled = false;
                return;
            }

            // Deferred to a coroutine because the grid and its match may not exist yet during
            // Start.
            StartCoroutine(BeginWhenGridReady());
        }

        private IEnumerator BeginWhenGridReady()
        {
            // Waiting one frame lets other components start first; if one of them already opened a
            // session, this host does nothing.
            yield return null;
            if (MatchRuntimeLogSession.Active != null)
            {
                yield break;
            }

            PlayModeSimulationConfig simConfig = FindFirstObjectByType<PlayModeSimulationConfig>();
            // A missing config, or one with both outputs off, means no logging at all.
            if (simConfig == null || (!simConfig.SavePgnArchive && !simConfig.SaveActionsToTemp))
            {
                yield break;
            }

            GridGenerator gridGen = null;
            float timer = 0f;
            // Polls once per frame; unscaled delta time keeps the 15-second limit running even
            // when Time.timeScale is zero.
            while (gridGen == null && timer < 15f)
            {
                gridGen = FindFirstObjectByType<GridGenerator>();
                timer += Time.unscaledDeltaTime;
                yield return null;
            }

            if (gridGen == null)
            {
                Debug.LogWarning("[MatchPgnArchiveHost] GridGenerator non trovato — log non avviato.");
                yield break;
            }

            timer = 0f;
            // A second wait, with the timer reset to zero, for the grid to report itself
            // generated.
            while (!gridGen.IsGridGenerated && timer < 15f)
            {
                timer += Time.unscaledDeltaTime;
                yield return null;
            }

            if (!gridGen.IsGridGenerated)
            {
                Debug.LogWarning("[MatchPgnArchiveHost] Griglia non generata — log non avviato.");
                yield break;
            }

            _matchManager = gridGen.MatchLogic;
            if (_matchManager == null)
            {
                Debug.LogWarning("[MatchPgnArchiveHost] MatchManager non trovato — log non avviato.");
                yield break;
            }

            // Checked again because another component may have started a session during the frames
            // spent waiting.
            if (MatchRuntimeLogSession.Active != null)
            {
                yield break;
            }

            // MatchSetupConfig overrides inspector player labels
            MatchSetupConfig setup = FindFirstObjectByType<MatchSetupConfig>();
            // With a setup present, each label becomes only "Human" or "AI"; for example,
            // RedIsHuman true and BlueIsHuman false give Red "Human" and Blue "AI".
            string red = setup != null ? (setup.RedIsHuman ? "Human" : "AI") : redPlayer;
            string blue = setup != null ? (setup.BlueIsHuman ? "Human" : "AI") : bluePlayer;

            _session = MatchRuntimeLogSession.EnsureStarted(
                _matchManager,
                simConfig,
                string.IsNullOrWhiteSpace(eventLabel) ? "Human" : eventLabel,
                red,
                blue);
        }

        private void OnDestroy()
        {
            // Finalizes only the session this host stored, and only while it is still Active; any
            // other session is left to whoever owns it.
            if (_session == null || MatchRuntimeLogSession.Active != _session)
            {
                return;
            }

            // A match that has not ended when the host is destroyed is recorded as aborted.
            bool aborted = _matchManager != null && !_matchManager.GameEnded;
            _session.FinalizeAndDispose(aborted);
            // Cleared so that a later call finds nothing to do.
            _session = null;
        }
    }
}
