namespace PortalGun;

using System.Collections.Generic;
using FishNet.Object;
using FishNet.Managing;
using UnityEngine;

/// <summary>
/// Owns the open Portals: one Pair and one Door per player. A new
/// placement moves that player's element in place. Portals close when
/// their Owner dies or leaves, and all of them close at round end.
/// </summary>
internal static class PortalManager
{
    // The pairs on the map, one per player.
    private sealed class Pair
    {
        public GameObject OwnerPlayer;
        public int OwnerId;
        public Portal A;
        public Portal B;
    }

    private static readonly List<Pair> Pairs = new();

    /// <summary>A Door per player, reused when placed again.</summary>
    private static readonly Dictionary<GameObject, Portal> Doors = new();
    private static readonly List<GameObject> DoorScratch = new();

    /// <summary>Every open Portal, Doors and Mine Portals included.</summary>
    private static readonly List<Portal> Flat = new();

    /// <summary>Every open Portal.</summary>
    public static IReadOnlyList<Portal> All => Flat;

    /// <summary>
    /// Places one element of a player's pair, replacing that element in place,
    /// so a move closes the old entrance and opens the new one without touching
    /// the partner element. Both elements are linked when they share a dimension.
    /// </summary>
    public static void Place(GameObject ownerPlayer, bool isB, PortalPose pose, bool minePortal = false,
        PortalDims? mineDims = null, Dimension dimension = Dimension.Real)
    {
        // A null owner places nothing.
        if (ownerPlayer == null) return;
        PortalShape.EnsureMeasured();

        // An ordinary placement clears the Owner's pair when it holds a
        // Mine Portal.
        Pair pair = FindPair(ownerPlayer);
        if (!minePortal)
        {
            // Only an ordinary placement reaches this; a Mine Portal placement never clears a
            // pair.
            PrimedMines.OwnerOpenedGunPortal(ownerPlayer);
            if (pair != null
                && ((pair.A != null && pair.A.IsMinePortal)
                    || (pair.B != null && pair.B.IsMinePortal)))
            {
                // The pair is destroyed outright, so traversals that may hold its Portals are
                // reset, and a fresh Pair is made below.
                RemovePair(Pairs.IndexOf(pair), "its Owner opened a Portal with a Portal Gun");
                Traversal.Reset();
                ObjectTraversal.Reset();
                pair = null;
            }
        }

        if (pair == null)
        {
            // OwnerId is taken once, here. ClearPairOf looks it up again when it is negative.
            pair = new Pair { OwnerPlayer = ownerPlayer, OwnerId = ModePlayers.IdOf(ownerPlayer) };
            Pairs.Add(pair);
        }

        float revealIn = RailBolt.TakeDelay(ownerPlayer, isB);
        Portal existing = isB ? pair.B : pair.A;
        // A moved element keeps its Portal object and its place in Flat. Only the pose and
        // dimension change, and traversals are reset because the entrance moved.
        if (existing != null)
        {
            existing.PlayClose();
            existing.SetPose(pose, revealIn, minePortal, mineDims);
            existing.SetDimension(dimension);
            Traversal.Reset();
            ObjectTraversal.Reset();
        }
        else
        {
            var fresh = new Portal(ownerPlayer, isB, pose, IsOwnedByViewer(ownerPlayer), revealIn,
                minePortal, mineDims, false, dimension);
            if (isB) pair.B = fresh; else pair.A = fresh;
            Flat.Add(fresh);
        }

        // Linked only when both ends are in the same dimension.
        bool linked = pair.A != null && pair.B != null && pair.A.Dimension == pair.B.Dimension;
        pair.A?.SetPartner(linked ? pair.B : null);
        pair.B?.SetPartner(linked ? pair.A : null);
        PortalMarks.PortalsChanged();
        Plugin.Log.LogInfo($"{(minePortal ? "Mine Portal" : "Portal")} {(isB ? "B" : "A")} of "
            + $"{ownerPlayer.name} placed at {pose.Position:F2} normal {pose.Normal:F2} "
            + $"({(linked ? "Linked" : "Inactive")}, in {Dimensions.Name(dimension)})");
        var tint = PortalVisuals.ColourFor(IsOwnedByViewer(ownerPlayer), isB);
        // The opening effect waits as long as the reveal, at the new pose.
        RailBolt.Later(revealIn,
            () => PortalEffects.Opened(pose.Position, pose.Normal, isB, tint, true));
    }

