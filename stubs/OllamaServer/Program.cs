// Stand-in for the Ollama server (a local LLM server that is not available here), written from the
// game's own clients (TelreVia/src/OllamaAI: OllamaNativeClient.cs, OllamaClient.cs,
// OllamaTurnMessageBuilder.cs, OllamaPromptBuilder.cs, OllamaMoveParser.cs) for local play and
// tests. It runs no model: it reads the numbered legal moves the game sends ("  N) label" lines
// under "Legal moves:") and answers with one of those numbers, which OllamaMoveParser accepts.
//
//   POST /api/chat      body {model, messages:[{role,content}], stream:false, think, options}
//                       reply {model, created_at, message:{role:"assistant", content:"N"}, done:true}
//   POST /api/generate  body {model, prompt, stream:false, think, options}
//                       reply {model, created_at, response:"N", done:true}
//
// The pick: a listed attack if there is one, otherwise any listed move, chosen pseudo-randomly
// with a seed hashed from the request text, so the same request gets the same answer.
// Replies are always one JSON object (no streaming). Errors are {"error":"..."} with 400/404/405.
// Usage: dotnet run --project stubs/OllamaServer -- [port]   (default 11434, loopback only)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace OllamaServer
{
    public static class Program
    {
        // One list line as the builders write it: two spaces, the index, ") ", the label.
        private static readonly Regex ListLine = new Regex(@"^\s*(\d{1,9})\)\s?(.*)$");
        private const string ListHeader = "Legal moves:";

        public static int Main(string[] args)
        {
            int port = 11434;
            if (args.Length > 0 && (!int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535))
            {
                Console.Error.WriteLine("usage: OllamaServer [port]   (1-65535, default 11434)");
                return 2;
            }

            string prefix = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            try
            {
                listener.Start();
            }
            catch (HttpListenerException e)
            {
                Console.Error.WriteLine("OllamaServer cannot listen on " + prefix + ": " + e.Message);
                return 1;
            }

            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; listener.Stop(); };
            Console.WriteLine("OllamaServer listening on " + prefix);

            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    break;
                }

                ThreadPool.QueueUserWorkItem(_ => HandleSafely(context));
            }

            return 0;
        }

        private static void HandleSafely(HttpListenerContext context)
        {
            try
            {
                Handle(context);
            }
            catch (Exception e)
            {
                Console.WriteLine("error handling request: " + e.Message);
                try { context.Response.Abort(); } catch (Exception) { }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string method = request.HttpMethod;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            bool isChat = path == "/api/chat";

            if (!isChat && path != "/api/generate")
            {
                Fail(context, 404, "unknown path " + request.Url.AbsolutePath, method);
                return;
            }

            if (method != "POST")
            {
                context.Response.AddHeader("Allow", "POST");
                Fail(context, 405, "use POST on " + path, method);
                return;
            }

            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            // Ollama streams by default when stream is absent, but this stub never reads stream
            // and always sends a single JSON object. It ignores options as well.
            string model;
            bool think;
            string text;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(body))
                {
                    JsonElement root = doc.RootElement;
                    if (root.ValueKind != JsonValueKind.Object)
                    {
                        Fail(context, 400, "request body must be a JSON object", method);
                        return;
                    }

                    // The model name is only echoed back. Ollama answers 404 for a model it does
                    // not have, while this stub accepts any name, even none.
                    model = root.TryGetProperty("model", out JsonElement m) && m.ValueKind == JsonValueKind.String ? m.GetString() : "";
                    think = root.TryGetProperty("think", out JsonElement t) && t.ValueKind == JsonValueKind.True;
                    text = isChat ? LastUserContent(root) : StringField(root, "prompt");
                }
            }
            catch (JsonException e)
            {
                Fail(context, 400, string.Format(CultureInfo.InvariantCulture, "invalid JSON (line {0}, byte {1})",
                    e.LineNumber ?? 0, e.BytePositionInLine ?? 0), method);
                return;
            }

            if (text == null)
            {
                Fail(context, 400, isChat ? "no user message with string content in 'messages'" : "missing string field prompt", method);
                return;
            }

            List<int> numbers = new List<int>();
            List<int> attacks = new List<int>();
            ReadList(text, numbers, attacks);
            if (numbers.Count == 0)
            {
                Fail(context, 400, "no numbered legal moves found in the " + (isChat ? "last user message" : "prompt"), method);
                return;
            }

            // No model runs, where Ollama would generate text from one. The answer is always a
            // listed number, with attacks preferred, picked by a hash of the request text, so
            // identical requests get identical answers.
            List<int> pool = attacks.Count > 0 ? attacks : numbers;
            int chosen = pool[(int)(Fnv1a(text) % (uint)pool.Count)];
            string answer = chosen.ToString(CultureInfo.InvariantCulture);
            // With think set, Ollama returns the model's reasoning; here it is one of two fixed
            // sentences.
            string thinking = think ? (attacks.Count > 0 ? "Stand-in server: taking a listed attack." : "Stand-in server: taking a listed move.") : null;
            string createdAt = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

            Dictionary<string, object> reply = new Dictionary<string, object>();
            reply["model"] = model;
            reply["created_at"] = createdAt;
            if (isChat)
            {
                Dictionary<string, object> message = new Dictionary<string, object>();
                message["role"] = "assistant";
                message["content"] = answer;
                if (thinking != null) message["thinking"] = thinking;
                reply["message"] = message;
            }
            else
            {
                reply["response"] = answer;
                if (thinking != null) reply["thinking"] = thinking;
            }

            // The final reply carries done and done_reason but none of the timing and token count
            // fields that Ollama adds to a finished response.
            reply["done"] = true;
            reply["done_reason"] = "stop";

            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "{0} {1} list=[{2}] ({3} moves, {4} attacks) -> {5}",
                method, path, Ranges(numbers), numbers.Count, attacks.Count, answer));
            Send(context, 200, reply);
        }

        /// <summary>The content of the last message whose role is "user", or null.</summary>
        private static string LastUserContent(JsonElement root)
        {
            if (!root.TryGetProperty("messages", out JsonElement messages) || messages.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            string last = null;
            foreach (JsonElement message in messages.EnumerateArray())
            {
                if (message.ValueKind == JsonValueKind.Object && StringField(message, "role") == "user")
                {
                    last = StringField(message, "content");
                }
            }

            return last;
        }

        private static string StringField(JsonElement obj, string name)
        {
            return obj.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        /// <summary>
        /// Collects the numbered lines after the last "Legal moves:" header (the whole text when
        /// there is no header). The list ends at the first line that is not numbered.
        /// </summary>
        private static void ReadList(string text, List<int> numbers, List<int> attacks)
        {
            int header = text.LastIndexOf(ListHeader, StringComparison.Ordinal);
            string section = header >= 0 ? text.Substring(header + ListHeader.Length) : text;
            HashSet<int> seen = new HashSet<int>();
            bool inList = false;

            foreach (string rawLine in section.Split('\n'))
            {
                Match match = ListLine.Match(rawLine.TrimEnd('\r'));
                if (!match.Success)
                {
                    if (inList) break;
                    continue;
                }

                inList = true;
                int n = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                if (!seen.Add(n)) continue;
                numbers.Add(n);
                if (match.Groups[2].Value.IndexOf("(attack", StringComparison.Ordinal) >= 0) attacks.Add(n);
            }
        }

        private static uint Fnv1a(string text)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(text))
            {
                hash = (hash ^ b) * 16777619;
            }

            return hash;
        }

        /// <summary>"0-11,14" style summary of the listed numbers for the log.</summary>
        private static string Ranges(List<int> numbers)
        {
            List<int> sorted = new List<int>(numbers);
            sorted.Sort();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < sorted.Count; i++)
            {
                int start = sorted[i];
                while (i + 1 < sorted.Count && sorted[i + 1] == sorted[i] + 1) i++;
                if (sb.Length > 0) sb.Append(',');
                sb.Append(start.ToString(CultureInfo.InvariantCulture));
                if (sorted[i] != start) sb.Append('-').Append(sorted[i].ToString(CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        private static void Fail(HttpListenerContext context, int status, string error, string method)
        {
            Console.WriteLine(method + " " + context.Request.Url.AbsolutePath + " -> " + status.ToString(CultureInfo.InvariantCulture) + " " + error);
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["error"] = error;
            Send(context, status, body);
        }

        private static void Send(HttpListenerContext context, int status, Dictionary<string, object> body)
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
            HttpListenerResponse response = context.Response;
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
