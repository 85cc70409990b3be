using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalGun
{
    /// <summary>
    /// One of the map's teleporters seen as a portal: its flat black surface is the window, its
    /// exit point (or the window of another teleporter standing there) the far side. The window
    /// shows the exit as a coarse, flickering signal on a bed of rods that shots and bodies push in.
    /// </summary>
    internal sealed class MapTeleporter : IViewSurface, IShotPortal
    {
        /// <summary>The signal's rows, at the least, and one row more per this many screen pixels.</summary>
        public static float MurkBaseDetail = 16f;
        public static float MurkDetailEvery = 30f;

        /// <summary>How far the signal stands off the black surface.</summary>
        private const float FeedLift = 0.02f;
        private const float ExitGap = 0.02f;
        private const float SurfaceSlack = 0.08f;
        /// <summary>A rod every 10 cm, at most 48 along a side.</summary>
        private const float RodPitch = 0.1f;
        private const int MaxRods = 48;
        /// <summary>A size-1 dent: 0.35 m across its radius and 0.8 m deep.</summary>
        private const float DentRadius = 0.35f, DentDepth = 0.8f, MaxDepth = 1f;
        /// <summary>How fast a free rod comes back out, in metres a second.</summary>
        private const float ReturnSpeed = 0.5f;
        /// <summary>A flat thing counts as the window when its thickness is under this share of its sides.</summary>
        private const float Flatness = 0.1f;
        private const string FeedName = "TeleporterSignal";

        public readonly Teleporter Teleporter;
        public readonly Collider Trigger;
        public readonly string Name;
        public int Slot;

        public MeshRenderer Surface { get; private set; }
        public PortalPose Pose { get; private set; }
        public float HalfWidth { get; private set; }
        public float HalfHeight { get; private set; }
        public bool IsDrop { get; private set; }
        /// <summary>Where a body stands when it walks into the teleporter: the floor in front of the window.</summary>
        public Vector3 EntryAnchor { get; private set; }
        /// <summary>Another teleporter's window the exit point stands in front of, or null.</summary>
        public MapTeleporter ExitOpening { get; private set; }
        public int LastShownFrame { get; private set; } = -1;

        private float _centreHeight;
        private int _cols, _rows;
        private float[] _depth;
        private GameObject _feed;
        private MeshRenderer _feedRenderer;
        private Mesh _feedMesh;
        private Material _feedMaterial;
        private Vector3[] _vertices;
        private Vector2[] _uvs;
        private Color[] _colours;
        private RenderTexture _raw, _soft;
        private int _animatedFrame = -1;
        private float _animatedAt;
        private bool _debugLook;

        public MapTeleporter(Teleporter teleporter, Collider trigger)
        {
            Teleporter = teleporter;
            Trigger = trigger;
            Name = teleporter != null ? teleporter.name : "?";
            FromTrigger();
        }

        public bool Alive => Teleporter != null && Trigger != null && Teleporter.teleportPoint != null;
        public bool HasView => MapTeleporters.SeeThrough && Alive && Surface != null && !IsDrop;
        public float Lift => FeedLift;
        public float ExitLift => ExitOpening != null ? ExitOpening.Lift : 0f;
        public Vector2 ExitScale => ExitOpening != null
            ? new Vector2(ExitOpening.HalfWidth / HalfWidth, ExitOpening.HalfHeight / HalfHeight)
            : Vector2.one;

        /// <summary>The far side: the opening the exit point stands in front of, else a window at the
        /// exit point facing its way, as high over it as this window stands over its floor.</summary>
        public PortalPose ExitPose
        {
            get
            {
                if (ExitOpening != null && ExitOpening.Alive) return ExitOpening.Pose;
                if (!Alive) return Pose;
                Transform point = Teleporter.teleportPoint;
                var basis = new PortalPose(point.position, point.forward, point.up);
                return new PortalPose(point.position + basis.Up * _centreHeight, basis.Normal, basis.Up);
            }
        }

        public RenderTexture MurkTexture => _soft;

        /// <summary>Whether the signal is drawn afresh this frame: every MurkEvery frames, staggered by slot.</summary>
        public bool MurkDue => _soft == null || (Time.frameCount + Slot) % Mathf.Max(1, MapTeleporters.MurkEvery) == 0;

        /// <summary>The full path of a transform in its scene.</summary>
        public static string PathOf(Transform t)
        {
            if (t == null) return "(none)";
            var path = new StringBuilder(t.name);
            for (Transform p = t.parent; p != null; p = p.parent) path.Insert(0, p.name + "/");
            return path.ToString();
        }

        /// <summary>The signal's rows for a window about <paramref name="screenPixels"/> high on screen.</summary>
        public static int MurkHeightFor(float screenPixels, int max)
            => Mathf.Clamp(Mathf.RoundToInt(MurkBaseDetail + Mathf.Max(0f, screenPixels) / MurkDetailEvery), 4, Mathf.Max(4, max));

        /// <summary>Finds the flat renderer by the trigger that is the window, and works out the entry
        /// and the exit from it; without one the trigger itself stands in. Returns a line for the log.</summary>
        public string Measure(MeshRenderer[] renderers, int solid)
        {
            Bounds zone = Trigger.bounds;
            zone.Expand(1f);
            float bestScore = 0f;
            foreach (MeshRenderer r in renderers)
            {
                // Another teleporter's signal, gone at the end of this frame, is not a window.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || r.name == FeedName || !zone.Intersects(r.bounds)) continue;
                if (!Flat(r, out Vector3 centre, out Vector3 normal, out Vector3 up, out float halfW, out float halfH, out float thick)) continue;
                // No bigger than the trigger, or it is the wall the teleporter stands in.
                if (Mathf.Max(halfW, halfH) > Trigger.bounds.extents.magnitude + 0.5f) continue;
                float score = halfW * halfH / (1f + (centre - Trigger.bounds.center).sqrMagnitude);
                if (score <= bestScore) continue;
                bestScore = score;
                Surface = r;
                Vector3 facing = Facing(centre, normal, solid);
                Pose = new PortalPose(centre + facing * thick, facing, up);
                HalfWidth = halfW;
                HalfHeight = halfH;
            }

            if (Surface == null) FromTrigger();
            IsDrop = Pose.Normal.y > 0.7f;
            Vector3 front = Pose.Position + Pose.Normal * 0.5f;
            EntryAnchor = Mathf.Abs(Pose.Normal.y) >= 0.7f ? Pose.Position
                : Physics.Raycast(front, Vector3.down, out RaycastHit floor, HalfHeight + 3f, solid, QueryTriggerInteraction.Ignore)
                    ? floor.point
                    : new Vector3(front.x, Trigger.bounds.min.y, front.z);
            _centreHeight = Mathf.Max(0f, Vector3.Dot(Pose.Position - EntryAnchor, Pose.Up));
            if (Surface != null && !IsDrop) MakeRods();

            string where = $"'{Name}' ({PathOf(Teleporter.transform)})";
            return Surface == null
                ? $"{where}: no flat surface by its trigger, the trigger stands in ({HalfWidth * 2f:F1}x{HalfHeight * 2f:F1} m){(IsDrop ? ", a Drop" : "")}"
                : $"{where}: surface '{Surface.name}' {HalfWidth * 2f:F1}x{HalfHeight * 2f:F1} m at {Pose.Position:F1} facing {Pose.Normal:F2}"
                  + (IsDrop ? ", a Drop" : $", {_cols}x{_rows} rods") + $", exit at {Teleporter.teleportPoint.position:F1}";
        }

        /// <summary>Whether the renderer is a flat panel: its middle, thin axis, up, half sides and half thickness.</summary>
        private static bool Flat(MeshRenderer r, out Vector3 centre, out Vector3 normal, out Vector3 up, out float halfW, out float halfH, out float thick)
        {
            centre = normal = up = Vector3.zero;
            halfW = halfH = thick = 0f;
            MeshFilter filter = r.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) return false;
            Transform t = r.transform;
            Bounds mesh = filter.sharedMesh.bounds;
            Vector3 scale = t.lossyScale;
            float[] extent = { mesh.extents.x * Mathf.Abs(scale.x), mesh.extents.y * Mathf.Abs(scale.y), mesh.extents.z * Mathf.Abs(scale.z) };
            Vector3[] axes = { t.right, t.up, t.forward };
            int thin = extent[0] <= extent[1] && extent[0] <= extent[2] ? 0 : extent[1] <= extent[2] ? 1 : 2;
            int a = (thin + 1) % 3, b = (thin + 2) % 3;
            if (extent[thin] > Flatness * Mathf.Min(extent[a], extent[b]) || extent[thin] > 0.15f
                || extent[a] < 0.3f || extent[b] < 0.3f) return false;
            // The side nearest the vertical is the window's up; a window in a floor takes its longer side.
            bool aUp = Mathf.Abs(axes[a].y) > Mathf.Abs(axes[b].y) + 0.01f
                       || (Mathf.Abs(axes[a].y) <= 0.01f && Mathf.Abs(axes[b].y) <= 0.01f && extent[a] >= extent[b]);
            int upAxis = aUp ? a : b, across = aUp ? b : a;
            normal = axes[thin];
            up = axes[upAxis];
            halfW = extent[across];
            halfH = extent[upAxis];
            thick = extent[thin];
            centre = t.TransformPoint(mesh.center);
            return true;
        }

        /// <summary>The window faces its trigger; level with it, the side with nothing solid close by.</summary>
        private Vector3 Facing(Vector3 centre, Vector3 normal, int solid)
        {
            float toward = Vector3.Dot(Trigger.bounds.center - centre, normal);
            if (Mathf.Abs(toward) > 0.02f) return toward > 0f ? normal : -normal;
            return Physics.Raycast(centre + normal * 0.05f, normal, 1f, solid, QueryTriggerInteraction.Ignore) ? -normal : normal;
        }

        /// <summary>Without a surface the trigger's box is the window, on the face a body walks into:
        /// its top when the box is flat, else the face across its thinner side toward the
        /// teleporter's forward.</summary>
        private void FromTrigger()
        {
            Surface = null;
            if (Trigger == null) return;
            Bounds box = Trigger.bounds;
            Vector3 size = box.size;
            if (size.y <= size.x && size.y <= size.z)
            {
                Pose = new PortalPose(box.center + Vector3.up * box.extents.y, Vector3.up, Vector3.forward);
                HalfWidth = size.x * 0.5f;
                HalfHeight = size.z * 0.5f;
                return;
            }
            Vector3 axis = size.x <= size.z ? Vector3.right : Vector3.forward;
            Vector3 facing = Teleporter != null ? Teleporter.transform.forward : axis;
            Vector3 normal = Vector3.Dot(facing, axis) >= 0f ? axis : -axis;
            Pose = new PortalPose(box.center + normal * Vector3.Dot(box.extents, axis), normal, Vector3.up);
            HalfWidth = (size.x <= size.z ? size.z : size.x) * 0.5f;
            HalfHeight = size.y * 0.5f;
        }

        /// <summary>Looks for another window the exit point stands in front of, facing out of it.
        /// Returns a line for the log when there is one.</summary>
        public string FindExitOpening(List<MapTeleporter> all)
        {
            ExitOpening = null;
            if (!Alive) return null;
            Transform point = Teleporter.teleportPoint;
            float nearest = 3f;
            foreach (MapTeleporter other in all)
            {
                if (other == this || other.Surface == null || other.IsDrop || !other.Alive) continue;
                Vector3 local = other.Pose.ToLocal(point.position);
                if (local.z < -0.2f || Mathf.Abs(local.x) > other.HalfWidth + 0.5f || Mathf.Abs(local.y) > other.HalfHeight + 1f) continue;
                if (Vector3.Dot(other.Pose.Normal, point.forward) < 0.5f || local.magnitude >= nearest) continue;
                nearest = local.magnitude;
                ExitOpening = other;
            }
            return ExitOpening == null ? null
                : $"'{Name}' comes out in front of [{ExitOpening.Slot}] '{ExitOpening.Name}': its view looks out through that window";
        }

        // ---- the window ----

        /// <summary>Whether a point lies over the window, in front of it; <paramref name="point"/> is
        /// where it meets the window.</summary>
        public bool OnWindow(Vector3 world, out Vector3 point)
        {
            Vector3 local = Pose.ToLocal(world);
            point = Pose.ToWorld(new Vector3(Mathf.Clamp(local.x, -HalfWidth, HalfWidth), Mathf.Clamp(local.y, -HalfHeight, HalfHeight), 0f));
            return local.z >= -0.05f && local.z <= 2.5f
                   && Mathf.Abs(local.x) <= HalfWidth + 0.3f && Mathf.Abs(local.y) <= HalfHeight + 0.3f;
        }

        /// <summary>Whether a body's centre is at the window, close enough to be walking into it.</summary>
        public bool BodyAt(Vector3 centre, out Vector3 point)
        {
            Vector3 local = Pose.ToLocal(centre);
            point = Pose.ToWorld(new Vector3(Mathf.Clamp(local.x, -HalfWidth, HalfWidth), Mathf.Clamp(local.y, -HalfHeight, HalfHeight), 0f));
            float r = PortalShape.PlayerRadius;
            return Alive && local.z >= -0.2f && local.z <= r + 0.6f
                   && Mathf.Abs(local.x) <= HalfWidth + r && Mathf.Abs(local.y) <= HalfHeight + PortalShape.PlayerHeight * 0.5f;
        }

        /// <summary>Something went through at this point: the window keeps its shape, and the window
        /// it came out of does too.</summary>
        public void BodyThrough(Vector3 point, float size, float tall, string what)
        {
            if (!Hit(point, size, tall, true)) return;
            Plugin.Log.LogInfo($"Teleporters: {what} went through '{Name}' at {point:F1}");
            if (ExitOpening == null) return;
            Vector3 at = point, heading = -Pose.Normal;
            Carry(ref at, ref heading);
            MapTeleporters.Dent(at, size, tall, this, true);
        }

        /// <summary>
        /// Pushes the rods in around a point on the window: a round bowl for a shot, a flat-bottomed
        /// hole for a body, <paramref name="tall"/> times as high as it is wide. False off the window
        /// or while it has no rods.
        /// </summary>
        public bool Hit(Vector3 point, float size, float tall, bool body)
        {
            if (_depth == null || !OnWindow(point, out Vector3 on)) return false;
            Vector3 at = Pose.ToLocal(on);
            float rx = DentRadius * size, ry = rx * Mathf.Max(0.1f, tall), deep = Mathf.Min(DentDepth * size, MaxDepth);
            float w = HalfWidth * 2f / _cols, h = HalfHeight * 2f / _rows;
            for (int j = 0; j < _rows; j++)
            {
                float dy = (-HalfHeight + (j + 0.5f) * h - at.y) / ry;
                for (int i = 0; i < _cols; i++)
                {
                    float dx = (-HalfWidth + (i + 0.5f) * w - at.x) / rx;
                    float d = dx * dx + dy * dy;
                    if (d >= 1f) continue;
                    float push = body ? deep * Mathf.Clamp01((1f - d) * 4f) : deep * (1f - d);
                    int k = j * _cols + i;
                    _depth[k] = Mathf.Max(_depth[k], push);
                }
            }
            return true;
        }

        public string DescribeRods()
        {
            if (_depth == null) return $"'{Name}' has no rods ({(Surface == null ? "no surface" : "a Drop")})";
            int pushed = 0;
            float deepest = 0f;
            foreach (float d in _depth)
            {
                if (d > 0.001f) pushed++;
                deepest = Mathf.Max(deepest, d);
            }
            return $"'{Name}': {_cols}x{_rows} rods, {pushed} pushed in, deepest {deepest:F2} m, dents {(MapTeleporters.HoldDents ? "held in" : "coming back out")}, "
                   + (_feedMesh == null ? "feed not built" : $"feed of {_vertices.Length} vertices, last shown {(LastShownFrame < 0 ? "never" : (Time.frameCount - LastShownFrame) + " frame(s) ago")}");
        }

        private void MakeRods()
        {
            _cols = Mathf.Clamp(Mathf.RoundToInt(HalfWidth * 2f / RodPitch), 2, MaxRods);
            _rows = Mathf.Clamp(Mathf.RoundToInt(HalfHeight * 2f / RodPitch), 2, MaxRods);
            _depth = new float[_cols * _rows];
        }

        // ---- the view ----

        public void ShowView(RenderTexture view, Vector4 window)
        {
            bool showing = view != null && _depth != null && Alive;
            if (showing)
            {
                if (_feed == null) BuildFeed();
                _feedMaterial.mainTexture = view;
                LastShownFrame = Time.frameCount;
                Animate();
            }
            if (_feedRenderer != null) _feedRenderer.enabled = showing;
            if (Surface != null) Surface.enabled = !showing;
        }

        /// <summary>The small texture the view camera draws the exit into, kept while its size holds.</summary>
        public RenderTexture MurkTarget(int width, int height)
        {
            if (_raw != null && _raw.width == width && _raw.height == height) return _raw;
            Release(ref _raw);
            _raw = new RenderTexture(width, height, 16) { name = "TeleporterMurk", hideFlags = HideFlags.HideAndDontSave };
            _raw.filterMode = FilterMode.Point;
            _raw.wrapMode = TextureWrapMode.Clamp;
            _raw.Create();
            return _raw;
        }

        /// <summary>Spreads the coarse drawing over a texture twice its size, filtered, and keeps it as
        /// the texture shown until the next drawing.</summary>
        public RenderTexture Soften()
        {
            if (_raw == null) return _soft;
            if (_soft == null || _soft.width != _raw.width * 2 || _soft.height != _raw.height * 2)
            {
                Release(ref _soft);
                _soft = new RenderTexture(_raw.width * 2, _raw.height * 2, 0) { name = "TeleporterSignal", hideFlags = HideFlags.HideAndDontSave };
                _soft.filterMode = FilterMode.Bilinear;
                _soft.wrapMode = TextureWrapMode.Clamp;
                _soft.Create();
            }
            Graphics.Blit(_raw, _soft);
            return _soft;
        }

        /// <summary>Puts the debug look on or off as the setting now says.</summary>
        public void ApplyLook()
        {
            _debugLook = MapTeleporters.MurkDebug;
            _animatedFrame = -1;
            if (_feedMaterial != null) _feedMaterial.color = _debugLook ? new Color(0.8f, 1f, 0.8f, 1f) : Color.white;
        }

        public void Dispose()
        {
            if (Surface != null) Surface.enabled = true;
            if (_feed != null) Object.Destroy(_feed);
            if (_feedMesh != null) Object.Destroy(_feedMesh);
            if (_feedMaterial != null) Object.Destroy(_feedMaterial);
            Release(ref _raw);
            Release(ref _soft);
            _feed = null;
            _feedRenderer = null;
            _feedMesh = null;
            _feedMaterial = null;
        }

        private static void Release(ref RenderTexture texture)
        {
            if (texture == null) return;
            texture.Release();
            Object.Destroy(texture);
            texture = null;
        }

        private void BuildFeed()
        {
            _feed = new GameObject(FeedName);
            _feed.transform.SetPositionAndRotation(Pose.Position, Pose.Rotation);
            int count = _cols * _rows * 4;
            _vertices = new Vector3[count];
            _uvs = new Vector2[count];
            _colours = new Color[count];
            var triangles = new int[_cols * _rows * 6];
            for (int k = 0, v = 0, t = 0; k < _cols * _rows; k++, v += 4, t += 6)
            {
                triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
                triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
            }
            _feedMesh = new Mesh { name = FeedName, hideFlags = HideFlags.HideAndDontSave };
            _feedMesh.MarkDynamic();
            _feedMesh.vertices = _vertices;
            _feedMesh.triangles = triangles;
            _feedMaterial = PortalVisuals.NewMaterial(Color.white);
            _feedMaterial.name = FeedName;
            _feed.AddComponent<MeshFilter>().sharedMesh = _feedMesh;
            _feedRenderer = _feed.AddComponent<MeshRenderer>();
            _feedRenderer.sharedMaterial = _feedMaterial;
            _feedRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _feedRenderer.receiveShadows = false;
            _feedRenderer.enabled = false;
            ApplyLook();
        }

        /// <summary>
        /// Once a frame while shown: free rods come back out (unless dents are held), and the signal
        /// flickers rod by rod, one band of rows torn sideways. Pushed-in rods sit back and darken.
        /// </summary>
        private void Animate()
        {
            if (_animatedFrame == Time.frameCount) return;
            float dt = _animatedFrame < 0 ? 0f : Mathf.Min(Time.time - _animatedAt, 0.25f);
            _animatedFrame = Time.frameCount;
            _animatedAt = Time.time;
            MapTeleporters.CostClock.Start();

            MapTeleporters.RodsClock.Start();
            if (!MapTeleporters.HoldDents && dt > 0f)
                for (int k = 0; k < _depth.Length; k++)
                    _depth[k] = Mathf.MoveTowards(_depth[k], 0f, ReturnSpeed * dt);
            MapTeleporters.RodsClock.Stop();

            var noise = new System.Random(Time.frameCount * 31 + Slot);
            int tearFrom = noise.Next(_rows), tearTo = tearFrom + 1 + noise.Next(Mathf.Max(1, _rows / 6));
            float tear = ((float)noise.NextDouble() - 0.5f) * 0.12f;
            float w = 2f / _cols, h = 2f / _rows;
            for (int j = 0, v = 0; j < _rows; j++)
            {
                float shift = j >= tearFrom && j < tearTo ? tear : 0f;
                float y0 = -1f + j * h, y1 = y0 + h;
                for (int i = 0; i < _cols; i++, v += 4)
                {
                    float x0 = -1f + i * w, x1 = x0 + w;
                    float depth = _depth[j * _cols + i];
                    float z = FeedLift - depth;
                    _vertices[v] = new Vector3(x0 * HalfWidth, y0 * HalfHeight, z);
                    _vertices[v + 1] = new Vector3(x1 * HalfWidth, y0 * HalfHeight, z);
                    _vertices[v + 2] = new Vector3(x1 * HalfWidth, y1 * HalfHeight, z);
                    _vertices[v + 3] = new Vector3(x0 * HalfWidth, y1 * HalfHeight, z);
                    // Mirrored across, as every view is (PortalVisuals.SetViewWindow).
                    _uvs[v] = new Vector2((1f - x0) * 0.5f + shift, (y0 + 1f) * 0.5f);
                    _uvs[v + 1] = new Vector2((1f - x1) * 0.5f + shift, (y0 + 1f) * 0.5f);
                    _uvs[v + 2] = new Vector2((1f - x1) * 0.5f + shift, (y1 + 1f) * 0.5f);
                    _uvs[v + 3] = new Vector2((1f - x0) * 0.5f + shift, (y1 + 1f) * 0.5f);
                    Color c = RodColour(i, j, depth, (float)noise.NextDouble());
                    _colours[v] = _colours[v + 1] = _colours[v + 2] = _colours[v + 3] = c;
                }
            }
            _feedMesh.vertices = _vertices;
            _feedMesh.uv = _uvs;
            _feedMesh.colors = _colours;
            _feedMesh.RecalculateBounds();
            MapTeleporters.CostFeeds++;
            MapTeleporters.CostVertices += _vertices.Length;
            MapTeleporters.CostClock.Stop();
        }

        /// <summary>A weak signal's grey, darker the deeper the rod; the debug look adds a neon green
        /// vignette and a magenta cross on the centre.</summary>
        private Color RodColour(int i, int j, float depth, float flicker)
        {
            float lit = Mathf.Lerp(0.55f, 1f, flicker) * (1f - 0.75f * depth / MaxDepth);
            var c = new Color(lit, lit, lit, 1f);
            if (!_debugLook) return c;
            if (i == _cols / 2 || j == _rows / 2) return new Color(1f, 0f, 1f, 1f);
            float ex = Mathf.Abs((i + 0.5f) / _cols * 2f - 1f), ey = Mathf.Abs((j + 0.5f) / _rows * 2f - 1f);
            return Color.Lerp(c, new Color(0.2f, 1f, 0.1f, 1f), Mathf.Pow(Mathf.Max(ex, ey), 3f));
        }

        // ---- shots ----

        public bool TryEnter(Vector3 origin, Vector3 direction, float margin, out float distance)
        {
            distance = 0f;
            if (!Alive) return false;
            float facing = -Vector3.Dot(direction, Pose.Normal);
            if (facing < 0.0001f) return false;
            float ahead = Vector3.Dot(origin - Pose.Position, Pose.Normal);
            if (ahead <= 0f) return false;
            distance = ahead / facing;
            return Inside(Pose.ToLocal(origin + direction * distance), margin);
        }

        /// <summary>A point on the window or behind it, or anywhere in the trigger before it (the
        /// trigger itself included): whatever is struck there is going in.</summary>
        public bool Swallows(Vector3 point, float margin)
        {
            Vector3 local = Pose.ToLocal(point);
            if (!Alive || !Inside(local, margin)) return false;
            if (local.z <= SurfaceSlack) return true;
            Bounds zone = Trigger.bounds;
            zone.Expand(0.02f);
            return zone.Contains(point);
        }

        /// <summary>Across the window onto the exit, mirrored as through a portal and stretched to an
        /// exit opening's size; the heading turned the same way.</summary>
        public void Carry(ref Vector3 point, ref Vector3 direction)
        {
            PortalPose exit = ExitPose;
            Vector2 scale = ExitScale;
            Vector3 local = Pose.ToLocal(point);
            point = exit.ToWorld(new Vector3(-local.x * scale.x, local.y * scale.y, ExitLift + ExitGap));
            direction = PortalMaths.Turn(Pose, exit) * direction;
        }

        public Vector3 CarryBack(Vector3 point)
        {
            Vector2 scale = ExitScale;
            Vector3 local = ExitPose.ToLocal(point);
            return Pose.ToWorld(new Vector3(-local.x / scale.x, local.y / scale.y, 0f));
        }

        private bool Inside(Vector3 local, float margin)
            => Mathf.Abs(local.x) <= HalfWidth + margin && Mathf.Abs(local.y) <= HalfHeight + margin;
    }
}
