// Stand-in for FishNet's NetworkObject: spawn state, object id, owner and the object's NetworkBehaviours.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Server;
using UnityEngine;

namespace FishNet.Object
{
    public enum DataOrderType : byte { Default = 0, Last = 1 }

    public sealed class NetworkObject : MonoBehaviour
    {
        public ushort SpawnableCollectionId;
        public ushort PrefabId = ushort.MaxValue;
        [NonSerialized] private int _objectId = -1;
        [NonSerialized] private NetworkManager _manager;
        [NonSerialized] private NetworkConnection _owner;

        public int ObjectId => IsSpawned ? _objectId : -1;
        public NetworkManager NetworkManager => _manager != null ? _manager : FishNet.InstanceFinder.NetworkManager;
        public ServerManager ServerManager => NetworkManager?.ServerManager;

        // Spawned when the server's list holds this very object under its id (a copy of it is not).
        public bool IsSpawned => _manager != null && _manager.ServerManager.Objects.Spawned.TryGetValue(_objectId, out NetworkObject found) && ReferenceEquals(found, this);
        public bool ClientInitialized => IsSpawned && _manager.ClientManager.Objects.Spawned.ContainsKey(_objectId);
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public NetworkConnection Owner => IsSpawned && _owner != null ? _owner : NetworkConnection.Empty;
        public bool IsOwner => IsClient && Owner.IsLocalClient;

        // This object's behaviours: those below it that no nearer NetworkObject claims.
        public NetworkBehaviour[] NetworkBehaviours
        {
            get
            {
                var list = new List<NetworkBehaviour>();
                foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
                    if (behaviour.NetworkObject == this) list.Add(behaviour);
                return list.ToArray();
            }
        }

        public void GiveOwnership(NetworkConnection newOwner)
        {
            // Only spawn state is checked here, while FishNet refuses with a warning when the
            // server is not started.
            if (!IsSpawned) return;
            NetworkConnection previous = Owner;
            if (previous == (newOwner ?? NetworkConnection.Empty)) return;
            previous.Objects.Remove(this);
            _owner = newOwner;
            newOwner?.Objects.Add(this);
            foreach (NetworkBehaviour behaviour in NetworkBehaviours) behaviour.OnOwnershipServer(previous);
            if (ClientInitialized)
                foreach (NetworkBehaviour behaviour in NetworkBehaviours) behaviour.OnOwnershipClient(previous);
        }

        public void RemoveOwnership() => GiveOwnership(null);

        public void Despawn() => ServerManager?.Despawn(this);

        internal void Assign(NetworkManager manager, int objectId, NetworkConnection owner)
        {
            _manager = manager;
            _objectId = objectId;
            _owner = owner;
            owner?.Objects.Add(this);
        }

        internal void StartOnServer()
        {
            // No OnSpawnServer call is made here for each observer, unlike FishNet, which makes it
            // after OnStartServer.
            NetworkBehaviour[] behaviours = NetworkBehaviours;
            foreach (NetworkBehaviour behaviour in behaviours) behaviour.Initialize();
            foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStartNetwork();
            foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStartServer();
            foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnOwnershipServer(NetworkConnection.Empty);
        }

        internal void StartOnClient()
        {
            NetworkBehaviour[] behaviours = NetworkBehaviours;
            foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStartClient();
            foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnOwnershipClient(NetworkConnection.Empty);
        }

        internal void StopOnClient()
        {
            foreach (NetworkBehaviour behaviour in NetworkBehaviours) behaviour.OnStopClient();
        }

        internal void DespawnOnServer()
        {
            NetworkBehaviour[] behaviours = NetworkBehaviours;
            foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStopServer();
            foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStopNetwork();
            _owner?.Objects.Remove(this);
            _owner = null;
        }

        // An object destroyed while spawned leaves the session, as a despawn.
        private void OnDestroy()
        {
            if (IsSpawned) _manager.ServerManager.Forget(this);
        }
    }
}
