using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using FishNet.Object;
using FishNet.Serializing;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace PortalGun;

/// <summary>
/// Hide and Seek's Pose wheel: a Hider holds the key (B by default, None turns it off) and aims
/// with the mouse; letting go asks the host for that Pose. Crouching or leaning while posed drops
/// the Pose. Every screen applies the Poses to the bodies each late frame and stops the hat smoke
/// of Hiders.
/// </summary>
[DefaultExecutionOrder(-1000)]
internal sealed class HiderLook : MonoBehaviour
{
    private const string Section = "Portal modes";

    private const float WheelRadius = 190f;
    private const float PickDistance = 45f;

    private static ConfigEntry<Key> _poseWheelKey;
    private static HiderLook _instance;
    /// <summary>
    /// Unscaled time of the next body scan; Update moves it half a second ahead each time, so the
    /// scan keeps running while timeScale is zero.
    /// </summary>
    private float _nextBodies;

    private bool _wheelOpen;
    /// <summary>
    /// Mouse movement added up since the wheel opened, with y pointing up, kept on a disc of
    /// WheelRadius.
    /// </summary>
    private Vector2 _aim;
    /// <summary>
    /// Slot under the aim, or -1 when the aim is within PickDistance of the centre and letting go
    /// picks nothing.
    /// </summary>
    private int _hover = -1;
    /// <summary>
    /// Pose index the state holds for the local Hider, where 0 means not posed.
    /// </summary>
    private int _localPose;
    /// <summary>
    /// Crouch or lean state from the previous frame, so only a fresh crouch or lean drops the Pose
    /// and holding one that was already there does not.
    /// </summary>
    private bool _crouchOrLeanWhenPosed;
    /// <summary>
    /// Player id to body, rebuilt every half second by Update and read by DrawLate and
    /// PlayForcedTaunt.
    /// </summary>
    private readonly Dictionary<int, FirstPersonController> _bodies = new();
    // Hat particle systems whose emission this class switched off, to switch back on later.
    private readonly HashSet<ParticleSystem> _stoppedSmoke = new();

    /// <summary>
    /// Reflection access to the controller's private mouse input; zeroing it each frame keeps the
    /// camera still while the mouse steers the wheel.
    /// </summary>
    private static readonly AccessTools.FieldRef<FirstPersonController, Vector2> MouseInput =
        AccessTools.FieldRefAccess<FirstPersonController, Vector2>("mouseInput");

    internal static readonly AccessTools.FieldRef<FirstPersonController, Animator> BodyAnimator =
        AccessTools.FieldRefAccess<FirstPersonController, Animator>("animator");

    private static readonly int CrouchId = Animator.StringToHash("Crouch");
    private static readonly int LeanLeftId = Animator.StringToHash("LeanLeft");
    private static readonly int LeanRightId = Animator.StringToHash("LeanRight");

    /// <summary>
    /// When DebugHeld is set, a Hider's wheel counts as held and DebugAim replaces the mouse, so
    /// the wheel can be driven without a keyboard.
    /// </summary>
    public static bool DebugHeld;
    public static Vector2 DebugAim;

    private GUIStyle _label;
    private GUIStyle _labelHot;
    private GUIStyle _title;

    public static void Init(ConfigFile config)
    {
        // Binding happens once at start-up; until Init runs, _poseWheelKey is null, so WheelKey
        // reports None and WheelTick never treats the key as held.
        _poseWheelKey = config.Bind(Section, "PoseWheelKey", Key.B,
            "Hide and Seek: hold this key to open the Pose wheel (Hiders only), aim with the mouse and let go to take that Pose. None turns it off.");
    }

    public static Key WheelKey => _poseWheelKey == null ? Key.None : _poseWheelKey.Value;

    public static bool WheelOpen => _instance != null && _instance._wheelOpen;

    private void Awake()
    {
        // Only one instance is kept; a later Awake replaces it. The late component goes on the
        // same object so its LateUpdate, at execution order 10000, calls DrawLate.
        _instance = this;
        gameObject.AddComponent<HiderLookLate>();
    }

    private static ModeState State => ModeClient.State;

    private static bool HideAndSeek => State.Mode == PortalModeKind.HideAndSeek;

