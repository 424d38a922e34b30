/*
 * Turns a click on a board sector into a match command and then brings the visuals in line with
 * the result. The click goes to the sector's match logic, which returns a commit result. A
 * committed move is shown either by an active Animations instance or by a fallback board sync
 * built here. Any other result refreshes the move, attack and formation highlights, plays sound
 * feedback and restores this sector's selected or hovered look. Clicks are dropped while any
 * animation runs or the game manager locks movement input. Sectors that were selected before and
 * are no longer selected in the match are reset through their own presenter.
 */
using System.Collections.Generic;
using UnityEngine;
using TelreVia.Grid;
using TelreVia.Logic;
using TelreVia.Ship;
using TelreVia.VFX;
using System.Linq;

namespace TelreVia.Sector
{
    /// <summary>
    /// Presenter logico-visuale della selezione settore.
    /// Separa il comando di selezione/deselezione dallo stato puramente visivo del settore.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SectorPrefab))]
    public class SectorSelectionPresenter : MonoBehaviour
    {
        /// <summary>
        /// Taken from the same GameObject in Awake, and RequireComponent ensures it exists, so a
        /// null here only means Awake has not run yet.
        /// </summary>
        private SectorPrefab _sector;
        /// <summary>
        /// Resolved in Awake and again on every input-lock check, so a game manager that shows up
        /// after Awake is still found.
        /// </summary>
        private GameManager _gameManager;

        /// <summary>
        /// Engine power percent set on this sector's ship visual when it becomes selected. Every
        /// deselect path sets it back to 0.
        /// </summary>
        [SerializeField]
        private float enginePowerSelectPercent = 25f;

        private void Awake()
        {
            _sector = GetComponent<SectorPrefab>();
            _gameManager = Utils.ResolveGameManager(_gameManager);
        }

        /// <summary>
        /// The lock check runs before HandleSectorClick, so no match state changes while a commit
        /// is still being animated.
        /// </summary>
        public void OnSelect(bool singleSelectionMode, bool remoteAttack = true, bool formationIntent = false)
        {
            if (_sector == null)
                return;

            LogicLogger.Debug("SectorSelectionPresenter", true, "OnSelect chiamato su: " + _sector.CoordinateScacchistica);

            var gameLogic = _sector.Match;
            if (gameLogic == null)
            {
                LogicLogger.Warning("SectorSelectionPresenter", "Settore non legato a MatchManager: selezione ignorata.");
                return;
            }

            if (IsInputLocked())
            {
                LogicLogger.Debug("SectorSelectionPresenter", true, "OnSelect ignorato su " + _sector.CoordinateScacchistica + ": commit visuale ancora in corso.");
                return;
            }

            // remoteAttack is passed in negated, so the default value of true reaches the match
            // logic as false.
            MatchCommitResult clickResult = gameLogic.HandleSectorClick(_sector, singleSelectionMode, !remoteAttack, formationIntent);
            if (clickResult.IsCommitted)
            {
                // The check is only whether an Animations instance is active and enabled, not
                // whether it is running. When there is none, the fallback context is applied at
                // once so the board does not stay out of sync with the committed state.
                if (!IsCommitPresentationHandledByAnimations())
                {
                    BoardVisualSync.Apply(this.BuildFallbackCommitContext(clickResult));
                }
                return;
            }

            // Runs for every result that did not commit, rejected ones included, so highlights
            // match the new selection before any sound plays.
            this.RefreshSelectionHighlights();

            // The click landed on the target that was already pending, but the commit failed. The
            // target sound plays and the code falls through to the rejection check, so an error
            // sound can follow.
            if (ReferenceEquals(clickResult.PreviousTarget, _sector))
            {
                _sector.View?.PlayTargetSound();
                LogicLogger.Warning("SectorSelectionPresenter", "Commit fallito sul target gia' selezionato " + _sector.CoordinateScacchistica + ": il click successivo eseguira' solo il toggle di selezione.");
            }

            if (clickResult.IsRejected)
            {
                _sector.View?.PlayErrorSound();
                LogicLogger.Debug("SectorSelectionPresenter", true, "Non puoi selezionare questo settore: " + _sector.CoordinateScacchistica);
                return;
            }

            // Reached only when the click was neither committed nor rejected, meaning the
            // selection itself changed.
            RefreshSelectionVisualState(clickResult.PreviousSelectedShip, clickResult.PreviousTarget);
        }

