using HarmonyLib;

namespace GameModeRounds;

/// <summary>
/// Scales walk and sprint speed by the player's movement upgrades while the
/// stock speed update runs.
/// </summary>
[HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.UpdateMoveSpeed))]
internal static class RoundMovementUpgradePatch
{
    private readonly record struct Speeds(float Walk, float Sprint);

    /// <summary>
    /// The stock update reads the scaled speeds, and __state carries the unscaled ones to the
    /// postfix. A walk of 4 with a 1.25 multiplier reads as 5.
    /// </summary>
    private static void Prefix(Player ____player, ref float ____walkSpeed, ref float ____sprintSpeed, out Speeds __state)
    {
        // Sampled before the mode check, so outside the mode the postfix writes back the values it
        // found.
        __state = new Speeds(____walkSpeed, ____sprintSpeed);

        if (!Plugin.IsModeActive)
        {
            return;
        }

        float multiplier = PlayerUpgradeEffects.MovementMultiplier(____player);
        ____walkSpeed *= multiplier;
        ____sprintSpeed *= multiplier;
    }

    private static void Postfix(ref float ____walkSpeed, ref float ____sprintSpeed, Speeds __state)
    {
        // Restore the sampled speeds so the multiplier does not compound.
        ____walkSpeed = __state.Walk;
        ____sprintSpeed = __state.Sprint;
    }
}