    /// <summary>
    /// Scanning continues after the mode ends while smoke is still stopped, so DrawLate can reach
    /// those bodies and switch their smoke back on.
    /// </summary>
    private bool Needed => HideAndSeek || _stoppedSmoke.Count > 0 || Poses.Trial != null;

    private void Update()
    {
        if (Time.unscaledTime >= _nextBodies)
        {
            _nextBodies = Time.unscaledTime + 0.5f;
            // Clearing first drops players who left; when not Needed the map stays empty and
            // DrawLate does nothing.
            _bodies.Clear();
            // Destroyed particle systems compare equal to null in Unity, so removing them lets the
            // stopped count fall back to zero.
            _stoppedSmoke.RemoveWhere(particles => particles == null);
            if (Needed)
            {
                foreach (FirstPersonController body in FindObjectsOfType<FirstPersonController>())
                {
                    // A negative id means the body is not a known mode player, and it is left out.
                    int id = ModePlayers.IdOf(body.gameObject);
                    if (id >= 0)
                        _bodies[id] = body;
                }
            }
            Poses.Sweep();
        }
        WheelTick();
    }

    private void WheelTick()
    {
        FirstPersonController local = GameAccess.LocalPlayer();
        int localId = ModePlayers.LocalId();
        // Hider needs the mode, a local body, a valid local id and membership in Hiders; otherwise
        // the wheel stays shut and no Pose is tracked.
        bool hider = HideAndSeek && local != null && localId >= 0 && State.Hiders.Contains(localId);
        _localPose = hider && State.Poses.TryGetValue(localId, out byte pose) ? pose : 0;

        Keyboard keyboard = Keyboard.current;
        PauseManager pauseManager = PauseManager.Instance;
        // Pausing or chatting makes held false, which closes an open wheel; the pause check on
        // release then sends nothing.
        bool paused = pauseManager != null && (pauseManager.pause || pauseManager.chatting);

        bool held = hider && !paused && (DebugHeld || (keyboard != null && _poseWheelKey != null
            && _poseWheelKey.Value != Key.None && keyboard[_poseWheelKey.Value].isPressed));

        if (held)
        {
            // Each opening starts the aim at the centre, so no slot is hovered until the mouse
            // moves.
            if (!_wheelOpen)
            {
                _wheelOpen = true;
                _aim = Vector2.zero;
                _hover = -1;
            }
            Mouse mouse = Mouse.current;
            if (DebugHeld)
            {
                _aim = DebugAim;
            }
            else if (mouse != null)
            {
                // The clamp keeps the aim on the rim: a delta taking it to (300, 0) is cut back to
                // (190, 0), so turning towards another slot needs no undoing of overshoot.
                _aim += mouse.delta.ReadValue();
                if (_aim.magnitude > WheelRadius)
                    _aim = _aim.normalized * WheelRadius;
            }
            _hover = _aim.magnitude < PickDistance ? -1 : SlotAt(_aim);
            // Local is not null here, because held requires hider, which requires a local body.
            MouseInput(local) = Vector2.zero;
        }
        else if (_wheelOpen)
        {
            _wheelOpen = false;
            // Only a hovered slot that differs from the current Pose is sent, as 32 plus the slot:
            // slot 3 sends 35.
            if (hider && !paused && _hover >= 0 && _hover != _localPose)
            {
                ModeNet.SendRequest((byte)(32 + _hover));
                Plugin.Log.LogInfo("Pose wheel: asked for " + Poses.NameOf(_hover));
            }
            _hover = -1;
        }

        // While HiderView.Active is true the body's mouse input is zeroed too, whether or not the
        // wheel is open.
        if (HiderView.Active && local != null)
            MouseInput(local) = Vector2.zero;

        // In freecam the crouch or lean state is only recorded, so a crouch held on leaving
        // freecam does not count as a new one.
        if (hider && _localPose != 0 && HiderView.Freecam)
        {
            _crouchOrLeanWhenPosed = CrouchOrLean(local);
            return;
        }

        if (hider && _localPose != 0)
        {
            // Dropping happens on the change from false to true; it sends 32, the code for slot 0,
            // which is the index _localPose treats as no Pose.
            bool now = CrouchOrLean(local);
            if (now && !_crouchOrLeanWhenPosed)
            {
                ModeNet.SendRequest(32);
                Plugin.Log.LogInfo("Pose wheel: crouched or leaned, Pose dropped");
                _localPose = 0;
            }
            _crouchOrLeanWhenPosed = now;
            return;
        }

        // Recording the state while not posed means a Hider who takes a Pose while crouched keeps
        // it until they stand and crouch or lean again.
        _crouchOrLeanWhenPosed = hider && CrouchOrLean(local);
    }

