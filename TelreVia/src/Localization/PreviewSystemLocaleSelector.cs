/*
 * Picks the startup locale from the operating system language: Italian and Spanish map to their
 * own codes, anything else to English, and the outcome is logged.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace TelreVia.Localization
{
    /// <summary>
    /// Seleziona la lingua all'avvio seguendo quella di sistema se supportata,
    /// altrimenti usa l'inglese.
    /// </summary>
    [System.Serializable]
    public class PreviewSystemLocaleSelector : IStartupLocaleSelector
    {
        public Locale GetStartupLocale(ILocalesProvider availableLocales)
        {
            if (availableLocales == null)
            {
                return null;
            }

            string code = Application.systemLanguage switch
            {
                SystemLanguage.Italian => "it",
                SystemLanguage.Spanish => "es-ES",
                _ => "en",
            };

            // If the mapped locale is not available it falls back to "en". When that is missing
            // too the result is null, which the log shows as "nessuna".
            Locale locale = availableLocales.GetLocale(new LocaleIdentifier(code))
                            ?? availableLocales.GetLocale(new LocaleIdentifier("en"));

            Debug.Log($"[Localization] Lingua di sistema: {Application.systemLanguage} → {locale?.Identifier.Code ?? "nessuna"}");
            return locale;
        }
    }
}
