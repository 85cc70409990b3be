using UnityEngine;

namespace PortalGun
{
  /// <summary>
  /// The mechanism on the Door Gun. The well's lid opens with the door and flinches
  /// when the door moves. The rod and rings kick on a shot. When the owner is locked
  /// out, the latch is thrown over the lid and the rings go grey.
  /// </summary>
  public sealed class DoorGunFx : MonoBehaviour
  {
    // How far the lid swings, in local degrees.
    public static float OpenDegrees = -135f;
    /// <summary>
    /// How far the latch swings over the lid when the owner is locked out, in local degrees.
    /// </summary>
    public static float LatchDegrees = -180f;

    private const float OpenTime = 0.14f;
    /// <summary>
    /// The lid slams shut from wherever it was over this time, then bounces open by Bounce if it
    /// had been more than half open.
    /// </summary>
    private const float SlamTime = 0.07f;
    private const float BounceTime = 0.1f;
    private const float Bounce = 0.06f;
    private const float SnapShut = 0.06f;      // the lid flinches shut when the door moves...
    private const float SnapHold = 0.08f;      // ...holds...
    private const float SnapOpen = 0.18f;      // ...and thrusts out again

    private const float RodThrow = 0.02f;      // and the rod and rings kick forward
    private const float RodOut = 0.04f;
    private const float RodBack = 0.3f;
    private const float RingJolt = 0.009f;
    private const float RingOut = 0.03f;
    private const float RingBack = 0.2f;
    private const float RingStagger = 0.03f;

    private const float LatchDelay = 0.15f;    // the bolt thrown over the lid
    private const float LatchTime = 0.22f;
    private const float GreyTime = 0.25f;      // the rings, whichever way they go
    private const float GlowShut = 0.15f;      // how lit the well is with no door
    private const float GlowTime = 0.18f;
    private const float DarkTime = 0.4f;

    private static readonly Color LockedRings = new Color(0.32f, 0.33f, 0.37f);
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int TintId = Shader.PropertyToID("_Tint");
    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

    private Transform _lid, _latch, _rod;
    /// <summary>
    /// Indexed by the digit in the child's name, so Ring0 to Ring4 keep their own slots even when
    /// some are missing.
    /// </summary>
    private readonly Transform[] _rings = new Transform[5];
    private readonly Vector3[] _ringRest = new Vector3[5];
    private readonly Renderer[] _ringRenderers = new Renderer[5];
    private readonly Color[] _ringColour = new Color[5];
    private Quaternion _shut;
    private Quaternion _latchRest;
    private Vector3 _rodRest;
    private Renderer _emitter;
    private PortalGunWeapon _gun;
    private MaterialPropertyBlock _block;

    private bool _open;
    private bool _locked;
    private float _lidOpen;   // what the lid is doing right now
    private float _shutFrom;  // how open the lid was when the door went
    private float _grey;      // how grey the rings are right now

    private Vector3 _doorAt;

    /// <summary>
    /// Starts at the shut level, so a gun with no door does not fade up from dark.
    /// </summary>
    private float _glow = GlowShut;         // how alive the well is

    // When each thing last happened, so the blends are pure functions of time since
    // then and could not drift no matter how the frames fall.
    private float _sinceOpen = 99f;
    /// <summary>
    /// 99 seconds puts every blend past its end, so nothing animates until its event first happens.
    /// </summary>
    private float _sinceShut = 99f;
    private float _sinceSnap = 99f;
    private float _sinceShot = 99f;
    private float _sinceLocked = 99f;

