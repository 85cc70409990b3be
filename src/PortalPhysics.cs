using System.Collections.Generic;
using UnityEngine;

namespace PortalGun
{
    // Weapons call these helpers instead of Physics. A shot that meets a portal carries on out of the
    // other mouth, and a shot crossing a series of doors turns at each of them. Each shooter passes its
    // own layerMask straight through, so the weapon still decides what it hits.
    internal static class PortalPhysics
    {
        // Every source of mouths the weapons' rays can meet. Order decides precedence where openings
        // overlap.
        public static readonly List<IShotPortalSource> Sources = new List<IShotPortalSource>
        {
            new LinkedPortalSource(),
        };

        // A reused buffer: rays run every frame, and an allocation per ray would be a garbage tax on
        // every shot. CurrentMouths clears it first, so the caller gets exactly what is there now.
        private static readonly List<IShotPortal> Mouths = new List<IShotPortal>();

        // How many portal crossings a single ray may make.
        public const int MaxHops = 4;

        // The layer the trick shots sit on, and its mask bit.
        private const int TrickLayer = TrickShots.PlayerLayer;
        private const int TrickMask = 1 << TrickLayer;

        // The mouths a ray could meet right now. The list is the shared buffer, so it is only valid
        // until the next call.
        public static List<IShotPortal> CurrentMouths()
        {
            // The shared buffer is cleared here, so every call sees only the mouths there are now.
            Mouths.Clear();
            for (int i = 0; i < Sources.Count; i++)
                Sources[i].Collect(Mouths);
            return Mouths;
        }

        // Which of the mouths a ray meets first. false on a miss. `within` is the dimension the ray
        // stands in now; a door that is not open to it is skipped.
        public static bool NextMouth(List<IShotPortal> mouths, Vector3 origin, Vector3 direction,
            float maxDistance, out IShotPortal mouth, out float distance, Dimension? within = null)
        {
            mouth    = null;
            // The search starts at maxDistance, so mouths out of range are ignored. The strict <
            // keeps the earlier source when two mouths are equally near.
            distance = maxDistance;
            for (int i = 0; i < mouths.Count; i++)
            {
                // A door a split cannot cross at that depth is as absent as a portal that is asleep.
                if (within != null && mouths[i] is LinkedPortalMouth door && !door.OpenTo(within.Value))
                    continue;
                if (mouths[i].TryEnter(origin, direction, 0f, out float d) && d < distance)
                {
                    distance = d;
                    mouth    = mouths[i];
                }
            }
            return mouth != null;
        }

