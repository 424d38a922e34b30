/*
 * Builds and shows the end-of-match pop-up. It fills a one-line localized title and a
 * caller-supplied body, resizes the pop-up's own RectTransform around that text, and wires a
 * single close button that returns to the home scene. Child references are set in the inspector
 * or, when missing, looked up by fixed child names; this lookup runs on Awake and again on every
 * ShowMessage. ShowMessage sets the text first and then lays out, so the text can be measured at
 * its final content.
 */
using TelreVia.Grid;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Pop-up fine partita: Home auto-sized al testo (titolo + corpo) e centrato.
/// </summary>
namespace TelreVia.UI
{
    public class MatchEndPopupView : MonoBehaviour
    {
        /// <summary>
        /// Scene loaded by Close; it must be in Build Settings, or Close only destroys the pop-up.
        /// </summary>
        [SerializeField] private string homeSceneName = "Home Scene";

        private const string DefaultHomeSceneName = "Home Scene";
        private const float HorizontalPadding = 120f;
        private const float TopPadding = 64f;
        private const float BottomPadding = 40f;
        private const float TitleBodyGap = 18f;
        private const float BodyButtonGap = 24f;
        private const float TitleBarGap = 10f;
        private const float TitleBarHeight = 16f;
        private const float MinContentWidth = 280f;
        private const float MaxContentWidth = 560f;
        private const float TitleFontMax = 54f;
        private const float TitleFontMin = 28f;

        [SerializeField] private TextMeshProUGUI titleText;
        [SerializeField] private TextMeshProUGUI bodyText;
        [SerializeField] private Button closeButton;
        [SerializeField] private TextMeshProUGUI closeLabel;

        /// <summary>
        /// Optional title bar strip, found only by child name; it adds height to the layout only
        /// while it is active.
        /// </summary>
        private RectTransform _titleBar;

        /// <summary>
        /// Prepares the references and the button once the component wakes; ShowMessage repeats
        /// both steps, so a call made before Awake still works.
        /// </summary>
        private void Awake()
        {
            ResolveRefsIfNeeded();
            ConfigureCloseButton();
        }

        /// <summary>Mostra titolo e corpo già localizzati e adatta la Home al testo.</summary>
        public void ShowMessage(string localizedBody)
        {
            // Repeated so the references and the button listener are ready even when this runs
            // before Awake; both helpers can run more than once.
            ResolveRefsIfNeeded();
            ConfigureCloseButton();

            if (titleText != null)
            {
                // Sets no-wrap and the 28–54 auto-size range before the text is assigned, so the
                // first mesh build already uses them.
                ApplyTitleOneLineInsideBounds(titleText);
                titleText.alignment = TextAlignmentOptions.Center;
                titleText.text = GameGridLocalizationManager.Text("panel_nova_gravity");
            }

            if (bodyText != null)
            {
                bodyText.textWrappingMode = TextWrappingModes.Normal;
                bodyText.overflowMode = TextOverflowModes.Overflow;
                bodyText.alignment = TextAlignmentOptions.Center;
                // A null or empty body becomes an empty string, so the body measures zero height
                // and the button moves up under the title.
                bodyText.text = string.IsNullOrEmpty(localizedBody) ? string.Empty : localizedBody;
            }

            // Must come after both texts are set, because the sizes come from the texts' preferred
            // values.
            LayoutToContent();
        }

        public void ShowVictory(string localizedBody) => ShowMessage(localizedBody);
        public void ShowDraw(string localizedBody) => ShowMessage(localizedBody);

        public void Close()
        {
            // Restores normal time in case the match paused the game; otherwise the next scene
            // would start frozen.
            Time.timeScale = 1f;
            if (!Application.CanStreamedLevelBeLoaded(homeSceneName))
            {
                Debug.LogError($"[MatchEndPopupView] Scena '{homeSceneName}' non è nei Build Settings.");
                Destroy(gameObject);
                return;
            }

            // Single mode unloads the current scene, pop-up included.
            SceneManager.LoadScene(homeSceneName, LoadSceneMode.Single);
        }

