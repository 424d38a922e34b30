/*
 * Sends one non-streaming chat request to an Ollama server as a Unity coroutine and hands back the
 * reply text through callbacks. OllamaChatMessage is the serializable role/content pair that
 * callers keep as conversation history. SendChatRequest copies that history into a ChatRequest,
 * together with the model, thinking flag and sampling options taken from OllamaAiSettings. It
 * serializes the request with JsonUtility, POSTs it and parses the body into ChatResponse. Each
 * run ends after invoking at most one of its two callbacks, and it must be driven as a coroutine
 * so the yield on the web request is actually awaited.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace TelreVia.OllamaAI
{
    [Serializable]
    public sealed class OllamaChatMessage
    {
        public string role;
        public string content;

        public OllamaChatMessage()
        {
        }

        public OllamaChatMessage(string role, string content)
        {
            this.role = role;
            // A null content is stored as an empty string, so the serialized message always
            // carries a string value.
            this.content = content ?? string.Empty;
        }

        /// <summary>
        /// These factories fix the role strings to the three values the chat endpoint uses:
        /// "system", "user" and "assistant".
        /// </summary>
        public static OllamaChatMessage System(string content) => new OllamaChatMessage("system", content);
        public static OllamaChatMessage User(string content) => new OllamaChatMessage("user", content);
        public static OllamaChatMessage Assistant(string content) => new OllamaChatMessage("assistant", content);
    }

    public static class OllamaChatClient
    {
        /// <summary>
        /// It checks, in order, for non-null settings, a non-blank modelName and a non-empty
        /// history. The first check that fails reports through onError and ends the coroutine
        /// before any network traffic.
        /// </summary>
        public static IEnumerator SendChatRequest(
            OllamaAiSettings settings,
            List<OllamaChatMessage> history,
            Action<string> onResult,
            Action<string> onError)
        {
            if (settings == null)
            {
                onError?.Invoke("OllamaAiSettings assente.");
                yield break;
            }

            string url = !string.IsNullOrWhiteSpace(settings.chatEndpointUrl)
                ? settings.chatEndpointUrl.Trim()
                : "http://localhost:11434/api/chat";

            if (string.IsNullOrWhiteSpace(settings.modelName))
            {
                onError?.Invoke("modelName vuoto.");
                yield break;
            }

            if (history == null || history.Count == 0)
            {
                onError?.Invoke("Chat history vuota.");
                yield break;
            }

            ChatRequest payload = new ChatRequest
            {
                model = settings.modelName.Trim(),
                messages = history.ToArray(),
                stream = false,
                think = settings.enableThinking,
                options = new ChatOptions
                {
                    temperature = settings.temperature,
                    num_predict = settings.ResolveNumPredict()
                }
            };

            // JsonUtility writes public fields by name, so the field names of ChatRequest and
            // ChatOptions are the JSON keys the server receives.
            string json = JsonUtility.ToJson(payload);
            byte[] body = Encoding.UTF8.GetBytes(json);

            using (UnityWebRequest request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST))
            {
                request.uploadHandler = new UploadHandlerRaw(body);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                // UnityWebRequest.timeout takes whole seconds, so the float is rounded up and
                // clamped to at least 1.
                request.timeout = Mathf.Max(1, Mathf.CeilToInt(settings.timeoutSeconds));

                yield return request.SendWebRequest();

                // Connection, protocol and data-processing failures all end here, with the HTTP
                // status code and Unity's error text.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    onError?.Invoke($"HTTP {request.responseCode}: {request.error}");
                    yield break;
                }

                string raw = request.downloadHandler != null ? request.downloadHandler.text : null;
                if (string.IsNullOrWhiteSpace(raw))
                {
                    onError?.Invoke("Risposta Ollama chat vuota.");
                    yield break;
                }

                ChatResponse parsed;
                try
                {
                    // JsonUtility fills only the declared fields of ChatResponse and ignores every
                    // other key in Ollama's reply.
                    parsed = JsonUtility.FromJson<ChatResponse>(raw);
                }
                catch (Exception ex)
                {
                    onError?.Invoke("JSON chat non valido: " + ex.Message);
                    yield break;
                }

                var text = ExtractText(parsed);
                if (string.IsNullOrWhiteSpace(text))
                {
                    // Only the first 180 characters of the flattened raw body go into the message,
                    // which keeps the log line short.
                    onError?.Invoke("Campo message.content (e thinking) vuoti. Con enableThinking alza thinkingMaxTokens/timeout. Raw: " + Truncate(raw, 180));
                    yield break;
                }

                onResult?.Invoke(text);
            }
        }

        [Serializable]
        private sealed class ChatOptions
        {
            public float temperature;
            public int num_predict;
        }

        [Serializable]
        private sealed class ChatRequest
        {
            public string model;
            public OllamaChatMessage[] messages;
            public bool stream;
            public bool think;
            public ChatOptions options;
        }

        /// <summary>
        /// This mirrors OllamaChatMessage but adds the thinking field, which the server fills when
        /// think is on.
        /// </summary>
        [Serializable]
        private sealed class ChatMessagePayload
        {
            public string role;
            public string content;
            public string thinking;
        }

        [Serializable]
        private sealed class ChatResponse
        {
            public ChatMessagePayload message;
        }

        /// <summary>
        /// Returns the trimmed message content when it has text. Otherwise it returns the untrimmed
        /// thinking text, so a model that spent its whole token budget on reasoning still yields
        /// something. It returns null when the message is missing or both fields are blank.
        /// </summary>
        private static string ExtractText(ChatResponse parsed)
        {
            if (parsed?.message == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(parsed.message.content))
            {
                return parsed.message.content.Trim();
            }

            if (!string.IsNullOrWhiteSpace(parsed.message.thinking))
            {
                return parsed.message.thinking;
            }

            return null;
        }

        /// <summary>
        /// Flattens newlines to spaces, trims the text and cuts it to max characters plus an
        /// ellipsis. For example, a 200-character body with max 180 becomes 180 characters followed
        /// by "…".
        /// </summary>
        private static string Truncate(string text, int max)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            text = text.Replace('\n', ' ').Trim();
            return text.Length <= max ? text : text.Substring(0, max) + "…";
        }
    }
}
