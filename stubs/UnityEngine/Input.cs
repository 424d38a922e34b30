// Stand-in for Unity's Input System package, written from the game's calls: one mouse and one
// keyboard whose state the host sets (InputState) and the engine turns into per-frame presses.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl<TValue>
    {
        public abstract TValue ReadValue();
    }

    /// <summary>What the host presses; applied at the start of the next frame.</summary>
    public static class InputState
    {
        private static readonly Dictionary<ButtonControl, bool> _queued = new Dictionary<ButtonControl, bool>();
        private static Vector2? _queuedScroll;

        public static void SetMousePosition(Vector2 position) => Mouse.current._position.value = position;
        public static void SetButton(ButtonControl button, bool down) => _queued[button] = down;
        /// <summary>
        /// Each call before the next frame replaces the queued delta instead of adding to it,
        /// whereas Unity's scroll sums all scroll events within a frame.
        /// </summary>
        public static void Scroll(Vector2 delta) => _queuedScroll = delta;

        internal static void BeginFrame()
        {
            foreach (ButtonControl b in Keyboard.current.AllKeys) b.Advance(_queued.TryGetValue(b, out bool d) ? d : b.isPressed);
            foreach (ButtonControl b in Mouse.current.Buttons) b.Advance(_queued.TryGetValue(b, out bool d) ? d : b.isPressed);
            Keyboard.current.anyKey.Advance(false);
            foreach (ButtonControl b in Keyboard.current.AllKeys)
                if (b.isPressed) { Keyboard.current.anyKey.Advance(true, b.wasPressedThisFrame); break; }
            _queued.Clear();
            Mouse.current._scroll.value = _queuedScroll ?? Vector2.zero;
            _queuedScroll = null;
        }
    }

    public class Mouse
    {
        internal readonly Vector2Control _position = new Vector2Control();
        internal readonly Vector2Control _scroll = new Vector2Control();

        /// <summary>
        /// This is always the same instance here, as is Keyboard.current, whereas in Unity both are
        /// null while no such device is connected.
        /// </summary>
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public Vector2Control position => _position;
        public Vector2Control scroll => _scroll;

        internal IEnumerable<ButtonControl> Buttons { get { yield return leftButton; yield return middleButton; } }
    }

    public class Keyboard
    {
        private readonly Dictionary<string, KeyControl> _keys = new Dictionary<string, KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        public AnyKeyControl anyKey { get; } = new AnyKeyControl();
        public KeyControl escapeKey => Key("escape");

        /// <summary>A key by its lower-case name ("escape", "space", "a").</summary>
        public KeyControl Key(string keyName)
        {
            keyName = keyName.ToLowerInvariant();
            if (!_keys.TryGetValue(keyName, out KeyControl k)) _keys[keyName] = k = new KeyControl();
            return k;
        }

        internal IEnumerable<KeyControl> AllKeys => new List<KeyControl>(_keys.Values);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        private bool _down;
        private bool _pressedThisFrame;
        private bool _releasedThisFrame;

        public bool isPressed => _down;
        public bool wasPressedThisFrame => _pressedThisFrame;
        public bool wasReleasedThisFrame => _releasedThisFrame;
        public override float ReadValue() => _down ? 1f : 0f;

        internal void Advance(bool down) => Advance(down, down && !_down);

        internal void Advance(bool down, bool pressedNow)
        {
            _releasedThisFrame = _down && !down;
            _pressedThisFrame = pressedNow;
            _down = down;
        }
    }

    public class KeyControl : ButtonControl { }

    public class AnyKeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;
        public override Vector2 ReadValue() => value;
    }
}