    /// <summary>
    /// True if any of the Crouch, LeanLeft or LeanRight animator bools is set; a missing body or
    /// animator gives false.
    /// </summary>
    private static bool CrouchOrLean(FirstPersonController body)
    {
        Animator animator = body != null ? BodyAnimator(body) : null;
        return animator != null && (animator.GetBool(CrouchId) || animator.GetBool(LeanLeftId) || animator.GetBool(LeanRightId));
    }

    /// <summary>
    /// Atan2(x, y) measures clockwise from straight up, and rounding picks the nearest slot centre.
    /// With 8 Poses, aim (1, 1) is 45°, 45 / 45 = 1, slot 1; 350° gives 7.78, rounds to 8, and % 8
    /// wraps it to slot 0.
    /// </summary>
    private static int SlotAt(Vector2 aim)
    {
        int count = Poses.All.Length;
        float angle = Mathf.Atan2(aim.x, aim.y) * Mathf.Rad2Deg;
        if (angle < 0f)
            angle += 360f;
        return Mathf.RoundToInt(angle / (360f / count)) % count;
    }

    private void OnGUI()
    {
        if (!_wheelOpen)
            return;

        // Styles are built on the first drawn frame because GUI.skin is only usable inside OnGUI;
        // their size comes from the screen height at that moment, for example 1080 / 60 = 18,
        // never below 16.
        if (_label == null)
        {
            int size = Mathf.Max(16, Screen.height / 60);
            _label = new GUIStyle(GUI.skin.box) { fontSize = size, alignment = TextAnchor.MiddleCenter };
            _label.normal.textColor = new Color(0.85f, 0.95f, 0.85f);
            _labelHot = new GUIStyle(_label) { fontStyle = FontStyle.Bold, fontSize = size + 3 };
            _labelHot.normal.textColor = new Color(0.55f, 1f, 0.45f);
            _labelHot.normal.background = Texture2D.whiteTexture;
            _title = new GUIStyle(GUI.skin.label) { fontSize = size + 4, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _title.normal.textColor = Color.white;
        }

        Vector2 centre = new(Screen.width / 2f, Screen.height / 2f);
        int count = Poses.All.Length;
        for (int i = 0; i < count; i++)
        {
            // Sin and negative Cos with the GUI's downward y put slot 0 at the top and the rest
            // clockwise, the same layout SlotAt reads the aim against.
            float angle = i * 2f * Mathf.PI / count;
            Vector2 at = centre + new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle)) * Screen.height * 0.27f;
            float width = Screen.height * 0.16f;
            float height = Screen.height * 0.04f;
            Rect rect = new(at.x - width / 2f, at.y - height / 2f, width, height);
            bool hot = i == _hover;
            // The previous background colour is restored so later GUI drawing is not tinted.
            Color before = GUI.backgroundColor;
            GUI.backgroundColor = hot ? new Color(0.1f, 0.35f, 0.1f, 0.95f) : new Color(0f, 0f, 0f, 0.75f);
            // A bullet marks the Pose the local Hider already holds.
            string text = (i == _localPose ? "• " : "") + Poses.All[i].Name;
            GUI.Box(rect, text, hot ? _labelHot : _label);
            GUI.backgroundColor = before;
        }

