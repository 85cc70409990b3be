// Stand-in for FishNet's transport layer: channels, connection states, the Transport base and its manager.
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable = 0, Unreliable = 1 }

    public enum LocalConnectionState : byte { Stopped, Starting, Started, Stopping }

    public abstract class Transport : MonoBehaviour
    {
        public abstract bool StartConnection(bool server);
        public abstract bool StopConnection(bool server);
        public abstract LocalConnectionState GetConnectionState(bool server);
    }
}

namespace FishNet.Managing.Transporting
{
    using FishNet.Transporting;

    public sealed class TransportManager
    {
        private readonly NetworkManager _manager;
        private Transport _transport;

        internal TransportManager(NetworkManager manager) { _manager = manager; }

        // The transport on the NetworkManager's object, if it has one.
        public Transport Transport
        {
            get
            {
                if (_transport == null) _transport = _manager.GetComponent<Transport>();
                return _transport;
            }
        }
    }
}
