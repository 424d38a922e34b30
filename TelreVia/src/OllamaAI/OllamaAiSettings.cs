/*
 * Holds the settings, kept as a Unity asset, that the Ollama chat client reads on each request:
 * model name, endpoints, sampling temperature, token budgets, thinking mode and HTTP timeout.
 * ResolveNumPredict turns the thinking flag and the two token limits into the single num_predict
 * value sent to the server.
 */
using UnityEngine;

namespace TelreVia.OllamaAI
{
    /// <summary>
    /// Impostazioni per chiamare un modello locale Ollama durante un turno di gioco.
    /// Per funzionare serve un server Ollama in esecuzione (di solito http://localhost:11434).
    /// </summary>
    [CreateAssetMenu(fileName = "OllamaAiSettings", menuName = "TelreVia/Ollama/AI Settings", order = 10)]
    public sealed class OllamaAiSettings : ScriptableObject
    {
        [Header("System prompt")]
        [Tooltip("File di testo del system prompt (placeholder {FACTION}). Se vuoto, carica Resources/Ollama/SystemPrompt.txt.")]
        public TextAsset systemPromptAsset;

        [Tooltip("Se true → Ollama riceve think:true (Qwen3.x ragiona prima di rispondere). Più lento, spesso meno 'a caso'. Usa thinkingMaxTokens.")]
        public bool enableThinking = false;

        /// <summary>
        /// With thinking on, the budget is thinkingMaxTokens but never below 64; with it off,
        /// maxTokens but never below 1. For example, thinkingMaxTokens = 10 yields 64, and
        /// maxTokens = 0 yields 1. The chat client sends the result as options.num_predict.
        /// </summary>
        public int ResolveNumPredict() => enableThinking
            ? Mathf.Max(64, thinkingMaxTokens)
            : Mathf.Max(1, maxTokens);

        [Tooltip("Nome modello Ollama (es. qwen3.5:4b, qwen2.5:3b).")]
        public string modelName = "qwen2.5:3b";

        [Tooltip("Endpoint Ollama generate (legacy / fallback).")]
        public string endpointUrl = "http://localhost:11434/api/generate";

        /// <summary>
        /// The chat client trims this value, and falls back to the default local chat URL when it
        /// is blank or whitespace.
        /// </summary>
        [Tooltip("Endpoint Ollama chat (sessione con system + history).")]
        public string chatEndpointUrl = "http://localhost:11434/api/chat";

        [Tooltip("Max messaggi user/assistant tenuti in history (il system resta sempre). Valori bassi = meno VRAM/contesto, meno memoria di partita.")]
        public int maxHistoryMessages = 20;

        [Range(0f, 2f)]
        [Tooltip("Temperatura sampling. Bassa = risposte più deterministiche.")]
        public float temperature = 0.2f;

        [Tooltip("Max token quando thinking è OFF (basta un indice).")]
        public int maxTokens = 32;

        [Tooltip("Max token quando enableThinking=true (serve budget al ragionamento + risposta).")]
        public int thinkingMaxTokens = 384;

        /// <summary>
        /// The client rounds this up to whole seconds with a minimum of 1, so 90.2 becomes 91 and 0
        /// becomes 1.
        /// </summary>
        [Tooltip("Timeout richiesta HTTP in secondi (con thinking alza a 90–180).")]
        public float timeoutSeconds = 90f;

        [Tooltip("Se true, in caso di errore/timeout/risposta invalida usa HeadlessAiTurnSolver.")]
        public bool enableFallback = true;
    }
}
