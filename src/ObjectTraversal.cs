/*
 * Each physics tick, this scans a box in front of every linked portal for thrown items and
 * grenades whose non-kinematic bodies are simulated on this machine. Any that will reach a
 * portal's plane this tick are moved to its partner: mirrored, turned, and pushed out along the
 * exit normal. The shared IgnoredExit map then keeps each moved body from going back through its
 * exit until it has clearly left it, and FixedTick prunes that map before each scan. Grenades
 * riding a planned ballistic path are checked before the path follower's LateUpdate, and the path
 * is replaced by a single resting step at the exit. Map teleporters reach the same turning code
 * through a trigger probe added to grenades on Awake and through patches around the weapon's
 * trigger entry.
 */
using System.Collections.Generic;
using FishNet.Component.Transforming;
using HarmonyLib;
using HeathenEngineering.PhysKit;
using UnityEngine;

namespace PortalGun;

/// <summary>A thrown object passing through a portal or a map teleporter exits it keeping its
/// flight, turned to the exit. Physics bodies are moved directly; a grenade on a planned
/// <see cref="BallisticPathFollow"/> path has its path ended at the exit.</summary>
internal static class ObjectTraversal
{
    /// <summary>Slowest an object may leave an exit at.</summary>
    private const float MinExitSpeed = 2f;

    /// <summary>Slowest an object must approach a portal at to be taken through it.</summary>
    private const float MinEnterSpeed = 0.5f;

    /// <summary>Extra distance in front of the plane an object may still be taken from.</summary>
    private const float EnterSlack = 0.05f;

    /// <summary>How far in front of a portal the scan for objects reaches.</summary>
    private const float ScanDepth = 3f;

    /// <summary>How far in front of the exit plane an object is put.</summary>
    private const float ExitGap = 0.05f;

    /// <summary>How far an object must be past its exit plane before it can go through that portal
    /// again; also the share of the exit's half size an object is kept inside of.</summary>
    private const float LeaveDistance = 0.3f;

    private const float ExitSpread = 0.7f;

    /// <summary>
    /// Drops every held exit, so no body is kept from any portal afterwards.
    /// </summary>
    public static void Reset()
    {
        IgnoredExit.Clear();
    }

    /// <summary>
    /// The order matters: held exits are pruned first, then candidates are gathered from all
    /// portals, then each candidate is tested against the portals and goes through at most one of
    /// them per tick, because of the break below.
    /// </summary>
    public static void FixedTick()
    {
        var portals = PortalManager.All;
        if (portals.Count == 0)
        {
            // With no portals left, there is nothing to measure a held exit against, so the whole
            // map is dropped.
            if (IgnoredExit.Count > 0) IgnoredExit.Clear();
            return;
        }

        ForgetLeftExits();
        Seen.Clear();
        Candidates.Clear();

        for (int i = 0; i < portals.Count; i++)
        {
            var portal = portals[i];
            if (!portal.IsLinked) continue;

            // The box reaches from just behind the plane to ScanDepth in front of it.
            var pose = portal.Pose;
            // Along the portal's z axis the centre sits at (3 - 0.5) * 0.5 = 1.25 and the half
            // depth is (3 + 0.5) * 0.5 = 1.75, so the box covers z from -0.5 to 3; it is also 1 m
            // wider than the portal on every side.
            var centre = pose.ToWorld(new Vector3(0f, 0f, (ScanDepth - 0.5f) * 0.5f));
            var half = new Vector3(portal.Dims.HalfWidth + 1f, portal.Dims.HalfHeight + 1f, (ScanDepth + 0.5f) * 0.5f);
            int count = Physics.OverlapBoxNonAlloc(centre, half, Hits, pose.Rotation, -1, QueryTriggerInteraction.Ignore);
            // A full buffer may mean hits were cut off, so it is doubled and the query is rerun
            // (128, 256, …) until it comes back short or holds 4096.
            while (count == Hits.Length && count < 4096)
            {
                Hits = new Collider[Hits.Length * 2];
                count = Physics.OverlapBoxNonAlloc(centre, half, Hits, pose.Rotation, -1, QueryTriggerInteraction.Ignore);
            }

            for (int j = 0; j < count; j++)
            {
                var body = Hits[j].attachedRigidbody;
                // Seen.Add comes before the costlier checks, so a body seen through several
                // colliders or several scan boxes is judged only once per tick, even when it is
                // rejected.
                if (body != null && !body.isKinematic && Seen.Add(body) && IsThrownObject(body) && SimulatedHere(body))
                    Candidates.Add(body);
            }
        }

        float dt = Time.fixedDeltaTime;
        for (int i = 0; i < Candidates.Count; i++)
        {
            var body = Candidates[i];
            var bounds = Measure(body);
            // When the body has no held exit, ignored stays null and no portal is skipped.
            IgnoredExit.TryGetValue(body, out var ignored);
            var dimension = DimensionOf(body);
            for (int j = 0; j < portals.Count; j++)
            {
                var portal = portals[j];
                if (!portal.IsLinked || ReferenceEquals(portal, ignored) || !portal.OpenTo(dimension)) continue;
                if (!WillEnter(body.velocity, bounds, portal.Pose, portal.Dims, dt)) continue;
                ThroughPortal(body, bounds, portal);
                break;
            }
        }
    }

