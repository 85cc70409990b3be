// Stand-in for the Input System's actions: assets, maps and actions whose bindings read the Keyboard and Mouse controls.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public struct InputBinding
    {
        public string name;
        public string path;
        public string overridePath;
        public bool isComposite;
        public bool isPartOfComposite;

        public InputBinding(string path, string action = null) : this() => this.path = path;

        public string effectivePath => !string.IsNullOrEmpty(overridePath) ? overridePath : path;
    }

    public class InputActionAsset
    {
        private readonly List<InputActionMap> _maps = new List<InputActionMap>();

        public IReadOnlyList<InputActionMap> actionMaps => _maps;

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name) { asset = this };
            _maps.Add(map);
            return map;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false) =>
            _maps.Find(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));

        public void Enable() => _maps.ForEach(m => m.Enable());
        public void Disable() => _maps.ForEach(m => m.Disable());
    }

    public class InputActionMap
    {
        private readonly List<InputAction> _actions = new List<InputAction>();

        public InputActionMap(string name = null) => this.name = name;

        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        public IReadOnlyList<InputAction> actions => _actions;
        public bool enabled => _actions.Exists(a => a.enabled);

        public InputAction AddAction(string name, InputActionType type = default, string binding = null)
        {
            var action = new InputAction(name, type, binding) { actionMap = this };
            _actions.Add(action);
            return action;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
            _actions.Find(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));

        public void Enable() => _actions.ForEach(a => a.Enable());
        public void Disable() => _actions.ForEach(a => a.Disable());
    }

    public class InputAction
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();

        public InputAction(string name = null, InputActionType type = default, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (!string.IsNullOrEmpty(binding)) AddBinding(binding);
        }

        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }
        public IReadOnlyList<InputBinding> bindings => _bindings;

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        public void AddBinding(string path) => _bindings.Add(new InputBinding(path));

        public CompositeSyntax AddCompositeBinding(string composite)
        {
            _bindings.Add(new InputBinding(composite) { name = composite, isComposite = true });
            return new CompositeSyntax(this);
        }

        public struct CompositeSyntax
        {
            private readonly InputAction _action;

            public CompositeSyntax(InputAction action) => _action = action;

            public CompositeSyntax With(string name, string binding)
            {
                _action._bindings.Add(new InputBinding(binding) { name = name, isPartOfComposite = true });
                return this;
            }
        }

        // The bound controls of the current devices; a 2D composite's parts add up as directions.
        public TValue ReadValue<TValue>() where TValue : struct
        {
            Vector2 v = Vector2.zero;
            float f = 0f;
            if (enabled)
            {
                foreach (InputBinding b in _bindings)
                {
                    InputControl c = b.isComposite ? null : Resolve(b.effectivePath);
                    if (c is ButtonControl button && button.isPressed)
                    {
                        f = 1f;
                        if (b.isPartOfComposite) v += Direction(b.name);
                    }
                    else if (c is Vector2Control v2) v += v2.ReadValue();
                }
            }
            object result = typeof(TValue) == typeof(Vector2) ? v
                : typeof(TValue) == typeof(bool) ? (object)(f > 0f || v != Vector2.zero)
                : Mathf.Max(f, v.magnitude);
            return (TValue)result;
        }

        public bool IsPressed() => enabled && Buttons().Exists(b => b.isPressed);
        public bool WasPressedThisFrame() => enabled && Buttons().Exists(b => b.wasPressedThisFrame);
        public bool WasReleasedThisFrame() => enabled && Buttons().Exists(b => b.wasReleasedThisFrame);
        public bool triggered => WasPressedThisFrame();

        private List<ButtonControl> Buttons()
        {
            var list = new List<ButtonControl>();
            foreach (InputBinding b in _bindings)
                if (!b.isComposite && Resolve(b.effectivePath) is ButtonControl button) list.Add(button);
            return list;
        }

        private static InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            foreach (InputDevice device in InputSystem.devices)
            {
                InputControl c = InputControlPath.TryFindControl(device, path);
                if (c != null) return c;
            }
            return null;
        }

        private static Vector2 Direction(string part)
        {
            switch (part?.ToLowerInvariant())
            {
                case "up": return Vector2.up;
                case "down": return Vector2.down;
                case "left": return Vector2.left;
                case "right": return Vector2.right;
                case "positive": return Vector2.right;
                case "negative": return Vector2.left;
                default: return Vector2.zero;
            }
        }
    }

    // The Input System's ready-made action asset: one "Player" map and one "UI" map.
    public partial class DefaultInputActions
    {
        public DefaultInputActions()
        {
            asset = new InputActionAsset();
            asset.AddActionMap("Player");
            asset.AddActionMap("UI");
        }

        public InputActionAsset asset { get; }
    }
}
