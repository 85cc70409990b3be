/*
 * Carries Portal mode traffic over FishNet in both directions. On the host, SendState and
 * SendCommand turn a kind byte and its payload into a byte array. They run it locally through
 * Apply and broadcast it as a ModeMessage, and clients feed it into the same Apply. Requests go
 * the other way: a client broadcasts a ModeRequestMessage, OnRequest maps the sending connection
 * to a player id and passes it to HandleRequest, which a host calls directly. Tick has to be
 * called repeatedly so that the serializers and handlers get registered with whichever manager is
 * current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using UnityEngine;
using Channel = FishNet.Transporting.Channel;

namespace PortalGun;

// The host owns the Portal mode state. It pushes the state and its commands to every client,
// and any peer may send a request to the host. Both travel as FishNet broadcasts.
internal static class ModeNet
{
    /// <summary>
    /// The first byte of every ModeMessage payload is one of these kinds, and Apply branches on it.
    /// </summary>
    private const byte KindState = 0;
    private const byte KindCommand = 1;

    /// <summary>
    /// The generic serializers are static slots, so they are set once, while handler registration
    /// is redone for each new manager, tracked by _registeredWith.
    /// </summary>
    private static bool _serializersSet;
    private static NetworkManager _registeredWith;
    /// <summary>
    /// After a failed registration, _retryAt holds off the next attempt for two seconds and
    /// _failureLogged keeps the error to a single log line.
    /// </summary>
    private static float _retryAt;
    private static bool _failureLogged;

    private static NetworkManager _manager;

    // The first FishNet manager, looked up again once the cached one is gone.
    public static NetworkManager Manager()
    {
        if (_manager == null) _manager = NetworkManager.Instances.FirstOrDefault();
        return _manager;
    }

    public static bool IsServer
    {
        // With no manager, IsServer is false and IsOffline is true, so this peer neither sends
        // states nor counts as host.
        get { NetworkManager m = Manager(); return m != null && m.IsServer; }
    }

    public static bool IsOffline
    {
        get { NetworkManager m = Manager(); return m == null || m.IsOffline; }
    }

    public static void Tick()
    {
        NetworkManager m = Manager();
        // Once this exact manager is registered, Tick does nothing, and a different manager
        // instance gets registered again.
        if (m == null || m == _registeredWith || Time.unscaledTime < _retryAt) return;
        try
        {
            if (!_serializersSet)
            {
                // The state already arrives as encoded bytes, so on the wire it is just a
                // size-prefixed byte array.
                GenericWriter<ModeMessage>.Write = (writer, message) => writer.WriteBytesAndSize(message.Data);
                GenericReader<ModeMessage>.Read = reader => new ModeMessage { Data = reader.ReadBytesAndSizeAllocated() };
                GenericWriter<ModeRequestMessage>.Write = (writer, message) =>
                {
                    writer.WriteByte(message.Request);
                    writer.WriteInt32(message.Value, AutoPackType.Packed);
                };
                GenericReader<ModeRequestMessage>.Read = reader =>
                    new ModeRequestMessage { Request = reader.ReadByte(), Value = reader.ReadInt32(AutoPackType.Packed) };
                _serializersSet = true;
            }
            m.ClientManager.RegisterBroadcast<ModeMessage>(OnMessage);
            // Requests are only handled on the server side and mode messages only on the client
            // side, which matches the direction each one travels.
            m.ServerManager.RegisterBroadcast<ModeRequestMessage>(OnRequest, true);
            _registeredWith = m;
            Plugin.Log.LogInfo("Portal modes: message registered with FishNet");
        }
        catch (Exception e)
        {
            _retryAt = Time.unscaledTime + 2f;
            if (_failureLogged) return;
            _failureLogged = true;
            Plugin.Log.LogError("Portal modes: could not register the FishNet message yet; until it works this peer will not follow a host's Portal mode: " + e);
        }
    }

    public static void SendState(ModeState state)
    {
        // Only the host sends states, and on a client the call does nothing.
        if (!IsServer) return;
        using var stream = new MemoryStream();
        using (BinaryWriter w = new(stream))
        {
            w.Write(KindState);
            state.Write(w);
            w.Flush();
            byte[] data = stream.ToArray();
            Apply(data);     // the host itself runs the state too
            Broadcast(data);
        }
    }

    // The pending state goes out first, so no command arrives ahead of the state it depends on.
    public static void SendCommand(ModeCommand command, int playerId, int[] ids = null, string text = null)
    {
        if (!IsServer) return;
        ModeServer.FlushState();
        using var stream = new MemoryStream();
        using (BinaryWriter w = new(stream))
        {
            w.Write(KindCommand);
            w.Write((byte)command);
            w.Write(playerId);
            // The id count is written as a single byte, and Apply reads it back the same way
            // before the ids.
            w.Write((byte)(ids != null ? ids.Length : 0));
            if (ids != null) foreach (int id in ids) w.Write(id);
            // A null text goes out as an empty string, so receivers cannot tell the two apart.
            w.Write(text ?? "");
            w.Flush();
            byte[] data = stream.ToArray();
            Apply(data);     // the host is one of the clients too
            Broadcast(data);
        }
    }

    public static void SendRequest(ModeRequest request) => SendRequest((byte)request);

    /// <summary>
    /// A request with no value carries 0.
    /// </summary>
    public static void SendRequest(byte raw) => SendRequest(raw, 0);

    public static void SendRequest(ModeRequest request, int value) => SendRequest((byte)request, value);

    public static void SendRequest(byte raw, int value)
    {
        NetworkManager m = Manager();
        if (m == null) return;
        if (m.IsServer)
        {
            // The host's own request skips the network and is handled at once under the local
            // player id.
            HandleRequest((ModeRequest)raw, ModePlayers.LocalId(), value);
            return;
        }
        // A client that has not started yet drops the request without logging it.
        if (!m.ClientManager.Started) return;
        try
        {
            m.ClientManager.Broadcast(new ModeRequestMessage { Request = raw, Value = value }, Channel.Reliable);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Portal modes: could not send a request to the host: " + e);
        }
    }

    private static void OnRequest(NetworkConnection sender, ModeRequestMessage message)
    {
        // Requests from the host's own client are ignored, because SendRequest already handled
        // them directly and they would otherwise run twice.
        if (!IsServer || sender == null || sender.IsLocalClient) return;
        int playerId = PlayerOf(sender);
        if (playerId < 0)
        {
            Plugin.Log.LogInfo($"Portal modes: request {message.Request} from connection {sender.ClientId} ignored, it owns no player");
            return;
        }
        HandleRequest((ModeRequest)message.Request, playerId, message.Value);
    }

    private static int PlayerOf(NetworkConnection connection)
    {
        // The first player entry whose owner is this connection wins, and -1 means the connection
        // owns no player.
        foreach (KeyValuePair<int, ClientInstance> pair in ClientInstance.playerInstances)
            if (pair.Value != null && pair.Value.Owner == connection) return pair.Key;
        return -1;
    }

    private static void HandleRequest(ModeRequest request, int playerId, int value)
    {
        try
        {
            if (request == ModeRequest.PocketKey) PocketPortalsMode.OnPocketKey(playerId);
            else if (request == ModeRequest.DoorStash) DimensionMode.OnStash(playerId, value);
            else if (request == ModeRequest.DoorKeyDown) DimensionMode.OnKeyDown(playerId);
            else if (request == ModeRequest.DoorKeyUp) DimensionMode.OnKeyUp(playerId);
            else if (request == ModeRequest.PortalHit || request == ModeRequest.PortalKill)
            {
                if (PortalModes.Active != null)
                    ModeStats.PortalShot(playerId, value >> 4, Math.Max(1, value & 15), request == ModeRequest.PortalKill);
            }
            else if (request == ModeRequest.GroundEnemy || request == ModeRequest.GroundNoMansLand)
            {
                if (PortalModes.Active != null)
                    ModeStats.GroundDeath(playerId, request == ModeRequest.GroundNoMansLand);
            }
            else if ((byte)request >= 32 && (byte)request < 32 + Poses.All.Length)
                HideAndSeekMode.OnPoseRequest(playerId, (byte)request - 32);
        }
        catch (Exception e)
        {
            // Handler failures are logged here and never reach FishNet.
            Plugin.Log.LogError($"Portal modes: request {request} of player {playerId} failed: " + e);
        }
    }

    private static void Broadcast(byte[] data)
    {
        try
        {
            Manager().ServerManager.Broadcast(new ModeMessage { Data = data }, true, Channel.Reliable);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Portal modes: could not send to the clients: " + e);
        }
    }

    private static void OnMessage(ModeMessage message)
    {
        // The host skips its own broadcast because SendState and SendCommand already applied the
        // data locally.
        if (IsServer || message.Data == null) return;
        Apply(message.Data);
    }

    private static void Apply(byte[] data)
    {
        try
        {
            using BinaryReader r = new(new MemoryStream(data));
            byte kind = r.ReadByte();
            if (kind == KindState) ModeClient.TakeState(r);
            else if (kind == KindCommand)
            {
                ModeCommand command = (ModeCommand)r.ReadByte();
                int playerId = r.ReadInt32();
                // Because the count is a single byte, at most 255 ids are allocated.
                int[] ids = new int[r.ReadByte()];
                for (int i = 0; i < ids.Length; i++) ids[i] = r.ReadInt32();
                // A truncated payload makes a read throw, which is logged below, and extra
                // trailing bytes are ignored.
                ModeClient.Run(command, playerId, ids, r.ReadString());
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Portal modes: could not apply a message from the host: " + e);
        }
    }
}
