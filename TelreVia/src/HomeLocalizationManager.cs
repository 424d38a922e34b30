/*
 * Binds five Home menu labels to localized keys and rewrites each label whenever its string
 * reports new text. Awake sets the table and key on each LocalizedString, OnEnable adds the
 * handlers that receive the text, and OnDisable removes them, so labels only change while the
 * component is enabled.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using TMPro;

/// <summary>
/// Localizes the Home scene menu texts.
/// Uses TextMeshProUGUI to display translated strings on buttons.
/// </summary>
public class HomeLocalizationManager : MonoBehaviour
{
    [Header("UI Menù Principale")]
    [SerializeField] private TextMeshProUGUI menuStart;
    [SerializeField] private TextMeshProUGUI menuFormation;
    [SerializeField] private TextMeshProUGUI menuOption;
    [SerializeField] private TextMeshProUGUI menuAbout;
    [SerializeField] private TextMeshProUGUI menuQuit;

    /// <summary>
    /// One LocalizedString per button; the handlers below are registered on these exact instances.
    /// </summary>
    private LocalizedString localizedStart = new LocalizedString();
    private LocalizedString localizedFormation = new LocalizedString();
    private LocalizedString localizedOption = new LocalizedString();
    private LocalizedString localizedAbout = new LocalizedString();
    private LocalizedString localizedQuit = new LocalizedString();

    /// <summary>
    /// Used as is: unlike the GameGrid manager, there is no fallback table when this is left empty.
    /// </summary>
    [Header("Configurazione Tabella")]
    [SerializeField] private TableReference defaultTable;

    private void Awake()
    {
        // Configura la tabella e la chiave su ogni LocalizedString
        localizedStart.SetReference(defaultTable, "menu_start");
        localizedFormation.SetReference(defaultTable, "menu_formation");
        localizedOption.SetReference(defaultTable, "menu_option");
        localizedAbout.SetReference(defaultTable, "menu_about");
        localizedQuit.SetReference(defaultTable, "menu_quit");
    }

    /// <summary>
    /// Adding a StringChanged handler makes a LocalizedString load its text and call the handler,
    /// and call it again after each locale change, so this also fills the labels on first enable.
    /// </summary>
    private void OnEnable()
    {
        localizedStart.StringChanged += UpdateMenuStart;
        localizedFormation.StringChanged += UpdateMenuFormation;
        localizedOption.StringChanged += UpdateMenuOption;
        localizedAbout.StringChanged += UpdateMenuAbout;
        localizedQuit.StringChanged += UpdateMenuQuit;
    }

    /// <summary>
    /// Removes exactly the handlers OnEnable added, so enable and disable cycles never stack
    /// duplicate handlers.
    /// </summary>
    private void OnDisable()
    {
        localizedStart.StringChanged -= UpdateMenuStart;
        localizedFormation.StringChanged -= UpdateMenuFormation;
        localizedOption.StringChanged -= UpdateMenuOption;
        localizedAbout.StringChanged -= UpdateMenuAbout;
        localizedQuit.StringChanged -= UpdateMenuQuit;
    }

    /// <summary>
    /// A missing label reference is skipped rather than throwing, and the string stays subscribed.
    /// </summary>
    private void UpdateMenuStart(string text)
    {
        if (menuStart != null) menuStart.text = text;
    }

    private void UpdateMenuFormation(string text)
    {
        if (menuFormation != null) menuFormation.text = text;
    }

    private void UpdateMenuOption(string text)
    {
        if (menuOption != null) menuOption.text = text;
    }

    private void UpdateMenuAbout(string text)
    {
        if (menuAbout != null) menuAbout.text = text;
    }

    private void UpdateMenuQuit(string text)
    {
        if (menuQuit != null) menuQuit.text = text;
    }
}