        /// <summary>Ridimensiona la Home attorno al titolo e al corpo, poi bottone sotto il corpo.</summary>
        private void LayoutToContent()
        {
            // A pop-up that is not a UI RectTransform has nothing to size, so layout is skipped.
            RectTransform panel = transform as RectTransform;
            if (panel == null)
            {
                return;
            }

            // Brings rects up to date before the text is measured.
            Canvas.ForceUpdateCanvases();

            float bodyPreferredWidth = 0f;
            float bodyPreferredHeight = 0f;
            if (bodyText != null)
            {
                bodyText.ForceMeshUpdate();
                // The body's unwrapped width is limited to 280–560, e.g. 400 stays 400 and 900
                // becomes 560; its height is then measured with wrapping at that width.
                bodyPreferredWidth = Mathf.Clamp(
                    Mathf.Max(bodyText.GetPreferredValues(bodyText.text).x, MinContentWidth),
                    MinContentWidth,
                    MaxContentWidth);
                bodyPreferredHeight = bodyText.GetPreferredValues(bodyText.text, bodyPreferredWidth, 0f).y;
            }

            float buttonWidth = 0f;
            float buttonHeight = 0f;
            RectTransform buttonRect = closeButton != null ? closeButton.transform as RectTransform : null;
            if (buttonRect != null)
            {
                buttonWidth = buttonRect.sizeDelta.x;
                buttonHeight = buttonRect.sizeDelta.y;
            }

            // Content width is the widest of body, button and 280, capped at 560; a button wider
            // than 560 lifts the cap so the button still fits, e.g. a 600-wide button gives 600.
            float contentWidth = Mathf.Max(bodyPreferredWidth, buttonWidth, MinContentWidth);
            contentWidth = Mathf.Min(contentWidth, MaxContentWidth);
            if (buttonWidth > contentWidth)
            {
                contentWidth = buttonWidth;
            }

            // Fallback height used when there is no title; otherwise only a starting size for the
            // first measure.
            float titleHeight = 67.5f;

            if (titleText != null)
            {
                ApplyTitleOneLineInsideBounds(titleText);
                RectTransform titleRect = titleText.rectTransform;
                titleRect.anchorMin = new Vector2(0.5f, 0.5f);
                titleRect.anchorMax = new Vector2(0.5f, 0.5f);
                titleRect.pivot = new Vector2(0.5f, 0.5f);
                // The title is first given the final width so auto-size picks its font for that
                // width; after the mesh update the height becomes at least 1.2 × font size, e.g.
                // 64.8 at size 54.
                titleRect.sizeDelta = new Vector2(contentWidth, titleHeight);
                titleText.ForceMeshUpdate();

                titleHeight = Mathf.Max(titleText.preferredHeight, titleText.fontSize * 1.2f);
                titleRect.sizeDelta = new Vector2(contentWidth, titleHeight);
            }

            bool showTitleBar = _titleBar != null && _titleBar.gameObject.activeSelf;
            float titleBarBlockHeight = showTitleBar ? TitleBarGap + TitleBarHeight : 0f;

            // Stacks the blocks from top to bottom, e.g. 64.8 + 26 (bar) + 18 + 100 + 24 + 60 =
            // 292.8.
            float contentHeight = titleHeight
                + titleBarBlockHeight
                + TitleBodyGap
                + bodyPreferredHeight
                + BodyButtonGap
                + buttonHeight;

            // Adds 120 on each side and 64 + 40 vertically, e.g. width 400 → 640 and height 292.8
            // → 396.8.
            float panelWidth = contentWidth + (HorizontalPadding * 2f);
            float panelHeight = contentHeight + TopPadding + BottomPadding;

            panel.anchorMin = new Vector2(0.5f, 0.5f);
            panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(panelWidth, panelHeight);

            // With a centered pivot, y = 0 is the panel's middle; the top of the content is half
            // the height minus the top padding, e.g. 198.4 − 64 = 134.4, so the title's center is
            // 134.4 − 32.4 = 102.
            float contentTop = panelHeight * 0.5f - TopPadding;
            float titleCenterY = contentTop - (titleHeight * 0.5f);

            if (titleText != null)
            {
                titleText.rectTransform.anchoredPosition = new Vector2(0f, titleCenterY);
            }

            float titleBlockBottom = contentTop - titleHeight;
            if (showTitleBar)
            {
                titleBlockBottom -= TitleBarGap;
                float barCenterY = titleBlockBottom - (TitleBarHeight * 0.5f);
                _titleBar.anchorMin = new Vector2(0.5f, 0.5f);
                _titleBar.anchorMax = new Vector2(0.5f, 0.5f);
                _titleBar.pivot = new Vector2(0.5f, 0.5f);
                _titleBar.sizeDelta = new Vector2(contentWidth, TitleBarHeight);
                _titleBar.anchoredPosition = new Vector2(0f, barCenterY);
                titleBlockBottom -= TitleBarHeight;
            }

            titleBlockBottom -= TitleBodyGap;
            float bodyCenterY = titleBlockBottom - (bodyPreferredHeight * 0.5f);

            if (bodyText != null)
            {
                RectTransform bodyRect = bodyText.rectTransform;
                bodyRect.anchorMin = new Vector2(0.5f, 0.5f);
                bodyRect.anchorMax = new Vector2(0.5f, 0.5f);
                bodyRect.pivot = new Vector2(0.5f, 0.5f);
                bodyRect.sizeDelta = new Vector2(contentWidth, bodyPreferredHeight);
                bodyRect.anchoredPosition = new Vector2(0f, bodyCenterY);
            }

            if (buttonRect != null)
            {
                // The button sits on the bottom padding and not directly under the body; since the
                // panel height already includes every block, this leaves exactly BodyButtonGap
                // between them, e.g. −198.4 + 40 + 30 = −128.4.
                float buttonCenterY = -panelHeight * 0.5f + BottomPadding + (buttonHeight * 0.5f);
                buttonRect.anchorMin = new Vector2(0.5f, 0.5f);
                buttonRect.anchorMax = new Vector2(0.5f, 0.5f);
                buttonRect.pivot = new Vector2(0.5f, 0.5f);
                buttonRect.anchoredPosition = new Vector2(0f, buttonCenterY);
            }
        }

