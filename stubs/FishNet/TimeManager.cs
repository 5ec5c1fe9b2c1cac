// Stand-in for FishNet's TimeManager (no FishNet here): runs the network iteration each frame and counts ticks at TickRate.
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Managing.Timing
{
    public class TimeManager : MonoBehaviour
    {
        double _elapsed;

        public uint Tick { get; private set; }
        public ushort TickRate { get; set; } = 30;

        private void Update()
        {
            var manager = GetComponent<NetworkManager>();
            manager.Iterate();
            if (!manager.ServerManager.Started) return;
            _elapsed += Time.unscaledDeltaTime;
            var tickDelta = 1d / TickRate;
            while (_elapsed >= tickDelta)
            {
                _elapsed -= tickDelta;
                Tick++;
            }
        }
    }
}
