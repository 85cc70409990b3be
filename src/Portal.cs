using UnityEngine;

namespace PortalGun;

/// <summary>
/// One end of a portal.
/// </summary>
internal sealed class Portal : IViewSurface
{
    public readonly GameObject OwnerPlayer;
    public readonly bool IsB;
    public readonly bool IsDoor;

    /// <summary>The dimension a Door's view shows.</summary>
    public Dimension Shows;

    private GameObject _go, _ghost;
    private MeshFilter _filter;
    private MeshRenderer _solid;
    private Material _material;
    private PortalLook _look;

    private MeshRenderer _view;
    private Material _viewMaterial;
    private Mesh _viewMesh;
    // The flat window's shape and how to re-shape it (PortalVisuals.SetViewWindow).
    private Vector2[] _viewUvs;
    private Vector3[] _viewVertices;
    private Vector2[] _opening;
    private Mesh _openLinked, _openInactive;

    public PortalPose Pose { get; private set; }
    public Portal Partner { get; private set; }
    public bool IsLinked => Partner != null;
    public Dimension Dimension { get; private set; }
    public PortalDims FullDims { get; private set; } = PortalShape.Standard;

    /// <summary>Our local copy is a ghost.</summary>
    public bool Ghosted { get; private set; }
    public bool IsMinePortal { get; private set; }

    /// <summary>
    /// What this end shows right now. During the reveal it is the part grown
    /// out so far; after that, the full size.
    /// </summary>
    public PortalDims Dims
    {
        get
        {
            // A negative start means no reveal is running. Only a round mine portal starts one, in
            // SetPose.
            if (_revealFrom < 0f) return FullDims;
            // Until the landing delay has passed t is negative, and the front is held at zero
            // below.
            float t = Time.time - _revealFrom;
            // After 0.35 s the reveal is cleared for good, so later reads return FullDims without
            // timing.
            if (t >= 0.35f) { _revealFrom = -1f; return FullDims; }
            // Every read in one frame shares one computation of the grown-out part.
            if (_revealedFrame != Time.frameCount)
            {
                _revealedFrame = Time.frameCount;
                _revealed = MineReveal.Revealed(FullDims, MineReveal.Front(Mathf.Max(0f, t), FullDims.HalfWidth));
            }
            return _revealed;
        }
    }
    private float _revealFrom = -1f;
    // Computed once a frame.
    private PortalDims _revealed;
    private int _revealedFrame = -1;

    public string RoleName => IsDoor ? "Door" : IsB ? "B" : "A";

    /// <summary>Has a view to window onto — linked and not Covered.</summary>
    public bool HasView => IsLinked && (_look == null || !_look.Covered);

    public PortalPose ExitPose => Partner.Pose;
    public float HalfWidth => FullDims.HalfWidth;
    public float HalfHeight => FullDims.HalfHeight;
    public Vector2 ExitScale => Vector2.one;
    public float ExitLift => Partner == null ? PortalVisuals.SurfaceOffset : Partner.Lift;
    // The frozen view's shape (PortalVisuals.SetViewWindow).
    private Vector4 _viewWindow = PortalVisuals.FullWindow;

    /// <summary>How far the portal sits off the surface.</summary>
    public float Lift { get; private set; } = PortalVisuals.SurfaceOffset;

    /// <summary>Whether this end is open to the given dimension.</summary>
    public bool OpenTo(Dimension dimension) => IsDoor || Dimension == dimension;

    public Portal(GameObject ownerPlayer, bool isB, PortalPose pose, bool ownedByViewer, float landingDelay = 0, bool minePortal = false, PortalDims? mineDims = null, bool door = false, Dimension dimension = Dimension.Real)
    {
        OwnerPlayer = ownerPlayer;
        IsB = isB;
        IsDoor = door;
        // A Door always sits in Real, and SetDimension never moves it.
        Dimension = door ? Dimension.Real : dimension;

        _go = new GameObject("Portal" + RoleName);
        _filter = _go.AddComponent<MeshFilter>();
        var renderer = _go.AddComponent<MeshRenderer>();
        _material = PortalVisuals.NewMaterial(door
            ? DimensionLook.Accent
            : PortalVisuals.ColourFor(ownedByViewer, isB));
        renderer.sharedMaterial = _material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        _solid = renderer;

        _look = PortalLook.Add(_go, _material);
        _look.OpeningChanged = SetOpening;

        // SetPose must run first: it sets FullDims, which sizes the solid mesh from SetPartner and
        // the ghost from SetGhost.
        SetPose(pose, landingDelay, minePortal, mineDims);
        // A Door links to itself.
        SetPartner(door ? this : null);
        SetGhost(!OpenTo(Dimensions.OfLocal));
    }

