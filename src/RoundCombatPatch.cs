/*
 * Replaces PlayerVitals damage, healing and vitals reset while the Rounds mode is active, using
 * versions clamped to PlayerUpgradeEffects.MaxHealth. It also rescales HealthPercent to that
 * maximum and switches off hunger loss and regeneration. Private PlayerVitals fields are reached
 * through AccessTools field refs that are cached in static fields. Each prefix returns true when
 * the mode is inactive, so the stock method runs; otherwise it returns false and the stock method
 * is skipped. Two prefixes sit on TakeDamage, and both refuse damage during the countdown and
 * draft phases.
 */
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace GameModeRounds;

/// <summary>
/// Rebases every native max-health comparison and vitals initialization to the
/// temporary round value. The server still decides damage deaths and regeneration
/// does not run in this mode.
/// </summary>
[HarmonyPatch(typeof(PlayerVitals), nameof(PlayerVitals.TakeDamage))]
internal static class RoundMaximumHealthDamagePatch
{
    /// <summary>
    /// The field refs are looked up by private field name once and cached for every later call.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerVitals, Player> Player = AccessTools.FieldRefAccess<PlayerVitals, Player>("_player");
    private static readonly AccessTools.FieldRef<PlayerVitals, float> InvulnerableUntil = AccessTools.FieldRefAccess<PlayerVitals, float>("_invulnerableUntil");
    private static readonly AccessTools.FieldRef<PlayerVitals, float> InvulnerabilityAfterDamage = AccessTools.FieldRefAccess<PlayerVitals, float>("_invulnerabilityAfterDamage");
    private static readonly AccessTools.FieldRef<PlayerVitals, uint> LastDamageTick = AccessTools.FieldRefAccess<PlayerVitals, uint>("_lastTickTakenDamage");

    /// <summary>
    /// Reimplements the stock damage gates, but uses an upgraded maximum for
    /// the health clamp.
    /// </summary>
    private static bool Prefix(PlayerVitals __instance, int amount, Vector3 force, bool ignoreInvulnerability)
    {
        if (!Plugin.IsModeActive)
        {
            return true;
        }

        // Damage is dropped outright in these phases, before any invulnerability timer is touched.
        if (Plugin.Instance.Session.Phase is RoundPhase.Countdown or RoundPhase.UpgradeDraft)
        {
            return false;
        }

        Player player = Player(__instance);
        // Because && binds tighter than ||, AFK blocks damage only when it did not come from
        // pausing, and the invulnerability window blocks it only when the hit does not ignore
        // invulnerability.
        if (!__instance.IsServerInitialized ||
            PlayerManager.InGodMode ||
            EndGameEffects.IsShowingEndGame ||
            player.IsAfk && !player.AfkFromPause ||
            Time.time < InvulnerableUntil(__instance) && !ignoreInvulnerability)
        {
            return false;
        }

        // Each accepted hit restarts the window. For example, with a window of 0.5 and Time.time
        // at 10, later hits are refused until 10.5 unless they ignore invulnerability.
        InvulnerableUntil(__instance) = Time.time + InvulnerabilityAfterDamage(__instance);
        // The server's damage multiplier is applied first, and the result is then clamped against
        // the upgraded maximum rather than the stock one.
        int scaledAmount = PlayerUpgradeEffects.ScaledDamage(amount, ServerSettings.DamageMultiplier);
        int newHealth = PlayerUpgradeEffects.HealthAfterDamage(
            __instance.Health,
            scaledAmount,
            PlayerUpgradeEffects.MaxHealth(player));
        LastDamageTick(__instance) = __instance.TimeManager.Tick;
        __instance._syncedHealth.Value = newHealth;

        // Checking DeadPlayer keeps ServerDie from running a second time for a player who is
        // already dead.
        if (newHealth <= 0 && !player.Dying.DeadPlayer)
        {
            player.Dying.ServerDie(force);
        }

        return false;
    }
}

