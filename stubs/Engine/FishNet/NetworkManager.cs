// Stand-in for FishNet's NetworkManager: one process that is server and client at once (a host).
using System.Collections.Generic;
using FishNet.Managing.Client;
using FishNet.Managing.Object;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;
using UnityEngine;

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        private static readonly List<NetworkManager> _instances = new List<NetworkManager>();
        public static IReadOnlyList<NetworkManager> Instances => _instances;

        private ServerManager _server;
        private ClientManager _client;
        private TimeManager _time;
        private TransportManager _transport;
        private PrefabObjects _spawnablePrefabs;
        private readonly Dictionary<ushort, PrefabObjects> _collections = new Dictionary<ushort, PrefabObjects>();

        /// <summary>
        /// Each manager is created on first read here, while in FishNet they are components set up
        /// when the NetworkManager wakes.
        /// </summary>
        public ServerManager ServerManager => _server ??= new ServerManager(this);
        public ClientManager ClientManager => _client ??= new ClientManager(this);
        public TimeManager TimeManager => _time ??= new TimeManager();
        public TransportManager TransportManager => _transport ??= new TransportManager(this);
        public PrefabObjects SpawnablePrefabs
        {
            get => _spawnablePrefabs ??= new SinglePrefabObjects { CollectionId = 0 };
        }

        public bool IsServer => _server != null && _server.Started;
        public bool IsClient => _client != null && _client.Started;
        public bool IsOffline => !IsServer && !IsClient;

        private void Awake()
        {
            if (!_instances.Contains(this)) _instances.Add(this);
        }

        private void OnDestroy()
        {
            if (_server != null && _server.Started) _server.StopConnection(true);
            _instances.Remove(this);
        }

        public T GetPrefabObjects<T>(ushort spawnableCollectionId, bool createIfMissing) where T : PrefabObjects, new()
        {
            if (spawnableCollectionId == 0) return SpawnablePrefabs as T;
            if (_collections.TryGetValue(spawnableCollectionId, out PrefabObjects found)) return found as T;
            if (!createIfMissing) return null;
            T made = new T { CollectionId = spawnableCollectionId };
            _collections[spawnableCollectionId] = made;
            return made;
        }
    }
}

namespace FishNet.Managing
{
    using FishNet.Broadcast;
    using FishNet.Serializing;

    // A broadcast crosses as bytes when the mod has given its type a writer and a reader.
    internal static class BroadcastCarrier
    {
        internal static T Carry<T>(T message, NetworkManager manager) where T : struct, IBroadcast
        {
            // Without a registered writer and reader, the struct is handed over as it is, while
            // FishNet always serializes a broadcast to send it.
            if (GenericWriter<T>.Write == null || GenericReader<T>.Read == null) return message;
            PooledWriter writer = WriterPool.Retrieve(manager);
            GenericWriter<T>.Write(writer, message);
            PooledReader reader = ReaderPool.Retrieve(writer.GetArraySegment(), manager);
            writer.Store();
            T copy = GenericReader<T>.Read(reader);
            reader.Store();
            return copy;
        }
    }
}
