using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// A portal as a tangent plane: <paramref name="Position"/> on the surface, with orthogonal axes derived
    /// from <paramref name="Normal"/> and <paramref name="Up"/>.
    /// </summary>
    internal struct PortalPose
    {
        public PortalPose(Vector3 position, Vector3 normal, Vector3 up)
        {
            Position = position;
            Normal = normal.normalized;
            Up = Vector3.ProjectOnPlane(up, Normal).normalized;
            // `up` may be near-parallel to the normal, so derive one from the plane instead.
            if (Up.sqrMagnitude < 0.5f)
                Up = Vector3.ProjectOnPlane(Mathf.Abs(Normal.y) < 0.9f ? Vector3.up : Vector3.forward, Normal).normalized;
        }

        public Vector3 Position;
        public Vector3 Normal;
        public Vector3 Up;

        public Quaternion Rotation => Quaternion.LookRotation(Normal, Up);
        public Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(Rotation) * (world - Position);
        public Vector3 ToWorld(Vector3 local) => Position + Rotation * local;
    }

    /// <summary>
    /// The shape of a portal in this world, measured from the player controller.
    /// </summary>
    internal static class PortalShape
    {
        public static float PlayerHeight { get; private set; } = 2.0f;
        public static float PlayerRadius { get; private set; } = 0.4f;

        public static float PlayerOriginHeight { get; private set; } = 0f;

        public static float HalfHeight => PlayerHeight * 0.55f;

        public static float HalfWidth => PlayerRadius * 1.5f;

        private static bool _measured;
        public const float Chamfer = 0.12f;

        /// <summary>
        /// Measures the player capsule from the spawnable player prefabs, once a network manager is available.
        /// </summary>
        public static void EnsureMeasured()
        {
            if (_measured)
                return;

            var manager = NetworkManager.Instances.FirstOrDefault();
            if (manager == null || manager.SpawnablePrefabs == null)
                return;
            _measured = true;

            var height = 0f;
            var radius = 0f;
            var originHeight = 0f;
            for (int i = 0, count = manager.SpawnablePrefabs.GetObjectCount(); i < count; i++)
            {
                var prefab = manager.SpawnablePrefabs.GetObject(true, i);
                if (prefab == null || prefab.GetComponent<FirstPersonController>() == null)
                    continue;
                var controller = prefab.GetComponent<CharacterController>();
                if (controller == null)
                    continue;
                if (controller.height > height)
                    originHeight = controller.height * 0.5f - controller.center.y;
                height = Mathf.Max(height, controller.height);
                radius = Mathf.Max(radius, controller.radius);
            }

            // Sanity bounds in case some other prefab also carries a CharacterController.
            if (height > 0.5f && radius > 0.1f)
            {
                PlayerHeight = height;
                PlayerRadius = radius;
                PlayerOriginHeight = originHeight;
            }

            Plugin.Log.LogInfo($"Portal size {HalfWidth * 2f:F2} x {HalfHeight * 2f:F2} m (player capsule h={PlayerHeight:F2} r={PlayerRadius:F2}, origin {PlayerOriginHeight:F2} m above the feet)");
        }

        /// <summary>
        /// Reference portal in local tangent-plane metres.
        /// </summary>
        public static PortalDims Standard => new PortalDims(HalfWidth, HalfHeight, Chamfer);

        public static float MineRadiusFor(Vector3 normal)
            => HalfHeight * (Mathf.Abs(normal.y) > 0.7f ? 1.82f : 1.6f);

        public static PortalDims Mine => PortalDims.Circle(HalfHeight * 1.6f);

        public static PortalDims For(bool minePortal) => minePortal ? Mine : Standard;

        public static bool Inside(Vector3 local, float scale = 1f) => Standard.Inside(local, scale);
        public static Vector2[] Outline(float by = 0f) => Standard.Outline(by);

        /// <summary>
        /// A chamfered rectangle grown, or shrunk, evenly on every side.
        /// </summary>
        public static (float width, float height, float chamfer) Grown(float a, float b, float c, float by)
            => (a + by, b + by, Mathf.Max(0f, c + 0.5858f * by));
    }

    /// <summary>
    /// The shape of a portal: its half-size across and along, and its corner chamfer, or a round outline.
    /// </summary>
    internal readonly struct PortalDims
    {
        /// <summary>
        /// Fixed fan of directions a cut round shape is sampled in.
        /// </summary>
        public const int Directions = 32;

        private const int RoundOutlinePoints = 16;

        /// <summary>
        /// Half-size across and along. For a circle both are the radius.
        /// </summary>
        public readonly float HalfWidth;
        public readonly float HalfHeight;

        public readonly float Chamfer;

        /// <summary>True for round shapes. Half-extents are then identical and <see cref="Chamfer"/>
        /// is always 0.</summary>
        public readonly bool Round;

        /// <summary>
        /// Round only, and null for a complete disc. Otherwise one radius per direction
        /// (see <see cref="Directions"/>), in metres from the centre.
        /// </summary>
        public readonly float[] Radii;

        /// <summary>Chamfered rectangle.</summary>
        public PortalDims(float halfWidth, float halfHeight, float chamfer)
        {
            HalfWidth = halfWidth;
            HalfHeight = halfHeight;
            Chamfer = chamfer;
            Round = false;
            Radii = null;
        }

        private PortalDims(float radius, float[] radii)
        {
            HalfWidth = HalfHeight = radius;
            Chamfer = 0f;
            Round = true;
            Radii = radii;
        }

        /// <summary>
        /// <paramref name="radii"/> (see <see cref="Directions"/>) gives a convex outline; with none you get a plain disc.
        /// </summary>
        public static PortalDims Circle(float radius, float[] radii = null)
        {
            if (radii == null)
                return new PortalDims(radius, null);

            var outerRadius = 0.01f;
            var tips = new float[Directions];
            for (int i = 0; i < Directions; i++)
                outerRadius = Mathf.Max(outerRadius, tips[i] = Mathf.Max(0f, radii[i]));
            return new PortalDims(outerRadius, tips);
        }

        /// <summary>
        /// Identifies the shape; round shapes carry a negative third component.
        /// </summary>
        public Vector3 Key =>
            new Vector3(HalfWidth, HalfHeight, Round ? -1f - RadiiHash() : Chamfer);

        /// <summary>
        /// Folds the outline into one number, millimetre quantised.
        /// </summary>
        private float RadiiHash()
        {
            if (Radii == null)
                return 0f;
            var hash = 17;
            foreach (var r in Radii)
                hash = hash * 31 + Mathf.RoundToInt(r * 1000f);
            return 1f + (hash & 0xFFFFF) / 1048576f;   // 1.0 .. 1.999999
        }

        public int RimSampleCount => 2 * (Round
            ? (Radii != null ? Directions : RoundOutlinePoints)
            : 8);

        /// <summary>Outer edge radius in the given direction. Constant for a disc.</summary>
        public float RadiusAt(float angle)
        {
            if (Radii == null)
                return HalfWidth;

            // Linear between neighbouring tips.
            var step = 2f * Mathf.PI / Directions;
            var sector = Mathf.FloorToInt(Mathf.Repeat(angle, 2f * Mathf.PI) / step) % Directions;
            var next = (sector + 1) % Directions;
            var a = Tip(sector);
            var b = Tip(next);
            var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            var edge = b - a;
            var parallel = dir.x * edge.y - dir.y * edge.x;
            if (Mathf.Abs(parallel) < 1e-6f)
                return Mathf.Min(Radii[sector], Radii[next]);
            return Mathf.Max(0f, (a.x * edge.y - a.y * edge.x) / parallel);
        }

        public Vector2 Tip(int i)
        {
            var angle = 2f * Mathf.PI * i / Directions;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * Radii[i];
        }

        public bool Inside(Vector3 local, float scale = 1f)
        {
            if (!Round)
                return InsideBox(local, HalfWidth * scale, HalfHeight * scale, Chamfer * scale);

            return InsideRound(local, scale, 0f);
        }

        public bool InsideGrown(Vector3 local, float margin)
        {
            if (Round)
                return InsideRound(local, 1f, margin);

            var (a, b, c) = PortalShape.Grown(HalfWidth, HalfHeight, Chamfer, margin);
            return InsideBox(local, a, b, c);
        }

        private bool InsideRound(Vector3 local, float scale, float margin)
        {
            var d2 = local.x * local.x + local.y * local.y;
            var limit = (Radii == null
                ? HalfWidth
                : RadiusAt(Mathf.Atan2(local.y, local.x))) * scale + margin;
            // A non-positive limit means there is no disc here at all. Left to the sum below it would
            // count the very centre of a closed circle as inside by one float (0 <= 0).
            return limit > 0f && d2 <= limit * limit;
        }

        /// <summary>
        /// Pulls a local point back so it keeps <paramref name="insetAcross"/> / <paramref name="insetAlong"/>
        /// metres of aperture from the edge, measured along each axis.
        /// </summary>
        public Vector2 ClampInside(Vector2 p, float insetAcross, float insetAlong)
        {
            var ax = Mathf.Max(0f, HalfWidth - insetAcross);
            var ay = Mathf.Max(0f, HalfHeight - insetAlong);
            if (!Round || ax <= 0f || ay <= 0f)
                return new Vector2(Mathf.Clamp(p.x, -ax, ax),
                                   Mathf.Clamp(p.y, -ay, ay));

            // Inside the ellipse first, whether or not there is a cut to worry about.
            var e = (p.x / ax) * (p.x / ax) + (p.y / ay) * (p.y / ay);
            if (e > 1f)
                p /= Mathf.Sqrt(e);

            if (Radii == null || p.sqrMagnitude < 1e-8f)
                return p;

            var m = p.magnitude;
            var rc = UnityEngine.Mathf.Abs(p.x) / m;
            var rs = UnityEngine.Mathf.Abs(p.y) / m;
            var allowed = Mathf.Max(0f, RadiusAt(Mathf.Atan2(p.y, p.x)) - (rc * insetAcross + rs * insetAlong));
            return m <= allowed ? p : p * (allowed / m);
        }

        private static bool InsideBox(Vector3 local, float a, float b, float c)
        {
            var x = Mathf.Abs(local.x);
            var y = Mathf.Abs(local.y);
            return x <= a && y <= b && x + y <= a + b - c;
        }

        /// <summary>
        /// Local-space outline, for drawing and probing, grown by <paramref name="by"/>.
        /// </summary>
        public Vector2[] Outline(float by = 0f)
        {
            if (Round && Radii != null)
            {
                var tips = new Vector2[Directions];
                for (int i = 0; i < Directions; i++)
                {
                    var angle = 2f * Mathf.PI * i / Directions;
                    tips[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * Mathf.Max(0f, Radii[i] + by);
                }
                return tips;
            }

            if (Round)
            {
                var r = Mathf.Max(0f, HalfWidth + by);
                // Half a sector out of phase.
                var outline = new Vector2[RoundOutlinePoints];
                for (int i = 0; i < outline.Length; i++)
                {
                    var angle = 2f * Mathf.PI * (i - 0.5f) / outline.Length;
                    outline[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * r;
                }
                return outline;
            }

            var (a, b, c) = PortalShape.Grown(HalfWidth, HalfHeight, Chamfer, by);
            return new[]
            {
                new Vector2( a, -b + c), new Vector2( a,  b - c),
                new Vector2( a - c, b), new Vector2(-a + c, b),
                new Vector2(-a, b - c), new Vector2(-a, -b + c),
                new Vector2(-a + c, -b), new Vector2( a - c, -b),
            };
        }

        /// <summary>
        /// The points that have to be inside a candidate aperture: the outline, the midpoint of
        /// each of its sides, and a scaled-in copy of both.
        /// </summary>
        public Vector2[] Samples
        {
            get
            {
                var key = Key;
                if (SampleCache.TryGetValue(key, out var cached))
                    return cached;

                var outline = Outline();
                var sample = new List<Vector2>();
                for (int k = 0; k < outline.Length; k++)
                {
                    var e = (outline[k] + outline[(k + 1) % outline.Length]) * 0.5f;
                    sample.Add(outline[k]);
                    sample.Add(e);
                }

                var outerCount = sample.Count;
                for (int i = 0; i < outerCount; i++)
                    sample.Add(sample[i] * 0.55f);

                return SampleCache[key] = sample.ToArray();
            }
        }

        private static readonly Dictionary<Vector3, Vector2[]> SampleCache = new Dictionary<Vector3, Vector2[]>();

        public Vector3 Unit(Vector2 metres) =>
            new Vector3(metres.x / HalfWidth, metres.y / HalfHeight, 0f);

        public bool Equals(PortalDims other)
        {
            if (Key != other.Key)
                return false;
            if (Radii == null || other.Radii == null)
                return Radii == other.Radii;
            for (int i = 0; i < Directions; i++)
                if (Radii[i] != other.Radii[i])
                    return false;
            return true;
        }

        public override string ToString() => Round
            ? (Radii == null
                ? $"round, {HalfWidth * 2f:F2} m across"
                : $"round, cut: {Radii.Min():F2} to {HalfWidth:F2} m from its centre")
            : $"{HalfWidth * 2f:F2} x {HalfHeight * 2f:F2} m";
    }

    /// <summary>
    /// A travelling portal shell. It flies on a ballistic arc, can pass through portal mouths, and
    /// either lands on a surface or is lost.
    /// </summary>
    internal sealed class PortalShell : MonoBehaviour
    {
        /// <summary>Fixed small steps rather than frame deltas, so a lag spike is the same shot as a steady
        /// frame rate.</summary>
        private const float Step = 0.01f;
        /// <summary>A shot that touches nothing for this long is given up.</summary>
        private const float MaxAge = 12f;
        private const int MaxStepsPerFrame = 50;

        /// <summary>Seconds over which the shell eases from the muzzle onto its true path.</summary>
        private const float MuzzleBlend = 0.2f;

        private const float Diameter = 0.22f;
        private const float Brightness = 1.6f;

        private static Mesh _sphere;

        private static readonly List<PortalShell> Live = new List<PortalShell>();

        public GameObject OwnerPlayer { get; private set; }
        public bool IsB { get; private set; }
        public float Age { get; private set; }
        public Dimension Dimension { get; private set; }

        private PortalShellGun _gun;
        private bool _authoritative;
        private Vector3 _position;
        private Vector3 _velocity;
        private float _gravity;
        private float _pending;
        private Vector3 _muzzleOffset;
        private bool _done;
        private Material _material;

        private TrailRenderer _trail;
        private ShellCrackle _crackle;

        public static PortalShell Launch(GameObject ownerPlayer, bool isB, Vector3 origin,
            Vector3 velocity, float gravity, PortalShellGun gun, bool authoritative, bool ownedByViewer)
        {
            var go = new GameObject("PortalShell" + (isB ? "B" : "A"));
            var shell = go.AddComponent<PortalShell>();
            shell.OwnerPlayer = ownerPlayer;
            shell.IsB = isB;
            shell.Dimension = Dimensions.Of(ownerPlayer);
            shell._gun = gun;
            shell._authoritative = authoritative;
            shell._position = origin;
            shell._velocity = velocity;
            shell._gravity = gravity;
            shell._muzzleOffset = gun != null ? gun.MuzzlePosition - origin : Vector3.zero;

            shell.BuildVisual(PortalVisuals.ColourFor(ownedByViewer, isB));

            go.transform.position = origin + shell._muzzleOffset;
            Live.Add(shell);
            return shell;
        }

        /// <summary>Client-side: removes the non-authoritative shells of this owner and portal.</summary>
        public static void Retire(GameObject ownerPlayer, bool isB)
        {
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                var shell = Live[i];
                if (shell == null || shell._authoritative)
                    continue;
                if (shell.OwnerPlayer != ownerPlayer || shell.IsB != isB)
                    continue;
                shell.End();
            }
        }

        /// <summary>
        /// Ends every shell still travelling, and tells the gun of each authoritative one that it was lost.
        /// </summary>
        public static void ClearAll(string reason)
        {
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                var shell = Live[i];
                if (shell == null)
                    continue;
                if (shell._authoritative && shell._gun != null)
                    shell._gun.ShellLost(shell, reason);
                shell.End();
            }
            Live.Clear();
        }

        void Update()
        {
            if (_done)
                return;

            if (OwnerPlayer == null || !OwnerPlayer.activeInHierarchy)
            {
                Lose("its Owner died or left");
                return;
            }

            if (PortalManager.RoundEnded())
            {
                Lose("the round ended");
                return;
            }

            _pending += UnityEngine.Time.deltaTime;
            var steps = 0;
            while (_pending >= Step && !_done && steps++ < MaxStepsPerFrame)
            {
                _pending -= Step;
                StepOnce();
            }

            if (_done)
                return;

            // A lag-saturated frame intentionally caps at MaxStepsPerFrame. Drop the unsimulated
            // remainder instead of rendering past the last collision point before resuming.
            if (steps >= MaxStepsPerFrame)
                _pending = 0f;

            var bounds = LevelBox.Get(PortalPlacement.ShotMask(_gun));
            if (bounds != null && LevelBox.Escaped(bounds.Value, _position, _velocity, _gravity))
            {
                Lose("it left the map");
                return;
            }

            if (Age > MaxAge || _position.y < -2000f)
            {
                Lose("it touched nothing");
                return;
            }

            var time = Mathf.Clamp01((Age + _pending) / MuzzleBlend);
            var blend = 1f - time * time * (3f - 2f * time);
            transform.position = _position + _velocity * _pending + _muzzleOffset * blend;
            if (_crackle != null)
                _crackle.Heading = _velocity;
        }

        /// <summary>One step of flight: gravity, then either the next surface in reach, or a portal
        /// mouth before it that carries the shell on, up to four crossings per step.</summary>
        private void StepOnce()
        {
            Age += Step;
            _velocity.y -= _gravity * Step;
            var speed = _velocity.magnitude;
            if (speed < 0.0001f)
                return;

            var direction = _velocity / speed;
            var from = _position;
            var remaining = speed * Step;
            for (int crossings = 0; ; crossings++)
            {
                var hit = PortalPlacement.NearestHit(from, direction, remaining, OwnerPlayer, _gun, out var hitInfo);
                var mouths = PortalPhysics.CurrentMouths();
                if (crossings < 4
                    && PortalPhysics.NextMouth(mouths, from, direction, remaining, out var mouth, out var distance, Dimension)
                    && (!hit || !(hitInfo.distance < distance) || mouth.Swallows(hitInfo.point, 0f)))
                {
                    var at = from + direction * distance;
                    mouth.Carry(ref at, ref direction);
                    Dimension = DimensionRule.Through(Dimension, mouth is LinkedPortalMouth linked && linked.IsDoor);
                    _velocity = direction * speed;
                    from = at;
                    remaining -= distance;
                    _muzzleOffset = Vector3.zero;
                    transform.position = at;
                    if (_trail != null)
                        _trail.Clear();
                    if (_authoritative)
                        Plugin.Log.LogInfo($"Shell (Portal {(IsB ? "B" : "A")}) went through a {(mouth is MapTeleporter ? "Map Teleporter" : "Linked Portal")} at {speed:F1} m/s");
                    continue;
                }

                if (hit)
                {
                    _position = hitInfo.point;
                    Touch(hitInfo, direction);
                    return;
                }

                _position = from + direction * remaining;
                return;
            }
        }

        private void Touch(RaycastHit hit, Vector3 travel)
        {
            var report = _authoritative && _gun != null;
            End();
            if (report)
                _gun.ShellLanded(this, hit, travel);
        }

        private void Lose(string why)
        {
            var report = _authoritative && _gun != null;
            End();
            if (report)
                _gun.ShellLost(this, why);
        }

        private void End()
        {
            if (_done)
                return;
            _done = true;
            Live.Remove(this);
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            Live.Remove(this);
            if (_material != null)
                Destroy(_material);
        }

        private void BuildVisual(Color colour)
        {
            // Brighter than the portal rings it leaves behind.
            var bright = new Color(colour.r * Brightness, colour.g * Brightness, colour.b * Brightness, 1f);
            _material = PortalVisuals.NewMaterial(bright);

            var model = PortalGunModel.InstantiateShell(transform, colour);
            if (model != null)
            {
                foreach (var child in model.GetComponentsInChildren<Transform>(true))
                    if (child.name == "Gyro")
                        child.gameObject.SetActive(false);
            }
            else
            {
                var ball = new GameObject("Ball");
                ball.transform.SetParent(transform, false);
                ball.transform.localScale = Vector3.one * Diameter;
                ball.AddComponent<MeshFilter>().sharedMesh = Sphere();
                var ballRenderer = ball.AddComponent<MeshRenderer>();
                ballRenderer.sharedMaterial = _material;
                ballRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ballRenderer.receiveShadows = false;
            }

            _crackle = ShellCrackle.Attach(gameObject, colour, _velocity);

            _trail = gameObject.AddComponent<TrailRenderer>();
            _trail.sharedMaterial = _material;
            _trail.time = 0.02f;
            _trail.startWidth = 0.11f;
            _trail.endWidth = 0f;
            _trail.minVertexDistance = 0.02f;
            _trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _trail.receiveShadows = false;

            var light = gameObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = colour;
            light.range = 5f;
            light.intensity = 2f;
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Shared sphere mesh, kept across shots so a primitive is not created on every fire.
        /// </summary>
        private static Mesh Sphere()
        {
            if (_sphere != null)
                return _sphere;

            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _sphere = go.GetComponent<MeshFilter>().sharedMesh;
            go.SetActive(false);
            Destroy(go);
            return _sphere;
        }
    }

    /// <summary>
    /// A portal gun whose shots travel as shells. The owner's shot is relayed through the server to the
    /// observers, and the landing is resolved by the authoritative shell.
    /// </summary>
    public abstract partial class PortalShellGun : PortalGunWeapon
    {
        private const uint RpcShellServer = 244u;
        private const uint RpcShellObservers = 245u;
        private const float HeadLookBack = 0.5f;
        private const float HeadLookAhead = 1f;

        private bool _shellRpcsRegistered;
        private readonly PortalShell[] _inFlight = new PortalShell[2];

        internal abstract PortalGunKind Kind { get; }

        protected override bool SoundsOnLanding => false;

        protected override void RegisterMoreRpcs()
        {
            if (_shellRpcsRegistered)
                return;
            _shellRpcsRegistered = true;
            RegisterServerRpc(RpcShellServer, OnShellServer);
            RegisterObserversRpc(RpcShellObservers, OnShellObservers);
        }

        internal bool ChargeReady(bool isB) => !ShellInFlight(isB);

        protected virtual void OnShellFired(bool isB, bool ownedByViewer)
            => PortalEffects.Shot(this, Kind, isB, PortalVisuals.ColourFor(ownedByViewer, isB), ownedByViewer);

        internal Vector3 MuzzlePosition => MuzzlePositionForFx;

        internal void ShellLanded(PortalShell shell, RaycastHit hit, Vector3 travel)
        {
            Forget(shell);
            if (!CanSend)
            {
                Plugin.Log.LogInfo("Shell landed (Portal " + (shell.IsB ? "B" : "A") + ") but its gun is gone; nothing placed");
                return;
            }

            var direction = travel.sqrMagnitude > 1e-6f ? travel.normalized : Vector3.forward;
            if (FindHeadshot(shell.OwnerPlayer, hit.point - direction * HeadLookBack, direction,
                HeadLookBack + HeadLookAhead, out var victim, out var headPoint))
            {
                Headshot(shell.OwnerPlayer, shell.IsB, victim, headPoint, direction);
                return;
            }

            var result = PortalPlacement.ResolveHit(hit, travel, Vector3.forward, this,
                out var pose, out var point, out var normal, out var reason, false);
            Plugin.Log.LogInfo($"Shell landed (Portal {(shell.IsB ? "B" : "A")}) at {hit.point:F2} on '{hit.collider.name}' after {shell.Age:F2} s: "
                + (result == ShotResult.Placed ? "Portal placed" : "Fizzled, " + reason));
            Land(shell.OwnerPlayer, shell.IsB, result, pose, point, normal, reason, shell.Dimension);
        }

        internal void ShellLost(PortalShell shell, string why)
        {
            Forget(shell);
            Plugin.Log.LogInfo($"Shell lost (Portal {(shell.IsB ? "B" : "A")}) after {shell.Age:F2} s: {why}");
        }

        private void Forget(PortalShell shell)
        {
            for (int i = 0; i < _inFlight.Length; i++)
                if (ReferenceEquals(_inFlight[i], shell))
                    _inFlight[i] = null;
        }

        private void SendShell(NetworkObject ownerPlayer, bool isB, Vector3 origin, Vector3 velocity, float gravity)
        {
            if (!CanSend)
                return;
            var writer = WriterPool.Retrieve();
            WriteShell(writer, ownerPlayer, isB, origin, velocity, gravity);
            SendServerRpc(RpcShellServer, writer, Channel.Reliable, DataOrderType.Default);
            writer.Store();
        }

        private static void WriteShell(PooledWriter writer, NetworkObject ownerPlayer, bool isB, Vector3 origin, Vector3 velocity, float gravity)
        {
            writer.WriteNetworkObject(ownerPlayer);
            writer.WriteBoolean(isB);
            writer.WriteVector3(origin);
            writer.WriteVector3(velocity);
            writer.WriteSingle(gravity, AutoPackType.Unpacked);
        }

        private void OnShellServer(PooledReader reader, Channel channel, NetworkConnection sender)
        {
            var ownerPlayer = reader.ReadNetworkObject();
            var isB = reader.ReadBoolean();
            var origin = reader.ReadVector3();
            var velocity = reader.ReadVector3();
            var gravity = reader.ReadSingle(AutoPackType.Unpacked);
            if (!IsServer || !FromOwner(ownerPlayer, sender, "Portal Shell"))
                return;
            if (!AllFinite("Portal Shell", new[] { origin, velocity, new Vector3(gravity, 0f, 0f) }))
                return;

            var writer = WriterPool.Retrieve();
            WriteShell(writer, ownerPlayer, isB, origin, velocity, gravity);
            SendObserversRpc(RpcShellObservers, writer, Channel.Reliable, DataOrderType.Default, false, false, false);
            writer.Store();
        }

        private void OnShellObservers(PooledReader reader, Channel channel)
        {
            var ownerPlayer = reader.ReadNetworkObject();
            var isB = reader.ReadBoolean();
            var origin = reader.ReadVector3();
            var velocity = reader.ReadVector3();
            var gravity = reader.ReadSingle(AutoPackType.Unpacked);
            if (ownerPlayer == null)
                return;
            // The owner already launched its own shell.
            if (ownerPlayer.IsOwner)
                return;

            PortalShell.Launch(ownerPlayer.gameObject, isB, origin, velocity, gravity, this, false, false);
            OnShellFired(isB, false);
        }
    }
}
