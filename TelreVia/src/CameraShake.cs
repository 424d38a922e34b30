using System.Collections;
using UnityEngine;

/// <summary>
/// Both effects run as coroutines on this component, so deactivating or destroying its GameObject
/// stops them before the final position reset.
/// </summary>
public class CameraShake : MonoBehaviour
{
    [Header("Shake")]
    [SerializeField] private float shakeDuration = 0.5f;
    [SerializeField] private float shakeMagnitude = 0.2f;

    [Header("Recoil")]
    [SerializeField] private float recoilDuration = 0.1f;
    [SerializeField] private float recoilMagnitude = 0.2f;

    /// <summary>
    /// Shakes the camera using the component's configured duration and magnitude.
    /// </summary>
    /// <param name="camera">Camera to shake.</param>
    public void ShakeRoutine(Camera camera)
    {
        StartCoroutine(Shake(camera, shakeDuration, shakeMagnitude));
    }

    /// <summary>
    /// Shakes the camera using per-call duration and magnitude overrides.
    /// </summary>
    /// <param name="camera">Camera to shake.</param>
    /// <param name="shakeLocalDuration">Shake duration in seconds for this invocation.</param>
    /// <param name="shakeLocalMagnitude">Shake magnitude for this invocation.</param>
    public void ShakeRoutine(Camera camera, float shakeLocalDuration, float shakeLocalMagnitude)
    {
        StartCoroutine(Shake(camera, shakeLocalDuration, shakeLocalMagnitude));
    }

    /// <summary>
    /// Plays the recoil animation on the target camera.
    /// </summary>
    /// <param name="camera">Camera to recoil.</param>
    public void RecoilRoutine(Camera camera)
    {
        StartCoroutine(Recoil(camera));
    }

    private IEnumerator Shake(Camera camera, float shakeLocalDuration, float shakeLocalMagnitude)
    {
        // Every offset is added to this captured position, so the jitter never builds up from
        // frame to frame.
        Vector3 originalPosition = camera.transform.localPosition;

        float elapsed = 0f;

        // A duration of zero or less runs no frames, and only the reset below happens. Each frame
        // picks x and y independently in [-magnitude, magnitude], and z stays fixed.
        while (elapsed < shakeLocalDuration)
        {
            float x = Random.Range(-shakeLocalMagnitude, shakeLocalMagnitude);
            float y = Random.Range(-shakeLocalMagnitude, shakeLocalMagnitude);

            camera.transform.localPosition = new Vector3(originalPosition.x + x, originalPosition.y + y, originalPosition.z);

            // This uses scaled time, so while Time.timeScale is 0, elapsed does not grow and the
            // shake keeps running.
            elapsed += Time.deltaTime;

            yield return null;
        }

        // This snaps back exactly, because otherwise the last random offset would remain.
        camera.transform.localPosition = originalPosition;
    }

    private IEnumerator Recoil(Camera camera)
    {
        Vector3 originalPosition = camera.transform.localPosition;
        // With recoilMagnitude 0.2, the target is 0.2 units below the start along local y.
        Vector3 recoilPosition = originalPosition - new Vector3(0f, recoilMagnitude, 0f);

        float elapsed = 0f;

        while (elapsed < recoilDuration)
        {
            // The fraction goes from 0 up to just under 1, for example 0.05 / 0.1 = 0.5 halfway,
            // so the loop never lands exactly on the target.
            camera.transform.localPosition = Vector3.Lerp(originalPosition, recoilPosition, elapsed / recoilDuration);

            elapsed += Time.deltaTime;

            yield return null;
        }

        camera.transform.localPosition = originalPosition;
    }
}
