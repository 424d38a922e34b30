/*
 * Plays every sound in the game from `SoundSO` assets: static events from `Animations` and
 * `ShipUnitEngine` drive the engine, warp, teleport and black-hole sounds, and public methods
 * serve UI buttons and other callers. Every request goes through `SoundToPlay`, which applies
 * master volume, pitch randomization and a mixer group chosen by audio type, and then through
 * `PlaySound`, which sets up an `AudioSource` and starts the fade coroutines. At most one engine
 * source is tracked in `_currentEngineSFX`, and later movement events fade or stop that same
 * source. Only one tracked music track lives in `_currentMusic`, and starting a new one stops or
 * fades the previous one.
 */
using System.Collections;
using System.Collections.Generic;
using TelreVia.VFX;
using UnityEngine;
using UnityEngine.Audio;
using TelreVia.Ship;

namespace TelreVia.Audio
{
    public class AudioManager : MonoBehaviour
    {
        /// <summary>
        /// The engine loop currently playing; engine start, stop and impulse code all read and
        /// replace it, and null means no engine sound is tracked.
        /// </summary>
        private AudioSource _currentEngineSFX;
        [SerializeField] private SoundsCollectionSO _soundsCollectionSO;

        //mix
        [Header("Parametri di Modulazione")] 
        [Range(0.1f, 1)] public float ignitionPitch = 0.4f;
        /// <summary>
        /// Volume multiplier for a single-step impulse, applied to the engine source's current
        /// volume as the fade-in target.
        /// </summary>
        public float inpulseVolume = 1.5f;
        /// <summary>
        /// Fade-out length in seconds used when a move with an unhandled animation profile stops
        /// the engine.
        /// </summary>
        private float transitionSpeed = 0.5f;
        
        /// <summary>
        /// Each `SoundSO.AudioTypes` value maps to one of these groups in
        /// `DetermineAudioMixerGroup`.
        /// </summary>
        [Header("MixerGroup")]
        [SerializeField] private AudioMixerGroup _sfxMixerGroup;
        [SerializeField] private AudioMixerGroup _sfxEngineMixerGroup;
        [SerializeField] private AudioMixerGroup _musicMixerGroup;
        [SerializeField] private AudioMixerGroup _UIMixerGroup;

        /// <summary>
        /// `_masterVolume` multiplies every sound's own volume, so a `SoundSO` volume of 1.5 at
        /// master 2 asks for 3.
        /// </summary>
        [Header("Master Parameter")] 
        [Range(0, 2)]
        [SerializeField] private float _masterVolume = 1;
        
        /// <summary>
        /// Music track tracked by `DetermineMusic`, so that starting another music sound can stop
        /// or fade it.
        /// </summary>
        AudioSource _currentMusic;

        /// <summary>
        /// The handlers are hooked to static events, so they must be removed in `OnDisable`, or the
        /// events would keep calling a disabled or destroyed manager.
        /// </summary>
        private void OnEnable()
        {
            Animations.OnBlackHole += BlackHole_OnSpaghetti;
            
            Animations.OnMoveStart += Ship_OnMoveStart;
            Animations.OnMoveStop += Ship_OnEngineStop;
            ShipUnitEngine.OnEngine += Ship_OnEngineStart;
            Animations.OnAllMovementsCompleted += ClearTempoPlaySound;
        }

        private void OnDisable()
        {
            Animations.OnBlackHole -= BlackHole_OnSpaghetti;
            
            Animations.OnMoveStart -= Ship_OnMoveStart;
            Animations.OnMoveStop -= Ship_OnEngineStop;
            ShipUnitEngine.OnEngine -= Ship_OnEngineStart;
            Animations.OnAllMovementsCompleted -= ClearTempoPlaySound;
        }
        
        /// GENERALI

        void BlackHole_OnSpaghetti()
        {
            PlayRandomSound(_soundsCollectionSO.BlackHole);
        }
        
