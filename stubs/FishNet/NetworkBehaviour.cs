// Stand-in for FishNet's NetworkBehaviour and SyncVar (no FishNet here): spawn state set by ServerManager, start/stop callbacks.
using System;
using FishNet.Connection;
using FishNet.Managing.Timing;
using UnityEngine;

namespace FishNet.Object
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [field: NonSerialized] public NetworkConnection Owner { get; internal set; } = NetworkConnection.Empty;
        [field: NonSerialized] public int ObjectId { get; internal set; } = -1;
        [field: NonSerialized] public bool IsServerInitialized { get; internal set; }
        [field: NonSerialized] public bool IsDeinitializing { get; internal set; }
        public TimeManager TimeManager => InstanceFinder.TimeManager;

        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
    }
}

namespace FishNet.Object.Synchronizing
{
    [Serializable]
    public class SyncVar<T>
    {
        public SyncVar() { }
        public SyncVar(T value) { Value = value; }

        /// <summary>
        /// Plain stored value: nothing reaches clients and there is no OnChange event, unlike
        /// FishNet's SyncVar.
        /// </summary>
        public T Value { get; set; }
    }
}
