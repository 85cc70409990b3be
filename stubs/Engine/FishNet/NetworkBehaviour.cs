// Stand-in for FishNet's NetworkBehaviour: network state read from its NetworkObject, start/stop
// callbacks, and RPCs handed straight to the registered handlers in this process.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object.Delegating;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Object.Delegating
{
    public delegate void ServerRpcDelegate(PooledReader reader, Channel channel, NetworkConnection sender);
    public delegate void ClientRpcDelegate(PooledReader reader, Channel channel);
}

namespace FishNet.Object
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        // Kept by identity, so a copy made by Instantiate starts with no handlers of its own.
        private sealed class State
        {
            public bool Initialized;
            public readonly Dictionary<uint, ServerRpcDelegate> Server = new Dictionary<uint, ServerRpcDelegate>();
            public readonly Dictionary<uint, ClientRpcDelegate> Observers = new Dictionary<uint, ClientRpcDelegate>();
        }

        private static readonly ConditionalWeakTable<NetworkBehaviour, State> States = new ConditionalWeakTable<NetworkBehaviour, State>();
        private State Rpcs => States.GetValue(this, _ => new State());

        public NetworkObject NetworkObject
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    NetworkObject found = t.GetComponent<NetworkObject>();
                    if (found != null) return found;
                }
                return null;
            }
        }

        public NetworkManager NetworkManager => NetworkObject?.NetworkManager;
        public NetworkConnection Owner => NetworkObject != null ? NetworkObject.Owner : NetworkConnection.Empty;
        public int OwnerId => Owner.ClientId;
        public int ObjectId => NetworkObject != null ? NetworkObject.ObjectId : -1;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsServer => NetworkObject != null && NetworkObject.IsServer;
        public bool IsClient => NetworkObject != null && NetworkObject.IsClient;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;

        public virtual void NetworkInitialize___Early() { }
        public virtual void NetworkInitialize__Late() { }
        public virtual void OnStartNetwork() { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnStopServer() { }
        public virtual void OnStopNetwork() { }
        public virtual void OnOwnershipServer(NetworkConnection prevOwner) { }
        public virtual void OnOwnershipClient(NetworkConnection prevOwner) { }

        internal void Initialize()
        {
            State state = Rpcs;
            if (state.Initialized) return;
            state.Initialized = true;
            NetworkInitialize___Early();
            NetworkInitialize__Late();
        }

        protected void RegisterServerRpc(uint hash, ServerRpcDelegate del) => Rpcs.Server[hash] = del;

        protected void RegisterObserversRpc(uint hash, ClientRpcDelegate del) => Rpcs.Observers[hash] = del;

        protected void SendServerRpc(uint hash, PooledWriter methodWriter, Channel channel) => SendServerRpc(hash, methodWriter, channel, DataOrderType.Default);

        // From the local client to the server of this process, sent by the local client's connection.
        protected void SendServerRpc(uint hash, PooledWriter methodWriter, Channel channel, DataOrderType orderType)
        {
            NetworkManager manager = NetworkManager;
            if (manager == null || !manager.IsClient || !IsSpawned)
            {
                Debug.LogWarning("FishNet: ServerRpc " + hash + " on " + name + " not sent, the client is not started or the object is not spawned.");
                return;
            }
            // A client with no server in this process drops the RPC without a warning, while
            // FishNet would send it to the remote server.
            if (!manager.IsServer) return;
            if (!Rpcs.Server.TryGetValue(hash, out ServerRpcDelegate handler))
            {
                Debug.LogWarning("FishNet: no ServerRpc " + hash + " registered on " + name + ".");
                return;
            }
            PooledReader reader = ReaderPool.Retrieve(methodWriter.GetArraySegment(), manager);
            // The handler runs at once, inside this call, while in FishNet the RPC goes through
            // the transport and runs on the server's next incoming tick.
            try { handler(reader, channel, manager.ClientManager.Connection); }
            catch (Exception e) { Debug.LogException(e); }
            finally { reader.Store(); }
        }

        protected void SendObserversRpc(uint hash, PooledWriter methodWriter, Channel channel) =>
            SendObserversRpc(hash, methodWriter, channel, DataOrderType.Default, false, false, false);

        // From the server to every observing client: in this process the local client, if it sees the object.
        protected void SendObserversRpc(uint hash, PooledWriter methodWriter, Channel channel, DataOrderType orderType,
            bool bufferLast, bool excludeServer, bool excludeOwner)
        {
            // orderType and bufferLast are ignored here, while in FishNet bufferLast keeps the
            // last such RPC and sends it to clients that start observing the object later.
            NetworkManager manager = NetworkManager;
            if (manager == null || !manager.IsServer || !IsSpawned)
            {
                Debug.LogWarning("FishNet: ObserversRpc " + hash + " on " + name + " not sent, the server is not started or the object is not spawned.");
                return;
            }
            if (!manager.IsClient || !manager.ClientManager.Objects.Spawned.ContainsKey(ObjectId)) return;
            if (excludeServer || (excludeOwner && Owner.IsLocalClient)) return;
            if (!Rpcs.Observers.TryGetValue(hash, out ClientRpcDelegate handler))
            {
                Debug.LogWarning("FishNet: no ObserversRpc " + hash + " registered on " + name + ".");
                return;
            }
            PooledReader reader = ReaderPool.Retrieve(methodWriter.GetArraySegment(), manager);
            try { handler(reader, channel); }
            catch (Exception e) { Debug.LogException(e); }
            finally { reader.Store(); }
        }
    }
}
