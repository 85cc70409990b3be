// Stand-in for the FishySteamworks transport: its settings fields, and sockets that take the
// address either as a Steam id (peer to peer) or as an IP address made 16 bytes long.
using System;
using System.Net;
using System.Runtime.CompilerServices;
using FishNet.Transporting;
using Steamworks;
using UnityEngine;

namespace FishySteamworks
{
    public class FishySteamworks : Transport
    {
        [SerializeField] private bool _peerToPeer = true;
        [SerializeField] private ushort _port = 7770;
        [SerializeField] private string _serverBindAddress = string.Empty;
        [SerializeField] private string _clientAddress = string.Empty;
        private readonly ServerSocket _server = new ServerSocket();
        private readonly ClientSocket _client = new ClientSocket();

        // The client of a copy that is also the server joins it inside the process, with no address.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool StartConnection(bool server)
        {
            if (server) return _server.Start(_serverBindAddress, _port, _peerToPeer);
            if (_server.State == LocalConnectionState.Started) return _client.StartHost();
            return _client.Start(_clientAddress, _port, _peerToPeer);
        }

        public override bool StopConnection(bool server)
        {
            CommonSocket socket = server ? (CommonSocket)_server : _client;
            socket.State = LocalConnectionState.Stopped;
            return true;
        }

        public override LocalConnectionState GetConnectionState(bool server) => server ? _server.State : _client.State;
    }

    public abstract class CommonSocket
    {
        public LocalConnectionState State { get; internal set; }
        public byte[] Address { get; private set; }
        public ushort Port { get; private set; }
        public CSteamID SteamId { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal byte[] GetIPBytes(string address)
        {
            if (string.IsNullOrEmpty(address)) return null;
            return IPAddress.TryParse(address, out IPAddress ip) ? ip.GetAddressBytes() : null;
        }

        // Steam holds an IP address as 16 bytes (IPv6, or IPv4 mapped into IPv6).
        // An empty server address binds to every address of the machine.
        protected bool Open(string address, ushort port, bool peerToPeer, string role)
        {
            State = LocalConnectionState.Starting;
            if (peerToPeer)
            {
                ulong.TryParse(address, out ulong id);
                SteamId = new CSteamID(id);
                Port = port;
                State = LocalConnectionState.Started;
                return true;
            }
            byte[] ip = role == "server" && string.IsNullOrEmpty(address) ? new byte[16] : GetIPBytes(address);
            if (ip == null || ip.Length != 16)
            {
                Debug.LogError($"FishySteamworks: the {role} cannot use address '{address}' ({(ip == null ? "not an IP address" : ip.Length + " bytes, 16 needed")}).");
                State = LocalConnectionState.Stopped;
                return false;
            }
            Address = ip;
            Port = port;
            State = LocalConnectionState.Started;
            Debug.Log($"FishySteamworks: {role} on [{new IPAddress(ip)}]:{port}");
            return true;
        }
    }

    public sealed class ServerSocket : CommonSocket
    {
        public bool Start(string bindAddress, ushort port, bool peerToPeer) => Open(bindAddress, port, peerToPeer, "server");
    }

    public sealed class ClientSocket : CommonSocket
    {
        public bool Start(string address, ushort port, bool peerToPeer) => Open(address, port, peerToPeer, "client");

        public bool StartHost()
        {
            State = LocalConnectionState.Started;
            return true;
        }
    }
}
