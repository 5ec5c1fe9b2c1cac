/*
 * Turns the native journal into a list of the round's upgrades. ToggleThinking calls Prepare when
 * the mode is active while thinking. After that, slot filling and progress texts go to
 * UpgradeJournal, and stock code is skipped whenever its Try methods return true.
 */
using HarmonyLib;

namespace GameModeRounds;

/// <summary>
/// Reuses the native journal to list the round's upgrades.
/// </summary>
[HarmonyPatch(typeof(ThinkingUI), nameof(ThinkingUI.ToggleThinking))]
internal static class UpgradeJournalTogglePatch
{
    private static void Prefix(ThinkingUI __instance)
    {
        if (Plugin.IsModeActive && PlayerThinking.IsThinking)
        {
            UpgradeJournal.Prepare(__instance);
        }
    }
}

[HarmonyPatch(typeof(JournalSlot), nameof(JournalSlot.SetCreature))]
internal static class UpgradeJournalSlotPatch
{
    /// <summary>
    /// There is no mode check here; whether a slot is taken over depends entirely on TryPopulate.
    /// </summary>
    private static bool Prefix(JournalSlot __instance)
    {
        return !UpgradeJournal.TryPopulate(__instance);
    }
}

[HarmonyPatch(typeof(ThinkingUI), nameof(ThinkingUI.SetProgressTexts))]
internal static class UpgradeJournalProgressPatch
{
    private static bool Prefix(ThinkingUI __instance)
    {
        return !UpgradeJournal.TrySetProgress(__instance);
    }
}
