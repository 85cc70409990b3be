/*
 * Draws what lies beyond each linked Portal or Map Teleporter and puts it on that surface, using
 * Unity's global camera events. Init binds the settings and hooks OnPreCull and OnPostRender. For
 * the viewer camera, OnPreCull runs once per frame: PlanViews and AddVisible fill the shared Views
 * list breadth first, each level after the last, and RenderViews walks that list backwards so
 * nested views exist before their parents draw. Level-1 textures are recorded in Shown and turned
 * solid again by OnPostRender or Tick. Tick also restores the near plane and frees idle textures,
 * or frees everything once no surfaces remain. Any exception sets _broken, which stops all further
 * view rendering.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalGun;

//Sees through linked Portals and Map Teleporters. Once per frame, before the player's camera culls, the views
//through the surfaces on screen are planned nearest first (and through those, up to the recursion depth),
//rendered deepest first by one hidden camera into pooled textures, and shown on the surfaces; after the
//player's own render the solid shapes are put back.
//
//Not handled: a scriptable render pipeline; Portals stay solid there.
internal static class PortalRendering
{
    //The view camera draws the local body on this layer and leaves the viewmodel layer out.
    private const int LocalBodyLayer = 16;
    private const int ViewmodelLayer = 8;

    //A view's eye distance to its Portal's plane is never taken as less than this.
    private const float MinEyeDistance = 0.01f;
    //Padding added to the near-clip computation so the clip plane is never exactly on a rendered
    //surface.
    private const float NearPad = 0.01f;

    /// <summary>
    /// Bound once by Init; each Value is read afresh every frame while planning, never cached.
    /// </summary>
    private static ConfigEntry<bool> _seeThrough;
    private static ConfigEntry<float> _resolutionScale;
    private static ConfigEntry<int> _recursionDepth;
    private static ConfigEntry<int> _maxViews;
    private static ConfigEntry<bool> _skipUnseen;
    private static ConfigEntry<bool> _fitResolution;

    //See nested Portals within this many Portal heights of each surface.
    private const float NestedRangeInHeights = 25f;
    //How long the pool keeps a view's texture after the last frame it needed one.
    private const float TextureIdleSeconds = 10f;
    //Within this many Portal heights of a Portal's plane its eye crop may narrow.
    private const float CropRangeInHeights = 1.5f;
    //Below this viewport extent (of a half) the crop applies.
    private const float CropBelow = 0.8f;
    //A crop's window is this many times the true window, so nothing inside it is snapped.
    private const float WindowTestScale = 1.06f;
    //Near-plane floor for the viewer camera while its eye is close to a Portal.
    private const float CloseNearPlane = 0.01f;

    /// <summary>
    /// Only the first _viewCount entries of Views are valid this frame. _rendered counts only views
    /// that need a render, and is what the per-frame budget is checked against.
    /// </summary>
    private static int _viewCount;
    private static int _rendered;
    /// <summary>
    /// High-water marks, used only to log a new record.
    /// </summary>
    private static int _mostViews;
    private static int _deepestLevel;
    private static bool _budgetLogged;
    /// <summary>
    /// A hidden, disabled camera that draws only when Render is called. PrepareCamera creates it
    /// lazily and ReleaseCamera destroys it.
    /// </summary>
    private static Camera _viewCamera;
    private static Skybox _viewSkybox;
    /// <summary>
    /// Non-null while GuardNearPlane has lowered this camera's near plane; _nearSaved holds the
    /// value to put back.
    /// </summary>
    private static Camera _nearCamera;
    private static float _nearSaved;
    private static bool _nearLogged;
    private static bool _cropLogged;
    private static bool _initialised;
    /// <summary>
    /// Set for the whole of RenderViews. The view camera's own Render fires the global camera
    /// events, and this flag makes both handlers return at once for those nested calls.
    /// </summary>
    private static bool _rendering;
    /// <summary>
    /// Set by the first exception in RenderViews and never cleared, so see-through stays off for
    /// the rest of the session.
    /// </summary>
    private static bool _broken;
    private static bool _pipelineChecked;
    private static bool _pipelineOk;
    /// <summary>
    /// The viewer whose culling mask was worked out into _viewMask. OnPostRender restores the solid
    /// shapes only after this camera's render.
    /// </summary>
    private static Camera _describedViewer;
    private static int _viewMask;
    /// <summary>
    /// Chosen by PipelineOk. AcquireTexture and Warm use it only after PipelineOk has run.
    /// </summary>
    private static RenderTextureFormat _format;
    /// <summary>
    /// Used only to log resolution changes. The pool matches sizes exactly, so a new height simply
    /// makes new textures.
    /// </summary>
    private static int _lastHeight;

    //How long a surface found in sight counts as seen without testing again.
    private const float SeenHoldSeconds = 0.4f;

    /// <summary>
    /// One planned render. Level 1 is a surface seen by the viewer itself. Because planning is
    /// breadth first, a view's nested views sit together at FirstChild..FirstChild+ChildCount-1,
    /// after it in the list.
    /// </summary>
    private sealed class View
    {
        public IViewSurface Surface;
        public int Level;
        public Dimension Dimension;                 //of the world looked into
        public int FirstChild;                      //index of this View's first nested view
        public int ChildCount;
        public Vector3 Position;                    //where the view camera stands, already past the shape
        public Quaternion Rotation;
        public Matrix4x4 Projection;
        public float Near;
        public float Far;
        public float FieldOfView;                   //its vertical field of view
        /// <summary>
        /// The rendered part of the surface as (minX, maxX, minY, maxY) in -1..1 of its half
        /// extents; FullWindow unless cropped.
        /// </summary>
        public Vector4 Window;
        public int Width;
        public int Height;
        public RenderTexture Texture;
        public MapTeleporter Murk;                  //the view is drawn into this instead
        public bool Reuse;                          //the Map Teleporter's last texture is shown again
    }

    /// <summary>
    /// RenderViews clears InUse at the start of each rendering frame. LastUsed drives the idle
    /// release in Tick.
    /// </summary>
    private sealed class PooledTexture
    {
        public RenderTexture Texture;
        public float LastUsed;
        public bool InUse;
    }

    /// <summary>
    /// Entries are reused from frame to frame. The list only grows.
    /// </summary>
    private static readonly List<View> Views = new List<View>();
    private static readonly List<PooledTexture> Pool = new List<PooledTexture>();

    //the frustum planes currently tested against. Fixed storage: this runs every frame, so it
    //allocates nothing.
    private static readonly Plane[] FrustumPlanes = new Plane[6];

    //the clipper's working arrays
    private static readonly Vector3[] ClipIn = new Vector3[12];
    /// <summary>
    /// Clipping a quad against four planes adds at most one vertex per plane, so eight vertices are
    /// the most that can occur.
    /// </summary>
    private static readonly Vector3[] ClipOut = new Vector3[12];

    /// <summary>
    /// Clamped to 0.5..4 each plan. It caps a view's width and sizes cropped views.
    /// </summary>
    private static float _viewerAspect = 16f / 9f;

    //surfaces showing a level-1 view this frame, so the viewer's own pass can put the solid shape back
    //over them.
    private static readonly List<IViewSurface> Shown = new List<IViewSurface>();

    //the world's Portals and the Map Teleporters' views, for the frame being planned.
    private static readonly List<IViewSurface> Surfaces = new List<IViewSurface>();

    //the nearest-first order of Surfaces, and the squared distances it sorts by.
    private static readonly List<int> Nearest = new List<int>();

    /// <summary>
    /// Indexed by position in Surfaces. When too small it is regrown to twice the surface count,
    /// and never shrunk.
    /// </summary>
    private static float[] _nearestDistance = new float[0];

    //surfaces are visited nearest first, so when there are more on screen than the budget allows, the
    //far ones are the ones left out.
    private static readonly Comparison<int> NearerFirst = (a, b) => _nearestDistance[a].CompareTo(_nearestDistance[b]);

    /// <summary>
    /// The frame last planned. The viewer can cull more than once in a frame, but views are planned
    /// and rendered only the first time.
    /// </summary>
    private static int _lastFrame = -1;

    //scratch for the sight test
    private static readonly RaycastHit[] SightHits = new RaycastHit[48];

    //whether a collider blocks sight, remembered by its instance id
    private static readonly Dictionary<int, bool> BlocksSight = new Dictionary<int, bool>();

    //surfaces found in sight, and until when that answer holds
    private static readonly Dictionary<long, float> SeenUntil = new Dictionary<long, float>();

    public static void Init(ConfigFile config)
    {
        // Binding twice or hooking the camera events twice would render every view twice per
        // frame.
        if (_initialised) return;
        _initialised = true;

        _seeThrough = config.Bind("Rendering", "SeeThroughPortals", true,
            "Linked Portals show the view out of their partner. Off: Portals are solid shapes.");
        _resolutionScale = config.Bind("Rendering", "PortalResolutionScale", 1f,
            new ConfigDescription("Resolution of each Portal's view as a fraction of the screen height. Lower is faster and blurrier.",
                new AcceptableValueRange<float>(0.25f, 1f)));
        _recursionDepth = config.Bind("Rendering", "PortalRecursionDepth", 3,
            new ConfigDescription("How many Portals deep you can see through Portals. 1: a Portal seen through a Portal is a solid shape. Portals at the last level are always solid.",
                new AcceptableValueRange<int>(1, 6)));
        _maxViews = config.Bind("Rendering", "PortalMaxViewsPerFrame", 12,
            new ConfigDescription("Upper limit on Portal views rendered per frame, over all levels. Nearer levels are served first; Portals left over stay solid.",
                new AcceptableValueRange<int>(1, 32)));
        _skipUnseen = config.Bind("Rendering", "SkipUnseenViews", true,
            "A Portal or Map Teleporter that is on screen but wholly behind walls gets no view rendered (each view draws the map once more). Turn off if one ever stays solid or black while you can see it.");
        _fitResolution = config.Bind("Rendering", "FitViewResolution", true,
            "A view is rendered at about the size its Portal or Map Teleporter has on screen, not at full screen height however far away it is. Off: every view the player sees directly is rendered at PortalResolutionScale.");

        Traversal.Init(config);

        // These events fire for every camera, including the hidden view camera. Both handlers
        // filter by camera and by _rendering.
        Camera.onPreCull += OnPreCull;
        Camera.onPostRender += OnPostRender;

        Plugin.Log.LogInfo(string.Format("Portal rendering: see-through {0}, resolution scale {1:F2}, ", _seeThrough.Value ? "on" : "off", _resolutionScale.Value)
                           + string.Format("recursion depth {0}, at most {1} views per frame", _recursionDepth.Value, _maxViews.Value));
    }

    /// <summary>
    /// Undoes whatever the last rendered frame left changed, solid shapes and the viewer's near
    /// plane, before the next frame. Neither restore then depends on OnPostRender having run for
    /// that camera.
    /// </summary>
    public static void Tick()
    {
        if (Shown.Count > 0) RestoreSolid();
        RestoreNearPlane();

        // With no Portals and no Map Teleporter views left, the camera, both sight caches and
        // every texture are freed. Otherwise only textures unused for TextureIdleSeconds are
        // freed.
        if (PortalManager.All.Count == 0 && MapTeleporters.ViewCount == 0)
        {
            if (_viewCamera != null) ReleaseCamera("no Portals left");
            // The two caches are cleared together, keyed on BlocksSight alone.
            if (BlocksSight.Count > 0)
            {
                BlocksSight.Clear();
                SeenUntil.Clear();
            }
            if (Pool.Count > 0) ReleaseTextures(false, "no Portals left");
        }
        else if (Pool.Count > 0)
        {
            ReleaseTextures(true, null);
        }
    }

    private static void OnPreCull(Camera cam)
    {
        if (_rendering) return;
        // Guards against the viewer culling more than once in a frame.
        if (Time.frameCount == _lastFrame) return;
        if (PortalManager.All.Count == 0 && MapTeleporters.ViewCount == 0) return;
        // ViewerCamera can return null. A null never equals a live camera here, so nothing is
        // planned then.
        if (cam != ViewerCamera()) return;

        _lastFrame = Time.frameCount;
        // This runs before the _broken and setting checks, so the close-range near-plane guard
        // still works when see-through is off, unsupported or broken.
        GuardNearPlane(cam);

        if (_broken || !_seeThrough.Value || !PipelineOk()) return;

        _rendering = true;
        try
        {
            RenderViews(cam);
        }
        catch (Exception e)
        {
            // Puts every surface planned this frame back to its solid shape. The view camera is
            // also detached from the texture it may have been drawing into.
            _broken = true;
            for (int i = 0; i < _viewCount; i++) Views[i].Surface?.ShowView(null, PortalVisuals.FullWindow);
            if (_viewCamera != null) _viewCamera.targetTexture = null;
            RestoreSolid();
            Plugin.Log.LogError(string.Format("Portal rendering failed and is switched off until restart (Portals stay solid): {0}", e));
        }
        finally
        {
            _rendering = false;
        }
    }

    private static void OnPostRender(Camera cam)
    {
        if (_rendering) return;
        // Each restore happens right after the camera it changed has drawn. Tick covers any frame
        // where that doesn't happen.
        if (cam == _nearCamera) RestoreNearPlane();
        if (Shown.Count > 0 && cam == _describedViewer) RestoreSolid();
    }

    /// <summary>
    /// Finds the nearest Portal plane the eye is in front of, within 1 m and within the shape's
    /// crop range, and lowers the viewer's near plane so the corners of the near rectangle stay in
    /// front of it. A near-plane corner lies near*sqrt(1+tanX²+tanY²) from the eye. With a 90°
    /// vertical FOV at 16:9, tanY=1 and tanX≈1.78, so the corner factor is ≈2.27. A Portal 0.1 m
    /// away then gives near = 0.8*0.1/2.27 ≈ 0.035.
    /// </summary>
    private static void GuardNearPlane(Camera viewer)
    {
        RestoreNearPlane();

        Vector3 eye = viewer.transform.position;
        float nearest = float.MaxValue;
        IReadOnlyList<Portal> portals = PortalManager.All;
        for (int i = 0; i < portals.Count; i++)
        {
            Vector3 local = portals[i].Pose.ToLocal(eye);
            // Distance is measured past the Portal's Lift, with a small extra margin.
            float distance = local.z - portals[i].Lift - 0.004f;
            // Skips eyes on or behind the plane, more than 1 m away, or no nearer than a Portal
            // already found.
            if (distance <= 0f || distance > 1f || distance >= nearest) continue;
            if (portals[i].Dims.Inside(local, CropRangeInHeights)) nearest = distance;
        }
        if (nearest == float.MaxValue) return;

        Matrix4x4 projection = viewer.projectionMatrix;
        float tanX = 1f / Mathf.Max(0.01f, Mathf.Abs(projection.m00));
        float tanY = 1f / Mathf.Max(0.01f, Mathf.Abs(projection.m11));
        float corner = Mathf.Sqrt(1f + tanX * tanX + tanY * tanY);
        float near = Mathf.Max(CloseNearPlane, 0.8f * nearest / corner);
        float saved = viewer.nearClipPlane;
        // The near plane is only ever lowered, never raised.
        if (near >= saved) return;

        _nearCamera = viewer;
        _nearSaved = saved;
        viewer.nearClipPlane = near;
        if (!_nearLogged)
        {
            _nearLogged = true;
            Plugin.Log.LogInfo(string.Format("Portal rendering: eye {0:F2} m from a Portal, viewer near plane {1:F2} -> {2:F3} m while this close (logged once)", nearest, saved, near));
        }
    }

    private static void RestoreNearPlane()
    {
        if (_nearCamera != null) _nearCamera.nearClipPlane = _nearSaved;
        _nearCamera = null;
    }

    private static void RestoreSolid()
    {
        for (int i = 0; i < Shown.Count; i++) Shown[i].ShowView(null, PortalVisuals.FullWindow);
        Shown.Clear();
    }

    /// <summary>
    /// Prefers the local player's active camera and falls back to Camera.main.
    /// </summary>
    private static Camera ViewerCamera()
    {
        FirstPersonController player = GameAccess.LocalPlayer();
        if (player != null && player.playerCamera != null && player.playerCamera.isActiveAndEnabled) return player.playerCamera;
        return Camera.main;
    }

    /// <summary>
    /// Checked once and cached, including a false result. It needs the built-in pipeline (no
    /// RenderPipelineAsset) and a portal shader with a _MainTex property for the view texture. The
    /// HDR view format is chosen here too.
    /// </summary>
    private static bool PipelineOk()
    {
        if (_pipelineChecked) return _pipelineOk;
        _pipelineChecked = true;

        RenderPipelineAsset pipeline = GraphicsSettings.currentRenderPipeline;
        Shader shader = PortalVisuals.Shader;
        bool textured = false;
        if (shader != null)
        {
            // A throwaway material is made only to ask the shader for _MainTex, and is destroyed
            // at once.
            Material probe = new Material(shader);
            textured = probe.HasProperty("_MainTex");
            UnityEngine.Object.Destroy(probe);
        }
        _format = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float)
            ? RenderTextureFormat.RGB111110Float
            : RenderTextureFormat.DefaultHDR;
        _pipelineOk = pipeline == null & textured;

        Plugin.Log.LogInfo("Portal rendering: pipeline = " + (pipeline == null ? "built-in" : "scriptable (" + pipeline.GetType().Name + ")") + ", "
                           + string.Format("shader = {0} (textured: {1}), view texture format = {2}, ", shader != null ? shader.name : "MISSING", textured, _format)
                           + string.Format("colour space = {0}", QualitySettings.activeColorSpace));
        if (pipeline != null)
            Plugin.Log.LogWarning("Portal rendering: a scriptable render pipeline is active, which this technique does not support; Portals stay solid.");
        else if (!textured)
            Plugin.Log.LogWarning("Portal rendering: no textured shader found in the build; Portals stay solid.");
        return _pipelineOk;
    }

    private static void RenderViews(Camera viewer)
    {
        // Every pooled texture becomes free again. AcquireTexture hands out each one to at most
        // one view this frame.
        for (int i = 0; i < Pool.Count; i++) Pool[i].InUse = false;

        Surfaces.Clear();
        IReadOnlyList<Portal> portals = PortalManager.All;
        // Portals first, then the Map Teleporters' views. AddVisible sorts its own order, so this
        // order does not matter.
        for (int i = 0; i < portals.Count; i++) Surfaces.Add(portals[i]);
        MapTeleporters.CollectViews(Surfaces);

        PlanViews(viewer);
        if (_viewCount == 0) return;

        PrepareCamera(viewer);
        Camera camera = _viewCamera;

        //deepest first: a view's nested views are rendered before it and shown on its surfaces while it renders
        for (int v = _viewCount - 1; v >= 0; v--)
        {
            View view = Views[v];
            // A Map Teleporter whose image is not due shows its last texture. That view never
            // counted toward the budget.
            if (view.Reuse)
            {
                view.Texture = view.Murk.MurkTexture;
                continue;
            }

            // Map Teleporter views draw into the teleporter's own target; every other view draws
            // into a pooled texture of exactly its size.
            view.Texture = view.Murk != null ? view.Murk.MurkTarget(view.Width, view.Height) : AcquireTexture(view.Width, view.Height);

            // Children were drawn earlier in this loop. Putting their textures on their surfaces
            // now makes them appear inside this parent's image, and setting Portal.Shows to the
            // child's dimension keeps that Portal's shown dimension in step.
            for (int k = 0; k < view.ChildCount; k++)
            {
                View child = Views[view.FirstChild + k];
                if (child.Surface is Portal childPortal) childPortal.Shows = child.Dimension;
                child.Surface.ShowView(child.Texture, child.Window);
            }

            camera.transform.SetPositionAndRotation(view.Position, view.Rotation);
            // Makes the transform just set take effect. FOV and aspect are set to match the
            // off-axis projection that is assigned last.
            camera.ResetWorldToCameraMatrix();
            camera.nearClipPlane = view.Near;
            camera.farClipPlane = view.Far;
            camera.aspect = (float)view.Width / view.Height;
            camera.fieldOfView = view.FieldOfView;
            camera.projectionMatrix = view.Projection;
            camera.targetTexture = view.Texture;

            ShadowQuality shadows = QualitySettings.shadows;
            // Shadows are dropped only for Map Teleporter views when MurkShadows is off. The
            // finally puts the quality setting back even if Render throws.
            bool noShadows = view.Murk != null && !MapTeleporters.MurkShadows && shadows != ShadowQuality.Disable;
            if (noShadows) QualitySettings.shadows = ShadowQuality.Disable;
            // The world is drawn as seen from the view's dimension. Both settings are reset to the
            // local dimension after the loop.
            DimensionLook.Show(view.Dimension);
            PaleLook.ViewDimension = view.Dimension;
            try
            {
                camera.Render();
            }
            finally
            {
                if (noShadows) QualitySettings.shadows = shadows;
            }

            if (view.Murk != null)
            {
                camera.targetTexture = null;
                // The teleporter's softened result, not the raw target, is what a parent or the
                // viewer shows.
                view.Texture = view.Murk.Soften();
            }

            // Children go solid again after their parent has drawn, so no nested view is left on a
            // surface when the viewer draws.
            for (int k = 0; k < view.ChildCount; k++)
                Views[view.FirstChild + k].Surface.ShowView(null, PortalVisuals.FullWindow);
        }

        camera.targetTexture = null;
        PaleLook.ViewDimension = null;
        DimensionLook.Show(Dimensions.OfLocal);

        // Only level-1 views stay on their surfaces for the viewer's pass. Each one is recorded in
        // Shown so OnPostRender or Tick can make it solid again.
        int deepest = 0;
        for (int v = 0; v < _viewCount; v++)
        {
            View view = Views[v];
            if (view.Level > deepest) deepest = view.Level;
            if (view.Level != 1) continue;
            if (view.Surface is Portal portal) portal.Shows = view.Dimension;
            view.Surface.ShowView(view.Texture, view.Window);
            Shown.Add(view.Surface);
        }

        // Logs only when a new record is set, not every frame.
        if (_viewCount > _mostViews || deepest > _deepestLevel)
        {
            _mostViews = Mathf.Max(_mostViews, _viewCount);
            _deepestLevel = Mathf.Max(_deepestLevel, deepest);
            Plugin.Log.LogInfo(string.Format("Portal rendering: {0} view(s) in one frame, deepest level {1} (new high; limits: depth {2}, {3} views)",
                _viewCount, deepest, _recursionDepth.Value, _maxViews.Value));
        }
    }

    private static void PlanViews(Camera viewer)
    {
        _viewCount = 0;
        _rendered = 0;
        // Clamped again to the same ranges the settings declare.
        int depth = Mathf.Clamp(_recursionDepth.Value, 1, 6);
        int budget = Mathf.Clamp(_maxViews.Value, 1, 32);
        // For example, a 1080 px viewer at scale 0.5 gives 540 px, kept within 64..4096.
        int height = Mathf.Clamp(Mathf.RoundToInt(viewer.pixelHeight * _resolutionScale.Value), 64, 4096);
        if (height != _lastHeight)
        {
            if (_lastHeight != 0)
                Plugin.Log.LogInfo(string.Format("Portal rendering: view resolution changed to {0} px high; view textures are rebuilt", height));
            _lastHeight = height;
        }
        _viewerAspect = Mathf.Clamp(viewer.aspect, 0.5f, 4f);

        GeometryUtility.CalculateFrustumPlanes(viewer, FrustumPlanes);
        // Level 1 has unlimited range. pixelScale is m11*height, so halfH*pixelScale/d is a
        // surface's full height in texture pixels at distance d.
        AddVisible(viewer.transform.position, 1, float.MaxValue, viewer.farClipPlane, height, budget, viewer.projectionMatrix.m11 * height, null);

        //breadth first: views added here are visited by this same loop
        for (int v = 0; v < _viewCount; v++)
        {
            View view = Views[v];
            // Set before AddVisible appends, so this view's children are exactly the views it adds
            // next.
            view.FirstChild = _viewCount;
            view.ChildCount = 0;
            // Map Teleporter views and views at the depth limit get no nested views.
            if (view.Level >= depth || view.Surface is MapTeleporter) continue;

            // Unity camera space looks down -z, hence the z flip. Combined with the view's
            // projection, it yields that view's frustum planes for the nested tests.
            Matrix4x4 worldToCamera = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(view.Position, view.Rotation, Vector3.one).inverse;
            GeometryUtility.CalculateFrustumPlanes(view.Projection * worldToCamera, FrustumPlanes);
            view.ChildCount = AddVisible(view.Position, view.Level + 1, NestedRangeInHeights, view.Far,
                Mathf.Max(64, view.Height >> 1), budget, view.Projection.m11 * view.Height, view);
        }
    }

    /// <summary>
    /// Adds every qualifying surface nearest first and returns how many were added. FrustumPlanes
    /// must already hold the planes of the camera at eye.
    /// </summary>
    private static int AddVisible(Vector3 eye, int level, float rangeInHeights, float far, int maxHeight, int budget, float pixelScale, View parent)
    {
        int added = 0;

        // Grows the array when needed.
        if (_nearestDistance.Length < Surfaces.Count) _nearestDistance = new float[Surfaces.Count * 2];
        Nearest.Clear();
        for (int i = 0; i < Surfaces.Count; i++)
        {
            Nearest.Add(i);
            _nearestDistance[i] = (Surfaces[i].Pose.Position - eye).sqrMagnitude;
        }
        Nearest.Sort(NearerFirst);

        for (int n = 0; n < Nearest.Count; n++)
        {
            IViewSurface surface = Surfaces[Nearest[n]];
            if (!surface.HasView) continue;

            Portal portal = surface as Portal;
            Dimension from = parent != null ? parent.Dimension : Dimensions.OfLocal;
            // A Portal that is not open from the dimension being looked out of is skipped.
            if (portal != null && !portal.OpenTo(from)) continue;

            PortalPose pose = surface.Pose;
            float halfW = surface.HalfWidth;
            float halfH = surface.HalfHeight;
            float range = rangeInHeights * halfH * 2f;
            Vector3 local = pose.ToLocal(eye);
            float distance = local.z - surface.Lift;
            // The eye must be in front of the surface plane past its Lift, and within range by
            // straight-line distance.
            if (distance <= 0f || local.sqrMagnitude > range * range) continue;
            if (!GeometryUtility.TestPlanesAABB(FrustumPlanes, BoundsOf(pose, halfW, halfH))) continue;

            MapTeleporter teleporter = surface as MapTeleporter;
            Vector4 window = PortalVisuals.FullWindow;
            bool cropped = false;
            // Cropping is only worked out at level 1, where FrustumPlanes are the viewer's own.
            if (level == 1)
            {
                if (!VisibleWindow(pose, halfW, halfH, surface.Lift, out Vector4 visible)) continue;
                float halfX = (visible.y - visible.x) * 0.5f;
                float halfY = (visible.w - visible.z) * 0.5f;
                // Only Portals are cropped, and only when the eye is within 1.5 Portal heights and
                // the visible part spans under 0.8 of a half in some axis. For example, visible x
                // from -1 to 0.4 spans 1.4, which gives halfX 0.7 and so a crop.
                if (teleporter == null && distance < halfH * 2f * CropRangeInHeights && (halfX < CropBelow || halfY < CropBelow))
                {
                    window = visible;
                    cropped = true;
                }
            }

            // The raycast sight test comes after the cheaper geometric tests.
            if (_skipUnseen.Value && !InSight(surface, parent, eye)) continue;

            bool reuse = teleporter != null && level == 1 && !teleporter.MurkDue;
            // Over budget the loop continues instead of stopping, so reused Map Teleporter views
            // further out are still added.
            if (!reuse && _rendered >= budget)
            {
                if (!_budgetLogged)
                {
                    _budgetLogged = true;
                    Plugin.Log.LogInfo(string.Format("Portal rendering: the per-frame limit of {0} views was reached at level {1}; further Portals stay solid (logged once)", budget, level));
                }
                continue;
            }

            if (_viewCount == Views.Count) Views.Add(new View());
            View view = Views[_viewCount++];
            view.Surface = surface;
            view.Level = level;
            view.Dimension = DimensionRule.Through(from, portal != null && portal.IsDoor);
            view.FirstChild = 0;
            view.ChildCount = 0;
            view.Texture = null;
            view.Murk = null;
            view.Reuse = reuse;
            if (!reuse) _rendered++;

            // The distance from the eye to the surface's bounding circle, floored at 0.05 so the
            // needed-size ratio below stays finite.
            float gap = Mathf.Max(Mathf.Sqrt(local.sqrMagnitude) - Mathf.Max(halfW, halfH), 0.05f);
            if (teleporter != null)
            {
                // 128 px at full scale, halved per level and never under 4. Scale 1 gives 128 at
                // level 1 and 64 at level 2.
                int murkMax = Mathf.Max(4, Mathf.RoundToInt(128f * Mathf.Min(1f, _resolutionScale.Value)) >> (level - 1));
                float seenFrom = Mathf.Max(Mathf.Sqrt(local.sqrMagnitude), 0.3f);
                view.Height = MapTeleporter.MurkHeightFor(halfH * pixelScale / seenFrom, murkMax);
            }
            else
            {
                view.Height = maxHeight;
            }

            // Halves the height while half of it still covers the on-screen need, with a 1.25
            // margin, and never goes below 64. From 1080 with a need of 200: 540 and then 270,
            // since 135 would fall short.
            if (teleporter == null && !cropped && _fitResolution.Value)
            {
                float needed = halfH * pixelScale / gap * 1.25f;
                while (view.Height > 64 && view.Height >> 1 >= needed) view.Height >>= 1;
            }

            // Width follows the surface's aspect, but is at least 32 px (4 for Map Teleporters)
            // and at most height times the viewer's aspect (at least 1).
            view.Width = Mathf.Clamp(Mathf.RoundToInt(view.Height * halfW / halfH), teleporter != null ? 4 : 32,
                Mathf.Max(4, Mathf.RoundToInt(view.Height * Mathf.Max(1f, _viewerAspect))));
            if (teleporter != null && level == 1) view.Murk = teleporter;

            if (cropped)
            {
                // When the cropped part is wider than 0.8 of its height in world units, the view
                // gets a full viewer-aspect width.
                if ((window.y - window.x) * halfW / ((window.w - window.z) * halfH) > 0.8f)
                    view.Width = Mathf.Clamp(Mathf.RoundToInt(view.Height * _viewerAspect), 32, 8192);
                if (!_cropLogged)
                {
                    _cropLogged = true;
                    Plugin.Log.LogInfo(string.Format("Portal rendering: eye {0:F2} m from a Portal, its view is rendered for the visible part only ", distance)
                                       + string.Format("({0:F0}% x {1:F0}% of the shape, {2}x{3}) (logged once)",
                                           (window.y - window.x) * 50f, (window.w - window.z) * 50f, view.Width, view.Height));
                }
            }

            view.Window = window;
            // Floors the eye distance so the near-plane ratio in SetFrustum never divides by zero.
            SetFrustum(view, local, Mathf.Max(distance, MinEyeDistance), far);
            added++;
        }
        return added;
    }

    /// <summary>
    /// Tests whether any of a jittered grid of points just in front of the surface can be reached
    /// by a ray from the eye that no blocking mesh stops. Grid cells are about 0.6 m, with 2..6 per
    /// axis: halfW 0.5 gives 2 columns and halfH 1 gives 4 rows. A positive answer is cached for
    /// SeenHoldSeconds; a negative one is not.
    /// </summary>
    private static bool InSight(IViewSurface surface, View parent, Vector3 eye)
    {
        long key = (long)RuntimeHelpers.GetHashCode(surface) << 32 | (uint)(parent != null ? RuntimeHelpers.GetHashCode(parent.Surface) : 0);
        float now = Time.unscaledTime;
        if (SeenUntil.TryGetValue(key, out float until) && now < until) return true;

        PortalPose pose = surface.Pose;
        float halfW = surface.HalfWidth;
        float halfH = surface.HalfHeight;
        float lift = surface.Lift + 0.05f;
        int cols = Mathf.Clamp(Mathf.CeilToInt(halfW * 2f / 0.6f), 2, 6);
        int rows = Mathf.Clamp(Mathf.CeilToInt(halfH * 2f / 0.6f), 2, 6);
        // Random offsets within each cell, so repeated tests sample different points.
        float jitterX = UnityEngine.Random.value;
        float jitterY = UnityEngine.Random.value;
        Vector3 forward = parent != null ? parent.Rotation * Vector3.forward : Vector3.zero;

        int tested = 0;
        bool seen = false;
        for (int row = 0; row < rows && !seen; row++)
        {
            for (int col = 0; col < cols && !seen; col++)
            {
                Vector3 point = pose.ToWorld(new Vector3(
                    ((col + jitterX) / cols * 2f - 1f) * halfW * 0.97f,
                    ((row + jitterY) / rows * 2f - 1f) * halfH * 0.97f,
                    lift));

                bool inView = true;
                // Only the four side planes, left, right, bottom and top, are tested; the near and
                // far planes are ignored.
                for (int p = 0; p < 4 && inView; p++) inView = FrustumPlanes[p].GetDistanceToPoint(point) >= 0f;
                if (!inView) continue;

                Vector3 from = eye;
                Vector3 dir = point - eye;
                float length = dir.magnitude;
                // Points this close to the eye count as seen without a ray.
                if (length < 0.3f)
                {
                    seen = true;
                    break;
                }
                dir /= length;

                //through a parent view, the ray starts at that view's near plane
                if (parent != null)
                {
                    float along = Vector3.Dot(dir, forward);
                    // A point not ahead of the parent view's direction is skipped and not counted
                    // as tested.
                    if (along < 0.001f) continue;
                    float skip = parent.Near / along;
                    // The point lies before the parent's near plane, so nothing can be drawn in
                    // front of it.
                    if (skip >= length - 0.1f)
                    {
                        seen = true;
                        break;
                    }
                    from = eye + dir * skip;
                    length -= skip;
                }

                tested++;
                // The ray stops 0.05 short of the sample point.
                seen = !Blocked(from, dir, length - 0.05f);
            }
        }

        // Returns false only when rays were cast and all of them were blocked. If no point was
        // tested, the surface counts as seen, but that answer is not cached.
        if (!seen && tested > 0) return false;
        if (seen)
        {
            // The cache is emptied wholesale rather than trimmed.
            if (SeenUntil.Count > 256) SeenUntil.Clear();
            SeenUntil[key] = now + SeenHoldSeconds;
        }
        return true;
    }

    /// <summary>
    /// Any one blocking collider among the hits is enough.
    /// </summary>
    private static bool Blocked(Vector3 from, Vector3 dir, float length)
    {
        int hits = Physics.RaycastNonAlloc(from, dir, SightHits, length, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits; i++)
        {
            if (Blocks(SightHits[i].collider)) return true;
        }
        return false;
    }

    //Only a static, non-convex mesh collider drawn by its own opaque renderer with the same mesh blocks sight.
    private static bool Blocks(Collider c)
    {
        if (c == null) return false;
        int id = c.GetInstanceID();
        if (BlocksSight.TryGetValue(id, out bool known)) return known;
        // The cache is emptied wholesale past 4096 entries.
        if (BlocksSight.Count > 4096) BlocksSight.Clear();

        bool blocks = false;
        if (c is MeshCollider mesh && !mesh.convex && mesh.sharedMesh != null && c.attachedRigidbody == null)
        {
            MeshFilter filter = c.GetComponent<MeshFilter>();
            MeshRenderer renderer = c.GetComponent<MeshRenderer>();
            if (filter != null && renderer != null && renderer.enabled && filter.sharedMesh == mesh.sharedMesh)
            {
                Material[] materials = renderer.sharedMaterials;
                blocks = materials.Length != 0;
                for (int i = 0; i < materials.Length; i++)
                {
                    // Unity's AlphaTest queue starts at 2450, so cut-out and transparent materials
                    // never block. A renderer with a missing material or no materials doesn't
                    // block either.
                    if (materials[i] == null || materials[i].renderQueue >= 2450) blocks = false;
                }
            }
        }
        BlocksSight[id] = blocks;
        return blocks;
    }

    /// <summary>
    /// World bounding box of the rotated rectangle: each axis's extent adds the absolute components
    /// of the half-width and half-height vectors, plus 0.05 padding.
    /// </summary>
    private static Bounds BoundsOf(PortalPose pose, float halfW, float halfH)
    {
        Vector3 right = pose.Rotation * Vector3.right * halfW;
        Vector3 up = pose.Up * halfH;
        Vector3 extents = new Vector3(
            Mathf.Abs(right.x) + Mathf.Abs(up.x),
            Mathf.Abs(right.y) + Mathf.Abs(up.y),
            Mathf.Abs(right.z) + Mathf.Abs(up.z)) + Vector3.one * 0.05f;
        return new Bounds(pose.Position, extents * 2f);
    }

    //The part of a surface inside the side planes of the frustum, as (minX, maxX, minY, maxY) in -1..1 of its
    //half extents; false when none of it is.
    private static bool VisibleWindow(PortalPose pose, float halfW, float halfH, float offset, out Vector4 window)
    {
        // The test quad is 6% larger, so edges near the frustum are not clipped hard.
        float testW = halfW * WindowTestScale;
        float testH = halfH * WindowTestScale;
        Vector3[] input = ClipIn;
        Vector3[] output = ClipOut;
        input[0] = pose.ToWorld(new Vector3(-testW, -testH, offset));
        input[1] = pose.ToWorld(new Vector3(testW, -testH, offset));
        input[2] = pose.ToWorld(new Vector3(testW, testH, offset));
        input[3] = pose.ToWorld(new Vector3(-testW, testH, offset));
        int count = 4;

        // Clips the quad against each side plane in turn, keeping points on the inner side and
        // adding edge crossings. The two buffers swap after each plane.
        for (int k = 0; k < 4 && count > 0; k++)
        {
            Plane plane = FrustumPlanes[k];
            int kept = 0;
            for (int i = 0; i < count; i++)
            {
                Vector3 a = input[i];
                Vector3 b = input[(i + 1) % count];
                float da = plane.GetDistanceToPoint(a);
                float db = plane.GetDistanceToPoint(b);
                if (da >= 0f) output[kept++] = a;
                // Edge crossing at t = da/(da-db), where the signed distance reaches zero.
                if ((da >= 0f) != (db >= 0f)) output[kept++] = a + (b - a) * (da / (da - db));
            }
            Vector3[] swap = input;
            input = output;
            output = swap;
            count = kept;
        }

        window = PortalVisuals.FullWindow;
        // Fewer than three points left means no visible area.
        if (count < 3) return false;

        float minX = float.MaxValue;
        float maxX = float.MinValue;
        float minY = float.MaxValue;
        float maxY = float.MinValue;
        for (int i = 0; i < count; i++)
        {
            Vector3 local = pose.ToLocal(input[i]);
            float x = local.x / halfW;
            float y = local.y / halfH;
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
        }
        // Pads by 0.03 and keeps each span at least 0.1 within -1..1. A clipped x range of
        // 0.95..1.02 becomes 0.9..1.
        minX = Mathf.Clamp(minX - 0.03f, -1f, 0.9f);
        maxX = Mathf.Clamp(maxX + 0.03f, minX + 0.1f, 1f);
        minY = Mathf.Clamp(minY - 0.03f, -1f, 0.9f);
        maxY = Mathf.Clamp(maxY + 0.03f, minY + 0.1f, 1f);
        window = new Vector4(minX, maxX, minY, maxY);
        return true;
    }

    //Places the view camera behind the exit, mirrored, with an off-axis frustum through the exit's window.
    private static void SetFrustum(View view, Vector3 eyeLocal, float distance, float far)
    {
        PortalPose exit = view.Surface.ExitPose;
        float halfW = view.Surface.HalfWidth;
        float halfH = view.Surface.HalfHeight;
        float lift = view.Surface.Lift;
        float exitLift = view.Surface.ExitLift;
        Vector2 scale = view.Surface.ExitScale;
        float uniform = Mathf.Sqrt(scale.x * scale.y);

        // Mirrors the eye through the exit: x flips, the eye goes behind the exit plane at the
        // same scaled distance, and the ExitScale components stretch it.
        Vector3 eye = new Vector3(-eyeLocal.x * scale.x, eyeLocal.y * scale.y, -(distance + lift) * uniform);
        // The near plane sits just past the exit surface, so nothing between the view camera and
        // the exit is drawn.
        float near = (distance + lift) * uniform + exitLift + NearPad;
        // Similar triangles: window edges measured at the surface's distance are scaled to the
        // near plane's distance.
        float toNear = near / (distance * uniform);
        Vector4 window = view.Window;
        halfW *= scale.x;
        halfH *= scale.y;
        // Left uses the window's max x because x is mirrored through the exit.
        float left = (-window.y * halfW - eye.x) * toNear;
        float right = (-window.x * halfW - eye.x) * toNear;
        float bottom = (window.z * halfH - eye.y) * toNear;
        float top = (window.w * halfH - eye.y) * toNear;

        view.Position = exit.ToWorld(eye);
        view.Rotation = exit.Rotation;
        view.Near = near;
        view.Far = Mathf.Max(far, near + 10f);
        // The vertical FOV of the off-axis frustum, clamped to 1..179 degrees.
        view.FieldOfView = Mathf.Clamp(2f * Mathf.Atan((top - bottom) * 0.5f / near) * Mathf.Rad2Deg, 1f, 179f);
        view.Projection = Matrix4x4.Frustum(left, right, bottom, top, near, view.Far);
    }

    /// <summary>
    /// Returns the first free pooled texture of exactly this size, recreating its contents if the
    /// GPU copy was lost. Otherwise it makes a new texture and pools it.
    /// </summary>
    private static RenderTexture AcquireTexture(int width, int height)
    {
        for (int i = 0; i < Pool.Count; i++)
        {
            PooledTexture pooled = Pool[i];
            if (pooled.InUse || pooled.Texture == null || pooled.Texture.width != width || pooled.Texture.height != height) continue;
            if (!pooled.Texture.IsCreated()) pooled.Texture.Create();
            pooled.InUse = true;
            pooled.LastUsed = Time.unscaledTime;
            return pooled.Texture;
        }

        // 24-bit depth and mipmaps, so a small distant surface samples its view smoothly.
        RenderTexture texture = new RenderTexture(width, height, 24, _format)
        {
            name = "PortalView",
            hideFlags = HideFlags.HideAndDontSave,
            useMipMap = true,
            autoGenerateMips = true
        };
        texture.filterMode = FilterMode.Trilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.anisoLevel = 4;
        texture.antiAliasing = 1;
        texture.Create();
        Pool.Add(new PooledTexture { Texture = texture, InUse = true, LastUsed = Time.unscaledTime });
        Plugin.Log.LogInfo(string.Format("Portal rendering: view texture created {0}x{1} {2} ({3} in the pool)", width, height, _format, Pool.Count));
        return texture;
    }

    /// <summary>
    /// Walks backwards because entries are removed in place. With onlyIdle set, textures used
    /// within TextureIdleSeconds are kept.
    /// </summary>
    private static void ReleaseTextures(bool onlyIdle, string reason)
    {
        int released = 0;
        for (int i = Pool.Count - 1; i >= 0; i--)
        {
            PooledTexture pooled = Pool[i];
            if (onlyIdle && Time.unscaledTime - pooled.LastUsed < TextureIdleSeconds) continue;
            if (pooled.Texture != null)
            {
                pooled.Texture.Release();
                UnityEngine.Object.Destroy(pooled.Texture);
            }
            Pool.RemoveAt(i);
            released++;
        }
        if (released > 0)
            Plugin.Log.LogInfo(string.Format("Portal rendering: {0} view texture(s) released ({1}), {2} left", released, reason ?? "unused", Pool.Count));
    }

    //Renders one small view from the viewer's position, so the first real view costs no more than the others.
    public static void Warm(Camera viewer)
    {
        if (viewer == null || !PipelineOk()) return;

        PrepareCamera(viewer);
        Camera camera = _viewCamera;
        // A temporary texture, always released in the finally.
        RenderTexture target = RenderTexture.GetTemporary(64, 64, 24, _format);
        try
        {
            camera.transform.SetPositionAndRotation(viewer.transform.position, viewer.transform.rotation);
            camera.ResetWorldToCameraMatrix();
            camera.ResetProjectionMatrix();
            camera.targetTexture = target;
            // Draws as the Pale dimension. The finally restores the local dimension even if Render
            // throws.
            DimensionLook.Show(Dimension.Pale);
            PaleLook.ViewDimension = Dimension.Pale;
            camera.Render();
        }
        finally
        {
            camera.targetTexture = null;
            PaleLook.ViewDimension = null;
            DimensionLook.Show(Dimensions.OfLocal);
            RenderTexture.ReleaseTemporary(target);
        }
    }

    private static void PrepareCamera(Camera viewer)
    {
        if (_viewCamera == null)
        {
            _viewCamera = new GameObject("PortalViewCamera") { hideFlags = HideFlags.HideAndDontSave }.AddComponent<Camera>();
            _viewCamera.enabled = false;
            _viewSkybox = null;
            Plugin.Log.LogInfo("Portal rendering: view camera created");
        }

        Camera camera = _viewCamera;
        // CopyFrom takes over every viewer setting, including enabled, culling mask and target, so
        // the following lines reapply what the view camera needs.
        camera.CopyFrom(viewer);
        camera.enabled = false;
        // Keeps only the viewer's depth texture flag.
        camera.depthTextureMode = viewer.depthTextureMode & DepthTextureMode.Depth;
        camera.rect = new Rect(0f, 0f, 1f, 1f);
        camera.allowMSAA = false;
        camera.allowDynamicResolution = false;
        camera.useOcclusionCulling = false;
        camera.stereoTargetEye = StereoTargetEyeMask.None;

        // Mirrors the viewer's Skybox component, or disables the copy when the viewer has none.
        Skybox skybox = viewer.GetComponent<Skybox>();
        if (skybox != null && skybox.enabled && skybox.material != null)
        {
            if (_viewSkybox == null) _viewSkybox = camera.gameObject.AddComponent<Skybox>();
            _viewSkybox.material = skybox.material;
            _viewSkybox.enabled = true;
        }
        else if (_viewSkybox != null)
        {
            _viewSkybox.enabled = false;
        }

        // The mask is worked out only when the viewer changes, and reapplied every time because
        // CopyFrom overwrote it.
        if (viewer != _describedViewer) Describe(viewer);
        camera.cullingMask = _viewMask;
    }

    //Works out the view camera's culling mask from the viewer's: the player's overlay cameras' layers and the
    //viewmodel layer are removed and the local body layer added.
    private static void Describe(Camera viewer)
    {
        _describedViewer = viewer;
        int mask = viewer.cullingMask;
        string others = "none";

        FirstPersonController player = GameAccess.LocalPlayer();
        if (player != null && viewer == player.playerCamera)
        {
            int overlays = 0;
            PlayerSetup setup = player.GetComponent<PlayerSetup>();
            Camera[] cameras = setup != null ? GameAccess.PlayerCameras(setup) : null;
            if (cameras != null)
            {
                others = "";
                for (int i = 0; i < cameras.Length; i++)
                {
                    Camera other = cameras[i];
                    if (other == null || other == viewer) continue;
                    // A camera drawing six or fewer layers is treated as an overlay, and its
                    // layers are left out of the views.
                    bool overlay = LayerCount(other.cullingMask) <= 6;
                    if (overlay) overlays |= other.cullingMask;
                    others += string.Format("[{0}] {1} mask 0x{2:X8} enabled={3}{4}; ",
                        i, other.name, other.cullingMask, other.enabled, overlay ? "" : " (not an overlay)");
                }
            }
            // & binds tighter than |, so the local body layer is added after the overlay and
            // viewmodel layers are removed.
            mask = mask & ~overlays & ~(1 << ViewmodelLayer) | (1 << LocalBodyLayer);
        }
        _viewMask = mask;

        Plugin.Log.LogInfo(string.Format("Portal rendering: viewer camera '{0}' fov {1:F0} near {2:F2} far {3:F0} ",
                               viewer.name, viewer.fieldOfView, viewer.nearClipPlane, viewer.farClipPlane)
                           + string.Format("clear {0} path {1} hdr {2} mask 0x{3:X8} ",
                               viewer.clearFlags, viewer.actualRenderingPath, viewer.allowHDR, viewer.cullingMask)
                           + "post-processing layer: " + (viewer.GetComponent("PostProcessLayer") != null ? "yes" : "no"));
        Plugin.Log.LogInfo("Portal rendering: other player cameras: " + others);
        Plugin.Log.LogInfo(string.Format("Portal rendering: view camera mask 0x{0:X8} (viewmodel layers removed, own body layer {1} added)", _viewMask, LocalBodyLayer));
    }

    private static int LayerCount(int mask)
    {
        int count = 0;
        // Each step clears the lowest set bit, so the loop runs once per set bit: 0b1011 takes
        // three steps.
        for (uint bits = (uint)mask; bits != 0u; bits &= bits - 1u) count++;
        return count;
    }

    private static void ReleaseCamera(string reason)
    {
        if (_viewCamera == null) return;
        // Detached from its target before being destroyed. Clearing _describedViewer makes the
        // next PrepareCamera work out the mask again.
        _viewCamera.targetTexture = null;
        UnityEngine.Object.Destroy(_viewCamera.gameObject);
        _viewCamera = null;
        _viewSkybox = null;
        _describedViewer = null;
        Plugin.Log.LogInfo("Portal rendering: view camera released (" + reason + ")");
    }
}
