using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PortalGun;

/// <summary>
/// Hider body awareness. Two keys, both Hide and Seek Hiders only:
///
/// - **Self-view** (held): a camera circles the frozen body, looking at it. It also comes up
///   while the wheel is open and for a moment after it closes.
///
/// - **Freecam** (toggled by its own key, only while frozen): a free camera the Hider flies round
///   the map (WASD, mouse aim, Space up, Left Ctrl down, Shift faster). While it is up the body's
///   movement actions are disabled and hearing moves from the body's listeners to the Freecam camera.
///
/// Both views show the body meshes the game hides from their owner and put them back afterwards.
/// The pause menu and chat leave an open view where it is.
/// </summary>
sealed class HiderView : MonoBehaviour
{
    /// <summary>
    /// None is first person. Free takes precedence over Self when both apply.
    /// </summary>
    private enum Mode { None, Self, Free }

    // --- Keys (BepInEx key names; Input System enum, None disables) ---------------------

    private const string Section = "Portal modes";

    internal static ConfigEntry<Key> _selfKey;
    internal static ConfigEntry<Key> _freeKey;

    // --- State --------------------------------------------------------------------------

    private static HiderView _instance;

    public static bool Active => _instance != null && _instance._mode != Mode.None;

    /// <summary>
    /// Reads Key.None before Init has bound the entries, so callers need no null check.
    /// </summary>
    public static Key SelfKey => _selfKey == null ? Key.None : _selfKey.Value;
    public static Key FreeKey => _freeKey == null ? Key.None : _freeKey.Value;

    public static bool Freecam => _instance != null && _instance._mode == Mode.Free;

    private Mode _mode;
    private Camera _camera;

    // Orbit angles in world space around the body's focus point (self view only).
    private float _yaw, _pitch;
    /// <summary>
    /// The orbit radius in metres. Geometry pulls the camera closer, but never nearer than 0.3 m to
    /// the focus point.
    /// </summary>
    private const float SelfDistance = 3f;
    /// <summary>
    /// The sphere radius used by every Clear cast. With the extra 0.05 m margin, the camera stays
    /// about 0.25 m off surfaces.
    /// </summary>
    private const float CameraRadius = 0.2f;
    /// <summary>
    /// Degrees per pixel of mouse delta. A 100-pixel move turns the view 12 degrees.
    /// </summary>
    private const float LookPerPixel = 0.12f;
    private const int ViewMask = -33554689;

    // Free-view position (Free mode only).
    private Vector3 _freeAt;
    /// <summary>
    /// Metres per second of unscaled time, so flying still works when timeScale is 0.
    /// </summary>
    private const float FlySpeed = 6f, FlyFastSpeed = 14f;

    // Self view kept up after the wheel closes, and the angle it starts at round the body.
    private const float WheelViewLinger = 1.5f;
    /// <summary>
    /// Degrees added to the body's yaw. At 0 the camera sits behind the body, and at 180 it sits in
    /// front. 150 puts it 30 degrees off straight in front.
    /// </summary>
    private const float WheelViewYaw = 150f;
    /// <summary>
    /// An unscaled-time deadline, pushed forward on every frame the wheel is open.
    /// </summary>
    private float _wheelViewUntil;
    /// <summary>
    /// True only when the wheel, not the key, starts a self view. It makes Switch use the wheel
    /// angle.
    /// </summary>
    private bool _selfFromWheel;

    // Keys and cursor land first; the placement runs after the game's scripts in a tail hook.
    private FirstPersonController _body;
    private GameObject[] _hidden;     // the body's PlayerSetup.gameObjectsToDisableForMe, as they are
    private GameObject[] _parts;       // torso and legs, kept on while the view is up
    /// <summary>
    /// Runs parallel to _hidden and holds each object's activeSelf from before the view, so the
    /// object can be put back as it was.
    /// </summary>
    private bool[] _hiddenWas;
    private GameObject _hat;           // the hat position, shown while the view is up
    private bool _hatWas;

    /// <summary>Debug override: "self", "free" or "off", whatever the keys say.</summary>
    public static string DebugMode;
    /// <summary>
    /// A one-shot offset in metres. Fly adds it once and then clears it.
    /// </summary>
    public static Vector3 DebugFly;
    /// <summary>
    /// Degrees per second added to the yaw.
    /// </summary>
    public static float DebugSpin;
    public static Vector3 DebugDrift;    // metres/s, sustained while the Freecam is up