    /// <summary>
    /// Places a Door for a player, replacing that player's one Door. Unpaired:
    /// it never links to another Portal.
    /// </summary>
    public static void PlaceDoor(GameObject ownerPlayer, PortalPose pose)
    {
        if (ownerPlayer == null) return;
        PortalShape.EnsureMeasured();
        float revealIn = RailBolt.TakeDelay(ownerPlayer, false);
        // A null entry counts as no Door, and the indexer below overwrites it.
        if (Doors.TryGetValue(ownerPlayer, out var existing) && existing != null)
        {
            existing.PlayClose();
            existing.SetPose(pose, revealIn, false, null);
            Traversal.Reset();
            ObjectTraversal.Reset();
        }
        else
        {
            var fresh = new Portal(ownerPlayer, false, pose, IsOwnedByViewer(ownerPlayer), revealIn,
                false, null, true, Dimension.Real);
            Doors[ownerPlayer] = fresh;
            Flat.Add(fresh);
        }
        PortalMarks.PortalsChanged();
        Plugin.Log.LogInfo($"Door of {ownerPlayer.name} opened at {pose.Position:F2} "
            + $"normal {pose.Normal:F2}");
        RailBolt.Later(revealIn,
            () => PortalEffects.Opened(pose.Position, pose.Normal, false, DimensionLook.Accent, true));
    }

    /// <summary>
    /// Shows the Portals by the viewer: one open to the dimension they look
    /// into is seen like any Portal; any other is shown as a ghost.
    /// </summary>
    public static void ShowFor(Dimension viewed)
    {
        for (int i = 0; i < Flat.Count; i++)
            Flat[i].SetGhost(!Flat[i].OpenTo(viewed));
    }

    /// <summary>Whether any Door is open: lets placement skip its checks when none is.</summary>
    public static bool AnyDoor => Doors.Count > 0;

    /// <summary>The Door a player has open already, or null.</summary>
    public static Portal FindDoor(GameObject ownerPlayer) =>
        ownerPlayer != null && Doors.TryGetValue(ownerPlayer, out var door) ? door : null;

    /// <summary>Whether a pose's Opening would overlap any Portal, the player's own Door aside.</summary>
    public static bool OverlapsDoor(PortalPose pose, GameObject ownerPlayer)
    {
        for (int i = 0; i < Flat.Count; i++)
        {
            var other = Flat[i];
            // Only the player's own Door is passed over. Their Pair elements and every other
            // Portal still count.
            if (other.IsDoor && other.OwnerPlayer == ownerPlayer) continue;
            // The candidate is always measured as the Standard shape; each open Portal uses its
            // own Dims.
            if (ShapesOverlap(pose, PortalShape.Standard, other.Pose, other.Dims)) return true;
        }
        return false;
    }

    /// <summary>Closes a player's Door.</summary>
    public static void CloseDoor(GameObject ownerPlayer, string reason)
    {
        if (ownerPlayer == null || !Doors.ContainsKey(ownerPlayer)) return;
        RemoveDoor(ownerPlayer, reason);
        PortalMarks.PortalsChanged();
    }

    private static void RemoveDoor(GameObject ownerPlayer, string reason)
    {
        if (!Doors.TryGetValue(ownerPlayer, out var door)) return;
        // Removed before the null check, so a stale null entry is dropped too.
        Doors.Remove(ownerPlayer);
        if (door == null) return;
        Flat.Remove(door);
        door.PlayClose();
        door.Destroy();
        Traversal.Reset();
        ObjectTraversal.Reset();
        Plugin.Log.LogInfo($"Closed a Door: {reason}");
    }

