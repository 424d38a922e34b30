// Stand-in for the Unity engine, written from the game's calls: UnityWebRequest handed on to
// HttpClient, and a VideoPlayer that keeps its state (nothing is decoded or shown).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine.Networking
{
    public class UploadHandlerRaw
    {
        internal readonly byte[] data;
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        internal byte[] data;
        public string text => data != null ? Encoding.UTF8.GetString(data) : null;
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;
        internal override bool CheckDone() => task.IsCompleted;
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbPOST = "POST";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly string _url;
        private readonly string _method;
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

        public UnityWebRequest(string url, string method) { _url = url; _method = method; }

        public UploadHandlerRaw uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            op.task = SendAsync();
            return op;
        }

        private async Task SendAsync()
        {
            using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(_method), _url);
                if (uploadHandler != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                    if (_headers.TryGetValue("Content-Type", out string ct))
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", ct);
                }
                foreach (var h in _headers)
                    if (h.Key != "Content-Type") message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using HttpResponseMessage response = await Client.SendAsync(message, cts.Token).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                byte[] body = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                if (downloadHandler != null) downloadHandler.data = body;
                if (response.IsSuccessStatusCode) result = Result.Success;
                else { result = Result.ProtocolError; error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase; }
            }
            catch (OperationCanceledException) { result = Result.ConnectionError; error = "Request timeout"; }
            catch (HttpRequestException e) { result = Result.ConnectionError; error = "Cannot connect to destination host (" + e.Message + ")"; }
        }

        /// <summary>
        /// Releases nothing here, unlike Unity, where Dispose frees the request's native resources.
        /// </summary>
        public void Dispose() { }
    }
}

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }

    public class VideoClip : Object { }

    /// <summary>"Plays" a file that exists for its frame count at 30 frames a second; a missing file is an error.</summary>
    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;

        public bool playOnAwake = true;
        public VideoClip clip;
        public VideoSource source;
        public string url;
        /// <summary>
        /// The frame count is a settable field with a default of 90 here, and Tick below plays at a
        /// fixed 30 frames a second; Unity takes both from the video itself.
        /// </summary>
        public ulong frameCount = 90;
        public long frame = -1;
        private bool _playing;
        private bool _preparing;
        private float _time;

        public bool isPlaying => _playing;

        public void Prepare() => _preparing = true;
        /// <summary>
        /// Play clears a pending Prepare, so if it comes before the next Tick neither
        /// prepareCompleted nor errorReceived fires and a missing file still plays out its frames;
        /// Unity prepares on Play and still reports an unreadable file.
        /// </summary>
        public void Play() { _playing = true; _preparing = false; }
        public void Pause() => _playing = false;

        internal void Tick(float dt)
        {
            if (_preparing)
            {
                _preparing = false;
                string path = url != null && url.StartsWith("file://") ? new Uri(url).LocalPath : url;
                if (source == VideoSource.Url && (path == null || !File.Exists(path))) errorReceived?.Invoke(this, "Cannot read file " + url);
                else prepareCompleted?.Invoke(this);
                return;
            }
            if (!_playing) return;
            _time += dt;
            frame = Math.Min((long)frameCount - 1, (long)(_time * 30f));
            if (_time * 30f >= frameCount) { _playing = false; loopPointReached?.Invoke(this); }
        }
    }
}
