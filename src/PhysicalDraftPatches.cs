/*
 * Harmony patches for the physical draft: shooting at a card picks that upgrade, and the local
 * player cannot move or jump while the draft lock is on. The Shoot prefix records the ammo count
 * and the target card, and the postfix compares them after the shot. The FixedUpdate prefix clears
 * movement input before each physics step runs. The Jump prefix uses the same check to cancel
 * jumps.
 */
using HarmonyLib;
using UnityEngine;

namespace GameModeRounds;

[HarmonyPatch(typeof(Weapon), nameof(Weapon.Shoot))]
internal static class PhysicalDraftShootPatch
{
    private static void Prefix(Weapon __instance, out ShotState __state)
    {
        // Capture the gun's target: the card a fired bullet would end up on, or -1 when it
        // matches none; the pick only advances when the shot is actually fired.
        int cardIndex = Plugin.Instance ? Plugin.Instance.PhysicalDraft.CaptureShotTarget(__instance) : -1;
        __state = new ShotState(__instance.Ammo, cardIndex);
    }

    private static void Postfix(Weapon __instance, ShotState __state)
    {
        // A pick needs a captured card and less ammo after Shoot than before. For example, ammo 5
        // then 4 with CardIndex 2 calls SelectUpgrade(2). A call that leaves Ammo unchanged
        // selects nothing.
        if (__state is not null && __state.CardIndex >= 0 && __instance.Ammo < __state.Ammo)
        {
            LobbyNetwork.SelectUpgrade(__state.CardIndex);
        }
    }

    private sealed class ShotState
    {
        internal ShotState(int ammo, int cardIndex)
        {
            Ammo = ammo;
            CardIndex = cardIndex;
        }

        internal int Ammo { get; }
        internal int CardIndex { get; }
    }
}

[HarmonyPatch(typeof(PlayerMovement), "FixedUpdate")]
internal static class PhysicalDraftMovementPatch
{
    /// <summary>
    /// These references read and write PlayerMovement's private input fields by name.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerMovement, Vector2> MoveInput =
        AccessTools.FieldRefAccess<PlayerMovement, Vector2>("_moveInput");
    private static readonly AccessTools.FieldRef<PlayerMovement, bool> SprintInput =
        AccessTools.FieldRefAccess<PlayerMovement, bool>("_sprintInput");
    private static readonly AccessTools.FieldRef<PlayerMovement, bool> CrouchInput =
        AccessTools.FieldRefAccess<PlayerMovement, bool>("_crouchInput");

    /// <summary>
    /// Only the local player's own movement component is locked, and only while
    /// Plugin.LocksLocalDraftMovement is true.
    /// </summary>
    internal static bool ShouldLock(PlayerMovement movement)
    {
        return Plugin.LocksLocalDraftMovement
            && Player.LocalPlayer && Player.LocalPlayer.Movement == movement;
    }

    private static void Prefix(PlayerMovement __instance)
    {
        if (!ShouldLock(__instance))
        {
            return;
        }

        // Clearing input before the original FixedUpdate runs means that step sees no move, sprint
        // or crouch.
        MoveInput(__instance) = Vector2.zero;
        SprintInput(__instance) = false;
        CrouchInput(__instance) = false;
    }
}

[HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.Jump))]
internal static class PhysicalDraftJumpPatch
{
    /// <summary>
    /// Returning false skips the original Jump whenever movement is locked.
    /// </summary>
    private static bool Prefix(PlayerMovement __instance)
    {
        return !PhysicalDraftMovementPatch.ShouldLock(__instance);
    }
}
