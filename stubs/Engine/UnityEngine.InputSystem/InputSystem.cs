// Stand-in for the Input System's devices: Keyboard and Mouse whose state is queued as events and applied once a frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        private static readonly List<InputDevice> _devices = new List<InputDevice>();
        private static readonly List<(InputDevice device, object state)> _queue = new List<(InputDevice, object)>();

        // The frame loop runs Update once a frame before the scripts' Update.
        static InputSystem() => EngineLoop.EarlyUpdate += Update;

        public static IReadOnlyList<InputDevice> devices => _devices;

        internal static void Register(InputDevice device) => _devices.Add(device);

        // The state is applied in the next Update, as the real Input System does; the time is not used.
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1)
            where TState : struct, IInputStateTypeInfo => _queue.Add((device, state));

        // Once a frame before Update: the last frame's state becomes the previous
        // one, queued events are applied in order, and "this frame" presses and releases follow from the two.
        public static void Update()
        {
            foreach (InputDevice device in _devices) device.BeginFrame();
            var events = _queue.ToArray();
            _queue.Clear();
            foreach (var e in events) e.device.Apply(e.state);
            foreach (InputDevice device in _devices) device.EndFrame();
        }
    }

    public class InputControl
    {
        public string name { get; }
        public string displayName { get; }
        public InputDevice device { get; }

        public InputControl(string name, string displayName, InputDevice device)
        {
            this.name = name;
            this.displayName = displayName;
            this.device = device ?? this as InputDevice;
        }
    }

    public abstract class InputDevice : InputControl
    {
        private readonly List<InputControl> _controls = new List<InputControl>();
        private readonly List<ButtonControl> _buttons = new List<ButtonControl>();

        protected InputDevice(string name) : base(name, name, null) => InputSystem.Register(this);

        protected T Add<T>(T control) where T : InputControl
        {
            _controls.Add(control);
            if (control is ButtonControl b) _buttons.Add(b);
            return control;
        }

        /// <summary>
        /// Matches only a control directly on the device by its name, ignoring case; the Input
        /// System's TryGetChildControl also follows multi-part paths such as "leftStick/x" and
        /// wildcards.
        /// </summary>
        public InputControl TryGetChildControl(string path)
        {
            foreach (InputControl c in _controls)
                if (string.Equals(c.name, path, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        internal virtual void BeginFrame()
        {
            foreach (ButtonControl b in _buttons) b.Step();
        }

        internal abstract void Apply(object state);
        internal virtual void EndFrame() { }
    }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Here the keyboard is created on first use and is never null; in the Input System,
        /// Keyboard.current stays null until a keyboard has been added and made current.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        private readonly KeyControl[] _keys;
        private readonly List<KeyControl> _all = new List<KeyControl>();

        public Keyboard() : base("Keyboard")
        {
            Key[] keys = (Key[])Enum.GetValues(typeof(Key));
            _keys = new KeyControl[keys.Length];
            foreach (Key key in keys)
            {
                if (key == Key.None) continue;
                _keys[(int)key] = Add(new KeyControl(key, this));
                _all.Add(_keys[(int)key]);
            }
            anyKey = Add(new ButtonControl("anyKey", "Any Key", this));
            shiftKey = Add(new ButtonControl("shift", "Shift", this));
            ctrlKey = Add(new ButtonControl("ctrl", "Control", this));
            altKey = Add(new ButtonControl("alt", "Alt", this));
        }

        /// <summary>
        /// Key.None gives null here because its slot is never filled, unlike the Input System,
        /// which throws ArgumentOutOfRangeException for it.
        /// </summary>
        public KeyControl this[Key key] => _keys[(int)key];
        public IReadOnlyList<KeyControl> allKeys => _all;
        public ButtonControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];

        internal override void Apply(object state)
        {
            if (!(state is KeyboardState k)) return;
            foreach (KeyControl key in _all) key.Set(k.Get(key.keyCode));
        }

        internal override void EndFrame()
        {
            bool any = false;
            foreach (KeyControl key in _all) any |= key.isPressed;
            anyKey.Set(any);
            shiftKey.Set(this[Key.LeftShift].isPressed || this[Key.RightShift].isPressed);
            ctrlKey.Set(this[Key.LeftCtrl].isPressed || this[Key.RightCtrl].isPressed);
            altKey.Set(this[Key.LeftAlt].isPressed || this[Key.RightAlt].isPressed);
        }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();

        public Mouse() : base("Mouse")
        {
            position = Add(new Vector2Control("position", "Position", this));
            delta = Add(new Vector2Control("delta", "Delta", this));
            scroll = Add(new Vector2Control("scroll", "Scroll", this));
            leftButton = Add(new ButtonControl("leftButton", "Left Button", this));
            rightButton = Add(new ButtonControl("rightButton", "Right Button", this));
            middleButton = Add(new ButtonControl("middleButton", "Middle Button", this));
        }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        // Delta and scroll count what happened this frame, so they start every frame at zero.
        internal override void BeginFrame()
        {
            base.BeginFrame();
            delta.Set(Vector2.zero);
            scroll.Set(Vector2.zero);
        }

        internal override void Apply(object state)
        {
            if (!(state is MouseState m)) return;
            position.Set(m.position);
            delta.Set(delta.ReadValue() + m.delta);
            scroll.Set(scroll.ReadValue() + m.scroll);
            leftButton.Set((m.buttons & (1 << (int)MouseButton.Left)) != 0);
            rightButton.Set((m.buttons & (1 << (int)MouseButton.Right)) != 0);
            middleButton.Set((m.buttons & (1 << (int)MouseButton.Middle)) != 0);
        }
    }

    public static class InputControlPath
    {
        // Finds a control under a device from a path such as "<Keyboard>/space", "/Keyboard/space" or "space".
        public static InputControl TryFindControl(InputControl control, string path, int indexInPath = 0)
        {
            if (control == null || string.IsNullOrEmpty(path)) return null;
            InputDevice device = control.device;
            string rest = path.Substring(indexInPath);
            if (rest.StartsWith("<"))
            {
                int close = rest.IndexOf('>');
                if (close < 0 || !IsLayout(device, rest.Substring(1, close - 1))) return null;
                rest = rest.Substring(close + 1);
            }
            else if (rest.StartsWith("/"))
            {
                int slash = rest.IndexOf('/', 1);
                if (slash < 0 || !string.Equals(rest.Substring(1, slash - 1), device.name, StringComparison.OrdinalIgnoreCase)) return null;
                rest = rest.Substring(slash);
            }
            return device.TryGetChildControl(rest.TrimStart('/'));
        }

        private static bool IsLayout(InputDevice device, string layout)
        {
            for (Type t = device.GetType(); t != null && t != typeof(InputControl); t = t.BaseType)
                if (string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals(layout, "Pointer", StringComparison.OrdinalIgnoreCase) && device is Mouse;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// Here the pressed state is a plain bool that events set; the Input System's button instead
    /// reads a float value against a press point.
    /// </summary>
    public class ButtonControl : InputControl
    {
        private bool _now, _before;

        public ButtonControl(string name, string displayName, InputDevice device) : base(name, displayName, device) { }

        public bool isPressed => _now;
        public bool wasPressedThisFrame => _now && !_before;
        public bool wasReleasedThisFrame => !_now && _before;

        internal void Set(bool pressed) => _now = pressed;
        internal void Step() => _before = _now;
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }

        public KeyControl(Key key, InputDevice device) : base(ControlName(key), PrintedName(key), device) => keyCode = key;

        // Control names as in key paths: "space", "leftAlt", "a", "1" for Digit1, "f8".
        private static string ControlName(Key key)
        {
            string s = key.ToString();
            if (s.StartsWith("Digit")) return s.Substring(5);
            return s.StartsWith("OEM") ? s : char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        // What a US layout prints on the key: the letter or digit, else the spaced name ("Left Alt").
        private static string PrintedName(Key key)
        {
            string s = key.ToString();
            if (s.StartsWith("Digit")) return s.Substring(5);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0 && char.IsUpper(s[i]) && char.IsLower(s[i - 1])) sb.Append(' ');
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }

    public class Vector2Control : InputControl
    {
        private Vector2 _value;

        public Vector2Control(string name, string displayName, InputDevice device) : base(name, displayName, device) { }

        public Vector2 ReadValue() => _value;
        internal void Set(Vector2 value) => _value = value;
    }
}
