// Stand-in for the Unity engine, written from the game's calls: cameras, canvases, renderers,
// materials, particles, sound and 2D colliders. Nothing is drawn or played: each keeps the state
// the game sets and reports it; a sound start prints a line. Physics2D answers point raycasts.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        [SerializeField] private float _orthographicSize = 5f;
        [SerializeField] private float _aspect = 16f / 9f;
        [SerializeField] private int _cullingMask = -1;
        /// <summary>The screen in pixels (the host's window).</summary>
        public int pixelWidth = 1920;
        public int pixelHeight = 1080;

        public float orthographicSize { get => _orthographicSize; set => _orthographicSize = value; }
        public float aspect { get => _aspect; set => _aspect = value; }
        public int cullingMask { get => _cullingMask; set => _cullingMask = value; }

        /// <summary>Orthographic projection: the screen centre is the camera's position, turned with it.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float halfH = _orthographicSize, halfW = _orthographicSize * _aspect;
            var local = new Vector3((position.x / pixelWidth * 2f - 1f) * halfW, (position.y / pixelHeight * 2f - 1f) * halfH, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            float halfH = _orthographicSize, halfW = _orthographicSize * _aspect;
            Vector3 local = transform.rotation.Inverse() * (position - transform.position);
            return new Vector3((local.x / halfW + 1f) * 0.5f * pixelWidth, (local.y / halfH + 1f) * 0.5f * pixelHeight, local.z);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public bool overrideSorting;
        public int sortingOrder;

        /// <summary>
        /// Does nothing here, unlike Unity, where it brings every canvas's layout and geometry up
        /// to date.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool _enabled = true;
        [SerializeField] private Material _sharedMaterial;
        private MaterialPropertyBlock _block;

        public bool enabled { get => _enabled; set => _enabled = value; }
        public Material sharedMaterial { get => _sharedMaterial; set => _sharedMaterial = value; }
        /// <summary>
        /// A box of the lossy scale around the position, taken from no mesh, unlike Unity, whose
        /// bounds come from what the renderer draws.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, transform.lossyScale);

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (_block != null) properties.CopyFrom(_block);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block ??= new MaterialPropertyBlock();
            _block.Clear();
            if (properties != null) _block.CopyFrom(properties);
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Color color = Color.white;
        public Sprite sprite;

        /// <summary>
        /// Rotation is not taken into account here, whereas Unity's renderer bounds are the
        /// world-space box around the rotated sprite.
        /// </summary>
        public override Bounds bounds => sprite != null
            ? new Bounds(transform.position + Vector3.Scale(transform.lossyScale, sprite.bounds.center), Vector3.Scale(transform.lossyScale, sprite.bounds.size))
            : new Bounds(transform.position, Vector3.zero);
    }

    /// <summary>A blank sprite: only its size in world units.</summary>
    public class Sprite : Object
    {
        public Bounds bounds = new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f));
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
            return id;
        }
    }

    /// <summary>Named colour and float properties, as a shader declares them.</summary>
    public class Material : Object
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();

        public Material(string shaderName) { name = shaderName; }

        /// <summary>
        /// True only for a property already set through this material, unlike Unity, where every
        /// property the shader declares counts.
        /// </summary>
        public bool HasProperty(int nameID) => _colors.ContainsKey(nameID) || _floats.ContainsKey(nameID);
        public Color GetColor(string propertyName) => _colors.TryGetValue(Shader.PropertyToID(propertyName), out Color c) ? c : default;
        public float GetFloat(string propertyName) => _floats.TryGetValue(Shader.PropertyToID(propertyName), out float f) ? f : 0f;
        public void SetColor(string propertyName, Color value) => _colors[Shader.PropertyToID(propertyName)] = value;
        public void SetFloat(string propertyName, float value) => _floats[Shader.PropertyToID(propertyName)] = value;
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;

        public void Clear() { _colors.Clear(); _floats.Clear(); }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (var kv in other._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in other._floats) _floats[kv.Key] = kv.Value;
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public struct ParticleSystemMinMaxCurve
    {
        public float constantMax;

        public ParticleSystemMinMaxCurve(float constant) { constantMax = constant; }
        public static implicit operator ParticleSystemMinMaxCurve(float constant) => new ParticleSystemMinMaxCurve(constant);
    }

    public class ParticleSystem : Component
    {
        [SerializeField] private float _duration = 1f;
        [SerializeField] private float _startLifetime = 1f;
        [SerializeField] private float _rateOverTimeMultiplier = 1f;
        private bool _playing;

        public bool isPlaying => _playing;
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public void Play() => Play(true);
        /// <summary>
        /// withChildren and stopBehavior are not read and child systems are not touched, unlike
        /// Unity, which by default plays and stops them too.
        /// </summary>
        public void Play(bool withChildren) => _playing = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => _playing = false;

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public float duration { get => _ps._duration; set => _ps._duration = value; }
            public ParticleSystemMinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value.constantMax; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public float rateOverTimeMultiplier { get => _ps._rateOverTimeMultiplier; set => _ps._rateOverTimeMultiplier = value; }
        }
    }

    /// <summary>A 2D collider whose shape is a box of `size` around its object.</summary>
    public class Collider2D : Behaviour
    {
        public Vector2 size = Vector2.one;

        public Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(size.x * s.x, size.y * s.y, 0f));
            }
        }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public static class Physics2D
    {
        /// <summary>With a zero direction, the collider on the mask under the point whose centre is nearest.</summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            // direction and distance are never read, so every call is the point test described
            // above, whereas Unity casts along the direction.
            Collider2D best = null;
            float bestDistance = float.MaxValue;
            foreach (Collider2D c in Engine.FindAll<Collider2D>(false, false))
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Bounds b = c.bounds;
                if (!b.Contains2D(origin)) continue;
                float d = ((Vector2)b.center - origin).sqrMagnitude;
                if (d < bestDistance) { bestDistance = d; best = c; }
            }
            return new RaycastHit2D { collider = best };
        }
    }

    /// <summary>A blank clip: only its length.</summary>
    public class AudioClip : Object
    {
        public float length = 1f;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float volume = 1f;
        public float pitch = 1f;
        public AudioMixerGroup outputAudioMixerGroup;
        private bool _playing;

        public bool isPlaying => _playing;

        public void Play()
        {
            _playing = true;
            Console.Out.WriteLine("Sound: " + (clip != null ? clip.name : "(none)") + " on " + gameObject.name + (loop ? " (loop)" : ""));
        }

        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f) => Console.Out.WriteLine("Sound: " + (oneShot != null ? oneShot.name : "(none)") + " on " + gameObject.name);
        public void Stop() => _playing = false;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
