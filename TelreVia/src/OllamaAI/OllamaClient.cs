/*
 * Runs one non-streaming text-generation request against the HTTP endpoint in OllamaAiSettings and
 * reports either the model's text or an error string through callbacks. SendRequest checks the
 * settings, serialises a GenerateRequest with Unity's JsonUtility, waits on a UnityWebRequest,
 * then parses the body into GenerateResponse and passes it to ExtractText. Each exit path calls at
 * most one of onResult or onError and then ends the coroutine. The nested serializable classes'
 * field names are the JSON keys, so renaming a field changes what is sent or read.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace TelreVia.OllamaAI
{
    public static class OllamaClient
    {
        /// <summary>
        /// Must be driven as a coroutine (StartCoroutine or yield return); the result only arrives
        /// through the callbacks. Either callback may be null, and a null prompt is sent as an
        /// empty string.
        /// </summary>
        public static IEnumerator SendRequest(OllamaAiSettings settings, string prompt, Action<string> onResult, Action<string> onError)
        {
            // Settings are checked first because every later step dereferences them.
            if (settings == null)
            {
                onError?.Invoke("OllamaAiSettings assente.");
                yield break;
            }

            // Whitespace-only values are rejected here; valid values are trimmed before use
            // further down.
            if (string.IsNullOrWhiteSpace(settings.endpointUrl))
            {
                onError?.Invoke("endpointUrl vuoto.");
                yield break;
            }

            if (string.IsNullOrWhiteSpace(settings.modelName))
            {
                onError?.Invoke("modelName vuoto.");
                yield break;
            }

            // stream is false so the server answers with one JSON object, which the single
            // DownloadHandlerBuffer read and FromJson call below rely on.
            GenerateRequest body = new GenerateRequest
            {
                model = settings.modelName.Trim(),
                prompt = prompt ?? string.Empty,
                stream = false,
                think = settings.enableThinking,
                options = new GenerateOptions
                {
                    temperature = settings.temperature,
                    num_predict = settings.ResolveNumPredict(),
                },
            };

            // JsonUtility writes the public fields of the [Serializable] classes, so options
            // becomes a nested JSON object.
            string json = JsonUtility.ToJson(body);
            byte[] bytes = Encoding.UTF8.GetBytes(json);

            // The using block disposes the request on every exit, including the yield break paths,
            // once the iterator finishes.
            using (UnityWebRequest request = new UnityWebRequest(settings.endpointUrl.Trim(), UnityWebRequest.kHttpVerbPOST))
            {
                request.uploadHandler = new UploadHandlerRaw(bytes);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");

                // UnityWebRequest.timeout takes whole seconds: timeoutSeconds 2.3 becomes 3, and 0
                // or a negative value is raised to 1.
                request.timeout = Mathf.Max(1, Mathf.CeilToInt(settings.timeoutSeconds));

                yield return request.SendWebRequest();

                // Any result other than Success, whether a connection failure or an HTTP error
                // status, is reported with the status code and Unity's error text.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    onError?.Invoke($"HTTP {request.responseCode}: {request.error}");
                    yield break;
                }

                string rawJson = request.downloadHandler != null ? request.downloadHandler.text : null;
                if (string.IsNullOrWhiteSpace(rawJson))
                {
                    onError?.Invoke("Risposta Ollama vuota.");
                    yield break;
                }

                GenerateResponse parsed;
                try
                {
                    // JsonUtility throws on malformed JSON; fields absent from the body simply
                    // stay null.
                    parsed = JsonUtility.FromJson<GenerateResponse>(rawJson);
                }
                catch (Exception e)
                {
                    onError?.Invoke("JSON non valido: " + e.Message);
                    yield break;
                }

                string text = ExtractText(parsed);
                if (string.IsNullOrWhiteSpace(text))
                {
                    // The message embeds the first 180 characters of the raw body, flattened to
                    // one line by Truncate.
                    onError?.Invoke("Campo 'response' (e 'thinking') vuoti nella risposta Ollama. "
                        + "Con enableThinking alza thinkingMaxTokens/timeout; altrimenti spegni thinking. "
                        + "Raw: " + Truncate(rawJson, 180));
                    yield break;
                }

                onResult?.Invoke(text);
            }
        }

        /// <summary>
        /// Ollama puts chain-of-thought in `thinking` and the final answer in `response`.
        /// If `response` is empty, fall back to `thinking`.
        /// </summary>
        private static string ExtractText(GenerateResponse parsed)
        {
            // Prefers response over thinking. Example: response "  3 " with any thinking gives "3"
            // (trimmed); response "3\n" alone is returned as is; only thinking present returns the
            // thinking text.
            if (parsed == null)
                return null;

            bool hasResponse = !string.IsNullOrWhiteSpace(parsed.response);
            bool hasThinking = !string.IsNullOrWhiteSpace(parsed.thinking);

            if (hasResponse && hasThinking)
                return parsed.response.Trim();

            if (hasResponse)
                return parsed.response;

            if (hasThinking)
                return parsed.thinking;

            return null;
        }

        /// <summary>
        /// Replaces newlines with spaces, trims, and cuts to max characters plus an ellipsis, so a
        /// 200-character body with max 180 becomes 180 characters followed by "…".
        /// </summary>
        private static string Truncate(string text, int max)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            text = text.Replace('\n', ' ').Trim();
            return text.Length <= max ? text : text.Substring(0, max) + "…";
        }

        [Serializable]
        private sealed class GenerateRequest
        {
            public string model;
            public string prompt;
            public bool stream;
            public bool think;
            public GenerateOptions options;
        }

        [Serializable]
        private sealed class GenerateOptions
        {
            public float temperature;
            public int num_predict;
        }

        [Serializable]
        private sealed class GenerateResponse
        {
            public string response;
            public string thinking;
        }
    }
}