    /// <summary>
    /// Whether a pose's Opening would overlap any open Portal other than
    /// the player's own element of the same kind, which it replaces.
    /// </summary>
    public static bool Overlaps(PortalPose pose, GameObject ownerPlayer, bool isB)
    {
        for (int i = 0; i < Flat.Count; i++)
        {
            var p = Flat[i];
            // Only the player's own element of the same kind is passed over, since it will be
            // moved. Their other element and their Door still count.
            if (!p.IsDoor && p.OwnerPlayer == ownerPlayer && p.IsB == isB) continue;
            if (ShapesOverlap(pose, PortalShape.Standard, p.Pose, p.Dims)) return true;
        }
        return false;
    }

    /// <summary>Whether a pose's Opening would overlap any Portal of another player.</summary>
    public static bool OverlapsOthers(PortalPose pose, GameObject ownerPlayer)
    {
        for (int i = 0; i < Flat.Count; i++)
            if (Flat[i].OwnerPlayer != ownerPlayer
                && ShapesOverlap(pose, PortalShape.Standard, Flat[i].Pose, Flat[i].Dims)) return true;
        return false;
    }

    /// <summary>
    /// Whether two Openings touch or cross: any of either's perimeter
    /// points, the centre or the rim, inside the other's plane and shape.
    /// Normals need at least 0.8 of a dot between them.
    /// </summary>
    public static bool ShapesOverlap(PortalPose a, PortalDims da, PortalPose b, PortalDims db)
    {
        // A dot below 0.8 means more than about 37 degrees apart, so Openings on walls at an
        // angle, or facing away, never overlap.
        if (Vector3.Dot(a.Normal, b.Normal) < 0.8f) return false;
        const float MaxPlaneOffset = 0.5f;
        // More than 0.5 in front of or behind b's plane counts as another surface.
        if (Mathf.Abs(b.ToLocal(a.Position).z) > MaxPlaneOffset) return false;
        // Nothing beyond the two rims: set far apart, nothing can touch.
        float reach = Mathf.Max(da.HalfWidth, da.HalfHeight)
                    + Mathf.Max(db.HalfWidth, db.HalfHeight);
        // Squared distances avoid a root. With both shapes at a half width of 0.6 and a half
        // height of 1, reach is 2, and centres over 2 apart skip sampling.
        if ((a.Position - b.Position).sqrMagnitude > reach * reach) return false;
        // Tried both ways round, so a small Opening lying wholly inside a larger one is caught by
        // its own rim.
        return PerimeterInside(a, da, b, db) || PerimeterInside(b, db, a, da);
    }

    /// <summary>One Opening's perimeter points against another Opening's shape.</summary>
    private static bool PerimeterInside(PortalPose probe, PortalDims probeDims,
        PortalPose target, PortalDims targetDims)
    {
        const float HoleMargin = 1f;
        if (targetDims.Inside(target.ToLocal(probe.Position), HoleMargin)) return true;
        Vector2[] samples = probeDims.Samples;
        // Only the first RimSampleCount samples are tested.
        for (int i = 0; i < probeDims.RimSampleCount; i++)
        {
            Vector3 world = probe.ToWorld(new Vector3(samples[i].x, samples[i].y, 0f));
            if (targetDims.Inside(target.ToLocal(world), HoleMargin)) return true;
        }
        return false;
    }

    private static bool _roundEndSeen;

    /// <summary>
    /// Close-path maintenance: an Owner's Portals close when the Owner is
    /// gone, and a round that ends clears every Portal, once on the edge so
    /// a Mode that keeps its state across rounds cannot clear them every frame.
    /// </summary>
    public static void Tick()
    {
        if (Pairs.Count == 0 && Doors.Count == 0)
        {
            // The edge is followed even with nothing open. A Portal opened during an end screen
            // already showing is then not cleared on its first frame.
            _roundEndSeen = RoundEnded();   // keep the edge level with nothing open
            return;
        }

        bool roundEnded = RoundEnded();
        if (roundEnded && !_roundEndSeen)
        {
            _roundEndSeen = true;
            // Everything is gone, so the owner checks are skipped this frame.
            ClearAll("round end", show: true);
            return;
        }
        _roundEndSeen = roundEnded;

        if (Doors.Count > 0)
        {
            // Gone owners are collected first: RemoveDoor changes Doors, and doing that while
            // enumerating its keys would throw.
            DoorScratch.Clear();
            foreach (var owner in Doors.Keys) if (OwnerGone(owner)) DoorScratch.Add(owner);
            for (int i = 0; i < DoorScratch.Count; i++)
                RemoveDoor(DoorScratch[i], "Owner died or left");
        }

        // A Mode may keep Pairs standing past their Owner's death; Doors
        // close with their Owner regardless.
        if (ModeClient.State.KeepPairsOfDeadOwners) return;

        // Otherwise a Pair closes with its Owner.
        for (int i = Pairs.Count - 1; i >= 0; i--)
            if (OwnerGone(Pairs[i].OwnerPlayer))
            {
                RemovePair(i, "Owner died or left");
                Traversal.Reset();
                ObjectTraversal.Reset();
            }
    }

