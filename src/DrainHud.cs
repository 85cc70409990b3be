using HarmonyLib;
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PortalGun
{
  /// <summary>
  /// What being in the spirit world costs the person in it: the screen going apart,
  /// bleeding in from the edges.
  ///
  /// Its own canvas at its own layer: the viewmodel camera only draws the gun's
  /// layer, so a border on the main canvas would be behind the world and not on the gun.
  /// </summary>
  internal static class DrainHud
  {
    /// <summary>
    /// 16:9 at one texel per screen pixel-block, point filtered, so the border reads as coarse dead
    /// pixels.
    /// </summary>
    private const int W = 128, H = 72;
    private const float RedrawEvery = 0.05f; // twenty redraws a second

    private static readonly Color StuckMagenta = DimensionLook.SpiritGlow * 0.8f;
    private static readonly Color StuckCyan = new Color(0.32f, 0.72f, 0.68f); // between frost and teal
    /// <summary>
    /// Fixed seed. It drives only the shudder pixels, so their pattern is not tied to the layout
    /// seed.
    /// </summary>
    private static readonly System.Random Rng = new System.Random(11);
    private const float Flicker = 0.05f; // how far past the line a pixel can still be catching

    private static GameObject _root;
    private static Canvas _canvas;
    private static RawImage _image;
    private static Texture2D _tex;
    private static Color32[] _pixels;
    private static float[] _order;             // where each pixel is set in; low at the very edge, high in the middle
    private static byte[] _kind;               // which kind a pixel is
    private static bool _failed;               // built once that failed, so it is not tried again every drain
    private static float _nextDraw;

    private static float _shown;              // how far the border has faded in
    /// <summary>
    /// The host's value replaces this on the first drain.
    /// </summary>
    private static float _rampSeconds = 10f;
    private static float _ramp;               // how far the drain has ramped, 0 to 1
    /// <summary>
    /// Far enough in the past that no pulse is showing.
    /// </summary>
    private static float _pulseAt = -10f;     // and when the drain last happened to it
    private static float _pulseSize;          // how big the last tick was, 0 to 1
    private static float _previewRamp = -1f;  // -1 is no preview

    // The player's own health number, which the pink flood sits over.
    private static readonly AccessTools.FieldRef<PlayerHealth, HealthTween> TweenOf = AccessTools.FieldRefAccess<PlayerHealth, HealthTween>("tweenScript");
    private static readonly AccessTools.FieldRef<HealthTween, TMP_Text> TextOf = AccessTools.FieldRefAccess<HealthTween, TMP_Text>("text");
    private static readonly AccessTools.FieldRef<HealthTween, Color> FirstOf = AccessTools.FieldRefAccess<HealthTween, Color>("firstColor");
    private static readonly AccessTools.FieldRef<HealthTween, Color> LastOf = AccessTools.FieldRefAccess<HealthTween, Color>("lastColor");
    private static readonly Color GlitchCyan = new Color(0.4f, 1f, 0.95f);
    private static bool _tinted;              // whether the number is tinted right now
    private static HealthTween _tween;
    private static TMP_Text _hpText;

    public static void OnDrained(int playerId, float take, float ramp, float rampSeconds, float hpLeft)
    {
      if (playerId != ModePlayers.LocalId()) return;
      _ramp = Mathf.Clamp01(ramp);
      // Near-zero values are ignored, since this divides the ramp step in Tick.
      if (rampSeconds > 0.01f) _rampSeconds = rampSeconds;
      _pulseAt = Time.unscaledTime;
      // For example, a take of 2.5 makes a half pulse. Anything of 5 or more is full.
      _pulseSize = Mathf.Clamp01(take / 5f); // a tick of 5 is a full pulse
      DrainSound.Play(_ramp, Lost(hpLeft));
    }

    // How much of your life is gone — what pitches the sound up as it runs.
    // 0 at 100 health, 1 at 1 left.
    private static float Lost(float hp) => Mathf.Clamp01((100f - hp) / 99f);

    // A preview for testing: hold the border open at a ramp, and "tick" pulses the
    // screen; a third value is the health the sound is pitched for.
    public static string Preview(string arg)
    {
      string[] bits = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      // A negative value ends the preview. An unparsable value leaves it as it was. Values above 1
      // are clamped where they are used.
      if (bits.Length > 0 && float.TryParse(bits[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float held))
        _previewRamp = held;
      if (bits.Length > 1 && bits[1] == "tick")
      {
        _pulseAt = Time.unscaledTime;
        _pulseSize = 1f; // a whole pulse
        float hp = bits.Length > 2 && float.TryParse(bits[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float lost) ? lost : 100f;
        DrainSound.Play(Mathf.Clamp01(_previewRamp), Lost(hp));
      }
      _nextDraw = 0f; // a fresh preview is drawn at once
      return "ok Drain border " + (_previewRamp >= 0 ? "held at ramp " + Number(_previewRamp) : "from the host")
           + ", ramp now " + Number(_ramp);
    }

    private static string Number(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    // Per client, every frame. No canvas wakes unless something should be on it.
    public static void Tick()
    {
      bool inPale = Dimensions.OfLocal == Dimension.Pale;
      float dt = Time.unscaledDeltaTime;
      // Outside Pale the ramp always falls. Inside with the anchor up, it holds where it is rather
      // than falling.
      if (!inPale || Powerups.LocalLeft(PowerupKind.Anchor) <= 0f) // the anchor holds the drain off you
        _ramp = Mathf.MoveTowards(_ramp, inPale ? 1f : 0f, dt / _rampSeconds);
      // Once fully recovered, a stale pulse is cleared so it cannot replay.
      if (!inPale && _ramp <= 0f) _pulseAt = -10f;

      bool showing = inPale || _previewRamp >= 0; // a preview counts regardless
      float level = _previewRamp >= 0f ? Mathf.Clamp01(_previewRamp) : _ramp;
      bool present = showing && GameAccess.LocalPlayer() != null;
      // Fades in over 0.4 s but drops to 0 at once when there is nothing to show.
      _shown = present ? Mathf.MoveTowards(_shown, 1f, dt / 0.4f) : 0f;

      float since = Time.unscaledTime - _pulseAt;
      // Squared falloff over 0.9 s, starting at 0.4 for the smallest tick and 1 for a full one.
      float pulse = since >= 0f && since < 0.9f ? Mathf.Pow(1f - since / 0.9f, 2f) * Mathf.Lerp(0.4f, 1f, _pulseSize) : 0f;
      // The number strobes only above 0.45, which a take under about 0.42 never reaches.
      TintHealth(present ? pulse : 0f);

      if (_shown <= 0f)
      {
        if (_image != null && _image.enabled) _image.enabled = false;
        return;
      }
      if (!Build()) return;
      if (!AttachToCamera())
      {
        if (_image.enabled) _image.enabled = false; // no camera yet: nothing to draw on, so nothing drawn
        return;
      }
      if (!_image.enabled) _image.enabled = true;

      // The image is enabled or disabled every frame. Only the pixel redraw is throttled.
      if (Time.unscaledTime < _nextDraw) return;
      _nextDraw = Time.unscaledTime + RedrawEvery;
      Draw(level, pulse, _shown);
    }

    private static void Draw(float level, float pulse, float shown)
    {
      // Pixels whose order is below the line are set in: the edges first, the middle last.
      float line = Mathf.Lerp(0.1f, 0.32f, level);

      // Which noise step the pixels just past the line keep choosing for themselves,
      // so the border shimmers six times a second instead of sitting still.
      int step = (int)(Time.unscaledTime * 6f);

      for (int i = 0; i < _pixels.Length; i++)
      {
        float order = _order[i];
        bool set = order < line;

        // The band past the line catches now and then, less the farther out it is.
        if (!set && order < line + Flicker)
          set = Hash(i, step) < 0.2f * (1f - (order - line) / Flicker);

        Color c;
        float a;
        // A shudder needs an unset pixel within 0.08 past the line and a pulse over 0.3, with a
        // chance of pulse * 0.22. Rng is drawn only when the other tests fail.
        if (set || pulse <= 0.3f || order >= line + 0.08f || !(Rng.NextDouble() < pulse * 0.22))
        {
          if (!set)
          {
            c = Color.clear;
            a = 0f;
          }
          else
          {
            switch (_kind[i])
            {
              case 1: c = StuckMagenta; a = 0.55f; break;
              case 2: c = StuckCyan; a = 0.5f; break;
              case 3: c = new Color(0.8f, 0.8f, 0.8f); a = 0.45f; break;
              case 4: float g = 0.15f + 0.5f * Hash(i, step + 7); c = new Color(g, g, g); a = 0.5f; break;
              default: c = Color.black; a = 0.85f; break;
            }
            // ...dimmer nearer its own line, which is what lets the advance read as
            // an edge moving rather than a keyhole opening.
            a *= Mathf.Lerp(0.6f, 1f, Mathf.Clamp01((line - order) / 0.15f));
          }
        }
        else
        {
          // The shudder: a bright pixel out at the front for a frame.
          float g = 0.45f + 0.3f * (float)Rng.NextDouble();
          c = new Color(g, g, g);
          a = 0.55f;
        }
        a *= shown; // fades in with the drain and out after it, never a hard start or cut
        _pixels[i] = new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(a));
      }

      _tex.SetPixels32(_pixels);
      // The texture has no mip chain, so none are rebuilt.
      _tex.Apply(updateMipmaps: false);
    }

    /// <summary>
    /// Clamped so values over 1 cannot wrap the byte.
    /// </summary>
    private static byte ToByte(float f) => (byte)(Mathf.Clamp01(f) * 255f);

    // A value in [0,1] from a pixel and a step.
    private static float Hash(int i, int step)
    {
      unchecked
      {
        // Overflow is meant to wrap here. The result covers 0 to 1 inclusive.
        uint z = (uint)(i * 374761393 + step * 668265263);
        z = (z ^ (z >> 13)) * 1274126177u;
        return ((z ^ (z >> 16)) & 0xffff) / 65535f;
      }
    }

    // The camera that draws over the gun, found among the local player's children.
    private static bool AttachToCamera()
    {
      // Reused while it draws. If disabled or destroyed, it is searched for again.
      if (_canvas.worldCamera != null && _canvas.worldCamera.isActiveAndEnabled) return true;
      var player = GameAccess.LocalPlayer();
      Camera weaponCamera = null;
      if (player != null)
        foreach (var c in player.GetComponentsInChildren<Camera>())
          if (c.name == "WeaponCam") { weaponCamera = c; break; }
      if (weaponCamera == null) return false;

      int layer = -1;
      for (int i = 0; i < 32 && layer < 0; i++)
        if ((weaponCamera.cullingMask & (1 << i)) != 0) layer = i;
      if (layer < 0) return false;

      _canvas.renderMode = RenderMode.ScreenSpaceCamera;
      _canvas.worldCamera = weaponCamera;
      // Just past the near plane, so the border sits in front of the gun.
      _canvas.planeDistance = weaponCamera.nearClipPlane + 0.01f;
      _canvas.sortingOrder = 32000;
      _root.layer = layer;
      _image.gameObject.layer = layer;
      Plugin.Log.LogInfo($"Drain HUD: drawn by {weaponCamera.name} on layer {layer}");
      return true;
    }

    private static bool Build()
    {
      if (_root != null) return true;
      if (_failed) return false;
      try
      {
        // Survives scene loads and is never saved, so it is built once per session.
        _root = new GameObject("DrainHud") { hideFlags = HideFlags.HideAndDontSave };
        UnityEngine.Object.DontDestroyOnLoad(_root);

        _canvas = _root.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceCamera;

        var go = new GameObject("DeadPixels", typeof(RectTransform));
        go.transform.SetParent(_root.transform, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;

        _tex = new Texture2D(W, H, TextureFormat.RGBA32, mipChain: false)
        {
          wrapMode = TextureWrapMode.Clamp,
          filterMode = FilterMode.Point,
          hideFlags = HideFlags.HideAndDontSave
        };
        _pixels = new Color32[W * H];
        Order();

        _image = go.AddComponent<RawImage>();
        _image.texture = _tex;
        _image.raycastTarget = false;
        // Hidden until Tick has a camera to draw on.
        _image.enabled = false;
        return true;
      }
      catch (Exception e)
      {
        // Never retried after a failure, to avoid rebuilding on every drain.
        _failed = true;
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
        Plugin.Log.LogError("Drain HUD: could not be built: " + e);
        return false;
      }
    }

    private static void Order()
    {
      _order = new float[W * H];
      _kind = new byte[W * H];
      // Fixed seed, so the layout and pixel kinds are the same every run.
      var rnd = new System.Random(3);
      for (int y = 0; y < H; y++)
        for (int x = 0; x < W; x++)
        {
          int i = y * W + x;

          // Distance in from the edge: 0 on the edge, highest in the middle, so the
          // border grows in from the edges and reaches the middle last.
          float px = (x + 0.5f) / W * 2f - 1f, py = (y + 0.5f) / H * 2f - 1f;
          float sx = 1f - Mathf.Abs(px), sy = 1f - Mathf.Abs(py);
          float rect = Mathf.Min(sx, sy);
          // Partly round, partly the rectangle's own shape, so there is still an edge
          // running along each side rather than a keyhole opening.
          float round = 1f - Mathf.Sqrt((1f - sx) * (1f - sx) + (1f - sy) * (1f - sy)) / 1.4142f;
          float radial = Mathf.Lerp(rect, round, 0.45f) * 1.6f;
          float cloud = Mathf.PerlinNoise(x * 0.12f + 1.3f, y * 0.12f + 5.2f);
          // The cloud shifts order by ±0.11 and per-pixel jitter by ±0.06.
          _order[i] = radial + (cloud - 0.5f) * 0.22f + ((float)rnd.NextDouble() - 0.5f) * 0.12f;

          double r = rnd.NextDouble();
          // About 91% black, 2% magenta, 1% cyan, 1% frost and 5% grey static.
          _kind[i] = r < 0.91

              ? (byte)0 // black
              : r < 0.93
                  ? (byte)1  //magenta            
                  : r < 0.94
                      ? (byte)2  //cyan            
                      : r < 0.95 ? (byte)3 : (byte)4; // frost; grey static
        }
    }

    // A strong pulse strobes the health number between pink and cyan.
    private static void TintHealth(float pulse)
    {
      if (pulse <= 0.45f)
      {
        if (_tinted) Restore();
        return;
      }
      if (!FindHealthText()) return;
      // Eight swaps a second.
      var strobe = (int)(Time.unscaledTime * 8f) % 2 == 0 ? DimensionLook.SpiritGlow : GlitchCyan;
      SetHealthColour(Color.Lerp(GameColour(), strobe, 0.75f));
      _tinted = true;
    }

    /// <summary>
    /// Set only when reading the fields throws. A player without PlayerHealth is retried next time.
    /// </summary>
    private static bool _noHpText; // learn that there is none once

    private static bool FindHealthText()
    {
      if (_hpText != null) return true;
      if (_noHpText) return false;
      var player = GameAccess.LocalPlayer();
      var hp = player != null ? player.GetComponent<PlayerHealth>() : null;
      if (hp == null) return false;
      try
      {
        _tween = TweenOf(hp);
        _hpText = _tween != null ? TextOf(_tween) : null;
      }
      catch (Exception e)
      {
        Plugin.Log.LogWarning("Drain HUD: no HP number to tint: " + e.Message);
        _noHpText = true;
      }
      return _hpText != null;
    }

    // The colour the game has the number in right now, from how much is left in it
    // (the same blend the animator runs between firstColor and lastColor).
    private static Color GameColour()
    {
      float h = _tween != null ? _tween.health : 4f;
      // Health is taken on a 0 to 4 scale. For example, 1 left is 75% of the way to lastColor.
      return Color.Lerp(FirstOf(_tween), LastOf(_tween), 1f - h / 4f);
    }

    // Back to the game's own colour for the number.
    private static void Restore()
    {
      // Cleared even when there is no number to restore, so it is not retried every frame.
      _tinted = false;
      if (_hpText == null || _tween == null) return;
      SetHealthColour(GameColour());
    }

    private static void SetHealthColour(Color c)
    {
      _hpText.color = c;
      _hpText.outlineColor = c;
      // The glow colour goes on the shared font material, so every text using that material
      // changes with it.
      if (_hpText.fontSharedMaterial != null)
        _hpText.fontSharedMaterial.SetColor(ShaderUtilities.ID_GlowColor, c); // a colour change without this leaves the last outline in
    }
  }
}
