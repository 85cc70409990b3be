// Stand-in for UnityEngine's Camera (projection maths for real, render callbacks each frame, nothing drawn), Light, Skybox and the render settings.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [System.Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    [System.Flags] public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        static readonly List<Camera> all = new List<Camera>();
        static int _lastFrame = -1;
        internal static Color32 ScreenFill = new Color32(0, 0, 0, 255);
        readonly Dictionary<CameraEvent, List<CommandBuffer>> _buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        Matrix4x4? _projection, _worldToCamera;
        float? _aspect;

        public Camera() { all.Add(this); RenderLoop.Hook(); }
        internal override void Destroyed() { base.Destroyed(); all.Remove(this); }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        /// <summary>
        /// UsePlayerSettings always resolves to Forward here; Unity reads the path from the
        /// project's graphics settings.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public int pixelWidth => targetTexture != null ? targetTexture.width : Mathf.Max(1, Mathf.RoundToInt(Screen.width * rect.width));
        public int pixelHeight => targetTexture != null ? targetTexture.height : Mathf.Max(1, Mathf.RoundToInt(Screen.height * rect.height));
        public Rect pixelRect => targetTexture != null ? new Rect(0, 0, pixelWidth, pixelHeight) : new Rect(rect.x * Screen.width, rect.y * Screen.height, pixelWidth, pixelHeight);
        public float aspect { get => _aspect ?? (float)pixelWidth / pixelHeight; set => _aspect = value; }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (_projection != null) return _projection.Value;
                if (!orthographic) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
                float h = orthographicSize, w = h * aspect, n = nearClipPlane, f = farClipPlane;
                var m = Matrix4x4.identity;
                m.m00 = 1f / w; m.m11 = 1f / h; m.m22 = -2f / (f - n); m.m23 = -(f + n) / (f - n);
                return m;
            }
            set => _projection = value;
        }
        public void ResetProjectionMatrix() => _projection = null;
        /// <summary>
        /// Unlike Unity, there is no setter, so the matrix always follows the transform and
        /// ResetWorldToCameraMatrix has nothing to clear.
        /// </summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get => _worldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
        }
        public void ResetWorldToCameraMatrix() => _worldToCamera = null;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = worldToCameraMatrix.MultiplyPoint(position);
            Vector4 clip = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
            float w = Mathf.Abs(clip.w) < 1e-8f ? 1e-8f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 ViewportToScreenPoint(Vector3 position) { Rect r = pixelRect; return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z); }

        public static Camera main => all.FirstOrDefault(c => c != null && c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        public static Camera current { get; private set; }
        public static Camera[] allCameras => all.Where(c => c != null && c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray();
        public static int allCamerasCount => allCameras.Length;

        /// <summary>
        /// Buffers are only kept: Render never runs them, whereas Unity executes them at the given
        /// camera event.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!_buffers.TryGetValue(evt, out var list)) _buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (_buffers.TryGetValue(evt, out var list)) list.Remove(buffer); }

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; orthographic = other.orthographic;
            orthographicSize = other.orthographicSize; depth = other.depth; cullingMask = other.cullingMask; clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor; targetTexture = other.targetTexture; depthTextureMode = other.depthTextureMode; rect = other.rect;
            allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; useOcclusionCulling = other.useOcclusionCulling; renderingPath = other.renderingPath;
            _projection = other._projection; _aspect = other._aspect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        // Nothing is drawn: the callbacks run and the target is cleared to the background colour.
        public void Render()
        {
            Camera was = current;
            current = this;
            try
            {
                onPreCull?.Invoke(this);
                onPreRender?.Invoke(this);
                if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox)
                {
                    Color c = backgroundColor; c.a = 1f;
                    if (targetTexture != null) targetTexture.Fill = c; else ScreenFill = c;
                }
                onPostRender?.Invoke(this);
            }
            finally { current = was; }
        }

        // Once a frame, after LateUpdate: every enabled camera renders, texture targets first, then by depth.
        internal static void RenderAll()
        {
            if (_lastFrame == Time.frameCount) return;
            _lastFrame = Time.frameCount;
            foreach (Camera c in allCameras.OrderBy(c => c.targetTexture == null ? 1 : 0).ThenBy(c => c.depth))
                if (c != null && c.isActiveAndEnabled)
                    try { c.Render(); } catch (System.Exception e) { Debug.LogException(e); }
        }

        internal static bool AnySees(Bounds b, int layer)
        {
            var planes = new Plane[6];
            foreach (Camera c in all)
            {
                if (c == null || !c.isActiveAndEnabled || (c.cullingMask & (1 << layer)) == 0) continue;
                GeometryUtility.CalculateFrustumPlanes(c, planes);
                if (GeometryUtility.TestPlanesAABB(planes, b)) return true;
            }
            return false;
        }
    }

    public static class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);
        // Left, right, bottom, top, near, far, each facing into the frustum.
        public static void CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix, Plane[] planes)
        {
            Vector4 r0 = worldToProjectionMatrix.GetRow(0), r1 = worldToProjectionMatrix.GetRow(1), r2 = worldToProjectionMatrix.GetRow(2), r3 = worldToProjectionMatrix.GetRow(3);
            Vector4[] p = { r3 + r0, r3 - r0, r3 + r1, r3 - r1, r3 + r2, r3 - r2 };
            for (int i = 0; i < 6; i++)
            {
                float m = new Vector3(p[i].x, p[i].y, p[i].z).magnitude;
                if (m < 1e-12f) m = 1f;
                planes[i] = new Plane(new Vector3(p[i].x, p[i].y, p[i].z) / m, p[i].w / m);
            }
        }
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal;
                float reach = Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z;
                if (plane.GetDistanceToPoint(c) + reach < 0f) return false;
            }
            return true;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public sealed class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
    }

    public static class QualitySettings
    {
        /// <summary>
        /// vSyncCount is fixed at 1 with no setter, and the colour space is always Gamma; Unity
        /// lets vSyncCount be set and reports the project's colour space.
        /// </summary>
        public static int vSyncCount { get; } = 1;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ColorSpace activeColorSpace => ColorSpace.Gamma;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always true here; Unity answers by what the graphics device supports.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public static class Graphics
    {
        // Nothing is drawn.
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows) { }
        /// <summary>
        /// No image is copied. dest takes one colour only: the source render texture's Fill, or
        /// else what PixelAt(0, 0) gives, or default for a null source. Unity copies the whole
        /// texture on the GPU.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest != null) dest.Fill = source is RenderTexture rt ? rt.Fill : source != null ? source.PixelAt(0, 0) : default;
        }
    }
}
