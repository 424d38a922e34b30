/*
 * Drives an orthographic camera: scroll-wheel zoom toward a clamped target size, middle-button
 * drag panning, and smooth moves toward a focused sector, with the view kept inside the board.
 * Each frame Update runs zoom, pan, then focus, and both zoom and focus clamp the camera to bounds
 * computed lazily from all SectorPrefab positions plus a fixed padding. Focus targets come from
 * TryFocusOnSector, which selection input and the attack-start event for the defender call, and
 * from the attack-end event. Starting a pan or switching cameras drops the focus. Explosion events
 * trigger a shake through CameraShake.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using TelreVia.VFX;
using TelreVia.Sector;

namespace TelreVia
{
    /// <summary>
    /// Zoom/pan di default, fit sul settore selezionato e zoom sul defender durante l'attacco.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    [RequireComponent(typeof(CameraShake))]
    [RequireComponent(typeof(GridSectorInput))]
    public class MainCameraZoom : MonoBehaviour
    {
        /// <summary>
        /// Taken from GameManager in Start and replaced by SetActiveCamera.
        /// </summary>
        private Camera mainCam;
        /// <summary>
        /// Looked up on this object only; without it no camera is found and the component disables
        /// itself in Start.
        /// </summary>
        private GameManager gameManager;
        private CameraShake cameraShake;
        /// <summary>
        /// Size that orthographicSize eases toward each frame; set by scrolling and by focus.
        /// </summary>
        private float targetSize;
        /// <summary>
        /// Position that HandleCameraFocus eases toward; panning keeps it equal to the camera
        /// position so a later focus move starts from there.
        /// </summary>
        private Vector3 targetCameraPosition;
        private bool isPanning;
        /// <summary>
        /// Stays true after arriving at the target; only a pan or a camera switch clears it.
        /// </summary>
        private bool hasSelectionFocusTarget;
        // Limiti della scacchiera derivati dalle posizioni dei settori
        private bool boardBoundsResolved;
        /// <summary>
        /// Computed once and then kept, so sectors created later do not widen the bounds.
        /// </summary>
        private float boardMinX, boardMaxX, boardMinY, boardMaxY;

        // Logica per il Pan
        private Vector2 lastPanMousePosition;

        /// <summary>
        /// Sector kept inside the view when clamping; null disables that extra clamp.
        /// </summary>
        private SectorPrefab focusedSector;

        [Header("Zoom & Pan")]
        [SerializeField] private float zoomSpeed = 0.1f;
        /// <summary>
        /// Both limits apply to every target size, whether it comes from scrolling or from focus.
        /// </summary>
        [SerializeField] private float minSize = 2f;
        [SerializeField] private float maxSize = 20f;
        /// <summary>
        /// Multiplied by deltaTime as the Lerp factor, so higher values reach the target size
        /// faster.
        /// </summary>
        [SerializeField] private float smoothness = 10f;
        [SerializeField] private float panSpeed = 1f;

        [Header("Selection Focus")]
        [SerializeField] private float selectionZoomSize = 6f;
        [Header("Selection Focus")]
        [SerializeField] private float attackZoomSize = 4f;
        /// <summary>
        /// Lerp factor per second for focus moves, used in the same way as smoothness.
        /// </summary>
        [SerializeField] private float selectionMoveSmoothness = 8f;

        //margine fisso oltre mappa
        private const float BoardBoundsPadding = 1f;

        /// <summary>
        /// Read by GridSectorInput to skip selection focus while dragging.
        /// </summary>
        public bool IsPanning => isPanning;

        private void Start()
        {
            gameManager = GetComponent<GameManager>();
            cameraShake = GetComponent<CameraShake>();
            mainCam = gameManager != null ? gameManager.GetActiveCamera() : null;

            if (mainCam == null && gameManager != null)
            {
                // With no active camera yet, the current player faction is set again, and the
                // camera lookup is then retried.
                gameManager.SetPlayerFaction(gameManager.GetCurrentPlayerFaction());
                mainCam = gameManager.GetActiveCamera();
            }

            if (mainCam == null)
            {
                Debug.LogError("MainCameraZoom: nessuna camera attiva disponibile.");
                // Disabling stops Update, so no frame runs with a null camera.
                enabled = false;
                return;
            }

            // Targets start at the camera's current state so the first frames do not move it.
            targetSize = mainCam.orthographicSize;
            targetCameraPosition = mainCam.transform.position;
        }

        private void OnEnable()
        {
            // Each subscription is removed in OnDisable, so a disabled component receives no
            // static event calls.
            Animations.OnAttackStart += ZoomOnAttackStart;
            Animations.OnAttackEnd += NormalizeZoom;
            ExplosionController.OnExplosion += CameraShakeTrigger;
        }

        private void OnDisable()
        {
            Animations.OnAttackStart -= ZoomOnAttackStart;
            Animations.OnAttackEnd -= NormalizeZoom;
            ExplosionController.OnExplosion -= CameraShakeTrigger;
        }

        private void Update()
        {
            // Se non c'è mouse, non fare nulla
            if (mainCam == null || Mouse.current == null) return;

            HandleZoom();
            HandlePan();
            HandleCameraFocus();
        }

        /// <summary>
        /// Takes the new camera's current size and position as targets and drops any focus, so the
        /// new view does not jump toward the old camera's targets.
        /// </summary>
        public void SetActiveCamera(Camera newCamera)
        {
            if (newCamera == null) return;
            mainCam = newCamera;
            targetSize = mainCam.orthographicSize;
            targetCameraPosition = mainCam.transform.position;
            hasSelectionFocusTarget = false;
            focusedSector = null;
        }

        //attiva lo zoom sul settore dichiarato
        public bool TryFocusOnSector(SectorPrefab sector, bool attack)
        {
            if (sector == null || mainCam == null) return false;

            // Focus is refused when the camera is already zoomed in to within 0.5 of the focus
            // size. Example: selection size 6 gives threshold 6.5; at size 8 focus starts, at 6.4
            // it returns false and nothing moves.
            float focusThreshold = (attack ? attackZoomSize : selectionZoomSize) + 0.5f;
            if (mainCam.orthographicSize <= focusThreshold) return false;

            FocusOnSector(sector, attack);
            hasSelectionFocusTarget = true;
            return true;
        }

        private void HandlePan()
        {

            Mouse mouse = Mouse.current;

            // Inizio del pan
            if (mouse.middleButton.wasPressedThisFrame)
            {
                // Starting a pan cancels any focus move, so the camera follows only the drag.
                isPanning = true;
                hasSelectionFocusTarget = false;
                focusedSector = null;
                lastPanMousePosition = mouse.position.ReadValue();
            }

            // Fine del pan
            if (mouse.middleButton.wasReleasedThisFrame)
            {
                isPanning = false;
            }

            if (isPanning && mouse.middleButton.isPressed)
            {
                Vector2 currentMousePosition = mouse.position.ReadValue();

                // Converti la posizione del mouse in coordinate mondo
                Vector3 lastWorldPos = mainCam.ScreenToWorldPoint(new Vector3(lastPanMousePosition.x, lastPanMousePosition.y, 0));
                // Delta is the old world point minus the new one, so the board moves with the
                // cursor: dragging right moves the camera left.
                Vector3 currentWorldPos = mainCam.ScreenToWorldPoint(new Vector3(currentMousePosition.x, currentMousePosition.y, 0));

                // Calcola la differenza
                Vector3 delta = lastWorldPos - currentWorldPos;
                // Panning never changes the camera's depth.
                delta.z = 0;

                // Panning itself does not clamp; the next frame's HandleZoom clamp pulls the
                // camera back inside the board.
                if (delta.sqrMagnitude > 0)
                {
                    // Muovi la camera
                    mainCam.transform.position += delta * panSpeed;

                    targetCameraPosition = mainCam.transform.position;
                }
                // Aggiorna l'ultima posizione del mouse
                lastPanMousePosition = currentMousePosition;
            }
        }

        private void HandleZoom()
        {
            float scroll = Mouse.current.scroll.ReadValue().y;

            if (Mathf.Abs(scroll) > 0.01f)
            {
                // Example: a y scroll of 120 gives scrollAmount 1 and, with zoomSpeed 0.1, lowers
                // the target size by 0.1; scrolling the other way raises it. Values within 0.01 of
                // zero are ignored.
                float scrollAmount = scroll / 120f;
                float zoomFactor = scrollAmount * zoomSpeed;
                targetSize = Mathf.Clamp(targetSize - zoomFactor, minSize, maxSize);
            }

            // Runs every frame even without scrolling, so size changes set by focus also ease in
            // here, and the board clamp runs every frame as well.
            mainCam.orthographicSize = Mathf.Lerp(mainCam.orthographicSize, targetSize, Time.deltaTime * smoothness);
            ClampMainCameraToBoard();
        }

        private void HandleCameraFocus()
        {
            // There is no move while panning or after the focus was dropped.
            if (!hasSelectionFocusTarget || isPanning)
            {
                return;
            }

            // Keeps easing toward the target every frame while the flag is set.
            mainCam.transform.position = Vector3.Lerp(mainCam.transform.position, targetCameraPosition, Time.deltaTime * selectionMoveSmoothness);
            ClampMainCameraToBoard();
        }

        /// <summary>
        /// Sets both targets. The position is the sector's x and y at the camera's current depth,
        /// and the size is the fit size limited to the min-max range. The target position is then
        /// clamped using the new size, so the board edges hold at the final zoom.
        /// </summary>
        private void FocusOnSector(SectorPrefab selectedSector, bool attack)
        {
            focusedSector = selectedSector;

            Vector3 sectorPosition = selectedSector.transform.position;
            targetCameraPosition = new Vector3(sectorPosition.x, sectorPosition.y, mainCam.transform.position.z);
            float fitSize = CalculateSelectionFitSize(selectedSector, attack);
            targetSize = Mathf.Clamp(fitSize, minSize, maxSize);
            targetCameraPosition = ClampCameraPositionToBoard(targetCameraPosition, targetSize);
        }

        private float CalculateSelectionFitSize(SectorPrefab sector, bool attack)
        {
            // Adds a 0.25 margin on each axis around the sector's half extents.
            Vector2 visibleHalfExtents = GetSelectedSectorHalfExtents(sector) + new Vector2(0.25f, 0.25f);
            float requiredSizeByWidth = visibleHalfExtents.x / Mathf.Max(0.0001f, mainCam.aspect);
            // The result is the largest of the configured focus size and the sizes needed to fit
            // the sector by width and by height; the 0.0001 floor avoids dividing by zero.
            // Example: extents 1 by 1 become 1.25 by 1.25; at aspect 16/9 the width needs about
            // 0.70 and the height 1.25, so a selection uses 6.
            return Mathf.Max(attack ? attackZoomSize : selectionZoomSize, Mathf.Max(requiredSizeByWidth, visibleHalfExtents.y));
        }
        //recupera le semi-dimensioni del settore selezionato
        private Vector2 GetSelectedSectorHalfExtents(SectorPrefab sector)
        {
            if (sector == null)
            {
                return Vector2.zero;
            }

            // The first collider found on the sector or its children gives the world extents;
            // without one the view sprite's bounds are used, then a fixed half size of 0.5.
            Collider2D collider = sector.GetComponentInChildren<Collider2D>();
            if (collider != null)
            {
                return collider.bounds.extents;
            }

            SpriteRenderer spriteRenderer = sector.View?.SpriteRenderer;
            return spriteRenderer != null ? spriteRenderer.bounds.extents : (Vector2.one * 0.5f);
        }

        private void ResolveBoardBounds()
        {
            if (boardBoundsResolved) return;


            //tutti i sect della scacchiera
            SectorPrefab[] sectors = UnityEngine.Object.FindObjectsByType<SectorPrefab>(FindObjectsSortMode.None);

            // With no sectors the bounds stay unresolved and are tried again on the next clamp;
            // until then positions pass through unclamped.
            if (sectors == null || sectors.Length == 0) return;

            //primo settore come bound
            Vector3 firstPos = sectors[0].transform.position;
            // Seeding from the first sector gives the min-max loop a real starting value.
            boardMinX = boardMaxX = firstPos.x;
            boardMinY = boardMaxY = firstPos.y;

            //il bound minimo e massimo dove arriva la scacchiera con diversi sect totali
            foreach (SectorPrefab sector in sectors)
            {
                Vector3 p = sector.transform.position;

                if (p.x < boardMinX) boardMinX = p.x;
                if (p.x > boardMaxX) boardMaxX = p.x;
                if (p.y < boardMinY) boardMinY = p.y;
                if (p.y > boardMaxY) boardMaxY = p.y;
            }
            //padding fisso
            boardMinX -= BoardBoundsPadding;
            // Example: sector centres spanning x 0 to 7 give bounds from -1 to 8.
            boardMaxX += BoardBoundsPadding;
            boardMinY -= BoardBoundsPadding;
            boardMaxY += BoardBoundsPadding;
            boardBoundsResolved = true;
        }

        /// <summary>
        /// Clamps a camera centre so a view of the given size stays inside the board; if the view
        /// is wider or taller than the board on an axis, it is centred on that axis instead.
        /// Example: board x -1 to 8 with half width 3 allows centres from 2 to 5; half width 5
        /// forces x to 3.5.
        /// </summary>
        private Vector3 ClampCameraPositionToBoard(Vector3 desiredPos, float orthoSize, bool keepFocusedInView = true)
        {
            if (!boardBoundsResolved) ResolveBoardBounds();
            if (!boardBoundsResolved || mainCam == null) return desiredPos;

            float halfHeight = orthoSize;
            float halfWidth = orthoSize * mainCam.aspect;

            float clampedX = boardMinX + halfWidth <= boardMaxX - halfWidth
                ? Mathf.Clamp(desiredPos.x, boardMinX + halfWidth, boardMaxX - halfWidth)
                : (boardMinX + boardMaxX) * 0.5f;

            float clampedY = boardMinY + halfHeight <= boardMaxY - halfHeight
                ? Mathf.Clamp(desiredPos.y, boardMinY + halfHeight, boardMaxY - halfHeight)
                : (boardMinY + boardMaxY) * 0.5f;

            // The focused sector is then kept inside the view rectangle, and this wins over the
            // board clamp when the two disagree.
            if (keepFocusedInView && focusedSector != null)
            {
                Vector3 focusedPosition = focusedSector.transform.position;
                //mantiene la nave in camera
                clampedX = Mathf.Clamp(clampedX, focusedPosition.x - halfWidth, focusedPosition.x + halfWidth);
                clampedY = Mathf.Clamp(clampedY, focusedPosition.y - halfHeight, focusedPosition.y + halfHeight);
            }

            return new Vector3(clampedX, clampedY, desiredPos.z);
        }

        private void ClampMainCameraToBoard(bool keepSelectedSectorInView = true)
        {
            if (mainCam == null) return;

            // Uses the camera's current size, so during a zoom ease the bounds follow the size
            // reached this frame.
            mainCam.transform.position = ClampCameraPositionToBoard(mainCam.transform.position, mainCam.orthographicSize, keepSelectedSectorInView);
        }

        private void ZoomOnAttackStart(GameObject ship, Animations.CombatRole role)
        {
            // Only the defender side of an attack zooms, and not while the user drags.
            if (role != Animations.CombatRole.Defender || ship == null || isPanning) return;
            SectorPrefab sector = ship.GetComponentInParent<SectorPrefab>();
            if (sector != null)
            {
                // Uses the attack zoom size, 4 by default, so focus is skipped when the camera is
                // already at 4.5 or closer.
                TryFocusOnSector(sector, true);
            }
        }

        private void NormalizeZoom(GameObject ship, Animations.CombatRole role)
        {
            //torna a default
            if (ship == null || mainCam == null || mainCam.orthographicSize <= attackZoomSize - 0.5f) return;

            SectorPrefab sector = ship.GetComponentInParent<SectorPrefab>();

            //mantiene il focus su nave selezionata
            if (sector != null)
            {
                FocusOnSector(sector, false);
            }
        }

        private void CameraShakeTrigger(float duration)
        {
            // Example: a duration of 1 passes 0.5 and 0.125 to ShakeRoutine.
            cameraShake?.ShakeRoutine(mainCam, duration/2, duration / 8);
        }
    }
}
