/*
 * Produces the system prompt for the Ollama model from a text template, filling in the faction
 * name. Build loads the template from an override TextAsset, or else from the Resources path, and
 * replaces every {FACTION} occurrence. When neither source has text, it logs an error and returns
 * a short built-in prompt instead.
 */
using System;
using UnityEngine;

namespace TelreVia.OllamaAI
{
    /// <summary>
    /// Rulebook content loaded from <c>Assets/Resources/Ollama/SystemPrompt.txt</c> (sent as Ollama <c>system</c>).
    /// Edit the .txt file only if human rules change; faction line is substituted at runtime.
    /// </summary>
    public static class OllamaSystemPromptBuilder
    {
        public const string FactionPlaceholder = "{FACTION}";
        /// <summary>
        /// A Resources path, given without the .txt extension.
        /// </summary>
        public const string DefaultResourcesPath = "Ollama/SystemPrompt";

        public static string Build(string playAsFaction, TextAsset overrideAsset = null)
        {
            string template = LoadTemplate(overrideAsset);
            if (string.IsNullOrWhiteSpace(template))
            {
                Debug.LogError("[OllamaSystemPromptBuilder] System prompt non trovato. Assegna un TextAsset in OllamaAiSettings oppure crea Assets/Resources/Ollama/SystemPrompt.txt");
                return MinimalFallback(playAsFaction);
            }

            // A blank faction becomes "Blue", and any other value is trimmed; the fallback prompt
            // uses the argument as passed.
            string faction = string.IsNullOrWhiteSpace(playAsFaction) ? "Blue" : playAsFaction.Trim();
            return template.Replace(FactionPlaceholder, faction);
        }

        private static string LoadTemplate(TextAsset overrideAsset)
        {
            // An override holding only whitespace is ignored, and the Resources file is tried
            // next.
            if (overrideAsset != null && !string.IsNullOrWhiteSpace(overrideAsset.text))
            {
                return overrideAsset.text;
            }

            TextAsset resource = Resources.Load<TextAsset>(DefaultResourcesPath);
            if (resource != null && !string.IsNullOrWhiteSpace(resource.text))
            {
                return resource.text;
            }

            return null;
        }

        private static string MinimalFallback(string playAsFaction)
        {
            // Built from the raw argument, so a null faction leaves an empty gap in the sentence.
            return "You play TelreVia as " + playAsFaction + ". Destroy the enemy Mother. Protect yours. Reply with ONLY the index of a listed legal move.";
        }
    }
}
