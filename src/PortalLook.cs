namespace PortalGun;

using System;
using System.Linq;
using BepInEx.Configuration;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// The look of a Portal's edge, Torn or Simple, chosen by a setting.
/// Builds the Portal's tear once the shell has landed.
/// </summary>
public sealed class PortalLook : MonoBehaviour
{
    /// <summary>The look of a Portal: Torn or Simple.</summary>
    public enum Kind { Torn, Simple }

    private const string Section = "Portals";
    private static ConfigEntry<Kind> _look;
    private float _landed = -100f;
    private Material _colour;
    private bool _dirty;
    private Kind _kind;
    private Transform _frame;       // holds the world scale out, see Build
    private PortalTear _tear;
    private float _coverUntil;      // the shell covers the Portal until then
    private bool _covering;         // ...and hides us until then
    private bool _growing;

    /// <summary>The Opening's shape this Portal has.</summary>
    internal PortalDims Dims = PortalShape.Standard;

    /// <summary>
    /// The Portal's Opening has changed.
    /// </summary>
    internal System.Action<Vector2[]> OpeningChanged;
    public static void Init(ConfigFile config)
    {
        _look = config.Bind(Section, "PortalLook", Kind.Torn,
            "What every Portal looks like. Torn: the shot's impact tears a "
            + "hole in the surface, which flakes away like dry paint as it "
            + "ages. Simple: the same hole and impact without the cracks and "
            + "flaking, for low-end PCs. Only the look: every Portal has the "
            + "same shape and goes through the same way. Only changes what "
            + "you see, so players may differ. Portals already open change "
            + "at once.");
        // Open Portals take a new setting at once: Restyle marks each built one for a rebuild.
        _look.SettingChanged += (_, _) => Restyle();
    }

    /// <summary>The Look currently chosen.</summary>
    internal static Kind ChosenKind => Chosen;

    /// <summary>
    /// Sets the chosen Look, when it differs from the current one.
    /// </summary>
    internal static void Choose(Kind kind)
    {
        if (_look == null || _look.Value == kind) return;
        _look.Value = kind;
        Plugin.Log.LogInfo($"Portal look: {kind}");
    }

    /// <summary>
    /// The Look changed: every Portal of another look takes the new
    /// one, and those already built are rebuilt.
    /// </summary>
    private static void Restyle()
    {
        foreach (var portal in FindObjectsOfType<PortalLook>())
        {
            // Portals already of the chosen look are left alone. Unbuilt ones only take the new
            // kind and pick it up at their first Build.
            if (portal._kind == Chosen) continue;
            portal._kind = Chosen;
            if (portal._frame != null) portal._dirty = true;
        }
    }

    /// <summary>
    /// Torn until Init has bound the setting.
    /// </summary>
    private static Kind Chosen => _look != null ? _look.Value : Kind.Torn;

    /// <summary>Whether the choice is Simple: no cracks, no flaking.</summary>
    internal static bool SimpleChosen => Chosen == Kind.Simple;

    /// <summary>Whether this Portal is built Simple.</summary>
    internal bool Simple => _kind == Kind.Simple;

    internal static PortalLook Add(GameObject portal, Material colour)
    {
        var look = portal.AddComponent<PortalLook>();
        look._colour = colour;
        return look;
    }

    /// <summary>
    /// The portal changed places: the frame is cut again after the
    /// delay, and the Portal stays hidden while the shell covers it.
    /// </summary>
    internal void Restart(float delay)
    {
        // The look is taken again on every move, so a moved Portal always shows the current
        // choice.
        _kind = Chosen;
        _dirty = true;
        // The cover ends 0.1 s after landing. With a delay of 0.2 s, the frame is cut at +0.2 s
        // and shown at +0.3 s.
        _landed = Time.time + delay;
        _coverUntil = _landed + 0.1f;
        _covering = true;
        // Hidden before the old tear is cleared, so nothing shows between the move and the
        // landing.
        SetOwn(false);
        Clear();
    }

    internal bool Covered => _coverUntil > Time.time;

    /// <summary>Shows or hides the mesh; hiding also hides the View.</summary>
    private void SetOwn(bool on)
    {
        var mesh = GetComponent<MeshRenderer>();
        var view = transform.Find("View");
        var renderer = view != null ? view.GetComponent<Renderer>() : null;
        // Only hiding touches the View. Showing enables the mesh alone and leaves the View as it
        // stands.
        if (!on && renderer != null) renderer.enabled = false;
        if (mesh != null) mesh.enabled = on;
    }

    private void Update()
    {
        if (_covering && !Covered)
        {
            _covering = false;
            SetOwn(true);
        }
        // Build waits for the landing. Grow runs only on the frames after it, since Build calls
        // Grow itself on its own frame.
        if (_dirty && Time.time >= _landed) Build();
        else if (_growing) Grow();
        // Run every frame because Size may rescale the holder at any time; it does nothing while
        // the scale is unchanged.
        FitHolder();
        _tear?.Tick();
    }

    /// <summary>
    /// Cuts the frame and its tear once the shell has landed.
    /// </summary>
    private void Build()
    {
        _dirty = false;
        Clear();
        _frame = new GameObject("Edge").transform;
        // Local pose kept, so the frame sits on the holder's origin and plane.
        _frame.SetParent(transform, false);   // keep our scale out of lengths
        _frame.gameObject.layer = gameObject.layer;
        FitHolder();
        _tear = new PortalTear(_frame, _colour, transform, _landed,
            _kind == Kind.Simple, Dims);
        // Only a round Opening grows, and only when built within 0.35 s of landing. A later build,
        // such as after a Restyle, reports the full Opening at once.
        _growing = Dims.Round && Time.time - _landed < MineReveal.Duration;
        if (_growing) { Grow(); return; }
        OpeningChanged?.Invoke(_tear.Opening);
    }

    /// <summary>
    /// The round one's Opening widens from nothing over a third of a
    /// second; listeners see the growing Opening.
    /// </summary>
    private void Grow()
    {
        float age = Time.time - _landed;
        // Growing ends with one report of the full Opening, or null once the tear is gone.
        if (age >= MineReveal.Duration || _tear == null)
        {
            _growing = false;
            OpeningChanged?.Invoke(_tear?.Opening);
            return;
        }
        OpeningChanged?.Invoke(MineReveal.Clip(_tear.Opening,
            MineReveal.Front(age, Dims.HalfWidth)));
    }

    /// <summary>
    /// A portal's Size scales the holder it rides on. The frame stands
    /// as a child of the holder, so it is brought back unscaled, or the
    /// tear's width would be the scale once over.
    /// </summary>
    private void FitHolder()
    {
        if (_frame == null) return;
        var scale = transform.localScale;
        if (scale == _fitted) return;
        _fitted = scale;
        // A scale at or near zero leaves the frame as it is, rather than dividing by it. A holder
        // at (2, 0.5) gives a frame at (0.5, 2).
        if (scale.x > 0.0001f && scale.y > 0.0001f)
            _frame.localScale = new Vector3(1f / scale.x, 1f / scale.y, 1f);
    }
    private Vector3 _fitted;

    private void Clear()
    {
        if (_frame != null) Destroy(_frame.gameObject);
        _frame = null;
        // Zeroed so the next frame is always fitted, even when the holder's scale has not changed.
        _fitted = Vector3.zero;
        _tear?.Destroy();
        _tear = null;
        _growing = false;
    }

    private void OnDestroy() => Clear();
}
