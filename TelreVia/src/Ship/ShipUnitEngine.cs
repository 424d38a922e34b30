/*
 * Drives a ship's engine exhaust: a sprite found under EnginePivot/EngineSprite that stretches
 * with engine power, or a particle effect when that sprite is absent. Awake caches the sprite,
 * sets it to the resting 50% length, and hides both the sprite and the particles. While enabled,
 * the static Animations.OnImpulseEngine event for this ship's own GameObject calls
 * SetEnginePower(100). SetEnginePower raises OnEngine, sets a target length and starts a single
 * coroutine. That coroutine eases the current length toward the target with a flicker every frame
 * until the engine is turned off.
 */
using System.Collections;
using UnityEngine;
using TelreVia.VFX;

namespace TelreVia.Ship
{
    public class ShipUnitEngine : MonoBehaviour
    {
        /// <summary>
        /// Raised on every SetEnginePower call with this ship and the unclamped power value, before
        /// any sprite or particle checks.
        /// </summary>
        public static event System.Action<GameObject, float> OnEngine;

        [Header("Engine Visual")]
        [SerializeField] private float transitionSpeedPercentPerSecond = 380f;
        /// <summary>
        /// Extra length in percent added during the high flicker phase, so 5 means the visual
        /// target is 105% of the normal target.
        /// </summary>
        [SerializeField] private float defaultFlickerPercent = 5f;
        [SerializeField] private float defaultFlickerInterval = 0.08f;
        [SerializeField] private ParticleSystem engineParticleEffect;

        private Transform _engineSpriteTransform;
        private SpriteRenderer _engineSpriteRenderer;
        private Vector3 _engineSpriteBaseScale;
        private Vector3 _engineSpriteBaseLocalPosition;
        /// <summary>
        /// Sprite length along local x, computed in CacheEngineReferences; ApplyEngineScalePercent
        /// uses it to shift the sprite as it stretches.
        /// </summary>
        private float _engineSpriteBaseLength;
        private Coroutine _engineRoutine;
        /// <summary>
        /// Length in percent of the base scale, where 100 is the authored size and 50 is the
        /// resting length.
        /// </summary>
        private float _currentLengthPercent = 50f;
        private float _targetLengthPercent = 50f;
        private float _flickerPercent;
        private float _flickerInterval;
        private bool _flickerHigh;

        private bool _engineVisible;

        private void Awake()
        {
            CacheEngineReferences();
            // Starting at half length means the first burn grows from 50% instead of jumping from
            // the authored size.
            ApplyEngineScalePercent(50f);
            SetEngineVisible(false);
            SetEngineParticleActive(false);
        }
        private void OnEnable()
        {
            Animations.OnImpulseEngine += HandleEngineStart;
        }

        private void OnDisable()
        {
            Animations.OnImpulseEngine -= HandleEngineStart;
        }

        private void HandleEngineStart(GameObject ship)
        {
            // The event is static and shared by every ship, so only events for this GameObject are
            // handled.
            if (ship != gameObject) return;
            SetEnginePower(100f);
        }

        private void HandleEngineEnd(GameObject ship)
        {
            if (ship != gameObject) return;
            SetEnginePower(0f);
        }

        public void SetEnginePower(
            float powerPercent,
            float flickerPercentOverride = -1f,
            float flickerIntervalOverride = -1f)
        {
            // The clamped value drives the visuals only; subscribers to OnEngine receive the raw
            // value.
            float safePower = Mathf.Clamp(powerPercent, 0f, 100f);
            OnEngine?.Invoke(gameObject, powerPercent);

            bool hasSpriteReferences = _engineSpriteTransform != null
                && _engineSpriteRenderer != null;
            bool hasParticleEffect = engineParticleEffect != null;

            // A negative flicker override falls back to the default, but zero is kept and disables
            // flicker. The interval override must be strictly positive to be used.
            _flickerPercent = flickerPercentOverride >= 0f
                ? flickerPercentOverride
                : defaultFlickerPercent;
            _flickerInterval = flickerIntervalOverride > 0f
                ? flickerIntervalOverride
                : defaultFlickerInterval;

            // Particle-only path: with no sprite but a particle effect, any positive power turns
            // the effect on and zero turns it off; no sprite logic runs.
            if (!hasSpriteReferences && hasParticleEffect)
            {
                SetEngineParticleActive(safePower > 0f);
                return;
            }

            // At zero power the target returns to 50, the sprite is hidden and the routine is
            // stopped. The current length is left as it was.
            if (safePower <= 0f)
            {
                _targetLengthPercent = 50f;
                _engineVisible = false;
                SetEngineVisible(false);
                StopEngineRoutineIfRunning();
                return;
            }

            _targetLengthPercent = PowerToYPercent(safePower);

            _engineVisible = true;
            SetEngineVisible(true);

            // Only one routine runs at a time; later calls just change the target and flicker
            // fields, which the running routine reads each frame.
            if (_engineRoutine == null)
            {
                // Resuming from below the resting length snaps up to 50 first, so a restart never
                // grows from a shorter sprite.
                _currentLengthPercent = Mathf.Max(_currentLengthPercent, 50f);
                _engineRoutine = StartCoroutine(EngineVisualRoutine());
            }
        }

