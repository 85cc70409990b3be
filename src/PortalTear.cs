/*
 * Builds and animates the damage a portal leaves on the surface it lands on: a jagged hole
 * outline, a field of Voronoi chips around it, cracks along the chips' borders, and chips that
 * peel off, glow and shrink away. The constructor plans everything once, drawing every random
 * choice from a generator seeded by the portal's position: Tear lays the outline, Craze cuts the
 * chips, PlanCracks and FlakeAlongCracks lay the cracks, LinkNeighbours links adjacent chips, and
 * Layout builds the first meshes. Tick must then run every frame. It re-runs Layout every
 * LayoutEvery seconds until the tear settles, grows the cracks and moves loose chips. All geometry
 * lives in the holder's local plane, with z along its forward axis, and surface heights come from
 * raycasts cached on a 2 cm grid.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalGun
{
    /// <summary>
    /// One instance per landed portal. Every part it creates is parented under the holder, so all
    /// of it moves with the holder.
    /// </summary>
    internal sealed class PortalTear
    {
        /// <summary>
        /// Age (see Age) reaches 1 this many seconds after landing, and the spreading front and the
        /// crazing band stop growing there.
        /// </summary>
        public const float FullAge = 20f;
        /// <summary>
        /// Number of outline samples in the normal mode; this sets the length of _inner, _normal
        /// and every per-sample array.
        /// </summary>
        private const int DetailedSamples = 200;
        private const int PlainSamples = 120;
        /// <summary>
        /// Spacing of the chip seed grid; each seed is jittered by up to 40% of this in x and y.
        /// </summary>
        private const float ChipStep = 0.105f;
        /// <summary>
        /// Height of a chip's top face above its underside, measured along the surface normal.
        /// </summary>
        private const float ChipThickness = 0.01f;
        /// <summary>
        /// Seconds a loose chip spends rising clear of the surface before it starts to drift and
        /// spin.
        /// </summary>
        private const float LiftTime = 0.5f;
        /// <summary>
        /// GlowFrom, GlowTo and GoneAt are chip ages in seconds: the glow fades in from GlowFrom to
        /// GlowTo, then the chip shrinks and fades until GoneAt, when it is destroyed.
        /// </summary>
        private const float GlowFrom = 1.5f;
        private const float GlowTo = 2.6f;
        private const float GoneAt = 3.8f;
        /// <summary>
        /// Seconds each crack takes to run from zero to full length once its delay has passed.
        /// </summary>
        private const float CrackGrow = 1.2f;
        /// <summary>
        /// Seconds between Layout passes; RebuildCrazed also adds it to the age when sizing the
        /// crazing gap.
        /// </summary>
        private const float LayoutEvery = 0.4f;
        /// <summary>
        /// Longest raycast used when probing the surface.
        /// </summary>
        private const float ProbeDepth = 0.4f;
        /// <summary>
        /// A flying neighbour exposes a chip only after it has been flying for this many seconds,
        /// so the peel spreads one ring at a time.
        /// </summary>
        private const float PeelDelay = 0.35f;
        private const int StragglersMax = 3;
        /// <summary>
        /// Smallest distance allowed between the centres of two stragglers.
        /// </summary>
        private const float StragglerGap = 0.5f;
        private const float StragglerSize = 0.5f;
        /// <summary>
        /// Height tolerance within which a hit still counts as the flat face; BuildRim also uses it
        /// as the width of the rim's outer ring.
        /// </summary>
        private const float OffFace = 0.03f;
        /// <summary>
        /// Longest piece allowed when a bent chip's outline or a crack is split so that it follows
        /// a curved surface.
        /// </summary>
        private const float FoldStep = 0.015f;
        /// <summary>
        /// Number of concentric rings used to triangulate a bent chip.
        /// </summary>
        private const int FoldRings = 6;
        private const int RoundDoorPoints = 64;
        /// <summary>
        /// How far the round door is kept inside the portal shape's radius.
        /// </summary>
        private const float CutInset = 0.12f;
        /// <summary>
        /// Tiny length that guards divisions and widens bounding-box tests.
        /// </summary>
        private const float BoxSlack = 0.0001f;

        /// <summary>
        /// Hidden chips are outside the crazing band and are not drawn; Crazed chips are drawn as a
        /// glowing outline; Flying chips have their own loose object; Gone chips leave only the
        /// torn ground behind.
        /// </summary>
        private enum ChipState { Hidden, Crazed, Flying, Gone }

        /// <summary>
        /// Shape parameters for one kind of door; a field left unset stays zero, so the round style
        /// has no chamfer or corner spread and the rectangular style no round break counts.
        /// </summary>
        private sealed class TearStyle
        {
            /// <summary>
            /// Inset shrinks the door from the portal's half size, DoorChamfer cuts its corners,
            /// ToothDepth and StepMin/StepMax size and space the teeth, BreakWidth/BreakDepth size
            /// the deep breaks, CornerSpread jitters breaks around the corners and MinBreakGap
            /// keeps breaks apart.
            /// </summary>
            public float Inset, DoorChamfer, ToothDepth, StepMin, StepMax, BreakWidth, BreakDepth,
                CornerSpread, MinBreakGap;
            public int RoundBreaksMin, RoundBreaksMax;      // the mine gets its handful whatever the size
            /// <summary>
            /// CrackCount is how many cracks start at random rim corners; CrackWidth scales the
            /// width of every crack.
            /// </summary>
            public int CrackCount;
            public float CrackWidth;
        }

        // The gun's rectangular door.
        private static readonly TearStyle GunTear = new TearStyle
        {
            Inset = 0.12f, DoorChamfer = 0.2f, ToothDepth = 0.05f, StepMin = 0.06f, StepMax = 0.16f,
            BreakWidth = 0.24f, BreakDepth = 0.1f, CornerSpread = 0.3f, MinBreakGap = 0.6f,
            CrackCount = 10, CrackWidth = 1f
        };

        // The round door: deeper teeth, wider breaks and more, wider cracks.
        private static readonly TearStyle MineTear = new TearStyle
        {
            Inset = 0.27f, ToothDepth = 0.14f, StepMin = 0.12f, StepMax = 0.3f,
            BreakWidth = 0.6f, BreakDepth = 0.28f, MinBreakGap = 0.9f,
            RoundBreaksMin = 4, RoundBreaksMax = 5,
            CrackCount = 16, CrackWidth = 1.7f
        };
        /// <summary>
        /// Static, so it is shared by all tears, and the diagnostic line is written only once per
        /// wall name and shader for as long as the process runs.
        /// </summary>
        private static readonly HashSet<string> _loggedSurfaces = new HashSet<string>();
        /// <summary>
        /// One piece of the surface around the hole: a Voronoi cell cut by the tear outline, with
        /// its state and, once loose, its flying object and meshes.
        /// </summary>
        private sealed class Chip
        {
            /// <summary>
            /// Corners of the cell in the holder plane, already cut by the outline.
            /// </summary>
            public Vector2[] Cell;
            /// <summary>
            /// Plain average of the corners, not the area centroid.
            /// </summary>
            public Vector2 Centre;
            /// <summary>
            /// Distance from the chip's seed to the nearest outline sample; Layout compares it with
            /// Front and Crazing, and FlakeAlongCracks cuts it by 15% for chips touching a crack.
            /// </summary>
            public float Distance;
            /// <summary>
            /// Index of that nearest sample, which picks the per-sample wave and finger values in
            /// Front and Crazing.
            /// </summary>
            public int Nearest;
            public ChipState State;

            /// <summary>
            /// Chips that share at least one corner with this one, matched by CornerKey.
            /// </summary>
            public readonly List<Chip> Neighbours = new List<Chip>();
            /// <summary>
            /// Edge means a corner lies within 5 mm of the outline; Straggler chips are held back
            /// even when the front passes; Due is set on every layout when the front has passed the
            /// chip.
            /// </summary>
            public bool Edge, Straggler, Due;
            /// <summary>
            /// Time the chip came loose; drives its lift, glow and shrink.
            /// </summary>
            public float Since;
            public float BaseZ;
            /// <summary>
            /// Base is the chip centre placed on the surface; Up is the surface normal there, or
            /// forward on the flat face.
            /// </summary>
            public Vector3 Base, Up;
            public bool FoldKnown, IsBent;     // whether the chip wraps round a bend, decided once
            public Vector2[] Fold;             // its footprint relaid densely
            public int[] FoldFrom;             // whose corner each new one is
            public List<Vector2> FoldPts;      // its surface as rings round the centre
            public List<int> FoldTris;
            /// <summary>
            /// Cached torn-layer colours for a bent chip, one per ring point.
            /// </summary>
            public Color[] FoldTorn;
            /// <summary>
            /// Transform of the loose object; it is non-null only while the chip is flying.
            /// </summary>
            public Transform Loose;
            /// <summary>
            /// Velocity in holder units per second and Spin in degrees per second, both ramped in
            /// after the lift.
            /// </summary>
            public Vector3 Velocity, Spin;
            /// <summary>
            /// One flag per edge: edge i, from corner i to corner i+1, lies on the outline, and the
            /// crazing border is not drawn there.
            /// </summary>
            public bool[] OnTear;
            /// <summary>
            /// EnergyMesh is a copy of the chip mesh, painted with the glow colour; Mesh is the
            /// chip body.
            /// </summary>
            public Mesh EnergyMesh, Mesh;
            public Renderer Body;
            /// <summary>
            /// Last alpha written to EnergyColours, so the colours are uploaded only when it
            /// changes.
            /// </summary>
            public float EnergyAlpha;
            /// <summary>
            /// TornColours holds the centre colour first and then one colour per corner.
            /// </summary>
            public Color[] EnergyColours, TornColours;
        }

        /// <summary>
        /// Parent of every part and the space all positions here are measured in.
        /// </summary>
        private readonly Transform _holder;
        private readonly Material _glow;
        private readonly Material _face;
        private readonly Material _edge;
        /// <summary>
        /// True when _face was created here, in which case Destroy destroys it.
        /// </summary>
        private readonly bool _ownFace;
        private readonly bool _plain;
        /// <summary>
        /// Number of outline samples; indices into _inner wrap modulo this.
        /// </summary>
        private readonly int Samples;
        /// <summary>
        /// The tear outline as a closed loop; sample i joins sample i+1, and the last joins the
        /// first.
        /// </summary>
        private readonly Vector2[] _inner;
        /// <summary>
        /// Outward unit normals at each sample, smoothed over seven neighbouring edges.
        /// </summary>
        private readonly Vector2[] _normal;
        /// <summary>
        /// Per-sample wave offsets for the front and the crazing band, and finger heights that push
        /// the front ahead in narrow spots.
        /// </summary>
        private readonly float[] _frontWaves;
        private readonly float[] _crazingWaves;
        private readonly float[] _finger;
        private Mesh _band;
        private Mesh _crazed;
        private LineRenderer _seam;
        private LineRenderer _seamHalo;
        /// <summary>
        /// Landing time; every age here is measured from it.
        /// </summary>
        private float _born;
        private readonly PortalImpact _impact;
        /// <summary>
        /// Number of chips that currently have a loose object; FlyLoose runs only while it is above
        /// zero.
        /// </summary>
        private int _flying;
        private bool _cracksGrown;
        /// <summary>
        /// Every random choice draws from this generator, so the order of calls in the constructor
        /// fixes the whole layout.
        /// </summary>
        private readonly System.Random _rnd;
        private int _mask;
        /// <summary>
        /// Renderer whose material the chips borrow; null when no usable wall was found.
        /// </summary>
        private Renderer _wall;
        /// <summary>
        /// Copy of the wall's property block, made only when the wall has one, and applied to each
        /// chip body.
        /// </summary>
        private MaterialPropertyBlock _wallBlock;
        private readonly TearStyle _style;
        /// <summary>
        /// Per-sample 0 to 1 measure of how violent the outline is there; it widens the seam.
        /// </summary>
        private readonly float[] _violence;
        /// <summary>
        /// The outline's corner points before resampling, one per mark laid in Tear.
        /// </summary>
        private Vector2[] _opening;
        private readonly PortalDims _dims;
        private Mesh _torn;
        private Mesh _crackMesh;
        /// <summary>
        /// One (tip sample, shoulder sample) pair per break; each sends two cracks outward.
        /// </summary>
        private readonly List<(int, int)> _breaks = new List<(int, int)>();
        private readonly List<Crack> _cracks = new List<Crack>();

        /// <summary>
        /// After LinkNeighbours these are sorted by Distance, nearest first.
        /// </summary>
        private readonly List<Chip> _chips = new List<Chip>();
        /// <summary>
        /// Every mesh created through Own; Destroy frees them and Disown removes one early.
        /// </summary>
        private readonly List<Mesh> _meshes = new List<Mesh>();
        /// <summary>
        /// Scratch buffers shared by RebuildTorn, RebuildCrazed, RebuildCracks and CrackEnd; each
        /// rebuild clears them and must upload them to its mesh before the next rebuild runs.
        /// </summary>
        private readonly List<Vector3> _verts = new List<Vector3>();
        private readonly List<Color> _cols = new List<Color>();
        private readonly List<int> _tris = new List<int>();
        /// <summary>
        /// Whether the rim, torn layer, crazing and cracks are shown; parts created later take this
        /// state in AfterImpact.
        /// </summary>
        private bool _afterImpactOn = true;
        private readonly List<Renderer> _afterImpact = new List<Renderer>();
        /// <summary>
        /// One surface probe: Z is the height along the holder's forward axis; Uv and Lightmap are
        /// valid only when Mapped; Wrapped means the point was found on a surface round an edge,
        /// and then Pos and Up are used instead of Z.
        /// </summary>
        private struct SurfacePoint { public float Z; public Vector2 Uv, Lightmap; public bool Mapped, Hit, Wrapped; public Vector3 Pos, Up; }
        /// <summary>
        /// Height of the flat face under the portal centre, set by the constructor's probe and left
        /// at the default when the probe misses.
        /// </summary>
        private float _flat = -0.03f;
        private readonly Dictionary<long, SurfacePoint> _surface = new Dictionary<long, SurfacePoint>();
        /// <summary>
        /// Height used when a probe misses.
        /// </summary>
        private float Surface => _flat;

        /// <summary>
        /// Plans the whole tear at landing. A plain tear gets only its outline, seam and rim; a
        /// detailed one also gets chips, cracks and the first layout, and then logs its surface
        /// once.
        /// </summary>
        public PortalTear(Transform holder, Material glow, Transform portal, float landed, bool plain, PortalDims dims)
        {
            _dims = dims;
            // A round portal gets the deeper, wider round style; any other gets the rectangular
            // gun style.
            _style = dims.Round ? MineTear : GunTear;
            _holder = holder;
            _glow = glow;
            _born = landed;
            _plain = plain;
            Samples = plain ? PlainSamples : DetailedSamples;
            _inner = new Vector2[Samples];
            _normal = new Vector2[Samples];
            _violence = new float[Samples];
            _frontWaves = new float[Samples];
            _crazingWaves = new float[Samples];
            _finger = new float[Samples];
            Vector3 at = portal.position;
            // Seeds the generator from the portal's rounded position, so a tear at the same spot
            // lays out the same way.
            _rnd = new System.Random(Mathf.RoundToInt(at.x * 73f) ^ (Mathf.RoundToInt(at.y * 151f) << 8)
                                     ^ (Mathf.RoundToInt(at.z * 37f) << 16));
            _mask = PortalPlacement.SolidMask(null);
            // Starts 0.1 in front of the portal and probes back; a hit at distance 0.13 gives a
            // flat face at -0.03, the same as the default.
            if (Physics.Raycast(portal.position + portal.forward * 0.1f, -portal.forward, out var hit,
                                ProbeDepth, _mask, QueryTriggerInteraction.Ignore))
                _flat = 0.1f - hit.distance;
            // The plain path skips the wall material and the chips, and Tick returns after the
            // seam for it.
            if (plain)
            {
                Tear();
                BuildSeam();
                BuildRim();
                // The impact effect gets the outline and the Inside, Place and OnSurface
                // callbacks, so it follows the same hole and surface.
                _impact = new PortalImpact(_holder, _glow != null ? _glow.color : Color.white, _inner,
                                           Inside, Place, OnSurface, _rnd, landed, _dims);
                return;
            }
            // Sets _ownFace and _wall as well as returning the material.
            _face = SurfaceMaterial(portal, out _ownFace, out _wall);
            if (_wall != null && _wall.HasPropertyBlock())
            {
                _wallBlock = new MaterialPropertyBlock();
                _wall.GetPropertyBlock(_wallBlock);
            }
            _edge = PortalVisuals.FrameMaterial;
            // The order matters: Craze needs the outline and its boxes, PlanCracks needs the chips
            // and _breaks, FlakeAlongCracks needs the cracks, LinkNeighbours must sort after the
            // distances are final, and Layout needs the neighbours.
            Tear();
            Craze(portal);
            PlanCracks();
            FlakeAlongCracks();
            LinkNeighbours();
            BuildSeam();
            Layout(true);
            _impact = new PortalImpact(_holder, _glow != null ? _glow.color : Color.white, _inner,
                                       Inside, Place, OnSurface, _rnd, landed, _dims);
            // HashSet.Add returns false for a key seen before, so this logs once per surface.
            if (_loggedSurfaces.Add(_wall != null ? _wall.name + "/" + _face.shader.name : "none"))
            {
                // Samples a point 5 cm beyond the right edge, which should be plain wall, to
                // report whether the wall's coordinates can be read.
                SurfacePoint s = SampleAt(new Vector2(_dims.HalfWidth + 0.05f, 0f));
                Plugin.Log.LogInfo(
                    string.Format("Portal tear: {0} chips, {1} cracks; surface '{2}' ",
                        _chips.Count, _cracks.Count, _wall != null ? _wall.name : "none") +
                    string.Format("lightmap {0} scaleOffset {1}, ",
                        _wall != null ? _wall.lightmapIndex : -1,
                        _wall != null ? _wall.lightmapScaleOffset : Vector4.zero) +
                    string.Format("wall coordinates {0} uv {1:F3} lightmap uv {2:F3}, ",
                        s.Mapped ? "read" : "not readable: planar mapping", s.Uv, s.Lightmap) +
                    string.Format("block {0}, shader '{1}', static batched {2}, light probes {3} (once per surface)",
                        _wallBlock != null, _face.shader.name, _wall != null && _wall.isPartOfStaticBatch,
                        _wall != null ? _wall.lightProbeUsage.ToString() : "-"));
            }
        }

        /// <summary>
        /// Uniform float between a and b from the shared generator.
        /// </summary>
        private float R(float a, float b) => a + (float)_rnd.NextDouble() * (b - a);

        /// <summary>
        /// Probes the surface once per 2 cm grid cell and caches the result, misses included. For
        /// example (0.437, -0.11) rounds to cell (22, -6) and is probed at (0.44, -0.12), so every
        /// point in that cell shares one result.
        /// </summary>
        private SurfacePoint SampleAt(Vector2 p)
        {
            int qx = Mathf.RoundToInt(p.x * 50f), qy = Mathf.RoundToInt(p.y * 50f);
            // qx fills the high 32 bits and qy, cast to uint, only the low 32, so each cell gets a
            // distinct key even for negative values.
            long key = ((long)qx << 32) ^ (uint)qy;
            if (_surface.TryGetValue(key, out var cached)) return cached;
            // The probe starts 0.15 in front of the plane and runs back 0.4, so heights from 0.15
            // down to -0.25 can be found.
            Vector3 origin = _holder.TransformPoint(new Vector3(qx / 50f, qy / 50f, 0.15f));
            var s = new SurfacePoint { Z = Surface };
            if (Physics.Raycast(origin, -_holder.forward, out var hit, ProbeDepth, _mask, QueryTriggerInteraction.Ignore))
            {
                // The ray runs along -forward from z = 0.15, so a hit at distance 0.18 gives Z =
                // -0.03.
                s.Z = 0.15f - hit.distance; s.Hit = true;
                Map(ref s, hit);
            }
            // Off the flat face: look for the surface the hole wraps round.
            if (!_plain && (!s.Hit || Mathf.Abs(s.Z - _flat) > OffFace)) Wrap(new Vector2(qx / 50f, qy / 50f), ref s);
            // Misses are cached too, so a point is raycast at most once.
            _surface[key] = s;
            return s;
        }
        // Only MeshColliders carry a texture UV, and only our own wall's surface takes its material.
        private void Map(ref SurfacePoint s, RaycastHit hit)
        {
            s.Mapped = false;
            if (!(hit.collider is MeshCollider) || _wall == null || Owner(hit.collider) != _wall) return;
            s.Uv = hit.textureCoord; s.Lightmap = hit.lightmapCoord;
            // A zero texture coordinate is taken as unreadable, and planar mapping is used for it.
            s.Mapped = s.Uv != Vector2.zero;
        }
        /// <summary>
        /// True when a probe from in front hits the flat face, that is within OffFace of _flat.
        /// </summary>
        private bool FaceAt(Vector2 p)
        {
            bool hit = Physics.Raycast(_holder.TransformPoint(new Vector3(p.x, p.y, 0.15f)), -_holder.forward,
                out var h, ProbeDepth, _mask, QueryTriggerInteraction.Ignore);
            return hit && Mathf.Abs(0.15f - h.distance - _flat) <= OffFace;
        }
        // Finds the rim of the flat face between the tear and p, then looks sideways from it for
        // the surface that continues round the edge.
        private void Wrap(Vector2 p, ref SurfacePoint s)
        {
            // Whether the point stood out in front of the face has to be read before the reset
            // below clears Hit and Z.
            bool protruding = s.Hit && s.Z > _flat + OffFace;   // on a protrusion, seen from in front
            s.Hit = false; s.Z = Surface; s.Mapped = false;
            // The nearest outline sample is the starting point that should lie on the flat face;
            // if it does not, the point stays a miss at the default height.
            Nearest(p, out int near);
            Vector2 outside = _inner[near];
            Vector2 inside = p;
            if (!FaceAt(outside)) return;                     // not over our surface at all
            // Seven halvings narrow the face's rim, between the outline sample and p, to 1/128 of
            // their distance.
            for (int i = 0; i < 7; i++)                       // bisect to the rim
            {
                Vector2 mid = (outside + inside) * 0.5f;
                if (FaceAt(mid)) outside = mid; else inside = mid;
            }
            // depth is how far p lies past the rim, and it is reused as how far in front of or
            // behind the face to probe.
            Vector2 along = p - outside;
            float depth = along.magnitude;
            if (depth < BoxSlack) return;
            along /= depth;
            Vector3 from, dir;
            if (protruding)                                   // the surface stands out in front
            {
                // Starts 5 cm back on the face side of the rim, raised to the depth, and looks
                // sideways toward p to meet the side of the protrusion.
                from = new Vector3(outside.x - along.x * 0.05f, outside.y - along.y * 0.05f, _flat + depth);
                dir = new Vector3(along.x, along.y, 0f);
            }
            else                                              // behind the face; look through the hole
            {
                // Starts 0.3 beyond the rim and depth below the face, and looks back toward the
                // rim; for p 0.06 past the rim it starts at z = _flat - 0.06.
                from = new Vector3(outside.x + along.x * 0.3f, outside.y + along.y * 0.3f, _flat - depth);
                dir = new Vector3(-along.x, -along.y, 0f);
            }
            if (!Physics.Raycast(_holder.TransformPoint(from), _holder.TransformDirection(dir), out var h,
                    ProbeDepth, _mask, QueryTriggerInteraction.Ignore)) return;
            // The hit point and normal are kept in holder space, and Z takes the point's height so
            // SurfaceAt stays meaningful.
            s.Hit = s.Wrapped = true;
            s.Pos = _holder.InverseTransformPoint(h.point);
            s.Up = _holder.InverseTransformDirection(h.normal).normalized;
            s.Z = s.Pos.z;
            Map(ref s, h);
        }
        /// <summary>
        /// Wrapped points are lifted along their surface normal; others are lifted straight up from
        /// their sampled height.
        /// </summary>
        private Vector3 Place(Vector2 p, float lift)
        {
            SurfacePoint s = SampleAt(p);
            return s.Wrapped ? s.Pos + s.Up * lift : new Vector3(p.x, p.y, s.Z + lift);
        }
        private Vector3 UpAt(Vector2 p)
        {
            SurfacePoint s = SampleAt(p);
            return s.Wrapped ? s.Up : Vector3.forward;
        }
        // A chip that wraps round a bend is relaid densely, once.
        private bool Bent(Chip chip)
        {
            if (chip.FoldKnown) return chip.IsBent;
            chip.FoldKnown = true;
            chip.IsBent = Bent(chip.Cell);
            if (!chip.IsBent) return false;
            chip.Fold = Dense(chip.Cell, out chip.FoldFrom);
            chip.FoldPts = new List<Vector2>(); chip.FoldTris = new List<int>();
            Rings(chip.Fold, chip.Centre, FoldRings, chip.FoldPts, chip.FoldTris);
            return true;
        }
        /// <summary>
        /// A loop counts as bent when any of its corners lies on a wrapped surface.
        /// </summary>
        private bool Bent(Vector2[] loop)
        {
            foreach (Vector2 v in loop) if (SampleAt(v).Wrapped) return true;
            return false;
        }
        /// <summary>
        /// Splits each edge into equal pieces no longer than FoldStep; an edge 0.04 long gets
        /// ceil(0.04 / 0.015) = 3 pieces, at 0, 1/3 and 2/3. from[k] is the index of the edge the
        /// new point came from.
        /// </summary>
        private static Vector2[] Dense(Vector2[] loop, out int[] from)
        {
            var d = new List<Vector2>(loop.Length * 4);
            var f = new List<int>(loop.Length * 4);
            for (int i = 0; i < loop.Length; i++)
            {
                Vector2 a = loop[i], b = loop[(i + 1) % loop.Length];
                int n = Mathf.Max(1, Mathf.CeilToInt((b - a).magnitude / FoldStep));
                for (int k = 0; k < n; k++) { d.Add(Vector2.Lerp(a, b, k / (float)n)); f.Add(i); }
            }
            from = f.ToArray();
            return d.ToArray();
        }
        /// <summary>
        /// Adds the centre and then rings ring copies of the loop scaled toward it, the last ring
        /// being the loop itself, so n = 4 and rings = 6 give 25 points, 4 fan triangles and 40
        /// strip triangles. first offsets the indices into a shared buffer.
        /// </summary>
        private static void Rings(Vector2[] loop, Vector2 centre, int rings, List<Vector2> pts, List<int> tris,
                                  int first = 0)
        {
            int n = loop.Length;
            pts.Add(centre);
            for (int ring = 1; ring <= rings; ring++)
                foreach (Vector2 v in loop) pts.Add(Vector2.Lerp(centre, v, ring / (float)rings));
            for (int i = 0; i < n; i++) { int next = (i + 1) % n;
                tris.Add(first); tris.Add(first + 1 + i); tris.Add(first + 1 + next); }
            for (int ring = 1; ring < rings; ring++)
            {
                int a = first + 1 + (ring - 1) * n, b = a + n;
                for (int i = 0; i < n; i++) { int next = (i + 1) % n;
                    tris.Add(a + i); tris.Add(b + i); tris.Add(b + next);
                    tris.Add(a + i); tris.Add(b + next); tris.Add(a + next); }
            }
        }
        /// <summary>
        /// Only the height; a wrapped point's position and normal are ignored here.
        /// </summary>
        private float SurfaceAt(Vector2 p) => SampleAt(p).Z;

        /// <summary>
        /// Used by the impact effect: true when the probe hit and the point is wrapped or within 4
        /// cm of the flat height.
        /// </summary>
        private bool OnSurface(Vector2 p)
        {
            SurfacePoint s = SampleAt(p);
            return s.Hit && (s.Wrapped || Mathf.Abs(s.Z - _flat) < 0.04f);
        }

        /// <summary>
        /// The renderer on the collider's own object, or else the nearest one on a parent.
        /// </summary>
        private static Renderer Owner(Collider c)
        {
            Renderer r = c.GetComponent<Renderer>();
            return r != null ? r : c.GetComponentInParent<Renderer>();
        }

        private float _nextLayout;

        /// <summary>
        /// Built once, with three vertices per sample: a white one on the plane, a dark one at wall
        /// height and a transparent one OffFace outward. Two strips join each sample to the next.
        /// </summary>
        private void BuildRim()
        {
            if (_band != null) return;
            var v = new List<Vector3>(); var c = new List<Color>(); var t = new List<int>();
            for (int i = 0; i < Samples; i++)
            {
                Vector2 on = _inner[i], off = _inner[i] + _normal[i] * OffFace;
                float z = SurfaceAt(on);
                if (Mathf.Abs(z - _flat) > OffFace) z = _flat;   // the wall, never what is behind it
                const float corner = 0.35f;
                // The fixed z of 0.002 keeps this vertex just in front of the plane whatever the
                // wall height.
                v.Add(new Vector3(on.x, on.y, 0.002f));       c.Add(Color.white);
                v.Add(new Vector3(on.x, on.y, z + 0.001f));   c.Add(new Color(corner, corner, corner, 1f));
                // The outer vertex follows a wrapped surface when there is one; otherwise it stays
                // at wall height.
                Vector3 underWall = SampleAt(off).Wrapped ? Place(off, 0.001f)
                                                          : new Vector3(off.x, off.y, z + 0.001f);
                v.Add(underWall);                              c.Add(new Color(0.1f, 0.1f, 0.1f, 0f));
            }
            for (int i = 0; i < Samples; i++)
            {
                // Sample i's vertices start at i * 3; the last sample joins the first.
                int a = i * 3, b = ((i + 1) % Samples) * 3;
                for (int k = 0; k < 2; k++)
                { t.Add(a + k); t.Add(a + k + 1); t.Add(b + k + 1); t.Add(a + k); t.Add(b + k + 1); t.Add(b + k); }
            }
            _band = Own(new Mesh { name = "PortalTearRim", hideFlags = HideFlags.HideAndDontSave });
            _band.SetVertices(v); _band.SetColors(c); _band.SetTriangles(t, 0); _band.RecalculateBounds();
            // Hidden or shown with the other after-impact parts.
            AfterImpact(Render(Part("TearRim"), _band, new[] { _glow }, 1));
        }

        // The ground left behind by chips that have come loose.
        private void RebuildTorn()
        {
            // Redraws the patch under every flying or gone chip as a fan from its centre, coloured
            // by TornGlow and lifted 1.5 mm.
            var v = _verts; var c = _cols; var t = _tris;
            v.Clear(); c.Clear(); t.Clear();
            foreach (Chip chip in _chips)
            {
                if (chip.State != ChipState.Flying && chip.State != ChipState.Gone) continue;
                // A bent chip uses its ring triangulation so the patch follows the bend.
                if (Bent(chip))
                {
                    int firstF = v.Count;
                    // Colours are cached because TornGlow scans every outline sample.
                    if (chip.FoldTorn == null)
                    {
                        chip.FoldTorn = new Color[chip.FoldPts.Count];
                        for (int i = 0; i < chip.FoldTorn.Length; i++) chip.FoldTorn[i] = TornGlow(chip.FoldPts[i]);
                    }
                    for (int i = 0; i < chip.FoldPts.Count; i++) { v.Add(Place(chip.FoldPts[i], 0.0015f)); c.Add(chip.FoldTorn[i]); }
                    foreach (int x in chip.FoldTris) t.Add(firstF + x);
                    continue;
                }
                int first = v.Count;
                if (chip.TornColours == null)
                {
                    chip.TornColours = new Color[chip.Cell.Length + 1];
                    chip.TornColours[0] = TornGlow(chip.Centre);
                    for (int i = 0; i < chip.Cell.Length; i++) chip.TornColours[i + 1] = TornGlow(chip.Cell[i]);
                }
                // A flat chip uses its sampled height only, without wrapping.
                v.Add(new Vector3(chip.Centre.x, chip.Centre.y, SurfaceAt(chip.Centre) + 0.0015f));
                c.Add(chip.TornColours[0]);
                for (int i = 0; i < chip.Cell.Length; i++)
                {
                    Vector2 p = chip.Cell[i]; v.Add(new Vector3(p.x, p.y, SurfaceAt(p) + 0.0015f));
                    c.Add(chip.TornColours[i + 1]);
                }
                int n = chip.Cell.Length;
                for (int i = 0; i < n; i++) { t.Add(first); t.Add(first + 1 + i); t.Add(first + 1 + (i + 1) % n); }
            }
            // The mesh is made on first use and marked dynamic since it is rebuilt on each layout
            // pass that changes it.
            if (_torn == null)
            {
                _torn = Own(new Mesh { name = "PortalTornLayer", hideFlags = HideFlags.HideAndDontSave });
                _torn.MarkDynamic();
                AfterImpact(Render(Part("TornLayer"), _torn, new[] { _glow }, 1));
            }
            _torn.Clear();
            _torn.SetVertices(v); _torn.SetColors(c); _torn.SetTriangles(t, 0); _torn.RecalculateBounds();
        }
        // Bright next to the tear, darker further away.
        private Color TornGlow(Vector2 p)
        {
            // Brightness runs from 0.9 at the outline to 0.3 at 0.25 away and is squared: at 0.125
            // it is 0.6, giving 0.36.
            float d = Nearest(p, out _);
            float v = Mathf.Lerp(0.9f, 0.3f, Mathf.Clamp01(d / 0.25f));
            float c = v * v;
            return new Color(c, c, c, 1f);
        }

        // -- The crazing around the hole ------------------------------------------------

        private void RebuildCrazed(float age)
        {
            // Draws each crazed chip as a thin band inside its outline: dark and opaque at the
            // edge, bright and transparent toward the centre, brighter and wider the closer the
            // front is.
            var v = _verts; var c = _cols; var t = _tris;
            v.Clear(); c.Clear(); t.Clear();
            foreach (Chip chip in _chips)
            {
                if (chip.State != ChipState.Crazed) continue;
                float front = Front(age, chip.Nearest);
                float crazing = Crazing(age, chip.Nearest);
                // warm is 1 at the front and 0 at the far side of the band; distance 0.1 with
                // front 0.05 and band 0.1 gives 0.5. A held-back chip inside the front clamps to
                // 1.
                float warm = Mathf.Clamp01(1f - (chip.Distance - front) / crazing);
                bool bent = Bent(chip);
                Vector2[] shape = bent ? chip.Fold : chip.Cell;
                // The band's width grows with warmth and age; warm 1 at age 1 gives 0.002 + 0.005
                // * 1.4 = 0.009.
                Vector2[] inner = Shrink(shape, chip.Centre,
                    0.002f + 0.005f * warm * (LayoutEvery + age));
                // warm 0.5 gives 0.02 + 0.1125 = 0.1325, squared to about 0.018.
                float bright = 0.02f + 0.45f * warm * warm;
                bright *= bright;
                int n = shape.Length, outer = v.Count;
                // Two vertices per corner: index outer + 2i at the edge and outer + 2i + 1 on the
                // shrunk copy.
                for (int i = 0; i < n; i++)
                {
                    v.Add(Place(shape[i], 0.0025f)); c.Add(new Color(0.01f, 0.01f, 0.01f, 1f));
                    v.Add(Place(inner[i], 0.0025f)); c.Add(new Color(bright, bright, bright, 0f));
                }
                for (int i = 0; i < n; i++)
                {
                    int a = outer + i * 2, b = outer + ((i + 1) % n) * 2;
                    // No border along the tear itself.
                    int src = bent ? chip.FoldFrom[i] : i;
                    if (chip.OnTear != null && chip.OnTear[src]) continue;
                    t.Add(a); t.Add(b);     t.Add(b + 1); t.Add(a); t.Add(b + 1); t.Add(a + 1);
                }
            }
            // Sorting order 2 draws the crazing over the rim and torn layer, which use order 1.
            if (_crazed == null)
            {
                _crazed = Own(new Mesh { name = "PortalCrazing", hideFlags = HideFlags.HideAndDontSave });
                _crazed.MarkDynamic();
                AfterImpact(Render(Part("Crazing"), _crazed, new[] { _glow }, 2));
            }
            _crazed.Clear();
            _crazed.SetVertices(v); _crazed.SetColors(c); _crazed.SetTriangles(t, 0);
            _crazed.RecalculateBounds();
            // Called only after the crazing mesh has its data, since the cracks reuse the same
            // scratch buffers.
            RebuildCracks(age);
        }

        // -- The cracks -----------------------------------------------------------------
        // Laid out once, along the chips' own borders, and grown in over time.
        private sealed class Crack
        {
            public readonly List<Vector2> Points = new List<Vector2>();
            /// <summary>
            /// Seconds after the growth start at which this crack begins to run.
            /// </summary>
            public float Delay;
            /// <summary>
            /// Total polyline length, set when the crack is kept.
            /// </summary>
            public float Length;
            public float Width;
        }

        /// <summary>
        /// Turns the chips' corners into a graph, merging shared corners by CornerKey, then traces
        /// cracks outward through it from rim corners and from each break's tip and shoulder.
        /// </summary>
        private void PlanCracks()
        {
            // The chips' corners are the crack network.
            var corners = new List<Vector2>();
            var index = new Dictionary<long, int>();
            var links = new List<HashSet<int>>();
            // Returns the corner's index, adding it with an empty link set the first time its key
            // is seen.
            int Corner(Vector2 o)
            {
                long k = CornerKey(o);
                if (index.TryGetValue(k, out int j)) return j;
                index[k] = corners.Count; corners.Add(o); links.Add(new HashSet<int>());
                return corners.Count - 1;
            }
            foreach (Chip chip in _chips)
                for (int i = 0; i < chip.Cell.Length; i++)
                {
                    int a = Corner(chip.Cell[i]), b = Corner(chip.Cell[(i + 1) % chip.Cell.Length]);
                    // Both ends can round to the same key when an edge is shorter than the key
                    // grid.
                    if (a == b) continue;
                    links[a].Add(b); links[b].Add(a);
                }
            if (corners.Count == 0) return;
            // Each corner's distance from the outline; Trace moves only to corners further out, so
            // every crack runs away from the hole and ends.
            var away = new float[corners.Count];
            for (int i = 0; i < corners.Count; i++) away[i] = Nearest(corners[i], out _);
            // Cracks starting at the rim.
            {
                var rim = new List<int>();
                // Rim corners lie within 7 cm of an outline sample.
                for (int i = 0; i < corners.Count; i++) if (away[i] < 0.07f) rim.Add(i);
                // Picks CrackCount random rim corners, repeats allowed, each with a delay of up to
                // 0.2 s.
                for (int n = 0; n < _style.CrackCount && rim.Count > 0; n++)
                    Trace(corners, links, away, rim[_rnd.Next(rim.Count)], R(0f, 0.2f),
                          R(0.011f, 0.016f) * _style.CrackWidth);
            }
            // Each break in the outline sends two cracks outward, from its tip and its shoulder.
            foreach (var brk in _breaks)
                foreach (var limb in new[] {
                    (j: brk.Item1, w: 0.019f * _style.CrackWidth, d: R(0f, 0.04f)),
                    (j: brk.Item2, w: 0.014f * _style.CrackWidth, d: R(0.02f, 0.07f)) })
                {
                    // Finds the corner nearest the break's sample within 0.1 (the best distance
                    // starts at 0.1 squared); a break with no corner that close sends no crack
                    // from it.
                    int j = limb.j;
                    int from = -1;
                    float best = 0.1f * 0.1f;
                    for (int c = 0; c < corners.Count; c++)
                    {
                        float d2 = (corners[c] - _inner[j]).sqrMagnitude;
                        if (d2 < best) { best = d2; from = c; }
                    }
                    if (from < 0) continue;
                    // Steered along the sample's outward normal, so the cracks fan away from the
                    // break.
                    Trace(corners, links, away, from, limb.d, limb.w, 0, _normal[j]);
                }
        }

        // A free-running crack from the end of a traced one, stopping where the surface ends;
        // a first-level one may fork once.
        private void Fracture(Vector2 from, Vector2 dir, float length, float delay, float width, int depth)
        {
            var c = new Crack { Delay = delay, Width = width };
            c.Points.Add(from);
            float heading = Mathf.Atan2(dir.y, dir.x);
            // Two to four segments, each turning up to 0.6 rad from the heading.
            int segments = 2 + _rnd.Next(3);
            Vector2 at = from;
            float total = 0f;
            (Vector2 from, float angle)? branch = null;
            for (int i = 0; i < segments; i++)
            {
                float a = heading + R(-0.6f, 0.6f);
                Vector2 step = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                // Each segment runs about its share of the length, scaled by 0.7 to 1.3.
                float run = length / segments * R(0.7f, 1.3f);
                float done = 0f;
                bool stopped = false;
                while (done < run)
                {
                    // Steps of at most 3 cm, each checked against the surface, so the crack stops
                    // where the probes stop hitting.
                    float seg = Mathf.Min(0.03f, run - done);
                    Vector2 p = at + step * seg;
                    if (!SampleAt(p).Hit) { stopped = true; break; }   // the surface ends here
                    at = p; done += seg;
                }
                if (done > 0.001f) { c.Points.Add(at); total += done; }
                if (stopped) break;
                // A first-level crack forks with 60% chance at the end of its second-to-last
                // segment.
                if (depth == 0 && i == segments - 2 && R(0f, 1f) < 0.6f) branch = (at, a);
            }
            // A crack that never moved is dropped together with its fork.
            if (c.Points.Count < 2) return;
            c.Length = total;
            _cracks.Add(c);
            if (branch.HasValue)
            {
                // The fork turns 0.5 to 0.9 rad to either side and gets 40% of the length, 60% of
                // the width and 0.08 s more delay; depth 1 stops it forking again.
                float turn = (R(0f, 1f) < 0.5f ? 1f : -1f) * R(0.5f, 0.9f);
                float angle = branch.Value.angle + turn;
                Fracture(branch.Value.from, new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)),
                         length * 0.4f, delay + 0.08f, width * 0.6f, 1);
            }
        }

        // Chips on a crack come loose a little earlier.
        private void FlakeAlongCracks()
        {
            // Looks for chips that have a corner where a crack passes.
            var onCrack = new HashSet<long>();
            foreach (Crack c in _cracks) foreach (Vector2 p in c.Points) onCrack.Add(CornerKey(p));
            // Such a chip's distance shrinks by 15%, so the front reaches it sooner: 0.2 becomes
            // 0.17. This runs before LinkNeighbours sorts by distance.
            foreach (Chip chip in _chips) foreach (Vector2 p in chip.Cell) if (onCrack.Contains(CornerKey(p)))
            { chip.Distance *= 0.85f; break; }
        }

        /// <summary>
        /// Rounds to a 2.5 mm grid (400 per unit) and packs x into the high bits and y into the low
        /// bits, as in SampleAt.
        /// </summary>
        private static long CornerKey(Vector2 p) =>
            ((long)Mathf.RoundToInt(p.x * 400f) << 32) ^ (uint)Mathf.RoundToInt(p.y * 400f);

        // Walks outward from corner to corner until no neighbour lies further from the tear,
        // sometimes branching, and ends in a free fracture.
        private void Trace(List<Vector2> corners, List<HashSet<int>> links, float[] away, int from,
                           float delay, float width, int depth = 0, Vector2? toward = null)
        {
            // Starts at the given corner; the crack is kept only if it reaches at least one more
            // corner.
            var c = new Crack { Delay = delay, Width = width };
            c.Points.Add(corners[from]);
            int at = from;
            var choices = new List<int>();
            while (true)
            {
                choices.Clear();
                foreach (int next in links[at])
                    if (away[next] > away[at] + 0.004f) choices.Add(next);
                if (choices.Count == 0) break;
                int pick = choices[_rnd.Next(choices.Count)];
                // Steered along a direction where one is given.
                if (toward is Vector2 pull)
                {
                    float best = float.MinValue;
                    foreach (int next in choices)
                    {
                        float f = Vector2.Dot((corners[next] - corners[at]).normalized, pull) + R(-0.25f, 0.25f);
                        if (f > best) { best = f; pick = next; }
                    }
                }
                // With 30% chance at a fork, and at most two levels deep, the next choice after
                // the pick starts a thinner, later side crack that keeps the same steering.
                if (choices.Count > 1 && depth < 2 && R(0f, 1f) < 0.3f)
                {
                    int side = choices[(choices.IndexOf(pick) + 1) % choices.Count];
                    Trace(corners, links, away, side, delay + 0.06f, width * 0.7f, depth + 1, toward);
                }
                at = pick;
                c.Points.Add(corners[at]);
            }
            // The length is summed before the check below; a crack with one point is dropped.
            float len = 0f;
            for (int i = 1; i < c.Points.Count; i++) len += (c.Points[i] - c.Points[i - 1]).magnitude;
            if (c.Points.Count < 2) return;
            c.Length = len;
            _cracks.Add(c);
            Vector2 end = c.Points[c.Points.Count - 1];
            Vector2 prev = c.Points[c.Points.Count - 2];
            // A top-level crack goes on, with 75% chance, into a free fracture 0.08 to 0.2 long in
            // its last direction.
            if (depth == 0 && R(0f, 1f) < 0.75f)
                Fracture(end, (end - prev).normalized, R(0.08f, 0.2f), delay + 0.12f, width * 0.8f, 1);
        }

        private static Vector2 Rotate(Vector2 v, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad; float c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        /// <summary>
        /// Rebuilds the crack strips for the current time; age is not read, as growth is timed from
        /// landing.
        /// </summary>
        private void RebuildCracks(float age)
        {
            // Once fully grown the mesh is left alone.
            if (_cracksGrown && _crackMesh != null) return;
            var v = _verts; var c = _cols; var t = _tris;
            v.Clear(); c.Clear(); t.Clear();
            // After 2.06 s since landing the cracks count as grown, and this pass is the last to
            // rebuild them.
            _cracksGrown = UnityEngine.Time.time - _born >= 2.06f;
            foreach (Crack k in _cracks)
            {
                // Growth starts 0.36 s after landing plus the crack's delay and runs linearly over
                // CrackGrow seconds.
                float grown = Mathf.Clamp01((UnityEngine.Time.time - _born - 0.36f - k.Delay) / CrackGrow);
                // Eased: halfway through the growth time the crack is already 1 - 0.5³ = 0.875 of
                // its length.
                float len = k.Length * (1f - (1f - grown) * (1f - grown) * (1f - grown));  // it runs ahead and slows down
                // Cracks shorter than 5 mm are not drawn yet.
                if (len <= 0.005f) continue;
                float taken = 0f;
                for (int i = 0; i + 1 < k.Points.Count && taken < len; i++)
                {
                    Vector2 a = k.Points[i], b = k.Points[i + 1];
                    float run = (b - a).magnitude;
                    // The last visible segment is cut where the grown length runs out.
                    if (taken + run > len) { b = a + (b - a) * ((len - taken) / run); run = len - taken; }
                    // u0 and u1 are fractions of the whole crack, so the taper runs over the full
                    // length even while it grows.
                    float u0 = taken / k.Length, u1 = (taken + run) / k.Length;
                    taken += run;
                    Vector2 side = new Vector2(-(b - a).y, (b - a).x).normalized;
                    // Thinner and darker towards the end.
                    float w0 = k.Width * (1f - 0.75f * u0) * 0.5f, w1 = k.Width * (1f - 0.75f * u1) * 0.5f;
                    // Brightness falls from 1 at the start to 0.2 squared, that is 0.04, at the
                    // far end.
                    float g0 = Mathf.Pow(1f - 0.8f * u0, 2f), g1 = Mathf.Pow(1f - 0.8f * u1, 2f);
                    // Split into short pieces so it follows a curved surface.
                    int seg = Mathf.Max(1, Mathf.CeilToInt(run / FoldStep));
                    for (int j = 0; j < seg; j++)
                    {
                        float ua = j / (float)seg, ub = (j + 1) / (float)seg;
                        // The two CrackEnd calls add four vertices: the left and right edge at ua,
                        // then at ub.
                        int first = _verts.Count;
                        CrackEnd(Vector2.Lerp(a, b, ua), side, Mathf.Lerp(w0, w1, ua), Mathf.Lerp(g0, g1, ua));
                        CrackEnd(Vector2.Lerp(a, b, ub), side, Mathf.Lerp(w0, w1, ub), Mathf.Lerp(g0, g1, ub));
                        t.Add(first); t.Add(first + 2); t.Add(first + 3); t.Add(first); t.Add(first + 3); t.Add(first + 1);
                    }
                }
            }
            if (_crackMesh == null)
            {
                _crackMesh = Own(new Mesh { name = "PortalCracks", hideFlags = HideFlags.HideAndDontSave });
                _crackMesh.MarkDynamic();
                AfterImpact(Render(Part("Cracks"), _crackMesh, new[] { _glow }, 2));
            }
            _crackMesh.Clear();
            _crackMesh.SetVertices(v); _crackMesh.SetColors(c); _crackMesh.SetTriangles(t, 0);
            _crackMesh.RecalculateBounds();
        }

        /// <summary>
        /// Adds the left and then the right edge vertex, lifted 3 mm along the surface; the
        /// triangle indices in RebuildCracks rely on this order.
        /// </summary>
        private void CrackEnd(Vector2 p, Vector2 side, float w, float g)
        {
            _verts.Add(Place(p + side * w, 0.003f)); _verts.Add(Place(p - side * w, 0.003f));
            var col = new Color(g, g, g, 1f); _cols.Add(col); _cols.Add(col);
        }

        // -- Picking one up ------------------------------------------------------------

        private void Loosen(Chip chip)
        {
            var builder = new FlakeBuilder();
            // Shrunk by 3 mm so the loose chip sits inside the torn patch.
            Vector2[] shape = Shrink(chip.Cell, chip.Centre, 0.003f);
            chip.BaseZ = SurfaceAt(chip.Centre);
            chip.Base = Place(chip.Centre, 0f);
            chip.Up = UpAt(chip.Centre);
            // A bent chip is built densely so it follows the surface.
            bool bent = Bent(chip);
            if (bent) shape = Dense(shape, out _);
            // Vertices are made relative to Base because the chip's object is placed at Base.
            builder.Add(shape, chip.Centre, q => Place(q, 0f) - chip.Base, UpAt, bent ? FoldRings : 0);
            var mesh = Own(new Mesh { name = "PortalChip", hideFlags = HideFlags.HideAndDontSave });
            // Reads the wall's coordinates through the same cached samples.
            builder.Fill(mesh, _holder, SampleAt, chip.Centre);
            GameObject holder = Part("Chip");
            holder.transform.localPosition = chip.Base;
            chip.Mesh = mesh;
            // The mesh's three submeshes take the face, edge and glow materials in that order.
            chip.Body = Render(holder, mesh, new[] { _face, _edge, _glow }, 3);
            LikeTheWall(chip.Body);
            chip.Loose = holder.transform;
            _flying++;
            chip.State = ChipState.Flying; chip.Since = UnityEngine.Time.time;
            // Flies away from the portal centre, or along the outline normal when the centre is at
            // the origin.
            Vector2 dir = chip.Centre.sqrMagnitude > 0.0001f ? chip.Centre.normalized : _normal[chip.Nearest];
            // Speed 4 to 8 cm/s outward plus 4 to 8 cm/s along the surface normal.
            chip.Velocity = new Vector3(dir.x, dir.y, 0f) * R(0.04f, 0.08f) + chip.Up * R(0.04f, 0.08f);
            chip.Spin = new Vector3(R(-35f, 35f), R(-35f, 35f), R(-20f, 20f));
            // The energy copy starts fully transparent and scaled 3% larger, with the glow
            // material on all three submeshes.
            chip.EnergyMesh = Own(UnityEngine.Object.Instantiate(mesh));
            chip.EnergyColours = new Color[chip.EnergyMesh.vertexCount];
            for (int i = 0; i < chip.EnergyColours.Length; i++) chip.EnergyColours[i] = new Color(1f, 1f, 1f, 0f);
            chip.EnergyMesh.colors = chip.EnergyColours; chip.EnergyAlpha = 0f;
            GameObject blanket = Part("Energy");
            blanket.transform.SetParent(holder.transform, false);
            blanket.transform.localScale = Vector3.one * 1.03f;
            Render(blanket, chip.EnergyMesh, new[] { _glow, _glow, _glow }, 4);
        }

        // Lifts each loose chip, lets it drift and spin, covers it in glow and shrinks it away.
        private void FlyLoose()
        {
            float now = UnityEngine.Time.time, dt = UnityEngine.Time.deltaTime;
            foreach (Chip chip in _chips)
            {
                if (chip.Loose == null) continue;
                float age = now - chip.Since;
                // At GoneAt the object is destroyed; Disown also drops its meshes from _meshes so
                // Destroy does not reach them again.
                if (age >= GoneAt)
                {
                    UnityEngine.Object.Destroy(chip.Loose.gameObject);
                    Disown(chip.Mesh); Disown(chip.EnergyMesh);
                    chip.Mesh = chip.EnergyMesh = null; chip.Body = null; chip.EnergyColours = null; chip.Loose = null;
                    chip.State = ChipState.Gone;
                    _flying--;
                    continue;
                }
                if (age < LiftTime)
                {
                    // The chip first pops clear of the surface.
                    float k = Mathf.SmoothStep(0f, 1f, age / LiftTime);
                    chip.Loose.localPosition = chip.Base + chip.Up * (0.025f * k);
                }
                else
                {
                    // Drift and spin ramp in over 0.8 s after the lift.
                    float k = Mathf.Clamp01((age - LiftTime) / 0.8f);
                    chip.Loose.localPosition += chip.Velocity * (k * dt);
                    chip.Loose.localRotation *= Quaternion.Euler(chip.Spin * (k * dt));
                }
                // glow is 0 before GlowFrom and 1 after GlowTo.
                float glow = Mathf.SmoothStep(0f, 1f, (age - GlowFrom) / (GlowTo - GlowFrom));
                // gone rises from 0 at GlowTo to 1 at GoneAt.
                float gone = age <= GlowTo ? 0f : (age - GlowTo) / (GoneAt - GlowTo);
                // The body is hidden once the glow has almost covered it.
                if (chip.Body != null) chip.Body.enabled = glow < 0.98f;
                // At age 3.2, gone = 0.6 / 1.2 = 0.5, so alpha = 1 - 0.25 = 0.75.
                float alpha = glow * (1f - gone * gone);
                if (chip.EnergyMesh != null && alpha != chip.EnergyAlpha)
                {
                    chip.EnergyAlpha = alpha;
                    for (int i = 0; i < chip.EnergyColours.Length; i++) chip.EnergyColours[i] = new Color(1f, 1f, 1f, alpha);
                    chip.EnergyMesh.colors = chip.EnergyColours;
                }
                // Shrinks to 15% of full size by GoneAt.
                chip.Loose.localScale = Vector3.one * (1f - 0.85f * gone);
            }
        }

        /// <summary>
        /// Moves each corner toward the centre by gap, stopping at the centre; a corner 0.05 away
        /// with a gap of 0.003 is scaled by 0.94.
        /// </summary>
        private static Vector2[] Shrink(Vector2[] cell, Vector2 centre, float gap)
        {
            var inner = new Vector2[cell.Length];
            for (int k = 0; k < cell.Length; k++)
            {
                Vector2 d = cell[k] - centre;
                inner[k] = centre + d * Mathf.Max(0f, 1f - gap / Mathf.Max(d.magnitude, BoxSlack));
            }
            return inner;
        }

        // The tear's own opening.
        public Vector2[] Opening => _opening;

        // -- The outline -----------------------------------------------------------------

        private static Material SurfaceMaterial(Transform portal, out bool own, out Renderer wall)
        {
            // Picks the material of the renderer behind the portal's centre, or builds a plain
            // one.
            own = false; wall = null;
            // Take the material of the wall the portal sits on; otherwise a plain standard one.
            Vector3 outward = portal.forward;
            if (Physics.Raycast(portal.position + outward * 0.1f, -outward, out var hit,
                                ProbeDepth, PortalPlacement.SolidMask(null), QueryTriggerInteraction.Ignore))
            {
                var renderer = Owner(hit.collider);
                var found = renderer != null ? renderer.sharedMaterial : null;
                // Only materials in a render queue below 2450 are borrowed.
                if (found != null && found.renderQueue < 2450) { wall = renderer; return found; }
            }
            own = true;
            // Shader.Find returns null when the shader is missing, so the visuals' own shader is
            // used then.
            var shader = Shader.Find("Standard");
            return new Material(shader != null ? shader : PortalVisuals.Shader)
                { name = "PortalChip", color = new Color(0.55f, 0.5f, 0.44f) };
        }

        // Lays the jagged outline of the hole: teeth along the door's edge, a few deeper breaks,
        // then the samples, their normals and the noise that shapes the spreading front.
        private void Tear()
        {
            // Builds the door shape and places breaks along its perimeter. Then it lays teeth and
            // break marks, pushes each mark outward, shares the samples out by segment length, and
            // computes normals, break indices and the front's noise.
            float halfW = _dims.HalfWidth, halfH = _dims.HalfHeight;
            float sideX = halfW - _style.Inset, sideY = halfH - _style.Inset, chamfer = _style.DoorChamfer;
            // The rectangle runs counterclockwise from (sideX, 0), the middle of the right side,
            // so position 0 on the perimeter is there and the odd-numbered edges are the four
            // chamfers.
            Vector2[] door = _dims.Round ? RoundDoor() : new[]
            {
                new Vector2(sideX, 0f), new Vector2(sideX, sideY - chamfer), new Vector2(sideX - chamfer, sideY),
                new Vector2(-sideX + chamfer, sideY), new Vector2(-sideX, sideY - chamfer),
                new Vector2(-sideX, -sideY + chamfer), new Vector2(-sideX + chamfer, -sideY),
                new Vector2(sideX - chamfer, -sideY), new Vector2(sideX, -sideY + chamfer)
            };
            float perimeter = 0f;
            for (int i = 0; i < door.Length; i++) perimeter += (door[(i + 1) % door.Length] - door[i]).magnitude;

            // Where along the perimeter the breaks sit.
            var centres = new List<float>();
            if (_dims.Round)
            {
                // Four or five breaks for the round style.
                int wanted = _style.RoundBreaksMin + _rnd.Next(_style.RoundBreaksMax - _style.RoundBreaksMin + 1);
                // The first places where the round door is cut short are used as break centres.
                List<float> ends = CutEnds(door);
                for (int i = 0; i < ends.Count && centres.Count < wanted; i++) centres.Add(ends[i]);
                // With no cuts, the breaks are spread evenly, each jittered by up to 20% of its
                // share: 4 on a perimeter of 4 fall near 0.5, 1.5, 2.5 and 3.5.
                if (centres.Count == 0)
                    for (int i = 0; i < wanted; i++) centres.Add(perimeter * (i + 0.5f + R(-0.2f, 0.2f)) / wanted);
            }
            else
            {
                // At the chamfered corners, sometimes one fewer.
                var corners = new List<float>();
                float along = 0f;
                for (int i = 0; i < door.Length; i++)
                {
                    float len = (door[(i + 1) % door.Length] - door[i]).magnitude;
                    // The middle of each chamfer edge.
                    if (i % 2 == 1) corners.Add(along + len / 2f);
                    along += len;
                }
                // Three or four breaks; with three, one corner is dropped at random.
                int breaks = 3 + _rnd.Next(2);
                if (breaks == 3) corners.RemoveAt(_rnd.Next(4));
                // Multiplying two randoms keeps most breaks close to their corner, within
                // CornerSpread.
                foreach (float c in corners) centres.Add(c + R(-1f, 1f) * R(0f, 1f) * _style.CornerSpread);
            }
            centres.Sort();
            // Up to six passes push neighbouring centres apart toward MinBreakGap, wrapping round
            // the perimeter; a gap of 0.4 with a minimum of 0.6 moves each side 0.1.
            for (int pass = 0; pass < 6; pass++)
                for (int i = 0; i < centres.Count; i++)
                {
                    int j = (i + 1) % centres.Count;
                    float gap = Mathf.Repeat(centres[j] - centres[i], perimeter);
                    if (gap >= _style.MinBreakGap) continue;
                    float push = (_style.MinBreakGap - gap) / 2f;
                    centres[i] -= push;
                    centres[j] += push;
                }
            var spans = new List<(float start, float end)>();
            foreach (float c in centres)
            {
                float mid = Mathf.Repeat(c, perimeter);
                float half = R(_style.BreakWidth * 0.75f, _style.BreakWidth * 1.25f) / 2f;
                // A break that would come within 5 cm of either end of the perimeter is dropped,
                // since spans do not wrap.
                if (mid - half < 0.05f || mid + half > perimeter - 0.05f) continue;
                spans.Add((mid - half, mid + half));
            }

            // The teeth, alternating mostly between deep and shallow, kept clear of the breaks.
            var marks = new List<(float at, float depth, float violence, int brk, int role)>();
            bool deep = true;
            float pos = 0f;
            while (pos < perimeter - 0.04f)
            {
                bool inBreak = false;
                // Teeth are kept 3 cm clear of every break.
                foreach (var span in spans) if (pos > span.start - 0.03f && pos < span.end + 0.03f) inBreak = true;
                if (!inBreak)
                {
                    float tooth = _style.ToothDepth;
                    // Deep teeth take 30% to 100% of ToothDepth and shallow ones 0 to 25%.
                    float depth = deep ? R(0.3f, 1f) * tooth : R(0f, 0.25f) * tooth;
                    // One tooth in ten becomes a spike, 2.2 times as deep plus 1 cm.
                    if (R(0f, 1f) < 0.1f) depth = Mathf.Abs(depth) * 2.2f + 0.01f;
                    marks.Add((pos, depth, Mathf.Min(1f, Mathf.Abs(depth) / (tooth * 1.2f)), -1, 0));
                    // The depth type flips with 60% chance, so the teeth mostly alternate.
                    if (R(0f, 1f) < 0.6f) deep = !deep;
                }
                // One step in five is 2.2 times longer, leaving bare stretches.
                pos += R(_style.StepMin, _style.StepMax) * (R(0f, 1f) < 0.2f ? 2.2f : 1f);
            }
            // Each break: its two ends, a shoulder and a deep tip.
            for (int b = 0; b < spans.Count; b++)
            {
                (float start, float end) = spans[b];
                float width = end - start;
                float depth = R(_style.BreakDepth * 0.8f, _style.BreakDepth * 1.2f);
                float tip = R(0.25f, 0.75f);
                // The shoulder lies on the other side of the middle from the tip, at least
                // 0.12 away. A tip at 0.6 puts the shoulder in 0.2 to 0.48.
                float shoulder = tip > 0.5f ? R(0.2f, tip - 0.12f) : R(tip + 0.12f, 0.8f);
                marks.Add((start, R(0f, 0.3f) * _style.ToothDepth, 0.6f, b, 0));
                marks.Add((start + width * shoulder, depth * R(0.3f, 0.55f), 0.85f, b, 1));
                marks.Add((start + width * tip, depth, 1f, b, 2));
                marks.Add((end, R(0f, 0.3f) * _style.ToothDepth, 0.6f, b, 0));
            }
            // Sorting by position puts each break's marks among the teeth, in perimeter order.
            marks.Sort((p, q) => p.at.CompareTo(q.at));

            var points = new List<(Vector2 at, float violence)>();
            foreach (var mark in marks)
            {
                Vector2 on = OnDoor(door, mark.at, out Vector2 normal);
                // On a round door the push is radial, away from the centre.
                if (_dims.Round && on.sqrMagnitude > 1e-6f) normal = on.normalized;
                Vector2 p = on + normal * mark.depth;
                // Each pushed point is pulled back just inside the portal's own shape.
                points.Add((_dims.Round ? WithinShape(p) : Within(p, halfW, halfH, _dims.Chamfer), mark.violence));
            }

            // Share the samples out by length.
            int n = points.Count;
            var lengths = new float[n];
            float total = 0f;
            for (int i = 0; i < n; i++)
            {
                // Lengths go round the closed loop, from the last point back to the first.
                lengths[i] = (points[(i + 1) % n].at - points[i].at).magnitude;
                total += lengths[i];
            }
            var counts = new int[n];
            int sum = 0;
            for (int i = 0; i < n; i++)
            {
                // Each span gets a share of the samples in proportion to its length, and at least
                // one; a span of 5% of the loop gets 10 of 200.
                counts[i] = Mathf.Max(1, Mathf.RoundToInt(Samples * lengths[i] / total));
                sum += counts[i];
            }
            // Rounding can overshoot, so samples are taken from the span with the most.
            for (; sum > Samples; sum--)
            {
                int most = 0;
                for (int i = 1; i < n; i++) if (counts[i] > counts[most]) most = i;
                counts[most]--;
            }
            // If short, samples go to the span with the widest spacing.
            for (; sum < Samples; sum++)
            {
                int longest = 0;
                for (int i = 1; i < n; i++)
                    if (lengths[i] / counts[i] > lengths[longest] / counts[longest]) longest = i;
                counts[longest]++;
            }
            // A mark's point becomes exactly sample startOf[i], which is how the break tips and
            // shoulders are found below.
            var startOf = new int[n];
            int t = 0;
            for (int i = 0; i < n; i++)
            {
                startOf[i] = t;
                var (a, va) = points[i];
                var (b, vb) = points[(i + 1) % n];
                for (int k = 0; k < counts[i]; k++, t++)
                {
                    float u = k / (float)counts[i];
                    _inner[t] = Vector2.Lerp(a, b, u);
                    _violence[t] = Mathf.Lerp(va, vb, u);
                }
            }
            // Outward normals, smoothed over a few neighbours.
            for (int i = 0; i < Samples; i++)
            {
                Vector2 bisector = Vector2.zero;
                // Sums the unit right-hand normals of the seven edges around sample i; on this
                // counterclockwise loop they point away from the hole.
                for (int o = -3; o <= 3; o++)
                {
                    Vector2 d = _inner[(i + o + 1 + Samples) % Samples] - _inner[(i + o + Samples) % Samples];
                    // Degenerate edges are skipped so they add no NaN.
                    if (d.sqrMagnitude > 1e-10f) bisector += new Vector2(d.y, -d.x).normalized;
                }
                _normal[i] = bisector.normalized;
            }
            for (int b = 0; b < spans.Count; b++)
            {
                int tipAt = -1, shoulderAt = -1;
                // Marks and points share their indices, since each mark made one point.
                for (int i = 0; i < n; i++)
                {
                    if (marks[i].brk != b) continue;
                    if (marks[i].role == 2) tipAt = startOf[i];
                    if (marks[i].role == 1) shoulderAt = startOf[i];
                }
                if (tipAt >= 0 && shoulderAt >= 0) _breaks.Add((tipAt, shoulderAt));
            }
            var opening = new List<Vector2>(n);
            foreach (var point in points) opening.Add(point.at);
            _opening = opening.ToArray();
            // Must run before Inside, SegmentNear or OnTear are used, as they read these boxes.
            BoxSegments();

            // Uneven progress of the front round the rim, plus a few fingers that run ahead.
            var frontWaves = new[] { (3f, R(0f, 6.3f), 0.45f), (7f, R(0f, 6.3f), 0.3f), (17f, R(0f, 6.3f), 0.2f) };
            var crazingWaves = new[] { (3f, R(0f, 6.3f), 0.45f), (7f, R(0f, 6.3f), 0.3f), (17f, R(0f, 6.3f), 0.2f) };
            var fingers = new List<(float at, float width, float height)>();
            // Four to six fingers, each at a random place round the lap, 1.5% to 4.5% of a lap
            // wide.
            int fingerCount = 4 + _rnd.Next(3);
            for (int i = 0; i < fingerCount; i++) fingers.Add((R(0f, 1f), R(0.015f, 0.045f), R(0.06f, 0.2f)));
            for (int i = 0; i < Samples; i++)
            {
                float u = i / (float)Samples;
                _frontWaves[i] = Waves(frontWaves, u);
                // The crazing noise is offset by 0.37 of a lap so it does not line up with the
                // front's.
                _crazingWaves[i] = Waves(crazingWaves, u + 0.37f);
                foreach (var f in fingers)
                {
                    // Distance round the loop, so a finger near u = 0 also reaches samples near u
                    // = 1.
                    float d = Mathf.Min(Mathf.Abs(u - f.at), 1f - Mathf.Abs(u - f.at));
                    // A finger peaks at its height and falls to zero at its width; where fingers
                    // overlap the higher one wins.
                    if (d < f.width) _finger[i] = Mathf.Max(_finger[i], f.height * Mathf.Pow(1f - d / f.width, 1.5f));
                }
            }
        }

        /// <summary>
        /// Walks the edges to distance d along the perimeter; past the end it clamps to the last
        /// edge's end. The normal is the edge's right-hand side, outward on a counterclockwise
        /// door.
        /// </summary>
        private static Vector2 OnDoor(Vector2[] door, float d, out Vector2 normal)
        {
            for (int i = 0; i < door.Length; i++)
            {
                Vector2 a = door[i], b = door[(i + 1) % door.Length];
                float len = (b - a).magnitude;
                if (d <= len || i == door.Length - 1)
                {
                    Vector2 dir = (b - a) / len;
                    normal = new Vector2(dir.y, -dir.x);
                    return a + dir * Mathf.Min(d, len);
                }
                d -= len;
            }
            normal = Vector2.up;
            return door[0];
        }

        /// <summary>
        /// The smaller of the inset half width and the shape's radius less CutInset, never under 5
        /// cm.
        /// </summary>
        private float DoorRadius(float angle) =>
            Mathf.Max(0.05f, Mathf.Min(_dims.HalfWidth - _style.Inset, _dims.RadiusAt(angle) - CutInset));

        /// <summary>
        /// RoundDoorPoints points, counterclockwise from angle 0.
        /// </summary>
        private Vector2[] RoundDoor()
        {
            var door = new Vector2[RoundDoorPoints];
            for (int i = 0; i < RoundDoorPoints; i++)
            {
                float angle = 2f * Mathf.PI * i / RoundDoorPoints;
                door[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * DoorRadius(angle);
            }
            return door;
        }

        // Perimeter positions where the round door leaves its full radius.
        private List<float> CutEnds(Vector2[] door)
        {
            var ends = new List<float>();
            // A door point more than 2 cm short of the full inset radius counts as cut.
            float limit = _dims.HalfWidth - _style.Inset - 0.02f;
            float along = 0f;
            for (int i = 0; i < door.Length; i++)
            {
                Vector2 a = door[i], b = door[(i + 1) % door.Length];
                // An edge that crosses the limit records its middle as a perimeter position.
                if (a.magnitude < limit != b.magnitude < limit) ends.Add(along + (b - a).magnitude * 0.5f);
                along += (b - a).magnitude;
            }
            return ends;
        }

        /// <summary>
        /// Pulls a point back along its ray from the centre to 6 mm inside the shape's radius at
        /// that angle.
        /// </summary>
        private Vector2 WithinShape(Vector2 p)
        {
            float r = p.magnitude;
            if (r < 1e-5f) return p;
            float limit = _dims.RadiusAt(Mathf.Atan2(p.y, p.x));
            if (r <= limit - 0.006f) return p;
            return p * (Mathf.Max(0f, limit - 0.006f) / r);
        }

        /// <summary>
        /// Scales the point toward the centre until it is 6 mm inside the half sizes and inside the
        /// chamfer line |x| + |y|; with halfW 0.5, x = 0.6 is scaled by 0.494 / 0.6.
        /// </summary>
        private static Vector2 Within(Vector2 p, float halfW, float halfH, float chamfer)
        {
            float ax = Mathf.Abs(p.x), ay = Mathf.Abs(p.y);
            float scale = 1f;
            if (ax > halfW - 0.006f) scale = Mathf.Min(scale, (halfW - 0.006f) / ax);
            if (ay > halfH - 0.006f) scale = Mathf.Min(scale, (halfH - 0.006f) / ay);
            float diagonal = halfW + halfH - chamfer - 0.006f;
            if (ax + ay > diagonal) scale = Mathf.Min(scale, diagonal / (ax + ay));
            return p * scale;
        }

        private static bool OnSurfaceLevel(SurfacePoint s, float flat) => s.Hit && Mathf.Abs(s.Z - flat) <= OffFace;

        /// <summary>
        /// Sum of sines; t is measured in laps, so frequency is cycles per lap.
        /// </summary>
        private static float Waves((float freq, float phase, float amp)[] waves, float t)
        {
            float sum = 0f;
            foreach (var w in waves) sum += Mathf.Sin(t * 2f * Mathf.PI * w.freq + w.phase) * w.amp;
            return sum;
        }

        // -- Bookkeeping ----------------------------------------------------------------

        private bool _settled;                  // every chip decided and none still flying

        /// <summary>
        /// Runs every frame: the impact, the seam's paint, the after-impact parts, the layout or
        /// crack growth, and the flying chips.
        /// </summary>
        public void Tick()
        {
            // t is the impact's settle level from PortalImpact.Settled; it paints the seam and
            // shows the after-impact parts once above 0.5.
            float t = PortalImpact.Settled(UnityEngine.Time.time - _born, _dims.Round);
            _impact?.Tick();
            // The core is lerped 60% toward white; the halo pulses between 0.35 and 0.55 of the
            // glow colour.
            if (_seam != null) { Color b = _glow != null ? _glow.color : Color.white; LiveLines.Paint(_seam, Color.Lerp(b, Color.white, 0.6f), t); LiveLines.Paint(_seamHalo, b, (0.45f + 0.1f * Mathf.Sin(UnityEngine.Time.time * 3f)) * t); }
            ShowAfterImpact(t > 0.5f);
            if (_plain) return;
            // Layout runs every LayoutEvery seconds until settled; between passes the cracks are
            // regrown each frame until grown.
            if (!_settled && UnityEngine.Time.time >= _nextLayout) Layout(false);
            else if (!_cracksGrown) RebuildCracks(Age);
            if (_flying > 0) FlyLoose();
        }

        /// <summary>
        /// Only toggles renderers when the state changes.
        /// </summary>
        private void ShowAfterImpact(bool on)
        {
            if (on == _afterImpactOn) return;
            _afterImpactOn = on;
            foreach (Renderer r in _afterImpact) if (r != null) r.enabled = on;
        }
        /// <summary>
        /// A part created after the toggle starts in the current state.
        /// </summary>
        private void AfterImpact(Renderer r)
        {
            _afterImpact.Add(r);
            if (r != null) r.enabled = _afterImpactOn;
        }

        /// <summary>
        /// Sorts chips nearest first, finds each chip's neighbours by shared corner keys, marks
        /// chips touching the outline, and picks one to three small stragglers near the hole.
        /// </summary>
        private void LinkNeighbours()
        {
            // Nearest first, so Layout meets inner chips first in a pass and an inner chip gone in
            // that pass already exposes the next one out.
            _chips.Sort((x, y) => x.Distance.CompareTo(y.Distance));
            var byCorner = new Dictionary<long, List<Chip>>();
            foreach (Chip chip in _chips)
                foreach (Vector2 v in chip.Cell)
                {
                    long key = CornerKey(v);
                    if (!byCorner.TryGetValue(key, out var with)) byCorner[key] = with = new List<Chip>();
                    with.Add(chip);
                    if (!chip.Edge && OnTear(v, 0.005f)) chip.Edge = true;
                }
            foreach (Chip chip in _chips)
                foreach (Vector2 v in chip.Cell)
                    foreach (Chip other in byCorner[CornerKey(v)])
                        if (other != chip && !chip.Neighbours.Contains(other)) chip.Neighbours.Add(other);

            // A few small chips near the tear hold on longer than the rest.
            var areas = new List<float>(_chips.Count);
            foreach (Chip chip in _chips) areas.Add(Area(chip.Cell));
            areas.Sort();
            // A chip counts as small at or below half the median area.
            float small = areas.Count > 0 ? areas[areas.Count / 2] * 0.5f : 0f;
            var pool = new List<(Chip chip, float area)>();
            foreach (Chip chip in _chips)
            {
                float area = Area(chip.Cell);
                // Only chips within half the distance the front reaches at full age can be
                // stragglers.
                if (chip.Distance <= Front(1f, chip.Nearest) * 0.5f && area <= small) pool.Add((chip, area));
            }
            // One to three are wanted, with at most 200 tries, and none within StragglerGap of
            // another.
            int n = 1 + _rnd.Next(3);
            var stragglers = new List<Chip>();
            for (int tries = 0; tries < 200 && stragglers.Count < n && pool.Count > 0; tries++)
            {
                Chip pick = pool[_rnd.Next(pool.Count)].chip;
                if (pick.Straggler) continue;
                bool clear = true;
                foreach (Chip s in stragglers) if ((s.Centre - pick.Centre).sqrMagnitude < StragglerGap * StragglerGap)
                    clear = false;
                if (!clear) continue;
                pick.Straggler = true;
                stragglers.Add(pick);
            }
        }

        // A chip may come loose only once it is on the tear or a neighbour has gone.
        private static bool Exposed(Chip chip, bool first)
        {
            if (chip.Edge) return true;
            foreach (Chip n in chip.Neighbours)
            {
                // A neighbour already gone leaves the chip open.
                if (n.State == ChipState.Gone) return true;
                // A straggler neighbour the front has passed also exposes it, even while held on.
                if (n.Straggler && n.Due) return true;
                // A flying neighbour exposes it after PeelDelay seconds, except on the first pass.
                if (!first && n.State == ChipState.Flying && UnityEngine.Time.time - n.Since > PeelDelay) return true;
            }
            return false;
        }

        /// <summary>
        /// Gives each chip its wanted state for the current age. A chip past the front flies, or
        /// goes at once, only when exposed and not a straggler. Then the rim, torn layer, crazing
        /// and cracks are rebuilt and settling is checked.
        /// </summary>
        private void Layout(bool first)
        {
            _nextLayout = UnityEngine.Time.time + LayoutEvery;
            float age = Age;
            // torn starts true while the torn mesh does not exist, so the first pass always builds
            // it.
            bool changed = false, torn = _torn == null;
            foreach (Chip chip in _chips)
            {
                float front = Front(age, chip.Nearest);
                float crazing = Crazing(age, chip.Nearest);
                // With front 0.05 and band 0.08, a chip at 0.03 wants to fly, one at 0.1 to craze
                // and one at 0.2 to stay hidden.
                ChipState want = chip.Distance < front ? ChipState.Flying
                    : chip.Distance <= front + crazing ? ChipState.Crazed : ChipState.Hidden;
                // Due is set before the skip below, so a straggler already held at Crazed still
                // reports that the front has passed it.
                chip.Due = want == ChipState.Flying;
                // Finished and flying chips are left alone.
                if (chip.State == ChipState.Gone || chip.State == ChipState.Flying) continue;
                if (want == ChipState.Flying && (chip.Straggler || !Exposed(chip, first))) want = ChipState.Crazed;
                if (want == chip.State) continue;
                changed = true;
                // On the first pass, or straight from Hidden, a passed chip goes at once without a
                // flying object.
                if (want == ChipState.Flying && (first || chip.State == ChipState.Hidden))
                { chip.State = ChipState.Gone; torn = true; continue; }   // gone at once, without flying
                if (want == ChipState.Flying) { Loosen(chip); torn = true; }
                else chip.State = want;
            }
            // Only the first call builds the rim.
            BuildRim();
            if (torn) RebuildTorn();
            RebuildCrazed(age);
            // Settled once full age is reached, nothing changed this pass and no chip is flying;
            // after that only crack growth and flying chips run.
            _settled = age >= 1f && !changed && _flying == 0;
        }

        /// <summary>
        /// 0 at landing, 1 after FullAge seconds and beyond.
        /// </summary>
        private float Age => Mathf.Clamp01((UnityEngine.Time.time - _born) / FullAge);

        /// <summary>
        /// How far the front has eaten out from the outline: 0.012 at age 0 and 0.112 at age 1 with
        /// no wave or finger; a finger of 0.1 adds 0.013 at age 1.
        /// </summary>
        private float Front(float age, int k) => Mathf.Max(0f,
            (0.012f + 0.1f * age) * (1f + 0.25f * _frontWaves[k]) + (0.03f + 0.1f * age) * _finger[k]);
        /// <summary>
        /// Width of the crazing band beyond the front: 0.05 at age 0 and 0.13 at age 1 with no wave
        /// or finger.
        /// </summary>
        private float Crazing(float age, int k) => 0.05f + 0.08f * age * (1f + 0.3f * _crazingWaves[k]) + (0.1f + 0.25f * age) * _finger[k];

        // -- The chips ----------------------------------------------------------------

        // Scatters jittered seeds round the tear, builds a cell round each and cuts it by the
        // tear's outline.
        private void Craze(Transform portal)
        {
            float worst = 0f;
            // worst is the furthest any part of the damage reaches at full age, plus 6 cm.
            for (int i = 0; i < Samples; i++) worst = Mathf.Max(worst, Front(1f, i) + Crazing(1f, i) + 0.06f);
            float w = _dims.HalfWidth, hh = _dims.HalfHeight;
            PortalPlacement.SolidMask(null);
            _ = portal.forward;
            var candidates = new List<(Vector2 at, float distance, int nearest)>();
            var detailed = new List<Vector2>();
            float margin = worst + 0.2625f;
            // Seeds lie on a ChipStep grid covering the door plus margin, each jittered by up to
            // 0.4 of a step.
            for (float x = -w - margin; x < w + margin; x += ChipStep)
                for (float y = -hh - margin; y < hh + margin; y += ChipStep)
                {
                    Vector2 p = new Vector2(x + R(-0.4f, 0.4f) * ChipStep, y + R(-0.4f, 0.4f) * ChipStep);
                    // Seeds well inside the hole are skipped before the costlier Inside test.
                    if (_dims.Round ? p.magnitude < DoorRadius(Mathf.Atan2(p.y, p.x)) - 0.13f
                                    : Mathf.Abs(p.x) < w - 0.25f && Mathf.Abs(p.y) < hh - 0.25f) continue;   // well inside the hole
                    if (Inside(p)) continue;
                    float d = Nearest(p, out int i);
                    float front = Front(1f, i) + Crazing(1f, i) + 0.06f;
                    // Seeds just beyond the reach make no chips but are kept as neighbours, so the
                    // outermost chips get bounded cells.
                    if (d > front) { if (d < front + 0.2625f) detailed.Add(p); continue; }
                    // Only seeds over a surface become chips.
                    if (SampleAt(p).Hit) candidates.Add((p, d, i));
                }
            var neighbours = new List<Vector2>();
            foreach (var c in candidates)
            {
                neighbours.Clear();
                // Neighbours lie within 0.26 (0.0676 is 0.26 squared); seeds further away cannot
                // clip the 0.4 square.
                foreach (var o in candidates)
                    if (o.at != c.at && ((o.at - c.at).sqrMagnitude < 0.0676f)) neighbours.Add(o.at);
                foreach (Vector2 s in detailed) { var o = s - c.at; if (o.sqrMagnitude < 0.0676f) neighbours.Add(s); }
                List<Vector2> cell = Cell(c.at, neighbours);
                if (cell == null) continue;
                List<Vector2> cut = CutByTear(cell);
                // If the cut along the outline fails or folds, the simpler tangent cut is used
                // instead.
                cell = cut.Count >= 3 && !Folded(cut) ? cut : CutStraight(cell, c.at);
                if (cell.Count < 3 || Folded(cell)) continue;
                Vector2 sum = Vector2.zero;
                foreach (Vector2 v in cell) sum += v;
                bool over = true;
                // Every corner and the centre must lie over a surface, so no chip hangs over empty
                // space.
                foreach (Vector2 v in cell) if (!SampleAt(v).Hit) { over = false; break; }
                if (!over || !SampleAt(sum / cell.Count).Hit) continue;
                bool[] onTear = new bool[cell.Count];
                for (int i = 0; i < cell.Count; i++)
                {
                    Vector2 edge = (cell[i] + cell[(i + 1) % cell.Count]) * 0.5f;
                    // An edge counts as on the tear when both its middle and its first corner lie
                    // within 3 mm of the outline.
                    onTear[i] = OnTear(edge, 0.003f) && OnTear(cell[i], 0.003f);
                }
                _chips.Add(new Chip { Cell = cell.ToArray(), Centre = sum / cell.Count,
                                      Distance = c.distance, Nearest = c.nearest, OnTear = onTear });
            }
        }

        // Cuts the cell by the tear hole, following the outline between where the cell's edge
        // leaves and re-enters it.
        private List<Vector2> CutByTear(List<Vector2> cell)
        {
            // Walks the cell's edges from a corner outside the hole. The first crossing of an edge
            // into the hole starts a detour along the outline and the next crossing ends it, so
            // the parts inside the hole are replaced by outline.
            int n = cell.Count, first = -1;
            for (int i = 0; i < n && first < 0; i++) if (!Inside(cell[i])) first = i;
            if (first < 0) return new List<Vector2>();       // all inside the hole
            var hits = new List<(float s, int seg, Vector2 p)>();
            var result = new List<Vector2>(n + 8);
            // Only outline segments near the cell's box are tested.
            Vector2 boxMin = cell[0], boxMax = cell[0];
            foreach (Vector2 v in cell) { boxMin = Vector2.Min(boxMin, v); boxMax = Vector2.Max(boxMax, v); }
            var near = new List<int>();
            // Only outline segments whose boxes touch the cell's box can cross it.
            for (int i = 0; i < Samples; i++) if (SegmentNear(i, boxMin, boxMax, BoxSlack)) near.Add(i);
            int enter = -1;
            bool entered = false;
            for (int u = 0; u < n; u++)
            {
                Vector2 a = cell[(first + u) % n], b = cell[(first + u + 1) % n];
                // Corners are kept only while the walk is outside the hole.
                if (!entered) result.Add(a);
                hits.Clear();
                foreach (int i in near)
                    if (Cross(a, b, _inner[i], _inner[(i + 1) % Samples], out float s, out Vector2 hit))
                        hits.Add((s, i, hit));
                // Crossings are handled in order along the edge.
                hits.Sort((p, q) => p.s.CompareTo(q.s));
                foreach (var h in hits)
                {
                    if (!entered) { result.Add(h.p); enter = h.seg; entered = true; continue; }
                    // the two sides of the hole between where we left and where we re-entered
                    int forward = (h.seg - enter + Samples) % Samples;
                    int back = (enter - h.seg + Samples) % Samples;
                    int inFwd = 0, inBack = 0;
                    for (int k = 1; k <= forward; k++) if (InCellBox(cell, _inner[(enter + k) % Samples], boxMin, boxMax)) inFwd++;
                    for (int k = 0; k < back; k++) if (InCellBox(cell, _inner[(enter - k + Samples) % Samples], boxMin, boxMax)) inBack++;
                    // Prefers the way with fewer samples outside the cell, and on a tie the
                    // shorter way.
                    if ((forward - inFwd != back - inBack) ? forward - inFwd < back - inBack : forward <= back)
                        for (int k = 1; k <= forward; k++) result.Add(_inner[(enter + k) % Samples]);
                    else
                        for (int k = 0; k < back; k++) result.Add(_inner[(enter - k + Samples) % Samples]);
                    result.Add(h.p);
                    entered = false;
                }
            }
            // Drops consecutive points closer than 0.1 mm.
            for (int i = result.Count - 1; i > 0; i--)
                if ((result[i] - result[i - 1]).sqrMagnitude < 1e-8f) result.RemoveAt(i);
            return result;
        }

        // A simpler cut: by the tangent line at the nearest outline sample, with any corners left
        // inside pulled onto the outline.
        private List<Vector2> CutStraight(List<Vector2> cell, Vector2 seed)
        {
            // Keeps the part of the cell on the outward side of the tangent line at the nearest
            // sample, adding the crossing points.
            Nearest(seed, out int j);
            Vector2 at = _inner[j], n = _normal[j];
            var result = new List<Vector2>(cell.Count + 2);
            for (int i = 0; i < cell.Count; i++)
            {
                Vector2 a = cell[i], b = cell[(i + 1) % cell.Count];
                float da = Vector2.Dot(a - at, n), db = Vector2.Dot(b - at, n);
                if (da >= 0f) result.Add(a);
                if (da < 0f != db < 0f) result.Add(a + (b - a) * (da / (da - db)));
            }
            // Corners still inside the hole are moved to the nearest point on the outline.
            for (int i = 0; i < result.Count; i++)
                if (Inside(result[i])) result[i] = OntoTear(result[i]);
            return result;
        }

        private static bool InCellBox(List<Vector2> poly, Vector2 p, Vector2 lo, Vector2 hi)
        {
            // A bounds test first; the slack keeps a point on the box's edge in.
            const float slack = 0.0011f;
            if (p.x < lo.x - slack || p.x > hi.x + slack || p.y < lo.y - slack || p.y > hi.y + slack) return false;
            return InCell(poly, p);
        }

        /// <summary>
        /// Even-odd crossing test; a point within 1 mm of an edge also counts as inside.
        /// </summary>
        private static bool InCell(List<Vector2> poly, Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)     // crossing number
            {
                Vector2 a = poly[i], b = poly[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            if (inside) return true;
            // A point on the boundary counts as inside too.
            const float edge = 0.000001f;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                Vector2 a = poly[j], span = poly[i] - a;
                float at = span.sqrMagnitude > 0.000000000001f
                         ? Mathf.Clamp01(Vector2.Dot(p - a, span) / span.sqrMagnitude) : 0f;
                if ((a + span * at - p).sqrMagnitude < edge) return true;
            }
            return false;
        }
        /// <summary>
        /// Shoelace formula; the absolute value makes it independent of winding.
        /// </summary>
        private static float Area(Vector2[] poly)
        {
            float sum = 0f;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                sum += poly[j].x * poly[i].y - poly[i].x * poly[j].y;
            return Mathf.Abs(sum) * 0.5f;
        }
        // Whether the outline crosses itself.
        private static bool Folded(List<Vector2> poly)
        {
            // Skips each edge's neighbours, including the last edge next to the first.
            int n = poly.Count;
            for (int i = 0; i < n; i++)
                for (int j = i + 2; j < n; j++)
                    if (!(i == 0 && j == n - 1) &&
                        Cross(poly[i], poly[(i + 1) % n], poly[j], poly[(j + 1) % n],
                              out _, out _)) return true;
            return false;
        }

        /// <summary>
        /// Intersects segment ab with cd; s and u are the fractions along each. Parallel segments
        /// never cross.
        /// </summary>
        private static bool Cross(Vector2 a, Vector2 b, Vector2 c, Vector2 d,
                                  out float s, out Vector2 at)
        {
            Vector2 r = b - a, q = d - c;
            float den = r.x * q.y - r.y * q.x;
            s = 0f; at = default;
            if (Mathf.Abs(den) < 1e-12f) return false;
            Vector2 origin = c - a;
            s = (origin.x * q.y - origin.y * q.x) / den;
            float u = (origin.x * r.y - origin.y * r.x) / den;
            if (s < 0f || s >= 1f || u < 0f || u >= 1f) return false;  // half-open, so a vertex counts once
            at = a + r * s; return true;
        }

        /// <summary>
        /// Nearest point on any outline segment, by brute force.
        /// </summary>
        private Vector2 OntoTear(Vector2 p)
        {
            Vector2 best = p;
            float bestD = float.MaxValue;
            for (int i = 0; i < Samples; i++)
            {
                Vector2 a = _inner[i], span = _inner[(i + 1) % Samples] - a;
                Vector2 q = span.sqrMagnitude < 1e-8f
                    ? a : a + span * Mathf.Clamp01(Vector2.Dot(p - a, span) / span.sqrMagnitude);
                float d = (q - p).sqrMagnitude;
                if (d < bestD) { bestD = d; best = q; }
            }
            return best;
        }

        // Bounds of the whole outline and of each of its segments, for quick rejection.
        private float[] _boxMinX, _boxMaxX, _boxMinY, _boxMaxY;
        private Vector2 _tearMin, _tearMax;

        /// <summary>
        /// Fills the outline's bounds and each segment's bounds from _inner.
        /// </summary>
        private void BoxSegments()
        {
            _boxMinX = new float[Samples]; _boxMaxX = new float[Samples];
            _boxMinY = new float[Samples]; _boxMaxY = new float[Samples];
            _tearMin = _tearMax = _inner[0];
            foreach (Vector2 v in _inner) { _tearMin = Vector2.Min(_tearMin, v); _tearMax = Vector2.Max(_tearMax, v); }
            for (int k = 0; k < Samples; k++)
            {
                Vector2 a = _inner[k], b = _inner[(k + 1) % Samples];
                _boxMinX[k] = Mathf.Min(a.x, b.x); _boxMaxX[k] = Mathf.Max(a.x, b.x);
                _boxMinY[k] = Mathf.Min(a.y, b.y); _boxMaxY[k] = Mathf.Max(a.y, b.y);
            }
        }
        /// <summary>
        /// True when segment k's box, grown by grow, overlaps the box from lo to hi.
        /// </summary>
        private bool SegmentNear(int k, Vector2 lo, Vector2 hi, float grow) =>
            _boxMinX[k] - grow <= hi.x && _boxMaxX[k] + grow >= lo.x &&
            _boxMinY[k] - grow <= hi.y && _boxMaxY[k] + grow >= lo.y;

        // Within a small distance of the outline, on either side.
        private bool OnTear(Vector2 p, float within)
        {
            // Segments whose boxes are too far away are skipped before the exact distance test.
            float w2 = within * within;
            for (int i = 0; i < Samples; i++)
            {
                if (!SegmentNear(i, p, p, within + BoxSlack)) continue;
                Vector2 a = _inner[i], span = _inner[(i + 1) % Samples] - a;
                Vector2 q = span.sqrMagnitude < 1e-8f
                    ? a : a + span * Mathf.Clamp01(Vector2.Dot(p - a, span) / span.sqrMagnitude);
                if ((q - p).sqrMagnitude < w2) return true;
            }
            return false;
        }

        // The seed's Voronoi cell, clipped from a 0.4 m square by each neighbour's bisector.
        private static List<Vector2> Cell(Vector2 seed, List<Vector2> neighbours)
        {
            // Each neighbour's bisector cuts away the side nearer the neighbour.
            var poly = new List<Vector2> { seed + new Vector2(-.2f, -.2f), seed + new Vector2(.2f, -.2f),
                                           seed + new Vector2(.2f, .2f), seed + new Vector2(-.2f, .2f) };
            var next = new List<Vector2>();
            foreach (Vector2 n in neighbours)
            {
                Vector2 d = n - seed, mid = (n + seed) * 0.5f;
                next.Clear();
                for (int i = 0; i < poly.Count; i++)
                {
                    Vector2 a = poly[i], b = poly[(i + 1) % poly.Count];
                    bool ina = Vector2.Dot(a - mid, d) <= 0f, inb = Vector2.Dot(b - mid, d) <= 0f;
                    if (ina) next.Add(a);
                    if (ina != inb) next.Add(a + (b - a) * (Vector2.Dot(mid - a, d) / Vector2.Dot(b - a, d)));
                }
                // A cell cut down to fewer than three corners is dropped as null.
                if (next.Count < 3) return null;
                poly = new List<Vector2>(next);
            }
            return poly;
        }

        // Whether a point lies inside the tear's outline.
        private bool Inside(Vector2 p)
        {
            // The box reject works only once BoxSegments has run.
            if (_boxMinX != null && (p.x < _tearMin.x || p.x > _tearMax.x || p.y < _tearMin.y || p.y > _tearMax.y))
                return false;
            bool inside = false;
            for (int i = 0, j = Samples - 1; i < Samples; j = i++)
            {
                Vector2 a = _inner[i], b = _inner[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }
        /// <summary>
        /// Distance to the nearest sample point, not to a segment, and that sample's index.
        /// </summary>
        private float Nearest(Vector2 p, out int index)
        {
            float best = float.MaxValue; index = 0;
            for (int i = 0; i < Samples; i++)
            {
                float d = (_inner[i] - p).sqrMagnitude;
                if (d < best) { best = d; index = i; }
            }
            return Mathf.Sqrt(best);
        }

        // -- The live glow ------------------------------------------------------------

        private void BuildSeam()
        {
            // Nothing is drawn when the live lines are not available.
            if (!LiveLines.Available) return;
            Transform t = LiveLines.Holder(_holder, "Seam");
            _seamHalo = LiveLines.Line(t, 0.04f);
            _seam = LiveLines.Line(t, 0.011f);
            var widths = new AnimationCurve();
            // A width key every other sample: violence 0 gives 0.6 and violence 1 gives 2.4.
            for (int i = 0; i < Samples; i += 2)
                widths.AddKey((float)i / Samples, 0.6f + 1.8f * _violence[i] * _violence[i]);
            widths.AddKey(1f, 0.6f + 1.8f * _violence[0] * _violence[0]);   // close the ring
            foreach (LineRenderer line in new[] { _seamHalo, _seam })
            {
                // The same width curve scales a 1.1 cm core and a 4 cm halo.
                line.widthMultiplier = ReferenceEquals(line, _seam) ? 0.011f : 0.04f;
                line.widthCurve = widths;
                line.loop = true; line.positionCount = Samples;
                // The seam sits 4 mm in front of the plane on the outline.
                for (int k = 0; k < Samples; k++) line.SetPosition(k, new Vector3(_inner[k].x, _inner[k].y, 0.004f));
            }
        }

        // -- Utilities ------------------------------------------------------------------

        public void Destroy()
        {
            // Frees the impact, every owned mesh and the material made here; a borrowed wall
            // material is left alone.
            _impact?.Destroy();
            foreach (Mesh m in _meshes) if (m != null) UnityEngine.Object.Destroy(m);
            _meshes.Clear();
            if (_ownFace && _face != null) UnityEngine.Object.Destroy(_face);
        }

        // Chips borrow the wall's lightmap, probes and property block so they look like it.
        private void LikeTheWall(Renderer r)
        {
            // Nothing is borrowed without a wall or when the material was made here.
            if (_wall == null || _ownFace) return;
            // The wall's lightmap is used only when its index is in range and its coordinates
            // could be read from the test point.
            bool mapped = _wall.lightmapIndex >= 0 && _wall.lightmapIndex < 65534 &&
                          SampleAt(new Vector2(_dims.HalfWidth + 0.05f, 0f)).Mapped;
            if (mapped)
            {
                r.lightmapIndex = _wall.lightmapIndex;
                // An identity scale-offset, so the lightmap coordinates copied from the wall are
                // used as they are.
                r.lightmapScaleOffset = new Vector4(1f, 1f, 0f, 0f);
            }
            r.reflectionProbeUsage = _wall.reflectionProbeUsage;
            // Without the lightmap the chip blends light probes instead.
            r.lightProbeUsage = mapped ? _wall.lightProbeUsage : LightProbeUsage.BlendProbes;
            if (_wallBlock != null) r.SetPropertyBlock(_wallBlock, 0);
        }

        /// <summary>
        /// Removes the mesh from the owned list and destroys it at once.
        /// </summary>
        private void Disown(Mesh m) { if (m == null) return; _meshes.Remove(m); UnityEngine.Object.Destroy(m); }
        private Mesh Own(Mesh m) { _meshes.Add(m); return m; }
        private GameObject Part(string name)
        {
            // Parts take the holder's layer and are parented without keeping their world position.
            var go = new GameObject(name) { layer = _holder.gameObject.layer };
            go.transform.SetParent(_holder, false);
            return go;
        }
        private static Renderer Render(GameObject go, Mesh mesh, Material[] materials, int order)
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer r = go.AddComponent<MeshRenderer>();
            // Parts cast no shadows; order sets the sorting order.
            r.sharedMaterials = materials; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.sortingOrder = order;
            return r;
        }

        // Builds a chip's mesh: a top face, an underside and the side walls between them, in
        // three submeshes (face, edge, underside).
        private sealed class FlakeBuilder
        {
            /// <summary>
            /// Vertices, their plane positions for texture lookup, colours, and one index list per
            /// submesh.
            /// </summary>
            private readonly List<Vector3> _v = new List<Vector3>();
            private readonly List<Vector2> _at = new List<Vector2>();
            private readonly List<Color> _c = new List<Color>();
            private readonly List<int> _face = new List<int>();
            private readonly List<int> _edge = new List<int>();
            private readonly List<int> _under = new List<int>();

            /// <summary>
            /// at gives each plane point's position and up its surface normal; rings above zero
            /// uses the ring layout so the chip can follow a bend, and zero uses a simple fan.
            /// </summary>
            public void Add(Vector2[] cell, Vector2 centre, Func<Vector2, Vector3> at, Func<Vector2, Vector3> up, int rings)
            {
                int n = cell.Length, top = _v.Count, bottom, topRim, bottomRim;
                if (rings > 0)
                {
                    var pts = new List<Vector2>();
                    var tris = new List<int>();
                    Rings(cell, centre, rings, pts, tris, 0);
                    // The top sits ChipThickness out along the normal and the underside 1 mm out.
                    foreach (Vector2 p in pts) { _v.Add(at(p) + up(p) * ChipThickness); _at.Add(p); _c.Add(Color.white); }
                    foreach (int i in tris) _face.Add(top + i);
                    bottom = _v.Count;
                    foreach (Vector2 p in pts) { _v.Add(at(p) + up(p) * 0.001f); _at.Add(p); _c.Add(new Color(0.9f, 0.9f, 0.9f, 1f)); }
                    for (int i = 0; i < tris.Count; i += 3)
                    { _under.Add(bottom + tris[i]); _under.Add(bottom + tris[i + 2]); _under.Add(bottom + tris[i + 1]); }
                    // The outer ring, which the side walls join, starts after the centre and the
                    // inner rings.
                    topRim = top + 1 + (rings - 1) * n;
                    bottomRim = bottom + 1 + (rings - 1) * n;
                }
                else
                {
                    foreach (Vector2 p in cell) { _v.Add(at(p) + up(p) * ChipThickness); _at.Add(p); _c.Add(Color.white); }
                    for (int i = 1; i < n - 1; i++) { _face.Add(top); _face.Add(top + i); _face.Add(top + i + 1); }
                    bottom = _v.Count;
                    foreach (Vector2 p in cell) { _v.Add(at(p) + up(p) * 0.001f); _at.Add(p); _c.Add(new Color(0.9f, 0.9f, 0.9f, 1f)); }
                    for (int i = 1; i < n - 1; i++) { _under.Add(bottom); _under.Add(bottom + i + 1); _under.Add(bottom + i); }
                    topRim = top;
                    bottomRim = bottom;
                }
                // Each side quad has four vertices of its own, so RecalculateNormals gives the
                // sides their own normals, not shared with the faces.
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n, first = _v.Count;
                    _v.Add(_v[topRim + i]); _v.Add(_v[topRim + j]); _v.Add(_v[bottomRim + j]); _v.Add(_v[bottomRim + i]);
                    _at.Add(cell[i]); _at.Add(cell[j]); _at.Add(cell[j]); _at.Add(cell[i]);
                    for (int k = 0; k < 4; k++) _c.Add(new Color(0.3f, 0.26f, 0.22f, 1f));
                    _edge.Add(first); _edge.Add(first + 1); _edge.Add(first + 2);
                    _edge.Add(first); _edge.Add(first + 2); _edge.Add(first + 3);
                }
            }

            // Texture coordinates come from the wall where they can be read, otherwise a planar
            // projection in world space.
            public void Fill(Mesh mesh, Transform holder, Func<Vector2, SurfacePoint> sample, Vector2 origin = default)
            {
                mesh.Clear();
                // Submesh 0 is the face, 1 the edge and 2 the underside, matching the order of the
                // materials.
                mesh.subMeshCount = 3;
                mesh.SetVertices(_v);
                mesh.SetColors(_c);
                var uv = new List<Vector2>(_v.Count);
                var lightmap = new List<Vector2>(_v.Count);
                Vector3 right = holder.right, upward = holder.up;
                for (int i = 0; i < _v.Count; i++)
                {
                    Vector2 p = _at[i];
                    SurfacePoint s = sample(p);
                    if (s.Mapped) { uv.Add(s.Uv); lightmap.Add(s.Lightmap); }
                    else
                    {
                        Vector3 world = holder.TransformPoint(new Vector3(p.x, p.y, 0f));
                        // Planar mapping from world position along the holder's right and up axes,
                        // halved, so the texture repeats every 2 units.
                        uv.Add(new Vector2(Vector3.Dot(world, right), Vector3.Dot(world, upward)) * 0.5f);
                        lightmap.Add(Vector2.zero);
                    }
                }
                // Lightmap coordinates go in the second UV channel; the unmapped ones are zero.
                mesh.SetUVs(1, lightmap);
                mesh.SetUVs(0, uv);
                mesh.SetTriangles(_face, 0);
                mesh.SetTriangles(_edge, 1);
                mesh.SetTriangles(_under, 2);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
            }
        }
    }
}
