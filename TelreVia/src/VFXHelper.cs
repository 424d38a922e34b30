using UnityEngine;

public static class VFXHelper
{
    /// <summary>
    /// Attiva o disattiva un sistema di particelle e il relativo audio associato (se presente nella gerarchia del prefab).
    /// </summary>
    /// <param name="effect">Il sistema di particelle target</param>
    /// <param name="active">True per iniziare l'emissione, False per fermarla e spegnere l'audio</param>
    public static void SetParticleEffectActiveAudio(ParticleSystem effect, bool active)
    {
        if (!effect) return;

        // Only the first AudioSource found, on the effect's own object or a child, is controlled.
        AudioSource audioSource = effect.GetComponentInChildren<AudioSource>();

        if (active)
        {
            // The audio restarts on every activation call. The particles start only if they are
            // not already playing.
            if (audioSource != null) audioSource.Play();
            if (!effect.isPlaying) effect.Play();
        }
        else
        {
            if (audioSource != null) audioSource.Stop();
            // Also stops child systems and clears live particles, so nothing remains visible after
            // deactivation.
            effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    /// <summary>
    /// Calcola l'angolo tra due punti e ruota il sistema di particelle nella direzione del movimento.
    /// </summary>
    /// <param name="effect">Il sistema di particelle da ruotare</param>
    /// <param name="from">Punto di origine</param>
    /// <param name="to">Punto di destinazione</param>
    /// <returns>True se la rotazione è stata aggiornata, False se i punti sono coincidenti</returns>
    public static bool RotateEffectTowards(ParticleSystem effect, Vector2 from, Vector2 to)
    {
        if (!effect) return false;

        Vector2 direction = to - from;
        // Points closer than 0.001 units (squared length 1e-6) give no usable direction, so the
        // rotation is left unchanged.
        if (direction.sqrMagnitude <= 0.000001f) return false;

        direction.Normalize();

        // Calcolo dell'angolo: Atan2 restituisce l'angolo in radianti.
        // Convertiamo in gradi (Rad2Deg) e sottraiamo 90 gradi per allineare 
        // l'asse Y del sistema di particelle con la direzione calcolata.
        float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg - 90f;

        // Example: moving up (0,1) gives 90 - 90 = 0°, and moving right (1,0) gives -90°.
        effect.transform.rotation = Quaternion.Euler(0f, 0f, angle);

        return true;
    }


}
