/*
 * While the Rounds mode is active, paging in the thinking UI goes to the upgrade journal's
 * scrolling instead, and the original method is skipped; otherwise it runs unchanged.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UpgradeCore;

namespace GameModeRounds;

[HarmonyPatch(typeof(ThinkingUI), "ScrollThinkingPage")]
static class UpgradeJournalPagingPatch
{
    static bool Prefix(ThinkingUI __instance, int input)
    {
        if (!Plugin.IsModeActive) return true;
        UpgradeJournal.Scroll(__instance, input);
        return false;
    }
}
