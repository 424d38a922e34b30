/*
 * Turns mouse input into sector hover and selection on the board, running each frame only while a
 * camera exists, the match has not ended and the current turn is not AI-controlled. Update handles
 * hover first: it raycasts under the cursor and swaps the hover visuals. It then handles
 * selection: a left click is applied at once or, when the match manager says the sector needs a
 * formation or attack choice, held for a short double-click window. The waiting flag, intent,
 * first-clicked sector and timer coroutine are shared by the delay, resolve and cancel methods,
 * and each resolve or cancel path clears them. Applied clicks go through ApplyClickAndFocus, which
 * selects the sector and may ask the camera zoom to focus, at most once per turn faction.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using TelreVia.Sector;
using TelreVia.UI;
using TelreVia.VFX;
using TelreVia.Logic;
using TelreVia.Ship;

namespace TelreVia
{
    /// <summary>
    /// Awake reads GameManager from this same object and also looks for MainCameraZoom there; that
    /// one may be absent, in which case cameraZoom stays null and camera focus is skipped.
    /// </summary>
    [RequireComponent(typeof(GameManager))]
    public class GridSectorInput : MonoBehaviour
    {
        /// <summary>
        /// Passed to every sector's OnSelect call and exposed read-only through
        /// SingleSelectionMode.
        /// </summary>
        [SerializeField] private bool singleSelectionMode = true;
        /// <summary>
        /// Found once in Start; while null, IsCurrentTurnAi treats every turn as human.
        /// </summary>
        private MatchSetupConfig _matchSetup;
        public bool SingleSelectionMode => singleSelectionMode;

        private GameManager gameManager;
        private MainCameraZoom cameraZoom;
        private MatchManager matchManager;
        private UIGameManager uiGameManager;

        // Funzionalità del settore evidenziato
        private SectorPrefab currentHoveredSector;

        // Funzionalità per doppio click
        private SectorPrefab selectedCellOnFirstClick;
        /// <summary>
        /// Which choice the held first click is waiting to resolve; None whenever no click is held.
        /// </summary>
        private PendingDoubleClickIntent pendingDoubleClickIntent = PendingDoubleClickIntent.None;
        /// <summary>
        /// True from the first click of a delayed intent until the timer fires, a matching second
        /// click resolves it, or it is cancelled.
        /// </summary>
        private bool waitingForDoubleClick = false;
        /// <summary>
        /// Waited with WaitForSeconds, so it follows scaled game time.
        /// </summary>
        private const float DoubleClickThreshold = 0.3f; // Tempo in secondi per considerare valido il secondo click
        /// <summary>
        /// Kept so StopSelectionTimer can stop the running timer; null when none has been started
        /// or after a stop.
        /// </summary>
        private Coroutine doubleClickCoroutine;

        //layer sector
        private const int SectorLayerMask = 1 << 7;
        /// <summary>
        /// Set once a friendly-selection focus succeeds, so later selections in the same turn
        /// faction do not move the camera again.
        /// </summary>
        private bool hasAppliedFriendlySelectionZoom;
        /// <summary>
        /// Turn faction the zoom gate was last reset for; starts at the enum's default value.
        /// </summary>
        private Faction selectionZoomTurnFaction;

        private void Awake()
        {
            // Both lookups are on this object only; a missing MainCameraZoom leaves cameraZoom
            // null.
            gameManager = GetComponent<GameManager>();
            cameraZoom = GetComponent<MainCameraZoom>();
        }

        private void Start()
        {
            //risoluzioni
            matchManager = Utils.ResolveMatchManager(matchManager);
            uiGameManager = Utils.ResolveUIGameManager(uiGameManager);
            // When no MatchSetupConfig exists in the scene, every turn counts as human.
            _matchSetup = FindFirstObjectByType<MatchSetupConfig>();
            // Abilita la selezione della cella
            uiGameManager?.WaitForSelectUnit(gameManager != null ? gameManager.GetCurrentPlayerFaction() : Faction.Blue);
        }

        private void OnDisable()
        {
            // Drops any held click and stops its timer so no pending intent survives while
            // disabled.
            CancelPendingSelectionIntent();
        }

        private void Update()
        {
            //input ad ogni frame per mouse hover
            if (gameManager == null || Mouse.current == null) return;

            // Recupera la camera attiva ad ogni frame (fix per camera switch)
            Camera activeCamera = gameManager.GetActiveCamera();
            // Hover needs the camera for its screen-to-world conversion, so the frame is skipped
            // without one.
            if (activeCamera == null) return;

            // Resolved again each frame so a match manager that appears later is picked up.
            matchManager = Utils.ResolveMatchManager(matchManager);
            if (matchManager != null && matchManager.GameEnded)
            {
                // At match end the highlight is removed and any held click dropped before input
                // stops.
                ClearHover();
                CancelPendingSelectionIntent();
                return;
            }

            if (IsCurrentTurnAi())
            {
                // A held human click is dropped so it cannot resolve during the AI's turn; the
                // hover highlight is left as it was.
                CancelPendingSelectionIntent();
                return;
            }

            HandleSectorHover(activeCamera);
            HandleSectorSelection();
        }

        /// <summary>True se il turno corrente è controllato dall'AI: in quel caso niente selezione.</summary>
        private bool IsCurrentTurnAi()
        {
            if (_matchSetup == null) return false;
            if (matchManager == null) matchManager = Utils.ResolveMatchManager(matchManager);
            if (matchManager == null) return false;
            return _matchSetup.IsAi(matchManager.CurrentTurnFaction);
        }

        /// <summary>
        /// Called on camera switches; clearing the hover makes the next Update re-raycast with the
        /// new camera.
        /// </summary>
        public void ResetOnCameraChange()
        {
            ClearHover();
            CancelPendingSelectionIntent();
        }

        // Gestisce l'evidenziazione dei settori mentre si passa sopra
        private void HandleSectorHover(Camera activeCamera)
        {
            Vector2 mousePosition = Mouse.current.position.ReadValue();
            // Converte la posizione del mouse in coordinate mondo
            Vector2 worldPoint = activeCamera.ScreenToWorldPoint(mousePosition);

            // Raggio di dimensioni infinite da un punto all'altro (org and end)
            RaycastHit2D hit = Physics2D.Raycast(worldPoint, Vector2.zero, Mathf.Infinity, SectorLayerMask);

            // A zero-direction ray only tests colliders under the cursor point on layer 7 (the
            // mask is 1 << 7); a hit collider without SectorPrefab yields null and counts as no
            // hover.
            SectorPrefab newHoveredSector = hit.collider != null ? hit.collider.GetComponent<SectorPrefab>() : null;

            // Esce se il settore in hover non è cambiato
            if (currentHoveredSector == newHoveredSector) return;

            // Togli hover del settore precedente
            if (currentHoveredSector != null)
            {
                currentHoveredSector.View?.SetHover(false);
            }

            // Metti hover sul nuovo settore
            if (newHoveredSector != null)
            {
                // Hover visuals and the sound play only when the hovered sector changes, since an
                // unchanged hover returned earlier.
                newHoveredSector.View?.SetHover(true);
                //hover sound fx
                newHoveredSector.View?.PlayHoverSound();
            }

            currentHoveredSector = newHoveredSector;
            // Called only on a hover change, including a change to null.
            ShowEnemyShipInfoOnHover(newHoveredSector);
        }

        private void ShowEnemyShipInfoOnHover(SectorPrefab hoveredSector)
        {
            // Leaving all sectors returns here, so whatever info was shown stays as it is.
            if (hoveredSector == null) return;
            matchManager = Utils.ResolveMatchManager(matchManager);
            if (matchManager == null) return;
            // Sectors whose ship faction equals the turn faction show nothing on hover; only other
            // factions' sectors update the panel.
            if (matchManager.CurrentTurnFaction == hoveredSector.ShipFaction) return;

            uiGameManager?.SelectStartShip(
                matchManager.CurrentTurnFaction,
                hoveredSector,
                matchManager?.IsFormationModeActive ?? false,
                matchManager?.SelectedFormationMembers
            );
        }

        // Gestisce la selezione del settore con il click
        private void HandleSectorSelection()
        {
            // Nessuna selezione mentre l'input è bloccato o un'animazione è in corso.
            if (Mouse.current.middleButton.isPressed) return; // Pan camera
            matchManager = Utils.ResolveMatchManager(matchManager);
            if (gameManager == null) return;
            // While movement input is locked or any animation runs, a held click is dropped and
            // the UI is set back to waiting for a selection on every such frame, before the hover
            // check.
            if (gameManager.IsMovementInputLocked || IsPresentationBusy())
            {
                CancelPendingSelectionIntent();
                uiGameManager?.WaitForSelectUnit(matchManager.CurrentTurnFaction);
                return;
            }
            // Clicks away from every sector do nothing; a held click still fires when its timer
            // runs out.
            if (currentHoveredSector == null) return;

            if (Mouse.current.leftButton.wasPressedThisFrame)
            {
                // Formation choice is tested before attack choice, so a sector needing both takes
                // the formation path.
                if (ShouldDelayForFormationIntent(currentHoveredSector))
                {
                    HandleIntentDelay(PendingDoubleClickIntent.FormationToggle, ResolvePendingFormationIntent);
                }
                else if (ShouldDelayForAttackIntent(currentHoveredSector))
                {
                    HandleIntentDelay(PendingDoubleClickIntent.AttackChoice, ResolvePendingAttackIntent);
                }
                else
                {
                    // A held first click is applied as a single click before this one, so clicks
                    // resolve in the order they were made.
                    ResolvePendingSingleClickIfAny();
                    // Immediate clicks pass remoteAttack true; only a confirmed attack double
                    // click passes false.
                    ApplyClickAndFocus(currentHoveredSector, true);

                    uiGameManager?.SelectStartShip(
                        matchManager.CurrentTurnFaction,
                        currentHoveredSector,
                        matchManager?.IsFormationModeActive ?? false,
                        matchManager?.SelectedFormationMembers
                    );
                }
            }
        }

        /// <summary>
        /// Either starts holding a click or completes one. A first click, or a click whose intent
        /// differs from the held one, applies any held click, records this sector and starts the
        /// timer. A second click with the same intent while waiting calls the resolver, which
        /// compares the two sectors. Example: two formation clicks 0.2 s apart reach the resolver;
        /// 0.4 s apart, the timer has already applied the first as a single click and the second
        /// starts a new wait.
        /// </summary>
        private void HandleIntentDelay(PendingDoubleClickIntent intent, System.Action<SectorPrefab> resolveAction)
        {
            if (!waitingForDoubleClick || pendingDoubleClickIntent != intent)
            {
                ResolvePendingSingleClickIfAny();
                waitingForDoubleClick = true;
                pendingDoubleClickIntent = intent;
                selectedCellOnFirstClick = currentHoveredSector;
                // The handle lets a resolve or cancel stop the timer before it fires.
                doubleClickCoroutine = StartCoroutine(DoubleClickTimerRoutine());
            }
            else
            {
                // The resolver reads selectedCellOnFirstClick itself, before it cancels, to
                // compare with this sector.
                resolveAction?.Invoke(currentHoveredSector);
            }
        }

        /// <summary>
        /// Runs once after the threshold with no matching second click and turns the held first
        /// click into a single click.
        /// </summary>
        private IEnumerator DoubleClickTimerRoutine()
        {
            yield return new WaitForSeconds(DoubleClickThreshold);

            SingleClickAction();
        }

        /// <summary>
        /// The same sector clicked twice applies the click with formationIntent set and refreshes
        /// the ship panel; two different sectors are replayed as separate clicks. The first sector
        /// is copied before cancelling because cancelling clears it.
        /// </summary>
        private void ResolvePendingFormationIntent(SectorPrefab clickedSector)
        {
            SectorPrefab firstClick = selectedCellOnFirstClick;
            CancelPendingSelectionIntent();

            if (firstClick == clickedSector)
            {
                ApplyClickAndFocus(clickedSector, true, true);

                uiGameManager?.SelectStartShip(
                    matchManager.CurrentTurnFaction,
                    clickedSector,
                    matchManager?.IsFormationModeActive ?? false,
                    matchManager?.SelectedFormationMembers
                );
            }
            else
            {
                ExecuteFallbackClicks(firstClick, clickedSector);
            }
        }

        /// <summary>
        /// The same sector clicked twice applies the click with remoteAttack false; two different
        /// sectors fall back to separate clicks.
        /// </summary>
        private void ResolvePendingAttackIntent(SectorPrefab clickedSector)
        {
            SectorPrefab firstClick = selectedCellOnFirstClick;
            CancelPendingSelectionIntent();

            if (firstClick == clickedSector)
            {
                ApplyClickAndFocus(clickedSector, false);
            }
            else
            {
                ExecuteFallbackClicks(firstClick, clickedSector);
            }
        }

        /// <summary>
        /// Replays two clicks that did not form a double click. The first is applied as a plain
        /// click. The second may start a new attack wait of its own if it needs an attack choice,
        /// and is otherwise applied too. The second click is not checked for a formation choice
        /// here.
        /// </summary>
        private void ExecuteFallbackClicks(SectorPrefab first, SectorPrefab second)
        {
            if (first != null)
            {
                ApplyClickAndFocus(first, true);
            }

            if (second != null)
            {
                if (ShouldDelayForAttackIntent(second))
                {
                    HandleIntentDelay(PendingDoubleClickIntent.AttackChoice, ResolvePendingAttackIntent);
                }
                else
                {
                    ApplyClickAndFocus(second, true);
                }
            }
        }

        private void SingleClickAction()
        {
            // The intent is captured before clearing so the panel refresh below can still depend
            // on it; only formation-held clicks refresh the panel.
            PendingDoubleClickIntent pendingIntent = pendingDoubleClickIntent;
            waitingForDoubleClick = false;
            pendingDoubleClickIntent = PendingDoubleClickIntent.None;

            // Nothing is applied if a cancel has already cleared the held sector.
            if (selectedCellOnFirstClick == null)
            {
                return;
            }

            SectorPrefab clickedSector = selectedCellOnFirstClick;
            selectedCellOnFirstClick = null;

            ApplyClickAndFocus(clickedSector, true);

            if (pendingIntent == PendingDoubleClickIntent.FormationToggle)
            {
                uiGameManager?.SelectStartShip(
                    matchManager.CurrentTurnFaction,
                    clickedSector,
                    matchManager?.IsFormationModeActive ?? false,
                    matchManager?.SelectedFormationMembers
                );
            }
        }

        /// <summary>
        /// Used before any new click or new wait, so a held click is applied rather than lost.
        /// </summary>
        private void ResolvePendingSingleClickIfAny()
        {
            if (waitingForDoubleClick)
            {
                SingleClickAction();
            }
        }

        private void CancelPendingSelectionIntent()
        {
            // Returns early when nothing is held, since this runs on every busy or AI frame.
            if (!waitingForDoubleClick && selectedCellOnFirstClick == null) return;

            StopSelectionTimer();
            waitingForDoubleClick = false;
            pendingDoubleClickIntent = PendingDoubleClickIntent.None;
            selectedCellOnFirstClick = null;
        }

        private void StopSelectionTimer()
        {
            if (doubleClickCoroutine == null) return;

            StopCoroutine(doubleClickCoroutine);
            doubleClickCoroutine = null;
        }

        /// <summary>
        /// Only the highlight is removed; enemy info shown on hover is left in the UI.
        /// </summary>
        private void ClearHover()
        {
            if (currentHoveredSector != null)
            {
                currentHoveredSector.View?.SetHover(false);
                currentHoveredSector = null;
            }
        }

        private enum PendingDoubleClickIntent
        {
            None,
            AttackChoice,
            FormationToggle
        }

        // Applica la selezione e il focus della camera
        private void ApplyClickAndFocus(SectorPrefab sector, bool remoteAttack, bool formationIntent = false)
        {
            // Selects the sector, then may focus the camera on it. The formation-deselect check
            // and the previous selection are read before OnSelect because selecting can change
            // both. Focus happens only if the click did not deselect a formation member, a zoom
            // exists and is not panning, no friendly focus was applied yet for this turn faction,
            // the selection changed to this exact sector, and the sector belongs to the turn
            // faction.
            if (sector == null) return;

            bool deselectsFormationMember = matchManager != null && matchManager.WouldDeselectFormationMember(sector);
            ILogicSector previousSelection = matchManager?.SelectedShip;
            sector.Selection?.OnSelect(singleSelectionMode, remoteAttack, formationIntent);

            if (deselectsFormationMember || cameraZoom == null || cameraZoom.IsPanning) return;

            // The gate is reset first so the flag checked below belongs to the current turn
            // faction.
            RefreshSelectionZoomTurnGate();
            // ReferenceEquals checks object identity, so focus requires that this exact sector
            // object became the new selection.
            if (hasAppliedFriendlySelectionZoom || matchManager == null || matchManager.SelectedShip == null || ReferenceEquals(matchManager.SelectedShip, previousSelection) || !ReferenceEquals(matchManager.SelectedShip, sector))
            {
                return;
            }

            if (sector.ShipFaction != matchManager.CurrentTurnFaction)
            {
                return;
            }

            // The gate closes only if the zoom accepted the focus; a camera already zoomed in past
            // the threshold leaves it open for a later selection.
            if (cameraZoom.TryFocusOnSector(sector, false))
            {
                hasAppliedFriendlySelectionZoom = true;
            }
        }

        //reset zoom per turn faction
        private void RefreshSelectionZoomTurnGate()
        {
            if (matchManager == null) return;

            Faction currentTurnFaction = matchManager.CurrentTurnFaction;
            // Example: a Blue-turn selection focuses and sets the flag, and further Blue
            // selections skip focus; once the turn faction changes, the first call here clears the
            // flag.
            if (currentTurnFaction == selectionZoomTurnFaction) return;

            selectionZoomTurnFaction = currentTurnFaction;
            hasAppliedFriendlySelectionZoom = false;
        }

        private bool ShouldDelayForFormationIntent(SectorPrefab sector)
        {
            // A null sector or missing manager means no delay, so the click is applied
            // immediately.
            return matchManager != null
                && sector != null
                && matchManager.NeedsFormationChoice(sector);
        }

        private bool ShouldDelayForAttackIntent(SectorPrefab sector)
        {
            return matchManager != null && matchManager.NeedsAttackChoice(sector);
        }

        private static bool IsPresentationBusy()
        {
            // Static because it reads the shared Animations instance; with no instance the
            // presentation never counts as busy.
            var anim = Animations.ActiveInstance;
            return anim != null && anim.IsAnyAnimationRunning;
        }
    }
}
