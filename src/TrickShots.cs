/*
 * Remembers the last other player this client hit through Portals, then checks that player's
 * networked health on each Tick for a kill inside a short window. The hit and the kill are each
 * sent as a packed request, and the kill is sent once. The Trick Shots rule only controls the
 * local feedback: a brief marker, a fading callout and synthesized sounds, drawn on an overlay
 * canvas built on first use. Static fields carry the victim, its Portal count and the timers from
 * ReportTrickHit to Tick, so Tick must run every frame for kills to be seen and the HUD to hide.
 * TrickShotsMode sequences the match phases and switches the rule on after get-ready and off after
 * a timed fight.
 */
using System;
using BepInEx.Logging;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PortalGun;

/// <summary>
/// Counts portal hits and kills and shows them on the HUD. A hit through
/// Portals is remembered for a short window. The kill is read from the
/// victim's networked health and 'isKilled' value, once. Both the hit and the
/// kill are reported to the server.
/// </summary>
internal static class TrickShots
{
    public const int PlayerLayer = 11;
    /// <summary>
    /// Mask with only bit 11 set (1 &lt;&lt; 11 = 2048), for layer-mask tests.
    /// </summary>
    public const int PlayerLayerBit = 1 << PlayerLayer;

    /// <summary>
    /// Seconds after a hit during which Tick keeps checking that victim for death; past it the
    /// victim is dropped.
    /// </summary>
    private const float KillWindow = 0.6f;
    /// <summary>
    /// Minimum gap between two ignored-hit markers, so a burst of direct hits shows at most one X
    /// per 0.3 s.
    /// </summary>
    private const float IgnoredCooldown = 0.3f;
    /// <summary>
    /// How long, in seconds, a marker stays shown.
    /// </summary>
    private const float MarkerLife = 0.35f;
    /// <summary>
    /// The callout's last 0.4 s of this are a fade, computed in Tick.
    /// </summary>
    private const float CalloutLife = 1.5f;
                /// <summary>
                /// Read from the client's copy of the mode state; it gates only logging, HUD and
                /// sound, never the reports.
                /// </summary>
                public static bool RuleOn => ModeClient.State.TrickShotsOnly;

    /// <summary>
    /// Prefers the PlayerHealth on a root tagged Player; otherwise searches upward from the
    /// collider itself. A null collider gives null.
    /// </summary>
    public static PlayerHealth PlayerOf(Collider collider)
    {
        if (collider == null) return null;
        var root = collider.transform.root;
        return root.CompareTag("Player") && root.TryGetComponent(out PlayerHealth own)
            ? own : collider.GetComponentInParent<PlayerHealth>();
    }

    /// <summary>
    /// Compares transform roots, so a hit on any child collider of the local player counts as
    /// local.
    /// </summary>
    public static bool IsLocal(PlayerHealth health)
    {
        if (health == null) return false;
        var local = GameAccess.LocalPlayer();
        return local != null && health.transform.root == local.transform.root;
    }

    /// <summary>A hit through this many Portals.</summary>
    public static void ReportTrickHit(PlayerHealth victim, int portals, string weapon)
    {
        if (victim == null) return;
        if (IsLocal(victim))
        {
            // Several own-body hits in one frame produce a single log line.
            if (Time.frameCount != _ownFrame)
                Plugin.Log.LogInfo($"Trick Shots: own body found through {portals} Portal{(portals == 1 ? "" : "s")} (no damage: the shooter)");
            _ownFrame = Time.frameCount;
            return;
        }
        // A Portal count of 0 or less is treated as 1.
        portals = Mathf.Max(1, portals);
        // A repeat hit on the same victim in the same frame is dropped, so it is reported once; a
        // hit on a later frame re-arms the window and reports again.
        if (_victim == victim && Time.time < _victimUntil && Time.frameCount == _victimFrame)
            return;
        _victimFrame = Time.frameCount;
        // The rule needs the kill's portal count before the death check: the
        // kill lands the same step as the hit.
        _victim = victim;
        _victimPortals = portals;
        _victimUntil = Time.time + KillWindow;
        // Sent whether or not the rule is on; Report itself returns when no Portal mode is
        // running.
        Report(ModeRequest.PortalHit, victim, portals);

        if (!RuleOn) return;
        Plugin.Log.LogInfo($"Trick Shots: hit {Name(victim)} through {portals} Portal{(portals == 1 ? "" : "s")} with {weapon}");
        // The ×N suffix appears only for two or more Portals.
        ShowMarker(portals >= 2 ? $"◆ ×{portals}" : "◆", new Color(0.25f, 0.9f, 1f));
    }