        /// <summary>
        /// The old ship and the old movement target are cleared first. Either one stays selected if
        /// the match still reports it as selected. This sector then takes Selected or Hovered
        /// purely from the match's IsSelected. The non-selected branch picks Hovered, not the Empty
        /// state that ForceDeselect uses.
        /// </summary>
        public void RefreshSelectionVisualState(ILogicSector previousShip, ILogicSector previousMovementTarget)
        {
            // Deseleziona il settore precedentemente selezionato (nave)
            ForceDeselectIfNoLongerSelected(previousShip);

            // Deseleziona il settore precedentemente selezionato (movimento)
            ForceDeselectIfNoLongerSelected(previousMovementTarget);

            SectorView view = _sector?.View;
            MatchManager gameLogic = _sector?.Match;
            if (view == null)
                return;

            view.IsSelected = gameLogic != null && gameLogic.IsSelected(_sector);

            if (view.IsSelected)
            {
                SetShipEnginePower(_sector, enginePowerSelectPercent);
                view.SetSectorState(SectorStateView.Selected);
                view.PlaySelectSound();
            }
            else
            {
                view.SetSectorState(SectorStateView.Hovered);
                view.PlayHoverSound();
            }
        }

        public void ForceDeselect()
        {
            SectorView view = _sector?.View;
            if (view == null)
                return;

            view.IsSelected = false;

            // When the highlight manager puts a persistent highlight on the sector, that highlight
            // decides the look. Only the engine is turned off, and the counterattack or empty
            // state is skipped.
            if (_sector != null && _sector.HighlightManager != null && _sector.HighlightManager.TryApplyPersistentHighlight(_sector))
            {
                SetShipEnginePower(_sector, 0f);
                return;
            }

            // When there is no persistent highlight, a sector open to an immediate counterattack
            // keeps that warning state instead of going blank.
            if (_sector != null && _sector.IsExposedToImmediateCounterattack)
            {
                view.SetSectorState(SectorStateView.ExposedToCounterattack);
            }
            else
            {
                view.SetSectorState(SectorStateView.Empty);
            }

            SetShipEnginePower(_sector, 0f);
        }

        private bool IsInputLocked()
        {
            // A running animation locks input even when no game manager can be found.
            Animations animations = Animations.ActiveInstance;
            if (animations != null && animations.IsAnyAnimationRunning)
                return true;

            _gameManager = Utils.ResolveGameManager(_gameManager);
            return _gameManager != null && _gameManager.IsMovementInputLocked;
        }

        private bool IsCommitPresentationHandledByAnimations()
        {
            Animations animations = Animations.ActiveInstance;
            // A disabled instance makes OnSelect apply the fallback sync instead.
            return animations != null && animations.isActiveAndEnabled;
        }

        /// <summary>
        /// The source visual is looked up only when the previous ship is a SectorPrefab, and stays
        /// null otherwise. Every field after the two visuals gets a neutral value: false, null,
        /// ShipType.None, zero vectors and Faction.None.
        /// </summary>
        private MatchCommitContext BuildFallbackCommitContext(MatchCommitResult clickResult)
        {
            ILogicSector fromSector = clickResult.PreviousSelectedShip;
            GameObject fromVisual = null;

            if (fromSector is SectorPrefab fromPrefab)
                fromVisual = fromPrefab.View?.GetSpaceshipVisual();

            return new MatchCommitContext(
                clickResult,
                fromSector,
                clickResult.PreviousTarget,
                _sector,
                fromVisual,
                _sector.View?.GetSpaceshipVisual(),
                false,
                null,
                ShipType.None,
                ShipType.None,
                default(Vector2Int),
                default(Vector2Int),
                Faction.None);
        }

