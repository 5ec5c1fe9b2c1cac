using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UpgradeCore;

namespace GameModeRounds
{
    /// <summary>
    /// Reads the projectile effects of the weapon holder's match upgrades. A parameter is one
    /// stack's value: multipliers compound per stack and bonuses add per stack.
    /// </summary>
    internal static class WeaponUpgradeEffects
    {
        internal readonly record struct BounceEffect(int Count, float SpeedMultiplier, float DamageBonusPerBounce, int DamageCap);
        internal readonly record struct BurstEffect(int Count, float Interval);
        private readonly record struct Stacked(IReadOnlyDictionary<string, float> Parameters, int Stacks);

        internal static bool TryResolve(Weapon weapon, string upgradeId, out ResolvedUpgrade upgrade)
        {
            upgrade = null;
            return weapon && weapon.Holder &&
                UpgradeApi.State.TryResolve(Plugin.UpgradeContextId, weapon.Holder, weapon, upgradeId, out upgrade);
        }

        internal static bool TargetsAfterBounce(Weapon weapon) => Maximum(Resolve(weapon), "targetAfterBounce") > 0f;
        internal static float ProjectileSpeedMultiplier(Weapon weapon) => Product(Resolve(weapon), "projectileSpeedMultiplier");
        internal static float ProjectileForceMultiplier(Weapon weapon) => Product(Resolve(weapon), "projectileForceMultiplier");
        internal static float ProjectileDamageGrowthPerSecond(Weapon weapon) => Sum(Resolve(weapon), "damageGrowthPerSecond");
        internal static BounceEffect ProjectileBounces(Weapon weapon) => Bounces(Resolve(weapon));
        internal static BurstEffect ProjectileBurst(Weapon weapon) => Burst(Resolve(weapon));

        /// <summary>
        /// Scavenger: dealing damage fills the magazine at once and ends a running reload.
        /// </summary>
        internal static void Refill(Weapon weapon)
        {
            if (!weapon || weapon.Melee || Maximum(Resolve(weapon), "reloadOnDamage") <= 0f) return;
            weapon.Ammo = weapon.Info.MaxAmmo;
            weapon.IsReloading = false;
        }

        /// <summary>
        /// Two Riccochet stacks and one Trickster give 2×2 + 2 = 6 bounces at 0.5² = 0.25 speed,
        /// +0.8 damage per bounce up to 2 bounces; three Burst stacks give 6 shots 0.08 s apart;
        /// two Slow-Mo stacks and one Fast Forward give 0.75² × 2 = 1.125 speed. No upgrades
        /// leave every multiplier at 1 and every bonus at 0.
        /// </summary>
        internal static void Validate()
        {
            Stacked[] upgrades =
            [
                new(new Dictionary<string, float> { ["bounceCountBonus"] = 2f, ["bounceSpeedMultiplier"] = 0.5f }, 2),
                new(new Dictionary<string, float> { ["bounceCountBonus"] = 2f, ["bounceDamageBonus"] = 0.8f, ["bounceDamageCapBonus"] = 2f }, 1),
                new(new Dictionary<string, float> { ["burstCountBonus"] = 2f, ["burstInterval"] = 0.08f }, 3),
                new(new Dictionary<string, float> { ["projectileSpeedMultiplier"] = 0.75f }, 2),
                new(new Dictionary<string, float> { ["projectileSpeedMultiplier"] = 2f }, 1),
            ];
            if (Bounces(upgrades) != new BounceEffect(6, 0.25f, 0.8f, 2) || Burst(upgrades) != new BurstEffect(6, 0.08f) ||
                Product(upgrades, "projectileSpeedMultiplier") != 1.125f || Bounces([]) != new BounceEffect(0, 1f, 0f, 0) ||
                Product([], "projectileForceMultiplier") != 1f || Sum([], "damageGrowthPerSecond") != 0f || Maximum(upgrades, "targetAfterBounce") != 0f)
                throw new InvalidOperationException("GameMode: Rounds weapon upgrade effect validation failed.");
        }

        private static BounceEffect Bounces(IReadOnlyList<Stacked> upgrades) => new(
            Mathf.RoundToInt(Sum(upgrades, "bounceCountBonus")), Product(upgrades, "bounceSpeedMultiplier"),
            Sum(upgrades, "bounceDamageBonus"), Mathf.RoundToInt(Sum(upgrades, "bounceDamageCapBonus")));

        /// <summary>
        /// Extra shots add per stack; the interval is a timing, so the longest one registered wins.
        /// </summary>
        private static BurstEffect Burst(IReadOnlyList<Stacked> upgrades) =>
            new(Mathf.RoundToInt(Sum(upgrades, "burstCountBonus")), Maximum(upgrades, "burstInterval"));

        private static float Product(IReadOnlyList<Stacked> upgrades, string parameter)
        {
            var result = 1f;
            foreach (var upgrade in upgrades)
                if (upgrade.Parameters.TryGetValue(parameter, out var value)) result *= Mathf.Pow(value, upgrade.Stacks);
            return result;
        }

        private static float Sum(IReadOnlyList<Stacked> upgrades, string parameter)
        {
            var total = 0f;
            foreach (var upgrade in upgrades)
                if (upgrade.Parameters.TryGetValue(parameter, out var value)) total += value * upgrade.Stacks;
            return total;
        }

        private static float Maximum(IReadOnlyList<Stacked> upgrades, string parameter)
        {
            var result = 0f;
            foreach (var upgrade in upgrades)
                if (upgrade.Parameters.TryGetValue(parameter, out var value)) result = Mathf.Max(result, value);
            return result;
        }

        /// <summary>
        /// Every catalog upgrade that resolves for the holder and this weapon in the match context.
        /// </summary>
        private static Stacked[] Resolve(Weapon weapon) =>
            [.. UpgradeApi.Catalog.All
                .Select(definition => TryResolve(weapon, definition.Id, out var upgrade) ? upgrade : null)
                .Where(upgrade => upgrade != null)
                .Select(upgrade => new Stacked(upgrade.Parameters, upgrade.Stacks))];
    }
}