        //SHIP
        private void Ship_OnEngineStart(GameObject ship, float powerPercent)
        {
            // A power of zero or less plays nothing and leaves any current engine sound as it is.
            if (powerPercent > 0)
            {
                // Ricava il tipo di nave e sceglie il suono corretto
                ShipType shipType = ship.GetComponent<ShipUnitPrefab>()?.ShipType ?? ShipType.None;
                SoundSO[] soundsToPlay;

                switch (shipType)
                {
                    case ShipType.Mother:
                        soundsToPlay = _soundsCollectionSO.MotherEngine;
                        break;
                    case ShipType.Bomber:
                        soundsToPlay = _soundsCollectionSO.BomberEngine;
                        break;
                    case ShipType.Cruiser:
                        soundsToPlay = _soundsCollectionSO.CruiserEngine;
                        break;
                    case ShipType.Destroyer:
                        soundsToPlay = _soundsCollectionSO.DestroyerEngine;
                        break;
                    case ShipType.Flagship:
                        soundsToPlay = _soundsCollectionSO.FlagshipEngine;
                        break;
                    case ShipType.Warp:
                        soundsToPlay = _soundsCollectionSO.WarpEngine;
                        break;
                    // Ships without a `ShipUnitPrefab`, and types not listed, such as
                    // `ShipType.None`, fall back to the drone engine sounds.
                    default:
                        soundsToPlay = _soundsCollectionSO.DroneEngine;
                        break;
                }

                // Missing or empty arrays skip the sound; otherwise one entry is picked at random,
                // since `Random.Range` with ints excludes the upper bound.
                if (soundsToPlay != null && soundsToPlay.Length > 0)
                {
                    SoundSO soundSO = soundsToPlay[Random.Range(0, soundsToPlay.Length)];
                    StartEngineRoutine(soundSO);
                }
            }
        }

        /// <summary>
        /// Parameterless form used as the `OnMoveStop` handler; passing 0 makes the stop instant.
        /// </summary>
        private void Ship_OnEngineStop()
        {
            Ship_OnEngineStop(0);
        }

        /// <summary>
        /// A zero duration stops and destroys the source at once; any other value hands the source
        /// to a fade coroutine.
        /// </summary>
        private void Ship_OnEngineStop(float transitionSpeed = 0f)
        {
            if (_currentEngineSFX == null)
                return;

            // Se non è specificata una transizione, ferma istantaneamente
            if (transitionSpeed == 0f)
            {
                _currentEngineSFX.Stop();
                DestroyEngineSFX();
                return;
            }

            // Salva un riferimento all'AudioSource e imposta _currentEngineSFX a null
            var audio = _currentEngineSFX;
            // Clearing the field first means a new engine start during the fade won't destroy this
            // source, so the fade coroutine alone finishes it off.
            _currentEngineSFX = null;

            StartCoroutine(FadeOutAndDestroy(audio, transitionSpeed));
        }

        /// <summary>
        /// Does nothing when no engine sound is tracked, so an impulse never creates an engine
        /// sound by itself.
        /// </summary>
        private void ShipImpulse(float transitionSpeed)
        {
            if (_currentEngineSFX == null)
                return;
            
            StartCoroutine(ShipImpulseRoutine(transitionSpeed));

        }

        private IEnumerator ShipImpulseRoutine(float duration)
        {
            // The duration is held at no less than 0.01 s, since `FadeIn` exits at once on a zero
            // duration and `FadeOut` divides by it.
            float safeDuration = Mathf.Max(0.01f, duration);
            // Swells the engine from silence to its current volume times `inpulseVolume`, then
            // fades it out over the same time: with volume 0.5, `inpulseVolume` 1.5 and 0.4 s, it
            // rises to 0.75 in 0.4 s and drops to 0 in 0.4 s.
            yield return FadeIn(_currentEngineSFX, _currentEngineSFX.volume * inpulseVolume, safeDuration);
            yield return FadeOut(_currentEngineSFX, safeDuration, 0f);
        }
        
        private IEnumerator FadeOutAndDestroy(AudioSource source, float duration)
        {
            yield return FadeOut(source, duration);

            // The source may have been destroyed during the fade, for example by
            // `ClearTempoPlaySound`.
            if (source == null)
                yield break;
            Object.Destroy(source.gameObject);
        }

        /// <summary>
        /// Stops and destroys the tracked engine object and clears the field; with no tracked
        /// engine it does nothing.
        /// </summary>
        private void DestroyEngineSFX()
        {
            if (_currentEngineSFX != null)
            {
                if (_currentEngineSFX.isPlaying)
                {
                    _currentEngineSFX.Stop();
                }

                Object.Destroy(_currentEngineSFX.gameObject);
                _currentEngineSFX = null;
            }
        }
        
