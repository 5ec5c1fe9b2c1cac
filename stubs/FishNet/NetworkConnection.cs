// Stand-in for FishNet's NetworkConnection (no FishNet here): one per player; Inbox keeps broadcasts until its client reads them.
using System.Collections.Generic;
using FishNet.Transporting;

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        internal static readonly NetworkConnection Empty = new NetworkConnection(-1);
        internal bool _removed;

        internal NetworkConnection(int clientId) { ClientId = clientId; }

        public int ClientId { get; }
        public bool IsAuthenticated { get; internal set; }
        public bool IsValid => ClientId >= 0 && !_removed;
        public bool IsLocalClient => InstanceFinder.ClientManager is { } client && (Managing.ServerManager.Reading ? client.HostConnection : client.Connection) == this;
        public List<object> Inbox { get; } = new List<object>();
    }

    // One broadcast as bytes (type key + payload written by GenericWriter<T>) waiting in an Inbox.
    public sealed record PendingBroadcast(string MessageType, byte[] Data, Channel Channel)
    {
        public override string ToString() => MessageType;
    }
}