    public static void Init(ConfigFile config)
    {
        _selfKey = config.Bind(Section, "SelfViewKey", Key.Z,
            "Hide and Seek: hold to see your own body from a camera circling it (Hiders only). None turns it off.");
        _freeKey = config.Bind(Section, "FreecamKey", Key.X,
            "Hide and Seek: once a Hider is frozen, press to fly a camera round the map (WASD, mouse, Space up, " +
            "Left Ctrl down, Shift faster); press again to come back. None turns it off.");
    }

    void Awake()
    {
        // The static properties read the most recently woken instance.
        _instance = this;
        // The late component finds this one by GetComponent on the same object.
        gameObject.AddComponent<HiderViewLate>();
    }

    /// <summary>Disables the body's movement actions while the Freecam is up, so the keys that
    /// fly the camera do not also walk the body; they are enabled again when it closes.</summary>
    private void LockBody(bool locked)
    {
        if (!locked)
        {
            // LockBody(false) runs on every frame outside the Freecam. This early return keeps it
            // from logging or doing work when nothing is locked.
            if (_locked.Count == 0)
                return;
            foreach (var a in _locked)
                a.Enable();
            _locked.Clear();
            Plugin.Log.LogInfo("Hider view: body movement back on");
            return;
        }

        var actions = InputManager.inputActions;
        if (actions == null)
            return;
        var p = actions.Player;
        // LockBody(true) also runs every frame. Logging only when the list was empty reports the
        // lock once.
        bool first = _locked.Count == 0;
        foreach (var a in new[] { p.Move, p.MoveUp, p.Jump, p.Run, p.Crouch, p.LeanLeft, p.LeanRight })
        {
            // Only actions that are enabled get disabled and remembered. Unlocking therefore never
            // turns on an action something else had switched off.
            if (!a.enabled)
                continue;
            a.Disable();
            if (!_locked.Contains(a))
                _locked.Add(a);
        }
        if (first && _locked.Count > 0)
            Plugin.Log.LogInfo($"Hider view: body movement off in the Freecam ({_locked.Count} actions)");
    }

    private readonly List<InputAction> _locked = new List<InputAction>();
    private AudioListener[] _bodyEars = new AudioListener[0];
    private AudioListener _freeEars;

    /// <summary>Hearing follows the Freecam: the body's enabled listeners are switched off and
    /// remembered, and the Freecam camera gets a listener of its own.</summary>
    private void EarsOnFreecam(FirstPersonController me)
    {
        // With no camera or body, the listeners stay as they are, and EarsOnBody has nothing to
        // restore.
        if (_camera == null || me == null)
            return;

        var off = new List<AudioListener>();
        foreach (var l in me.GetComponentsInChildren<AudioListener>())
        {
            // Listeners that are already off are not recorded, so they stay off when hearing
            // returns to the body.
            if (!l.enabled)
                continue;
            l.enabled = false;
            off.Add(l);
        }
        _bodyEars = off.ToArray();

        // Reuses a listener already on the camera rather than adding a second one.
        _freeEars = _camera.gameObject.GetComponent<AudioListener>()
                    ?? _camera.gameObject.AddComponent<AudioListener>();
        _freeEars.enabled = true;
        Plugin.Log.LogInfo($"Hider view: hearing from the Freecam ({_bodyEars.Length} body listener(s) off)");
    }

    private void EarsOnBody()
    {
        // DestroyImmediate removes the Freecam listener before the body's listeners are turned
        // back on below, in the same frame.
        if (_freeEars != null)
            Object.DestroyImmediate(_freeEars);
        _freeEars = null;
        if (_bodyEars.Length == 0)
            return;
        foreach (var l in _bodyEars)
            if (l != null)
                l.enabled = true;
        _bodyEars = new AudioListener[0];
        Plugin.Log.LogInfo("Hider view: hearing from the body again");
    }