        /// <summary>
        /// Fills only null references, searching direct children by fixed names; the label is the
        /// button's first TextMeshProUGUI child, including inactive ones.
        /// </summary>
        private void ResolveRefsIfNeeded()
        {
            if (titleText == null)
            {
                Transform titleTransform = transform.Find("Text (TMP) (3)");
                if (titleTransform != null)
                {
                    titleText = titleTransform.GetComponent<TextMeshProUGUI>();
                }
            }

            if (bodyText == null)
            {
                Transform bodyTransform = transform.Find("Text (TMP) (2)");
                if (bodyTransform != null)
                {
                    bodyText = bodyTransform.GetComponent<TextMeshProUGUI>();
                }
            }

            if (closeButton == null)
            {
                Transform buttonTransform = transform.Find("Btn03Cyan");
                if (buttonTransform != null)
                {
                    closeButton = buttonTransform.GetComponent<Button>();
                }
            }

            if (closeLabel == null && closeButton != null)
            {
                closeLabel = closeButton.GetComponentInChildren<TextMeshProUGUI>(true);
            }

            if (_titleBar == null)
            {
                Transform barTransform = transform.Find("Window001_CyanTitle");
                if (barTransform != null)
                {
                    _titleBar = barTransform as RectTransform;
                }
            }
        }

        /// <summary>
        /// Hides two other buttons when they exist, so only the cyan close button is left on
        /// screen.
        /// </summary>
        private void ConfigureCloseButton()
        {
            SetChildActive("Btn03Yellow", false);
            SetChildActive("Btn_CloseWindow03", false);

            if (closeButton == null)
            {
                return;
            }

            closeButton.gameObject.SetActive(true);

            if (closeLabel != null)
            {
                closeLabel.text = GameGridLocalizationManager.Text("panel_close");
            }

            // Removing before adding keeps exactly one Close listener, even though this runs on
            // Awake and on every ShowMessage.
            closeButton.onClick.RemoveListener(Close);
            closeButton.onClick.AddListener(Close);
        }

        private void SetChildActive(string childName, bool active)
        {
            Transform child = transform.Find(childName);
            if (child != null)
            {
                child.gameObject.SetActive(active);
            }
        }

        /// <summary>Titolo sempre su una riga, auto-fit dentro la larghezza della Home già calcolata.</summary>
        private static void ApplyTitleOneLineInsideBounds(TextMeshProUGUI title)
        {
            if (title == null)
            {
                return;
            }

            // With no wrap and auto-size, a long title shrinks down to size 28 and is then cut
            // with an ellipsis.
            title.textWrappingMode = TextWrappingModes.NoWrap;
            title.overflowMode = TextOverflowModes.Ellipsis;
            title.enableAutoSizing = true;
            title.fontSizeMin = TitleFontMin;
            title.fontSizeMax = TitleFontMax;
        }
    }
}