        private void CacheEngineReferences()
        {
            // If either child is missing, the sprite fields stay null, so SetEnginePower takes the
            // particle path or only adjusts state.
            Transform pivot = transform.Find("EnginePivot");
            if (pivot == null)
            {
                Debug.LogWarning($"[ShipUnitEngine] Child 'EnginePivot' non trovato su {name}");
                return;
            }

            Transform sprite = pivot.Find("EngineSprite");
            if (sprite == null)
            {
                return;
            }

            _engineSpriteTransform = sprite;
            _engineSpriteRenderer = sprite.GetComponent<SpriteRenderer>();
            _engineSpriteBaseScale = sprite.localScale;
            _engineSpriteBaseLocalPosition = sprite.localPosition;

            // The length is the sprite bounds width times |scale.x|, or |scale.x| alone when there
            // is no sprite asset to measure.
            _engineSpriteBaseLength = _engineSpriteRenderer != null && _engineSpriteRenderer.sprite != null
                ? _engineSpriteRenderer.sprite.bounds.size.x * Mathf.Abs(_engineSpriteBaseScale.x)
                : Mathf.Abs(_engineSpriteBaseScale.x);
        }

        private IEnumerator EngineVisualRoutine()
        {
            float flickerTimer = 0f;
            _flickerHigh = false;

            // _engineRoutine is cleared on exit so SetEnginePower can start a fresh routine.
            while (_engineVisible)
            {
                flickerTimer += Time.deltaTime;
                if (flickerTimer >= _flickerInterval)
                {
                    flickerTimer = 0f;
                    _flickerHigh = !_flickerHigh;
                }

                // Example: with 5% flicker and a target of 150, the high phase aims at 157.5 and
                // the low phase aims at 150.
                float flickerOffsetPercent = _flickerHigh ? 1f + (_flickerPercent / 100f) : 1f;
                float visualTargetLengthPercent = _targetLengthPercent * flickerOffsetPercent;

                // The step is capped per frame; at 380 per second and 60 fps, that is about 6.3
                // percent per frame.
                _currentLengthPercent = Mathf.MoveTowards(
                    _currentLengthPercent,
                    visualTargetLengthPercent,
                    transitionSpeedPercentPerSecond * Time.deltaTime);

                ApplyEngineScalePercent(_currentLengthPercent);
                yield return null;
            }

            _engineRoutine = null;
        }

        private void ApplyEngineScalePercent(float lengthPercent)
        {
            if (_engineSpriteTransform == null)
            {
                return;
            }

            float lengthScale = lengthPercent / 100f;

            float baseLength = _engineSpriteBaseLength;

            // Example: a base length of 2 at 150% adds 1, so the x scale becomes 1.5× and the
            // sprite moves 0.5 down in local y.
            float addedLength = baseLength * lengthScale - baseLength;
            _engineSpriteTransform.localScale = new Vector3(
                _engineSpriteBaseScale.x * lengthScale,
                _engineSpriteBaseScale.y,
                _engineSpriteBaseScale.z);
            _engineSpriteTransform.localPosition = new Vector3(
                _engineSpriteBaseLocalPosition.x,
                _engineSpriteBaseLocalPosition.y - addedLength * 0.5f,
                _engineSpriteBaseLocalPosition.z);
        }

        private void SetEngineVisible(bool visible)
        {
            if (_engineSpriteRenderer != null)
            {
                _engineSpriteRenderer.enabled = visible;
            }
        }

        private void SetEngineParticleActive(bool active)
        {
            VFXHelper.SetParticleEffectActiveAudio(engineParticleEffect, active);
        }

        /// <summary>
        /// Piecewise mapping: power 0–50 gives a length of 50–100 at slope 1, and power 50–100
        /// gives 100–200 at slope 2. For example, 30 gives 80, 75 gives 150, and 100 gives 200.
        /// </summary>
        private float PowerToYPercent(float powerPercent)
        {
            if (powerPercent <= 50f)
            {
                return 50f + powerPercent;
            }

            return 100f + (powerPercent - 50f) * 2f;
        }

        private void StopEngineRoutineIfRunning()
        {
            if (_engineRoutine != null)
            {
                StopCoroutine(_engineRoutine);
                _engineRoutine = null;
            }
        }
    }
}