    /// <summary>Closes every open Portal and Door, playing the close when asked to.</summary>
    public static void ClearAll(string reason, bool show = true)
    {
        // Nothing open means no close and no log line.
        if (Pairs.Count == 0 && Doors.Count == 0) return;
        int cleared = Flat.Count;
        // Flat holds Doors and Mine Portals too, so each is closed exactly once here.
        for (int i = 0; i < Flat.Count; i++)
        {
            if (show) Flat[i].PlayClose();
            Flat[i].Destroy();
        }
        Flat.Clear();
        Pairs.Clear();
        Doors.Clear();
        Traversal.Reset();
        ObjectTraversal.Reset();
        Plugin.Log.LogInfo($"Cleared {cleared} Portal(s): {reason}");
    }

    /// <summary>Closes one player's Portal Pairs.</summary>
    public static void ClearPairOf(int ownerId, string reason)
    {
        for (int i = Pairs.Count - 1; i >= 0; i--)
        {
            Pair pair = Pairs[i];
            // A negative OwnerId means the id was not known when the Pair was made, so it is
            // looked up now.
            int id = pair.OwnerId >= 0 ? pair.OwnerId : ModePlayers.IdOf(pair.OwnerPlayer);
            if (id != ownerId) continue;
            RemovePair(i, reason);
            Traversal.Reset();
            ObjectTraversal.Reset();
        }
    }

    private static void RemovePair(int index, string reason)
    {
        Pair pair = Pairs[index];
        // Out of Pairs before its Portals are destroyed. A Pair with only one element closes just
        // that one.
        Pairs.RemoveAt(index);
        if (pair.A != null)
        {
            Flat.Remove(pair.A);
            pair.A.PlayClose();
            pair.A.Destroy();
        }
        if (pair.B != null)
        {
            Flat.Remove(pair.B);
            pair.B.PlayClose();
            pair.B.Destroy();
        }
        Plugin.Log.LogInfo($"Cleared a Portal Pair: {reason}");
    }

    /// <summary>One Portal of a player's Pair, or null when it has none.</summary>
    public static Portal Find(GameObject ownerPlayer, bool isB)
    {
        if (ownerPlayer == null) return null;
        var pair = FindPair(ownerPlayer);
        return pair != null ? (isB ? pair.B : pair.A) : null;
    }

    /// <summary>The pair a player's element belongs to, when one stands.</summary>
    private static Pair FindPair(GameObject ownerPlayer)
    {
        for (int i = 0; i < Pairs.Count; i++)
            if (Pairs[i].OwnerPlayer == ownerPlayer) return Pairs[i];
        return null;
    }

    private static bool OwnerGone(GameObject ownerPlayer)
    {
        // A destroyed or inactive player counts as gone. A player without PlayerHealth never
        // counts as dead.
        if (ownerPlayer == null || !ownerPlayer.activeInHierarchy) return true;
        var health = ownerPlayer.GetComponent<PlayerHealth>();
        return health != null && health.sync___get_value_health() <= 0f;
    }

    private static bool IsOwnedByViewer(GameObject ownerPlayer)
    {
        var network = ownerPlayer.GetComponent<NetworkObject>();
        // No NetworkObject means the viewer does not own it.
        return network != null && network.IsOwner;
    }

    public static bool RoundEnded()
    {
        var pause = PauseManager.Instance;
        // Either the end screen or a won round counts as the end.
        if (pause != null && pause.onEndRoundScreen) return true;

        var manager = GameManager.Instance;
        return manager != null && manager.sync___get_value_roundWasWon();
    }
}