    void Update()
    {
        var body = GameAccess.LocalPlayer();
        int local = ModePlayers.LocalId();
        var state = ModeClient.State;
        // True for any Hider in Hide and Seek with a local body. The freeze itself (LocalFrozen)
        // is checked below and gates only the Freecam.
        bool isHider = body != null && local >= 0 &&
                           state.Mode == PortalModeKind.HideAndSeek && state.Hiders.Contains(local);

        var kb = Keyboard.current;
        var pause = PauseManager.Instance;
        bool blocked = pause != null && (pause.pause || pause.chatting);
        var mode = Mode.None;
        if (isHider && !blocked)
        {
            // The wheel shows the body while it is open and for a moment after.
            if (HiderLook.WheelOpen)
                _wheelViewUntil = Time.unscaledTime + WheelViewLinger;
            bool wheel = Time.unscaledTime < _wheelViewUntil;
            // && binds tighter than ||, so the whole key test is a single term.
            bool self = DebugMode == "self" || wheel || kb != null && _selfKey.Value != Key.None &&
                        kb[_selfKey.Value].isPressed;
            // Worked out before Switch runs, which reads it to choose the starting yaw.
            _selfFromWheel = wheel && _mode != Mode.Self;
            // wasPressedThisFrame flips the Freecam once per press, not once per held frame.
            bool pressed = kb != null && _freeKey.Value != Key.None && kb[_freeKey.Value].wasPressedThisFrame;
            bool frozen = ModeClient.LocalFrozen;
            bool free = _mode == Mode.Free;
            if (pressed)
                free = !free;
            if (DebugMode == "free")
                free = true;
            // "off" clears itself after one frame. "self" and "free" stay until replaced.
            if (DebugMode == "off") { free = false; DebugMode = null; }
            // The Freecam only lasts as long as the freeze.
            if (!frozen)
                free = false;

            // Outside this branch and the one below, mode stays None, so leaving the Hider role or
            // the mode closes any view.
            mode = free ? Mode.Free : (self ? Mode.Self : Mode.None);
        }
        else if (isHider && _mode != Mode.None)
        {
            // Behind the pause menu or chat: keep the camera exactly where it is until the
            // screen closes.
            mode = _mode;
        }

        if (mode != _mode)
            Switch(mode, body);

        // Runs every frame in both directions. Leaving the Freecam in any way, including via
        // Switch, restores the body's movement.
        LockBody(_mode == Mode.Free);

        if (_mode == Mode.None)
            return;

        // The mouse drives the camera whenever no screen is over the game.
        if (!HiderLook.WheelOpen && !blocked)
        {
            Vector2 d = Mouse.current != null ? Mouse.current.delta.ReadValue() : Vector2.zero;
            _yaw += d.x * LookPerPixel;
            // Clamping at ±85 keeps the camera off the poles, where yaw stops meaning anything.
            _pitch = Mathf.Clamp(_pitch - d.y * LookPerPixel, -85f, 85f);
        }

        _yaw += DebugSpin * Time.unscaledDeltaTime;

        if (_mode == Mode.Free)
            Fly(kb, blocked);
    }

    private void Switch(Mode to, FirstPersonController me)
    {
        var from = _mode;
        _mode = to;
        // Hearing goes back to the body before any other teardown, on every exit from Free.
        if (from == Mode.Free)
            EarsOnBody();   // hearing goes back to the body's own listeners

        if (to == Mode.None)
        {
            ShowBody(false);
            // The camera survives a Self↔Free switch and is destroyed only on None.
            if (_camera != null)
                Destroy(_camera.gameObject);
            _camera = null;
            Plugin.Log.LogInfo($"Hider view: back to first person (was {from})");
            return;
        }

        // Place reads the body from here, so it is updated on every switch into a view.
        _body = me;

        if (_camera == null)
        {
            var go = new GameObject("PortalGun hider view");
            _camera = go.AddComponent<Camera>();
            _camera.depth = 60f;                       // over the body's own cameras
            _camera.fieldOfView = 70f;
            _camera.nearClipPlane = 0.05f;
            _camera.cullingMask = ViewMask;
        }

        Transform eye = me.playerCamera != null ? me.playerCamera.transform : me.transform;

        if (to == Mode.Self)
        {
            // A 15 degree pitch tilts the orbit direction upward, so the camera starts above and
            // looks down at the body.
            _yaw = me.transform.eulerAngles.y + (_selfFromWheel ? WheelViewYaw : 0f);
            _pitch = 15f;
        }
        else
        {
            // Start where the player is looking, a little behind, so nothing turns.
            Vector3 e = eye.eulerAngles;
            _yaw = e.y;
            // eulerAngles.x runs from 0 to 360. This maps it into ±180 so the ±85 clamp works: 350
            // becomes -10.
            _pitch = e.x > 180f ? e.x - 360f : e.x;
            // Aims 0.8 m back and 0.35 m up from the eye. Clear shortens that if something is in
            // the way.
            Vector3 back = (Quaternion.Euler(0f, _yaw, 0f) * Vector3.back * 0.8f) + Vector3.up * 0.35f;
            float near = Clear(eye.position, back.normalized, back.magnitude);
            // Stops 0.05 m short of the hit, and never moves forward of the eye.
            _freeAt = eye.position + back.normalized * Mathf.Max(0f, near - 0.05f);
        }

        // Runs after _body is set, because ShowBody reads the body's PlayerSetup.
        ShowBody(true);
        if (to == Mode.Free)
            EarsOnFreecam(me);
        Plugin.Log.LogInfo($"Hider view: {to}");
    }

