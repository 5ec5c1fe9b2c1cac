/*
 * Lets a dead local player watch living players in round mode. UpdateInput drops the target when
 * spectating is not possible, picks one when the current target is missing or invalid, and moves
 * to the next on a left click outside the pause menu. Apply runs after PlayerDeathCam.OrbitCamera
 * and moves the local death camera to orbit the target instead, keeping the orbit rotation and
 * distance and pulling in when level geometry blocks the view. The chosen player is kept in one
 * static field shared by both calls, and Reset clears it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GameModeRounds
{
    internal static class RoundSpectatorCamera
    {
        private static readonly AccessTools.FieldRef<PlayerDeathCam, Camera> DeathCamera =
            AccessTools.FieldRefAccess<PlayerDeathCam, Camera>("_deathCam");
        private static readonly AccessTools.FieldRef<PlayerDeathCam, float> CurrentDistance =
            AccessTools.FieldRefAccess<PlayerDeathCam, float>("_curDist");
        private static readonly AccessTools.FieldRef<PlayerDeathCam, float> CollisionOffset =
            AccessTools.FieldRefAccess<PlayerDeathCam, float>("_colOffset");
        private const float FocusHeight = 1.2f;
        /// <summary>
        /// Current spectated player, or null when none; both entry points re-check it because
        /// players can die or leave between frames.
        /// </summary>
        private static Player _target;

        internal static void UpdateInput()
        {
            Player local = Player.LocalPlayer;
            if (!CanSpectate(local))
            {
                Reset();
                return;
            }
            // The target is made valid first, so a click in the same frame advances from the newly
            // chosen player.
            if (!_target || !IsCandidate(_target)) SelectNext();
            if (!PauseManager.IsPaused && Input.GetMouseButtonDown(0)) SelectNext();
        }

        internal static void Apply(PlayerDeathCam deathCam)
        {
            Player local = Player.LocalPlayer;
            // Only the local player's death camera is moved; other PlayerDeathCam instances are
            // untouched.
            if (!CanSpectate(local) || deathCam != local.DeathCam) return;
            if (!_target || !IsCandidate(_target)) SelectNext();
            if (!_target) return;

            Camera camera = DeathCamera(deathCam);
            Vector3 focus = _target.Transform.position + Vector3.up * FocusHeight;
            // Places the camera CurrentDistance behind the focus along the camera's own rotation,
            // so the orbit angle is kept; distance 4 looking along +z gives focus + (0, 0, -4).
            Vector3 desired = focus + camera.transform.rotation
                * (Vector3.back * CurrentDistance(deathCam));
            Vector3 ray = desired - focus;
            float distance = ray.magnitude;
            // The 0.01 guard avoids dividing by a near-zero length; on a level hit the camera sits
            // at the hit distance minus the collision offset, never below 0, so a hit at 3 with
            // offset 0.2 gives 2.8.
            if (distance > 0.01f && Physics.Raycast(
                    focus,
                    ray / distance,
                    out var occlusion,
                    distance,
                    GameInfo.LevelLayer,
                    QueryTriggerInteraction.Ignore))
                desired = focus + ray / distance
                    * Mathf.Max(0f, occlusion.distance - CollisionOffset(deathCam));
            camera.transform.position = desired;
        }

        internal static void Reset()
        {
            _target = null;
        }

        internal static void Validate()
        {
            // Checks that having no target (-1) picks index 0, that indexes step forward, and that
            // the last index wraps to 0.
            if (NextIndex(-1, 3) != 0 || NextIndex(0, 3) != 1 || NextIndex(2, 3) != 0)
                throw new InvalidOperationException("Round spectator target cycling validation failed.");
        }

        private static bool CanSpectate(Player player)
        {
            return Plugin.IsModeActive
                && player
                && player.Dying.IsDead
                && player.CurCam;
        }

        private static bool IsCandidate(Player player)
        {
            return player
                && !player.IsDeinitializing
                && !player.Dying.IsDead
                && player.Transform;
        }

        private static void SelectNext()
        {
            List<Player> players = new();
            foreach (Player player in PlayerManager.AlivePlayers)
                if (IsCandidate(player)) players.Add(player);
            if (players.Count == 0)
            {
                _target = null;
                return;
            }
            // IndexOf gives -1 when the old target is no longer a candidate, so the choice
            // restarts at the first player.
            int current = _target ? players.IndexOf(_target) : -1;
            _target = players[NextIndex(current, players.Count)];
        }

        /// <summary>
        /// Count is always above zero here because SelectNext returns early on an empty list.
        /// </summary>
        private static int NextIndex(int current, int count)
        {
            return (current + 1) % count;
        }
    }

    [HarmonyPatch(typeof(PlayerDeathCam), nameof(PlayerDeathCam.OrbitCamera))]
    internal static class RoundSpectatorOrbitPatch
    {
        /// <summary>
        /// A postfix, so the position set here overrides the one OrbitCamera just computed.
        /// </summary>
        private static void Postfix(PlayerDeathCam __instance) => RoundSpectatorCamera.Apply(__instance);
    }
}
