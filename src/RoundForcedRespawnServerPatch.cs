using FishNet.Object;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GameModeRounds;

/// <summary>
/// Blocks the stock manual respawn route while a round is counting down or
/// being played.
/// </summary>
[HarmonyPatch(typeof(Server), nameof(Server.RpcLogic___RespawnPlayer___2210451296))]
internal static class RoundManualRespawnServerPatch
{
    private static bool Prefix()
    {
        // The server RPC and the local click are both gated, so the respawn is refused at either
        // end.
        return Plugin.AllowsNativeRespawn;
    }
}

[HarmonyPatch(typeof(PlayerDying), nameof(PlayerDying.MouseClick))]
internal static class RoundManualRespawnInputPatch
{
    private static bool Prefix()
    {
        return Plugin.AllowsNativeRespawn;
    }
}

/// <summary>
/// Native revives of downed players are disabled while the mode is active.
/// </summary>
[HarmonyPatch(typeof(DeadPlayer), nameof(DeadPlayer.PrimaryInput))]
internal static class RoundReviveInputPatch
{
    /// <summary>
    /// Revive is blocked at the input, at the resurrect RPC and at the progress RPC.
    /// </summary>
    private static bool Prefix()
    {
        return !Plugin.IsModeActive;
    }
}

[HarmonyPatch(typeof(Server), nameof(Server.RpcLogic___ResurrectPlayer___2247010027))]
internal static class RoundReviveServerPatch
{
    private static bool Prefix()
    {
        return !Plugin.IsModeActive;
    }
}

[HarmonyPatch(typeof(Server), nameof(Server.RpcLogic___UpdateDeadPlayerResurrectPercent___3918731242))]
internal static class RoundReviveProgressServerPatch
{
    private static bool Prefix()
    {
        return !Plugin.IsModeActive;
    }
}

/// <summary>
/// Hides the bodies of players who die while a round is being played.
/// </summary>
[HarmonyPatch(typeof(DeadPlayer), nameof(DeadPlayer.Initialize))]
internal static class RoundDeadPlayerVisualPatch
{
    private static void Postfix(DeadPlayer __instance)
    {
        // Only bodies from deaths during Playing are hidden; bodies from other phases stay
        // visible.
        if (!Plugin.IsModeActive || Plugin.Instance!.Session.Phase != RoundPhase.Playing)
        {
            return;
        }

        // true includes inactive children, so renderers that are currently off are also disabled.
        foreach (Renderer renderer in __instance.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false;
        }
    }
}

/// <summary>
/// Hides the death screen's help text, boss panels and give-up mask in this mode.
/// </summary>
[HarmonyPatch(typeof(DeathUI), nameof(DeathUI.ToggleDeathUI))]
internal static class RoundDeathUiPatch
{
    private static readonly AccessTools.FieldRef<DeathUI, GameObject> FriendsHelpText =
        AccessTools.FieldRefAccess<DeathUI, GameObject>("_friendsHelpText");
    private static readonly AccessTools.FieldRef<DeathUI, GameObject> BossUi =
        AccessTools.FieldRefAccess<DeathUI, GameObject>("_bossUI");
    private static readonly AccessTools.FieldRef<DeathUI, GameObject> NoBossUi =
        AccessTools.FieldRefAccess<DeathUI, GameObject>("_noBossUI");
    private static readonly AccessTools.FieldRef<DeathUI, Image> GiveUpMask =
        AccessTools.FieldRefAccess<DeathUI, Image>("_giveUpMask");

    private static void Postfix(DeathUI __instance, bool to)
    {
        // Only the showing path is changed; hiding is left to the stock code.
        if (!to || !Plugin.IsModeActive)
        {
            return;
        }

        FriendsHelpText(__instance).SetActive(false);
        BossUi(__instance).SetActive(false);
        NoBossUi(__instance).SetActive(false);
        GiveUpMask(__instance).gameObject.SetActive(false);
    }
}
