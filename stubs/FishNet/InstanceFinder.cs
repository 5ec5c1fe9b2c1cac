// Stand-in for FishNet's InstanceFinder (no FishNet here): the managers of the NetworkManager the Host created.
using FishNet.Managing;
using FishNet.Managing.Timing;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => NetworkManager.Instance ? NetworkManager.Instance : null;
        public static ServerManager ServerManager => NetworkManager ? NetworkManager.ServerManager : null;
        public static ClientManager ClientManager => NetworkManager ? NetworkManager.ClientManager : null;
        public static TimeManager TimeManager => NetworkManager ? NetworkManager.TimeManager : null;
        public static bool IsServerStarted => ServerManager && ServerManager.Started;
        public static bool IsClientStarted => ClientManager && ClientManager.Started;
    }
}
