using System;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TelreVia.OllamaAI
{
    /// <summary>
    /// Parsing puro della risposta Ollama: restituisce un indice (int) nella lista
    /// dei legal actions. Nessun encoding/decoding axial↔offset.
    /// </summary>
    public static class OllamaMoveParser
    {
        // Regex per estrarre tutti gli interi dalla risposta.
        // Accetta minus iniziale.
        private static readonly Regex AllIntegers = new Regex(@"-?\d+", RegexOptions.Compiled);

        /// <summary>
        /// Estrae l'ultimo intero valido dalla risposta del modello.
        /// Scorre tutti gli interi e sceglie l'ultimo nel range [0, actionCount).
        /// Questo gestisce risposte come "The best move is 3" o "ACTION: 5"
        /// dove l'intero potrebbe apparire dopo parole/rumore iniziale.
        /// </summary>
        public static bool TryParseIndex(string response, int actionCount, out int index)
        {
            index = -1;

            // index stays -1 whenever false is returned.
            if (actionCount <= 0)
            {
                Debug.LogWarning("[OllamaMoveParser] Nessuna azione legale disponibile.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(response))
            {
                Debug.LogWarning("[OllamaMoveParser] Risposta vuota.");
                return false;
            }

            // The pattern keeps a leading minus, so "-1" is read as -1 and rejected, not as 1.
            MatchCollection matches = AllIntegers.Matches(response);
            if (matches.Count == 0)
            {
                Debug.LogWarning($"[OllamaMoveParser] Nessun intero in risposta: '{Truncate(response)}'");
                return false;
            }

            // Scegli l'ULTIMO intero valido: i modelli che templano risposte
            // ("ACTION: 3" o "I'll pick action 5 because...") mettono il valore dopo.
            int found = -1;
            // Out-of-range values and integers too long for int are skipped. For example, "between
            // 2 and 7, pick 3" with actionCount 5 gives 2, then 3, so the index is 3.
            for (int i = 0; i < matches.Count; i++)
            {
                if (int.TryParse(matches[i].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int candidate)
                    && candidate >= 0 && candidate < actionCount)
                {
                    found = candidate;
                }
            }

            if (found < 0)
            {
                Debug.LogWarning($"[OllamaMoveParser] Nessun intero nel range 0..{actionCount - 1}. " +
                                 $"Risposta: '{Truncate(response)}'");
                return false;
            }

            index = found;
            return true;
        }

        private static string Truncate(string text, int max = 80)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            text = text.Replace('\n', ' ').Trim();
            return text.Length <= max ? text : text.Substring(0, max) + "…";
        }
    }
}