    private static Dimension DimensionOf(Component thrown)
    {
        var grenade = thrown.GetComponentInChildren<PhysicsGrenade>(true);
        if (grenade != null) return TrickShotExplosions.DimensionOf(grenade);
        var body = thrown.GetComponentInParent<Rigidbody>();
        return DimensionItems.Of(body != null ? body.gameObject : thrown.gameObject);
    }

    private static bool IsThrownObject(Rigidbody rb) =>
        rb.GetComponent<ItemBehaviour>() != null || rb.GetComponentInChildren<PhysicsGrenade>(true) != null;

    /// <summary>
    /// The body must approach the plane at 0.5 m/s or more, and its centre must be no more than 0.1
    /// m behind the plane. Its nearest face must also be within 1.5 ticks of travel plus 0.05 m: at
    /// 10 m/s with a 0.02 s step, that limit is 0.3 + 0.05 = 0.35 m. The point where the body meets
    /// the plane must then lie within the portal's dims.
    /// </summary>
    private static bool WillEnter(Vector3 velocity, Bounds bounds, PortalPose pose, PortalDims dims, float dt)
    {
        float approach = -Vector3.Dot(velocity, pose.Normal);
        if (approach < MinEnterSpeed) return false;

        var local = pose.ToLocal(bounds.center);
        if (local.z < -0.1f) return false;

        float gap = local.z - ExtentAlong(bounds, pose.Normal);
        if (gap > approach * dt * 1.5f + EnterSlack) return false;

        // Where the object meets the plane, in the portal's frame.
        var localVelocity = Quaternion.Inverse(pose.Rotation) * velocity;
        // The gap is clamped at zero, so a body already overlapping the plane is tested where it
        // is now, not projected backwards.
        var atPlane = local + localVelocity * (Mathf.Max(gap, 0f) / approach);
        return dims.Inside(atPlane, 1f);
    }

    private static void ThroughPortal(Rigidbody rb, Bounds bounds, Portal entry)
    {
        var exit = entry.Partner;
        var entryPose = entry.Pose;
        var exitPose = exit.Pose;
        var turn = PortalMaths.Turn(entryPose, exitPose);

        var centre = bounds.center;
        float depth = ExtentAlong(bounds, entryPose.Normal);
        // The bounds centre is mapped onto the exit, then the body's own offset from that centre
        // is turned and added back, because Rigidbody.position need not be the bounds centre.
        var position = exitPose.ToWorld(ExitLocal(entryPose.ToLocal(centre), depth, exit.Dims)) + turn * (rb.position - centre);
        var before = rb.velocity;
        var after = PortalMaths.PushOut(turn * before, exitPose.Normal, MinExitSpeed);

        Apply(rb, position, turn * rb.rotation, after, turn * rb.angularVelocity);
        // Recording the exit stops the next FixedTick from sending the body straight back while it
        // still overlaps the exit's scan box.
        IgnoredExit[rb] = exit;
        if (entry.IsDoor) DimensionItems.ThroughDoor(rb);
        TrickShotExplosions.Mark(rb, entry.IsDoor);

        Plugin.Log.LogInfo(string.Format("Object Traversal {0} {1}->{2}: speed {3:F1} -> {4:F1} m/s",
            rb.name, entry.RoleName, exit.RoleName, before.magnitude, after.magnitude));
    }