    public void SetDimension(Dimension dimension)
    {
        // A Door is open to every dimension, so its ghost state never changes here.
        if (IsDoor || dimension == Dimension) return;
        Dimension = dimension;
        SetGhost(!OpenTo(Dimensions.OfLocal));
    }

    /// <summary>
    /// Outside the viewer's dimension the portal shows only as a ghost outline.
    /// </summary>
    public void SetGhost(bool ghost)
    {
        // After Destroy, _go is null and this does nothing.
        if (ghost == Ghosted || _go == null) return;
        Ghosted = ghost;
        // The ghost is built only the first time it is needed, then toggled.
        if (ghost && _ghost == null) BuildGhost();
        _go.SetActive(!ghost);
        if (_ghost != null) _ghost.SetActive(ghost);
    }

    private void BuildGhost()
    {
        _ghost = new GameObject("Portal" + RoleName + "Ghost");
        _ghost.AddComponent<MeshFilter>().sharedMesh = PortalVisuals.InactiveMesh(FullDims);
        var renderer = _ghost.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = DimensionLook.GhostPortalMaterial();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        PlaceGhost();
    }

    private void PlaceGhost()
    {
        if (_ghost == null || _go == null) return;
        _ghost.transform.SetPositionAndRotation(_go.transform.position, _go.transform.rotation);
        _ghost.transform.localScale = _go.transform.localScale;
        // The ghost mesh is refitted as well, since its shape follows FullDims.
        _ghost.GetComponent<MeshFilter>().sharedMesh = PortalVisuals.InactiveMesh(FullDims);
    }

    public void SetPose(PortalPose pose, float landingDelay = 0, bool minePortal = false, PortalDims? mineDims = null)
    {
        Pose = pose;
        IsMinePortal = minePortal;
        // Given mine dims apply only to a mine portal. Otherwise the shape comes from
        // PortalShape.For.
        var dims = minePortal && mineDims.HasValue ? mineDims.Value : PortalShape.For(minePortal);
        // A change of shape needs new meshes, not just a new scale: a
        // widths-only re-fit of a round portal stretches the circle into an oval.
        bool shapeChanged = !dims.Equals(FullDims);
        // shapeChanged must be taken before this overwrites FullDims.
        FullDims = dims;
        // Only a round mine portal grows in, starting after the landing delay. Any other end shows
        // its full size at once.
        _revealFrom = minePortal && dims.Round
            ? Time.time + landingDelay
            : -1f;
        // Drops the cached reveal so the next Dims read recomputes it.
        _revealedFrame = -1;
        // A destroyed end still records its pose and dims, but has nothing to move.
        if (_go == null) return;

        // Lifted off the surface along its normal.
        Lift = PortalVisuals.LiftOver(pose, FullDims);
        _go.transform.SetPositionAndRotation(
            pose.Position + pose.Normal * Lift, pose.Rotation);
        _go.transform.localScale = new Vector3(FullDims.HalfWidth, FullDims.HalfHeight, 1f);
        PlaceGhost();

        if (shapeChanged)
        {
            if (_filter != null) _filter.sharedMesh = SolidMesh(IsLinked);
            if (_viewMesh != null)
            {
                // The view mesh is made for this end and destroyed here. The solid meshes from
                // PortalVisuals are never destroyed by this class.
                Object.Destroy(_viewMesh);
                _viewMesh = NewView();
                _view.GetComponent<MeshFilter>().sharedMesh = _viewMesh;
            }
        }

        if (_look != null)
        {
            // The look re-sizes and opens again.
            _look.Dims = FullDims;
            _look.Restart(landingDelay);
        }
    }

    public void SetPartner(Portal partner)
    {
        Partner = partner;
        if (_filter != null) _filter.sharedMesh = SolidMesh(partner != null);
        // An unlinked end shows no view.
        if (partner == null) ShowView(null);
    }

    /// <summary>The picture this end shows right now.</summary>
    public void ShowView(RenderTexture view) => ShowView(view, PortalVisuals.FullWindow);

    /// <summary>The picture this end shows, and the window through it.</summary>
    public void ShowView(RenderTexture view, Vector4 window)
    {
        // After Destroy nothing is shown, whatever view is passed.
        bool showing = view != null && _go != null;
        if (showing)
        {
            // The view child and its mesh are built only when the first picture arrives.
            if (_view == null) BuildViewObjects();
            _viewMaterial.mainTexture = view;
            // A Door's view is dressed for the dimension it shows.
            if (IsDoor) DimensionLook.DressDoorView(_viewMaterial, Shows);
            // The mesh is re-windowed only when the window actually changes.
            if (window != _viewWindow)
            {
                _viewWindow = window;
                PortalVisuals.SetViewWindow(_viewMesh, _viewUvs, _viewVertices, window);
            }
        }

        // Covered hides both the solid and the view. Otherwise exactly one of them is drawn.
        bool covered = _look != null && _look.Covered;
        if (_solid != null) _solid.enabled = !showing && !covered;
        if (_view != null) _view.enabled = showing && !covered;
    }
    