    /// <summary>Tells the server. A no-op away from a Portal-mode match.</summary>
    private static void Report(ModeRequest what, PlayerHealth victim, int portals)
    {
        if (ModeClient.State.Mode == PortalModeKind.Off || victim == null) return;
        var controller = victim.GetComponentInParent<FirstPersonController>();
        int id = controller != null ? ModePlayers.IdOf(controller.gameObject) : -1;
        if (id < 0) return;
        // Player id goes in the upper bits and the Portal count, clamped to 1..15, in the low four
        // bits: id 3 with 2 Portals sends (3 << 4) | 2 = 50. Counts above 15 are sent as 15.
        ModeNet.SendRequest(what, (id << 4) | Mathf.Clamp(portals, 1, 15));
    }

    /// <summary>Debug console: exercises the HUD and its sounds. No server work.</summary>
    public static string DebugShow(string what)
    {
        switch (what)
        {
            case "hit":
                ShowMarker("◆", new Color(0.25f, 0.9f, 1f)); break;
            case "hit3":
                ShowMarker("◆ ×3", new Color(0.25f, 0.9f, 1f)); break;
            case "kill":
                ShowCallout("TRICK SHOT");
                // The clip is synthesized on first use and reused afterwards.
                Play(_rise ??= Synth("TrickShotRise", 0.45f, 440f, 1320f, 0.8f), 0.7f);
                break;
            case "kill3":
                ShowCallout("TRICK SHOT ×3"); break;
            case "ignored":
                ShowMarker("X", new Color(0.65f, 0.65f, 0.65f));
                Play(_click ??= Synth("TrickShotClick", 0.06f, 180f, 120f, 0.5f), 0.5f);
                break;
            default:
                // Any other word shows nothing and returns the usage text.
                return "error: trick-show hit|hit3|kill|kill3|ignored";
        }
        return "ok";
    }

    /// <summary>A hit that does nothing, for the mode's rule.</summary>
    public static void ReportIgnored(PlayerHealth victim, string weapon)
    {
        // Local feedback only, with no request sent; _nextIgnored rate-limits it by game time.
        if (victim == null || IsLocal(victim) || Time.time < _nextIgnored) return;
        _nextIgnored = Time.time + IgnoredCooldown;
        Plugin.Log.LogInfo($"Trick Shots: direct hit on {Name(victim)} ignored ({weapon})");
        ShowMarker("X", new Color(0.65f, 0.65f, 0.65f));
        Play(_click ??= Synth("TrickShotClick", 0.06f, 180f, 120f, 0.5f), 0.5f);
    }

    /// <summary>
    /// The kill itself is read here: the last victim hit whose networked
    /// health has reached zero, once, inside the kill window of being hit.
    /// </summary>
    public static void Tick()
    {
        if (_victim != null)
        {
            bool killed = false;
            // If reading the synced values throws, the victim is dropped and killed stays false.
            try { killed = _victim.sync___get_value_health() <= 0f || _victim.sync___get_value_isKilled(); }
            catch (Exception) { _victim = null; }

            if (killed)
            {
                // Copied before _victim is cleared, because the report and the callout both need
                // it.
                int portals = _victimPortals;
                Report(ModeRequest.PortalKill, _victim, portals);
                Plugin.Log.LogInfo($"Portal kill on {Name(_victim)} through {portals} Portal{(portals == 1 ? "" : "s")}");
                // Cleared before the rule check so the kill is reported exactly once whether or
                // not the callout shows. The return below also skips this frame's HUD timing,
                // which resumes on the next Tick.
                _victim = null;
                if (!RuleOn) return;
                ShowCallout(portals >= 2 ? $"TRICK SHOT ×{portals}" : "TRICK SHOT");
                Play(_rise ??= Synth("TrickShotRise", 0.45f, 440f, 1320f, 0.8f), 0.7f);
            }
            else if (Time.time >= _victimUntil) _victim = null;
        }

        // Nothing to age until Build has made the HUD.
        if (_root == null) return;
        // Unscaled time, so the marker and callout expire even when the time scale is slowed or
        // zero; the kill window uses scaled Time.time.
        float now = Time.unscaledTime;
        if (_marker.enabled && now >= _markerUntil) _marker.enabled = false;
        if (_callout.enabled)
        {
            float left = _calloutUntil - now;
            if (left <= 0f) { _callout.enabled = false; return; }
            // Seconds since shown. Scale is 1.35 at age 0, about 1.13 at 0.1 s (1 + 0.35·e⁻¹) and
            // near 1 by 0.5 s.
            float age = CalloutLife - left;
            // Pops in, then settles.
            _callout.transform.localScale = Vector3.one * (1f + 0.35f * Mathf.Exp(-age * 10f));
            var shown = _callout.color;
            // Alpha stays 1 until 0.4 s remain, then falls linearly: 0.2 s left gives 0.5.
            shown.a = Mathf.Clamp01(left / 0.4f);
            _callout.color = shown;
        }
    }

