using BepInEx.Configuration;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet;
using FishNet.Object.Synchronizing;
using FishNet.Object;
using FishNet.Serializing.Helping;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using PortalGun;
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Reflection.Emit;
using TMPro;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine;
using static UnityEngine.InputSystem.DefaultInputActions;

namespace PortalGun;

/// <summary>
/// The little cards that tell you what a Portal World is and what you are right now,
/// shown on everyone's screen: a bigger one when a Take starts, a one line one for the
/// Takes after it in the same Round, and a summary after each Take. Client side.
///
/// All the wording lives here and nowhere else, so it can be redone in one place; it
/// changes colours with whether you are a Hider or a Seeker, and your Border side.
/// </summary>
internal static class ModeCards
{
    private const string Section = "Portal modes";

    /// <summary>Above the phase HUD and the toasts, so a card is not shouted over.</summary>
    private const int SortingOrder = 4100;

    private const float Fade = 0.5f;

    private static ConfigEntry<float> _introSeconds;
    private static ConfigEntry<float> _lineSeconds;
    private static ConfigEntry<float> _summarySeconds;

    private static GameObject _root;
    private static Image _panel;
    private static TextMeshProUGUI _text;
    private static bool _failed;

    private static float _shownAt;
    private static float _until;
    private static bool _fullUp;

    // The Intro card follows the role it was made for until the card is gone, so a
    // changed Hider list, or your side of the Border moving, does not leave the old
    // colours and words on the screen above Home ground.
    private static bool _introUp;
    private static string _introRole;

    // The intro card can not appear synchronously with the Portal World load: the scene and
    // players are there a frame or two before the rig has a Portal Gun held and the Take
    // state has arrived. Wait, briefly, until both hold, then show once.
    private static FirstPersonController _body;
    private static bool _pendingIntro;
    private static float _pendingSince;
    private static string _introKey;
    private static PortalModeKind _lastMode;

    public static void Init(ConfigFile config)
    {
        _introSeconds = config.Bind(Section, "IntroCardSeconds", 4f,
            "How long the full Intro card (a Round's first Take of a Portal mode) stays on screen.");
        _lineSeconds = config.Bind(Section, "IntroLineSeconds", 3f,
            "How long the one-line Intro card (every later Take) stays on screen.");
        _summarySeconds = config.Bind(Section, "SummaryCardSeconds", 4f,
            "How long the Summary card after a Take stays on screen (the next Take's Intro card replaces it sooner).");
    }

    /// <summary>Polled from the client loop: sees role changes, hides a finished card.</summary>
    public static void Tick()
    {
        FirstPersonController body = GameAccess.LocalPlayer();
        // Compares instances, so a new rig replacing an old one restarts the intro wait even if
        // the old one was never seen as null.
        if (!ReferenceEquals(body, _body))
        {
            _body = body;
            if (body != null)
            { _pendingIntro = true; _pendingSince = Time.unscaledTime; }
        }

        PortalModeKind modeNow = ModeClient.State.Mode;
        if (modeNow != _lastMode)
        {
            // A fresh Take of a Portal World that is already loaded: the next intro card is a
            // full one, and waits for the rig even when the scene did not change.
            if (modeNow != PortalModeKind.Off && body != null && !_pendingIntro)
            { _pendingIntro = true; _pendingSince = Time.unscaledTime; }
            _lastMode = modeNow;
        }

        if (_pendingIntro && ModeClient.State.Mode != PortalModeKind.Off)
        {
            _pendingIntro = false;
            // The key is the scene name plus the mode. A different key from the last intro means a
            // new Round, which gets the full card; the same key means a later Take, which gets the
            // one-line card.
            string introKey = SceneManager.GetActiveScene().name + "|" + ModeClient.State.Mode;
            bool newRound = introKey != _introKey;
            _introKey = introKey;
            // Skip the one-line card while the full card for this same Round is still up and
            // unexpired, so a second Take start does not cut the full card short.
            if (!(!newRound && _fullUp && _root != null && _root.activeSelf && Time.unscaledTime < _until))
            {
                _fullUp = newRound;
                Show(newRound ? FullIntro() : IntroLine(), newRound ? _introSeconds.Value : _lineSeconds.Value, newRound);
                _introUp = true;
                _introRole = RoleKey();
            }
        }
        else if (_pendingIntro && Time.unscaledTime - _pendingSince > 3f)
        { _pendingIntro = false; }   // no rig and no Take in time: leave the HUD to be quiet

        if (_root == null || !_root.activeSelf)
        { return; }

        // The card is up: if your role changed since it was made (a new Hider list, your
        // side of the Border), redo the words so the colours match the screen behind it.
        if (_introUp && ModeClient.State.Mode != PortalModeKind.Off && RoleKey() != _introRole)
        {
            _introRole = RoleKey();
            // Only the words are redone; the card keeps its original show time and end time.
            _text.text = _fullUp ? FullIntro() : IntroLine();
            Plugin.Log.LogInfo($"Mode card: role changed, now {StripTags(_text.text)}");
        }

        float now = Time.unscaledTime;
        bool paused = PauseManager.Instance != null && PauseManager.Instance.pause;
        // Fades in over 0.2 s and out over the last Fade seconds. For a 4 s card, 0.1 s in gives
        // 0.5, and 3.75 s in gives (4 - 3.75) / 0.5 = 0.5. Pausing only hides the card: unscaled
        // time keeps running, so it can expire while paused.
        float fade = paused ? 0f : Mathf.Clamp01(Mathf.Min((now - _shownAt) / 0.2f, (_until - now) / Fade));
        // Expiry is checked before the colours are set, so a finished card is hidden rather than
        // drawn at zero alpha.
        if (now >= _until)
        { _introUp = false; _root.SetActive(false); return; }
        _panel.color = new Color(0.04f, 0.09f, 0.04f, 0.78f * fade);
        _text.alpha = fade;
    }