    /// <summary>
    /// The solid mesh for a linked or unlinked end, cut to the opening when
    /// there is one.
    /// </summary>
    private Mesh SolidMesh(bool linked) => _opening != null
        ? (linked ? _openLinked : _openInactive)
        : (linked ? PortalVisuals.LinkedMesh(FullDims) : PortalVisuals.InactiveMesh(FullDims));

    /// <summary>
    /// Rebuilds the solid and view meshes whenever the opening changes shape.
    /// </summary>
    private void SetOpening(Vector2[] opening)
    {
        _opening = opening;
        // The old torn meshes are destroyed first. A null opening leaves none, and SolidMesh falls
        // back to the plain shapes.
        DestroyOpeningMeshes();
        if (opening != null)
        {
            // The torn meshes are cut against FullDims as it stands now.
            _openLinked = PortalVisuals.NewOpeningFill("PortalLinkedTorn", opening, FullDims, 0.55f, 0.95f, 0.85f, 0.95f);
            _openInactive = PortalVisuals.NewOpeningFill("PortalInactiveTorn", opening, FullDims, 0.35f, 0.18f, 0.6f, 0.3f);
        }
        // The solid and the view are swapped together so both keep the same outline.
        if (_filter != null) _filter.sharedMesh = SolidMesh(IsLinked);
        if (_viewMesh != null)
        {
            Object.Destroy(_viewMesh);
            _viewMesh = NewView();
            _view.GetComponent<MeshFilter>().sharedMesh = _viewMesh;
        }
    }

    private Mesh NewView()
    {
        // The out parameters replace the stored UVs and vertices that SetViewWindow reshapes.
        var mesh = _opening != null
            ? PortalVisuals.NewOpeningView(_opening, FullDims, out _viewUvs, out _viewVertices)
            : PortalVisuals.NewViewMesh(FullDims, out _viewUvs, out _viewVertices);
        // Keep whatever window it was frozen through: a new mesh would otherwise
        // come back whole.
        if (_viewWindow != PortalVisuals.FullWindow)
            PortalVisuals.SetViewWindow(mesh, _viewUvs, _viewVertices, _viewWindow);
        return mesh;
    }

    private void DestroyOpeningMeshes()
    {
        if (_openLinked != null) Object.Destroy(_openLinked);
        if (_openInactive != null) Object.Destroy(_openInactive);
        _openLinked = _openInactive = null;
    }

    private void BuildViewObjects()
    {
        _viewMaterial = PortalVisuals.NewMaterial(Color.white);
        // Reset before NewView so a fresh mesh starts whole. ShowView then applies any window by
        // comparing against this value.
        _viewWindow = PortalVisuals.FullWindow;
        _viewMesh = NewView();
        _view = NewChild("View", _viewMesh, _viewMaterial, 0f, 0);
    }

    private MeshRenderer NewChild(string name, Mesh mesh, Material material, float forward, int order)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_go.transform, false);
        go.transform.localPosition = new Vector3(0, 0, forward);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.sortingOrder = order;
        // Starts hidden. ShowView decides when it is drawn.
        r.enabled = false;
        return r;
    }

    /// <summary>Plays the closing effect where this end stands.</summary>
    public void PlayClose()
    {
        if (_go == null) return;
        // Falls back to the unlinked colour if the material is gone.
        var colour = _material != null ? _material.color : PortalVisuals.ColourFor(false, IsB);
        // A null opening makes the close follow the plain outline of FullDims.
        PortalClose.Spawn(Pose, FullDims, colour, _opening, _look != null && _look.Simple);
    }

    public void Destroy()
    {
        // Every material and mesh made by this end is freed here. Once _go is cleared, later
        // SetPose, SetGhost, ShowView and PlayClose calls leave the scene untouched.
        Partner = null;
        if (_viewMaterial != null) Object.Destroy(_viewMaterial);
        _viewMaterial = null;
        if (_viewMesh != null) Object.Destroy(_viewMesh);
        _viewMesh = null;
        _view = null;
        DestroyOpeningMeshes();
        _look = null;
        _solid = null;
        if (_material != null) Object.Destroy(_material);
        if (_go != null) Object.Destroy(_go);
        _go = null;
        if (_ghost != null) Object.Destroy(_ghost);
        _ghost = null;
        _material = null;
        _filter = null;
    }
}
