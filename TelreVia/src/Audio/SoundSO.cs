/*
 * Defines the asset that describes one playable sound: its clip, routing type, looping, fade and
 * pitch settings. `AudioManager` reads these fields each time it plays the sound, and its engine
 * code changes some of them for a moment.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace TelreVia.Audio
{
    [CreateAssetMenu(fileName = "SoundSO", menuName = "TelreVia/SoundSO")]
    public class SoundSO : ScriptableObject
    {
        /// <summary>
        /// Each value picks one mixer group in `AudioManager.DetermineAudioMixerGroup`.
        /// </summary>
        public enum AudioTypes
        {
            SFX,
            SFXEngine,
            Music,
            UI
        }
        
        public AudioTypes AudioType;
            
        public AudioClip Clip;

        public bool Loop;
        public bool RandomizePitch;
   
        public float ClipDuration;
        
        [Header("Volume Control")]
        public bool VolumeFadeIn;
        public bool VolumeFadeOut;
        
        /// <summary>
        /// Half the width of the random pitch offset used when `RandomizePitch` is on.
        /// </summary>
        [Range(0,1)] public float RandomPitchRangeModifier = 0.1f;
        
        [Range(0.1f,2f)]public float Volume = 1;
        [Range(0.1f,3f)]public float Pitch = 1;
        /// <summary>
        /// Length of the fades in seconds, also used to decide when a fade-out starts before the
        /// clip ends.
        /// </summary>
        public float TransitionSpeed = 2;

    }
}