[HarmonyPatch(typeof(PlayerVitals), nameof(PlayerVitals.Heal))]
internal static class RoundMaximumHealthHealPatch
{
    private static readonly AccessTools.FieldRef<PlayerVitals, Player> Player = AccessTools.FieldRefAccess<PlayerVitals, Player>("_player");
    private static readonly AccessTools.FieldRef<PlayerVitals, uint> LastHealTick = AccessTools.FieldRefAccess<PlayerVitals, uint>("_lastTickGainedHealth");

    /// <summary>
    /// Health is changed only on the server. Clients still return false, so stock Heal never runs
    /// anywhere while the mode is active.
    /// </summary>
    private static bool Prefix(PlayerVitals __instance, int amount)
    {
        if (!Plugin.IsModeActive)
        {
            return true;
        }

        if (__instance.IsServerInitialized)
        {
            __instance._syncedHealth.Value = PlayerUpgradeEffects.HealthAfterHeal(
                __instance.Health,
                amount,
                PlayerUpgradeEffects.MaxHealth(Player(__instance)));
            LastHealTick(__instance) = __instance.TimeManager.Tick;
        }

        return false;
    }
}

/// <summary>
/// Resets vitals to the round's upgraded maximum health.
/// </summary>
[HarmonyPatch(typeof(PlayerVitals), nameof(PlayerVitals.ServerResetVitals))]
internal static class RoundMaximumHealthResetPatch
{
    private static readonly AccessTools.FieldRef<PlayerVitals, Player> Player = AccessTools.FieldRefAccess<PlayerVitals, Player>("_player");

    /// <summary>
    /// Health is restored to the upgraded maximum; fullness goes to 100 and poison and fire to 0.
    /// </summary>
    private static bool Prefix(PlayerVitals __instance)
    {
        if (!Plugin.IsModeActive)
        {
            return true;
        }

        __instance._syncedHealth.Value = PlayerUpgradeEffects.MaxHealth(Player(__instance), true);
        __instance._syncedFullness.Value = 100;
        __instance._syncedPoison.Value = 0;
        __instance._syncedFire.Value = 0;

        return false;
    }
}

/// <summary>
/// Keeps PlayerHealthBar's remaining/max presentation on the same basis as the
/// rebased server health.
/// </summary>
[HarmonyPatch(typeof(PlayerVitals), nameof(PlayerVitals.HealthPercent), MethodType.Getter)]
internal static class RoundMaximumHealthPercentPatch
{
    private static readonly AccessTools.FieldRef<PlayerVitals, Player> Player = AccessTools.FieldRefAccess<PlayerVitals, Player>("_player");

    /// <summary>
    /// For example, 150 health against an upgraded maximum of 200 gives 0.75.
    /// </summary>
    private static void Postfix(PlayerVitals __instance, ref float __result)
    {
        if (Plugin.IsModeActive)
        {
            __result = (float)__instance.Health / PlayerUpgradeEffects.MaxHealth(Player(__instance));
        }
    }
}

/// <summary>
/// Players take no damage while the countdown or the upgrade draft runs.
/// </summary>
[HarmonyPatch(typeof(PlayerVitals), nameof(PlayerVitals.TakeDamage))]
internal static class DraftDamagePatch
{
    /// <summary>
    /// Blocks stock TakeDamage in the countdown and draft phases regardless of the other prefix's
    /// gates.
    /// </summary>
    private static bool Prefix()
    {
        return !Plugin.IsModeActive ||
            Plugin.Instance!.Session.Phase is not (RoundPhase.Countdown or RoundPhase.UpgradeDraft);
    }
}

[HarmonyPatch(typeof(PlayerVitals), nameof(PlayerVitals.LowerFullness))]
internal static class RoundFullnessPatch
{
    /// <summary>
    /// Fullness never drops during the mode.
    /// </summary>
    private static bool Prefix()
    {
        return !Plugin.IsModeActive;
    }
}

[HarmonyPatch(typeof(PlayerVitals), nameof(PlayerVitals.Regenerate))]
internal static class RoundHealthRegenerationPatch
{
    private static bool Prefix()
    {
        return !Plugin.IsModeActive;
    }
}