        string title = _hover >= 0 ? Poses.All[_hover].Name : "Pose";
        GUI.Label(new Rect(centre.x - 150f, centre.y - 20f, 300f, 40f), title, _title);
        // Y is flipped because GUI y grows downward, and scaled by 0.6, so a full 190 aim puts the
        // marker 114 pixels from the centre.
        Vector2 cursor = centre + new Vector2(_aim.x, -_aim.y) * 0.6f;
        GUI.Box(new Rect(cursor.x - 6f, cursor.y - 6f, 12f, 12f), "");
    }

    /// <summary>
    /// Runs from HiderLookLate's LateUpdate. Hiders get their hat smoke stopped and everyone else
    /// gets it restored; a Pose index from 1 to one less than the Pose count is applied, while 0
    /// and out-of-range values apply nothing.
    /// </summary>
    internal void DrawLate()
    {
        bool hideAndSeek = HideAndSeek;
        foreach (KeyValuePair<int, FirstPersonController> pair in _bodies)
        {
            FirstPersonController body = pair.Value;
            if (body == null)
                continue;

            bool isHider = hideAndSeek && State.Hiders.Contains(pair.Key);
            Smoke(body, !isHider);

            PoseDef pose = null;
            if (hideAndSeek && State.Poses.TryGetValue(pair.Key, out byte index) && index > 0 && index < Poses.All.Length)
                pose = Poses.All[index];
            // A Trial Pose overrides the synced one, but only on the locally owned body and in any
            // mode.
            if (Poses.Trial != null && body.IsOwner)
                pose = Poses.Trial;
            if (pose != null)
                Poses.Apply(body, pose);
        }
    }

    /// <summary>
    /// Turning smoke on with nothing stopped returns at once, saving a component search per body
    /// each frame. Only systems that are emitting get stopped and recorded, and only recorded ones
    /// are restarted, so effects switched off elsewhere stay off.
    /// </summary>
    private void Smoke(FirstPersonController body, bool on)
    {
        if (on && _stoppedSmoke.Count == 0)
            return;

        PlayerSetup setup = body.GetComponent<PlayerSetup>();
        if (setup == null || setup.hatToWearPosition == null)
            return;

        foreach (ParticleSystem particles in setup.hatToWearPosition.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.EmissionModule emission = particles.emission;
            if (!on && emission.enabled)
            {
                emission.enabled = false;
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                _stoppedSmoke.Add(particles);
            }
            else if (on && _stoppedSmoke.Remove(particles))
            {
                emission.enabled = true;
                particles.Play(true);
            }
        }
    }

    /// <summary>
    /// Uses the cached body, or scans when the cache lacks it. The taunt clip at index 4 plays on a
    /// reused child AudioSource copying the game's taunt settings; percent only widens the range:
    /// 250 gives scale 2.5, 50 gives 1.
    /// </summary>
    public static void PlayForcedTaunt(int playerId, int percent)
    {
        if (_instance == null)
            return;

        if (!_instance._bodies.TryGetValue(playerId, out FirstPersonController body) || body == null)
        {
            // The cache is empty when not Needed, so this scan still finds the body; if several
            // match, the last one is used.
            foreach (FirstPersonController candidate in FindObjectsOfType<FirstPersonController>())
            {
                if (ModePlayers.IdOf(candidate.gameObject) == playerId)
                    body = candidate;
            }
        }
        if (body == null)
            return;

        Traverse traverse = Traverse.Create(body);
        AudioClip[] clips = traverse.Field("tauntClip").GetValue<AudioClip[]>();
        AudioSource gameSource = traverse.Field("audio").GetValue<AudioSource>();
        // Index 4 needs at least five clips, and the game source supplies the mixer, volume and
        // rolloff copied below.
        if (clips == null || clips.Length <= 4 || clips[4] == null || gameSource == null)
        {
            Plugin.Log.LogWarning("Portal modes: Forced taunt: the game's taunt sound was not found");
            return;
        }

        // The child is found by name and reused, so repeated taunts do not pile up sources.
        Transform holder = gameSource.transform.Find("PortalGun ForcedTaunt");
        if (holder == null)
        {
            holder = new GameObject("PortalGun ForcedTaunt").transform;
            holder.SetParent(gameSource.transform, false);
        }
        AudioSource source = holder.GetComponent<AudioSource>();
        if (source == null)
            source = holder.gameObject.AddComponent<AudioSource>();

        float scale = Mathf.Max(1f, percent / 100f);
        source.playOnAwake = false;
        source.outputAudioMixerGroup = gameSource.outputAudioMixerGroup;
        // The owner hears it with the game source's blend; every other body gets fully 3D sound
        // placed at that body.
        source.spatialBlend = body.IsOwner ? gameSource.spatialBlend : 1f;
        source.dopplerLevel = 0f;
        source.volume = gameSource.volume;
        source.rolloffMode = gameSource.rolloffMode;
        if (gameSource.rolloffMode == AudioRolloffMode.Custom)
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, gameSource.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        // With scale 2.5 and a game range of 1 to 40 m the result is 2.5 to 100 m, then raised to
        // at least 150 m.
        source.minDistance = gameSource.minDistance * scale;
        source.maxDistance = Mathf.Max(gameSource.maxDistance * scale, 150f);
        // PlayOneShot lets a new taunt overlap one still playing on the same source.
        source.PlayOneShot(clips[4]);
        SoundLinks.Started(source);
        Plugin.Log.LogInfo(string.Format("Portal modes: Forced taunt from player {0} at {1}% ", playerId, percent)
            + string.Format("(game taunt: {0} {1:0.#}-{2:0.#} m; this one {3} {4:0.#}-{5:0.#} m)",
                gameSource.rolloffMode, gameSource.minDistance, gameSource.maxDistance, source.rolloffMode, source.minDistance, source.maxDistance));
    }
}

