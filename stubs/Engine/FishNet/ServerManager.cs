// Stand-in for FishNet's ServerManager: starts the server side, holds the clients' connections,
// spawns and despawns objects and hands broadcasts to the handlers in this process.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Server
{
    public sealed class ServerObjects : ManagedObjects { }

    public sealed class ServerManager
    {
        private readonly NetworkManager _manager;
        private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();
        private int _nextClientId;
        private int _nextObjectId;

        internal ServerManager(NetworkManager manager) { _manager = manager; }

        public bool Started { get; private set; }
        public ServerObjects Objects { get; } = new ServerObjects();
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();

        public bool StartConnection()
        {
            if (Started) return true;
            Transport transport = _manager.TransportManager.Transport;
            if (transport != null && !transport.StartConnection(true)) return false;
            Started = true;
            return true;
        }

        /// <summary>
        /// sendDisconnectMessage goes unused here; nothing is sent to remote clients as FishNet
        /// would do before closing.
        /// </summary>
        public bool StopConnection(bool sendDisconnectMessage)
        {
            if (!Started) return false;
            _manager.ClientManager.StopConnection();
            foreach (NetworkObject nob in Objects.Spawned.Values.ToList()) Despawn(nob);
            Clients.Clear();
            Started = false;
            _manager.TransportManager.Transport?.StopConnection(true);
            return true;
        }

        // A client's connection: the local client's when it starts, or another player's that the start adds.
        public NetworkConnection ConnectClient()
        {
            var connection = new NetworkConnection(_manager, _nextClientId++);
            Clients[connection.ClientId] = connection;
            return connection;
        }

        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            NetworkObject nob = go != null ? go.GetComponent<NetworkObject>() : null;
            if (nob == null)
            {
                Debug.LogError("FishNet: " + (go != null ? go.name : "null") + " has no NetworkObject and cannot be spawned.");
                return;
            }
            Spawn(nob, ownerConnection);
        }

        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null)
        {
            if (!Started)
            {
                Debug.LogWarning("FishNet: cannot spawn " + nob.name + ", the server is not started.");
                return;
            }
            foreach (NetworkObject child in nob.GetComponentsInChildren<NetworkObject>(true))
            {
                if (child.IsSpawned) continue;
                int objectId = _nextObjectId++;
                child.Assign(_manager, objectId, ownerConnection);
                Objects.Spawned[objectId] = child;
                child.StartOnServer();
            }
            foreach (NetworkObject child in nob.GetComponentsInChildren<NetworkObject>(true))
                _manager.ClientManager.Observe(child);
        }

        public void Despawn(GameObject go)
        {
            NetworkObject nob = go != null ? go.GetComponent<NetworkObject>() : null;
            if (nob != null) Despawn(nob);
        }

        public void Despawn(NetworkObject nob)
        {
            if (nob == null || !nob.IsSpawned) return;
            NetworkObject[] all = nob.GetComponentsInChildren<NetworkObject>(true);
            for (int i = all.Length - 1; i >= 0; i--) Forget(all[i]);
            UnityEngine.Object.Destroy(nob.gameObject);
        }

        // Takes an object out of both sides' lists, running its stop callbacks.
        internal void Forget(NetworkObject nob)
        {
            if (!nob.IsSpawned) return;
            int objectId = nob.ObjectId;
            _manager.ClientManager.Unobserve(nob);
            nob.DespawnOnServer();
            Objects.Spawned.Remove(objectId);
        }

        internal void RemoveClient(NetworkConnection connection)
        {
            Clients.Remove(connection.ClientId);
            connection.Disconnect();
        }

        /// <summary>
        /// requireAuthentication is ignored in this stub, while FishNet uses a true value to drop
        /// broadcasts from clients that have not authenticated.
        /// </summary>
        public void RegisterBroadcast<T>(Action<NetworkConnection, T> handler, bool requireAuthentication = true) where T : struct, IBroadcast
        {
            if (!_handlers.TryGetValue(typeof(T), out List<Delegate> list)) _handlers[typeof(T)] = list = new List<Delegate>();
            if (!list.Contains(handler)) list.Add(handler);
        }

        // To every client: in this process that is the local client, if it is started.
        public void Broadcast<T>(T message, bool requireAuthentication = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started)
            {
                Debug.LogWarning("FishNet: cannot broadcast " + typeof(T).Name + ", the server is not started.");
                return;
            }
            // The channel argument goes unused here, and no message leaves the process, where
            // FishNet sends it on that channel to the connected clients.
            if (_manager.ClientManager.Started) _manager.ClientManager.Receive(message);
        }

        internal void Receive<T>(NetworkConnection sender, T message) where T : struct, IBroadcast
        {
            if (!_handlers.TryGetValue(typeof(T), out List<Delegate> list)) return;
            foreach (Delegate handler in list.ToArray())
            {
                T copy = BroadcastCarrier.Carry(message, _manager);
                try { ((Action<NetworkConnection, T>)handler)(sender, copy); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
