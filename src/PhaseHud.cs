/*
 * Shows a phase countdown label and a full-screen black blindfold on an overlay canvas. Tick is
 * called repeatedly and reads the mode state. It hides the canvas when neither element is wanted,
 * and otherwise builds it on first need through Build and switches each element on or off. The
 * label is rewritten only when the shown second or phase name changes, and a failed build is
 * remembered so Tick stops trying.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PortalGun
{
    /// <summary>
    /// The phase countdown and the Blindfold, drawn on an overlay canvas of their own that survives
    /// scene loads.
    /// </summary>
    internal static class PhaseHud
    {
        /// <summary>
        /// Overlay canvases with a higher sorting order draw on top, so this sits above overlays
        /// ordered lower.
        /// </summary>
        private const int SortingOrder = 4000;

        private static GameObject _root;
        private static Image _sheet;
        private static TextMeshProUGUI _text;
        private static bool _failed;

        /// <summary>
        /// _shownName starts null, and the phase name is non-empty whenever text is shown, so the
        /// first phase frame always writes the label.
        /// </summary>
        private static int _shownSecond = -1;
        private static string _shownName;

        public static void Tick()
        {
            ModeState state = ModeClient.State;
            bool phase = state.PhaseRunning && !string.IsNullOrEmpty(state.PhaseName);
            bool paused = PauseManager.Instance != null && PauseManager.Instance.pause;
            // No blindfold while paused.
            bool blind = ModeClient.LocalBlindfolded && !paused;

            if (!phase && !blind)
            {
                // Only deactivates a canvas that already exists, so nothing is built while neither
                // element is needed.
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }
            if (_root == null && !Build()) return;
            if (!_root.activeSelf) _root.SetActive(true);
            if (_sheet.enabled != blind) _sheet.enabled = blind;
            if (_text.enabled != phase) _text.enabled = phase;
            // A blindfold without a phase leaves the cached second and name as they are.
            if (!phase) return;

            float remaining = ModeClient.PhaseRemaining;
            // Example: 61.2 seconds left rounds up to 62 and reads "Name 1:02". More than 86400
            // gives -2, which shows the name alone.
            int seconds = remaining > 86400f ? -2 : Mathf.CeilToInt(remaining);
            // Skipping unchanged values means the text is reassigned about once per second, not
            // every frame.
            if (seconds == _shownSecond && state.PhaseName == _shownName) return;
            _shownSecond = seconds;
            _shownName = state.PhaseName;
            _text.text = seconds == -2 ? state.PhaseName : $"{state.PhaseName} {seconds / 60}:{seconds % 60:00}";
        }

        private static bool Build()
        {
            if (_failed) return false;
            try
            {
                _root = new GameObject("PortalModeHud") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(_root);

                Canvas canvas = _root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = SortingOrder;

                CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                // A match value of 1 scales by screen height only, so the label's 70 units are
                // 70/1080 of the screen height whatever the width.
                scaler.matchWidthOrHeight = 1f;

                var sheet = new GameObject("Blindfold", typeof(RectTransform));
                sheet.transform.SetParent(_root.transform, false);
                Stretch((RectTransform)sheet.transform);
                _sheet = sheet.AddComponent<Image>();
                _sheet.color = Color.black;
                // The sheet is not a raycast target, so it does not catch clicks meant for UI
                // beneath it.
                _sheet.raycastTarget = false;
                _sheet.enabled = false;

                var label = new GameObject("Phase", typeof(RectTransform));
                label.transform.SetParent(_root.transform, false);
                var rect = (RectTransform)label.transform;
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(0.5f, 1f);
                // Anchored across the top edge with a top pivot, the 70-unit strip hangs 70 units
                // below the top of the screen.
                rect.anchoredPosition = new Vector2(0f, -70f);
                rect.sizeDelta = new Vector2(0f, 70f);
                _text = label.AddComponent<TextMeshProUGUI>();
                TMP_FontAsset font = GameFont();
                if (font != null) _text.font = font;
                _text.fontSize = 46f;
                _text.alignment = TextAlignmentOptions.Center;
                _text.color = Color.white;
                _text.enableWordWrapping = false;
                _text.raycastTarget = false;
                _text.outlineWidth = 0.2f;
                _text.outlineColor = Color.black;
                _text.enabled = false;

                Plugin.Log.LogInfo($"Portal modes: HUD built (font: {(font != null ? font.name : "TextMeshPro default")})");
                return true;
            }
            catch (System.Exception e)
            {
                // Destroying the partial root and nulling it lets Tick call Build again, which now
                // returns false at once.
                _failed = true;
                if (_root != null) Object.Destroy(_root);
                _root = null;
                Plugin.Log.LogError($"Portal modes: the phase HUD and Blindfold could not be built: {e}");
                return false;
            }
        }

        internal static TMP_FontAsset GameFont()
        {
            PauseManager pause = PauseManager.Instance;
            if (pause != null && pause.minimalistHealthText != null && pause.minimalistHealthText.font != null)
                return pause.minimalistHealthText.font;
            // This is the fallback when the pause menu's health text has no font. If it is null
            // too, Build keeps the component's own font.
            return TMP_Settings.defaultFontAsset;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
