/*
 * Keeps players from acting natively during the Rounds mode. BlockInputs is forced true while a
 * round-owned modal UI is open or an upgrade stuns the player. Pickup and drop input is skipped,
 * and the server's item-holder RPC is refused whenever it names a player. The hover target is also
 * cleared every physics tick, so no interaction prompt appears.
 */
using HarmonyLib;

namespace GameModeRounds;

/// <summary>
/// Round-owned menus and upgrade stuns block native player input.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.BlockInputs), MethodType.Getter)]
internal static class LobbyInputPatch
{
    /// <summary>
    /// This only ever forces true; it never clears a true result from the stock getter.
    /// </summary>
    private static void Postfix(Player __instance, ref bool __result)
    {
        if (Plugin.IsModalUiOpen ||
            PlayerUpgradeEffects.IsStunned(__instance))
        {
            __result = true;
        }
    }
}

[HarmonyPatch(typeof(PlayerHolding), nameof(PlayerHolding.PickUpInput))]
internal static class RoundPickupInputPatch
{
    private static bool Prefix()
    {
        return !Plugin.IsModeActive;
    }
}

[HarmonyPatch(typeof(PlayerHolding), nameof(PlayerHolding.DropInput))]
internal static class RoundDropInputPatch
{
    private static bool Prefix()
    {
        return !Plugin.IsModeActive;
    }
}

/// <summary>
/// The server refuses to hand items to players while the mode is active.
/// </summary>
[HarmonyPatch(typeof(Server), nameof(Server.RpcLogic___SetItemHolder___3876263354))]
internal static class RoundPickupServerPatch
{
    private static bool Prefix(Player __1)
    {
        // The stock call still goes through when the player argument is null or a destroyed Unity
        // object.
        return !Plugin.IsModeActive || !__1;
    }
}

/// <summary>
/// Suppresses the pickup and interaction prompt while the mode is active.
/// </summary>
[HarmonyPatch(typeof(PlayerHolding), nameof(PlayerHolding.FixedUpdate))]
internal static class RoundInteractionPromptPatch
{
    private static readonly AccessTools.FieldRef<PlayerHolding, Interactable> Interactable =
        AccessTools.FieldRefAccess<PlayerHolding, Interactable>("_interactable");
    private static readonly AccessTools.FieldRef<PlayerHolding, Item> GrabbableItem =
        AccessTools.FieldRefAccess<PlayerHolding, Item>("_grabbableItem");

    private static void Postfix(PlayerHolding __instance)
    {
        if (!Plugin.IsModeActive)
        {
            return;
        }

        // Hovered objects are unhovered before their references are cleared, so no highlight is
        // left behind.
        Item? item = GrabbableItem(__instance);
        item?.UnHover();
        Interactable(__instance)?.UnHover();
        GrabbableItem(__instance) = null;
        Interactable(__instance) = null;
        PlayerUI.ForceHideLookAtText();
    }
}