    /// <summary>WASD in the Freecam's own frame: forward and side move it where it points, Space
    /// and Left Ctrl raise and lower it, Shift flies faster. Solid geometry stops it.</summary>
    private void Fly(Keyboard keyboard, bool blocked)
    {
        var flown = Vector3.zero;
        float speed = FlySpeed;
        if (keyboard != null && !blocked)
        {
            var aim = Quaternion.Euler(_pitch, _yaw, 0f);
            if (keyboard.wKey.isPressed) flown += aim * Vector3.forward;
            if (keyboard.sKey.isPressed) flown -= aim * Vector3.forward;
            if (keyboard.dKey.isPressed) flown += aim * Vector3.right;
            if (keyboard.aKey.isPressed) flown -= aim * Vector3.right;
            if (keyboard.spaceKey.isPressed) flown += Vector3.up;
            if (keyboard.leftCtrlKey.isPressed) flown -= Vector3.up;
            if (keyboard.leftShiftKey.isPressed) speed = FlyFastSpeed;
        }
        // Normalised so that diagonals are not faster. W+D moves 6 m/s, not about 8.5.
        var delta = flown.sqrMagnitude > 0.0001f ? flown.normalized * speed * Time.unscaledDeltaTime : Vector3.zero;
        // DebugFly is raw metres, applied once. DebugDrift is per second and is turned by yaw
        // only.
        delta += DebugFly + Quaternion.Euler(0f, _yaw, 0f) * DebugDrift * Time.unscaledDeltaTime;
        DebugFly = Vector3.zero;
        for (int i = 0; i < 3; i++)
        {
            // Each axis on its own, so the camera slides along a wall instead of stopping dead.
            var step = Vector3.zero;
            step[i] = delta[i];
            float len = Mathf.Abs(step[i]);
            if (len < 1e-5f)
                continue;
            var axis = step / len;
            // Casts 0.05 m past the step, then moves at most to 0.05 m short of the hit. Example:
            // a 0.1 m step with a wall at 0.08 m moves 0.03 m. Movement is never negative.
            float range = Clear(_freeAt, axis, len + 0.05f);
            _freeAt += axis * Mathf.Max(0f, Mathf.Min(len, range - 0.05f));
        }
    }

    /// <summary>Tail hook: runs after the game's late-frame scripts and puts the camera on its
    /// orbit round the body (self) or at the Freecam's spot.</summary>
    internal void Place()
    {
        if (_mode == Mode.None || _camera == null)
            return;

        if (_body == null)
        {
            // The body is gone (new scene).
            Switch(Mode.None, null);
            return;
        }

        // Runs every frame because the game may switch these parts off again while the view is up.
        ShowParts();
        var rot = Quaternion.Euler(_pitch, _yaw, 0f);
        if (_mode == Mode.Self)
        {
            Vector3 at = Centre();
            Vector3 dir = rot * Vector3.back;
            // Clear ignores the body's own colliders. The 0.3 m floor on the next line can put the
            // camera inside tight geometry.
            float dist = Mathf.Min(SelfDistance, Clear(at, dir, SelfDistance) - 0.05f);
            _camera.transform.SetPositionAndRotation(at + dir * Mathf.Max(0.3f, dist), rot);
        }
        else
            _camera.transform.SetPositionAndRotation(_freeAt, rot);
    }

