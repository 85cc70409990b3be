// Stand-in for the Input System's actions: assets, maps and actions holding their bindings and enabled state.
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

        /// <summary>
        /// The action argument is ignored in this stub, while the Input System's InputBinding keeps
        /// it as the name of the binding's action.
        /// </summary>
        public InputBinding(string path, string action = null) : this() => this.path = path;

        public string effectivePath => !string.IsNullOrEmpty(overridePath) ? overridePath : path;
    }

    public class InputActionAsset
    {
        private readonly List<InputActionMap> _maps = new List<InputActionMap>();

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name);
            _maps.Add(map);
            return map;
        }

        /// <summary>
        /// throwIfNotFound is ignored and only names are compared here, while the Input System also
        /// matches map ids and throws when asked to and nothing is found.
        /// </summary>
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false) =>
            _maps.Find(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
    }

    public class InputActionMap
    {
        private readonly List<InputAction> _actions = new List<InputAction>();

        public InputActionMap(string name = null) => this.name = name;

        public string name { get; }
        public IReadOnlyList<InputAction> actions => _actions;

        public InputAction AddAction(string name, InputActionType type = default, string binding = null)
        {
            var action = new InputAction(name, type, binding);
            _actions.Add(action);
            return action;
        }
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
        public bool enabled { get; private set; }
        public IReadOnlyList<InputBinding> bindings => _bindings;

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        // The bound controls of the current devices: a button reads 1 when held, a composite's parts add up as
        // directions, a Vector2 control gives its value; a float is the larger of the button and the vector's length.
        public TValue ReadValue<TValue>() where TValue : struct
        {
            Vector2 v = Vector2.zero;
            float f = 0f;
            if (enabled)
                foreach (InputBinding b in _bindings)
                {
                    InputControl c = b.isComposite ? null : Resolve(b.effectivePath);
                    if (c is ButtonControl button && button.isPressed)
                    {
                        f = 1f;
                        // Directions are summed without normalizing, so up and right together read
                        // (1, 1), while the Input System's 2D vector composite normalizes digital
                        // input by default.
                        if (b.isPartOfComposite) v += Direction(b.name);
                    }
                    else if (c is Vector2Control v2) v += v2.ReadValue();
                }
            object result = typeof(TValue) == typeof(Vector2) ? v
                : typeof(TValue) == typeof(bool) ? (object)(f > 0f || v != Vector2.zero)
                : Mathf.Max(f, v.magnitude);
            return (TValue)result;
        }

        private static InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            foreach (InputDevice device in InputSystem.devices)
                if (InputControlPath.TryFindControl(device, path) is InputControl c) return c;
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
                default: return Vector2.zero;
            }
        }

        public void AddBinding(string path) => _bindings.Add(new InputBinding(path));

        // A composite's header binding followed by its named parts, as .With("Up", "<Keyboard>/w") adds them.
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
    }

    // The Input System's ready-made actions class; the plug-in only names it in a using static.
    public partial class DefaultInputActions { }
}