    /// <summary>
    /// If the synced name chain throws, falls back to the GameObject name, or "?" for a null
    /// health.
    /// </summary>
    private static string Name(PlayerHealth health)
    {
        try { return health.sync___get_value_playerValues().sync___get_value_playerClient().PlayerNameTag; }
        catch (Exception) { return health != null ? health.name : "?"; }
    }

    /// <summary>
    /// Each call replaces the text and restarts the 0.35 s life, so rapid hits keep the marker up.
    /// </summary>
    private static void ShowMarker(string text, Color colour)
    {
        if (!Build()) return;
        _marker.text = text;
        _marker.color = colour;
        _marker.enabled = true;
        _markerUntil = Time.unscaledTime + MarkerLife;
    }

    private static void ShowCallout(string text)
    {
        if (!Build()) return;
        _callout.text = text;
        _callout.color = new Color(0.35f, 0.95f, 1f, 1f);
        _callout.enabled = true;
        _calloutUntil = Time.unscaledTime + CalloutLife;
    }

    /// <summary>
    /// Built lazily on the first marker or callout; after one failure it is never retried.
    /// </summary>
    private static bool Build()
    {
        if (_root != null) return true;
        if (_failed) return false;
        try
        {
            // Hidden from the hierarchy and kept across scene loads, so one HUD serves the whole
            // session.
            _root = new GameObject("TrickShotsHud") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Canvases with a higher sorting order draw on top, so 4001 places this above overlay
            // canvases with lower orders.
            canvas.sortingOrder = SortingOrder;
            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Scaling follows screen height only: at 1440 pixels high, everything is scaled by
            // 1440/1080 ≈ 1.33.
            scaler.matchWidthOrHeight = 1f;

            // Offsets are in reference pixels below screen centre: marker 46, callout 120.
            _marker = NewText("Marker", new Vector2(0f, -46f), 34f);
            _callout = NewText("Callout", new Vector2(0f, -120f), 58f);
            return true;
        }
        catch (Exception e)
        {
            // Not retried: the message lands once, not on every hit.
            _failed = true;
            // A half-built canvas is destroyed rather than left in the scene.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            Plugin.Log.LogError("Trick Shots: the hit marker and callout could not be built: " + e);
            return false;
        }
    }

    /// <summary>
    /// Centre-anchored text box, 900 wide and 1.4× the font size high: 34 gives 47.6.
    /// </summary>
    private static TextMeshProUGUI NewText(string name, Vector2 offset, float size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(_root.transform, false);
        var rect = (RectTransform)go.transform;
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = offset;
        rect.sizeDelta = new Vector2(900f, size * 1.4f);

        var text = go.AddComponent<TextMeshProUGUI>();
        // Borrows the font of the game's minimalist health text when it exists; otherwise
        // TextMeshPro keeps its default font.
        var hud = PauseManager.Instance;
        if (hud != null && hud.minimalistHealthText != null && hud.minimalistHealthText.font != null)
            text.font = hud.minimalistHealthText.font;

        text.fontSize = size;
        text.alignment = TextAlignmentOptions.Center;       // Center | Middle
        text.enableWordWrapping = false;
        // Not a raycast target, so the HUD never blocks UI clicks.
        text.raycastTarget = false;
        text.outlineWidth = 0.2f;
        text.outlineColor = Color.black;
        // Starts hidden; ShowMarker and ShowCallout enable it.
        text.enabled = false;
        return text;
    }

    /// <summary>
    /// Each sound gets its own non-spatial AudioSource object, destroyed 0.1 s after the clip ends,
    /// so sounds can overlap.
    /// </summary>
    private static void Play(AudioClip clip, float volume)
    {
        if (clip == null) return;
        var source = new GameObject("TrickShotSound").AddComponent<AudioSource>();
        source.spatialBlend = 0f;
        source.PlayOneShot(clip, volume);
        UnityEngine.Object.Destroy(source.gameObject, clip.length + 0.1f);
    }

