using System.Collections.Generic;
using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// The single placement test for the Portal firearms. A point takes a Portal only if the static surface
    /// under it is flat where the frame will sit and nothing solid stands in the frame. Moving, breakable or
    /// interactable geometry fizzles wherever it is.
    /// </summary>
    internal static class PortalPlacement
    {
        /// <summary>
        /// The probe starts 0.25 off the surface along its normal, and SurfaceUnder casts 0.31
        /// (0.25 + 0.06). A spot therefore counts as flat when the surface under it lies 0.19 to
        /// 0.31 away, which is 0.06 either side of the centre's plane.
        /// </summary>
        private const float MaxRange = 5000f;
        private const float ProbeHeight = 0.25f;
        private const float FlatTolerance = 0.06f;
        /// <summary>
        /// A surface's normal must have a dot of at least 0.96 with the aimed normal, which allows
        /// a tilt of about 16 degrees.
        /// </summary>
        private const float NormalTolerance = 0.96f;

        private static int _placeableMask;
        private static int _shotMask;
        private static bool _masksReady;
        private static bool _placeableRead;
        /// <summary>
        /// -1 means the mine's reach has not been read yet. Any real value is above 0.5, so the
        /// prefab is read only once.
        /// </summary>
        private static float _mineReach = -1f;

        internal const int HitboxLayer = 11;

        // How far off the surface the frame's clearance test runs, and how far past the frame's half height
        // the nudges reach.
        internal const float ReachLift = 0.15f;

        /// <summary>
        /// Both buffers are shared by every query in this class, so these calls must not overlap.
        /// Hits beyond 128, or beyond 32 for the reach tests, are dropped.
        /// </summary>
        private static readonly RaycastHit[] ShotHits = new RaycastHit[128];
        private static readonly RaycastHit[] ReachHits = new RaycastHit[32];
        /// <summary>
        /// Holds static-surface verdicts per collider for one placement test or one round of reach
        /// tests. Whoever starts a round clears it, so a collider that changes state between rounds
        /// is asked again.
        /// </summary>
        private static readonly Dictionary<Collider, bool> StaticVerdict = new Dictionary<Collider, bool>();

        internal struct Leg
        {
            public Vector3 Origin;
            public Vector3 Direction;
            public float Length;

            public Vector3 End { get { return Origin + Direction * Length; } }
        }

        /// <summary>
        /// The whole of where an aimed shot goes: which surface it takes and the Portal that would stand there,
        /// from a camera and a gun.
        /// </summary>
        public static ShotResult Resolve(Transform cam, GameObject shooterRoot, Weapon gun,
                                         out PortalPose pose, out Vector3 fizzlePoint, out Vector3 fizzleNormal,
                                         out string reason, out Dimension landedIn,
                                         List<Leg> legs = null)
        {
            pose = default;
            fizzlePoint = default;
            fizzleNormal = Vector3.up;
            reason = null;

            if (!Trace(cam.position, cam.forward, MaxRange, shooterRoot, gun, legs, out RaycastHit hit,
                      out Vector3 heading, out landedIn))
            {
                reason = "hit nothing";
                return ShotResult.Miss;
            }

            return ResolveHit(hit, heading, cam.up, gun, out pose,
                              out fizzlePoint, out fizzleNormal, out reason, false);
        }

        /// <summary>
        /// Where the shot lands, told as it goes: straight until it reaches a Portal's mouth, then through
        /// it and out the other, for as many crossings as are allowed.
        ///
        /// On a miss <paramref name="legs"/> still holds the path as far as it went.
        /// </summary>
        public static bool Trace(Vector3 origin, Vector3 dir, float maxDistance,
                                  GameObject shooterRoot, Weapon gun,
                                  List<Leg> legs, out RaycastHit hit, out Vector3 travel, out Dimension landedIn)
        {
            legs?.Clear();
            dir = dir.normalized;
            float range = maxDistance;

            landedIn = shooterRoot != null ? Dimensions.Of(shooterRoot) : Dimensions.OfLocal;

            var mouths = PortalPhysics.CurrentMouths();
            // Each pass is one straight leg. At most four mouths are crossed: meeting a fifth ends
            // the trace as a miss, and legs then holds five legs.
            for (int pass = 0; ; pass++)
            {
                bool struck = NearestHit(origin, dir, range, shooterRoot, gun, out hit);

                // The mouth is taken when nothing is struck, when the hit lies at or past the
                // mouth, or when the hit point lies inside the mouth. That last case lets a shot
                // pass through the wall its Portal stands on.
                if (PortalPhysics.NextMouth(mouths, origin, dir, range, out IShotPortal mouth, out float distance, landedIn)
                    && (!struck || hit.distance >= distance || mouth.Swallows(hit.point, 0f)))
                {
                    legs?.Add(new Leg { Origin = origin, Direction = dir, Length = distance });
                    if (pass >= 4) { travel = dir; hit = default; return false; }

                    Vector3 exit = origin + dir * distance;
                    mouth.Carry(ref exit, ref dir);
                    // The Dimension the shot comes out in depends on whether the mouth is a Door.
                    landedIn = DimensionRule.Through(landedIn, mouth is LinkedPortalMouth l && l.IsDoor);
                    origin = exit;
                    // The legs together never exceed maxDistance.
                    range -= distance;
                    continue;
                }

                // On a miss the last leg runs for whatever range is left.
                legs?.Add(new Leg { Origin = origin, Direction = dir, Length = struck ? hit.distance : range });
                travel = dir;
                return struck;
            }
        }

        /// <summary>
        /// Decides what an already-traced shot does to the surface it took, so a prediction can ask the
        /// same question as the shot without re-running the trace. This calls <see cref="EnsureMasks"/> itself.
        /// </summary>
        public static ShotResult ResolveHit(RaycastHit hit, Vector3 travel, Vector3 fallbackUp, Weapon gun,
                                             out PortalPose pose, out Vector3 fizzlePoint,
                                             out Vector3 fizzleNormal, out string reason, bool minePortal = false)
        {
            pose = default;
            EnsureMasks(gun);
            PortalShape.EnsureMeasured();
            // Verdicts from an earlier shot are dropped, so every collider is judged afresh for
            // this one.
            StaticVerdict.Clear();

            fizzlePoint = hit.point;
            fizzleNormal = hit.normal;

            if (!IsStaticSurface(hit.collider, out reason))
                return ShotResult.Fizzle;

            var at = SurfacePose(hit, travel, fallbackUp);

            // Standing exactly where it was shot is tried first, so the Portal only moves when it cannot
            // simply be there as aimed. A mine's Portal is only ever tried where it was aimed.
            var rot = at.Rotation;
            var dims = PortalShape.Standard;
            // The nudges are measured from PortalShape, so EnsureMeasured must have run before the
            // first call caches them.
            var nudges = minePortal ? NoNudge : Nudges();
            for (int i = 0; i < nudges.Length; i++)
            {
                // A nudge is stored as (vertical, lateral), and here it becomes the frame's local
                // x = lateral and y = vertical.
                var centre = at.Position + rot * new Vector3(nudges[i].y, nudges[i].x, 0f);
                if (Fits(centre, at.Normal, rot, dims, out var onSurface))
                {
                    // The pose stands on the surface point the probe found rather than the nudged
                    // centre, so a slight step in the surface is absorbed.
                    pose = new PortalPose(onSurface, at.Normal, at.Up);
                    return ShotResult.Placed;
                }
            }

            reason = "not enough flat room";
            return ShotResult.Fizzle;
        }

        /// <summary>The orientation a shot lands in: facing the surface it hit, its lower edge running along it.</summary>
        public static PortalPose SurfacePose(RaycastHit hit, Vector3 travel, Vector3 fallbackUp)
        {
            var normal = hit.normal;
            Vector3 up;
            // A normal within about 26 degrees of vertical is a floor or a ceiling. There the
            // Portal's up follows the shot's heading along the surface, and on walls it follows
            // world up.
            if (Mathf.Abs(normal.y) > 0.9f)
            {
                up = Vector3.ProjectOnPlane(travel, normal);
                // 0.01 is a squared length, so any projection shorter than 0.1 is too short to
                // give a direction.
                if (up.sqrMagnitude < 0.01f) up = Vector3.ProjectOnPlane(fallbackUp, normal);
                // Looking straight at the ground leaves no direction to stand up in.
                if (up.sqrMagnitude < 0.01f) up = Vector3.ProjectOnPlane(Vector3.forward, normal);
            }
            else
            {
                up = Vector3.ProjectOnPlane(Vector3.up, normal);
            }

            return new PortalPose(hit.point, normal, up);
        }

        /// <summary>How far an AP mine will settle from where it was dropped, read from its own prefab.</summary>
        public static float MineReach()
        {
            if (_mineReach > 0f) return _mineReach;

            // 5 is set before the read, so a failed or thrown read keeps 5 and is not tried again.
            // A prefab value of 0.5 or less is ignored.
            _mineReach = 5f;
            try
            {
                var prefab = Resources.Load<GameObject>("RandomWeapons/APMine");
                var spawner = prefab != null ? prefab.GetComponent<WeaponHandSpawner>() : null;
                if (spawner != null && GameAccess.PlacementReach(spawner) > 0.5f)
                    _mineReach = GameAccess.PlacementReach(spawner);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Could not read the AP mine's reach, using 5 m: {e.Message}");
            }
            return _mineReach;
        }

        /// <summary>The layers a floor or a wall can be worked on as are the layers of the static world.</summary>
        public static int SolidMask(Weapon gunOrNull)
        {
            EnsureMasks(gunOrNull);
            return _placeableMask;
        }

        /// <summary>
        /// The nearest thing a shot hits that is not the shooter's own body.
        /// </summary>
        public static bool NearestHit(Vector3 origin, Vector3 dir, float maxDistance, GameObject shooterRoot,
                                       Weapon gun, out RaycastHit best)
        {
            EnsureMasks(gun);

            best = default;
            float nearest = float.MaxValue;
            // RaycastNonAlloc returns hits in no particular order, so the nearest one is picked
            // below. Triggers are never hit.
            int n = Physics.RaycastNonAlloc(origin, dir, ShotHits, maxDistance, _shotMask, QueryTriggerInteraction.Ignore);

            var shooter = shooterRoot != null ? shooterRoot.transform : null;
            for (int i = 0; i < n; i++)
            {
                var h = ShotHits[i];
                // Any collider under the shooter's root is skipped, so a shot cannot stop on its
                // own body.
                if (shooter != null && h.collider.transform.IsChildOf(shooter))
                    continue;
                if (h.distance < nearest)
                {
                    nearest = h.distance;
                    best = h;
                }
            }

            return nearest < float.MaxValue;
        }

        /// <summary>
        /// True when the surface belongs to the static world and nothing in it moves: a placeable layer, no
        /// Rigidbody, no NetworkTransform, and none of the game's moving, breakable or interactable objects.
        /// </summary>
        private static bool IsStaticSurface(Collider col, out string why)
        {
            why = null;
            if (col == null) { why = "no collider"; return false; }

            // The layer is tested first, so a surface on the wrong layer is reported by its layer
            // even when it also moves.
            if (((1 << col.gameObject.layer) & _placeableMask) == 0)
            {
                why = $"layer '{LayerMask.LayerToName(col.gameObject.layer)}' of '{col.name}' is not a placeable surface";
                return false;
            }

            // INTERACTABLES: things that would move as a direct result of being shot or hit, which must fizzle.
            if (col.attachedRigidbody != null)
            {
                why = $"'{col.name}' has a Rigidbody";
                return false;
            }
            if (col.GetComponentInParent<FishNet.Component.Transforming.NetworkTransform>() != null)
            {
                why = $"'{col.name}' is a networked moving object";
                return false;
            }
            if (col.GetComponentInParent<MovingPlatform>() != null
                || col.GetComponentInParent<MovingPlatformParent>() != null
                || col.GetComponentInParent<MovingPlatformAnimation>() != null
                || col.GetComponentInParent<Door>() != null
                || col.GetComponentInParent<PhysicsProp>() != null
                || col.GetComponentInParent<ShatterableGlass>() != null
                || col.GetComponentInParent<DetachableObject>() != null
                || col.GetComponentInParent<PlayerHealth>() != null
                || col.GetComponentInParent<ItemBehaviour>() != null
                || col.GetComponentInParent<PrimedMineMarker>() != null)
            {
                why = $"'{col.name}' is a moving or breakable object";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Whether a frame standing on <paramref name="centre"/> would stand flat and fit. Every sample of the
        /// frame is probed from a short way off the surface, and the line from just off the centre to each
        /// sample must be clear.
        /// </summary>
        private static bool Fits(Vector3 centre, Vector3 normal, Quaternion rot, PortalDims dims, out Vector3 onSurface)
        {
            onSurface = centre;
            var probe = normal * ProbeHeight;
            // Every sample is probed relative to the surface point found here, not the nudged
            // centre.
            if (!SurfaceUnder(centre + probe, normal, out var hit))
                return false;

            onSurface = hit.point;

            // The clearance lines run 0.15 off the surface so they do not graze the surface the
            // frame stands on.
            var lifted = onSurface + normal * ReachLift;
            var samples = dims.Samples;
            for (int i = 0; i < samples.Length; i++)
            {
                var offset = rot * new Vector3(samples[i].x, samples[i].y, 0f);
                if (!SurfaceUnder(onSurface + offset + probe, normal, out _))
                    return false;

                // And nothing solid between the frame's centre and the sample, just off the surface.
                if (Physics.Linecast(lifted, lifted + offset, _shotMask, QueryTriggerInteraction.Ignore))
                    return false;
            }

            return true;
        }

        private static bool SurfaceUnder(Vector3 origin, Vector3 normal, out RaycastHit hit)
        {
            if (!Physics.Raycast(origin, -normal, out hit, 0.31f, _shotMask, QueryTriggerInteraction.Ignore))
                return false;

            if (Mathf.Abs(hit.distance - ProbeHeight) > FlatTolerance)
                return false;

            if (Vector3.Dot(hit.normal, normal) < NormalTolerance)
                return false;

            // A collider's verdict is worked out once per round, however many samples land on it.
            if (!StaticVerdict.TryGetValue(hit.collider, out bool takes))
                StaticVerdict[hit.collider] = takes = IsStaticSurface(hit.collider, out _);

            return takes;
        }

        /// <summary>Readies the masks and forgets earlier surface verdicts before a round of reach tests.</summary>
        internal static void BeginReach()
        {
            EnsureMasks(null);
            StaticVerdict.Clear();
        }

        /// <summary>
        /// The mask the holding reach uses: the shot mask minus layer 3 and the Hitbox layer.
        /// </summary>
        private static int ReachMask => _shotMask & ~((1 << HitboxLayer) | (1 << 3));

        private static bool Ignored(Collider c)
            => c.GetComponentInParent<PrimedMineMarker>() != null || c.GetComponentInParent<PlayerHealth>() != null;

        /// <summary>
        /// Whether a point may hold a carryable mine: the nearest surface under it, ignoring primed mines and
        /// players, must be flat, face the same way and be static.
        /// </summary>
        internal static bool ReachSurface(Vector3 point, Vector3 normal)
        {
            // Callers call BeginReach first, because this test does not clear the verdict cache
            // itself.
            int n = Physics.RaycastNonAlloc(point + normal * ProbeHeight, -normal, ReachHits,
                0.31f, ReachMask, QueryTriggerInteraction.Ignore);

            float nearest = float.MaxValue;
            var best = default(RaycastHit);
            for (int i = 0; i < n; i++)
            {
                // A primed mine or a player under the point is looked through to the surface
                // beneath it.
                if (ReachHits[i].distance >= nearest || Ignored(ReachHits[i].collider)) continue;
                nearest = ReachHits[i].distance;
                best = ReachHits[i];
            }
            if (nearest == float.MaxValue
                || Mathf.Abs(best.distance - ProbeHeight) > FlatTolerance
                || Vector3.Dot(best.normal, normal) < NormalTolerance) return false;

            if (!StaticVerdict.TryGetValue(best.collider, out bool takes))
                StaticVerdict[best.collider] = takes = IsStaticSurface(best.collider, out _);
            return takes;
        }

        /// <summary>
        /// Whether anything other than a primed mine or a player lies on the line between the two points.
        /// </summary>
        internal static bool ReachBlocked(Vector3 from, Vector3 to)
        {
            var d = to - from;
            float len = d.magnitude;
            // Two points closer than 0.0001 are never blocked.
            if (len < 0.0001f) return false;

            int n = Physics.RaycastNonAlloc(from, d / len, ReachHits, len, ReachMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (!Ignored(ReachHits[i].collider)) return true;
            return false;
        }

        // Only the spot that was aimed at.
        private static readonly Vector2[] NoNudge = { Vector2.zero };

        private static Vector2[] _nudges;

        // Zero is the spot the shot landed on, and the rest of the grid follows it in order of how far off
        // it is, so the first frame that fits is about as close to the landing as the room allows.
        private static Vector2[] Nudges()
        {
            if (_nudges != null) return _nudges;

            var list = new List<Vector2> { Vector2.zero };
            float halfH = PortalShape.HalfHeight + ReachLift;
            float halfW = PortalShape.HalfWidth + 0.1f;
            // The grid reaches 0.15 past the frame's half height and 0.1 past its half width, in
            // steps of 0.125 vertically and 0.175 laterally. The extra 0.001 keeps the far edge
            // despite float drift.
            for (float v = -halfH; v <= halfH + 0.001f; v += 0.125f)
                for (float l = -halfW; l <= halfW + 0.001f; l += 0.175f)
                    if (Mathf.Abs(v) >= 0.01f || Mathf.Abs(l) >= 0.01f)
                        list.Add(new Vector2(v, l));
            // For example, a nudge of (0.125, 0), with a squared length of 0.0156, is tried before
            // (0, 0.175), with 0.0306. List.Sort is unstable, so nudges of equal length come in no
            // fixed order.
            list.Sort((p, q) => p.sqrMagnitude.CompareTo(q.sqrMagnitude));
            return _nudges = list.ToArray();
        }

        /// <summary>
        /// The full mask a shot is traced against: the placeable layers, layer 3, the Hitbox layer and the
        /// gun's own default layer.
        /// </summary>
        internal static int ShotMask(Weapon gun)
        {
            EnsureMasks(gun);
            return _shotMask;
        }

        private static void EnsureMasks(Weapon gun)
        {
            if (_masksReady) return;

            // Without a gun the placeable layers are read once; the masks stay open until a gun finishes them.
            if (gun == null && _placeableRead) return;
            _placeableRead = true;

            // The placeable layers are read from the AP mine's prefab, with a fixed default if it has none.
            int placeable = (1 << 14) | 1;
            try
            {
                var prefab = Resources.Load<GameObject>("RandomWeapons/APMine");
                var spawner = prefab != null ? prefab.GetComponent<WeaponHandSpawner>() : null;
                if (spawner != null && GameAccess.LandLayer(spawner).value != 0)
                    placeable = GameAccess.LandLayer(spawner).value;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Could not read the mine placement mask, using the default: {e.Message}");
            }

            int shot = placeable | (1 << 3) | (1 << HitboxLayer);
            if (gun != null) shot |= gun.defaultLayer.value;
            _placeableMask = placeable;
            _shotMask = shot;
            _masksReady = gun != null;

            if (_masksReady)
                Plugin.Log.LogInfo(
                    $"Placement masks: placeable=0x{placeable:X} shot=0x{shot:X}");
        }

    }
}
