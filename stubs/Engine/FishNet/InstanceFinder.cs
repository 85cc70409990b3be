// Stand-in for FishNet's InstanceFinder: the first NetworkManager and its parts.
using System.Linq;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => NetworkManager.Instances.FirstOrDefault(m => m != null);
        public static ServerManager ServerManager => NetworkManager?.ServerManager;
        public static ClientManager ClientManager => NetworkManager?.ClientManager;
        public static TimeManager TimeManager => NetworkManager?.TimeManager;
        public static bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public static bool IsClient => NetworkManager != null && NetworkManager.IsClient;
    }
}
