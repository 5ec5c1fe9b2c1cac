/*
 * Attaches or reuses the aura visuals on each player when it starts on a client.
 */
using HarmonyLib;

namespace GameModeRounds;

[HarmonyPatch(typeof(Player), "OnStartClient")]
static class RoundAuraPlayerStartPatch
{
    static void Postfix(Player __instance) => RoundAuraVisuals.Attach(__instance);
}
