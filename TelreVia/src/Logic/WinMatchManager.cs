/*
 * Decides how a match ends after a ship is destroyed. OnShipDestroyed checks the victory
 * conditions, where the default is a single Mother condition. When one fires, it ends the match
 * through MatchManager at once but keeps the announcement in _pendingVictory. The announcement
 * waits until OnShipDestroyedVisualCompleted reports the same faction and ship type. If no
 * condition fires and the match is still running, insufficient material ends it as a draw,
 * announced straight away. Each announcement tries a cinematic first, then falls back to UI panels
 * and a time freeze. Static flags and worker-thread checks can skip any of these steps.
 */
using System.Collections.Generic;
using System.Linq;
using TelreVia.Ship;
using TelreVia.UI;
using UnityEngine;

namespace TelreVia.Logic
{
    public class WinMatchManager
    {
        private readonly MatchManager _matchManager;
        private readonly IReadOnlyList<IVictoryCondition> _conditions;
        /// <summary>
        /// OnShipDestroyed sets this and the matching visual completion clears it. Only one victory
        /// is held at a time; a new one replaces it.
        /// </summary>
        private PendingVictory? _pendingVictory;

        /// <summary>
        /// This flag and SuppressOutcomeLogs are static, so they apply to every instance.
        /// </summary>
        public static bool SuppressSceneTimeFreeze { get; set; }

        public static bool SuppressOutcomeLogs { get; set; }

        public WinMatchManager(MatchManager matchManager, IEnumerable<IVictoryCondition> conditions = null)
        {
            _matchManager = matchManager;
            // The conditions are materialized once. A null argument gives the default list, which
            // holds only MotherShipVictoryCondition.
            _conditions = (conditions ?? CreateDefaultConditions()).ToList();
        }

        /// <summary>
        /// Chiamato quando una nave viene distrutta. Se matcha una condizione di
        /// vittoria, finalizza il match; altrimenti verifica il materiale insufficiente.
        /// </summary>
        public void OnShipDestroyed(Faction destroyedFaction, ShipType destroyedType, VictoryReason? victoryReason = null)
        {
            // The first condition that fires decides the winner, and the remaining conditions are
            // not checked.
            foreach (IVictoryCondition condition in _conditions)
            {
                if (!condition.IsTriggeredBy(destroyedFaction, destroyedType))
                {
                    continue;
                }

                // If no reason is passed, this falls back to the default value of VictoryReason.
                VictoryReason reason = victoryReason.GetValueOrDefault();
                Faction winner = condition.GetWinner(destroyedFaction);

                // The match ends now, and the announcement is deferred. The pending victory is
                // stored even when _matchManager is null.
                _matchManager?.EndGameAsVictory(winner, reason);
                _pendingVictory = new PendingVictory(winner, destroyedFaction, destroyedType, reason);
                return;
            }

            // Insufficient material is checked only when no victory condition fired and the match
            // has not ended.
            if (_matchManager != null && !_matchManager.GameEnded)
            {
                CheckInsufficientMaterial();
            }
        }

        /// <summary>
        /// Dopo la distruzione di una nave: se i superstiti non bastano a chiudere la partita, chiude con esito patto di pace.
        /// </summary>
        private void CheckInsufficientMaterial()
        {
            if (_matchManager == null)
            {
                return;
            }

            if (InsufficientMaterialRules.IsInsufficient(
                    _matchManager.ShipPositionsRed,
                    _matchManager.ShipPositionsBlue))
            {
                EndGameAsDraw(DrawReason.InsufficientMaterial);
            }
        }

        /// <summary>
        /// Notified when the destroyed ship's death animation has fully played,
        /// so the victory announcement can wait for the UI to catch up instead
        /// of popping over the still-visible blast.
        /// </summary>
        public void OnShipDestroyedVisualCompleted(Faction destroyedFaction, ShipType destroyedType)
        {
            // No victory pending, or an animation for a different faction or ship type, means
            // nothing happens. The pending victory is cleared before announcing, so a repeated
            // callback cannot announce twice.
            if (_pendingVictory is not PendingVictory pending
                || !pending.MatchesVisualCompletion(destroyedFaction, destroyedType))
            {
                return;
            }

            _pendingVictory = null;
            AnnounceVictory(pending.WinnerFaction, pending.DestroyedFaction, pending.Reason);
        }

        private static IEnumerable<IVictoryCondition> CreateDefaultConditions()
        {
            yield return new MotherShipVictoryCondition();
        }

        public void EndGameAsDraw(DrawReason reason)
        {
            // Only the first draw reason is recorded. EndGame and the announcement still run on
            // every call.
            if (_matchManager != null && _matchManager.DrawOutcome == null)
            {
                _matchManager.RecordDraw(reason);
            }

            _matchManager?.EndGame();
            AnnounceDraw(_matchManager);
        }

