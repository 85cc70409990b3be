/*
 * Shows a one-time text panel near the bottom of the screen the first time each kind of Portal Gun
 * is held. Held maps the weapon to a kind by its runtime type, records the kind in Shown, and
 * passes that kind's rich-text line to Show. Show builds the overlay on its first use, sets the
 * text and starts a fixed-length timer. Tick must be called every frame: it fades the panel in and
 * out and hides it when the timer runs out. If building throws once, _failed stops every later
 * attempt, and hints are skipped from then on.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PortalGun
{
    /// <summary>
    /// The first time a player takes each kind of Portal Gun in hand, a line of text says what it does.
    /// </summary>
    internal static class GunHints
    {
        /// <summary>
        /// Overlay canvases draw in ascending sorting order, so this canvas appears above overlays
        /// with a lower value.
        /// </summary>
        private const int SortingOrder = 4090;
        /// <summary>
        /// Total time on screen, measured in unscaled time so time scale does not stretch it.
        /// </summary>
        private const float Seconds = 7f;
        /// <summary>
        /// Length of the fade-out at the end; the fade-in length is fixed at 0.2 s in Tick.
        /// </summary>
        private const float Fade = 0.6f;

        /// <summary>
        /// Kinds already hinted; nothing here removes from it, so each kind is hinted once for the
        /// life of the process.
        /// </summary>
        private static readonly HashSet<PortalGunKind> Shown = new HashSet<PortalGunKind>();
        private static GameObject _root;
        private static Image _panel;
        private static TextMeshProUGUI _text;
        private static bool _failed;
        private static float _shownAt;
        private static float _until;

        /// <summary>A Portal Gun has gone into someone's hands.</summary>
        public static void Held(PortalGunWeapon gun)
        {
            var kind = KindOf(gun);
            // The kind is marked shown before Show runs, so it stays marked even when the panel
            // could not be built.
            if (Shown.Contains(kind)) return;
            Shown.Add(kind);
            Show(Words(kind));
        }

        /// <summary>
        /// Any weapon that is not one of the three checked subclasses counts as a Rail.
        /// </summary>
        private static PortalGunKind KindOf(PortalGunWeapon gun)
        {
            if (gun is DoorGunWeapon) return PortalGunKind.Door;
            if (gun is PortalMineWeapon) return PortalGunKind.Mine;
            if (gun is PortalLauncherWeapon) return PortalGunKind.Launcher;
            return PortalGunKind.Rail;
        }

        /// <summary>
        /// The strings use TextMeshPro rich-text tags; the Door line reads
        /// DimensionMode.ControlName each time it is built.
        /// </summary>
        private static string Words(PortalGunKind kind)
        {
            switch (kind)
            {
                case PortalGunKind.Door:
                    return "<b>Door Gun</b>\n" +
                        "Left click opens your Door to the other dimension. Right click closes it.\n" +
                        "<size=80%>Take it out: " + DimensionMode.ControlName + "</size>";
                case PortalGunKind.Mine:
                    return "<b>Portal Mine</b>\n" +
                        "Left click puts a mine on a surface. The first is <color=#5fe3ff>Portal A</color>, the next <color=#ffb347>Portal B</color>.\n" +
                        "<size=80%>Once both are down they blow open two Portals and pull in everyone within 4 m. Stand back!</size>";
                case PortalGunKind.Launcher:
                    return "<b>Portal Launcher</b>\n" +
                        "Left click fires <color=#5fe3ff>Portal A</color>. Right click fires <color=#ffb347>Portal B</color>.\n" +
                        "<size=80%>Walk into one Portal to come out of the other. Shots and grenades go through too.</size>";
                default:
                    return "<b>Portal Rail</b>\n" +
                        "Left click opens <color=#5fe3ff>Portal A</color> where you aim. Right click opens <color=#ffb347>Portal B</color>.\n" +
                        "<size=80%>Walk into one Portal to come out of the other. Shots and grenades go through too.</size>";
            }
        }

        /// <summary>Hides the line when its time is up, and blanks it while a pause menu is open.</summary>
        public static void Tick()
        {
            // Returns at once while the panel is unbuilt or hidden.
            if (_root == null || !_root.activeSelf) return;
            var now = Time.unscaledTime;
            if (now >= _until)
            {
                _root.SetActive(false);
                return;
            }
            // Example: 0.1 s after Show, fade-in gives 0.1/0.2 = 0.5; with 0.3 s left, fade-out
            // gives 0.3/0.6 = 0.5. The smaller value wins and is clamped to 0–1. While paused,
            // fade is 0 but the timer keeps running, so a long pause can use up the hint.
            var fade = PauseManager.Instance != null && PauseManager.Instance.pause
                ? 0f
                : Mathf.Clamp01(Mathf.Min((now - _shownAt) / 0.2f, (_until - now) / Fade));
            _panel.color = new Color(0.04f, 0.09f, 0.04f, 0.72f * fade);
            _text.alpha = fade;
        }

        private static void Show(string text)
        {
            // The first call builds the UI; when building fails, the hint is dropped.
            if (_root == null && !Build()) return;
            _text.text = text;
            _shownAt = Time.unscaledTime;
            // A new hint replaces the text of one already showing and restarts its full timer.
            _until = _shownAt + Seconds;
            _root.SetActive(true);
            Canvas.ForceUpdateCanvases();
            // The log copy strips rich-text tags and turns line breaks into " | ".
            Plugin.Log.LogInfo("Gun hint: " + System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", "").Replace("\n", " | "));
        }

        /// <summary>Built once, when the first Portal Gun is picked up.</summary>
        private static bool Build()
        {
            if (_failed) return false;
            try
            {
                // With these flags and DontDestroyOnLoad, the object survives scene loads and is
                // not saved with a scene.
                _root = new GameObject("PortalGunHints") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(_root);
                var canvas = _root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = SortingOrder;
                var scaler = _root.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                // With match set to 1, the UI scales by screen height against 1080.
                scaler.matchWidthOrHeight = 1f;

                var box = new GameObject("Hint", typeof(RectTransform));
                box.transform.SetParent(_root.transform, false);
                var panelRect = (RectTransform)box.transform;
                // Anchored at the horizontal centre, 20% of the way up from the bottom.
                panelRect.anchorMin = panelRect.anchorMax = new Vector2(0.5f, 0.2f);
                panelRect.pivot = new Vector2(0.5f, 0.5f);
                _panel = box.AddComponent<Image>();
                _panel.raycastTarget = false;
                // The fitter and layout group size the box to the text plus padding.
                var fitter = box.AddComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                var layout = box.AddComponent<VerticalLayoutGroup>();
                layout.padding = new RectOffset(36, 36, 16, 18);
                layout.childAlignment = TextAnchor.MiddleCenter;

                var textObject = new GameObject("Text", typeof(RectTransform));
                textObject.transform.SetParent(box.transform, false);
                _text = textObject.AddComponent<TextMeshProUGUI>();
                // When no game font is found, the text keeps TextMeshPro's default font.
                var font = PhaseHud.GameFont();
                if (font != null) _text.font = font;
                _text.fontSize = 28;
                _text.alignment = TextAlignmentOptions.Center;
                _text.color = Color.white;
                // With wrapping off, each line's length sets the box width.
                _text.enableWordWrapping = false;
                _text.raycastTarget = false;
                _text.outlineWidth = 0.15f;     // plain white text is too thin
                _text.outlineColor = Color.black;

                _root.SetActive(false);
                return true;
            }
            catch (System.Exception reason)
            {
                // Any exception during building is logged, and this flag makes later calls return
                // false.
                _failed = true;
                Plugin.Log.LogWarning("Gun hints: could not build the hint line: " + reason.Message);
                return false;
            }
        }
    }
}