    /// <summary>
    /// Builds a mono 44.1 kHz clip whose pitch glides from fromHz to toHz along a smoothstep curve.
    /// The rise is 0.45 s, which is 19845 samples, and at its midpoint (t = 0.5) the pitch is 880
    /// Hz.
    /// </summary>
    private static AudioClip Synth(string name, float seconds, float fromHz, float toHz, float gain)
    {
        int n = Mathf.CeilToInt(seconds * 44100);
        var samples = new float[n];
        double tone = 0, harmonic = 0;
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / n;
            float hz = Mathf.Lerp(fromHz, toHz, t * t * (3f - 2f * t));
            // Phases are accumulated rather than computed as sin(2π·hz·t), so the glide has no
            // jumps.
            tone += Math.PI * 2 * hz / 44100;
            harmonic += Math.PI * 2 * hz * 1.5 / 44100;   // a fifth over it
            // Attack reaches full level at t = 1/40, 2.5% of the length, then decays as (1 − t)²:
            // at t = 0.5 the level is 0.25.
            float envelope = Mathf.Min(1f, t * 40f) * (1f - t) * (1f - t);
            // A 70/30 mix of the two tones, so the peak never exceeds gain.
            samples[i] = gain * envelope * (0.7f * (float)Math.Sin(tone) + 0.3f * (float)Math.Sin(harmonic));
        }
        var clip = AudioClip.Create(name, n, 1, 44100, false);
        clip.SetData(samples, 0);
        return clip;
    }

    private const int SortingOrder = 4001;
    private static PlayerHealth _victim;
    /// <summary>
    /// Starting at −1 means frame 0 never matches a stale value.
    /// </summary>
    private static int _victimPortals, _victimFrame = -1;
    private static float _victimUntil;
    private static int _ownFrame = -1;
    private static float _nextIgnored;
    private static GameObject _root;
    private static TextMeshProUGUI _marker, _callout;
    private static float _markerUntil, _calloutUntil;
    private static bool _failed;
    private static AudioClip _rise, _click;
}

/// <summary>
/// A Portal mode whose phases run setup, get ready and trick-shots fight, plus an endless open-fire
/// phase when a fight time is set. Instance is the one registered object.
/// </summary>
internal sealed class TrickShotsMode : PortalMode
{
    private const float GetReadySeconds = 3f;
    /// <summary>
    /// These indices follow the order in which phases are passed to PhaseClock.Start.
    /// </summary>
    private const int SetupPhase = 0;
    private const int GetReadyPhase = 1;
    private const int FightPhase = 2;

    public static readonly TrickShotsMode Instance = new TrickShotsMode();
    public override PortalModeKind Kind => PortalModeKind.TrickShots;
    public override string Name => "Trick Shots";

    public static void Init() => PortalModes.Register(Instance);

    public override void OnTakeSpawn()
    {
        // Until setup ends, the map's weapons are held.
        ModeWeapons.HoldMapWeapons = true;
        // Damage is off and void rescue is on through setup and get ready; both are reversed when
        // get ready ends.
        ModeDamage.NoDamage = true;
        ModePlayers.VoidRescue = true;
        PortalLifetime.KeepPairsOfDeadOwners = true;    // a killed player keeps the Portals they fired
        // Keyed by scene name, so the pool is logged once per scene.
        TrickShotsPool.LogOnce(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    public override void OnTakeStarted()
    {
        // Every player in the take gets the mode's Portal gun for setup.
        foreach (var p in ModePlayers.All())
            ModeWeapons.GiveModePortalGun(p.Id);
        float fight = PortalModes.Settings.TrickShotsFightTime;
        // The rule comes on after setup and the get-ready count, and goes off
        // after the fight time when the take asked for one.
        var setup = new Phase("Setup", PortalModes.Settings.TrickShotsSetupTime);
        var ready = new Phase("Get ready", GetReadySeconds);
        // With a fight time of, say, 60, the rule lasts 60 s and open fire follows without end.
        // With 0 or less, the trick-shots phase never ends.
        if (fight > 0)
            PhaseClock.Start(
                setup,
                ready,
                new Phase("Trick shots", fight),
                new Phase("Open fire", float.PositiveInfinity));
        else
            PhaseClock.Start(
                setup,
                ready,
                new Phase("Trick shots", float.PositiveInfinity));
    }

    public override void OnPhaseEnded(int index, Phase phase, bool last)
    {
        switch (index)
        {
            case SetupPhase:
                // End of setup: given guns are taken back, Portal placement is locked, and players
                // are sent to spawn and frozen before map weapons are released.
                ModeWeapons.TakeAllGiven();
                PortalLifetime.PlacementLocked = true;
                ModePlayers.SendAllToSpawn();
                foreach (var p in ModePlayers.All())
                    ModePlayers.Freeze(p.Id, true);
                ModeWeapons.HoldMapWeapons = false;
                break;
            case GetReadyPhase:
                // End of get ready: players are unfrozen, damage returns, rescue ends and the rule
                // comes on.
                foreach (var p in ModePlayers.All()) ModePlayers.Freeze(p.Id, false);
                ModeDamage.NoDamage = false;
                ModePlayers.VoidRescue = false;
                SetRule(true);
                break;
            case FightPhase: SetRule(false); break;
            // The open-fire phase (a fight with a time) carries no rule.
        }
    }

    private static void SetRule(bool on)
    {
        // The rule lives in the server state that ModeClient.State mirrors, and MarkDirty flags
        // the change.
        ModeServer.State.TrickShotsOnly = on;
        ModeServer.MarkDirty();
        Plugin.Log.LogInfo($"Trick Shots: only Trick shots hurt: {on}");
    }
}
