/*
 * Draws the Pale's on-screen text on an overlay canvas that is only built when first needed: a
 * lock-out warning, one line of power-up countdowns and a short fading message. Tick runs each
 * frame. It hooks the ejection event on its first call, turns each text on only while it has
 * something to show, and fades the message. Refuse, Powerup and the ejection handler all go
 * through Show, which builds the canvas on demand and restarts the message timer. All timing uses
 * unscaled time, so a changed time scale does not stretch the message or the refusal gap.
 */
using TMPro;
using UnityEngine;

namespace PortalGun
{
    // On-screen text for the Pale: the lock-out warning, power-up timers and short messages.
    internal static class DimensionHud
    {
        private const int SortingOrder = 5200;
        /// <summary>
        /// A message stays up for 2.2 seconds: fully opaque for the first 1.8, then fading over the
        /// last 0.4 in Tick.
        /// </summary>
        private const float MessageLife = 2.2f;
        private const float RefuseEvery = 1.5f;
        private static GameObject _root;
        private static TextMeshProUGUI _status;
        private static TextMeshProUGUI _message;
        private static TextMeshProUGUI _powerups;

        // One line for every power-up running for the local player: bought effects have a life
        // time and nothing else shows it.
        public static void Tick()
        {
            // Subscribes on the first Tick only, so the handler is never added twice.
            if (!_hooked) { _hooked = true; Dimensions.Ejected += OnEjected; }
            DrainHud.Tick();

            // The local lock, so the warning shows the moment this client is locked out.
            bool showStatus = Dimensions.LocalLocked;
            float anchorLeft = Powerups.LocalLeft(PowerupKind.Anchor);
            float siphonLeft = Powerups.LocalLeft(PowerupKind.Siphon);
            bool anyPowerup = anchorLeft > 0f || siphonLeft > 0f;
            // The canvas is built only once there is something to show, and if Build has failed
            // the HUD simply stays off.
            if (_root == null) { if (!showStatus && !anyPowerup) return; if (!Build()) return; }
            // The enabled flags are written only when they change.
            if (_status.enabled != showStatus) _status.enabled = showStatus;
            if (_powerups.enabled != anyPowerup) _powerups.enabled = anyPowerup;
            if (anyPowerup)
            {
                // Seconds are rounded up, so 3.2 seconds left reads ANCHOR 4; with both effects
                // running, the two parts are joined by four spaces.
                string line = anchorLeft > 0f
                    ? $"<color=#{ColorUtility.ToHtmlStringRGB(Powerups.AnchorGlow)}>ANCHOR {Mathf.Ceil(anchorLeft):0}</color>"
                    : "";
                if (siphonLeft > 0f)
                    line = line + (line.Length > 0 ? "    " : "") +
                           $"<color=#{ColorUtility.ToHtmlStringRGB(Powerups.SiphonGlow)}>SIPHON {Mathf.Ceil(siphonLeft):0}</color>";
                // The text is reassigned only when the line differs, not on every frame.
                if (_powerups.text != line) _powerups.text = line;
            }
            if (!_message.enabled) return;
            float left = _messageUntil - Time.unscaledTime;
            if (left <= 0f) { _message.enabled = false; return; }
            // The alpha drops over the last 0.4 seconds and replaces the colour's own alpha: with
            // 0.2 seconds left it is 0.5, and with anything above 0.4 left it stays at 1.
            var c = _message.color; c.a = Mathf.Clamp01(left / 0.4f); _message.color = c;
        }

        public static void Refuse()
        {
            // Any refusal within 1.5 seconds of the last one shown is dropped, both the message
            // and its log line.
            if (Time.unscaledTime < _nextRefusal) return;
            _nextRefusal = Time.unscaledTime + RefuseEvery;
            Show("THE PALE WILL NOT TAKE YOU BACK");
            Plugin.Log.LogInfo("Dimension HUD: refused, the local player is locked out of the Pale");
        }

        // A fired effect, said at once, in the effect's own light.
        public static void Powerup(PowerupKind kind)
        {
            // Any kind other than Anchor gets the Siphon text and glow.
            Show(kind == PowerupKind.Anchor ? "ANCHOR: THE DRAIN HOLDS OFF" : "SIPHON: YOUR DAMAGE HEALS YOU",
                 kind == PowerupKind.Anchor ? Powerups.AnchorGlow : Powerups.SiphonGlow);
            Plugin.Log.LogInfo($"Dimension HUD: {kind} started for the local player");
        }

        private static void OnEjected(int playerId)
        {
            if (playerId != ModePlayers.LocalId()) return;
            Show("THROWN OUT OF THE PALE");
        }

        private static void Show(string text)
        {
            Show(text, DimensionLook.SpiritGlow);
        }

        private static void Show(string text, Color colour)
        {
            // If the canvas cannot be built, the message is dropped.
            if (!Build()) return;
            _message.text = text;
            _message.color = colour;
            _message.enabled = true;
            _messageUntil = Time.unscaledTime + MessageLife;
        }

        private static bool _failed;
        private static bool _hooked;
        private static float _messageUntil, _nextRefusal;

        private static bool Build()
        {
            if (_root != null) return true;
            // After one failed build, no further attempt is made while this static state lasts, so
            // a failing setup does not throw and log on every frame.
            if (_failed) return false;
            try
            {
                // HideAndDontSave and DontDestroyOnLoad keep the canvas alive across scene loads
                // and out of saved scenes.
                _root = new GameObject("DimensionHud") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(_root);
                var canvas = _root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = SortingOrder;
                var scaler = _root.AddComponent<UnityEngine.UI.CanvasScaler>();
                // Scaling follows screen height against 1080, so on a screen 720 pixels high every
                // offset and font size shrinks to two thirds.
                scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 1f;

                _status = NewText("LockedOut", new Vector2(0f, 380f), 30f);
                _status.text = "LOCKED OUT OF THE PALE";
                _status.color = new Color(0.85f, 0.85f, 0.9f, 0.9f);
                _message = NewText("Message", new Vector2(0f, 150f), 46f);
                _powerups = NewText("Powerups", new Vector2(0f, 335f), 32f);
                _powerups.richText = true;
                return true;
            }
            catch (System.Exception e)
            {
                _failed = true;
                // A half-built canvas is destroyed, so _root only ever holds a complete one.
                if (_root != null) Object.Destroy(_root);
                _root = null;
                Plugin.Log.LogError($"Dimension HUD: could not be built: {e}");
                return false;
            }
        }

        // Uses the game's own font, borrowed from the pause menu's health text when it is there.
        private static TextMeshProUGUI NewText(string name, Vector2 offset, float size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_root.transform, false);
            var rect = (RectTransform)go.transform;
            // A centred anchor and pivot make the offset a distance from the screen centre in
            // reference pixels; the box is 1200 wide and 1.4 times the font size high.
            rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = offset;
            rect.sizeDelta = new Vector2(1200f, size * 1.4f);
            var text = go.AddComponent<TextMeshProUGUI>();
            // Without the pause menu's font, TextMeshPro's default font stays in place.
            PauseManager pm = PauseManager.Instance;
            if (pm != null && pm.minimalistHealthText != null && pm.minimalistHealthText.font != null)
                text.font = pm.minimalistHealthText.font;
            text.fontSize = size;
            text.alignment = TextAlignmentOptions.Center;
            text.enableWordWrapping = false;
            // The text is not a raycast target, so it never catches clicks meant for the game.
            text.raycastTarget = false;
            text.outlineWidth = 0.2f;
            text.outlineColor = Color.black;
            // Each text starts hidden; Tick and Show turn it on.
            text.enabled = false;
            return text;
        }
    }
}
