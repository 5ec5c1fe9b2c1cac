// Stand-in for FishNet's NetworkManager/ServerManager/ClientManager (no FishNet here): one process hosts the server,
// its local client and further connections; broadcasts travel as bytes written and read by GenericWriter/GenericReader.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Timing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        internal static NetworkManager Instance;

        public ServerManager ServerManager { get; private set; }
        public ClientManager ClientManager { get; private set; }
        public TimeManager TimeManager { get; private set; }

        private void Awake()
        {
            Instance = this;
            ServerManager = gameObject.AddComponent<ServerManager>();
            ClientManager = gameObject.AddComponent<ClientManager>();
            TimeManager = gameObject.AddComponent<TimeManager>();
        }

        // One network iteration: the server reads what clients sent, then the acting client reads its inbox.
        internal void Iterate()
        {
            ServerManager.ReadIncoming();
            if (ClientManager.Started && ClientManager.Connection != null) ClientManager.Deliver(ClientManager.Connection);
        }
    }

    // Handlers registered for one broadcast type, and the reader that turns its bytes back into T for them.
    internal sealed class BroadcastHandlers
    {
        public readonly List<(Delegate Handler, bool RequireAuthentication)> Handlers = new();
        public Action<NetworkConnection, Reader, Channel> Dispatch;

        public static string Key<T>() => typeof(T).FullName;

        public static BroadcastHandlers For<T>(Dictionary<string, BroadcastHandlers> table, Action<BroadcastHandlers, NetworkConnection, T, Channel> invoke)
        {
            if (table.TryGetValue(Key<T>(), out var set)) return set;
            set = table[Key<T>()] = new BroadcastHandlers();
            set.Dispatch = (sender, reader, channel) =>
            {
                var read = GenericReader<T>.Read ?? throw new InvalidOperationException($"No GenericReader registered for {typeof(T)}.");
                invoke(set, sender, read(reader), channel);
            };
            return set;
        }

        public static byte[] Encode<T>(T message)
        {
            var write = GenericWriter<T>.Write ?? throw new InvalidOperationException($"No GenericWriter registered for {typeof(T)}.");
            var writer = WriterPool.Retrieve();
            try
            {
                // Each message starts with the full type name as a length-prefixed string, unlike
                // FishNet, which keys broadcasts by a 16-bit hash of that name.
                writer.WriteString(Key<T>());
                write(writer, message);
                return writer.GetArraySegment().ToArray();
            }
            finally { WriterPool.Store(writer); }
        }

        public static void Decode(Dictionary<string, BroadcastHandlers> table, NetworkConnection sender, byte[] data, Channel channel)
        {
            var reader = ReaderPool.Retrieve(new ArraySegment<byte>(data), null);
            try
            {
                if (table.TryGetValue(reader.ReadStringAllocated(), out var set)) set.Dispatch(sender, reader, channel);
            }
            finally { ReaderPool.Store(reader); }
        }

        public void Remove(Delegate handler)
        {
            var index = Handlers.FindIndex(entry => entry.Handler.Equals(handler));
            if (index >= 0) Handlers.RemoveAt(index);
        }
    }

    public class ServerManager : MonoBehaviour
    {
        readonly Dictionary<string, BroadcastHandlers> _handlers = new();
        readonly Queue<(NetworkConnection Sender, byte[] Data, Channel Channel)> _incoming = new();
        int _nextClientId;
        int _nextObjectId;

        public bool Started { get; private set; }
        /// <summary>
        /// A SortedDictionary here, where FishNet uses a plain Dictionary, so enumeration follows
        /// ClientId order.
        /// </summary>
        public SortedDictionary<int, NetworkConnection> Clients { get; } = new();
        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        // Host API: starts the server and initializes the network objects already in the scenes.
        public void StartConnection()
        {
            if (Started) return;
            Started = true;
            foreach (var group in FindObjectsOfType<NetworkBehaviour>().Where(b => !b.IsServerInitialized).GroupBy(b => b.gameObject).ToArray())
                Initialize(group.ToArray(), null);
        }

        // Leaving to the main menu: every connection is dropped and the network objects are no longer spawned.
        public void StopConnection()
        {
            if (!Started) return;
            Started = false;
            foreach (var connection in Clients.Values) { connection._removed = true; connection.IsAuthenticated = false; connection.Inbox.Clear(); }
            Clients.Clear();
            _incoming.Clear();
            _nextClientId = 0;
            foreach (var behaviour in FindObjectsOfType<NetworkBehaviour>().Where(b => b.IsServerInitialized))
                (behaviour.IsServerInitialized, behaviour.ObjectId, behaviour.Owner) = (false, -1, NetworkConnection.Empty);
        }

        // Host API: a new authenticated connection (the local client's is the first, ClientId 0).
        public NetworkConnection AddRemoteClient(bool authenticated = true)
        {
            var connection = new NetworkConnection(_nextClientId++) { IsAuthenticated = authenticated };
            Clients[connection.ClientId] = connection;
            OnRemoteConnectionState?.Invoke(connection, new RemoteConnectionStateArgs(RemoteConnectionState.Started));
            return connection;
        }

        // Host API: the connection leaves; its objects stay until the Host despawns them.
        public void Kick(NetworkConnection connection)
        {
            if (!Clients.Remove(connection.ClientId)) return;
            OnRemoteConnectionState?.Invoke(connection, new RemoteConnectionStateArgs(RemoteConnectionState.Stopped));
            connection._removed = true;
            connection.IsAuthenticated = false;
            connection.Inbox.Clear();
            var client = NetworkManager.Instance.ClientManager;
            if (client.Connection == connection && Clients.TryGetValue(0, out var local)) client.ActAs(local);
        }

        /// <summary>
        /// Neither Started nor a NetworkObject is checked: every not yet initialized
        /// NetworkBehaviour under go shares one new ObjectId, whereas FishNet needs a NetworkObject
        /// and refuses to spawn while the server is not active.
        /// </summary>
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null) =>
            Initialize(go.GetComponentsInChildren<NetworkBehaviour>(true).Where(b => !b.IsServerInitialized).ToArray(), ownerConnection);

        /// <summary>
        /// Only OnStopClient runs, and only while the local client is started; FishNet also runs
        /// OnStopServer and OnStopNetwork when an object is despawned.
        /// </summary>
        public void Despawn(GameObject go)
        {
            var client = NetworkManager.Instance.ClientManager;
            foreach (var behaviour in go.GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (!behaviour.IsServerInitialized || behaviour.IsDeinitializing) continue;
                behaviour.IsDeinitializing = true;
                if (client.Started) behaviour.OnStopClient();
            }
            Destroy(go);
        }

        void Initialize(NetworkBehaviour[] behaviours, NetworkConnection owner)
        {
            if (behaviours.Length == 0) return;
            var objectId = _nextObjectId++;
            foreach (var behaviour in behaviours)
            {
                behaviour.ObjectId = objectId;
                behaviour.Owner = owner ?? NetworkConnection.Empty;
                behaviour.IsServerInitialized = true;
            }
            foreach (var behaviour in behaviours) behaviour.OnStartServer();
            if (NetworkManager.Instance.ClientManager.Started)
                foreach (var behaviour in behaviours) behaviour.OnStartClient();
        }

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast =>
            BroadcastHandlers.For<T>(_handlers, static (set, sender, message, channel) =>
            {
                foreach (var (registered, requireAuth) in set.Handlers.ToArray())
                    if (!requireAuth || sender.IsAuthenticated) ((Action<NetworkConnection, T, Channel>)registered)(sender, message, channel);
            }).Handlers.Add((handler, requireAuthentication));

        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast
        {
            if (_handlers.TryGetValue(BroadcastHandlers.Key<T>(), out var set)) set.Remove(handler);
        }

        // The message waits in the connection's Inbox; the acting client reads it on the next network iteration.
        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            // Returns silently when the server is stopped or the connection fails a check, where
            // FishNet sends through the transport instead of an in-process inbox.
            if (!Started || connection == null || !connection.IsValid || (requireAuthenticated && !connection.IsAuthenticated)) return;
            connection.Inbox.Add(new PendingBroadcast(typeof(T).Name, BroadcastHandlers.Encode(message), channel));
        }

        internal void Send(NetworkConnection sender, byte[] data, Channel channel) => _incoming.Enqueue((sender, data, channel));

        // Server handlers run on the host machine, where only the host's own connection is the local client.
        internal static bool Reading;

        internal void ReadIncoming()
        {
            Reading = true;
            try
            {
                for (var count = _incoming.Count; count > 0; count--)
                {
                    var (sender, data, channel) = _incoming.Dequeue();
                    if (Clients.TryGetValue(sender.ClientId, out var current) && current == sender)
                        BroadcastHandlers.Decode(_handlers, sender, data, channel);
                }
            }
            finally { Reading = false; }
        }
    }

    public class ClientManager : MonoBehaviour
    {
        readonly Dictionary<string, BroadcastHandlers> _handlers = new();

        public bool Started { get; private set; }
        public NetworkConnection Connection { get; private set; }
        internal NetworkConnection HostConnection { get; private set; }

        // Host API: starts the local client as a new connection (ClientId 0 when the server has none yet).
        public void StartConnection()
        {
            if (Started) return;
            var server = NetworkManager.Instance.ServerManager;
            Connection = HostConnection = server.AddRemoteClient();
            Started = true;
            foreach (var behaviour in FindObjectsOfType<NetworkBehaviour>().Where(b => b.IsServerInitialized && !b.IsDeinitializing).ToArray())
                behaviour.OnStartClient();
        }

        // Leaving to the main menu: the network objects stop on this client and the local connection is dropped.
        public void StopConnection()
        {
            if (!Started) return;
            Started = false;
            foreach (var behaviour in FindObjectsOfType<NetworkBehaviour>().Where(b => b.IsServerInitialized && !b.IsDeinitializing).ToArray())
                behaviour.OnStopClient();
            Connection = HostConnection = null;
        }

        // Host API: the local client now acts as this connection and reads what was kept for it.
        public void ActAs(NetworkConnection connection)
        {
            Connection = connection;
            Deliver(connection);
        }

        internal void Deliver(NetworkConnection connection)
        {
            while (connection.Inbox.Count > 0 && Connection == connection)
            {
                var message = (PendingBroadcast)connection.Inbox[0];
                connection.Inbox.RemoveAt(0);
                BroadcastHandlers.Decode(_handlers, connection, message.Data, message.Channel);
            }
        }

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast =>
            BroadcastHandlers.For<T>(_handlers, static (set, _, message, channel) =>
            {
                foreach (var (registered, _) in set.Handlers.ToArray()) ((Action<T, Channel>)registered)(message, channel);
            }).Handlers.Add((handler, false));

        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            if (_handlers.TryGetValue(BroadcastHandlers.Key<T>(), out var set)) set.Remove(handler);
        }

        // Sent as the connection the local client acts as; the server reads it on the next network iteration.
        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started || Connection == null || !Connection.IsValid) return;
            NetworkManager.Instance.ServerManager.Send(Connection, BroadcastHandlers.Encode(message), channel);
        }
    }
}