    private Vector3 Centre()
    {
        var animator = HiderLook.BodyAnimator(_body);
        var hips = animator != null && animator.isHuman
            ? animator.GetBoneTransform(HumanBodyBones.Hips)
            : null;
        // Without a humanoid hips bone, the focus is 1 m above the body's pivot.
        return hips != null ? hips.position + Vector3.up * 0.3f : _body.transform.position + Vector3.up;
    }

    /// <summary>Nearest solid surface along the ray within <paramref name="range"/>; players,
    /// items and moving rigidbodies do not count.</summary>
    private float Clear(Vector3 from, Vector3 dir, float range)
    {
        // Covers all layers and ignores triggers. Hits with distance 0 (already overlapping at the
        // start) are skipped below, so they do not stop the camera.
        var hits = Physics.SphereCastAll(from, CameraRadius, dir, range, ~0, QueryTriggerInteraction.Ignore);
        float nearest = range;
        foreach (var hit in hits)
        {
            var c = hit.collider;
            if (c.GetComponentInParent<FirstPersonController>() != null ||
                c.GetComponentInParent<ItemBehaviour>() != null)
                continue;   // frozen characters and nearby items are not things to clip into
            var rb = c.attachedRigidbody;
            if (rb != null && !rb.isKinematic)
                continue;   // held and dropped items fling about; they are not map geometry
            if (hit.distance > 0f && hit.distance < nearest)
                nearest = hit.distance;
        }
        return nearest;
    }

    // PlayerSetup.gameObjectsToDisableForMe are the meshes the game switches off for the
    // player that owns them; they and the hat are shown while the view is up and put back
    // on the way out. The torso and legs are kept on every frame.
    private void ShowBody(bool on)
    {
        if (on)
        {
            // A repeat call while a view is up does nothing. Switching Self↔Free therefore keeps
            // the original states instead of recording the already-shown ones.
            if (_hidden != null)
                return;
            var setup = _body != null ? _body.GetComponent<PlayerSetup>() : null;
            // A private field, read by reflection.
            _hidden = setup != null
                ? Traverse.Create(setup).Field("gameObjectsToDisableForMe").GetValue<GameObject[]>()
                : new GameObject[0];
            _hiddenWas = new bool[_hidden.Length];
            for (int i = 0; i < _hidden.Length; i++)
                _hiddenWas[i] = _hidden[i] != null && _hidden[i].activeSelf;
            foreach (var o in _hidden)
                if (o != null)
                    o.SetActive(true);

            _hat = setup != null && setup.hatToWearPosition != null ? setup.hatToWearPosition.gameObject : null;
            if (_hat != null)
            {
                _hatWas = _hat.activeSelf;
                _hat.SetActive(true);
            }

            // Read by reflection. ShowParts skips any entry that comes back null.
            var t = Traverse.Create(_body);
            _parts = new[]
            {
                t.Field("torso").GetValue<GameObject>(),
                t.Field("legLeft").GetValue<GameObject>(),
                t.Field("legRight").GetValue<GameObject>(),
            };
        }
        else
        {
            if (_hidden != null)
                for (int i = 0; i < _hidden.Length; i++)
                    if (_hidden[i] != null)
                        _hidden[i].SetActive(_hiddenWas[i]);
            if (_hat != null)
                _hat.SetActive(_hatWas);
            _hidden = null;
            _hat = null;
            _parts = null;
        }
    }

    /// <summary>Switches the torso and legs back on if anything turned them off.</summary>
    private void ShowParts()
    {
        if (_parts == null)
            return;
        foreach (var o in _parts)
            if (o != null && !o.activeSelf)
                o.SetActive(true);
    }

    /// <summary>Drops the view and gives the body its movement back.</summary>
    void OnDisable()
    {
        if (_mode != Mode.None)
            Switch(Mode.None, null);
        // Returns the movement actions even when the view was already None.
        LockBody(false);
    }
}

/// <summary>Places the view camera late in the frame, after the game's own scripts.</summary>
[DefaultExecutionOrder(20000)]
sealed class HiderViewLate : MonoBehaviour
{
    private HiderView _view;

    /// <summary>
    /// Execution order 20000 puts this LateUpdate after default-order scripts, so the game does not
    /// move the camera again later in the frame.
    /// </summary>
    void LateUpdate()
    {
        // Looked up lazily because HiderView adds this component from its own Awake.
        if (_view == null)
            _view = GetComponent<HiderView>();
        if (_view != null)
            _view.Place();
    }
}