    private void Awake()
    {
      _block = new MaterialPropertyBlock();

      // Includes inactive children, so a part that starts hidden is still found.
      foreach (Transform t in GetComponentsInChildren<Transform>(true))
      {
        switch (t.name)
        {
          case "Lid": _lid = t; break;
          case "Latch": _latch = t; break;
          case "Rod": _rod = t; break;
          case "Emitter": _emitter = t.GetComponent<Renderer>(); break;
          default:
            // Only an exact Ring0 to Ring4 matches. Ring5 and Ring10 are ignored, and a repeated
            // name keeps the last one found.
            if (t.name.Length == 5 && t.name.StartsWith("Ring") && t.name[4] is >= '0' and <= '4')
              _rings[t.name[4] - '0'] = t;
            break;
        }
      }

      if (_lid != null) _shut = _lid.localRotation;
      if (_latch != null && _lid != null)
      {
        // The bolt carries the lid, so it can go on arriving while the lid heaves.
        _latch.SetParent(_lid, worldPositionStays: true);
        // Taken after reparenting, so the rest pose is in the lid's space.
        _latchRest = _latch.localRotation;
      }
      if (_rod != null) _rodRest = _rod.localPosition;
      for (int i = 0; i < _rings.Length; i++)
      {
        if (_rings[i] == null) continue;
        _ringRest[i] = _rings[i].localPosition;
        _ringRenderers[i] = _rings[i].GetComponent<Renderer>();
        var m = _ringRenderers[i] != null ? _ringRenderers[i].sharedMaterial : null;
        // The colour greying starts from and returns to. It is white when the material has no
        // _Color.
        _ringColour[i] = m != null && m.HasProperty(ColorId) ? m.GetColor(ColorId) : Color.white;
      }

      // Static, so the parts report is logged once per session, not once per gun.
      if (_logged) return;
      _logged = true;
      int rings = 0;
      foreach (var t in _rings) if (t != null) rings++;
      Plugin.Log.LogInfo($"Door Gun: lid {Found(_lid)}, latch {Found(_latch)}, rod {Found(_rod)}, rings {rings}/5, well {Found(_emitter)}");
    }

    private static bool _logged;
    private static string Found(Object o) => o != null ? "found" : "MISSING";

    private void Start()
    {
      _gun = GetComponentInParent<PortalGunWeapon>();
      PortalGunModel.Tint(_gun != null ? _gun.gameObject : gameObject, DimensionLook.Accent);
    }

    public void Fire() => _sinceShot = 0f;

    private void LateUpdate()
    {
      // Every clock advances each frame, even when idle, so an event is timed from its own moment
      // however the frames fall.
      float dt = Time.deltaTime;
      _sinceOpen += dt;
      _sinceShut += dt;
      _sinceSnap += dt;
      _sinceShot += dt;
      _sinceLocked += dt;

      var owner = _gun != null ? _gun.rootObject : null;
      // A locked owner is treated as having no door, so locking shuts the lid even if the door
      // still stands.
      bool locked = owner != null && Dimensions.IsLocked(ModePlayers.IdOf(owner));
      var door = owner != null && !locked ? PortalManager.FindDoor(owner) : null;
      bool open = door != null;

      if (open != _open)
      {
        _open = open;
        if (open) _sinceOpen = 0f;
        else
        {
          _sinceShut = 0f;
          // The slam starts from wherever the lid was, mid-open or mid-flinch, so it never jumps.
          _shutFrom = _lidOpen; // it was being moved by whatever it was doing
        }
      }
      // The door stood up somewhere else while it was open: the lid flinches shut and opens again.
      else if (open && (door.Pose.Position - _doorAt).sqrMagnitude > 1e-6f && _sinceOpen > OpenTime)
          _sinceSnap = 0f;
      // Tracked every open frame, so a flinch compares against the previous frame, not the first
      // placement.
      if (open) _doorAt = door.Pose.Position;
      if (locked != _locked)
      {
        _locked = locked;
        _sinceLocked = 0f;
      }

      Lid();
      Kick();
      Lockout(dt);
      Well(dt);
    }