        private void AnnounceVictory(Faction winnerFaction, Faction destroyedFaction, VictoryReason reason)
        {
            // Reasons without a case here are shown by their enum name.
            string reasonText = reason switch
            {
                VictoryReason.MotherCheckmate => $"scacco matto — Mother {destroyedFaction} autodistrutta",
                VictoryReason.MotherDestroyedInCombat => $"Mother {destroyedFaction} distrutta in combattimento",
                _ => reason.ToString()
            };
            if (!SuppressOutcomeLogs)
            {
                Debug.Log($"Vittoria della fazione {winnerFaction}: {reasonText}");
            }

            // The cinematic gets FreezeSceneIfEnabled as its callback. The panels and the
            // immediate freeze are used only when the cinematic cannot start.
            if (!TryBeginCinematicPresentation(_matchManager))
            {
                ShowOutcomeOnUiPanels(_matchManager);
                FreezeSceneIfEnabled();
            }
        }

        private static void AnnounceDraw(MatchManager matchManager)
        {
            if (!SuppressOutcomeLogs)
            {
                if (matchManager?.DrawOutcome is { } reason)
                {
                    Debug.Log("Pareggio — " + matchManager.DescribeDraw(reason));
                }
                else
                {
                    Debug.Log("Pareggio");
                }
            }

            if (!TryBeginCinematicPresentation(matchManager))
            {
                ShowOutcomeOnUiPanels(matchManager);
                FreezeSceneIfEnabled();
            }
        }

        /// <summary>
        /// Prima del freeze del tempo: il cinematic vittoria/sconfitta delle due Mother
        /// ha precedenza sui pannelli finali; senza cinematic si ricade sul percorso attuale.
        /// </summary>
        private static bool TryBeginCinematicPresentation(MatchManager matchManager)
        {
            // SuppressOutcomeLogs turns off the cinematic and the panels as well, not just the
            // logs.
            if (SuppressOutcomeLogs)
            {
                return false;
            }

            System.Threading.Thread currentThread = System.Threading.Thread.CurrentThread;
            // The scene UI is left alone on thread-pool or background threads.
            if (currentThread.IsThreadPoolThread || currentThread.IsBackground)
            {
                return false;
            }

            UIGameManager uiGameManager = Utils.ResolveUIGameManager();
            if (uiGameManager == null)
            {
                return false;
            }

            // When no MatchManager was given, one is resolved through Utils. If none is found,
            // there is no cinematic.
            MatchManager resolvedMatch = matchManager ?? Utils.ResolveMatchManager();
            if (resolvedMatch == null)
            {
                return false;
            }

            uiGameManager.BeginMatchEndPresentation(
                resolvedMatch,
                FreezeSceneIfEnabled);
            return true;
        }

        private static void ShowOutcomeOnUiPanels(MatchManager matchManager = null)
        {
            if (SuppressOutcomeLogs)
            {
                return;
            }

            // On worker threads the UI must not be touched.
            System.Threading.Thread currentThread = System.Threading.Thread.CurrentThread;
            if (currentThread.IsThreadPoolThread || currentThread.IsBackground)
            {
                return;
            }

            UIGameManager uiGameManager = Utils.ResolveUIGameManager();
            if (uiGameManager == null)
            {
                return;
            }

            MatchManager resolvedMatch = matchManager ?? Utils.ResolveMatchManager();
            uiGameManager.ShowMatchEndOutcome(resolvedMatch);
        }

        private static void FreezeSceneIfEnabled()
        {
            // This flag is checked separately from SuppressOutcomeLogs, so the freeze can be
            // skipped while the panels are still shown.
            if (SuppressSceneTimeFreeze)
            {
                return;
            }

            System.Threading.Thread currentThread = System.Threading.Thread.CurrentThread;
            if (currentThread.IsThreadPoolThread || currentThread.IsBackground)
            {
                return;
            }

            // A timeScale of 0 stops scaled time, which pauses the scene.
            Time.timeScale = 0f;
        }

        /// <summary>
        /// Holds what the announcement needs until the destroyed ship's animation has finished.
        /// </summary>
        private readonly struct PendingVictory
        {
            public PendingVictory(Faction winnerFaction, Faction destroyedFaction, ShipType destroyedType, VictoryReason reason)
            {
                WinnerFaction = winnerFaction;
                DestroyedFaction = destroyedFaction;
                DestroyedType = destroyedType;
                Reason = reason;
            }

            public Faction WinnerFaction { get; }
            public Faction DestroyedFaction { get; }
            public ShipType DestroyedType { get; }
            public VictoryReason Reason { get; }

            /// <summary>
            /// The match uses only the faction and ship type, not a sector or a particular ship.
            /// </summary>
            public bool MatchesVisualCompletion(Faction destroyedFaction, ShipType destroyedType) =>
                DestroyedType == destroyedType && DestroyedFaction == destroyedFaction;
        }
    }
}