    /// <summary>The entry point mirrored onto the exit, kept inside it, set in front of its plane.</summary>
    private static Vector3 ExitLocal(Vector3 entryLocal, float depth, PortalDims exit)
    {
        // x is negated because the exit faces the opposite way. ClampInside is given 0.3 of the
        // exit's half width and half height, so for a half width of 1 m the margin passed is 0.3
        // m. The z value puts the body's nearest face ExitGap in front of the exit plane.
        var point = exit.ClampInside(new Vector2(-entryLocal.x, entryLocal.y),
            exit.HalfWidth * LeaveDistance, exit.HalfHeight * LeaveDistance);
        return new Vector3(point.x, point.y, depth + ExitGap);
    }

    private static void ForgetLeftExits()
    {
        // Expired collects the keys to drop, because a dictionary cannot have entries removed
        // while it is being enumerated.
        if (IgnoredExit.Count == 0) return;

        Expired.Clear();
        foreach (var held in IgnoredExit)
        {
            var body = held.Key;
            var exit = held.Value;
            // The null checks use Unity's object equality, so destroyed bodies and portals are
            // released as well.
            if (body == null || exit == null || !exit.IsLinked || HasLeft(body, exit.Pose, exit.Dims))
                Expired.Add(body);
        }

        for (int i = 0; i < Expired.Count; i++)
            IgnoredExit.Remove(Expired[i]);
    }

    /// <summary>
    /// A body counts as gone if its centre is more than 0.5 m behind the plane, if its nearest face
    /// is more than 0.3 m in front of it, or if it is outside the portal's dims scaled by 1.3.
    /// </summary>
    private static bool HasLeft(Rigidbody rb, PortalPose exit, PortalDims dims)
    {
        var bounds = Measure(rb);
        var local = exit.ToLocal(bounds.center);
        if (local.z < -0.5f) return true;
        if (local.z - ExtentAlong(bounds, exit.Normal) > LeaveDistance) return true;
        return !dims.Inside(local, 1.3f);
    }

    /// <summary>Before a grenade's planned path steps: if the current segment ends this frame on
    /// an open portal, the path is ended at the partner instead.</summary>
    public static void BeforePathStep(BallisticPathFollow follow)
    {
        // The loop below finds the segment that holds follow.time by summing flight times. With
        // segments of 0.4 s and 0.6 s and a time of 0.5 s, the current segment is 1, which runs
        // from 0.4 to 1.0. Only a segment whose impact falls within this frame is acted on.
        if (!follow.playing || follow.path == null || follow.path.Count == 0) return;
        if (PortalManager.All.Count == 0) return;
        if (follow.GetComponent<PhysicsGrenade>() == null) return;

        var paths = follow.path;
        float start = 0f;
        int current = -1;
        for (int i = 0; i < paths.Count; i++)
        {
            float end = start + paths[i].flightTime;
            if (end > follow.time)
            {
                current = i;
                break;
            }
            start = end;
        }
        // current stays -1 once the time is past the end of every segment.
        if (current < 0) return;

        var path = paths[current];
        if (!path.impact.HasValue || path.steps == null || path.steps.Length == 0) return;
        // The segment's end, start + flightTime, must be no later than this frame's end,
        // follow.time + Time.deltaTime.
        if (start + path.flightTime > follow.time + Time.deltaTime) return;

        var last = path.steps[path.steps.Length - 1];
        var impact = path.impact.Value;
        var entry = PortalAtImpact(impact.point, impact.normal, last.position, last.velocity, DimensionOf(follow));
        if (entry == null) return;

        var exit = entry.Partner;
        var turn = PortalMaths.Turn(entry.Pose, exit.Pose);
        var body = follow.GetComponentInParent<Rigidbody>();
        // The exit depth is the larger of the projectile radius and the body's thickness along the
        // normal. When there is no body, 0.1 m stands in for that thickness.
        float depth = Mathf.Max(follow.projectile.radius,
            body != null ? ExtentAlong(Measure(body), entry.Pose.Normal) : 0.1f);
        var position = exit.Pose.ToWorld(ExitLocal(entry.Pose.ToLocal(last.position), depth, exit.Dims));
        var velocity = PortalMaths.PushOut(turn * last.velocity, exit.Pose.Normal, MinExitSpeed);

        EndPathAt(follow, position, velocity, turn);
        // The grenade's body is held at the exit just as in FixedTick, so the physics scan does
        // not take it back.
        if (body != null) IgnoredExit[body] = exit;
        TrickShotExplosions.Mark(follow, entry.IsDoor);

        Plugin.Log.LogInfo(string.Format("Object Traversal {0} (planned path) {1}->{2}: speed {3:F1} -> {4:F1} m/s",
            follow.name, entry.RoleName, exit.RoleName, last.velocity.magnitude, velocity.magnitude));
    }

