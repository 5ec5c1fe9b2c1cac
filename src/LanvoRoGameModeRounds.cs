/*
 * Declares immutable FishNet broadcast messages for a round-based lobby: an upgrade pick by id, a
 * hovered choice index, a draft pose, a snapshot request and the full lobby snapshot.
 */
using FishNet.Broadcast;
using UnityEngine;

namespace GameModeRounds
{
    internal readonly record struct UpgradeChoiceRequest(int PlayerObjectId, string UpgradeId) : IBroadcast;

    internal readonly record struct UpgradeHoverRequest(int ChoiceIndex) : IBroadcast;

    internal readonly record struct DraftPoseRequest(Vector3 Position, Quaternion Rotation) : IBroadcast;

    /// <summary>
    /// Not a broadcast on its own; it travels inside the snapshot's choice array.
    /// </summary>
    internal readonly record struct UpgradeChoice(string Id, string Name);

    /// <summary>
    /// Carries no fields, so its type alone is the whole message.
    /// </summary>
    internal readonly record struct LobbySnapshotRequest() : IBroadcast;

    internal readonly record struct LobbySnapshot(
        RoundPhase Phase,
        uint CountdownEndTick,
        RoundCountdownTarget CountdownTarget,
        int RoundCount,
        int CompletedRounds,
        byte WeaponIndex,
        bool WinnerGetsUpgrade,
        int ActiveDrafterClientId,
        int HoveredUpgradeIndex,
        bool HasDraftPose,
        Vector3 DraftPosition,
        Quaternion DraftRotation,
        UpgradeChoice[] UpgradeChoices,
        LobbyPlayer[] Players) : IBroadcast;
}
