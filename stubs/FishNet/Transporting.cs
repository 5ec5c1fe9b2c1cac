// Stand-in for FishNet's transport-level types (no FishNet here): channels, broadcast marker, remote connection states, Tugboat.
using UnityEngine;

namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable = 0 }

    public enum RemoteConnectionState : byte { Stopped = 0, Started = 2 }

    public readonly struct RemoteConnectionStateArgs
    {
        public RemoteConnectionStateArgs(RemoteConnectionState connectionState) { ConnectionState = connectionState; }

        public RemoteConnectionState ConnectionState { get; }
    }
}

namespace FishNet.Transporting.Tugboat
{
    // The in-process host needs no socket transport; the type keeps the namespace the plug-in imports.
    public class Tugboat : MonoBehaviour { }
}

namespace FishNet.Managing.Scened
{
    // Scenes are loaded through UnityEngine.SceneManagement here; the type keeps the namespace the plug-in imports.
    public class SceneManager : MonoBehaviour { }
}