[DefaultExecutionOrder(10000)]
internal sealed class HiderLookLate : MonoBehaviour
{
    private HiderLook _look;

    private void LateUpdate()
    {
        // HiderLook sits on this object because its Awake added this component.
        if (_look == null)
            _look = GetComponent<HiderLook>();
        if (_look != null)
            _look.DrawLate();
    }
}

/// <summary>
/// Once a Hide and Seek Take is decided, draws every other player who is a Hider through walls in
/// a pulsing yellow until the pause after the Take is over.
/// </summary>
[DefaultExecutionOrder(10001)]
internal sealed class HiderReveal : MonoBehaviour
{
    private const string Section = "Portal modes";
    private const float PulseSeconds = 2f;
    private const float MaxSeconds = 15f;

    private static ConfigEntry<float> _endExtra;
    /// <summary>
    /// Unscaled time the reveal began, used in the log when it stops.
    /// </summary>
    private static float _started;
    /// <summary>
    /// Set after the first drawn frame so each reveal logs its Hider list once.
    /// </summary>
    private static bool _reported;
    private static UnityEngine.Material _material;
    /// <summary>
    /// Unscaled time the reveal ends; below zero means no reveal is running.
    /// </summary>
    private static float _until = -1f;

    private static readonly Color Yellow = new(1f, 0.85f, 0.1f);
    /// <summary>
    /// One reusable Mesh per renderer, rebaked every drawn frame and destroyed by Forget.
    /// </summary>
    private static readonly Dictionary<SkinnedMeshRenderer, Mesh> Baked = new();

    public static void Init(ConfigFile config)
    {
        _endExtra = config.Bind(Section, "HideAndSeekEndExtra", 3f,
            "Host only. Portal Hide and Seek: seconds added to the pause after a Take ends (and after the Round is won), while every Hider shows through walls.");
    }

    /// <summary>
    /// Called with the game's pause length in place of its constant. Outside Hide and Seek it is
    /// returned unchanged; otherwise the setting, clamped to 0 to 15 and 3 before Init, is added: 4
    /// s becomes 7 s, and a setting of 20 gives 19 s.
    /// </summary>
    internal static float Longer(float seconds)
    {
        if (PortalModes.Active == null || PortalModes.Active.Kind != PortalModeKind.HideAndSeek)
            return seconds;

        float longer = seconds + Mathf.Clamp(_endExtra != null ? _endExtra.Value : 3f, 0f, MaxSeconds);
        Plugin.Log.LogInfo(string.Format("Hide and Seek: the pause after the Take is {0:0.#} s (game: {1:0.#} s)", longer, seconds));
        return longer;
    }