        /// <summary>
        /// Highlights are always cleared first. New ones are drawn only in the SourceSelected or
        /// TargetSelected states with a ship selected, so any other state leaves the board without
        /// highlights.
        /// </summary>
        private void RefreshSelectionHighlights()
        {
            SectorHighlightManager highlightManager = _sector?.HighlightManager;
            MatchManager gameLogic = _sector?.Match;
            if (highlightManager == null || gameLogic == null)
                return;

            highlightManager.ClearHighlights();

            if (gameLogic.State != MatchInteractionState.SourceSelected &&
                gameLogic.State != MatchInteractionState.TargetSelected)
                return;

            ILogicSector selectedShip = gameLogic.SelectedShip;
            if (selectedShip == null)
                return;

            gameLogic.GetReachableAndAttackable(
                selectedShip,
                out IReadOnlyList<ILogicSector> reachableTargets,
                out IReadOnlyList<ILogicSector> attackableTargets);

            IReadOnlyList<ILogicSector> formationMembers = gameLogic.SelectedFormationMembers;

            // Stops only when all three lists are empty. For example, zero reachable, zero
            // attackable and two formation members still goes on to highlight those two members.
            if (reachableTargets.Count == 0 && attackableTargets.Count == 0)
            {
                if (formationMembers == null || formationMembers.Count == 0)
                    return;
            }

            LogicLogger.Debug(
                "SectorSelectionPresenter",
                true,
                "Celle raggiungibili: " + string.Join(", ", reachableTargets.Select(s => s.AxialCoords)));

            LogicLogger.Debug(
                "SectorSelectionPresenter",
                true,
                "Celle attaccabili: " + string.Join(", ", attackableTargets.Select(s => s.AxialCoords)));

            // OfType skips any ILogicSector that is not a SectorPrefab, so only sectors with a
            // visual get highlighted.
            highlightManager.HighlightSectors(reachableTargets.OfType<SectorPrefab>(), SectorStateView.Reachable);
            highlightManager.HighlightSectors(attackableTargets.OfType<SectorPrefab>(), SectorStateView.Attackable);

            if (formationMembers != null && formationMembers.Count > 0)
            {
                LogicLogger.Debug(
                    "SectorSelectionPresenter",
                    true,
                    "Membri formazione: " + string.Join(", ", formationMembers.Select(s => s.AxialCoords)));

                highlightManager.HighlightSectors(formationMembers.OfType<SectorPrefab>(), SectorStateView.FormationMember);
            }
        }

        /// <summary>
        /// Does nothing if the sector, its view, its ship visual or its ShipUnitEngine is missing,
        /// so it is safe to call on empty sectors. The two -1f arguments are passed through as they
        /// are.
        /// </summary>
        private static void SetShipEnginePower(SectorPrefab sector, float powerPercent)
        {
            if (sector == null)
                return;

            GameObject spaceshipVisual = sector.View?.GetSpaceshipVisual();
            if (spaceshipVisual == null)
                return;

            ShipUnitEngine unitEngine = spaceshipVisual.GetComponent<ShipUnitEngine>();
            if (unitEngine == null)
                return;

            unitEngine.SetEnginePower(powerPercent, -1f, -1f);
        }

        /// <summary>
        /// Uses this sector's match to decide and the other sector's own presenter to reset it. A
        /// sector that is still selected, such as the source ship after a target click, keeps its
        /// look.
        /// </summary>
        private void ForceDeselectIfNoLongerSelected(ILogicSector sector)
        {
            MatchManager gameLogic = _sector?.Match;
            if (sector is SectorPrefab prefab && gameLogic != null && !gameLogic.IsSelected(prefab))
            {
                prefab.Selection?.ForceDeselect();
            }
        }
    }
}