    /// <summary>
    /// A portal matches when the impact normal is within about 26° of its normal (a dot product of
    /// at least 0.9), when the last step moves into it, when the impact point is within 0.15 m of
    /// its plane, and when the last step's centre is within its dims.
    /// </summary>
    private static Portal PortalAtImpact(Vector3 point, Vector3 normal, Vector3 centre, Vector3 velocity, Dimension within)
    {
        var portals = PortalManager.All;
        for (int i = 0; i < portals.Count; i++)
        {
            var portal = portals[i];
            if (!portal.IsLinked || !portal.OpenTo(within)) continue;

            var pose = portal.Pose;
            if (Vector3.Dot(normal, pose.Normal) < 0.9f) continue;
            if (Vector3.Dot(velocity, pose.Normal) >= 0f) continue;
            if (Mathf.Abs(pose.ToLocal(point).z) > 0.15f) continue;
            if (portal.Dims.Inside(pose.ToLocal(centre), 1f)) return portal;
        }
        return null;
    }

    /// <summary>Replaces the planned path with a single resting step at the exit.</summary>
    private static void EndPathAt(BallisticPathFollow follow, Vector3 position, Vector3 velocity, Quaternion turn)
    {
        // The replacement segment has no flight time and no impact, and time and previous are
        // reset, so the follower starts again from this one step. The transform is moved and
        // turned at once, in the same frame.
        follow.path = new List<BallisticPath>
        {
            new BallisticPath
            {
                steps = new[] { new Step(position, velocity, 0f) },
                flightTime = 0f,
                flightDistance = 0f,
                impact = null,
            },
        };
        follow.time = 0f;
        follow.previous = 0;
        var transform = follow.transform;
        transform.SetPositionAndRotation(position, turn * transform.rotation);
    }

    /// <summary>
    /// This uses the same segment search as BeforePathStep and samples the current segment at its
    /// local time. Past the end, it returns the last step's velocity, or zero when that segment has
    /// no steps.
    /// </summary>
    private static Vector3 PathVelocityNow(BallisticPathFollow follow)
    {
        float start = 0f;
        var paths = follow.path;
        for (int i = 0; i < paths.Count; i++)
        {
            float end = start + paths[i].flightTime;
            if (end > follow.time) return paths[i].Lerp(follow.time - start).velocity;
            start = end;
        }

        var steps = paths[paths.Count - 1].steps;
        if (steps == null || steps.Length == 0) return Vector3.zero;
        return steps[steps.Length - 1].velocity;
    }