        // Drop-in for Physics.Raycast. Without open portals, trick gating or dimension walls it is
        // exactly Physics.Raycast. Otherwise the ray is carried through each mouth it meets, at most
        // MaxHops times; the reported `hitInfo.distance` is the whole path length. A ray that runs out
        // of hops or distance is a miss.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
            => Raycast(origin, direction, out hitInfo, maxDistance, Physics.DefaultRaycastLayers);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask)
        {
            List<IShotPortal> mouths = CurrentMouths();
            bool gated = TrickGated(layerMask);
            bool walls = DimensionDamage.Active(layerMask);
            // With nothing to carry, gate or pierce, this is the plain cast.
            if (mouths.Count == 0 && !gated && !walls)
                return Physics.Raycast(origin, direction, out hitInfo, maxDistance, layerMask);

            // The direction is normalized so that toMouth and hit distances are both in metres
            // along the ray.
            direction = direction.normalized;
            float travelled = 0f;
            int doors = 0;
            int pierced = 0;
            int hop = 0;

            while (true)
            {
                bool hit = Physics.Raycast(origin, direction, out hitInfo, maxDistance,
                    HopMask(layerMask, gated, hop));
                // The door count so far decides which dimension the ray stands in, and so which
                // doors it may cross next.
                bool found = NextMouth(mouths, origin, direction, maxDistance, out IShotPortal mouth,
                    out float toMouth, DimensionDamage.Within(doors));
                // The ray ends when no mouth lies ahead, or when it strikes something short of the
                // mouth that the opening does not swallow. A hit inside the opening, such as on
                // the far wall seen through it, must not stop the ray. When found is false, mouth
                // is null, but the || stops before it is read.
                bool end = !found || (hit && hitInfo.distance < toMouth && !mouth.Swallows(hitInfo.point, 0f));

                if ((walls || DimensionDamage.SpiritGunTesting) && DimensionDamage.Trace)
                {
                    DimensionDamage.TraceLine(
                        string.Format("Raycast hop {0} doors {1} pierced {2} from {3:F2} dir {4:F2}: ",
                            hop, doors, pierced, origin, direction)
                        + (hit
                            ? string.Format("hit '{0}' layer {1} at {2:F2} m", hitInfo.collider.name,
                                hitInfo.collider.gameObject.layer, hitInfo.distance)
                            : "nothing")
                        + (mouth != null ? string.Format(", mouth at {0:F2} m", toMouth) : ", no mouth")
                        + (end ? ", ends" : ", goes through"));
                }

                // Out of hops with a mouth still ahead: the ray is lost in the portals.
                if (!end && hop >= MaxHops)
                {
                    // An empty hit is returned, so no stale data from the last leg leaks out.
                    hitInfo = default;
                    return false;
                }

                // Only the first leg is gated: record what the ungated ray would have met there.
                if (gated && hop == 0)
                {
                    // The ungated check only runs as far as this leg goes: up to the hit, the
                    // mouth, or the full range. A trick target behind a wall or beyond a mouth is
                    // therefore never reported as a direct hit.
                    float legEnd = end ? (hit ? hitInfo.distance : maxDistance) : toMouth;
                    if (Physics.Raycast(origin, direction, out RaycastHit leg, legEnd, layerMask))
                        NoteDirect(leg.collider);
                }

                if (end)
                {
                    // A dimension wall: step just past it and cast again.
                    if (hit && walls && pierced < DimensionDamage.MaxPierce && DimensionDamage.Pierces(hitInfo.collider, doors))
                    {
                        // The step goes 2 cm past the surface so the next cast starts beyond the
                        // collider that was pierced. hitInfo.distance is measured from this leg's
                        // origin. At most 24 walls are pierced per shot.
                        float onward = hitInfo.distance + DimensionDamage.PierceGap;
                        origin    += direction * onward;
                        travelled += onward;
                        maxDistance -= onward;
                        pierced++;
                        // If the step past the wall used up the remaining range, the shot is a
                        // miss.
                        if (maxDistance <= 0f) { hitInfo = default; return false; }
                        continue;
                    }

                    if (hit)
                    {
                        // Reported as the length of the whole path, bends and all.
                        hitInfo.distance += travelled;
                        NoteTrick(hitInfo.collider, hop);
                        DimensionDamage.NoteFound(layerMask, doors);

                        if (walls)
                            DimensionEffects.Push(DimensionDamage.After(doors), doors > 0);
                    }
                    return hit;
                }

                // Carried in place: the next leg starts at the mouth, facing the way it came out.
                Vector3 target = origin + direction * toMouth;
                // Carry moves the entry point to the exit mouth and turns the direction, both in
                // place.
                mouth.Carry(ref target, ref direction);
                // Only doors raise the dimension count. Plain portals count as hops but leave
                // Within and the dimension effects as they were.
                if (mouth is LinkedPortalMouth door && door.IsDoor)
                    doors++;
                origin    = target;
                travelled += toMouth;
                maxDistance -= toMouth;
                hop++;
            }
        }

        // Every hit along the way, leg by leg in ray order, with distances measured along the whole
        // path. Hits at or behind a mouth are dropped from that leg; the next leg picks the ray up on
        // the other side. Each kept hit remembers the bends that led to it.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            List<IShotPortal> mouths = CurrentMouths();
            bool gated = TrickGated(layerMask);
            RaycastHit[] direct
                = Physics.RaycastAll(origin, direction, maxDistance, HopMask(layerMask, gated, 0));
            bool walls = DimensionDamage.Active(layerMask);
            if (mouths.Count == 0)
                return walls ? WithoutSpirits(direct) : direct;

