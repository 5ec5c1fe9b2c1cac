/*
 * Takes over the local player's current camera to frame a chosen player's face, from their dead
 * body's head or else their live head, while looking toward a card focus point. Refresh drives
 * everything. It resets when focus isn't wanted or an input is missing. Otherwise it calls Begin,
 * which disables the player's own and death cameras after saving their enabled states, and then
 * eases the camera toward the pose from CalculateSpectatorPose. Reset restores those saved states
 * and clears the shared fields, so Begin and Reset must stay paired. Validate checks the pose math
 * against a fixed layout.
 */
using System;
using System.Linq;
using UnityEngine;

namespace GameModeRounds;

/// Smoothly frames the card and upgrade drafter's actual face from another player's viewpoint.
internal sealed class DraftCameraFocus {
    /// <summary>
    /// Both values are easing rates per second of unscaled time, multiplied by the frame delta: at
    /// 60 fps the position covers about 5/60 ≈ 8% of the remaining distance each frame.
    /// </summary>
    private const float PositionSpeed = 5f;
    private const float RotationSpeed = 8f;

    /// <summary>
    /// A value of -1 means no target has been logged yet. It only gates the log line so it prints
    /// once per change of focused client.
    /// </summary>
    private int _lastTargetClientId = -1;

    private Player _localPlayer;
    private UnityEngine.Camera _camera;
    /// <summary>
    /// These hold the enabled states captured in Begin, which Reset writes back.
    /// </summary>
    private bool _playerCameraWasEnabled;
    private bool _deathCameraWasEnabled;
    /// <summary>
    /// This is true between Begin and Reset. Reset returns early while it is false, so the saved
    /// states are never restored twice.
    /// </summary>
    private bool _active;

    internal void Refresh(bool shouldFocus, int targetClientId, Vector3? cardFocus) {
        var localPlayer = Player.LocalPlayer;
        var target = shouldFocus ? PlayerFor(targetClientId) : null;
        // Any missing piece (no local player, no matching player, an invalid owner or no card
        // point) undoes the takeover instead of leaving the camera under this class's control.
        if (!localPlayer || !target || !target.Owner.IsValid || !cardFocus.HasValue) {
            Reset();
            return;
        }

        // The takeover restarts when it is inactive or when the local player or its current camera
        // has changed, so the saved states always belong to the camera being moved.
        if (!_active || _localPlayer != localPlayer || _camera != localPlayer.CurCam) {
            Begin(localPlayer);
        }

        // With no face found, the takeover stays in place but the camera isn't moved this frame.
        if (!_camera || !TryGetFacePose(target, out var faceCenter, out var faceForward)) {
            return;
        }

        if (_lastTargetClientId != targetClientId) {
            _lastTargetClientId = targetClientId;
            Plugin.Log.LogInfo($"Camera focusing upgrade drafter '{LobbyNetwork.ActiveDrafterName}'.");
        }

        CalculateSpectatorPose(faceCenter, faceForward, cardFocus.Value, localPlayer.Owner.ClientId, out var position, out var rotation);
        // Unscaled delta keeps the easing moving even when the time scale is reduced or zero.
        var t = Time.unscaledDeltaTime;
        // Unity's Lerp and Slerp clamp the factor to 1, so a very long frame snaps to the target
        // instead of overshooting.
        _camera.transform.position = Vector3.Lerp(_camera.transform.position, position, PositionSpeed * t);
        _camera.transform.rotation = Quaternion.Slerp(_camera.transform.rotation, rotation, RotationSpeed * t);
    }

    internal void Reset() {
        if (!_active) {
            return;
        }
        if (_localPlayer) {
            _localPlayer.Camera.enabled = _playerCameraWasEnabled;
            _localPlayer.DeathCam.enabled = _deathCameraWasEnabled;
        }
        _localPlayer = null;
        _camera = null;
        _active = false;
        _lastTargetClientId = -1;
    }

    private void Begin(Player localPlayer) {
        // Calling Reset first restores any previous player's cameras before the new player's
        // states are saved.
        Reset();
        _localPlayer = localPlayer;
        _camera = localPlayer.CurCam;
        _playerCameraWasEnabled = localPlayer.Camera.enabled;
        _deathCameraWasEnabled = localPlayer.DeathCam.enabled;
        // Both cameras stay off while this class moves CurCam, and Reset sets them back to the
        // saved states.
        localPlayer.Camera.enabled = false;
        localPlayer.DeathCam.enabled = false;
        _active = true;
    }