    /// <summary>After the game has moved a body through a teleporter: turn its flight to the exit.</summary>
    public static void AfterGameTeleport(Rigidbody rb, Teleporter teleporter)
    {
        // The game has already placed the body, so its position is kept and only its rotation,
        // velocity and spin are turned.
        if (rb == null || rb.isKinematic || !SimulatedHere(rb)) return;

        var turn = PortalMaths.Turn(teleporter);
        var before = rb.velocity;
        var after = PortalMaths.PushOut(turn * before, teleporter.teleportPoint.forward, MinExitSpeed);
        Apply(rb, rb.transform.position, turn * rb.rotation, after, turn * rb.angularVelocity);

        Plugin.Log.LogInfo(string.Format("Object Traversal {0} (teleporter): speed {1:F1} -> {2:F1} m/s",
            rb.name, before.magnitude, after.magnitude));
    }

    public static void GrenadeThroughTeleporter(GameObject grenade, Teleporter teleporter)
    {
        var point = teleporter.teleportPoint;
        var turn = PortalMaths.Turn(teleporter);

        var follow = grenade.GetComponent<BallisticPathFollow>();
        // A grenade on a live path has that path ended at the teleport point, and the return below
        // keeps its body from also being moved directly.
        if (follow != null && follow.playing && follow.path != null && follow.path.Count > 0)
        {
            var pathVelocity = PathVelocityNow(follow);
            var exitVelocity = PortalMaths.PushOut(turn * pathVelocity, point.forward, MinExitSpeed);
            EndPathAt(follow, point.position, exitVelocity, turn);
            Plugin.Log.LogInfo(string.Format("Object Traversal {0} (planned path, teleporter): speed {1:F1} -> {2:F1} m/s",
                grenade.name, pathVelocity.magnitude, exitVelocity.magnitude));
            return;
        }

        var body = grenade.GetComponentInParent<Rigidbody>();
        if (body == null || body.isKinematic || !SimulatedHere(body)) return;

        var before = body.velocity;
        var after = PortalMaths.PushOut(turn * before, point.forward, MinExitSpeed);
        Apply(body, point.position, turn * body.rotation, after, turn * body.angularVelocity);
        Plugin.Log.LogInfo(string.Format("Object Traversal {0} (teleporter): speed {1:F1} -> {2:F1} m/s",
            grenade.name, before.magnitude, after.magnitude));
    }

    /// <summary>
    /// Both the transform and the body's pose are set, so the transform reads the new place at once
    /// and physics uses it on the next step.
    /// </summary>
    private static void Apply(Rigidbody rb, Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity)
    {
        rb.transform.SetPositionAndRotation(position, rotation);
        rb.position = position;
        rb.rotation = rotation;
        rb.velocity = velocity;
        rb.angularVelocity = angularVelocity;
    }

    /// <summary>Whether this machine simulates the body: its owner when the transform is client
    /// authoritative and owned, else the server; unsynchronized bodies are always local.</summary>
    private static bool SimulatedHere(Component c)
    {
        // Without an enabled NetworkTransform, or before the object is spawned, the body is
        // treated as simulated locally.
        var networkTransform = c.GetComponent<NetworkTransform>();
        if (networkTransform == null || !networkTransform.enabled) return true;

        var networkObject = networkTransform.NetworkObject;
        if (networkObject == null || !networkObject.IsSpawned) return true;

        // With client authority and a valid owner, only the owner moves the body; in every other
        // case only the server does.
        if (GameAccess.NtClientAuthoritative.Invoke(networkTransform) && networkObject.Owner.IsValid)
            return networkObject.IsOwner;
        return networkObject.IsServer;
    }

    /// <summary>The world bounds of the body's own solid colliders.</summary>
    private static Bounds Measure(Rigidbody rb)
    {
        // This fills the shared Colliders list. Only enabled, non-trigger colliders attached to
        // this very body count, so the colliders of child bodies are left out. The first collider
        // seeds the bounds, so the centre of mass never widens them.
        rb.GetComponentsInChildren(false, Colliders);
        bool found = false;
        var bounds = new Bounds(rb.worldCenterOfMass, Vector3.zero);
        for (int i = 0; i < Colliders.Count; i++)
        {
            var collider = Colliders[i];
            if (!collider.enabled || collider.isTrigger || collider.attachedRigidbody != rb) continue;
            if (!found)
            {
                bounds = collider.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(collider.bounds);
            }
        }
        // The list is cleared so it holds no collider references between calls.
        Colliders.Clear();

        // With no qualifying collider, Expand(0.2) makes a 0.2 m cube, with extents of 0.1, around
        // the centre of mass.
        if (!found) bounds.Expand(0.2f);
        return bounds;
    }