            direction = direction.normalized;
            // Without a mouth ahead, every hit is recorded as straight, with no bends and 0 doors.
            if (!NextMouth(mouths, origin, direction, maxDistance, out IShotPortal first, out float toFirst,
                    DimensionDamage.Within(0)))
            {
                if (walls) direct = WithoutSpirits(direct);
                for (int i = 0; i < direct.Length; i++) Remember(direct[i].point, Straight, 0);
                return direct;
            }

            // The scratch lists are shared static buffers and must be emptied for each call.
            Merged.Clear();
            Bends.Clear();
            SpiritHits.Clear();
            float travelled = 0f;
            int doors = 0;

            for (int hop = 0;; hop++)
            {
                // At MaxHops the last leg still runs and keeps its hits up to the mouth. Unlike
                // Raycast, the hits gathered so far are not thrown away.
                bool end = first == null || hop >= MaxHops;
                // No bends yet means a straight line.
                Vector3[] bends = Bends.Count > 0 ? Bends.ToArray() : Straight;
                for (int i = 0; i < direct.Length; i++)
                {
                    RaycastHit hit = direct[i];
                    // Hits at or past this leg's mouth belong to the far side, and the next leg's
                    // cast picks them up there. Dropping them here keeps any hit from being
                    // counted twice.
                    if (first != null && (hit.distance >= toFirst || first.Swallows(hit.point, 0f)))
                        continue;

                    hit.distance += travelled;
                    PlayerHealth spirit = null;
                    Verdict verdict = walls
                        ? DimensionDamage.Judge(hit.collider, doors, out spirit)
                        : Verdict.Count;
                    if (DimensionDamage.Passes(verdict))
                    {
                        // The ray passes through; a spirit it passed is only recorded here and charged
                        // once the end of the ray is known.
                        if (verdict == Verdict.Chip)
                            SpiritHits.Add((spirit, hit.distance));
                        continue;
                    }

                    Merged.Add(hit);
                    Remember(hit.point, bends, doors);
                }

                if (end)
                    break;

                // Carried in place: the next leg starts at the mouth, facing the way it came out.
                Vector3 boundary = origin + direction * toFirst;
                Vector3 target   = boundary;
                first.Carry(ref target, ref direction);
                if (first is LinkedPortalMouth door && door.IsDoor)
                    doors++;

                Bends.Add(boundary);
                Bends.Add(target);

                origin   = target;
                travelled += toFirst;
                maxDistance -= toFirst;
                // Later legs use the full mask, because only the first leg is gated.
                direct = Physics.RaycastAll(origin, direction, maxDistance, layerMask);
                NextMouth(mouths, origin, direction, maxDistance, out first, out toFirst, DimensionDamage.Within(doors));
            }

            // Spirits are charged only once it is settled where the ray stops.
            if (SpiritHits.Count > 0)
                ChipReached(Merged);