    /// <summary>
    /// Destroyed or deinitializing players are skipped. If no client ID matches, the result is
    /// null, which Refresh treats as a reset.
    /// </summary>
    private static Player PlayerFor(int clientId) =>
        PlayerManager.Players.FirstOrDefault(player =>
            player && !player.IsDeinitializing && player.Owner.ClientId == clientId);

    private static bool TryGetFacePose(Player player, out Vector3 center, out Vector3 forward) {
        // The dead body's head is preferred so a killed drafter is still framed, with the living
        // head as the fallback.
        var face = FindDeadFace(player.Dying.DeadPlayer);
        if (!face) {
            face = player.Body.Head;
        }
        if (!face) {
            center = default;
            forward = default;
            return false;
        }
        center = FaceCenter(face);
        forward = face.forward;
        return true;
    }

    /// Alternates shoulders and gradually backs away by spectator ID so several clients stay readable.
    private static void CalculateSpectatorPose(
        Vector3 faceCenter,
        Vector3 faceForward,
        Vector3 cardFocus,
        int spectatorClientId,
        out Vector3 position,
        out Quaternion rotation) {
        // Normalizing a near-zero vector gives zero when the card sits straight above or below the
        // face. The 0.5 checks catch that case and fall back to the face's flattened forward, then
        // to world forward.
        var viewDirection = Vector3.ProjectOnPlane(cardFocus - faceCenter, Vector3.up).normalized;
        if (viewDirection.sqrMagnitude < 0.5f) {
            viewDirection = Vector3.ProjectOnPlane(faceForward, Vector3.up).normalized;
        }
        if (viewDirection.sqrMagnitude < 0.5f) {
            viewDirection = Vector3.forward;
        }

        // Masking the sign bit keeps the slot non-negative. Even slots sit on the left (side -1)
        // and odd slots on the right, and each pair steps one ring back, repeating every 6 IDs.
        // For example, ID 3 gives ring 1 and side +1, placing the camera 0.56 back, 0.31 sideways
        // and 0.23 up.
        var slot = spectatorClientId & int.MaxValue;
        var ring = (slot / 2) % 3;
        var side = (slot % 2) == 0 ? -1f : 1f;
        var right = Vector3.Cross(Vector3.up, viewDirection);
        position = faceCenter
            - viewDirection * (0.48f + ring * 0.08f)
            + right * side * (0.26f + ring * 0.05f)
            + Vector3.up * (0.18f + ring * 0.05f);
        // The rotation aims at the card, not the face, with world up. The face only anchors the
        // position.
        rotation = Quaternion.LookRotation(cardFocus - position, Vector3.up);
    }

    internal static void Validate() {
        var card = new Vector3(0f, 0f, 2f);
        // With the card straight ahead, ID 0 lands at (-0.26, 0.18, -0.48), which is left of,
        // above and behind the face, and ID 1 mirrors to +0.26. The dot check confirms the
        // rotation points at the card.
        CalculateSpectatorPose(Vector3.zero, Vector3.forward, card, 0, out var first, out var firstRotation);
        CalculateSpectatorPose(Vector3.zero, Vector3.forward, card, 1, out var second, out _);
        if (first.x >= 0f || second.x <= 0f || first.y <= 0f || first.z >= 0f
            || Vector3.Dot(firstRotation * Vector3.forward, (card - first).normalized) < 0.999f) {
            throw new InvalidOperationException("Draft spectator camera validation failed.");
        }
    }

    private static Transform FindDeadFace(DeadPlayer deadPlayer) {
        if (!deadPlayer) {
            return null;
        }
        // The search includes inactive children. When neither named head renderer exists, the dead
        // body's root transform is used instead.
        var head = deadPlayer.GetComponentsInChildren<Renderer>(true)
            .FirstOrDefault(candidate => candidate.name is "CharacterHead" or "HeadMesh");
        return head ? head.transform : deadPlayer.transform;
    }

    private static Vector3 FaceCenter(Transform face) {
        var renderer = face.GetComponent<Renderer>();
        // The centre of the renderer's world bounds is used when there is a renderer; otherwise
        // the transform's position is used.
        return renderer ? renderer.bounds.center : face.position;
    }
}
