/*
 * Carries dimension state between host and clients as FishNet broadcasts that wrap small byte
 * packets, each starting with a kind byte. Clients send requests to change a player's or a
 * weapon's dimension, and the host checks them in HandleRequest. The host then announces the
 * result through Announce, which applies the packet locally and broadcasts it, and clients decode
 * it with the same Apply method. Tick must run repeatedly: it registers the handlers with the
 * current NetworkManager and, on the host, sends periodic snapshots while anything is in the Pale
 * or locked, or for a while after a change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace PortalGun
{
    internal static class DimensionNet
    {
        /// <summary>
        /// Request kinds: the first byte of packets sent from a client to the host, read only by
        /// HandleRequest.
        /// </summary>
        private const byte ReqSet = 1;
        private const byte ReqItem = 2;
        /// <summary>
        /// Message kinds: the first byte of packets the host announces, which Apply switches on.
        /// The values overlap with the request kinds because the two sets travel in different
        /// message types.
        /// </summary>
        private const byte MsgTag = 1;
        private const byte MsgSnapshot = 2;
        private const byte MsgEject = 3;
        private const byte MsgItem = 4;
        private const byte MsgPowerup = 5;
        private const byte MsgStash = 6;
        private const byte MsgDrain = 7;

        /// <summary>
        /// Seconds between snapshots, and how long snapshots keep going after a change even when
        /// nothing is in the Pale, locked or stashed in it.
        /// </summary>
        private const float SnapshotEvery = 3f;
        private const float SnapshotsAfterChange = 10f;

        /// <summary>
        /// The manager the handlers were last registered with. A different manager instance, such
        /// as a new session's, causes registration to run again.
        /// </summary>
        private static NetworkManager registeredWith;
        /// <summary>
        /// The generic serializers are static, so they are set once for the process whatever
        /// manager is in use.
        /// </summary>
        private static bool serializersSet;
        private static bool failureLogged;
        /// <summary>
        /// Time before which a failed registration is not tried again.
        /// </summary>
        private static float retryAt;
        private static float nextSnapshot;
        /// <summary>
        /// Until this time snapshots are sent even with empty state, so clients that missed the
        /// change that emptied it still end up empty.
        /// </summary>
        private static float snapshotsUntil;

        private static bool IsHost
        {
            get
            {
                var manager = ModeNet.Manager();
                // With no manager this side counts as host, so announcements only apply locally.
                return manager == null || manager.IsServer || manager.IsOffline;
            }
        }

        public static void Tick()
        {
            // Called every tick, and it returns at once when already registered or while waiting
            // to retry.
            RegisterMessages();
            if (!IsHost || Time.unscaledTime < nextSnapshot)
            {
                return;
            }
            // Skips the send when there is nothing to report and the window after the last change
            // is over. For example, a change at t=100 sets snapshotsUntil to 110, so empty
            // snapshots go out every 3 seconds until then.
            if (Dimensions.InPale.Count == 0 && Dimensions.Locked.Count == 0
                && DimensionItems.InPale.Count == 0 && Time.unscaledTime > snapshotsUntil)
            {
                return;
            }
            SendSnapshot();
        }

        public static void Reset(string why)
        {
            Dimensions.Reset(why);
            // Zero lets the host's next Tick send a snapshot at once, if there is state or the
            // change window is still open.
            nextSnapshot = 0f;
        }

        public static void HostSetItem(int objectId, Dimension dimension)
        {
            if (!IsHost)
            {
                return;
            }
            // Opens the window of snapshots so clients that miss this message still catch up.
            snapshotsUntil = Time.unscaledTime + SnapshotsAfterChange;
            Announce(MsgItem, w =>
            {
                w.Write(objectId);
                w.Write((byte)dimension);
            });
        }

        public static void RequestItem(int objectId, Dimension dimension)
        {
            if (IsHost)
            {
                HostSetItem(objectId, dimension);
                return;
            }
            // The client moves the weapon at once instead of waiting for the host. The host's item
            // message or a later snapshot then sets the final state.
            DimensionItems.Apply(objectId, dimension, "thrown through a Door");
            var manager = ModeNet.Manager();
            // Without a started client there is no host to ask, and the local change stands.
            if (manager == null || !manager.ClientManager.Started)
            {
                return;
            }
            try
            {
                manager.ClientManager.Broadcast(new DimensionRequestMessage
                {
                    Data = Pack(ReqItem, w =>
                    {
                        w.Write(objectId);
                        w.Write((byte)dimension);
                    })
                }, Channel.Reliable);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("Dimensions: could not send a weapon's dimension to the host: " + exception);
            }
        }

        /// <summary>
        /// No host check here: Announce only broadcasts on a server, so on a client this just feeds
        /// its own drain HUD.
        /// </summary>
        public static void Drained(int playerId, float take, float ramp, float rampSeconds, float hpLeft)
        {
            Announce(MsgDrain, w =>
            {
                w.Write(playerId);
                w.Write(take);
                w.Write(ramp);
                w.Write(rampSeconds);
                w.Write(hpLeft);
            });
        }

        public static void HostPowerup(int playerId, PowerupKind kind, float seconds)
        {
            if (!IsHost)
            {
                return;
            }
            Announce(MsgPowerup, w =>
            {
                w.Write(playerId);
                w.Write((byte)kind);
                w.Write(seconds);
            });
        }

        public static void HostStash(int playerId, int objectId, bool stashed)
        {
            if (!IsHost)
            {
                return;
            }
            Announce(MsgStash, w =>
            {
                w.Write(playerId);
                w.Write(objectId);
                w.Write(stashed);
            });
        }

        public static void Eject(int playerId)
        {
            // A locked player is not ejected, and no message is sent.
            if (!IsHost || Dimensions.IsLocked(playerId))
            {
                return;
            }
            snapshotsUntil = Time.unscaledTime + SnapshotsAfterChange;
            Announce(MsgEject, w => w.Write(playerId));
        }

        public static void Crossed()
        {
            // A negative id means there is no local player yet.
            var me = ModePlayers.LocalId();
            if (me < 0)
            {
                return;
            }
            // Switches to the dimension opposite the one the local player is in now.
            var target = Dimensions.Other(Dimensions.Of(me));
            // Locked players may not enter the Pale, but leaving it is still allowed.
            if (target == Dimension.Pale && Dimensions.IsLocked(me))
            {
                return;
            }
            if (!IsHost)
            {
                // A client applies its own change at once. The host skips this because
                // HandleRequest announces and applies the change itself.
                Dimensions.ApplyOwn(me, target, "walked through a Door");
            }
            Request(me, target);
        }

        public static void Request(int playerId, Dimension dimension)
        {
            // Packed before branching, so the host and client paths hand over the same bytes.
            var data = Pack(ReqSet, w =>
            {
                w.Write(playerId);
                w.Write((byte)dimension);
            });
            var manager = ModeNet.Manager();
            // The host handles the request directly with a null sender, which skips the ownership
            // and spawned-object checks in HandleRequest. A null manager counts as host, so the
            // manager is set past this branch.
            if (IsHost)
            {
                HandleRequest(data, null);
                return;
            }
            if (!manager.ClientManager.Started)
            {
                return;
            }
            try
            {
                manager.ClientManager.Broadcast(new DimensionRequestMessage { Data = data }, Channel.Reliable);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("Dimensions: could not send a request to the host: " + exception);
            }
        }

        private static void RegisterMessages()
        {
            var manager = ModeNet.Manager();
            if (manager == null || manager == registeredWith || Time.unscaledTime < retryAt)
            {
                return;
            }
            try
            {
                if (!serializersSet)
                {
                    // Each message carries only a length-prefixed byte array. The payload layout
                    // comes from Pack and the BinaryReader decoders.
                    GenericWriter<DimensionMessage>.Write =
                        (writer, message) => writer.WriteBytesAndSize(message.Data);
                    GenericReader<DimensionMessage>.Read =
                        reader => new DimensionMessage { Data = reader.ReadBytesAndSizeAllocated() };
                    GenericWriter<DimensionRequestMessage>.Write =
                        (writer, message) => writer.WriteBytesAndSize(message.Data);
                    GenericReader<DimensionRequestMessage>.Read =
                        reader => new DimensionRequestMessage { Data = reader.ReadBytesAndSizeAllocated() };
                    serializersSet = true;
                }
                manager.ClientManager.RegisterBroadcast<DimensionMessage>(OnMessage);
                // The request handler is registered with true as FishNet's authentication
                // requirement for incoming broadcasts.
                manager.ServerManager.RegisterBroadcast<DimensionRequestMessage>(OnRequest, true);
                registeredWith = manager;
                Plugin.Log.LogInfo("Dimensions: messages registered with FishNet");
            }
            catch (Exception exception)
            {
                // Waits 2 seconds before the next attempt, and logs only the first failure so a
                // retry loop does not flood the log.
                retryAt = Time.unscaledTime + 2f;
                if (!failureLogged)
                {
                    failureLogged = true;
                    Plugin.Log.LogError("Dimensions: could not register the FishNet messages yet: " + exception);
                }
            }
        }

        private static void OnRequest(NetworkConnection sender, DimensionRequestMessage message)
        {
            // The host's own client requests already reach HandleRequest through Request, so
            // broadcasts from the local client are ignored to avoid handling them twice.
            if (!IsHost || sender == null || sender.IsLocalClient || message.Data == null)
            {
                return;
            }
            HandleRequest(message.Data, sender);
        }

        private static void HandleRequest(byte[] data, NetworkConnection sender)
        {
            try
            {
                // A short or malformed packet throws while reading and ends up in the catch below,
                // so nothing is applied.
                using var reader = new BinaryReader(new MemoryStream(data));
                var kind = reader.ReadByte();
                if (kind == ReqItem)
                {
                    var objectId = reader.ReadInt32();
                    var dimension = (Dimension)reader.ReadByte();
                    // The byte is cast without checking, so values other than the two known
                    // dimensions are rejected here.
                    if (dimension != Dimension.Real && dimension != Dimension.Pale)
                    {
                        return;
                    }
                    var manager = ModeNet.Manager();
                    // For a remote sender on a server, the id must be a spawned object with an
                    // ItemBehaviour. Otherwise any object id a client sent would be tagged.
                    if (sender != null && manager != null && manager.IsServer
                        && (!manager.ServerManager.Objects.Spawned.TryGetValue(objectId, out var found)
                            || found == null || found.GetComponent<ItemBehaviour>() == null))
                    {
                        Plugin.Log.LogInfo("Dimensions: request for object " + objectId + " ignored, it is not a weapon");
                        return;
                    }
                    HostSetItem(objectId, dimension);
                    return;
                }
                if (kind != ReqSet)
                {
                    return;
                }
                var playerId = reader.ReadInt32();
                var target = (Dimension)reader.ReadByte();
                if (target != Dimension.Real && target != Dimension.Pale)
                {
                    return;
                }
                if (!ClientInstance.playerInstances.TryGetValue(playerId, out var client) || client == null)
                {
                    Plugin.Log.LogInfo("Dimensions: request for player " + playerId + " ignored, no such player");
                    return;
                }
                // A remote sender may only move the player its own connection owns.
                if (sender != null && client.Owner != sender)
                {
                    Plugin.Log.LogInfo("Dimensions: request for player " + playerId + " ignored, it is not the sender's player");
                    return;
                }
                // A locked player asking for the Pale gets Real announced back, which puts back a
                // client that already moved itself.
                if (target == Dimension.Pale && Dimensions.IsLocked(playerId))
                {
                    Plugin.Log.LogInfo("Dimensions: player " + playerId + " asked for the Pale but is locked out");
                    Announce(MsgTag, w =>
                    {
                        w.Write(playerId);
                        w.Write((byte)Dimension.Real);
                    }, playerId);
                    return;
                }
                // Already in the target dimension, so nothing is announced.
                if (Dimensions.Of(playerId) == target)
                {
                    return;
                }
                snapshotsUntil = Time.unscaledTime + SnapshotsAfterChange;
                Announce(MsgTag, w =>
                {
                    w.Write(playerId);
                    w.Write((byte)target);
                });
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("Dimensions: request failed: " + exception);
            }
        }

        private static void SendSnapshot()
        {
            // The next send is scheduled first, so snapshots are throttled even if building this
            // one fails.
            nextSnapshot = Time.unscaledTime + SnapshotEvery;
            // Copies are taken before the lambda runs, so the packet reflects one moment.
            var pale = new List<int>(Dimensions.InPale);
            var locked = new List<int>(Dimensions.Locked);
            var boost = DimensionHost.SpeedBoost;
            // LiveItems may change DimensionItems.InPale through Apply, so it works on its own
            // copy.
            var items = LiveItems();
            Announce(MsgSnapshot, w =>
            {
                w.Write(pale.Count);
                for (var i = 0; i < pale.Count; i++)
                {
                    w.Write(pale[i]);
                }
                w.Write(locked.Count);
                for (var i = 0; i < locked.Count; i++)
                {
                    w.Write(locked[i]);
                }
                // Layout: Pale ids count and list, locked ids count and list, speed boost float,
                // items count and list. This must match the reads in Apply's snapshot branch.
                w.Write(boost);
                w.Write(items.Count);
                for (var i = 0; i < items.Count; i++)
                {
                    w.Write(items[i]);
                }
            });
        }

        // Drops an id as soon as its object is no longer spawned, so the snapshot stops
        // naming it rather than waiting for a request to arrive.
        private static List<int> LiveItems()
        {
            // Copied because entries that are no longer spawned are removed from this list while
            // DimensionItems is updated.
            var ids = new List<int>(DimensionItems.InPale);
            var manager = ModeNet.Manager();
            // Only a server can see which objects are spawned, so elsewhere the list is returned
            // unchanged.
            if (manager == null || !manager.IsServer)
            {
                return ids;
            }
            // Walks backwards so RemoveAt does not shift ids that have not been checked yet.
            for (var i = ids.Count - 1; i >= 0; i--)
            {
                if (!manager.ServerManager.Objects.Spawned.ContainsKey(ids[i]))
                {
                    DimensionItems.Apply(ids[i], Dimension.Real, "it no longer exists");
                    ids.RemoveAt(i);
                }
            }
            return ids;
        }

        private static byte[] Pack(byte kind, Action<BinaryWriter> body)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(kind);
                body(writer);
                // Flush pushes any buffered bytes into the stream before ToArray copies it.
                writer.Flush();
                return stream.ToArray();
            }
        }

        private static void Announce(byte kind, Action<BinaryWriter> body, int forget = -1)
        {
            var data = Pack(kind, body);
            // Applied locally first, so the host's state changes even when no network is running.
            Apply(data);
            var manager = ModeNet.Manager();
            if (manager == null || !manager.IsServer)
            {
                return;
            }
            try
            {
                // Sent reliably to every authenticated client.
                manager.ServerManager.Broadcast(new DimensionMessage { Data = data }, true, Channel.Reliable);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("Dimensions: could not send to the clients: " + exception);
            }
        }

        private static void OnMessage(DimensionMessage message)
        {
            // The host already applied this packet in Announce, so applying it again is skipped.
            if (IsHost || message.Data == null)
            {
                return;
            }
            Apply(message.Data);
        }

        private static void Apply(byte[] data)
        {
            try
            {
                using var reader = new BinaryReader(new MemoryStream(data));
                // An unknown kind matches no branch and is ignored.
                var kind = reader.ReadByte();
                if (kind == MsgTag)
                {
                    Dimensions.Apply(reader.ReadInt32(), (Dimension)reader.ReadByte(), "host");
                }
                else if (kind == MsgEject)
                {
                    Dimensions.ApplyEjection(reader.ReadInt32());
                }
                else if (kind == MsgDrain)
                {
                    var target = reader.ReadInt32();
                    var take = reader.ReadSingle();
                    var ramp = reader.ReadSingle();
                    var rampSeconds = reader.ReadSingle();
                    var hpLeft = reader.ReadSingle();
                    DrainHud.OnDrained(target, take, ramp, rampSeconds, hpLeft);
                }
                else if (kind == MsgItem)
                {
                    var objectId = reader.ReadInt32();
                    DimensionItems.Apply(objectId, (Dimension)reader.ReadByte(), "host");
                }
                else if (kind == MsgPowerup)
                {
                    var target = reader.ReadInt32();
                    var power = (PowerupKind)reader.ReadByte();
                    Powerups.Apply(target, power, reader.ReadSingle());
                }
                else if (kind == MsgStash)
                {
                    var holder = reader.ReadInt32();
                    var objectId = reader.ReadInt32();
                    var stashed = reader.ReadBoolean();
                    DimensionItems.SetStashed(objectId, stashed, "player " + holder + "'s Door Gun key");
                }
                else if (kind == MsgSnapshot)
                {
                    var pale = NetRead.Ids(reader);
                    var locked = NetRead.Ids(reader);
                    var boost = reader.ReadSingle();
                    var items = NetRead.Ids(reader);
                    // A NaN boost becomes 1, and then the boost is clamped to 1..2. For example,
                    // 3.5 becomes 2 and 0.5 becomes 1.
                    if (float.IsNaN(boost))
                    {
                        boost = 1f;
                    }
                    Dimensions.SpeedBoost = Mathf.Clamp(boost, 1f, 2f);
                    // Runs on the host as well, since Announce applies the host's own snapshot.
                    Dimensions.ApplySnapshot(pale, locked);
                    // On the host the item list was built from DimensionItems itself and already
                    // pruned, so only clients apply it.
                    if (!IsHost)
                    {
                        DimensionItems.ApplySnapshot(items);
                    }
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("Dimensions: message failed: " + exception);
            }
        }
    }
}
