/*
 * Drives the side panel that shows the selected ship's title and description and the hovered
 * sector's coordinate breakdown. It has three modes: normal ship info, a "select unit" prompt that
 * reapplies itself when the locale changes, and an AI-reasoning view. The AI view moves the
 * description into a scroll view built at run time and locks out normal ship updates.
 * CacheLayoutRefs records the description's original parent and rect values once in Awake, and
 * RestoreNormalLayout uses them to undo the scroll view. The lock flag and the prompt flag decide
 * which public calls take effect.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using TelreVia.Grid;

namespace TelreVia.UI
{
    public class UIActionPanelManager : MonoBehaviour
    {
        // Variabili per collegare i componenti di testo del vostro pannello
        [Header("Componenti UI Interni al Pannello")]
        [SerializeField] private TextMeshProUGUI ShipTitle;
        [SerializeField] private TextMeshProUGUI ShipDescription;
        [SerializeField] private TextMeshProUGUI sectorCoordinate;
        [SerializeField] private TextMeshProUGUI SectorDescription;

        /// <summary>
        /// While true, UpdateTextsShip, WaitForSelectUnit and ClearText() do nothing; only
        /// ReleaseAiDebugLock or ClearText(true) clears it.
        /// </summary>
        private bool _retainAiDebugUntilNextSelection;
        /// <summary>
        /// Marks the select-unit prompt as shown, so a locale change knows to rewrite it.
        /// </summary>
        private bool _awaitingUnitSelection;
        /// <summary>
        /// Keeps the handler from being added twice and tells Unsubscribe whether there is anything
        /// to remove.
        /// </summary>
        private bool _subscribedToLocale;

        private void Awake()
        {
            // Records the original layout before anything can change it; the forced clear then
            // drops any leftover lock or prompt state.
            CacheLayoutRefs();
            ClearText(true);
        }

        private void OnEnable()
        {
            // The manager instance may not exist yet at this point; WaitForSelectUnit tries again
            // later.
            TrySubscribeLocale();
        }

        private void OnDisable()
        {
            UnsubscribeLocale();
        }

        // --- FUNZIONI DIRETTE PER AGGIORNARE IL PANNELLO ---

        /// <summary>
        /// Funzione per impostare il titolo e la descrizione della Nave Selezionata.
        /// </summary>
        public void UpdateTextsShip(string newTitle, string newDescription)
        {
            if (_retainAiDebugUntilNextSelection)
            {
                return;
            }

            // Real ship data ends the prompt and puts the description back out of the AI scroll
            // view.
            _awaitingUnitSelection = false;
            RestoreNormalLayout();

            if (ShipTitle != null)
            {
                ShipTitle.text = newTitle;
            }

            if (ShipDescription != null)
            {
                ShipDescription.text = newDescription;
            }
        }

        /// <summary>
        /// Ends AI mode without touching the texts; the next normal update then overwrites them.
        /// </summary>
        public void ReleaseAiDebugLock()
        {
            _retainAiDebugUntilNextSelection = false;
            RestoreNormalLayout();
        }

        /// <summary>
        /// Not blocked by the AI lock; while AI mode hides the sector texts, they are still updated
        /// and reappear with the new values once the layout is restored.
        /// </summary>
        public void UpdateCoordinate(string newCoordinate, string newDescription)
        {
            if (sectorCoordinate != null)
            {
                sectorCoordinate.text = newCoordinate;
            }

            if (SectorDescription != null)
            {
                // An empty coordinate clears the description and skips parsing, which is how
                // ClearText resets it.
                if (string.IsNullOrEmpty(newCoordinate))
                {
                    SectorDescription.text = string.Empty;
                    return;
                }

                var components = GridCoordinates.GetCoordinateComponents(newCoordinate);

                // Three localized lines for radius, direction and index, followed by the caller's
                // description on the fourth line.
                SectorDescription.text =
                    GameGridLocalizationManager.Text("panel_coord_radius", components.radial) + "\n" +
                    GameGridLocalizationManager.Text("panel_coord_direction", components.direction) + "\n" +
                    GameGridLocalizationManager.Text("panel_coord_index", components.indexToken) + "\n" +
                    newDescription;
            }
        }

        public void WaitForSelectUnit()
        {
            if (_retainAiDebugUntilNextSelection)
            {
                return;
            }

            // Subscribes here as well, in case the localization manager did not exist yet when
            // OnEnable ran.
            TrySubscribeLocale();
            _awaitingUnitSelection = true;
            ApplySelectUnitPrompt();
        }

        private void ApplySelectUnitPrompt()
        {
            RestoreNormalLayout();

            if (ShipTitle != null)
            {
                ShipTitle.text = ResolveSelectUnitTitle();
            }

            if (ShipDescription != null)
            {
                ShipDescription.text = ResolveSelectUnitBody();
            }
        }

        /// <summary>
        /// Uses the manager's ready title unless it is empty or still equals its key; in that case
        /// it falls back to a fresh Text lookup of the same key.
        /// </summary>
        private static string ResolveSelectUnitTitle()
        {
            GameGridLocalizationManager loc = GameGridLocalizationManager.Instance;
            if (loc != null && !string.IsNullOrEmpty(loc.SelectUnitTitle)
                && loc.SelectUnitTitle != "grid_select_unit_title")
            {
                return loc.SelectUnitTitle;
            }

            return GameGridLocalizationManager.Text("grid_select_unit_title");
        }

        /// <summary>
        /// Same fallback as the title, for the body key.
        /// </summary>
        private static string ResolveSelectUnitBody()
        {
            GameGridLocalizationManager loc = GameGridLocalizationManager.Instance;
            if (loc != null && !string.IsNullOrEmpty(loc.SelectUnitBody)
                && loc.SelectUnitBody != "grid_select_unit_body")
            {
                return loc.SelectUnitBody;
            }

            return GameGridLocalizationManager.Text("grid_select_unit_body");
        }

        private void TrySubscribeLocale()
        {
            if (_subscribedToLocale)
            {
                return;
            }

            GameGridLocalizationManager loc = GameGridLocalizationManager.Instance;
            if (loc == null)
            {
                return;
            }

            loc.LocaleApplied += OnLocaleApplied;
            _subscribedToLocale = true;
        }

        private void UnsubscribeLocale()
        {
            if (!_subscribedToLocale)
            {
                return;
            }

            // The flag is cleared even when the manager is already gone, so a later enable can
            // subscribe again.
            GameGridLocalizationManager loc = GameGridLocalizationManager.Instance;
            if (loc != null)
            {
                loc.LocaleApplied -= OnLocaleApplied;
            }

            _subscribedToLocale = false;
        }

        private void OnLocaleApplied()
        {
            RefreshSelectUnitPromptIfWaiting();
        }

        /// <summary>
        /// Public so callers can refresh the prompt directly; it does nothing unless the prompt is
        /// showing and AI mode is off.
        /// </summary>
        public void RefreshSelectUnitPromptIfWaiting()
        {
            if (!_awaitingUnitSelection || _retainAiDebugUntilNextSelection)
            {
                return;
            }

            ApplySelectUnitPrompt();
        }

        public void ShowAiReasoningInfo(string shipLabel, string reasoningText)
        {
            // Caching is a no-op after Awake; AI mode is entered before the scroll view is built,
            // so the normal-mode setters stay locked.
            CacheLayoutRefs();
            _awaitingUnitSelection = false;
            _retainAiDebugUntilNextSelection = true;
            EnsureAiScrollLayout();

            if (ShipTitle != null)
            {
                // Lets a long ship label wrap to at most three lines, ending with an ellipsis.
                ShipTitle.textWrappingMode = TextWrappingModes.Normal;
                ShipTitle.overflowMode = TextOverflowModes.Ellipsis;
                ShipTitle.maxVisibleLines = 3;
                ShipTitle.text = shipLabel ?? string.Empty;
            }

            if (ShipDescription != null)
            {
                ShipDescription.richText = true;
                ShipDescription.overflowMode = TextOverflowModes.Overflow;
                ShipDescription.text = reasoningText ?? string.Empty;
                // Must follow the text assignment, because the content height comes from the new
                // text's preferred height.
                RefreshAiContentHeight();
            }
        }

        public void ClearText()
        {
            ClearText(false);
        }

        /// <summary>
        /// Passing true clears even while AI mode is locked; the sector texts are always reset as
        /// well, through UpdateCoordinate with an empty coordinate.
        /// </summary>
        public void ClearText(bool force)
        {
            if (!force && _retainAiDebugUntilNextSelection)
            {
                return;
            }

            _awaitingUnitSelection = false;
            _retainAiDebugUntilNextSelection = false;
            RestoreNormalLayout();

            if (ShipTitle != null)
            {
                ShipTitle.text = string.Empty;
            }

            if (ShipDescription != null)
            {
                ShipDescription.text = string.Empty;
            }

            UpdateCoordinate(string.Empty, string.Empty);
        }


        #region AI reasoning scroll

        /// <summary>
        /// Width of the generated scrollbar, cut from the right edge of the scroll area.
        /// </summary>
        private const float AiScrollbarWidth = 14f;

        private bool _aiScrollActive;
        private bool _layoutCached;

        private RectTransform _shipDescRect;
        private RectTransform _panelRootRect;
        private Transform _shipDescOriginalParent;
        private int _shipDescOriginalSiblingIndex;
        /// <summary>
        /// Original layout of the description, captured once and written back by
        /// RestoreNormalLayout.
        /// </summary>
        private Vector2 _shipDescSizeDelta;
        private Vector2 _shipDescAnchoredPos;
        private Vector2 _shipDescAnchorMin;
        private Vector2 _shipDescAnchorMax;
        private Vector2 _shipDescPivot;
        private TextOverflowModes _shipDescOverflow;
        private GameObject _sectorCoordinateGo;
        private GameObject _sectorDescriptionGo;
        private GameObject _aiScrollRoot;
        private RectTransform _aiContentRect;
        private ScrollRect _aiScrollRect;

        /// <summary>
        /// Runs its body only once; the flag is set even when ShipDescription is missing, so later
        /// calls never capture a layout that has already been moved.
        /// </summary>
        private void CacheLayoutRefs()
        {
            if (_layoutCached)
            {
                return;
            }

            _layoutCached = true;

            if (ShipDescription != null)
            {
                _shipDescRect = ShipDescription.rectTransform;
                _shipDescOriginalParent = _shipDescRect.parent;
                _shipDescOriginalSiblingIndex = _shipDescRect.GetSiblingIndex();
                _shipDescSizeDelta = _shipDescRect.sizeDelta;
                _shipDescAnchoredPos = _shipDescRect.anchoredPosition;
                _shipDescAnchorMin = _shipDescRect.anchorMin;
                _shipDescAnchorMax = _shipDescRect.anchorMax;
                _shipDescPivot = _shipDescRect.pivot;
                _shipDescOverflow = ShipDescription.overflowMode;
                _panelRootRect = _shipDescRect.parent as RectTransform;
            }

            if (sectorCoordinate != null)
            {
                _sectorCoordinateGo = sectorCoordinate.gameObject;
            }

            if (SectorDescription != null)
            {
                _sectorDescriptionGo = SectorDescription.gameObject;
            }
        }

        /// <summary>
        /// Hides the sector texts on every call but builds the scroll hierarchy only when it is not
        /// already active; it needs the cached description and its parent RectTransform.
        /// </summary>
        private void EnsureAiScrollLayout()
        {
            if (_shipDescRect == null || _panelRootRect == null)
            {
                return;
            }

            if (_sectorCoordinateGo != null)
            {
                _sectorCoordinateGo.SetActive(false);
            }

            if (_sectorDescriptionGo != null)
            {
                _sectorDescriptionGo.SetActive(false);
            }

            if (_aiScrollActive)
            {
                return;
            }

            float topInset = ComputeAiScrollTopInset();

            _aiScrollRoot = new GameObject("AiReasoningScroll", typeof(RectTransform));
            RectTransform scrollRect = _aiScrollRoot.GetComponent<RectTransform>();
            scrollRect.SetParent(_panelRootRect, false);
            // Horizontally matches the description's anchors and width; vertically it stretches
            // over the parent, leaving topInset at the top and 16 at the bottom. For example,
            // topInset 100 gives sizeDelta.y −116 and y offset −42, so the area runs from 100
            // below the top to 16 above the bottom.
            scrollRect.anchorMin = new Vector2(_shipDescAnchorMin.x, 0f);
            scrollRect.anchorMax = new Vector2(_shipDescAnchorMax.x, 1f);
            scrollRect.pivot = new Vector2(_shipDescPivot.x, 0.5f);
            scrollRect.anchoredPosition = new Vector2(
                _shipDescAnchoredPos.x,
                (16f - topInset) * 0.5f);
            scrollRect.sizeDelta = new Vector2(
                _shipDescSizeDelta.x,
                -(topInset + 16f));

            ScrollRect scrollRectComponent = _aiScrollRoot.AddComponent<ScrollRect>();
            scrollRectComponent.horizontal = false;
            scrollRectComponent.vertical = true;
            scrollRectComponent.movementType = ScrollRect.MovementType.Clamped;
            scrollRectComponent.scrollSensitivity = 40f;
            _aiScrollRect = scrollRectComponent;

            // RectMask2D clips the description to the viewport while it scrolls.
            GameObject viewportObj = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            RectTransform viewport = viewportObj.GetComponent<RectTransform>();
            viewport.SetParent(scrollRect, false);
            viewport.anchorMin = new Vector2(0f, 0f);
            viewport.anchorMax = new Vector2(1f, 1f);
            viewport.offsetMin = Vector2.zero;
            viewport.offsetMax = Vector2.zero;

            // The description itself becomes the scroll content: it is anchored to the top, spans
            // the viewport's full width, and keeps its original height until
            // RefreshAiContentHeight grows it.
            _shipDescRect.SetParent(viewport, false);
            _shipDescRect.anchorMin = new Vector2(0f, 1f);
            _shipDescRect.anchorMax = new Vector2(1f, 1f);
            _shipDescRect.pivot = new Vector2(0.5f, 1f);
            _shipDescRect.anchoredPosition = Vector2.zero;
            _shipDescRect.sizeDelta = new Vector2(0f, _shipDescSizeDelta.y);
            _aiContentRect = _shipDescRect;

            GameObject scrollbarObj = new GameObject(
                "Scrollbar",
                typeof(RectTransform),
                typeof(Image),
                typeof(Scrollbar));
            RectTransform scrollbarRect = scrollbarObj.GetComponent<RectTransform>();
            scrollbarRect.SetParent(scrollRect, false);
            scrollbarRect.anchorMin = new Vector2(1f, 0f);
            scrollbarRect.anchorMax = new Vector2(1f, 1f);
            scrollbarRect.pivot = new Vector2(1f, 0.5f);
            scrollbarRect.offsetMin = new Vector2(-AiScrollbarWidth, 0f);
            scrollbarRect.offsetMax = new Vector2(0f, 0f);
            scrollbarObj.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);

            GameObject handleObj = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            RectTransform handleRect = handleObj.GetComponent<RectTransform>();
            handleRect.SetParent(scrollbarRect, false);
            handleRect.anchorMin = Vector2.zero;
            handleRect.anchorMax = Vector2.one;
            handleRect.offsetMin = Vector2.zero;
            handleRect.offsetMax = Vector2.zero;
            handleObj.GetComponent<Image>().color = new Color(0.75f, 0.85f, 0.95f, 0.85f);

            Scrollbar scrollbar = scrollbarObj.GetComponent<Scrollbar>();
            // With bottom-to-top direction, value 1 and normalized position 1 both mean the top of
            // the text.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handleObj.GetComponent<Image>();
            scrollbar.value = 1f;

            scrollRectComponent.viewport = viewport;
            scrollRectComponent.content = _shipDescRect;
            scrollRectComponent.verticalScrollbar = scrollbar;
            // The bar hides, and the viewport takes its width, whenever the text fits without
            // scrolling.
            scrollRectComponent.verticalScrollbarVisibility =
                ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            scrollRectComponent.verticalNormalizedPosition = 1f;

            _aiScrollActive = true;
        }

        /// <summary>
        /// Lascia spazio sotto lo stesso titolo unità (distanza dal bordo inferiore del titolo al bordo superiore del Panel).
        /// </summary>
        private float ComputeAiScrollTopInset()
        {
            // Starts 12 below the title's bottom edge; if that distance is not positive, it falls
            // back to at least 80, or the description's original offset from the top when that is
            // larger.
            if (ShipTitle != null)
            {
                float titleBottomFromPanelTop = GetRectBottomFromPanelTop(ShipTitle.rectTransform);
                if (titleBottomFromPanelTop > 0f)
                {
                    return titleBottomFromPanelTop + 12f;
                }
            }

            return Mathf.Max(80f, -_shipDescAnchoredPos.y);
        }

        /// <summary>
        /// For a top-anchored rect, the distance comes from its own values, e.g. y −40, height 60,
        /// pivot 0.5 → 40 + 30 = 70. Otherwise it takes the bottom-left world corner and measures
        /// from the parent's top edge in the parent's space; it returns 0 when there is no rect or
        /// parent.
        /// </summary>
        private static float GetRectBottomFromPanelTop(RectTransform rt)
        {
            if (rt == null)
            {
                return 0f;
            }

            if (Mathf.Approximately(rt.anchorMin.y, 1f) && Mathf.Approximately(rt.anchorMax.y, 1f))
            {
                return -rt.anchoredPosition.y + rt.rect.height * rt.pivot.y;
            }

            RectTransform parent = rt.parent as RectTransform;
            if (parent == null)
            {
                return 0f;
            }

            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Vector3 bottomLeftLocal = parent.InverseTransformPoint(corners[0]);
            return parent.rect.yMax - bottomLeftLocal.y;
        }

        private void RefreshAiContentHeight()
        {
            if (!_aiScrollActive || ShipDescription == null || _aiContentRect == null)
            {
                return;
            }

            ShipDescription.ForceMeshUpdate();
            // Content is never shorter than the original box and has 8 units of slack, e.g.
            // original 120 and text 300 → 308.
            float preferredHeight = Mathf.Max(_shipDescSizeDelta.y, ShipDescription.preferredHeight + 8f);
            _aiContentRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, preferredHeight);

            if (_aiScrollRect != null)
            {
                // Scrolls back to the top for each new text; the canvas update then applies the
                // new content size at once.
                _aiScrollRect.verticalNormalizedPosition = 1f;
                Canvas.ForceUpdateCanvases();
            }
        }

        private void RestoreNormalLayout()
        {
            // The description is moved back before the scroll root is destroyed, so it is not
            // destroyed along with it. The sibling index is clamped to the current child count.
            if (_aiScrollActive && _shipDescRect != null && _shipDescOriginalParent != null)
            {
                _shipDescRect.SetParent(_shipDescOriginalParent, false);
                _shipDescRect.SetSiblingIndex(Mathf.Clamp(_shipDescOriginalSiblingIndex, 0, _shipDescOriginalParent.childCount));
                _shipDescRect.anchorMin = _shipDescAnchorMin;
                _shipDescRect.anchorMax = _shipDescAnchorMax;
                _shipDescRect.pivot = _shipDescPivot;
                _shipDescRect.anchoredPosition = _shipDescAnchoredPos;
                _shipDescRect.sizeDelta = _shipDescSizeDelta;

                if (ShipDescription != null)
                {
                    ShipDescription.overflowMode = _shipDescOverflow;
                }

                if (_aiScrollRoot != null)
                {
                    Destroy(_aiScrollRoot);
                    _aiScrollRoot = null;
                }

                _aiScrollRect = null;
                _aiContentRect = null;
                _aiScrollActive = false;
            }

            // Runs in every mode, so the sector texts are visible again even when no scroll view
            // was built.
            if (_sectorCoordinateGo != null)
            {
                _sectorCoordinateGo.SetActive(true);
            }

            if (_sectorDescriptionGo != null)
            {
                _sectorDescriptionGo.SetActive(true);
            }
        }

        #endregion
    }
}
