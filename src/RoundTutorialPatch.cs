using HarmonyLib;

namespace GameModeRounds;

/// <summary>
/// Native tutorials and the island warning stay hidden while the mode is active.
/// </summary>
[HarmonyPatch(typeof(TutorialManager), nameof(TutorialManager.AddTutorial))]
internal static class RoundTutorialManagerPatch
{
    /// <summary>
    /// Both tutorial entry points are blocked.
    /// </summary>
    private static bool Prefix()
    {
        return !Plugin.IsModeActive;
    }
}

[HarmonyPatch(typeof(PlayerTutorial), nameof(PlayerTutorial.AddTutorial))]
internal static class RoundPlayerTutorialPatch
{
    private static bool Prefix()
    {
        return !Plugin.IsModeActive;
    }
}

[HarmonyPatch(typeof(PlayerUI), nameof(PlayerUI.ToggleIslandWarning))]
internal static class RoundIslandWarningPatch
{
    private static void Prefix(ref bool to)
    {
        // The argument is forced to false rather than skipping the call, so a warning already
        // shown is also turned off.
        if (Plugin.IsModeActive)
        {
            to = false;
        }
    }
}