    internal static void TakeDecided()
    {
        if (ModeClient.State.Mode != PortalModeKind.HideAndSeek)
            return;

        // The reveal is capped at MaxSeconds; HiderRevealStopPatch usually ends it sooner through
        // Stop.
        _until = Time.unscaledTime + MaxSeconds;
        _started = Time.unscaledTime;
        _reported = false;
        Plugin.Log.LogInfo("Hide and Seek: the Take is decided, showing Hiders " + string.Join(", ", ModeClient.State.Hiders));
    }

    internal static string Debug(string arg)
    {
        if (arg == "off")
        {
            Stop();
            return "ok reveal off";
        }

        // An argument that is not a number gives 10 s, and the 0.1 s floor keeps the end after the
        // start.
        float seconds = float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) ? parsed : 10f;
        _started = Time.unscaledTime;
        _until = _started + Mathf.Max(0.1f, seconds);
        _reported = false;
        return string.Format("ok showing Hiders {0} for {1:0.#} s", string.Join(", ", ModeClient.State.Hiders), seconds);
    }

    internal static void Stop()
    {
        // Returning when already off means the stop is logged once per reveal.
        if (_until < 0f)
            return;

        _until = -1f;
        Plugin.Log.LogInfo(string.Format("Hide and Seek: Hider reveal over after {0:0.0} s", Time.unscaledTime - _started));
    }

    private void LateUpdate()
    {
        if (_until < 0f)
            return;

        if (Time.unscaledTime > _until || ModeClient.State.Mode != PortalModeKind.HideAndSeek)
        {
            Stop();
            return;
        }

        // Without the shader, Material sets _until to -1, so later frames return at the first
        // check.
        UnityEngine.Material material = Material();
        if (material == null)
            return;

        // A cosine pulse over PulseSeconds: at the start of a period pulse is 0 and alpha 0.15;
        // one second in, cos(π) is -1, pulse is 1 and alpha 0.75.
        float pulse = 0.5f - 0.5f * Mathf.Cos(Time.unscaledTime * 2f * Mathf.PI / PulseSeconds);
        Color colour = Yellow;
        colour.a = Mathf.Lerp(0.15f, 0.75f, pulse);
        material.SetColor("_Color", colour);

        List<string> drawn = new();
        foreach (FirstPersonController body in FindObjectsOfType<FirstPersonController>())
        {
            // The locally owned body, inactive bodies, non-Hiders and bodies with no health left
            // are skipped.
            if (body == null || body.IsOwner || !body.gameObject.activeInHierarchy)
                continue;

            int id = ModePlayers.IdOf(body.gameObject);
            if (id < 0 || !ModeClient.State.Hiders.Contains(id))
                continue;

            PlayerHealth health = body.GetComponent<PlayerHealth>();
            if (health != null && health.sync___get_value_health() <= 0f)
                continue;

            drawn.Add(string.Format("{0} ({1} meshes)", id, Draw(body, material)));
        }

        if (!_reported)
        {
            _reported = true;
            Plugin.Log.LogInfo("Hide and Seek: drawing Hiders [" + string.Join(", ", drawn) + "] through walls");
        }
    }

    /// <summary>
    /// Only renderers rooted at the humanoid hips bone are drawn; a body without a humanoid
    /// animator draws nothing and returns 0. The count of renderers drawn goes into the log.
    /// </summary>
    private static int Draw(FirstPersonController body, UnityEngine.Material material)
    {
        Animator animator = HiderLook.BodyAnimator(body);
        Transform hips = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Hips) : null;
        if (hips == null)
            return 0;

        int count = 0;
        foreach (SkinnedMeshRenderer renderer in body.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            if (renderer.rootBone != hips || renderer.sharedMesh == null || !renderer.enabled)
                continue;

            if (!Baked.TryGetValue(renderer, out Mesh mesh) || mesh == null)
            {
                mesh = new Mesh();
                Baked[renderer] = mesh;
            }
            // Baking with scale included is why the matrix below uses unit scale.
            renderer.BakeMesh(mesh, true);
            Matrix4x4 matrix = Matrix4x4.TRS(renderer.transform.position, renderer.transform.rotation, Vector3.one);
            for (int i = 0; i < mesh.subMeshCount; i++)
                Graphics.DrawMesh(mesh, matrix, material, renderer.gameObject.layer, null, i, null, ShadowCastingMode.Off, false);
            count++;
        }
        return count;
    }

    private void OnDisable()
    {
        Forget();
    }

    private static void Forget()
    {
        // Baked meshes are destroyed and the map is cleared, so a later bake makes new ones.
        foreach (Mesh mesh in Baked.Values)
        {
            if (mesh != null)
                Destroy(mesh);
        }
        Baked.Clear();
    }

    private static UnityEngine.Material Material()
    {
        if (_material != null)
            return _material;

        Shader shader = Shader.Find("Hidden/Internal-Colored");
        if (shader == null)
        {
            Plugin.Log.LogWarning("Hide and Seek: no Hidden/Internal-Colored shader; Hiders are not shown through walls");
            _until = -1f;
            return null;
        }

        // ZTest Always with ZWrite off draws over walls, renderQueue 4000 draws after opaque
        // geometry, and alpha blending uses the pulsing alpha; HideAndDontSave keeps the material
        // across scene loads.
        _material = new UnityEngine.Material(shader) { hideFlags = HideFlags.HideAndDontSave, renderQueue = 4000 };
        _material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        _material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
        _material.SetInt("_Cull", (int)CullMode.Back);
        _material.SetInt("_ZWrite", 0);
        _material.SetInt("_ZTest", (int)CompareFunction.Always);
        return _material;
    }

    private void Update()
    {
        // Baked meshes are freed once the reveal is off; an empty map skips the work.
        if (_until >= 0f || Baked.Count == 0)
            return;
        Forget();
    }
}

