// Stand-in for FishNet's NetworkConnection: a client's id and the objects it owns.
using System.Collections.Generic;
using FishNet.Managing;
using FishNet.Object;

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        // The owner of objects nobody owns: invalid, never active.
        public static readonly NetworkConnection Empty = new NetworkConnection(null, -1);

        private bool _disconnected;

        internal NetworkConnection(NetworkManager manager, int clientId)
        {
            NetworkManager = manager;
            ClientId = clientId;
        }

        public NetworkManager NetworkManager { get; }
        public int ClientId { get; }
        public HashSet<NetworkObject> Objects { get; } = new HashSet<NetworkObject>();
        public bool IsValid => ClientId >= 0;
        public bool IsActive => IsValid && !_disconnected;
        public bool IsLocalClient => IsValid && NetworkManager != null && NetworkManager.ClientManager.Connection == this;

        internal void Disconnect() => _disconnected = true;

        public override string ToString() => "Id [" + ClientId + "]";
    }
}
