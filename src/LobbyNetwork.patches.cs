/*
 * Harmony hooks that forward game lifecycle events to LobbyNetwork. Postfixes run after the
 * server's client start, each player's client start, a player's death and a player's resurrection;
 * the last one asks LobbyNetwork to try arming a round.
 */
using HarmonyLib;

namespace GameModeRounds
{
    [HarmonyPatch(typeof(Server), nameof(Server.OnStartClient))]
    internal static class LobbyServerStartPatch
    {
        private static void Postfix() => LobbyNetwork.Register();
    }

    [HarmonyPatch(typeof(Player), "OnStartClient")]
    internal static class LobbyPlayerStartPatch
    {
        private static void Postfix(Player __instance) => LobbyNetwork.OnPlayerStarted(__instance);
    }

    [HarmonyPatch(typeof(PlayerManager), nameof(PlayerManager.OnPlayerDied))]
    internal static class LobbyPlayerDiedPatch
    {
        private static void Postfix() => LobbyNetwork.OnPlayerDied();
    }

    [HarmonyPatch(typeof(PlayerManager), nameof(PlayerManager.OnPlayerResurrected))]
    internal static class LobbyPlayerResurrectedPatch
    {
        private static void Postfix() => LobbyNetwork.TryArmRound();
    }

    [HarmonyPatch(typeof(Server), nameof(Server.OnStopClient))]
    internal static class LobbyServerStopPatch
    {
        /// <summary>
        /// As a Prefix, this resets lobby state before the server's client-stop logic runs, rather
        /// than after it.
        /// </summary>
        private static void Prefix() => LobbyNetwork.Reset();
    }
}