    private void Lid()
    {
      float want;
      if (_open)
      {
        want = EaseBack(_sinceOpen / OpenTime, 1.6f);
        float snap = _sinceSnap;
        // The flinch runs 0.06 + 0.08 + 0.18 = 0.32 s and overrides the opening curve while it
        // lasts.
        if (snap < SnapHold + SnapOpen + SnapShut)
          want = snap < SnapShut ? 1f - snap / SnapShut
               : snap < SnapShut + SnapHold ? 0f
               : EaseBack((snap - SnapShut - SnapHold) / SnapOpen, 1.6f);
      }
      else
      {
        float since = _sinceShut;
        want = since < SlamTime ? _shutFrom * (1f - since / SlamTime)
             : _shutFrom > 0.5f ? Bounce * Mathf.Sin(Mathf.PI * Mathf.Clamp01((since - SlamTime) / BounceTime))
             : 0f;
      }
      // The lid never turns past shut, whichever curve is driving it.
      _lidOpen = Mathf.Max(want, 0f);

      if (_lid != null)
        _lid.localRotation = _shut * Quaternion.AngleAxis(OpenDegrees * _lidOpen, Vector3.forward);
    }

    private void Kick()
    {
      if (_rod != null)
        _rod.localPosition = _rodRest + Vector3.forward * (RodThrow * Pulse(_sinceShot, RodOut, RodBack));
      for (int i = 0; i < _rings.Length; i++)
        if (_rings[i] != null)
          _rings[i].localPosition = _ringRest[i] + Vector3.forward * (RingJolt * Pulse(_sinceShot - RingStagger * i, RingOut, RingBack));
    }

    private void Lockout(float dt)
    {
      if (_latch != null)
      {
        // The latch waits 0.15 s after the lockout, then swings in over 0.22 s with a small
        // overshoot. Unlocking drops it back at once.
        float grip = _locked ? EaseBack((_sinceLocked - LatchDelay) / LatchTime, 1.2f) : 0f;
        _latch.localRotation = _latchRest * Quaternion.AngleAxis(LatchDegrees * grip, Vector3.forward);
      }

      // A full change in either direction takes 0.25 s.
      float grey = Mathf.MoveTowards(_grey, _locked ? 1f : 0f, dt / GreyTime);
      // Stops writing property blocks only once fully ungreyed and settled. While grey, they are
      // rewritten every frame.
      if (Mathf.Approximately(grey, _grey) && grey < 0.0001f) return;
      _grey = grey;

      for (int i = 0; i < _ringRenderers.Length; i++)
      {
        var r = _ringRenderers[i];
        if (r == null) continue;
        // Read first, so other overrides already on the renderer's block survive.
        r.GetPropertyBlock(_block);
        _block.SetColor(ColorId, Color.Lerp(_ringColour[i], LockedRings, _grey));
        r.SetPropertyBlock(_block);
      }
    }

    private void Well(float dt)
    {
      float want = _locked ? 0f : _open ? 1f : GlowShut;
      // From full glow, going dark takes 0.4 s and lighting up takes 0.18 s.
      _glow = Mathf.MoveTowards(_glow, want, dt / (_locked ? DarkTime : GlowTime));
      // When the door moves the well darkens for an instant and blooms back.
      float alive = _glow * (1f - 0.7f * Pulse(_sinceSnap, SnapShut, RodBack));

      if (_emitter == null) return;
      var c = DimensionLook.Accent * alive;
      // Scaling the colour also scaled its alpha, so alpha is put back.
      c.a = 1f;
      var m = _emitter.material; // the shared family material, untouched
      if (m.HasProperty(ColorId)) m.SetColor(ColorId, c);
      if (m.HasProperty(TintId)) m.SetColor(TintId, c);
      if (m.HasProperty(EmissionId)) m.SetColor(EmissionId, c);
    }

    // 0, 1 at `up`, then back to 0 by `up + down`.
    private static float Pulse(float s, float up, float down)
    {
      // Negative time means not started yet, as for the staggered rings.
      if (s < 0f) return 0f;
      return s < up ? s / up : 1f - Mathf.SmoothStep(0f, 1f, (s - up) / down);
    }

    // 0 at 0, 1 at 1, a touch past 1 in the middle of the way: Back easing.
    private static float EaseBack(float t, float s)
    {
      // With s = 1.6 the peak is about 1.09, about 60% of the way. With s = 1.2 it is about 1.05.
      // The ends stay exactly 0 and 1.
      t = Mathf.Clamp01(t) - 1f;
      return t * t * ((s + 1f) * t + s) + 1f;
    }
  }
}
