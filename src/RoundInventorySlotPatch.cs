using HarmonyLib;
using UnityEngine;

namespace GameModeRounds;

/// <summary>
/// Locks inventory slot selection in the round phases that the lobby network
/// reports as locked.
/// </summary>
[HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.LocalTrySelectSlot))]
internal static class RoundInventorySlotPatch
{
    private static bool Prefix()
    {
        // Which phases lock selection is decided by ShouldLockSlotSelection; this patch only
        // applies it.
        return !Plugin.IsModeActive || !LobbyNetwork.ShouldLockSlotSelection(Plugin.Instance.Session.Phase);
    }
}
