using FishNet.Object;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace GameModeRounds;

/// <summary>
/// Applies upgrade damage modifiers to a server hit and settles the hit's
/// upgrade effects after the stock hit has run.
/// </summary>
[HarmonyPatch(typeof(Server), nameof(Server.RpcLogic___HitPlayer___2449261505))]
internal static class RoundHitTriggeredServerPatch
{
    /// <summary>
    /// Holds per-hit data from prefix to postfix through Harmony's __state.
    /// </summary>
    private sealed class HitState
    {
        internal int HealthBefore;
        internal int DeferredDamage;
        internal float PoisonDuration;
        internal float ParasiteDuration;
        internal int DecayDamage;
        internal float DecayDuration;
    }

    /// <summary>
    /// __0 is the player whose health is read and __1 the damage. The damage is replaced by its
    /// immediate part, and the rest is handed out as deferred, poison, parasite and decay values.
    /// </summary>
    private static void Prefix(Player __0, ref int __1, Player __5, out HitState __state)
    {
        // Health is read before the stock hit lands. A missing player counts as 0.
        __state = new HitState { HealthBefore = __0 ? __0.Vitals.Health : 0 };
        __1 = PlayerUpgradeEffects.ImmediateDamage(__0, __5, __1,
            out __state.DeferredDamage, out __state.PoisonDuration, out __state.ParasiteDuration,
            out __state.DecayDamage, out __state.DecayDuration);
    }

    /// <summary>
    /// This runs after the stock hit, so OnServerHit sees both the earlier health and the result.
    /// Harmony runs postfixes even when a prefix skips the original.
    /// </summary>
    private static void Postfix(Player __0, Player __5, HitState __state)
    {
        PlayerUpgradeEffects.OnServerHit(__0, __5, __state.HealthBefore,
            __state.DeferredDamage, __state.PoisonDuration, __state.ParasiteDuration,
            __state.DecayDamage, __state.DecayDuration);
    }
}

/// <summary>
/// Players cannot be hit while the countdown or the upgrade draft runs.
/// </summary>
[HarmonyPatch(typeof(Server), nameof(Server.RpcLogic___HitPlayer___2449261505))]
internal static class DraftPlayerHitPatch
{
    private static bool Prefix()
    {
        // Skipping the RPC logic means no hit at all lands in these phases.
        return !Plugin.IsModeActive ||
            Plugin.Instance!.Session.Phase is not (RoundPhase.Countdown or RoundPhase.UpgradeDraft);
    }
}

/// <summary>
/// Reports observed non-status hits to the upgrade effects.
/// </summary>
[HarmonyPatch(typeof(PlayerVitals), nameof(PlayerVitals.RpcLogic___ObserverHit___2388800966))]
internal static class RoundHitTriggeredClientPatch
{
    private static readonly AccessTools.FieldRef<PlayerVitals, Player> Player = AccessTools.FieldRefAccess<PlayerVitals, Player>("_player");

    private static void Postfix(PlayerVitals __instance, Player __0, DamageType __4)
    {
        // Status damage types are left out, so they are not reported as ordinary hits.
        if (!PlayerUpgradeEffects.IsStatusDamageType(__4))
        {
            PlayerUpgradeEffects.OnObservedHit(Player(__instance), __0);
        }
    }
}

/// <summary>
/// Lets the upgrade effects show status damage numbers in place of the stock ones.
/// </summary>
[HarmonyPatch(typeof(PlayerVitals), nameof(PlayerVitals.RpcLogic___ObserverHit___2388800966))]
internal static class RoundStatusDamageNumberPatch
{
    private static readonly AccessTools.FieldRef<PlayerVitals, Player> Player = AccessTools.FieldRefAccess<PlayerVitals, Player>("_player");

    private static bool Prefix(PlayerVitals __instance, Vector3 __1, int __3, DamageType __4)
    {
        // When the upgrade effects show their own number, the whole stock observer-hit logic is
        // skipped, not only its number.
        return !PlayerUpgradeEffects.TryShowStatusDamageNumber(Player(__instance), __1, __3, __4);
    }
}

/// <summary>
/// Runs after native floater assignment so a pending status damage number is colored.
/// </summary>
[HarmonyPatch(typeof(OnHitUI), nameof(OnHitUI.AddDamageNumber))]
internal static class RoundStatusDamageNumberColorPatch
{
    private static void Postfix(System.Collections.Generic.List<TextMeshProUGUI> ____damageTexts, int ____curDamageText)
    {
        // ____curDamageText is the index native code has just assigned, which is why this must be
        // a postfix.
        PlayerUpgradeEffects.ColorPendingDamageNumber(____damageTexts, ____curDamageText);
    }
}
