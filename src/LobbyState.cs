/*
 * Defines lobby player entries and the client-to-server requests to join, set ready and change
 * match settings, sent as FishNet broadcasts through IBroadcast.
 */
using LanvoRo.UpgradeCore;
using FishNet.Broadcast;

namespace GameModeRounds
{
    internal readonly record struct AuraState(string UpgradeId, float Radius);

    /// <summary>
    /// Score defaults to 0 and Auras to null, so readers must handle a missing aura array.
    /// </summary>
    internal readonly record struct LobbyPlayer(
        int ClientId,
        string Name,
        bool Ready,
        LobbyAppearance Appearance,
        int Score = 0,
        AuraState[] Auras = null);

    // Client -> server. ClientId is NOT carried: the connection is the identity.
    internal readonly record struct LobbyJoinRequest(string Name, LobbyAppearance Appearance) : IBroadcast;
    internal readonly record struct LobbyReadyRequest(bool Ready) : IBroadcast;
    internal readonly record struct LobbySettingsRequest(int RoundCount, byte WeaponIndex, bool WinnerGetsUpgrade) : IBroadcast;
}
