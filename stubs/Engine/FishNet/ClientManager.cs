// Stand-in for FishNet's ClientManager: the local client of the host in this process, its
// connection, the objects it sees and the broadcasts it sends and receives.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Client
{
    public sealed class ClientObjects : ManagedObjects { }

    public sealed class ClientManager
    {
        private readonly NetworkManager _manager;
        private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();

        internal ClientManager(NetworkManager manager) { _manager = manager; }

        public bool Started { get; private set; }
        public NetworkConnection Connection { get; private set; } = NetworkConnection.Empty;
        public ClientObjects Objects { get; } = new ClientObjects();

        // Connects to the server of this process; a server elsewhere is not reachable from here.
        public bool StartConnection()
        {
            if (Started) return true;
            Transport transport = _manager.TransportManager.Transport;
            if (transport != null && !transport.StartConnection(false)) return false;
            if (!_manager.ServerManager.Started)
            {
                Debug.LogWarning("FishNet: no server in this process to connect the client to.");
                return false;
            }
            Connection = _manager.ServerManager.ConnectClient();
            Started = true;
            foreach (NetworkObject nob in _manager.ServerManager.Objects.Spawned.Values.ToList()) Observe(nob);
            return true;
        }

        public bool StopConnection()
        {
            if (!Started) return false;
            foreach (NetworkObject nob in Objects.Spawned.Values.ToList()) Unobserve(nob);
            _manager.ServerManager.RemoveClient(Connection);
            Connection = NetworkConnection.Empty;
            Started = false;
            _manager.TransportManager.Transport?.StopConnection(false);
            return true;
        }

        internal void Observe(NetworkObject nob)
        {
            if (!Started || !nob.IsSpawned || Objects.Spawned.ContainsKey(nob.ObjectId)) return;
            Objects.Spawned[nob.ObjectId] = nob;
            nob.StartOnClient();
        }

        internal void Unobserve(NetworkObject nob)
        {
            if (!Objects.Spawned.Remove(nob.ObjectId)) return;
            nob.StopOnClient();
        }

        public void RegisterBroadcast<T>(Action<T> handler) where T : struct, IBroadcast
        {
            if (!_handlers.TryGetValue(typeof(T), out List<Delegate> list)) _handlers[typeof(T)] = list = new List<Delegate>();
            if (!list.Contains(handler)) list.Add(handler);
        }

        // To the server: in this process the host's own server, with this client's connection as sender.
        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started)
            {
                Debug.LogWarning("FishNet: cannot broadcast " + typeof(T).Name + ", the client is not started.");
                return;
            }
            // The server's handlers run at once, inside this call, while FishNet sends the
            // broadcast through the transport and handles it when the server next reads incoming
            // data.
            _manager.ServerManager.Receive(Connection, message);
        }

        internal void Receive<T>(T message) where T : struct, IBroadcast
        {
            if (!_handlers.TryGetValue(typeof(T), out List<Delegate> list)) return;
            foreach (Delegate handler in list.ToArray())
            {
                T copy = BroadcastCarrier.Carry(message, _manager);
                try { ((Action<T>)handler)(copy); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
