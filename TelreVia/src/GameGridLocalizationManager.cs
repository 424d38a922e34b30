/*
 * Keeps the GameGrid scene's HUD text in the active locale and offers a static lookup for gameplay
 * messages. Awake claims the static instance, fills in the table reference, finds unassigned
 * labels in the scene and binds seven keys. OnEnable subscribes and, once localization has
 * initialized, refreshes every string. Each StringChanged handler either writes straight to a
 * bound TextMeshProUGUI, or stores the text in a public property and tells the FactionUIDisplay
 * and UIActionPanelManager objects to redraw. Faction titles from a MatchSetupConfig, when one
 * exists and returns a non-empty name, take the place of the localized faction labels.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using TelreVia;
using TelreVia.UI;

/// <summary>
/// Translates the GameGrid scene via Unity Localization.
/// Sets explicit TableReference on each LocalizedString, pushes strings directly
/// to the bound TMP components and can fall back to scene discovery by name.
/// Gameplay calls Text(key, args) for runtime messages.
/// </summary>
public class GameGridLocalizationManager : MonoBehaviour
{
    /// <summary>
    /// Table read by Text, and used by EnsureTable when the inspector leaves the table reference
    /// empty.
    /// </summary>
    private const string DefaultTableName = "GameTexts";

    [Header("Pulsanti Menu")]
    [SerializeField] private TextMeshProUGUI menuRed;
    [SerializeField] private TextMeshProUGUI menuBlue;

    [Header("Etichette fazione pannelli")]
    [SerializeField] private TextMeshProUGUI redFactionLabel;
    [SerializeField] private TextMeshProUGUI blueFactionLabel;

    [Header("Configurazione Tabella")]
    [SerializeField] private TableReference defaultTable;

    /// <summary>
    /// Created once per component and re-pointed by BindLocalizedStrings; being readonly, the
    /// StringChanged subscriptions always refer to these same objects.
    /// </summary>
    private readonly LocalizedString localizedMenu = new LocalizedString();
    private readonly LocalizedString localizedRedFaction = new LocalizedString();
    private readonly LocalizedString localizedBlueFaction = new LocalizedString();
    private readonly LocalizedString localizedRedTeam = new LocalizedString();
    private readonly LocalizedString localizedBlueTeam = new LocalizedString();
    private readonly LocalizedString localizedSelectTitle = new LocalizedString();
    private readonly LocalizedString localizedSelectBody = new LocalizedString();

    /// <summary>
    /// Last text delivered for each key; empty until the matching StringChanged handler has run.
    /// </summary>
    public string RedTeamLabel { get; private set; } = string.Empty;
    public string BlueTeamLabel { get; private set; } = string.Empty;
    public string SelectUnitTitle { get; private set; } = string.Empty;
    public string SelectUnitBody { get; private set; } = string.Empty;

    /// <summary>
    /// Set by the most recently awakened instance and cleared only by that same instance when it is
    /// disabled.
    /// </summary>
    public static GameGridLocalizationManager Instance { get; private set; }

    /// <summary>
    /// Raised by each team or select-unit string update, so one full refresh can raise it up to
    /// four times.
    /// </summary>
    public event Action LocaleApplied;

    /// <summary>
    /// Names taken from MatchSetupConfig; an empty value means the localized faction label is shown
    /// instead.
    /// </summary>
    private string _redTitleOverride = string.Empty;
    private string _blueTitleOverride = string.Empty;
    /// <summary>
    /// Guards Subscribe and Unsubscribe so handlers are never added twice, since both OnEnable and
    /// ApplyCurrentLocale subscribe.
    /// </summary>
    private bool _subscribed;

    private void Awake()
    {
        Instance = this;
        EnsureTable();
        AutoBindFromScene();
        BindLocalizedStrings();
    }

    private void OnEnable()
    {
        Subscribe();
        StartCoroutine(ApplyCurrentLocaleRoutine());
    }

    private void OnDisable()
    {
        Unsubscribe();
        // Clears the shared instance only if it is this one, so disabling an older copy does not
        // wipe a newer one.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Localizes a runtime message with fallback to the raw key when loading fails.
    /// </summary>
    public static string Text(string key, params object[] args)
    {
        // Starts as the key itself, so any failed lookup returns the key, formatted with args if
        // it has placeholders.
        string template = key;
        try
        {
            // Before initialization finishes no lookup is attempted and the key is used as is.
            if (LocalizationSettings.InitializationOperation.IsDone)
            {
                string localized = LocalizationSettings.StringDatabase.GetLocalizedString(
                    DefaultTableName, key);
                // Empty results and results containing the missing-translation marker text are
                // rejected, keeping the key.
                if (!string.IsNullOrEmpty(localized) &&
                    localized.IndexOf("No translation found", StringComparison.Ordinal) < 0)
                {
                    template = localized;
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[GameGridLocalization] '{key}' non disponibile: {ex.Message}");
        }

        // Without args the template is returned untouched, so literal braces in it need no
        // escaping.
        if (args == null || args.Length == 0)
        {
            return template;
        }

        try
        {
            // Example: template "Turn {0}" with args {3} gives "Turn 3"; a template that
            // references {1} with only one arg throws FormatException and is returned unformatted.
            return string.Format(template, args);
        }
        catch (FormatException)
        {
            return template;
        }
    }

    /// <summary>
    /// Re-applies HUD text for the active locale.
    /// </summary>
    public void ApplyCurrentLocale()
    {
        // Repeats the whole Awake setup so labels assigned or spawned since then are picked up;
        // Subscribe does nothing if already subscribed.
        EnsureTable();
        AutoBindFromScene();
        BindLocalizedStrings();
        Subscribe();
        RefreshAll();
    }

    private IEnumerator ApplyCurrentLocaleRoutine()
    {
        // ApplyCurrentLocale runs only after the initialization operation has completed.
        yield return LocalizationSettings.InitializationOperation;
        ApplyCurrentLocale();
    }

    private void EnsureTable()
    {
        // TableReference converts implicitly from a string, so an empty inspector value falls back
        // to the GameTexts table.
        if (string.IsNullOrEmpty(defaultTable.TableCollectionName))
        {
            defaultTable = DefaultTableName;
        }
    }

    private void BindLocalizedStrings()
    {
        // Both pause buttons share this one key; OnMenuChanged writes the text to each of them.
        localizedMenu.SetReference(defaultTable, "pause_menu");
        localizedRedFaction.SetReference(defaultTable, "grid_red_faction");
        localizedBlueFaction.SetReference(defaultTable, "grid_blue_faction");
        localizedRedTeam.SetReference(defaultTable, "grid_red_team");
        localizedBlueTeam.SetReference(defaultTable, "grid_blue_team");
        localizedSelectTitle.SetReference(defaultTable, "grid_select_unit_title");
        localizedSelectBody.SetReference(defaultTable, "grid_select_unit_body");
    }

    private void Subscribe()
    {
        if (_subscribed)
        {
            return;
        }

        localizedMenu.StringChanged += OnMenuChanged;
        localizedRedFaction.StringChanged += OnRedFactionChanged;
        localizedBlueFaction.StringChanged += OnBlueFactionChanged;
        localizedRedTeam.StringChanged += OnRedTeamChanged;
        localizedBlueTeam.StringChanged += OnBlueTeamChanged;
        localizedSelectTitle.StringChanged += OnSelectTitleChanged;
        localizedSelectBody.StringChanged += OnSelectBodyChanged;

        _subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!_subscribed)
        {
            return;
        }

        localizedMenu.StringChanged -= OnMenuChanged;
        localizedRedFaction.StringChanged -= OnRedFactionChanged;
        localizedBlueFaction.StringChanged -= OnBlueFactionChanged;
        localizedRedTeam.StringChanged -= OnRedTeamChanged;
        localizedBlueTeam.StringChanged -= OnBlueTeamChanged;
        localizedSelectTitle.StringChanged -= OnSelectTitleChanged;
        localizedSelectBody.StringChanged -= OnSelectBodyChanged;

        _subscribed = false;
    }

    private void RefreshAll()
    {
        // Each refresh makes the string report its text through StringChanged, which drives the
        // handlers below.
        localizedMenu.RefreshString();
        localizedRedFaction.RefreshString();
        localizedBlueFaction.RefreshString();
        localizedRedTeam.RefreshString();
        localizedBlueTeam.RefreshString();
        localizedSelectTitle.RefreshString();
        localizedSelectBody.RefreshString();
        // Runs after the refreshes. If they report synchronously, this step then overwrites the
        // faction labels with the override. If they report later, the handlers read the override
        // already stored here.
        ApplyConfiguredTitles();
    }

    private void ApplyConfiguredTitles()
    {
        // Without a MatchSetupConfig in the scene, both overrides become empty and the localized
        // faction text is used.
        MatchSetupConfig setup = FindFirstObjectByType<MatchSetupConfig>();
        _redTitleOverride = setup != null
            ? setup.DisplayName(TelreVia.Ship.Faction.Red)
            : string.Empty;
        _blueTitleOverride = setup != null
            ? setup.DisplayName(TelreVia.Ship.Faction.Blue)
            : string.Empty;

        if (redFactionLabel != null && !string.IsNullOrEmpty(_redTitleOverride))
        {
            redFactionLabel.text = _redTitleOverride;
        }

        if (blueFactionLabel != null && !string.IsNullOrEmpty(_blueTitleOverride))
        {
            blueFactionLabel.text = _blueTitleOverride;
        }
    }

    private void AutoBindFromScene()
    {
        if (menuRed == null)
        {
            menuRed = FindTmpUnderNamed("Btn_RedPausa");
        }

        if (menuBlue == null)
        {
            menuBlue = FindTmpUnderNamed("Btn_BluePausa");
        }

        // Faction labels are found by their current text rather than by object name, so this only
        // works while that text still contains the words; once bound, a field is not searched
        // again.
        if (redFactionLabel == null || blueFactionLabel == null)
        {
            TextMeshProUGUI[] all = FindObjectsByType<TextMeshProUGUI>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

            // The first label containing both "Red" and "Faction" (any case) binds to red; the
            // else-if keeps one label from binding to both sides.
            foreach (TextMeshProUGUI tmp in all)
            {
                // Objects whose scene is not valid are skipped.
                if (tmp == null || !tmp.gameObject.scene.IsValid())
                {
                    continue;
                }

                string label = tmp.text ?? string.Empty;
                if (redFactionLabel == null &&
                    label.IndexOf("Red", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    label.IndexOf("Faction", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    redFactionLabel = tmp;
                }
                else if (blueFactionLabel == null &&
                         label.IndexOf("Blue", StringComparison.OrdinalIgnoreCase) >= 0 &&
                         label.IndexOf("Faction", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    blueFactionLabel = tmp;
                }
            }
        }
    }

    private void OnMenuChanged(string text)
    {
        if (menuRed != null)
        {
            menuRed.text = text;
        }

        if (menuBlue != null)
        {
            menuBlue.text = text;
        }
    }

    private void OnRedFactionChanged(string text)
    {
        if (redFactionLabel == null)
        {
            return;
        }

        // A non-empty configured title always takes the place of the localized text.
        redFactionLabel.text = string.IsNullOrEmpty(_redTitleOverride)
            ? text
            : _redTitleOverride;
    }

    private void OnBlueFactionChanged(string text)
    {
        if (blueFactionLabel == null)
        {
            return;
        }

        blueFactionLabel.text = string.IsNullOrEmpty(_blueTitleOverride)
            ? text
            : _blueTitleOverride;
    }

    private void OnRedTeamChanged(string text)
    {
        RedTeamLabel = text;
        // The property is set before notifying, so anything that reads it during the refresh sees
        // the new text.
        NotifyFactionDisplays();
        LocaleApplied?.Invoke();
    }

    private void OnBlueTeamChanged(string text)
    {
        BlueTeamLabel = text;
        NotifyFactionDisplays();
        LocaleApplied?.Invoke();
    }

    private void OnSelectTitleChanged(string text)
    {
        SelectUnitTitle = text;
        NotifySelectUnitPanels();
        LocaleApplied?.Invoke();
    }

    private void OnSelectBodyChanged(string text)
    {
        SelectUnitBody = text;
        NotifySelectUnitPanels();
        LocaleApplied?.Invoke();
    }

    private static void NotifyFactionDisplays()
    {
        FactionUIDisplay[] displays = FindObjectsByType<FactionUIDisplay>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        foreach (FactionUIDisplay display in displays)
        {
            // Inactive displays are refreshed as well, because the search includes them.
            display?.RefreshLocalizedLabels();
        }
    }

    private static void NotifySelectUnitPanels()
    {
        UIActionPanelManager[] panels = FindObjectsByType<UIActionPanelManager>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        foreach (UIActionPanelManager panel in panels)
        {
            // Inactive panels are included too.
            panel?.RefreshSelectUnitPromptIfWaiting();
        }
    }

    private static TextMeshProUGUI FindTmpUnderNamed(string objectName)
    {
        // FindObjectsOfTypeAll also returns inactive objects and assets; the scene check below
        // drops anything not in a valid scene.
        Transform[] roots = Resources.FindObjectsOfTypeAll<Transform>();
        foreach (Transform t in roots)
        {
            if (t == null || t.name != objectName)
            {
                continue;
            }

            if (!t.gameObject.scene.IsValid())
            {
                continue;
            }

            // The first scene object with the name decides the result. That is its first
            // TextMeshProUGUI, on itself or a child and inactive ones included, or null, and no
            // further objects are searched.
            return t.GetComponentInChildren<TextMeshProUGUI>(true);
        }

        return null;
    }
}