        /// <summary>
        /// Builds a fresh engine object and plays the sound on it in two passes, changing the
        /// shared `SoundSO` asset for each pass and restoring its values afterwards, because the
        /// settings are read from the asset itself.
        /// </summary>
        private void StartEngineRoutine(SoundSO soundSO)
        {
            // Only one engine sound plays at a time, so the previous one is destroyed first.
            DestroyEngineSFX();

            // The object gets this name so that `ClearTempoPlaySound` also removes it when all
            // movements are done.
            var engineObject = new GameObject("Tempo Play Sound");
            _currentEngineSFX = engineObject.AddComponent<AudioSource>();

            // The values are saved because the asset is changed for both passes and must end up as
            // it was.
            float originalPitch = soundSO.Pitch;
            bool originalLoop = soundSO.Loop;
            bool originalVolumeFadeIn = soundSO.VolumeFadeIn;

            // Forza le impostazioni della fase ignition
            soundSO.Pitch = originalPitch * ignitionPitch;
            // Ignition pass: the pitch is scaled by `ignitionPitch` (1.0 × 0.4 = 0.4), and the
            // sound starts at zero volume with a fade-in.
            soundSO.VolumeFadeIn = true;

            // Because `engineObject` is passed in, `PlaySound` reuses its `AudioSource` and
            // schedules no automatic destroy, so the engine object lives until it is stopped or
            // cleared.
            _currentEngineSFX = SoundToPlay(engineObject, soundSO);
            if (_currentEngineSFX != null)
            {
                // Stopping the source keeps the `FadeIn` coroutine from the ignition pass alive,
                // and that coroutine keeps raising the volume of the same source after the loop
                // pass restarts it.
                _currentEngineSFX.Stop();
            }

            // Ripristina e riproduci loop
            soundSO.Pitch = originalPitch;
            // Loop pass: the same source is restarted at the original pitch, forced to loop, with
            // no fade-in of its own.
            soundSO.Loop = true;
            soundSO.VolumeFadeIn = false;

            _currentEngineSFX = SoundToPlay(engineObject, soundSO);

            // Ripristina valori originali
            soundSO.Loop = originalLoop;
            // Pitch was already put back before the loop pass, so only loop and fade-in remain to
            // restore here.
            soundSO.VolumeFadeIn = originalVolumeFadeIn;
        }


        /// <summary>
        /// Picks the engine behaviour from the movement profile; any profile not listed fades the
        /// engine out over `transitionSpeed`.
        /// </summary>
        private void Ship_OnMoveStart(GameObject ship, Animations.MovementAnimationProfile animationProfile, float durationSeconds)
        {
            switch (animationProfile)
            {
                case Animations.MovementAnimationProfile.MultiStepWarp:
                    StartCoroutine(WarpSpaceSound(durationSeconds));
                    break;

                case Animations.MovementAnimationProfile.SingleStepImpulse:
                    ShipImpulse(durationSeconds);
                    break;

                case Animations.MovementAnimationProfile.Teleport:
                    StartCoroutine(TeleportSpaceSound(durationSeconds));
                    break;

                default:
                    // The field `transitionSpeed` (0.5 s by default) is passed, so the stop fades
                    // rather than cuts.
                    Ship_OnEngineStop(transitionSpeed);
                    break;
            }
        }
        
        /// <summary>
        /// Fades the engine up to volume 1 over half the move, then plays a hyperspace-in sound.
        /// </summary>
        IEnumerator WarpSpaceSound(float durationSeconds)
        {
            if (_currentEngineSFX != null)
            {
                // A duration of 0 makes `FadeIn` return at once, leaving the volume unchanged.
                yield return FadeIn(_currentEngineSFX, 1, durationSeconds/2);
            }

            // The hyperspace-in sound is handed to `Utils.RunAfterDelay` with a 0.1 s delay, and
            // this call is reached after the fade-in ends.
            Utils.RunAfterDelay(this, 0.1f, HyperSpaceSound);
        }

        void HyperSpaceSound()
        {
            PlayRandomSound(_soundsCollectionSO.HyperSpaceIn);
        }
        
