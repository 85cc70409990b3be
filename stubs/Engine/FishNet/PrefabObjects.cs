// Stand-in for FishNet's object lists: spawned objects by id, and spawnable prefab collections.
using System.Collections.Generic;
using FishNet.Object;

namespace FishNet.Managing.Object
{
    public abstract class ManagedObjects
    {
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();
    }

    public abstract class PrefabObjects
    {
        public ushort CollectionId { get; set; }
        public abstract int GetObjectCount();
        public abstract NetworkObject GetObject(bool asServer, int id);
        public abstract void AddObject(NetworkObject networkObject, bool checkForDuplicates = false);
    }

    // Prefab ids follow the order prefabs are added in.
    public class SinglePrefabObjects : PrefabObjects
    {
        private readonly List<NetworkObject> _prefabs = new List<NetworkObject>();

        public override int GetObjectCount() => _prefabs.Count;

        public override NetworkObject GetObject(bool asServer, int id) => id >= 0 && id < _prefabs.Count ? _prefabs[id] : null;

        public override void AddObject(NetworkObject networkObject, bool checkForDuplicates = false)
        {
            if (networkObject == null || (checkForDuplicates && _prefabs.Contains(networkObject))) return;
            networkObject.SpawnableCollectionId = CollectionId;
            networkObject.PrefabId = (ushort)_prefabs.Count;
            _prefabs.Add(networkObject);
        }
    }
}