            return Merged.ToArray();
        }

        // Takes out of a plain RaycastAll result everything the ray may not end on, recording the
        // spirits among them.
        private static RaycastHit[] WithoutSpirits(RaycastHit[] hits)
        {
            SpiritHits.Clear();
            Solid.Clear();
            for (int i = 0; i < hits.Length; i++)
            {
                Verdict v = DimensionDamage.Judge(hits[i].collider, 0, out PlayerHealth spirit);
                if (v == Verdict.Chip) SpiritHits.Add((spirit, hits[i].distance));
                else if (v != Verdict.Ignore) Solid.Add(hits[i]);
            }
            // When nothing was judged out, the original array is returned without a copy. In that
            // case no spirit was recorded, so there is nothing to charge.
            if (Solid.Count == hits.Length) return hits;
            ChipReached(Solid);
            return Solid.ToArray();
        }

        // Charge a recorded spirit only if no solid surface stopped the ray before it. Triggers and
        // colliders on layer 11 do not count as surfaces.
        private static void ChipReached(List<RaycastHit> kept)
        {
            // With no solid hit kept, every recorded spirit counts as reached.
            float solid = float.MaxValue;
            for (int i = 0; i < kept.Count; i++)
            {
                Collider c = kept[i].collider;
                // Triggers and trick-layer colliders do not stop the ray, so a spirit behind them
                // is still charged.
                if (c == null || c.isTrigger || c.gameObject.layer == TrickLayer) continue;
                if (kept[i].distance < solid) solid = kept[i].distance;
            }

            for (int i = 0; i < SpiritHits.Count; i++)
                if (SpiritHits[i].Item2 < solid)
                    DimensionDamage.ChipByWeapon(SpiritHits[i].Item1, DimensionDamage.Testing);
            // The list is cleared so no spirit is charged twice by a later call.
            SpiritHits.Clear();
        }

        // Drop-in for Physics.CapsuleCast, carried through mouths the way Raycast is. The capsule's
        // centre is what enters a mouth; its axis is turned with the direction on the way out.
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction,
            out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            List<IShotPortal> mouths = CurrentMouths();
            bool gated = TrickGated(layerMask);
            bool walls = DimensionDamage.Active(layerMask);
            if (mouths.Count == 0 && !gated && !walls)
                return Physics.CapsuleCast(point1, point2, radius, direction, out hitInfo, maxDistance, layerMask);

            direction = direction.normalized;
            float travelled = 0f;
            int doors = 0;
            int pierced = 0;
            int hop = 0;

            while (true)
            {
                bool hit = Physics.CapsuleCast(point1, point2, radius, direction, out hitInfo, maxDistance,
                    HopMask(layerMask, gated, hop));
                // Only the centre line is tested against mouths, with a single ray per leg.
                Vector3 centre = (point1 + point2) * 0.5f;
                bool found = NextMouth(mouths, centre, direction, maxDistance, out IShotPortal mouth,
                    out float toMouth, DimensionDamage.Within(doors));
                bool end = !found
                    || (hit && hitInfo.distance < toMouth && !mouth.Swallows(hitInfo.point, radius + 0.05f));

                if (!end && hop >= MaxHops)
                {
                    hitInfo = default;
                    return false;
                }

                if (gated && hop == 0)
                {
                    float legEnd = end ? (hit ? hitInfo.distance : maxDistance) : toMouth;
                    if (Physics.CapsuleCast(point1, point2, radius, direction, out RaycastHit leg, legEnd, layerMask))
                        NoteDirect(leg.collider);
                }

                if (end)
                {
                    if (hit && walls && pierced < DimensionDamage.MaxPierce && DimensionDamage.Pierces(hitInfo.collider, doors))
                    {
                        float onward = hitInfo.distance + DimensionDamage.PierceGap;
                        point1    += direction * onward;
                        point2    += direction * onward;
                        travelled += onward;
                        maxDistance -= onward;
                        pierced++;
                        if (maxDistance <= 0f) { hitInfo = default; return false; }
                        continue;
                    }

                    if (hit)
                    {
                        hitInfo.distance += travelled;
                        NoteTrick(hitInfo.collider, hop);
                        if (walls)
                            DimensionEffects.Push(DimensionDamage.After(doors), doors > 0);
                    }
                    return hit;
                }

                Vector3 target = centre + direction * toMouth;
                Vector3 before = direction;
                mouth.Carry(ref target, ref direction);
                if (mouth is LinkedPortalMouth door && door.IsDoor)
                    doors++;
                // The capsule's half-axis is turned by the same rotation as the direction, so it
                // keeps its length and its angle to the path. The new ends straddle the exit
                // point.
                Vector3 half = Quaternion.FromToRotation(before, direction) * ((point2 - point1) * 0.5f);
                point1 = target - half;
                point2 = target + half;
                travelled += toMouth;
                maxDistance -= toMouth;
                hop++;
            }
        }

        // The bends recorded this frame for a hit at `hitPoint`, if any.
        public static bool TryGetBends(Vector3 hitPoint, List<Vector3> bends)
        {
            // A record from an earlier frame counts as absent, even though it is only cleared by
            // the next Remember.
            if (_bentFrame != Time.frameCount) return false;
            // The search runs newest first, so the latest record for a point wins.
            for (int i = BentHits.Count - 1; i >= 0; i--)
            {
                if ((BentHits[i].Point - hitPoint).sqrMagnitude > EpsSq) continue;
                bends.Clear();
                bends.AddRange(BentHits[i].Bends);
                return true;
            }
            return false;
        }

        // How many doors the hit at `hitPoint` went through this frame, if it was recorded.
        public static bool TryGetDoors(Vector3 hitPoint, out int doors)
        {
            doors = 0;
            if (_bentFrame != Time.frameCount) return false;
            for (int i = BentHits.Count - 1; i >= 0; i--)
            {
                if ((BentHits[i].Point - hitPoint).sqrMagnitude > EpsSq) continue;
                doors = BentHits[i].Doors;
                return true;
            }
            return false;
        }

        // Whether a door's mouth would swallow `entry`, within `slack`.
        public static bool DoorAt(Vector3 entry, float slack)
        {
            List<IShotPortal> mouths = CurrentMouths();
            for (int i = 0; i < mouths.Count; i++)
                if (mouths[i] is LinkedPortalMouth door && door.IsDoor && door.Swallows(entry, slack))
                    return true;
            return false;
        }

        // ---- trick shots ------------------------------------------------------------------------------

        // Whether the trick rule is on and the ray's mask includes the trick layer.
        private static bool TrickGated(int layerMask)
            => TrickShots.RuleOn && (layerMask & TrickMask) != 0;

        // The trick layer drops out of the first leg's mask only.
        private static int HopMask(int layerMask, bool gated, int hop)
        {
            // For example, a mask of 0x0FFF becomes 0x07FF on hop 0, with bit 11 (2048) removed.
            if (!gated || hop != 0) return layerMask;
            return layerMask & ~TrickMask;
        }

        // A trick target the ungated first leg would have hit directly.
        private static void NoteDirect(Collider collider)
        {
            if (collider == null || collider.gameObject.layer != TrickLayer) return;
            TrickShots.ReportIgnored(TrickShots.PlayerOf(collider), "a hitscan weapon");
        }

        // A trick target hit after going through at least one portal.
        private static void NoteTrick(Collider collider, int portals)
        {
            // A hit with no crossings is an ordinary shot, not a trick shot. The count includes
            // doors as well as portals.
            if (portals <= 0 || collider == null || collider.gameObject.layer != TrickLayer) return;
            TrickShots.ReportTrickHit(TrickShots.PlayerOf(collider), portals, "a hitscan weapon");
        }

        // Records a hit's bends and doors for this frame; the records of an earlier frame are dropped.
        private static void Remember(Vector3 point, Vector3[] bends, int doors)
        {
            if (_bentFrame != Time.frameCount)
            {
                _bentFrame = Time.frameCount;
                BentHits.Clear();
            }
            BentHits.Add(new BentHit { Point = point, Bends = bends, Doors = doors });
        }

        /// <summary>
        /// This is the square of 1 mm. Points within a millimetre of a recorded hit match it.
        /// </summary>
        private const float EpsSq = 1e-6f;

        private struct BentHit { public Vector3 Point; public Vector3[] Bends; public int Doors; }

        // This frame's recorded hits; the latest record for a point wins.
        private static readonly List<BentHit> BentHits = new List<BentHit>();
        /// <summary>
        /// One shared empty array stands for a straight path, so recording one needs no allocation.
        /// </summary>
        private static readonly Vector3[] Straight = new Vector3[0];
        /// <summary>
        /// The value -1 matches no frame, so nothing is found before the first record.
        /// </summary>
        private static int _bentFrame = -1;

        // Per-RaycastAll scratch. Merged is the result set; Bends holds the breakpoints between
        // consecutive legs.
        private static readonly List<RaycastHit> Merged = new List<RaycastHit>();
        private static readonly List<Vector3> Bends = new List<Vector3>();
        private static readonly List<(PlayerHealth, float)> SpiritHits = new List<(PlayerHealth, float)>();
        private static readonly List<RaycastHit> Solid = new List<RaycastHit>();
    }
}