        IEnumerator TeleportSpaceSound(float durationSeconds)
        {
            // The fade takes half the teleport time, held at no less than 0.01 s: 3 s gives a 1.5
            // s fade.
            float safeTransition = Mathf.Max(0.01f, durationSeconds/2);

            if (_currentEngineSFX != null)
            {
                // Attende il **completamento effettivo del fade-in**
                yield return FadeIn(_currentEngineSFX, 1.0f, safeTransition);
            }

            // Riproduzione effetto audio Hyperspazio
            var clipReference = PlayRandomSound(_soundsCollectionSO.HyperSpaceIn);

            if (clipReference != null)
            {
                // The wait before the exit sound is the teleport time minus twice the entry clip
                // length, held at no less than 0.2 s: 3 s with a 1 s clip waits 1 s, and 3 s with
                // a 2 s clip waits 0.2 s.
                float inDelay = Mathf.Max(0.2f, durationSeconds - (clipReference.Clip.length * 2));
                yield return new WaitForSeconds(inDelay); // Attesa basata sulla durata desiderata
            }
            
            // The exit sound plays even when no entry sound was found; in that case it follows the
            // fade with no wait.
            PlayRandomSound(_soundsCollectionSO.HyperSpaceOut);
        }

        public void PlayHyperSpaceOut()
        {
            PlayRandomSound(_soundsCollectionSO.HyperSpaceOut);
        }
        
        /// GENERALI
        public static AudioManager Instance { get; private set; }
        
        /// <summary>
        /// Keeps the first instance as `Instance` across scene loads and destroys any later copy,
        /// with its whole GameObject.
        /// </summary>
        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                // `DontDestroyOnLoad` only applies to root objects, so the manager is first
                // detached from any parent.
                transform.SetParent(null);
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }
        
        // Start is called before the first frame update
        void Start()
        {
        }

        /// <summary>
        /// Removes every scene object named "Tempo Play Sound", including engine objects and any
        /// sound, music among them, that `PlaySound` created without a given object.
        /// </summary>
        private void ClearTempoPlaySound()
        {
            // `FindObjectsOfTypeAll` also returns inactive objects, and also assets that are not
            // in a scene.
            foreach (var obj in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (obj == null) continue;

                // `scene.IsValid()` filters out prefabs and other assets, so only scene instances
                // are destroyed.
                if (obj.scene.IsValid() && obj.name == "Tempo Play Sound")
                {
                    // The engine field is cleared when its object is destroyed here, so later
                    // engine calls don't use a destroyed source.
                    if (_currentEngineSFX != null && _currentEngineSFX.gameObject == obj)
                    {
                        _currentEngineSFX = null;
                    }

                    Destroy(obj);
                }
            }
        }

        /// <summary>
        /// Waits an optional delay, then lowers the volume linearly from its current value to 0
        /// over `fadeDuration`, and stops the source at the end.
        /// </summary>
        private IEnumerator FadeOut(AudioSource source, float fadeDuration, float delayBeforeFade = 0f)
        {
            // Attende se richiesto un ritardo prima del fade
            if (delayBeforeFade > 0f)
            {
                yield return new WaitForSeconds(delayBeforeFade);
            }
            
            // The source may be destroyed during the delay, or may arrive null.
            if (source == null)
                yield break;

            float startVolume = source.volume;
            float elapsed = 0f;

            while (elapsed < fadeDuration && source != null)
            {
                elapsed += Time.deltaTime;
                // Once `elapsed` passes the duration, `Lerp` clamps the ratio to 1, so the last
                // step sets the volume to exactly 0.
                source.volume = Mathf.Lerp(startVolume, 0f, elapsed / fadeDuration);
                yield return null;
            }

            if (source != null)
            {
                source.Stop();
            }
        }

        /// <summary>
        /// Starts from silence rather than from the current volume: the first frame sets the volume
        /// near 0, which then rises linearly to `targetVolume`.
        /// </summary>
        private IEnumerator FadeIn(AudioSource source, float targetVolume, float fadeDuration)
        {
            // A zero or negative target or duration exits at once and leaves the volume as it was.
            if (source == null || targetVolume <= 0f || fadeDuration <= 0f)
                yield break;

            float elapsed = 0f;

            while (elapsed < fadeDuration && source != null)
            {
                elapsed += Time.deltaTime;
                source.volume = Mathf.Lerp(0f, targetVolume, elapsed / fadeDuration);
                yield return null;
            }

            if (source != null)
            {
                // Sets the exact target in case the last frame's step fell short of it.
                source.volume = targetVolume;
            }
        }

        /// <summary>
        /// Riproduce un suono casuale in un array di sounds
        /// </summary>
        /// <param name="soundSOs"></param>
        SoundSO PlayRandomSound(SoundSO[] soundSOs)
        {
            // Returns the chosen asset so that callers can read its clip length; null means
            // nothing played.
            if (soundSOs != null && soundSOs.Length > 0)
            {
                SoundSO soundSO = soundSOs[Random.Range(0, soundSOs.Length)];
                SoundToPlay(soundSO);
                return soundSO;
            }
            return null;
        }

