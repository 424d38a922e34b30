/*
 * Opens and closes an additively loaded pause scene from the human players' pause buttons on the
 * game grid. Opening freezes the grid: it sets timeScale to 0, holds the game manager's movement
 * lock, and disables grid input and camera zoom, saving their previous states. When the pause
 * scene loads, the sceneLoaded callback forces that scene's canvases on top, disables its cameras,
 * wires its named buttons to resume, manual, restart and quit, and applies localization. Resume
 * restores the saved states and unloads the pause scene. A shared _openingOrClosing flag keeps
 * these transitions from running inside one another.
 */
using TelreVia.Logic;
using TelreVia.Sector;
using TelreVia.Ship;
using TelreVia.VFX;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TelreVia.UI
{
    /// <summary>
    /// Pulsante Pausa giocatoreuman (Blue sx / Red dx): apre/chiude <c>Pausa Scene</c>.
    /// I pulsanti possono restare in Game Grid Scene (click sempre raccolto).
    /// Attaccare a un GameObject in Game Grid Scene.
    /// </summary>
    public class HumanPauseMenuButton : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. OnDisable clears it only when it still points at this component, so a
        /// newer instance is not unset by an older one.
        /// </summary>
        public static HumanPauseMenuButton Instance { get; private set; }

        [Tooltip("Nome scena pausa (Build Settings).")]
        [SerializeField]
        private string pauseSceneName = "Pausa Scene";

        [Tooltip("Nome scena di gioco da ricaricare su Restart.")]
        [SerializeField]
        private string gameSceneName = "Game Grid Scene";

        [Tooltip("Nome scena Home caricata da Esci.")]
        [SerializeField]
        private string homeSceneName = "Home Scene";

        [Tooltip("URL del manuale aperto da Settings.")]
        [SerializeField]
        private string manualUrl = "https://manual.game.example/";

        [Tooltip("Pulsante pausa lato Red. Se vuoto, cerca Btn_RedPausa.")]
        [SerializeField]
        private GameObject redPauseButton;

        [Tooltip("Pulsante pausa lato Blue. Se vuoto, cerca Btn_BluePausa.")]
        [SerializeField]
        private GameObject bluePauseButton;

        /// <summary>
        /// Fallback names used to find the pause buttons in loaded scenes when the serialized
        /// references are empty.
        /// </summary>
        private const string RedPauseButtonName = "Btn_RedPausa";
        private const string BluePauseButtonName = "Btn_BluePausa";
        private const string DefaultPauseSceneName = "Pausa Scene";
        private const string DefaultGameSceneName = "Game Grid Scene";
        private const string DefaultHomeSceneName = "Home Scene";
        private const string ManualUrl = "https://manual.game.example/";

        /// <summary>
        /// Layer 5 is Unity's built-in UI layer. Its mask bit is 1 &lt;&lt; 5, which is 32.
        /// </summary>
        private const int UiLayer = 5;

        /// <summary>
        /// Only positive values are saved here, so freezing while timeScale is already 0 does not
        /// overwrite the saved speed with 0.
        /// </summary>
        private float _timeScaleBeforePause = 1f;
        /// <summary>
        /// Tracks whether this component currently holds the game manager's movement lock, so lock
        /// and unlock calls stay paired.
        /// </summary>
        private bool _movementLockHeld;
        /// <summary>
        /// Re-entrancy guard for open, resume, restart and quit. It is reset in each method's
        /// finally block.
        /// </summary>
        private bool _openingOrClosing;
        /// <summary>
        /// Reset on resume, restart and quit so that the next load of the pause scene rewires its
        /// buttons.
        /// </summary>
        private bool _pauseSceneButtonsWired;
        private GameManager _gameManager;
        private GridSectorInput _gridInput;
        /// <summary>
        /// The enabled states saved at freeze time are restored on unfreeze, so components that
        /// were already disabled stay disabled.
        /// </summary>
        private bool _gridInputWasEnabled;
        private MainCameraZoom _cameraZoom;
        private bool _cameraZoomWasEnabled;

        /// <summary>
        /// Runs the localization check here as well as in Start. The second call finds the
        /// component added by the first and does nothing.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            EnsureGameGridLocalization();
        }

        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Finds the scene components and button references before changing visibility and wiring
        /// listeners, because those steps read these fields.
        /// </summary>
        private void Start()
        {
            _gameManager = FindFirstObjectByType<GameManager>();
            _gridInput = FindFirstObjectByType<GridSectorInput>();
            _cameraZoom = FindFirstObjectByType<MainCameraZoom>();
            ResolveButtonRefs();
            EnsureHostCanvasCanReceiveClicks(redPauseButton);
            EnsureHostCanvasCanReceiveClicks(bluePauseButton);
            EnsureGameGridLocalization();
            ApplyHumanVisibility();
            WireHumanPauseButtons();
            // Forces an immediate canvas update so the visibility changes take effect this frame.
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// Adds a GameGridLocalizationManager to this object only when none exists anywhere.
        /// </summary>
        private void EnsureGameGridLocalization()
        {
            if (FindFirstObjectByType<GameGridLocalizationManager>() != null)
            {
                return;
            }

            gameObject.AddComponent<GameGridLocalizationManager>();
        }

        private void Update()
        {
            // Escape closes the pause menu, but only while it is open and no transition is in
            // progress.
            if (IsPauseOpen && !_openingOrClosing && Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                ResumeGame();
                return;
            }

            // Detects pause clicks by hit-testing the mouse position here, in addition to the
            // onClick listeners wired in Start.
            if (Mouse.current == null || !Mouse.current.leftButton.wasPressedThisFrame)
            {
                return;
            }

            if (IsPauseOpen || _openingOrClosing)
            {
                return;
            }

            // Inactive buttons never match, so a hidden side's button cannot open the pause menu.
            if (IsClickOnActivePauseButton(redPauseButton) || IsClickOnActivePauseButton(bluePauseButton))
            {
                OpenPause();
            }
        }

        /// <summary>
        /// Derived from the loaded scenes rather than from a stored flag.
        /// </summary>
        public bool IsPauseOpen => IsPauseSceneLoaded();

        /// <summary>
        /// Returns without doing anything if a transition is running, the pause scene is already
        /// loaded, or the scene cannot be loaded from the build.
        /// </summary>
        public void OpenPause()
        {
            if (_openingOrClosing || IsPauseSceneLoaded())
            {
                return;
            }

            if (!Application.CanStreamedLevelBeLoaded(pauseSceneName))
            {
                Debug.LogError($"[HumanPauseMenuButton] Scena '{pauseSceneName}' non è nei Build Settings.");
                return;
            }

            // The grid is frozen before the additive load is requested, so gameplay input is
            // blocked from this point on.
            _openingOrClosing = true;
            try
            {
                FreezeGameGrid();
                SceneManager.LoadScene(pauseSceneName, LoadSceneMode.Additive);
            }
            finally
            {
                _openingOrClosing = false;
            }
        }

        public void ClosePause()
        {
            ResumeGame();
        }

        public void ResumeGame()
        {
            if (_openingOrClosing)
            {
                return;
            }

            _openingOrClosing = true;
            try
            {
                // Clearing this flag lets the next pause-scene load wire its fresh button
                // instances.
                _pauseSceneButtonsWired = false;

                // Makes the game scene the active scene again before the pause scene is unloaded,
                // when the game scene is valid and loaded.
                Scene gameScene = SceneManager.GetSceneByName(gameSceneName);
                if (gameScene.IsValid() && gameScene.isLoaded)
                {
                    SceneManager.SetActiveScene(gameScene);
                }

                UnfreezeGameGrid();

                if (IsPauseSceneLoaded())
                {
                    // The unload is asynchronous, and it is only requested when the pause scene is
                    // loaded.
                    SceneManager.UnloadSceneAsync(pauseSceneName);
                }
            }
            finally
            {
                _openingOrClosing = false;
            }
        }

        /// <summary>
        /// Uses the serialized address trimmed of spaces, or the constant when the field is blank
        /// or whitespace.
        /// </summary>
        public void OpenManual()
        {
            Application.OpenURL(string.IsNullOrWhiteSpace(manualUrl) ? ManualUrl : manualUrl.Trim());
        }

        /// <summary>
        /// Ricarica la Game Grid.
        /// </summary>
        public void RestartGame()
        {
            if (_openingOrClosing)
            {
                return;
            }

            _openingOrClosing = true;
            try
            {
                // Clears the pause state without calling the game manager. The timeScale reset
                // below matters because Time.timeScale is global and would otherwise stay at 0
                // after the Single load.
                _pauseSceneButtonsWired = false;
                _movementLockHeld = false;
                // Reset before the build check, so even a failed load leaves time running.
                Time.timeScale = 1f;

                if (!Application.CanStreamedLevelBeLoaded(gameSceneName))
                {
                    Debug.LogError($"[HumanPauseMenuButton] Scena '{gameSceneName}' non è nei Build Settings.");
                    return;
                }

                SceneManager.LoadScene(gameSceneName, LoadSceneMode.Single);
            }
            finally
            {
                _openingOrClosing = false;
            }
        }

        /// <summary>
        /// Torna alla Home (Single).
        /// </summary>
        public void QuitGame()
        {
            if (_openingOrClosing)
            {
                return;
            }

            _openingOrClosing = true;
            try
            {
                _pauseSceneButtonsWired = false;
                _movementLockHeld = false;
                Time.timeScale = 1f;

                if (!Application.CanStreamedLevelBeLoaded(homeSceneName))
                {
                    Debug.LogError($"[HumanPauseMenuButton] Scena '{homeSceneName}' non è nei Build Settings.");
                    return;
                }

                SceneManager.LoadScene(homeSceneName, LoadSceneMode.Single);
            }
            finally
            {
                _openingOrClosing = false;
            }
        }

        /// <summary>
        /// Reacts only to the pause scene. Other scene loads are ignored.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != pauseSceneName)
            {
                return;
            }

            PreparePauseScene(scene);
            WirePauseSceneButtons(scene);
            // A localization failure is logged as a warning. The buttons are already wired by this
            // point, so the menu still works.
            try
            {
                EnsurePauseLocalization(scene);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[HumanPauseMenuButton] Localizzazione menù pausa non applicata: {e.Message}");
            }
        }

        /// <summary>
        /// Disables the pause scene's cameras and turns every canvas, including inactive ones, into
        /// a screen-space overlay at sorting order 5000. This draws the menu above the grid's
        /// canvases.
        /// </summary>
        private void PreparePauseScene(Scene scene)
        {
            GameObject[] roots = scene.GetRootGameObjects();
            for (int r = 0; r < roots.Length; r++)
            {
                GameObject root = roots[r];
                foreach (Camera cam in root.GetComponentsInChildren<Camera>(true))
                {
                    cam.enabled = false;
                }

                foreach (Canvas canvas in root.GetComponentsInChildren<Canvas>(true))
                {
                    canvas.enabled = true;
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    canvas.overrideSorting = true;
                    canvas.sortingOrder = 5000;

                    // A canvas without a GraphicRaycaster cannot receive clicks, so one is added
                    // where missing.
                    if (canvas.GetComponent<GraphicRaycaster>() == null)
                    {
                        canvas.gameObject.AddComponent<GraphicRaycaster>();
                    }

                    var rt = canvas.GetComponent<RectTransform>();
                    // Only root canvases are stretched to fill the screen. Nested canvases keep
                    // their own layout.
                    if (rt != null && rt.parent == null)
                    {
                        StretchFullscreen(rt);
                    }
                }
            }

            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// Reapplies the locale if a PauseLocalizationManager already exists in this pause scene.
        /// Otherwise it attaches one to a host root and applies the locale.
        /// </summary>
        private static void EnsurePauseLocalization(Scene scene)
        {
            var manager = FindFirstObjectByType<PauseLocalizationManager>();
            if (manager != null && manager.gameObject.scene == scene)
            {
                manager.ApplyCurrentLocale();
                return;
            }

            GameObject[] roots = scene.GetRootGameObjects();
            GameObject host = null;
            for (int i = 0; i < roots.Length; i++)
            {
                // The host is the first root whose name contains "Pause" or that has a Canvas,
                // else the first root. A scene with no roots gets no manager.
                if (roots[i].name.Contains("Pause") || roots[i].GetComponent<Canvas>() != null)
                {
                    host = roots[i];
                    break;
                }
            }

            if (host == null && roots.Length > 0)
            {
                host = roots[0];
            }

            if (host == null)
            {
                return;
            }

            PauseLocalizationManager m = host.GetComponent<PauseLocalizationManager>() ??
                host.AddComponent<PauseLocalizationManager>();
            m.ApplyCurrentLocale();
        }

        /// <summary>
        /// Looks up each button name under every root of the pause scene. A name missing from a
        /// root is skipped.
        /// </summary>
        private void WirePauseSceneButtons(Scene scene)
        {
            if (_pauseSceneButtonsWired)
            {
                return;
            }

            GameObject[] roots = scene.GetRootGameObjects();
            foreach (GameObject root in roots)
            {
                Transform t = root.transform;
                // Two names each map to resume and to the manual, and one name each maps to
                // restart and quit.
                WireNamed(t, "Btn_Pause2", ResumeGame);
                WireNamed(t, "Btn_ClosePage", ResumeGame);
                WireNamed(t, "Btn_Site", OpenManual);
                WireNamed(t, "Button (2)", OpenManual);
                WireNamed(t, "Btn_Pause1", RestartGame);
                WireNamed(t, "Btn_PauseQuit", QuitGame);
            }

            _pauseSceneButtonsWired = true;
        }

        /// <summary>
        /// Saves the previous timeScale and the enabled states, then disables grid input and camera
        /// zoom. Each component is searched for again if its reference is null.
        /// </summary>
        private void FreezeGameGrid()
        {
            if (Time.timeScale > 0f)
            {
                _timeScaleBeforePause = Time.timeScale;
            }

            Time.timeScale = 0f;
            // The game manager's movement lock is taken here as well as setting timeScale to 0.
            HoldMovementLock(true);

            if (_gridInput == null)
            {
                _gridInput = FindFirstObjectByType<GridSectorInput>();
            }

            if (_gridInput != null)
            {
                _gridInputWasEnabled = _gridInput.enabled;
                _gridInput.enabled = false;
            }

            if (_cameraZoom == null)
            {
                _cameraZoom = FindFirstObjectByType<MainCameraZoom>();
            }

            if (_cameraZoom != null)
            {
                _cameraZoomWasEnabled = _cameraZoom.enabled;
                _cameraZoom.enabled = false;
            }
        }

        /// <summary>
        /// Restores the saved enabled states, releases the movement lock, and returns time to the
        /// saved speed. A saved 1.5 is restored as 1.5, and a non-positive value falls back to 1.
        /// </summary>
        private void UnfreezeGameGrid()
        {
            if (_gridInput != null)
            {
                _gridInput.enabled = _gridInputWasEnabled;
            }

            if (_cameraZoom != null)
            {
                _cameraZoom.enabled = _cameraZoomWasEnabled;
            }

            HoldMovementLock(false);
            Time.timeScale = _timeScaleBeforePause > 0f ? _timeScaleBeforePause : 1f;
        }

        /// <summary>
        /// Calls SetMovementInputLock only when the requested state differs from _movementLockHeld.
        /// Repeated holds or releases do nothing, and if no GameManager is found, nothing happens
        /// at all.
        /// </summary>
        private void HoldMovementLock(bool hold)
        {
            if (_gameManager == null)
            {
                _gameManager = FindFirstObjectByType<GameManager>();
            }

            if (_gameManager == null)
            {
                return;
            }

            if (hold && !_movementLockHeld)
            {
                _gameManager.SetMovementInputLock(true);
                _movementLockHeld = true;
            }
            else if (!hold && _movementLockHeld)
            {
                _gameManager.SetMovementInputLock(false);
                _movementLockHeld = false;
            }
        }

        /// <summary>
        /// Scans every scene the SceneManager knows about for a loaded scene with the pause scene's
        /// name.
        /// </summary>
        private bool IsPauseSceneLoaded()
        {
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (scene.isLoaded && scene.name == pauseSceneName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// With no MatchSetupConfig, the Red button is shown and the Blue button is hidden.
        /// Otherwise each side follows its human flag.
        /// </summary>
        private void ApplyHumanVisibility()
        {
            MatchSetupConfig cfg = FindFirstObjectByType<MatchSetupConfig>();
            bool redHuman = cfg == null || cfg.RedIsHuman;
            bool blueHuman = cfg != null && cfg.BlueIsHuman;

            SetButtonVisible(redPauseButton, redHuman);
            SetButtonVisible(bluePauseButton, blueHuman);
        }

        private void WireHumanPauseButtons()
        {
            WireButton(redPauseButton, OpenPause);
            WireButton(bluePauseButton, OpenPause);
        }

        /// <summary>
        /// Only empty references are resolved by name, so serialized assignments take priority.
        /// </summary>
        private void ResolveButtonRefs()
        {
            if (redPauseButton == null)
            {
                redPauseButton = FindSceneObject(RedPauseButtonName);
            }

            if (bluePauseButton == null)
            {
                bluePauseButton = FindSceneObject(BluePauseButtonName);
            }
        }

        /// <summary>
        /// Anchors the rect to the full parent area with zero offsets, unit scale and no rotation.
        /// </summary>
        private static void StretchFullscreen(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Adds a GraphicRaycaster to the button's parent canvas if it has none. For a camera-space
        /// canvas, it also adds the UI layer to that camera's culling mask so the canvas is drawn.
        /// </summary>
        private static void EnsureHostCanvasCanReceiveClicks(GameObject buttonRoot)
        {
            if (buttonRoot == null)
            {
                return;
            }

            Canvas canvas = buttonRoot.GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return;
            }

            if (canvas.GetComponent<GraphicRaycaster>() == null)
            {
                canvas.gameObject.AddComponent<GraphicRaycaster>();
            }

            if (canvas.renderMode == RenderMode.ScreenSpaceCamera && canvas.worldCamera != null)
            {
                canvas.worldCamera.cullingMask |= 1 << UiLayer;
            }
        }

        /// <summary>
        /// Returns true only for an active button with a RectTransform whose rectangle contains the
        /// current mouse position.
        /// </summary>
        private bool IsClickOnActivePauseButton(GameObject buttonRoot)
        {
            if (buttonRoot == null || !buttonRoot.activeInHierarchy)
            {
                return false;
            }

            RectTransform rt = buttonRoot.GetComponent<RectTransform>();
            if (rt == null)
            {
                return false;
            }

            Canvas canvas = buttonRoot.GetComponentInParent<Canvas>();
            Camera cam = null;
            // Overlay canvases need a null camera for the screen-point test. Other render modes
            // use the canvas's world camera.
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                cam = canvas.worldCamera;
            }

            Vector2 mousePos = Mouse.current.position.ReadValue();
            return RectTransformUtility.RectangleContainsScreenPoint(rt, mousePos, cam);
        }

        /// <summary>
        /// Sets both the active state and the Button's interactable flag, so a hidden button is
        /// also non-interactive.
        /// </summary>
        private static void SetButtonVisible(GameObject buttonRoot, bool visible)
        {
            if (buttonRoot == null)
            {
                return;
            }

            buttonRoot.SetActive(visible);

            // Uses a Button on the root itself first, then the first one among its children,
            // including inactive children.
            Button btn = buttonRoot.GetComponent<Button>() ?? buttonRoot.GetComponentInChildren<Button>(true);
            if (btn != null)
            {
                btn.interactable = visible;
            }
        }

        /// <summary>
        /// Removing the listener before adding it keeps repeated wiring from registering the same
        /// action twice.
        /// </summary>
        private static void WireButton(GameObject buttonRoot, UnityEngine.Events.UnityAction action)
        {
            if (buttonRoot == null)
            {
                return;
            }

            Button btn = buttonRoot.GetComponent<Button>() ?? buttonRoot.GetComponentInChildren<Button>(true);
            if (btn == null)
            {
                return;
            }

            btn.onClick.RemoveListener(action);
            btn.onClick.AddListener(action);
        }

        private static void WireNamed(Transform root, string objectName, UnityEngine.Events.UnityAction action)
        {
            Transform t = FindChild(root, objectName);
            if (t == null)
            {
                return;
            }

            Button btn = t.GetComponent<Button>() ?? t.GetComponentInChildren<Button>(true);
            if (btn == null)
            {
                return;
            }

            btn.onClick.RemoveListener(action);
            btn.onClick.AddListener(action);
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive objects and asset objects. The
        /// scene validity check keeps only objects that belong to a scene, and the first match is
        /// returned.
        /// </summary>
        private static GameObject FindSceneObject(string objectName)
        {
            foreach (Transform t in Resources.FindObjectsOfTypeAll<Transform>())
            {
                if (t == null || t.name != objectName)
                {
                    continue;
                }

                if (t.gameObject.scene.IsValid())
                {
                    return t.gameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first search that checks the root itself first and returns the first match in that
        /// order, or null.
        /// </summary>
        private static Transform FindChild(Transform root, string objectName)
        {
            if (root == null)
            {
                return null;
            }

            if (root.name == objectName)
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChild(root.GetChild(i), objectName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