// Lengthens the game's two end-of-Take pauses in GameManager.WaitForDraw by HiderReveal.Longer.
[HarmonyPatch]
internal static class HiderRevealDelayPatch
{
    private static MethodBase TargetMethod()
    {
        // The coroutine's code runs in its enumerator's MoveNext, so that is what gets patched.
        return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(GameManager), "WaitForDraw"));
    }

    /// <summary>
    /// Each ldc.r4 of 2 or 4 directly followed by newobj WaitForSeconds gets a call to Longer
    /// inserted between, so the game waits Longer(2) or Longer(4). Insertion moves the newobj
    /// forward, and the next index holds the inserted call, so no pair is patched twice.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        ConstructorInfo waitForSeconds = AccessTools.Constructor(typeof(WaitForSeconds), new[] { typeof(float) });
        MethodInfo longer = AccessTools.Method(typeof(HiderReveal), "Longer");
        List<CodeInstruction> codes = instructions.ToList();
        int patched = 0;
        for (int i = 0; i + 1 < codes.Count; i++)
        {
            if (codes[i].opcode != OpCodes.Ldc_R4 || codes[i].operand is not float seconds)
                continue;
            if (seconds != 2f && seconds != 4f)
                continue;
            if (codes[i + 1].opcode != OpCodes.Newobj || !Equals(codes[i + 1].operand, waitForSeconds))
                continue;

            codes.Insert(i + 1, new CodeInstruction(OpCodes.Call, longer));
            patched++;
        }
        if (patched != 2)
            Plugin.Log.LogWarning(string.Format("Hide and Seek: lengthened {0} of the game's 2 end-of-Take pauses (game updated?)", patched));
        return codes;
    }
}

[HarmonyPatch]
internal static class HiderRevealStartPatch
{
    private static MethodBase TargetMethod()
    {
        // First throws if no method name matches, and then this patch is not applied.
        return AccessTools.GetDeclaredMethods(typeof(GameManager))
            .First(method => method.Name.StartsWith("RpcLogic___AchievementTakeResult"));
    }

    private static void Postfix()
    {
        // Catching stops an error here from escaping into the game's RPC handling after it has
        // run.
        try
        {
            HiderReveal.TakeDecided();
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Hide and Seek: could not start the Hider reveal: " + exception.Message);
        }
    }
}

[HarmonyPatch]
internal static class HiderRevealStopPatch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.GetDeclaredMethods(typeof(GameManager))
            .First(method => method.Name.StartsWith("RpcLogic___ObserversRoundSpawn"));
    }

    private static void Postfix()
    {
        // A new Round spawning ends the reveal before the 15 second cap.
        HiderReveal.Stop();
    }
}
