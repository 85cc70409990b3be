using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace PortalGun
{
    /// <summary>
    /// The client-side equipment keys - Door Gun and Pocket key, the Pose wheel and Freecam - bound under
    /// their own sections, gathered here so the Portal Settings window can list and rebind them.
    /// Reads and writes go straight to the owning entries.
    /// </summary>
    internal static class PlayerKeys
    {
        /// <summary>One key bound in the game, in the order the Settings window shows them.</summary>
        internal sealed class Binding
        {
            public string Group;
            public string Label;
            public ConfigEntry<Key> Entry;
            /// <summary>Door Gun: Alt and Alt Right hold, interchangeably.</summary>
            public bool EitherAlt;

            /// <summary>
            /// A missing entry reads as None, and None never counts as a clash.
            /// </summary>
            public Key Value => Entry == null ? Key.None : Entry.Value;
        }

        public static readonly List<Binding> All = new List<Binding>();

        /// <summary>Pairs of bindings that should not share a key.</summary>
        private static readonly (string A, string B)[] ExclusivePairs =
        {
            ("Door Gun: hold", "Door Gun: toggle"),
            ("Door Gun: hold", "Toggle with Pocket Portals"),
            ("Door Gun: hold", "Pocket Portal"),
            ("Toggle with Pocket Portals", "Pocket Portal"),
            ("Pose wheel (hold)", "Self view (hold)"),
            ("Pose wheel (hold)", "Freecam"),
            ("Self view (hold)", "Freecam"),
        };

        /// <summary>Keys the game reads for itself, with what it uses them for.</summary>
        private static readonly (Key Key, string Function)[] GameFixedKeys =
        {
            (Key.Escape, "pause menu"),
            (Key.Tab, "scoreboard"),
            (Key.Enter, "chat"),
        };

        public static void Init(ConfigFile config)
        {
            // Cleared so that calling Init again does not list each binding twice.
            All.Clear();
            Add(config, "Dimensions", "Dimensions", "DoorGunHoldKey", "Door Gun: hold", eitherAlt: true);
            Add(config, "Dimensions", "Dimensions", "DoorGunToggleKey", "Door Gun: toggle");
            Add(config, "Dimensions", "Dimensions", "DoorGunToggleKeyWithPocketPortals", "Toggle with Pocket Portals");
            Add(config, "Pocket Portals", "Portal modes", "PocketPortalKey", "Pocket Portal");
            Add(config, "Hide and Seek", "Portal modes", "PoseWheelKey", "Pose wheel (hold)");
            Add(config, "Hide and Seek", "Portal modes", "SelfViewKey", "Self view (hold)");
            Add(config, "Hide and Seek", "Portal modes", "FreecamKey", "Freecam");
        }

        private static void Add(ConfigFile config, string group, string section, string key, string label, bool eitherAlt = false)
        {
            ConfigEntry<Key> entry;
            // TryGetEntry only finds entries that are already bound, so this must run after the
            // modules that bind these keys.
            if (!config.TryGetEntry(new ConfigDefinition(section, key), out entry))
            {
                Plugin.Log.LogWarning($"Player keys: no config entry [{section}] {key}; it is left out of the Portal Settings window");
                return;
            }
            All.Add(new Binding { Group = group, Label = label, Entry = entry, EitherAlt = eitherAlt });
        }

        /// <summary>Rebinds and logs; the key is written to the owning config entry.</summary>
        public static void Set(Binding b, Key key)
        {
            // A binding without an entry cannot be rebound, and nothing is logged for it.
            if (b.Entry == null) return;
            Key from = b.Value;
            b.Entry.Value = key;
            Plugin.Log.LogInfo($"Player keys: {b.Label} set from {Name(b, from)} to {Name(b, key)}");
        }

        public static string Name(Binding b, Key key)
        {
            if (key == Key.None) return "None";
            // Door Gun answers to either Alt, so it is named by neither side.
            if (b != null && b.EitherAlt && IsAlt(key)) return "Alt";
            // A key answers to what is printed on it in the current layout.
            try
            {
                Keyboard keyboard = Keyboard.current;
                string printed = keyboard?[key].displayName;
                if (!string.IsNullOrEmpty(printed))
                    return printed.Length == 1 ? printed.ToUpperInvariant() : printed;
            }
            catch (ArgumentException) { }
            // Falls back to the enum name, spaced out. Example: "LeftArrow" becomes "Left Arrow".
            return Spaced(key.ToString());
        }

        private static bool IsAlt(Key key) => key == Key.LeftAlt || key == Key.RightAlt;

        /// <summary>Whether one binding answers to a key, counting Alt behind either label.</summary>
        private static bool Covers(Binding b, Key key) => b.Value != Key.None
            && (b.Value == key || (b.EitherAlt && IsAlt(b.Value) && IsAlt(key)));

        private static bool SameKey(Binding a, Binding b) =>
            a.Value != Key.None && b.Value != Key.None && (Covers(a, b.Value) || Covers(b, a.Value));

        private static string Spaced(string name)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                // Adds a space before each capital and before the first digit of a run. Example:
                // "Numpad10" becomes "Numpad 10".
                if (i > 0 && (char.IsUpper(c) || (char.IsDigit(c) && !char.IsDigit(name[i - 1]))))
                    sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Whether any two keys are being asked for one key, for the pause overlay to say so.</summary>
        public static string ClashLine()
        {
            List<string> said = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            foreach (Binding b in All)
            foreach (string clash in Clashes(b))
            {
                // The same clash is found from both of its bindings (A|B, then B|A). The reverse
                // check makes it be said only once.
                if (!seen.Add(b.Label + "|" + clash)) continue;
                if (seen.Contains(clash + "|" + b.Label)) continue;
                said.Add($"{Name(b, b.Value)}: {b.Label} is also {clash}");
            }
            // Null means there is nothing to warn about.
            if (said.Count == 0) return null;
            // A pause line does not have room for three.
            return said.Count == 1 ? said[0] : $"{said[0]} (and {said.Count - 1} more)";
        }

        /// <summary>Everything else the binding's key is also asked to mean.</summary>
        public static List<string> Clashes(Binding b)
        {
            List<string> labels = new List<string>();
            if (b.Value == Key.None) return labels;
            foreach ((string a, string c) in ExclusivePairs)
            {
                // The other member of the pair when this binding is in it, otherwise null.
                string other = b.Label == a ? c : b.Label == c ? a : null;
                // A partner that was left out of All has nothing to clash with, so it is skipped.
                Binding one = other == null ? null : All.Find(x => x.Label == other);
                if (one != null && SameKey(b, one)) labels.Add(one.Label);
            }

            foreach (string use in GameUses(b))
                labels.Add("the game's " + use);
            return labels;
        }

        /// <summary>
        /// What the game itself uses the binding's key for: its fixed keys, and the keyboard bindings of
        /// the player's own action map.
        /// </summary>
        private static IEnumerable<string> GameUses(Binding b)
        {
            List<string> uses = new List<string>();
            foreach ((Key key, string function) in GameFixedKeys)
                if (Covers(b, key)) uses.Add(function);

            Keyboard keyboard = Keyboard.current;
            InputActionMap player = null;
            // Any failure while reading the game's input asset counts as no action map, so only
            // the fixed keys are checked.
            try { player = InputManager.inputActions?.asset?.FindActionMap("Player"); }
            catch (Exception) { }
            if (keyboard == null || player == null) return uses;
            foreach (InputAction action in player.actions)
            {
                if (action.name == "Any" || action.name == "AnyGamepad") continue; // the any-input catch-alls
                foreach (InputBinding binding in action.bindings)
                {
                    string path = binding.effectivePath;
                    // A composite's header has no key of its own. Its parts are separate bindings
                    // and are still checked here.
                    if (binding.isComposite || string.IsNullOrEmpty(path)) continue;
                    if (!path.StartsWith("<Keyboard>/", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!Uses(keyboard, path, b)) continue;
                    // Example: an action named "SelfView" becomes "Self view".
                    string said = Spaced(action.name).ToLowerInvariant();
                    said = char.ToUpperInvariant(said[0]) + said.Substring(1);
                    // An action bound to several keys is listed only once.
                    if (!uses.Contains(said)) uses.Add(said);
                }
            }
            return uses;
        }

        /// <summary>
        /// Whether a control path is a key the binding answers to. A modifier control answers to either
        /// of its sides.
        /// </summary>
        private static bool Uses(Keyboard keyboard, string path, Binding b)
        {
            InputControl control = InputControlPath.TryFindControl(keyboard, path);
            if (control == null) return false;
            // The game's Ctrl, Shift and Alt controls match a binding on either the left or the
            // right key.
            if (control == keyboard.ctrlKey) return Covers(b, Key.LeftCtrl) || Covers(b, Key.RightCtrl);
            if (control == keyboard.shiftKey) return Covers(b, Key.LeftShift) || Covers(b, Key.RightShift);
            if (control == keyboard.altKey) return Covers(b, Key.LeftAlt) || Covers(b, Key.RightAlt);
            return control is UnityEngine.InputSystem.Controls.KeyControl k && Covers(b, k.keyCode);
        }
    }
}
