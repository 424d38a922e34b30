using System.Collections;
using UnityEngine;
using UnityEngine.Localization.Settings;

/// <summary>
/// Language selector controlled by the user from the UI.
/// </summary>
public class LanguageSelector : MonoBehaviour
{
    /// <summary>
    /// This stays true for the whole coroutine, so clicks made in the meantime are dropped, not
    /// queued.
    /// </summary>
    private bool isChanging = false;

    /// <summary>
    /// Sets the active locale from a locale index.
    /// </summary>
    /// <param name="localeID">Index of the locale in <c>LocalizationSettings.AvailableLocales</c>.</param>
    public void ChangeLanguage(int localeID)
    {
        // Prevent clicking multiple times while the language is changing
        if (isChanging) return;
        StartCoroutine(SetLocaleCoroutine(localeID));
    }

    private IEnumerator SetLocaleCoroutine(int localeID)
    {
        isChanging = true;

        // The locale list can be used only after initialization.
        yield return LocalizationSettings.InitializationOperation;

        // An out-of-range index leaves the locale unchanged. For example, with three locales,
        // index 3 is ignored.
        if (localeID >= 0 && localeID < LocalizationSettings.AvailableLocales.Locales.Count)
        {
            LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[localeID];
        }

        isChanging = false;
    }
}