    /// <summary>
    /// The card after a Take: the winner line big, the stats lines below. The next Take's
    /// Intro card comes in over it.
    /// </summary>
    public static void ShowSummary(string text)
    {
        if (string.IsNullOrEmpty(text))
        { return; }
        text = ClientInstance.ReplaceAllPlayerNameTags(text);
        string[] lines = text.Split('\n');
        StringBuilder sb = new StringBuilder();
        sb.Append("<size=70%><color=#9fdc8f>TAKE OVER</color></size>\n");
        // The first line is the winner line; every later line is drawn smaller.
        sb.Append("<size=115%><b>").Append(lines[0]).Append("</b></size>");
        for (int i = 1; i < lines.Length; i++)
        { sb.Append("\n<size=80%>").Append(lines[i]).Append("</size>"); }
        // With _fullUp cleared, the check above cannot hold back the next one-line intro.
        _fullUp = false;   // a summary is not an Intro: the next Take's Intro replaces it
        // Clearing _introUp keeps the role-change rewrite from putting intro words over the
        // summary.
        _introUp = false;
        Show(sb.ToString(), _summarySeconds.Value, true);
    }

    // ------------------------------------------------------------------ the words

    private static string ModeName(PortalModeKind mode)
    {
        // The plain name the lobby settings use ("Hide & Seek", not the CamelCase id), so the
        // card and the host's adverts never disagree about what a mode is called.
        return PortalModeSettings.Describe(mode);
    }

    /// <summary>Whether you are a Hider in the current Take (Hide &amp; Seek only).</summary>
    private static bool LocalHider()
    {
        // A negative id means there is no local player id, and then you are never a Hider.
        int id = ModePlayers.LocalId();
        return id >= 0 && ModeClient.State.Hiders.Contains(id);
    }

    /// <summary>
    /// The names for what is on the card right now: a changed key means the words and
    /// colours changed with it.
    /// </summary>
    private static string RoleKey()
        => $"{ModeClient.State.Mode}|{LocalHider()}|{Side()}";

    /// <summary>The Border line for you, or null when the Border is not set or you are on no side.</summary>
    private static string Side()
    {
        int id = ModePlayers.LocalId();
        ModeState state = ModeClient.State;
        if (!state.BorderSet || id < 0)
        { return null; }
        // Both sides give the same line, so RoleKey only changes when you join or leave a side,
        // not when you switch sides.
        if (!state.BorderBack.Contains(id) && !state.BorderFront.Contains(id))
        { return null; }
        return "Your Home ground is your side of the Border";
    }

    /// <summary>The card's words for this mode and role: head line, goal, controls.</summary>
    private static (string head, string goal, string line) Words()
    {
        switch (ModeClient.State.Mode)
        {
            case PortalModeKind.HideAndSeek:
                PortalModeConfig rules = PortalModeSettings.Current;
                string taunt = rules.ForcedTaunt
                    ? $"Hiders make a taunt sound every {Mathf.RoundToInt(rules.TauntInterval)} s: listen"
                    : null;
                if (!LocalHider())
                { return ("You are a <color=#ff8a5c>Seeker</color>",
                    "Catch every Hider before the Seek time runs out: get within arm's reach.", taunt); }
                return ("You are a <color=#7fe07a>Hider</color>",
                    "Hide during the Hide time, then stay hidden until the Seek time runs out.",
                    $"{KeyLabel(HiderLook.WheelKey)} Pose wheel   ·   {KeyLabel(HiderView.SelfKey)} Self view   ·   {KeyLabel(HiderView.FreeKey)} Freecam once frozen");
            case PortalModeKind.Territory:
                // With no side this head is null, and the full card then has no head line.
                return (Side(),
                    "Fight across the Border. Touching Enemy ground (tinted red) kills you.",
                    $"Drop the Portal Gun to pick up map weapons; your Portals stay");
            case PortalModeKind.TrickShots:
                return (null,
                    "Only shots that go through a Portal hurt. Set up your angles during Setup.",
                    "Shoot through Portals to score");
            case PortalModeKind.PocketPortals:
                return (null,
                    "A normal fight, with a Portal Gun on a key whatever you hold.",
                    $"{KeyLabel(PocketPortalsMode.Key)} Pocket Portal Gun");
            case PortalModeKind.Dimension:
                return (null,
                    $"Open a Door into the Pale for strong weapons. It drains you: at 1 HP you go back to Real.",
                    $"Door Gun: {DimensionMode.ControlName}. Right click closes your Door");
            default:
                return (null,
                    "Place your Portals during Setup, then fight through them with map weapons.",
                    "Portals stay fixed for the whole Take");
        }
    }