        /// <summary>
        /// Passes no object, so `PlaySound` creates its own "Tempo Play Sound" object.
        /// </summary>
        void SoundToPlay(SoundSO soundSO)
        {
            SoundToPlay(null, soundSO);
        }

        /// <summary>
        /// Gathers the asset's settings, applies master volume, pitch randomization and mixer
        /// routing, and returns the `AudioSource` that `PlaySound` set up.
        /// </summary>
        private AudioSource SoundToPlay(GameObject soundObject, SoundSO soundSO)
        {
            AudioClip clip = soundSO.Clip;

            float pitch = soundSO.Pitch;
            float volume = soundSO.Volume * _masterVolume; // Moltiplicazione per volume master tra 0 e 2
            bool loop = soundSO.Loop;
            bool volumeFadeIn = soundSO.VolumeFadeIn;
            bool volumeFadeOut = soundSO.VolumeFadeOut;
            float transitionSpeed = soundSO.TransitionSpeed;

            // When randomization is on, the asset's `Pitch` value is used, not the `pitch` local.
            pitch = RandomizePitch(soundSO, pitch);

            AudioMixerGroup audioMixerGroup = DetermineAudioMixerGroup(soundSO);
            
            //passa il parametro a PLaySound
            return PlaySound(soundObject, clip, pitch, volume, loop, audioMixerGroup, volumeFadeIn, volumeFadeOut, transitionSpeed);
        }

        /// <summary>
        /// Skips null assets and assets without a clip; `SoundToPlay` itself does not check these.
        /// </summary>
        public void PlayFromSoundSO(SoundSO soundSO)
        {
            if (soundSO == null || soundSO.Clip == null)
                return;

            SoundToPlay(soundSO);
        }

        /// <summary>
        /// Plays through `PlayOneShot` on its own object, so sounds that overlap don't cut each
        /// other off.
        /// </summary>
        public void PlayOneShotFromSoundSO(SoundSO soundSO)
        {
            if (soundSO == null || soundSO.Clip == null)
                return;

            AudioClip clip = soundSO.Clip;

            float pitch = soundSO.Pitch;
            float volume = soundSO.Volume * _masterVolume;

            pitch = RandomizePitch(soundSO, pitch);
            AudioMixerGroup audioMixerGroup = DetermineAudioMixerGroup(soundSO);

            // This name differs from "Tempo Play Sound", so `ClearTempoPlaySound` leaves these
            // objects alone.
            var oneShotObject = new GameObject("UI_OneShot_Audio");
            var source = oneShotObject.AddComponent<AudioSource>();
            source.outputAudioMixerGroup = audioMixerGroup;
            source.pitch = pitch;
            // The combined volume is passed as the one-shot volume scale, and the source's own
            // volume stays at its default.
            source.PlayOneShot(clip, volume);
            // The object is destroyed after the clip's length, measured at normal pitch.
            Object.Destroy(oneShotObject, clip.length);
        }

        AudioMixerGroup DetermineAudioMixerGroup(SoundSO soundSO)
        {
            //Mixer
            AudioMixerGroup audioMixerGroup;
            switch (soundSO.AudioType)
            {
                case SoundSO.AudioTypes.Music:
                    audioMixerGroup = _musicMixerGroup;
                    break;
                case SoundSO.AudioTypes.SFX:
                    audioMixerGroup = _sfxMixerGroup;
                    break;
                case SoundSO.AudioTypes.SFXEngine:
                    audioMixerGroup = _sfxEngineMixerGroup;
                    break;
                case SoundSO.AudioTypes.UI:
                    audioMixerGroup = _UIMixerGroup;
                    break;
                // An unmatched type gets a null group.
                default:
                    audioMixerGroup = null;
                    break;
            }
            return audioMixerGroup;
        }

        private static float RandomizePitch(SoundSO soundSO, float pitch)
        {
            if (soundSO.RandomizePitch)
            {
                // The offset is drawn from the range [−m, m]; with `Pitch` 1 and m 0.1, the result
                // lies between 0.9 and 1.1.
                float randomModifier = Random.Range(-soundSO.RandomPitchRangeModifier, soundSO.RandomPitchRangeModifier);
                pitch = soundSO.Pitch + randomModifier;
            }

            return pitch;
        }

