/*
 * Keeps paired placeable mines in step across a FishNet session, with the host as the only
 * authority. A placement or a shot becomes a small binary request. The host checks it, records it
 * in Rulings, and announces the outcome as a binary message that every peer, host included,
 * applies through Apply to its own Mines table and scene objects. When both sides of one owner's
 * pair are down, the host marks them priming; after PrimeSeconds HostTick announces the opening,
 * and each peer then detonates the two objects and places two Portals with a shared shape. Tick
 * drives registration, the host's clock and the priming animation, and Scratch is a shared buffer
 * that each method leaves empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// Mines a player places in pairs. The host rules on each placement and a shot breaks a Mine that
    /// is not priming yet. Once both halves are down they prime together, and after a short delay two
    /// Mine Portals open where they lie.
    /// </summary>
    internal static class PrimedMines
    {
        /// <summary>
        /// The host waits this long between priming a pair and opening it, and Tick grows each
        /// priming core over the same span.
        /// </summary>
        public const float PrimeSeconds = 0.5f;

        /// <summary>
        /// Request kinds travel client to host in a MineRequestMessage and message kinds travel
        /// host to everyone in a MineMessage, so the two sets can reuse the same byte values.
        /// </summary>
        private const byte ReqPlace = 0;
        private const byte ReqBreak = 1;
        private const byte MsgPlaced = 0;
        private const byte MsgBroken = 1;
        private const byte MsgPriming = 2;
        private const byte MsgOpened = 3;

        /// <summary>
        /// Only the low 12 bits of this counter reach a Mine id, so that part repeats every 4096
        /// placements.
        /// </summary>
        private static int _counter;

        /// <summary>
        /// Holds the Mines shown on this peer, host included, keyed by id; Show adds to it and
        /// Break, Remove, Detonate, Tick and ClearAll take from it.
        /// </summary>
        private static readonly Dictionary<int, Mine> Mines = new Dictionary<int, Mine>();
        /// <summary>
        /// Holds the host's authoritative record of placed Mines; only the host's request handling
        /// adds to it, so it stays empty on clients.
        /// </summary>
        private static readonly Dictionary<int, Ruling> Rulings = new Dictionary<int, Ruling>();
        /// <summary>
        /// Collects ids while a dictionary is being enumerated, since removing from it mid-loop
        /// would throw; each user clears it before anything else can reuse it.
        /// </summary>
        private static readonly List<int> Scratch = new List<int>();

        private sealed class Mine
        {
            public int Id;
            public GameObject Owner;
            public bool IsB;
            public PortalPose Pose;
            public GameObject Go;

            /// <summary>
            /// StartPriming sets these locally; PrimedAt is this peer's Time.time at that moment
            /// and is the zero point of the core's growth in Tick.
            /// </summary>
            public bool Priming;
            public float PrimedAt;
            /// <summary>
            /// Core is null for the dome model, which shows priming through Fx instead; CoreScale
            /// is the scale the core grows from.
            /// </summary>
            public Transform Core;
            public Vector3 CoreScale;
            public IrisMineFx Fx;
        }

        private sealed class Ruling
        {
            public int Id;
            public GameObject Owner;
            public bool IsB;
            public PortalPose Pose;
            public bool Priming;
            /// <summary>
            /// OpenAt is the host's Time.time at which the pair opens; PartnerId links each half to
            /// the other so HostTick can reach the B half from the A half.
            /// </summary>
            public float OpenAt;
            public int PartnerId;
        }

        // ---------- local side (what each player has in front of them) ----------

        public static void PlaceLocal(GameObject owner, bool isB, PortalPose pose)
        {
            // Placement needs the owner's NetworkObject, because its ObjectId forms the id and
            // names the owner in the request.
            var nob = owner != null ? owner.GetComponent<NetworkObject>() : null;
            if (nob == null)
            {
                return; // an Iris Dome nothing will say owns is no good to anyone
            }

            // & binds tighter than |, so the owner's ObjectId fills the high bits and the
            // counter's low 12 bits sit below it: ObjectId 5 with counter 4097 gives 5 << 12 | 1 =
            // 20481. HandleRequest shifts it back (20481 >> 12 = 5) to check who owns it.
            var id = nob.ObjectId << 12 | ++_counter & 0xFFF;

            // A new one replaces the same side's Mine that is not priming yet.
            foreach (var mine in Mines.Values)
            {
                // Matches are collected first and broken after the loop, because Break removes
                // from Mines while the loop enumerates it. Priming Mines are exempt, so a primed
                // pair can no longer be replaced.
                if (mine.Owner == owner && mine.IsB == isB && !mine.Priming)
                {
                    Scratch.Add(mine.Id);
                }
            }

            foreach (var other in Scratch)
            {
                Break(other, "replaced by a new one");
            }

            // Cleared before the request goes out, because on the host SendRequest runs HostPlace
            // at once and HostPlace fills Scratch itself.
            Scratch.Clear();
            // Shown before the host rules so the placer sees it at once; when the host's MsgPlaced
            // returns with this id, Apply finds it already in Mines and skips it.
            Show(id, owner, isB, pose);

            // Request layout: kind byte, owner ObjectId, Mine id, side flag, then the pose as nine
            // floats, 46 bytes in all.
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(ReqPlace);
                writer.Write(nob.ObjectId);
                writer.Write(id);
                writer.Write(isB);
                WritePose(writer, pose);
                writer.Flush();
                SendRequest(stream.ToArray());
            }
        }

        public static void ShotHit(PrimedMineMarker marker)
        {
            // Only a request is sent; the Mine goes when the host's MsgBroken comes back. Priming
            // Mines are ignored here, and HostBreak would refuse them anyway.
            if (marker == null || !Mines.TryGetValue(marker.Id, out var mine) || mine.Priming)
            {
                return;
            }

            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(ReqBreak);
                writer.Write(marker.Id);
                writer.Flush();
                SendRequest(stream.ToArray());
            }
        }

        /// <summary>
        /// Their Owner has opened a Portal with a Portal Gun: their Mines that are not priming yet
        /// are broken and dropped from the rulings.
        /// </summary>
        public static void OwnerOpenedGunPortal(GameObject owner)
        {
            // Runs on each peer against its own tables and sends nothing; Rulings has entries only
            // on the host, so the Remove matters only there.
            foreach (var mine in Mines.Values)
            {
                if (mine.Owner == owner && !mine.Priming)
                {
                    Scratch.Add(mine.Id);
                }
            }

            foreach (var other in Scratch)
            {
                Break(other, "its Owner opened a Portal with a Portal Gun");
                Rulings.Remove(other);
            }

            Scratch.Clear();
        }

        // ---------- what is in the way ----------

        /// <summary>
        /// Whether a Portal at this pose would overlap one of the owner's Mines of the other side.
        /// </summary>
        public static bool Overlaps(PortalPose pose, GameObject owner, bool isB)
        {
            foreach (var mine in Mines.Values)
            {
                // Only the owner's Mines of the opposite side count, priming ones included.
                if (mine.Owner == owner && mine.IsB != isB
                    && PortalManager.ShapesOverlap(pose, PortalShape.Standard, mine.Pose, PortalShape.Standard))
                {
                    return true;
                }
            }

            return false;
        }

        public static string Describe()
        {
            if (Mines.Count == 0)
            {
                return "none";
            }

            var parts = new List<string>();
            foreach (var mine in Mines.Values)
            {
                // Each entry reads like "A of Name at (1.00, 2.00, 3.00) (priming)"; a destroyed
                // owner shows as "?".
                parts.Add($"{(mine.IsB ? "B" : "A")} of {(mine.Owner != null ? mine.Owner.name : "?")}"
                          + $" at {mine.Pose.Position:F2}{(mine.Priming ? " (priming)" : "")}");
            }

            return string.Join(", ", parts);
        }

        /// <summary>Stands on the surface: its up along the surface normal.</summary>
        public static Quaternion Rotation(PortalPose pose)
            => Quaternion.LookRotation(pose.Up, pose.Normal);

        // ---------- the host's ruling ----------

        private static void HostPlace(GameObject owner, int id, bool isB, PortalPose pose)
        {
            // A repeated id is ignored, so a duplicate request cannot place twice.
            if (owner == null || Rulings.ContainsKey(id))
            {
                return;
            }

            // One of the pair already out is taken back before the next goes in.
            foreach (var previous in Rulings.Values)
            {
                // Same-side Mines that are not priming are taken back with MsgBroken before this
                // one is recorded, which keeps at most one waiting Mine per owner and side.
                if (previous.Owner == owner && previous.IsB == isB && !previous.Priming)
                {
                    Scratch.Add(previous.Id);
                }
            }

            foreach (var taken in Scratch)
            {
                HostBreak(taken, force: true);
            }

            Scratch.Clear();

            // Recorded and announced as placed first; Announce applies it on the host at once
            // through Apply, which shows it unless PlaceLocal already did.
            var mine = new Ruling { Id = id, Owner = owner, IsB = isB, Pose = pose };
            Rulings[id] = mine;
            Announce(MsgPlaced, w =>
            {
                w.Write(owner.GetComponent<NetworkObject>().ObjectId);
                w.Write(id);
                w.Write(isB);
                WritePose(w, pose);
            });

            // The owner's Mine of the other side, if one is waiting, primes together with this one.
            Ruling other = null;
            foreach (var candidate in Rulings.Values)
            {
                if (candidate.Owner == owner && candidate.IsB != isB && !candidate.Priming)
                {
                    other = candidate;
                }
            }

            // With nothing waiting on the other side, this Mine stays unprimed until its partner
            // arrives.
            if (other == null)
            {
                return;
            }

            // Example: A placed at Time.time 10 waits. B placed at 12 finds it, both become
            // priming with OpenAt 12.5, and each names the other as partner.
            var openAt = Time.time + PrimeSeconds;
            mine.Priming = other.Priming = true;
            mine.OpenAt = other.OpenAt = openAt;
            mine.PartnerId = other.Id;
            other.PartnerId = id;
            // MsgPriming carries the A id first and the B id second, whichever half came last.
            var aId = isB ? other.Id : id;
            var bId = isB ? id : other.Id;
            Announce(MsgPriming, w =>
            {
                w.Write(aId);
                w.Write(bId);
            });
        }

        private static void HostBreak(int id, bool force)
        {
            // force lets HostPlace take back a Mine regardless of priming, while shots and gone
            // owners pass false. Unknown ids, such as a pair already opened, do nothing.
            if (!Rulings.TryGetValue(id, out var mine) || mine.Priming && !force)
            {
                return; // already priming: a shot no longer breaks it
            }

            // Removed before announcing, so a repeated break request finds nothing and sends no
            // second MsgBroken.
            Rulings.Remove(id);
            Announce(MsgBroken, w => w.Write(id));
        }

        private static void HostTick()
        {
            if (Rulings.Count == 0)
            {
                return;
            }

            // Candidates are gathered first and acted on after the loop, because HostBreak and the
            // opening both remove from Rulings.
            foreach (var mine in Rulings.Values)
            {
                if (mine.Priming)
                {
                    // Only the A half's clock is checked: a pair primes together, and both halves
                    // open when it runs out.
                    if (!mine.IsB && Time.time >= mine.OpenAt)
                    {
                        Scratch.Add(mine.Id);
                    }
                }
                else if (!ModeClient.State.KeepPairsOfDeadOwners && OwnerGone(mine.Owner))
                {
                    // Breaks are stored as -1 - id so one list can tell them from openings: id
                    // 20481 becomes -20482, and the loop below recovers it as -1 - (-20482) =
                    // 20481.
                    Scratch.Add(-1 - mine.Id);
                }
            }

            foreach (var candidate in Scratch)
            {
                if (candidate < 0)
                {
                    HostBreak(-1 - candidate, force: false);
                    continue;
                }

                // The A half is looked up again because an earlier entry in this pass may already
                // have removed it; the B half is reached through PartnerId.
                if (!Rulings.TryGetValue(candidate, out var aHalf) || !Rulings.TryGetValue(aHalf.PartnerId, out var bHalf))
                {
                    continue;
                }

                // Both halves leave Rulings before the owner check, so a pair whose owner has no
                // NetworkObject is dropped without an opening message.
                Rulings.Remove(aHalf.Id);
                Rulings.Remove(bHalf.Id);

                // The shared shape is worked out here, once, and sent along with the message.
                var ownerNob = aHalf.Owner != null ? aHalf.Owner.GetComponent<NetworkObject>() : null;
                if (ownerNob == null)
                {
                    continue;
                }

                var startedAt = Time.realtimeSinceStartup;
                // Only the host computes the shape; Apply on every peer just unpacks the bytes it
                // was sent.
                var sharedShape = MineShape.Pack(MineShape.Shared(aHalf.Owner, aHalf.Pose, bHalf.Pose));
                Plugin.Log.LogInfo($"Mine Portal shape worked out in {(Time.realtimeSinceStartup - startedAt) * 1000f:F1} ms");

                // Opening layout: owner ObjectId, A id and pose, B id and pose, then the packed
                // shape's length as one byte followed by its bytes.
                Announce(MsgOpened, w =>
                {
                    w.Write(ownerNob.ObjectId);
                    w.Write(aHalf.Id);
                    WritePose(w, aHalf.Pose);
                    w.Write(bHalf.Id);
                    WritePose(w, bHalf.Pose);
                    w.Write((byte)sharedShape.Length);
                    w.Write(sharedShape);
                });
            }

            Scratch.Clear();
        }

        /// <summary>
        /// An owner counts as gone when destroyed or inactive, or when its PlayerHealth reports
        /// synced health of zero or below; an owner without PlayerHealth is gone only if destroyed
        /// or inactive.
        /// </summary>
        private static bool OwnerGone(GameObject owner)
        {
            if (owner == null || !owner.activeInHierarchy)
            {
                return true;
            }

            var health = owner.GetComponent<PlayerHealth>();
            return health != null && health.sync___get_value_health() <= 0f;
        }

        // ---------- applying what was said ----------

        private static void Apply(byte[] data)
        {
            // Everything a peer shows follows from these four messages; a message that ends early
            // throws on a read and is logged by the catch below instead of reaching the caller.
            try
            {
                using var reader = new BinaryReader(new MemoryStream(data));
                switch (reader.ReadByte())
                {
                    case MsgPlaced:
                    {
                        var owner = Player(reader.ReadInt32());
                        var id = reader.ReadInt32();
                        var isB = reader.ReadBoolean();
                        var pose = ReadPose(reader);
                        // Skipped when the owner is not spawned here or the Mine is already shown,
                        // as it is for the placer.
                        if (owner != null && !Mines.ContainsKey(id))
                        {
                            Show(id, owner, isB, pose);
                        }
                        break;
                    }
                    case MsgBroken:
                        // Break ignores unknown ids, so a Mine already broken locally by
                        // PlaceLocal or OwnerOpenedGunPortal costs nothing.
                        Break(reader.ReadInt32(), "broken");
                        break;
                    case MsgPriming:
                        // The A id comes first, then the B id, as HostPlace wrote them;
                        // StartPriming ignores an id not shown here or already priming.
                        StartPriming(reader.ReadInt32());
                        StartPriming(reader.ReadInt32());
                        break;
                    case MsgOpened:
                    {
                        var owner = Player(reader.ReadInt32());
                        var aId = reader.ReadInt32();
                        var poseA = ReadPose(reader);
                        var bId = reader.ReadInt32();
                        var poseB = ReadPose(reader);

                        // The shared shape is carried by the Host, so every player opens the same one;
                        // without it, the plain Mine shape is used.
                        float[] sharedRadii = null;
                        // The shape bytes are optional. A length other than PortalDims.Directions
                        // leaves them unread, and the plain Mine shape is used.
                        if (reader.BaseStream.Position < reader.BaseStream.Length)
                        {
                            var length = reader.ReadByte();
                            if (length == PortalDims.Directions)
                            {
                                sharedRadii = MineShape.Unpack(reader.ReadBytes(length));
                            }
                        }

                        // Both Mine objects go before the owner check, so they are cleared even
                        // when the owner is no longer spawned here.
                        Detonate(aId);
                        Detonate(bId);
                        if (owner == null)
                        {
                            break;
                        }

                        // The B half opens with the mirrored shape.
                        var shapeA = sharedRadii != null ? PortalDims.Circle(0f, sharedRadii) : PortalShape.Mine;
                        var shapeB = sharedRadii != null
                            ? PortalDims.Circle(0f, MineShape.Mirrored(sharedRadii))
                            : PortalShape.Mine;
                        Plugin.Log.LogInfo(
                            $"Primed Mines of {owner.name} detonated: Mine Portals open, {shapeA}"
                            + (sharedRadii != null && !MineShape.HoldsStandard(sharedRadii)
                                ? " (smaller than a Portal Gun's: the level changed since it was placed)"
                                : ""));

                        // Both Portals go into the owner's current dimension, A first and then B.
                        var dimension = Dimensions.Of(owner);
                        PortalManager.Place(owner, isB: false, poseA, minePortal: true, shapeA, dimension);
                        PortalManager.Place(owner, isB: true, poseB, minePortal: true, shapeB, dimension);

                        MinePull.Opened(owner);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Primed Mines: could not apply a message from the host: {ex}");
            }
        }

        // ---------- the objects ----------

        private static void Show(int id, GameObject owner, bool isB, PortalPose pose)
        {
            // NewMineObject returns null when no template could be built; nothing is then
            // recorded, and later messages for this id find no Mine and do nothing.
            var go = NewMineObject();
            if (go == null)
            {
                return;
            }

            go.name = "PrimedMine" + (isB ? "B" : "A");
            go.transform.SetPositionAndRotation(pose.Position, Rotation(pose));

            // The marker's Id is how ShotHit maps a hit object back to its Mine; BuildTemplate
            // puts the marker on the root.
            go.GetComponent<PrimedMineMarker>().Id = id;

            // Tinted in the owner's Portal colour for this side.
            var ownerNob = owner.GetComponent<NetworkObject>();
            // The colour depends on whether the owner is controlled on this peer, so the same Mine
            // can tint differently on each screen.
            PortalGunModel.Tint(go, PortalVisuals.ColourFor(ownerNob != null && ownerNob.IsOwner, isB));

            // Only the core-sphere template has this child; for the dome, Core stays null and Tick
            // leaves the scale alone.
            var core = go.transform.Find(CoreName);
            var fx = go.GetComponentInChildren<IrisMineFx>(true);
            if (fx != null)
            {
                fx.Placed();
            }

            Mines[id] = new Mine
            {
                Id = id,
                Owner = owner,
                IsB = isB,
                Pose = pose,
                Go = go,
                Core = core,
                CoreScale = core != null ? core.localScale : Vector3.one,
                Fx = fx,
            };
            Plugin.Log.LogInfo($"Primed Mine {(isB ? "B" : "A")} of {owner.name} at {pose.Position:F2}");
        }

        private static void StartPriming(int id)
        {
            // Unknown ids and a second call for a Mine already priming are ignored, so PrimedAt is
            // set only once.
            if (!Mines.TryGetValue(id, out var mine) || mine.Priming)
            {
                return;
            }

            mine.Priming = true;
            mine.PrimedAt = Time.time;
            if (mine.Fx != null)
            {
                mine.Fx.Prime();
            }
        }

        private static void Detonate(int id)
        {
            if (!Mines.TryGetValue(id, out var mine))
            {
                return;
            }

            // Without an effect or an object, the entry is simply removed.
            if (mine.Fx == null || mine.Go == null)
            {
                Remove(id);
                return;
            }

            // The effect takes the object over from here.
            Mines.Remove(id);
            // Dropping it from Mines first means Tick and ClearAll no longer touch the object that
            // the effect now drives.
            mine.Fx.Detonate(mine.Go);
        }

        private static void Break(int id, string why)
        {
            if (!Mines.TryGetValue(id, out var mine))
            {
                return;
            }

            Remove(id);
            // Remove has already destroyed the object, so the fizzle is placed from the recorded
            // pose.
            PortalFizzle.Spawn(mine.Pose.Position, mine.Pose.Normal,
                PortalVisuals.ColourFor(IsOwnedHere(mine.Owner), mine.IsB), plain: false);
            Plugin.Log.LogInfo($"Primed Mine {(mine.IsB ? "B" : "A")} {why}");
        }

        private static void Remove(int id)
        {
            if (!Mines.TryGetValue(id, out var mine))
            {
                return;
            }

            Mines.Remove(id);
            if (mine.Go != null)
            {
                // Its colliders go at once: Destroy waits for the end of the frame, and the Mine Pull
                // looks for a clear line to the opened Portal in this one.
                foreach (var c in mine.Go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                UnityEngine.Object.Destroy(mine.Go);
            }
        }

        private static bool IsOwnedHere(GameObject owner)
        {
            // True only when the owner's NetworkObject is controlled on this peer.
            var nob = owner != null ? owner.GetComponent<NetworkObject>() : null;
            return nob != null && nob.IsOwner;
        }

        public static void Tick()
        {
            // Registration runs on each Tick and returns at once when it is already done for the
            // current manager, so a new NetworkManager gets the handlers again.
            RegisterMessages();
            // HostTick runs first, so Mines it opens or breaks in this call have already left
            // Mines before the animation pass below.
            if (IsHost)
            {
                HostTick();
            }

            foreach (var mine in Mines.Values)
            {
                // Unity's null check also catches destroyed objects, so a Mine whose object or
                // owner was destroyed elsewhere is removed here.
                if (mine.Go == null || mine.Owner == null)
                {
                    Scratch.Add(mine.Id);
                    continue;
                }

                if (mine.Priming && mine.Core != null)
                {
                    // t runs from 0 to 1 over PrimeSeconds, and the scale factor is (1 + 1.4t²)
                    // times a 15% flutter. Halfway, 0.25 s in, the core is 1.35 times its size
                    // before flutter; at the end it is 2.4 times, and it stays there until the
                    // opening.
                    var t = Mathf.Clamp01((Time.time - mine.PrimedAt) / PrimeSeconds);
                    var flutter = 1f + 0.15f * Mathf.Sin(Time.time * 70f);
                    mine.Core.localScale = mine.CoreScale * ((1f + 1.4f * t * t) * flutter);
                }
            }

            foreach (var id in Scratch)
            {
                Remove(id);
            }

            Scratch.Clear();
        }

        public static void ClearAll(string reason)
        {
            if (Mines.Count == 0 && Rulings.Count == 0)
            {
                return;
            }

            // The count is taken before clearing so the log reports how many shown Mines went;
            // Rulings alone clears without a log line.
            var count = Mines.Count;
            foreach (var mine in Mines.Values)
            {
                if (mine.Go != null) UnityEngine.Object.Destroy(mine.Go);
            }

            Mines.Clear();
            Rulings.Clear();
            if (count > 0)
            {
                Plugin.Log.LogInfo($"Cleared {count} Primed Mine(s): {reason}");
            }
        }

        /// <summary>
        /// Hidden inactive parent that BuildTemplate builds under; see Holder.
        /// </summary>
        private static Transform _holder;

        // One template, copied for each Mine that goes down and switched on where it lands.
        private static GameObject _template;
        /// <summary>
        /// Set on the first attempt so a failed build is not retried; _template then stays null and
        /// no Mine objects are made.
        /// </summary>
        private static bool _templateTried;

        // The small core sphere added on top of the model.
        private const string CoreName = "PortalMineCore";
        /// <summary>
        /// Cached sphere mesh shared by every core.
        /// </summary>
        private static Mesh _coreMesh;

        private static GameObject NewMineObject()
        {
            if (!_templateTried)
            {
                _templateTried = true;
                _template = BuildTemplate();
            }

            if (_template == null)
            {
                return null;
            }

            // Copies of the inactive template come out inactive and are switched on only after
            // copying.
            var go = UnityEngine.Object.Instantiate(_template);
            go.SetActive(true);
            return go;
        }

        private static GameObject BuildTemplate()
        {
            // The AP mine's spawner holds the object it places; read once and copied.
            GameObject ownMine = null;
            try
            {
                // Reading the placed mine needs the game's prefab and spawner; any failure leaves
                // ownMine null and falls through to the next choice.
                var prefab = Resources.Load<GameObject>("RandomWeapons/APMine");
                var spawner = prefab != null ? prefab.GetComponent<WeaponHandSpawner>() : null;
                if (spawner != null)
                {
                    ownMine = GameAccess.SpawnedObject(spawner);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Primed Mines: could not read the AP mine's placed mine: " + ex.Message);
            }

            // The Iris Dome model first, else a copy of the AP mine without the game's scripts,
            // else an empty object that only gets the core.
            GameObject template;
            if (PortalGunModel.LoadModelPrefab(IrisMine.Spec) != null)
            {
                template = new GameObject("PrimedMine");
                // Built under the inactive holder so nothing on it wakes before it is set up.
                template.transform.SetParent(Holder(), false);
                var dome = IrisMine.Attach(template.transform, 0, UnityEngine.Rendering.ShadowCastingMode.On);
                if (dome == null)
                {
                    Plugin.Log.LogWarning("Primed Mines: the Iris Dome model did not attach");
                }
            }
            else if (ownMine != null)
            {
                // Copied straight under the inactive holder, so the game's scripts on the copy do
                // not run Awake before StripGameScripts removes them.
                template = UnityEngine.Object.Instantiate(ownMine, Holder());
                StripGameScripts(template);
            }
            else
            {
                Plugin.Log.LogWarning("Primed Mines: no AP mine to copy; a plain core stands in");
                template = new GameObject("PrimedMine");
                template.transform.SetParent(Holder(), false);
            }

            // Inactive, and kept for the whole run: instantiating an inactive template gives an
            // inactive copy, which NewMineObject then switches on.
            template.SetActive(false);
            // The inactive flag is set before leaving the holder, so the template never becomes
            // active in the hierarchy.
            template.transform.SetParent(null, false);
            UnityEngine.Object.DontDestroyOnLoad(template);

            // The marker sits on the root, where Show sets its Id.
            template.AddComponent<PrimedMineMarker>();

            // Something to shoot at when the model brings no collider of its own; the dome is larger.
            var primedDome = template.GetComponentInChildren<IrisMineFx>(true) != null;
            if (template.GetComponentInChildren<Collider>(true) == null)
            {
                // The dome gets a sphere of radius 0.27 centred 0.12 up; other models get 0.18
                // centred 0.08 up.
                var fatter = primedDome ? 1.5f : 1f;
                var sphere = template.AddComponent<SphereCollider>();
                sphere.radius = 0.18f * fatter;
                sphere.center = new Vector3(0f, 0.08f * fatter, 0f);
            }

            // Without the dome's own effect, the core sphere shows the priming.
            if (!primedDome)
            {
                AddCore(template.transform, ownLayer: true);
            }

            LogParts(template);
            return template;
        }

        /// <summary>Removes the game's scripts, bodies, sounds and trigger colliders, and clears the tags.</summary>
        private static void StripGameScripts(GameObject go)
        {
            // Network behaviours go first and NetworkObjects last. DestroyImmediate is used
            // because NewMineObject copies the template in the same frame, and a deferred Destroy
            // would leave the components on those copies.
            foreach (var behaviour in go.GetComponentsInChildren<NetworkBehaviour>(true))
            {
                UnityEngine.Object.DestroyImmediate(behaviour);
            }

            foreach (var mono in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mono != null && !(mono is NetworkObject))
                {
                    UnityEngine.Object.DestroyImmediate(mono);
                }
            }

            foreach (var nob in go.GetComponentsInChildren<NetworkObject>(true))
            {
                UnityEngine.Object.DestroyImmediate(nob);
            }

            // Bodies and sounds go, so the copy is neither moved by physics nor heard.
            foreach (var body in go.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(body);
            }

            foreach (var sound in go.GetComponentsInChildren<AudioSource>(true))
            {
                UnityEngine.Object.DestroyImmediate(sound);
            }

            foreach (var collider in go.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger)
                {
                    UnityEngine.Object.DestroyImmediate(collider);
                    continue;
                }

                // Solid colliders stay, untagged.
                if (!collider.CompareTag("Untagged"))
                {
                    collider.gameObject.tag = "Untagged";
                }
            }

            // A second pass untags every other part too, not only those with colliders.
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                if (!t.CompareTag("Untagged"))
                {
                    t.gameObject.tag = "Untagged";
                }
            }
        }

        /// <summary>
        /// Adds a small white core sphere on top of the model's rendered bounds; returns how many were added.
        /// </summary>
        internal static int AddCore(Transform root, bool ownLayer)
        {
            // With no rendered mesh to measure, a 0.25 by 0.1 by 0.25 box resting on the origin is
            // assumed.
            if (!LocalBounds(root, out var bounds))
            {
                bounds = new Bounds(new Vector3(0f, 0.05f, 0f), new Vector3(0.25f, 0.1f, 0.25f));
            }

            var core = new GameObject(CoreName);
            core.transform.SetParent(root, false);

            // The core's size follows the narrower horizontal extent times 0.38, held between 0.05
            // and 0.14: the fallback box's 0.25 gives 0.095. The core sits 0.2 of that above the
            // top, so 0.1 + 0.019 = 0.119 for the fallback.
            var radius = Mathf.Clamp(Mathf.Min(bounds.size.x, bounds.size.z) * 0.38f, 0.05f, 0.14f);
            core.transform.localPosition = new Vector3(bounds.center.x, bounds.max.y + radius * 0.2f, bounds.center.z);
            core.transform.localScale = Vector3.one * radius;
            // With ownLayer the core goes on layer 0, Unity's Default layer; otherwise it shares
            // the root's layer.
            core.layer = ownLayer ? 0 : root.gameObject.layer;
            core.AddComponent<MeshFilter>().sharedMesh = CoreMesh();

            // White, without shadows; tinted along with the rest of the Mine.
            var renderer = core.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = PortalVisuals.NewMaterial(Color.white);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            core.AddComponent<PortalGlowPart>();
            // Always 1, since exactly one core is added per call.
            return 1;
        }

        private static Mesh CoreMesh()
        {
            if (_coreMesh != null)
            {
                return _coreMesh;
            }

            var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The built-in sphere's mesh is copied once, given all-white vertex colours and hidden
            // from saving, and the temporary primitive is destroyed.
            _coreMesh = UnityEngine.Object.Instantiate(sphere.GetComponent<MeshFilter>().sharedMesh);
            _coreMesh.name = CoreName;
            _coreMesh.hideFlags = HideFlags.HideAndDontSave;
            var whites = new Color[_coreMesh.vertexCount];
            for (var i = 0; i < whites.Length; i++)
            {
                whites[i] = Color.white;
            }

            _coreMesh.colors = whites;
            UnityEngine.Object.DestroyImmediate(sphere);
            return _coreMesh;
        }

        /// <summary>Every rendered part's bounds, in the root's own space; the mesh's corners rotated into it, since the parts are not level.</summary>
        private static bool LocalBounds(Transform root, out Bounds bounds)
        {
            bounds = new Bounds();
            bool any = false;
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                // The core itself and anything under a preview-named node are skipped, so an
                // earlier core or a preview does not stretch the bounds.
                if (filter.sharedMesh == null || filter.name == CoreName || IsPreview(root, filter.transform))
                {
                    continue;
                }

                var mb = filter.sharedMesh.bounds;
                // Maps the mesh's own space into the root's: mesh to world, then world to root.
                var local = root.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z: i = 5 (binary 101) is
                    // the corner at max x, min y, max z.
                    var corner = new Vector3(
                        (i & 1) == 0 ? mb.min.x : mb.max.x,
                        (i & 2) == 0 ? mb.min.y : mb.max.y,
                        (i & 4) == 0 ? mb.min.z : mb.max.z);
                    var point = local.MultiplyPoint3x4(corner);
                    if (!any)
                    {
                        // The first point starts the box at zero size, since a default Bounds
                        // would also take in the origin.
                        bounds = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }

            return any;
        }

        private static bool IsPreview(Transform root, Transform t)
        {
            // Walks up from the part to just below root, matching "preview" in any case.
            for (var node = t; node != null && node != root; node = node.parent)
            {
                if (node.name.IndexOf("preview", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static void LogParts(GameObject go)
        {
            var renderers = new List<string>();
            foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                renderers.Add(renderer.name);
            }

            var colliders = new List<string>();
            foreach (var collider in go.GetComponentsInChildren<Collider>(true))
            {
                // Logged once when the template is built, listing every renderer and every
                // collider with its type and layer name.
                colliders.Add($"{collider.name} ({collider.GetType().Name}, layer {LayerMask.LayerToName(collider.gameObject.layer)})");
            }

            Plugin.Log.LogInfo($"Primed Mine look: renderers [{string.Join(", ", renderers)}], colliders [{string.Join(", ", colliders)}]");
        }

        /// <summary>An inactive, hidden holder kept across scenes.</summary>
        private static Transform Holder()
        {
            if (_holder == null)
            {
                // HideAndDontSave keeps it out of the hierarchy and scene saves, and
                // DontDestroyOnLoad keeps it across scene loads.
                var holder = new GameObject("PrimedMineHolder") { hideFlags = HideFlags.HideAndDontSave };
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _holder = holder.transform;
            }

            return _holder;
        }

        private static bool IsHost
        {
            get
            {
                var manager = ModeNet.Manager();
                // With no NetworkManager everything counts as host, so single play rules on and
                // applies everything locally.
                return manager == null || manager.IsServer || manager.IsOffline;
            }
        }

        /// <summary>
        /// Holds the NetworkManager the handlers were last registered with; _retryAt spaces failed
        /// attempts, _failureLogged limits the error to one log entry, and _serializers marks the
        /// static FishNet delegates as set.
        /// </summary>
        private static NetworkManager _registeredWith;
        private static float _retryAt;
        private static bool _failureLogged;
        private static bool _serializers;

        private static void RegisterMessages()
        {
            var manager = ModeNet.Manager();
            // Does nothing without a manager, when the current one is already registered, or
            // before the retry time after a failure.
            if (manager == null || manager == _registeredWith || Time.unscaledTime < _retryAt)
            {
                return;
            }

            try
            {
                if (!_serializers)
                {
                    // Both message types carry only a length-prefixed byte array; FishNet's
                    // generic writer and reader delegates are static, so they are set once for the
                    // run.
                    GenericWriter<MineMessage>.Write = (writer, message) => writer.WriteBytesAndSize(message.Data);
                    GenericReader<MineMessage>.Read = reader => new MineMessage { Data = reader.ReadBytesAndSizeAllocated() };
                    GenericWriter<MineRequestMessage>.Write = (writer, message) => writer.WriteBytesAndSize(message.Data);
                    GenericReader<MineRequestMessage>.Read = reader => new MineRequestMessage { Data = reader.ReadBytesAndSizeAllocated() };
                    _serializers = true;
                }

                manager.ClientManager.RegisterBroadcast<MineMessage>(OnMessage);
                // Requests are accepted only from authenticated connections.
                manager.ServerManager.RegisterBroadcast<MineRequestMessage>(OnRequest, requireAuthentication: true);
                _registeredWith = manager;
                Plugin.Log.LogInfo("Primed Mines: messages registered with FishNet");
            }
            catch (Exception ex)
            {
                // Retries 2 seconds of unscaled time later, so the wait runs on even while game
                // time is slowed or paused.
                _retryAt = Time.unscaledTime + 2f;
                if (!_failureLogged)
                {
                    _failureLogged = true;
                    Plugin.Log.LogError("Primed Mines: could not register the FishNet messages yet: " + ex);
                }
            }
        }

        private static void SendRequest(byte[] data)
        {
            var manager = ModeNet.Manager();
            // The host rules on its own requests directly, with no sender and no network hop;
            // OnRequest drops the local client's copy for the same reason.
            if (IsHost)
            {
                HandleRequest(data, null);
                return;
            }

            // A client that has not started sends nothing, and the request is lost.
            if (!manager.ClientManager.Started)
            {
                return;
            }

            try
            {
                manager.ClientManager.Broadcast(new MineRequestMessage { Data = data }, Channel.Reliable);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Primed Mines: could not send a request to the host: {ex}");
            }
        }

        private static void OnRequest(NetworkConnection sender, MineRequestMessage message)
        {
            // Only a host handles requests, and only those from remote connections that carry a
            // payload.
            if (!IsHost || sender == null || sender.IsLocalClient || message.Data == null)
            {
                return;
            }

            HandleRequest(message.Data, sender);
        }

        /// <summary>
        /// Ruled on by the Host alone, and announced to everyone, the Host included: one path of
        /// application for both.
        /// </summary>
        private static void HandleRequest(byte[] data, NetworkConnection sender)
        {
            try
            {
                using var reader = new BinaryReader(new MemoryStream(data));
                switch (reader.ReadByte())
                {
                    case ReqPlace:
                    {
                        var objectId = reader.ReadInt32();
                        var id = reader.ReadInt32();
                        var isB = reader.ReadBoolean();
                        var pose = ReadPose(reader);

                        var owner = Player(objectId);
                        var nob = owner != null ? owner.GetComponent<NetworkObject>() : null;
                        // A null sender means the host itself and skips the ownership check; a
                        // remote sender must own the player object it places for.
                        if (nob == null || sender != null && nob.Owner != sender)
                        {
                            return; // not theirs to place with
                        }

                        if (id >> 12 != nob.ObjectId)
                        {
                            return; // the id has to belong to the one that sent it
                        }

                        // Every component of position, normal and up must pass NetRead.Finite
                        // before the host records anything.
                        if (!NetRead.Finite(pose.Position.x, pose.Position.y, pose.Position.z)
                            || !NetRead.Finite(pose.Normal.x, pose.Normal.y, pose.Normal.z)
                            || !NetRead.Finite(pose.Up.x, pose.Up.y, pose.Up.z))
                        {
                            return; // arrived garbled: nothing the host would then be asked to open into
                        }

                        HostPlace(owner, id, isB, pose);
                        break;
                    }
                    case ReqBreak:
                        // HostBreak refuses priming Mines and unknown ids.
                        HostBreak(reader.ReadInt32(), force: false);
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Primed Mines: request failed: {ex}");
            }
        }

        private static void Announce(byte kind, Action<BinaryWriter> body)
        {
            byte[] data;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // Message layout: kind byte, then whatever body writes.
                writer.Write(kind);
                body(writer);
                writer.Flush();
                data = stream.ToArray();
            }

            // Applied here directly; the clients get it by broadcast.
            Apply(data);

            var manager = ModeNet.Manager();
            // Without a running server there are no clients to tell.
            if (manager == null || !manager.IsServer)
            {
                return;
            }

            try
            {
                manager.ServerManager.Broadcast(new MineMessage { Data = data }, requireAuthentication: true, Channel.Reliable);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Primed Mines: could not send to the clients: {ex}");
            }
        }

        private static void OnMessage(MineMessage message)
        {
            // Skipped on the host, which already applied the message inside Announce.
            if (IsHost || message.Data == null)
            {
                return; // the host already acted on its own ruling
            }

            Apply(message.Data);
        }

        private static GameObject Player(int objectId)
        {
            var manager = ModeNet.Manager();
            if (manager == null)
            {
                return null;
            }

            // The host looks in the server's spawned objects and a client in its own; an id not
            // spawned there gives null.
            var objects = manager.IsServer ? (ManagedObjects)manager.ServerManager.Objects : manager.ClientManager.Objects;
            if (!objects.Spawned.TryGetValue(objectId, out var nob) || nob == null)
            {
                return null;
            }

            return nob.gameObject;
        }

        private static void WritePose(BinaryWriter w, PortalPose pose)
        {
            // A pose travels as position, normal and up, three floats each.
            WriteVector(w, pose.Position);
            WriteVector(w, pose.Normal);
            WriteVector(w, pose.Up);
        }

        /// <summary>
        /// C# evaluates arguments left to right, so the three vectors are read in the order
        /// WritePose wrote them.
        /// </summary>
        private static PortalPose ReadPose(BinaryReader r)
            => new(ReadVector(r), ReadVector(r), ReadVector(r));

        private static void WriteVector(BinaryWriter w, Vector3 v)
        {
            w.Write(v.x);
            w.Write(v.y);
            w.Write(v.z);
        }

        private static Vector3 ReadVector(BinaryReader r)
            => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }
}