    private static string FullIntro()
    {
        (string head, string goal, string line) = Words();
        StringBuilder sb = new StringBuilder();
        sb.Append("<size=140%><b>").Append(ModeName(ModeClient.State.Mode).ToUpperInvariant()).Append("</b></size>");
        if (head != null)
        { sb.Append("\n<size=105%>").Append(head).Append("</size>"); }
        sb.Append("\n<size=85%>").Append(goal).Append("</size>");
        if (!string.IsNullOrEmpty(line))
        { sb.Append("\n<size=70%><color=#b8d8b0>").Append(line).Append("</color></size>"); }
        return sb.ToString();
    }

    private static string IntroLine()
    {
        (string head, string goal, string line) = Words();
        ModeState state = ModeClient.State;
        if (state.Mode == PortalModeKind.HideAndSeek)
        {
            // The head already carries its colour tag, so only the short hint is added.
            return head + (LocalHider() ? "  ·  stay hidden" : "  ·  catch every Hider");
        }
        return $"<b>{ModeName(state.Mode)}</b>  ·  {goal}";
    }

    private static string KeyLabel(Key key)
    {
        // Key.None reads "(unbound)"; any other key shows its enum name in capitals, for example
        // Key.F as "[F]".
        return key == Key.None ? "(unbound)" : "[" + key.ToString().ToUpperInvariant() + "]";
    }

    // ------------------------------------------------------------------ the card object

    private static void Show(string text, float seconds, bool big)
    {
        if (_root == null && !Build())
        { return; }
        _text.text = text;
        _text.fontSize = big ? 40f : 30f;
        _shownAt = Time.unscaledTime;
        // There is a floor of 0.5 s, so a zero or negative setting still shows the card. At 0.5 s
        // it fades in for 0.2 s and starts fading out at once.
        _until = _shownAt + Mathf.Max(0.5f, seconds);
        _root.SetActive(true);
        // Lays out the panel around the new text now, before it is drawn.
        Canvas.ForceUpdateCanvases();
        Plugin.Log.LogInfo($"Mode card: {StripTags(text)}");
    }

    /// <summary>
    /// For the log only: drops rich-text tags and turns line breaks into " | ".
    /// </summary>
    private static string StripTags(string text)
        => System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", "").Replace("\n", " | ");

    private static bool Build()
    {
        // Once a build has thrown, later calls stop trying to build, and no card is shown.
        if (_failed)
        { return false; }
        try
        {
            // Kept across scene loads, so one card object serves every Portal World load.
            _root = new GameObject("PortalModeCards") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortingOrder;
            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Scales by height only. At 1440 pixels high, everything is 1440 / 1080 = 1.33 times
            // larger.
            scaler.matchWidthOrHeight = 1f;

            GameObject holder = new GameObject("Card", typeof(RectTransform));
            holder.transform.SetParent(_root.transform, false);
            RectTransform rect = (RectTransform)holder.transform;
            // Centred horizontally, at 68% of the screen height from the bottom.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.68f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            _panel = holder.AddComponent<Image>();
            _panel.raycastTarget = false;   // never steal a click from the game
            // The fitter and layout group size the panel to the text, plus 48 px on each side, 22
            // px on top and 26 px below.
            ContentSizeFitter fit = holder.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            VerticalLayoutGroup layout = holder.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(48, 48, 22, 26);
            layout.childAlignment = TextAnchor.MiddleCenter;

            GameObject text = new GameObject("Text", typeof(RectTransform));
            text.transform.SetParent(holder.transform, false);
            _text = text.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset font = PhaseHud.GameFont();
            if (font != null)
            { _text.font = font; }
            _text.alignment = TextAlignmentOptions.Center;
            _text.color = Color.white;
            // Without wrapping, the card is as wide as its longest line.
            _text.enableWordWrapping = false;
            _text.raycastTarget = false;
            _text.outlineWidth = 0.15f;
            _text.outlineColor = Color.black;
            // Built hidden; Show turns it on.
            _root.SetActive(false);
            return true;
        }
        catch (Exception e)
        {
            _failed = true;
            Plugin.Log.LogWarning($"Mode cards: could not build the card: {e.Message}");
            return false;
        }
    }
}
