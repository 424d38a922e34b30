/*
 * Fills the pause menu's title and button texts from a string table and keeps them current when
 * the locale changes. Awake picks the table, finds any unassigned text fields by object name under
 * this object, and points five LocalizedString entries at their keys. Each time the component is
 * enabled, a coroutine waits for localization to finish initializing, then attaches the
 * StringChanged handlers and refreshes them. Disabling removes the handlers. Localization failures
 * are caught and logged as warnings, leaving the current texts unchanged.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

public class PauseLocalizationManager : MonoBehaviour
{
    /// <summary>
    /// Used when the inspector table reference has no collection name.
    /// </summary>
    private const string DefaultTableName = "GameTexts";

    [Header("UI Menù Pausa")]
    [SerializeField] private TextMeshProUGUI pauseTitle;
    [Tooltip("Testo di Btn_Site (Manuale e Feedback).")]
    [SerializeField] private TextMeshProUGUI pauseSite;
    [SerializeField] private TextMeshProUGUI pauseRestart;
    [SerializeField] private TextMeshProUGUI pauseResume;
    [SerializeField] private TextMeshProUGUI pauseQuit;

    [Header("Configurazione Tabella")]
    [Tooltip("Tabella stringhe (es. GameTexts). Se vuoto, usa GameTexts.")]
    [SerializeField] private TableReference defaultTable;

    /// <summary>
    /// Created once and re-pointed with SetReference. The same instances are reused across enable
    /// cycles, so the handlers can be removed from the objects they were added to.
    /// </summary>
    private readonly LocalizedString localizedTitle = new LocalizedString();
    private readonly LocalizedString localizedSite = new LocalizedString();
    private readonly LocalizedString localizedRestart = new LocalizedString();
    private readonly LocalizedString localizedResume = new LocalizedString();
    private readonly LocalizedString localizedQuit = new LocalizedString();

    /// <summary>
    /// Tracks whether the five handlers are attached, so Subscribe and Unsubscribe each act at most
    /// once per cycle.
    /// </summary>
    private bool _subscribed;

    private void Awake()
    {
        EnsureTable();
        AutoBindFromHierarchy();
        BindLocalizedStrings();
    }

    private void OnEnable()
    {
        StartCoroutine(ApplyCurrentLocaleRoutine());
    }

    private void OnDisable()
    {
        Unsubscribe();
    }

    /// <summary>
    /// Public entry point that rebinds and refreshes only when initialization has succeeded and a
    /// locale is selected.
    /// </summary>
    public void ApplyCurrentLocale()
    {
        if (!IsLocalizationReady())
        {
            AsyncOperationHandle<LocalizationSettings>? init = SafeInitializationOperation();
            // An initialization still in progress is not an error, so no warning is logged. The
            // enable coroutine waits on this same operation and calls back when it finishes.
            if (init.HasValue && !init.Value.IsDone)
            {
                return;
            }

            Debug.LogWarning("[PauseLocalizationManager] Localization non pronta (init fallita o nessuna locale). Testi della pausa lasciati invariati.");
            return;
        }

        try
        {
            // Repeating the Awake steps is harmless. EnsureTable and AutoBindFromHierarchy only
            // fill empty values, and SetReference re-points the same keys.
            EnsureTable();
            AutoBindFromHierarchy();
            BindLocalizedStrings();
            Subscribe();
            RefreshAll();
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[PauseLocalizationManager] Impossibile applicare la lingua: {e.Message}");
        }
    }

    private System.Collections.IEnumerator ApplyCurrentLocaleRoutine()
    {
        // A null result means the operation could not be read. In that case, as when the operation
        // is already done, the routine moves straight on.
        AsyncOperationHandle<LocalizationSettings>? init = SafeInitializationOperation();
        if (init.HasValue && !init.Value.IsDone)
        {
            yield return init.Value;
        }

        // The object may have been disabled while waiting. OnDisable has already run Unsubscribe
        // by then, so subscribing now would leave handlers attached.
        if (!isActiveAndEnabled)
        {
            yield break;
        }

        ApplyCurrentLocale();
    }

    /// <summary>
    /// Nullable so callers can tell an unavailable operation, whose exception is logged, from one
    /// still running.
    /// </summary>
    private static AsyncOperationHandle<LocalizationSettings>? SafeInitializationOperation()
    {
        try
        {
            return LocalizationSettings.InitializationOperation;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[PauseLocalizationManager] InitializationOperation non disponibile: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Ready means a valid, finished and successful initialization plus a selected locale. Any
    /// exception counts as not ready.
    /// </summary>
    private static bool IsLocalizationReady()
    {
        try
        {
            AsyncOperationHandle<LocalizationSettings> init = LocalizationSettings.InitializationOperation;
            if (!init.IsValid() || !init.IsDone)
            {
                return false;
            }

            if (init.Status != AsyncOperationStatus.Succeeded)
            {
                return false;
            }

            return LocalizationSettings.SelectedLocale != null;
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    private void EnsureTable()
    {
        // The string assignment converts to a table reference by collection name.
        if (string.IsNullOrEmpty(defaultTable.TableCollectionName))
        {
            defaultTable = DefaultTableName;
        }
    }

    private void BindLocalizedStrings()
    {
        // Entry keys looked up in the chosen table, one per text field.
        localizedTitle.SetReference(defaultTable, "pause_title");
        localizedSite.SetReference(defaultTable, "pause_site");
        localizedRestart.SetReference(defaultTable, "pause_restart");
        localizedResume.SetReference(defaultTable, "pause_resume");
        localizedQuit.SetReference(defaultTable, "pause_quit");
    }

    private void Subscribe()
    {
        if (_subscribed)
        {
            return;
        }

        // Handlers are attached only after initialization has succeeded. In any other state this
        // is a no-op and _subscribed stays false.
        if (!IsLocalizationReady())
        {
            return;
        }

        try
        {
            localizedTitle.StringChanged += UpdatePauseTitle;
            localizedSite.StringChanged += UpdatePauseSite;
            localizedRestart.StringChanged += UpdatePauseRestart;
            localizedResume.StringChanged += UpdatePauseResume;
            localizedQuit.StringChanged += UpdatePauseQuit;
            // Set only after all five additions have completed.
            _subscribed = true;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[PauseLocalizationManager] Subscribe della lingua fallita: {e.Message}");
        }
    }

    private void Unsubscribe()
    {
        if (!_subscribed)
        {
            return;
        }

        localizedTitle.StringChanged -= UpdatePauseTitle;
        localizedSite.StringChanged -= UpdatePauseSite;
        localizedRestart.StringChanged -= UpdatePauseRestart;
        localizedResume.StringChanged -= UpdatePauseResume;
        localizedQuit.StringChanged -= UpdatePauseQuit;

        _subscribed = false;
    }

    private void RefreshAll()
    {
        if (!IsLocalizationReady())
        {
            return;
        }

        try
        {
            // Fetches each string again for the current locale, which raises StringChanged and
            // writes the texts.
            localizedTitle.RefreshString();
            localizedSite.RefreshString();
            localizedRestart.RefreshString();
            localizedResume.RefreshString();
            localizedQuit.RefreshString();
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[PauseLocalizationManager] Refresh dei testi della pausa fallito: {e.Message}");
        }
    }

    private void AutoBindFromHierarchy()
    {
        Transform root = transform;

        // Only fields left empty in the inspector are searched for, so manual assignments are
        // never replaced.
        if (pauseSite == null)
        {
            // The second name is tried only when no node named Btn_Site is found or it has no text
            // component.
            pauseSite = FindTmpUnderNamed(root, "Btn_Site")
                     ?? FindTmpUnderNamed(root, "Button (2)");
        }

        if (pauseRestart == null)
        {
            pauseRestart = FindTmpUnderNamed(root, "Btn_Pause1");
        }

        if (pauseResume == null)
        {
            pauseResume = FindTmpUnderNamed(root, "Btn_Pause2");
        }

        if (pauseQuit == null)
        {
            pauseQuit = FindTmpUnderNamed(root, "Btn_PauseQuit");
        }

        if (pauseTitle == null)
        {
            pauseTitle = FindTitleTmp(root);
        }
    }

    /// <summary>
    /// Takes the first text component in hierarchy order, inactive ones included, that has no
    /// Button on its object or a parent. The root's own text is checked first.
    /// </summary>
    private static TextMeshProUGUI FindTitleTmp(Transform root)
    {
        foreach (TextMeshProUGUI tmp in root.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            if (tmp == null)
            {
                continue;
            }

            if (tmp.GetComponentInParent<UnityEngine.UI.Button>() != null)
            {
                continue;
            }

            return tmp;
        }

        return null;
    }

    private static TextMeshProUGUI FindTmpUnderNamed(Transform root, string objectName)
    {
        Transform node = FindChild(root, objectName);
        if (node == null)
        {
            return null;
        }

        // Returns the first text on the found node or below it, inactive ones included, or null
        // when there is none.
        return node.GetComponentInChildren<TextMeshProUGUI>(true);
    }

    /// <summary>
    /// The same pre-order name search as in the menu controller: the root is tested before its
    /// children.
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

    /// <summary>
    /// Each handler receives the localized string and writes it only if its text field was found or
    /// assigned.
    /// </summary>
    private void UpdatePauseTitle(string text)
    {
        if (pauseTitle != null)
        {
            pauseTitle.text = text;
        }
    }

    private void UpdatePauseSite(string text)
    {
        if (pauseSite != null)
        {
            pauseSite.text = text;
        }
    }

    private void UpdatePauseRestart(string text)
    {
        if (pauseRestart != null)
        {
            pauseRestart.text = text;
        }
    }

    private void UpdatePauseResume(string text)
    {
        if (pauseResume != null)
        {
            pauseResume.text = text;
        }
    }

    private void UpdatePauseQuit(string text)
    {
        if (pauseQuit != null)
        {
            pauseQuit.text = text;
        }
    }
}