    /// <summary>
    /// This gives the box's half thickness along dir. For extents (0.1, 0.2, 0.3) and dir (0.707,
    /// 0, 0.707), it returns 0.707 × 0.1 + 0.707 × 0.3 ≈ 0.28.
    /// </summary>
    private static float ExtentAlong(Bounds bounds, Vector3 dir)
    {
        var extents = bounds.extents;
        return Mathf.Abs(dir.x) * extents.x + Mathf.Abs(dir.y) * extents.y + Mathf.Abs(dir.z) * extents.z;
    }

    /// <summary>
    /// Hits is not readonly because FixedTick replaces it with a larger array when it fills; Seen
    /// and Candidates are per-tick scratch that FixedTick clears.
    /// </summary>
    private static Collider[] Hits = new Collider[128];
    private static readonly HashSet<Rigidbody> Seen = new();
    private static readonly List<Rigidbody> Candidates = new();
    private static readonly List<Collider> Colliders = new();

    /// <summary>The portal each body last came out of; it is not taken back through that one until it has left it.</summary>
    private static readonly Dictionary<Rigidbody, Portal> IgnoredExit = new();

    /// <summary>
    /// Scratch list for ForgetLeftExits; it is cleared at the start of each pass.
    /// </summary>
    private static readonly List<Rigidbody> Expired = new();
}

/// <summary>Put on grenades so a planned path reports the teleporters it runs into.</summary>
internal sealed class TeleporterProbe : MonoBehaviour
{
    private void OnTriggerEnter(Collider col)
    {
        // Only colliders tagged Teleport that carry a Teleporter with a teleport point are
        // handled. MapTeleporters is told of the crossing before the grenade is moved.
        if (col == null || !col.CompareTag("Teleport")) return;

        var teleporter = col.GetComponent<Teleporter>();
        if (teleporter == null || teleporter.teleportPoint == null) return;

        MapTeleporters.ObjectThrough(teleporter, gameObject);
        ObjectTraversal.GrenadeThroughTeleporter(gameObject, teleporter);
    }
}

[HarmonyPatch(typeof(Weapon), "OnTriggerEnter")]
internal static class WeaponTeleporterPatch
{
    /// <summary>
    /// Runs before the game's handler and only for a weapon with no parent, so a held weapon is not
    /// reported.
    /// </summary>
    private static void Prefix(Weapon __instance, Collider col)
    {
        if (col == null || !col.CompareTag("Teleport") || __instance.transform.parent != null) return;
        MapTeleporters.ObjectThrough(col.GetComponent<Teleporter>(), __instance.gameObject);
    }

    private static void Postfix(Weapon __instance, Collider col)
    {
        // Runs after the game's own teleport, and drop teleporters are skipped, so their result is
        // left as the game set it.
        if (col == null || !col.CompareTag("Teleport")) return;

        var teleporter = col.GetComponent<Teleporter>();
        if (teleporter == null || teleporter.teleportPoint == null) return;
        if (MapTeleporters.IsDrop(teleporter)) return;

        ObjectTraversal.AfterGameTeleport(__instance.GetComponent<Rigidbody>(), teleporter);
    }
}

[HarmonyPatch(typeof(BallisticPathFollow), "LateUpdate")]
internal static class GrenadePathPortalPatch
{
    private static void Prefix(BallisticPathFollow __instance)
    {
        // Running before LateUpdate lets the path be replaced before the follower steps along it
        // this frame.
        ObjectTraversal.BeforePathStep(__instance);
    }
}

[HarmonyPatch(typeof(PhysicsGrenade), "Awake")]
internal static class GrenadeTeleporterProbePatch
{
    private static void Postfix(PhysicsGrenade __instance)
    {
        // The check keeps a grenade from getting a second probe.
        if (__instance.GetComponent<TeleporterProbe>() == null)
            __instance.gameObject.AddComponent<TeleporterProbe>();
    }
}
