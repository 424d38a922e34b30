/*
 * Plays a logo video on startup, then loads the next scene. The load also starts on skip input, on
 * a video error, or right away when no player is assigned. On Windows, macOS, Linux and WebGL
 * players the video is read from StreamingAssets by URL instead of an assigned clip. The player is
 * prepared before playback, and a single guarded coroutine performs the transition, so whichever
 * trigger comes first wins and later ones are ignored.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;   // ← New Input System
using UnityEngine.Video;

public class SplashManager : MonoBehaviour
{
    private const string StreamingMp4FileName = "NovaGravity_video.mp4";
    private const string StreamingLinuxWebmFileName = "NovaGravity_video.webm";

    [Header("Riferimenti")]
    [SerializeField] private VideoPlayer logoVideoPlayer;
    [SerializeField] private string nextSceneName = "Game Grid Scene"; // cambia con il nome della tua scena di gioco

    [Header("Opzioni")]
    [SerializeField] private bool allowSkip = true;
    [SerializeField] private float endHoldSeconds = 1f;

    /// <summary>
    /// Set once the transition starts and never cleared. Every handler checks it to avoid a second
    /// load.
    /// </summary>
    private bool _loadingNextScene;

    void Awake()
    {
        if (logoVideoPlayer == null)
        {
            return;
        }

        // Windows, macOS and WebGL players stream the mp4, and the Linux player streams the webm.
        // Other platforms, including the editor, keep the clip set on the player.
        if (UsesStreamingMp4())
        {
            ConfigureStreamingUrl(StreamingMp4FileName);
            return;
        }

        if (UsesStreamingLinuxWebm())
        {
            ConfigureStreamingUrl(StreamingLinuxWebmFileName);
        }
    }

    void Start()
    {
        // Se manca il riferimento, vai subito alla scena di gioco
        if (logoVideoPlayer == null)
        {
            StartCoroutine(LoadNextSceneRoutine(0f));
            return;
        }

        // Iscriviti agli eventi
        logoVideoPlayer.prepareCompleted += OnPrepareCompleted;
        logoVideoPlayer.errorReceived += OnVideoError;
        logoVideoPlayer.loopPointReached += OnMovieFinished; // fine video

        // Non partire subito: prepariamo per evitare frame neri iniziali
        logoVideoPlayer.Prepare();
    }

    private void ConfigureStreamingUrl(string fileName)
    {
        // The clip is cleared and playOnAwake turned off, so the URL source is used and playback
        // waits for Prepare.
        logoVideoPlayer.playOnAwake = false;
        logoVideoPlayer.clip = null;
        logoVideoPlayer.source = VideoSource.Url;
        logoVideoPlayer.url = BuildStreamingVideoUrl(fileName);
    }

    private static bool UsesStreamingMp4()
    {
        return Application.platform == RuntimePlatform.WebGLPlayer
            || Application.platform == RuntimePlatform.WindowsPlayer
            || Application.platform == RuntimePlatform.OSXPlayer;
    }

    private static bool UsesStreamingLinuxWebm()
    {
        return Application.platform == RuntimePlatform.LinuxPlayer;
    }

    private static string BuildStreamingVideoUrl(string fileName)
    {
        string streamingPath = Application.streamingAssetsPath + "/" + fileName;
        if (Application.platform == RuntimePlatform.WebGLPlayer)
        {
            return streamingPath;
        }

        string normalizedStreamingPath = streamingPath.Replace('\\', '/');
        return normalizedStreamingPath.StartsWith("/")
            ? "file://" + normalizedStreamingPath
            : "file:///" + normalizedStreamingPath;
    }

    void Update()
    {
        // Skipping is off when the player is missing, because Start has already begun loading in
        // that case.
        if (_loadingNextScene || !allowSkip || logoVideoPlayer == null) return;

        // Any key or a left click starts the load with no hold. The guard in the routine ignores
        // repeats.
        bool keyPressed = Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame;
        bool mousePressed = Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;

        if (keyPressed || mousePressed)
        {
            StartCoroutine(LoadNextSceneRoutine(0f));
        }
    }

    void OnDestroy()
    {
        UnsubscribeVideoEvents();
    }

    // --- Event Handlers ---

    void OnPrepareCompleted(VideoPlayer vp)
    {
        // A skip pressed during preparation has already started loading, so the video is not
        // started.
        if (_loadingNextScene) return;

        vp.Play(); // parte senza frame neri
    }

    void OnVideoError(VideoPlayer vp, string message)
    {
        Debug.LogError("Splash video error: " + message);
        StartCoroutine(LoadNextSceneRoutine(0f));
    }

    void OnMovieFinished(VideoPlayer vp)
    {
        if (_loadingNextScene) return;

        // Opzionale: blocca sull'ultimo frame qualche secondo prima di cambiare scena
        if (vp.frameCount > 0)
        {
            // Seeking to the last frame keeps the final image on screen during the hold.
            vp.frame = (long)vp.frameCount - 1;
        }
        vp.Pause();

        // endHoldSeconds is waited in real time, so timeScale does not stretch it.
        StartCoroutine(LoadNextSceneRoutine(endHoldSeconds));
    }

    // --- Utils ---

    System.Collections.IEnumerator LoadNextSceneRoutine(float holdSeconds)
    {
        if (_loadingNextScene) yield break;
        _loadingNextScene = true;

        // Unsubscribing first keeps a late prepare, error or end event from acting while the scene
        // changes.
        UnsubscribeVideoEvents();

        if (logoVideoPlayer != null && logoVideoPlayer.isPlaying)
            logoVideoPlayer.Pause();

        if (holdSeconds > 0f)
            yield return new WaitForSecondsRealtime(holdSeconds);

        AsyncOperation load = SceneManager.LoadSceneAsync(nextSceneName);
        // A null operation means the scene could not be found. The flag stays set, so no further
        // load is attempted.
        if (load == null) yield break; // scena non trovata o assente nelle Build Settings
        // With activation held back, progress stops at 0.9 once loading is done. The loop waits
        // for that point, then allows the switch.
        load.allowSceneActivation = false;

        while (load.progress < 0.9f) yield return null;

        load.allowSceneActivation = true;
    }

    void UnsubscribeVideoEvents()
    {
        if (logoVideoPlayer == null) return;
        logoVideoPlayer.prepareCompleted -= OnPrepareCompleted;
        logoVideoPlayer.errorReceived -= OnVideoError;
        logoVideoPlayer.loopPointReached -= OnMovieFinished;
    }
}