        /// <summary>
        /// Sets up and starts a source: on a new object when `soundObject` is null, or else on the
        /// first `AudioSource` found in the given object or its children, which is added if none
        /// exists.
        /// </summary>
        AudioSource PlaySound(GameObject soundObject, AudioClip clip, float pitch, float volume, bool loop, AudioMixerGroup audioMixerGroup, bool volumeFadeIn, bool volumeFadeout, float transitionSpeed)
        {
            AudioSource audioSource;
            // Only objects created here are destroyed automatically; a given object belongs to the
            // caller.
            bool destroy = true;
            
            if (soundObject == null)
            {
                soundObject = new GameObject("Tempo Play Sound");
                audioSource = soundObject.AddComponent<AudioSource>();
            }
            else
            {
                destroy = false;
                audioSource = soundObject.GetComponentInChildren<AudioSource>();
                if (audioSource == null)
                {
                    audioSource = soundObject.AddComponent<AudioSource>();
                }
            }

            // Ferma se già in play (per evitare richiami accumulati)
            if (audioSource.isPlaying)
            {
                audioSource.Stop();
            }

            audioSource.clip = clip;
            audioSource.pitch = pitch;
            // A fade-in starts at silence, and the coroutine below raises the volume to `volume`
            // over `transitionSpeed` seconds.
            audioSource.volume = volumeFadeIn ? 0f : volume;
            audioSource.loop = loop;
            audioSource.outputAudioMixerGroup = audioMixerGroup;

            // Riproduzione
            audioSource.Play();

            // Fade-In
            if (volumeFadeIn)
            {
                StartCoroutine(FadeIn(audioSource, volume, transitionSpeed));
            }

            // Fade-Out
            if (volumeFadeout)
            {
                // Both branches give the same value: the fade-out starts so that it ends when the
                // clip does. A 5 s clip with a 2 s transition starts fading at 3 s; a clip shorter
                // than the transition starts fading at once.
                float fadeStartTime = loop ? Mathf.Max(0f, clip.length - transitionSpeed ) : Mathf.Max(0f, clip.length - transitionSpeed );
                
                StartCoroutine(FadeOut(audioSource, transitionSpeed, fadeStartTime));
            }

            // Se non in loop, distrugge l'oggetto Audio dopo la durata
            if (!loop && destroy)
            {
                // Looping sounds are never destroyed here; they stay until they are stopped,
                // cleared or replaced.
                Object.Destroy(soundObject, clip.length);
            }
            
            // Every sound is passed on, but `DetermineMusic` only acts on sounds routed to the
            // music group.
            DetermineMusic(audioMixerGroup, audioSource, volumeFadeIn, volumeFadeout, transitionSpeed);
            
            return audioSource;
        }

        /// <summary>
        /// GESTIONE Soundtrack
        /// </summary>

        private void DetermineMusic(AudioMixerGroup audioMixerGroup, AudioSource audioSource, bool volumeFadeIn, bool volumeFadeout, float transitionSpeed)
        {
            // Only sounds on the music mixer group count as music.
            if (audioMixerGroup != _musicMixerGroup)
                return;

            // Se esiste già una traccia musicale, la gestiamo con fade out/in o stop
            if (_currentMusic != null && _currentMusic != audioSource)
            {
                // The old track fades out when the new sound has fade-out enabled; otherwise it is
                // stopped and its object is destroyed at once.
                if (volumeFadeout)
                {
                    StartCoroutine(FadeOut(_currentMusic, transitionSpeed));
                }
                else
                {
                    _currentMusic.Stop();
                    Object.Destroy(_currentMusic.gameObject);
                }
            }

            // The new source becomes the current music even when no earlier track existed.
            _currentMusic = audioSource;

            // Avvia fade-in della nuova traccia se richiesto
            if (volumeFadeIn)
            {
                StartCoroutine(FadeIn(_currentMusic, _currentMusic.volume, transitionSpeed));
            }
        }

        private void FigthMusic()
        {
            
        }
        
        private void DiscoBallMusic()
        {
            
        }
        
        /// <summary>
        /// GESTIONE Interface Sounds
        /// </summary>
        public void HoverButtonSound()
        {
            // These two methods are called by `UIButtonAudioLink` and play a single asset each,
            // with no random choice.
            PlayOneShotFromSoundSO(_soundsCollectionSO.HoverButton);
        }
        
        public void ClickButtonSound()
        {
            PlayOneShotFromSoundSO(_soundsCollectionSO.ClickButton);
        }
    }
}
