/*
 * Scales an explosion prefab's sound, size, particle emission and lifetime by a hull value, plays
 * it, and destroys it after the scaled duration. ConfiguraEsplosione must be called on the spawned
 * instance to start all of this. A static count of configured instances that are not yet destroyed
 * lets other code poll IsAnyPlaying or yield WaitUntilIdle until no explosion remains, and
 * OnDestroy releases each instance's share of that count.
 */
using UnityEngine;

public class ExplosionController : MonoBehaviour
{
    /// <summary>
    /// Raised at the start of ConfiguraEsplosione with the scaled duration in seconds, before any
    /// audio or particle starts.
    /// </summary>
    public static System.Action<float> OnExplosion;

    private static int _aliveInstances;
    /// <summary>
    /// Makes each instance add to and remove from the shared count at most once, even if it is
    /// configured twice.
    /// </summary>
    private bool _tracked;

    [Header("Impostazioni Esplosione")]
    [Range(0f, 1f)]
    public float audioVolume = 1f;
    [SerializeField] private float explosionSize = 1f;
    [SerializeField] private float explosionDuration = 2f;
    [SerializeField] private int maxSizeShiphull = 4;

    public static bool IsAnyPlaying => _aliveInstances > 0;

    /// <summary>
    /// Yield this from a coroutine to resume on the first frame with no tracked explosion alive.
    /// </summary>
    public static CustomYieldInstruction WaitUntilIdle()
    {
        return new ExplosionIdleYield();
    }

    private sealed class ExplosionIdleYield : CustomYieldInstruction
    {
        public override bool keepWaiting => _aliveInstances > 0;
    }

    public void ConfiguraEsplosione(int shiphull)
    {
        // Each value scales linearly by shiphull / maxSizeShiphull. With size 1, duration 2, max 4
        // and shiphull 2, size is 0.5, volume is half of audioVolume and duration is 1 second.
        float scalatoSize = explosionSize * shiphull / maxSizeShiphull;
        float scalatoVolume = audioVolume * shiphull / maxSizeShiphull;
        float scalatoDuration = explosionDuration * shiphull / maxSizeShiphull;

        OnExplosion?.Invoke(scalatoDuration);

        AudioSource[] allAudioSources = GetComponentsInChildren<AudioSource>();
        foreach (AudioSource audioSource in allAudioSources)
        {
            audioSource.volume = scalatoVolume;
            // Bigger explosions play lower. Size 0.5 gives pitch 1.15 and size 1 gives 1.1. From
            // size 7 up, the clamp holds the pitch at 0.5.
            audioSource.pitch = Mathf.Clamp(1.2f - scalatoSize * 0.1f, 0.5f, 1.5f);
            audioSource.Play();
        }

        transform.localScale = Vector3.one * scalatoSize;

        ParticleSystem[] allParticles = GetComponentsInChildren<ParticleSystem>();
        foreach (ParticleSystem ps in allParticles)
        {
            // main.duration can only be changed on a stopped system, so each one is stopped and
            // cleared before it is reconfigured and replayed.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.duration = scalatoDuration;
            main.startLifetime = scalatoDuration;

            var emission = ps.emission;
            // The emission rate follows size, for example 5 per second at size 0.5.
            emission.rateOverTimeMultiplier = 10 * scalatoSize;

            ps.Play();
        }

        if (!_tracked)
        {
            _tracked = true;
            _aliveInstances++;
        }

        // Destruction comes half a second after the scaled duration, so a duration of 1 destroys
        // the object at 1.5 seconds and OnDestroy releases its count.
        Destroy(gameObject, scalatoDuration + 0.5f);
    }

    private void OnDestroy()
    {
        if (!_tracked) return;

        _tracked = false;
        // Max keeps the shared count from dropping below zero.
        _aliveInstances = Mathf.Max(0, _aliveInstances - 1);
    }
}
