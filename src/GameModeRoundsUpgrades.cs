/*
 * Registers the mode's weapon upgrades with UpgradeApi and later reads two aura radii back for a
 * player's weapon. Register builds an UpgradeDefinition for each id and loads its PNG icon from
 * embedded resources through ReadIconPng. It then records the upgrade's rarity and configures it
 * under the "LanvoRo.GameModeRounds/match" context. Most upgrades go through
 * RegisterWeaponUpgrade, which wraps both description strings and admits only non-melee weapons;
 * Spray, Quick Charge and Full Auto are written out by hand. ResolveAuras queries UpgradeApi.State
 * in that same context for the upgrades listed in AuraDefinitions and returns their ranges that
 * are positive and finite.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UpgradeCore;

namespace GameModeRounds
{
    internal static class GameModeRoundsUpgrades
    {
        /// <summary>
        /// The single acquisition tag attached to every upgrade registered here, both in the
        /// hand-written registrations and in RegisterWeaponUpgrade.
        /// </summary>
        internal const string AcquisitionTag = "game-mode-rounds";
        /// <summary>
        /// Each id is a shared prefix plus a slug. ReadIconPng keeps only the part after the last
        /// '/', so each slug needs a matching embedded PNG, and renaming an id changes which icon
        /// it loads.
        /// </summary>
        internal const string SprayId = "LanvoRo.GameModeRounds/spray";
        internal const string QuickChargeId = "LanvoRo.GameModeRounds/quick-charge";
        internal const string HomingBulletsId = "LanvoRo.GameModeRounds/homing-bullets";
        internal const string SlowMoId = "LanvoRo.GameModeRounds/slow-mo";
        internal const string BigBulletId = "LanvoRo.GameModeRounds/big-bullet";
        internal const string QuickReloadId = "LanvoRo.GameModeRounds/quick-reload";
        internal const string FastForwardId = "LanvoRo.GameModeRounds/fast-forward";
        internal const string QuickShotId = "LanvoRo.GameModeRounds/quick-shot";
        internal const string FastballId = "LanvoRo.GameModeRounds/fastball";
        internal const string CombineId = "LanvoRo.GameModeRounds/combine";
        internal const string CarefulPlanningId = "LanvoRo.GameModeRounds/careful-planning";
        internal const string WindUpId = "LanvoRo.GameModeRounds/wind-up";
        internal const string BarrageId = "LanvoRo.GameModeRounds/barrage";
        internal const string BuckshotId = "LanvoRo.GameModeRounds/buckshot";
        internal const string HugeId = "LanvoRo.GameModeRounds/huge";
        internal const string GlassCannonId = "LanvoRo.GameModeRounds/glass-cannon";
        internal const string SteadyShotId = "LanvoRo.GameModeRounds/steady-shot";
        internal const string TankId = "LanvoRo.GameModeRounds/tank";
        internal const string ScavengerId = "LanvoRo.GameModeRounds/scavenger";
        internal const string LeechId = "LanvoRo.GameModeRounds/leech";
        internal const string ThrusterId = "LanvoRo.GameModeRounds/thruster";
        internal const string GrowId = "LanvoRo.GameModeRounds/grow";
        internal const string ColdBulletsId = "LanvoRo.GameModeRounds/cold-bullets";
        internal const string ChillingPresenceId = "LanvoRo.GameModeRounds/chilling-presence";
        internal const string ChaseId = "LanvoRo.GameModeRounds/chase";
        internal const string BrawlerId = "LanvoRo.GameModeRounds/brawler";
        internal const string BouncyId = "LanvoRo.GameModeRounds/bouncy";
        internal const string RiccochetId = "LanvoRo.GameModeRounds/riccochet";
        internal const string MayhemId = "LanvoRo.GameModeRounds/mayhem";
        internal const string TricksterId = "LanvoRo.GameModeRounds/trickster";
        internal const string BurstId = "LanvoRo.GameModeRounds/burst";
        internal const string TargetBounceId = "LanvoRo.GameModeRounds/target-bounce";
        internal const string DazzleId = "LanvoRo.GameModeRounds/dazzle";
        internal const string PoisonId = "LanvoRo.GameModeRounds/poison";
        internal const string ParasiteId = "LanvoRo.GameModeRounds/parasite";
        internal const string DecayId = "LanvoRo.GameModeRounds/decay";
        internal const string TasteOfBloodId = "LanvoRo.GameModeRounds/taste-of-blood";
        internal const string PristinePerseverenceId = "LanvoRo.GameModeRounds/pristine-perseverence";
        internal const string LifestealerId = "LanvoRo.GameModeRounds/lifestealer";
        internal const string FullAutoId = "LanvoRo.GameModeRounds/full-auto";

        /// <summary>
        /// Maps each aura-producing upgrade to the parameter that holds its radius. ResolveAuras
        /// walks this array in order, so its result has at most two entries, in this order. The
        /// names must equal those in the registrations below: "auraRange" on Chilling Presence and
        /// "proximityDrainRange" on Lifestealer.
        /// </summary>
        private static readonly (string UpgradeId, string ParameterName)[] AuraDefinitions =
        {
            (ChillingPresenceId, "auraRange"),
            (LifestealerId, "proximityDrainRange")
        };

        /// <summary>
        /// Registers each upgrade in sequence: it is defined, given a rarity and configured in the
        /// match context before the next begins. ReadIconPng runs while the definition's arguments
        /// are built, so a missing icon throws before that upgrade is registered. The earlier
        /// upgrades stay registered and the later ones are never reached.
        /// </summary>
        internal static void Register()
        {
            // Spray is written out because its detailed description is the method group
            // DetailedSprayDescription, which already wraps its own text in UpgradeDescription.
            // The eligibility predicate admits only Weapon items that are not melee.
            UpgradeApi.Register(new UpgradeDefinition(
            SprayId,
            "Spray",
            UpgradeScope.Weapon,
            ReadIconPng(SprayId),
            new Color32(230, 205, 28, 255),
            GameModeRoundsText.UpgradeDescription("A huge amount of Attack Speed\n+12 Ammo\nA lot lower Damage\n+0.25s Reload Time"),
            DetailedSprayDescription,
            target => target.Item is Weapon weapon && !weapon.Melee,
            new[] { AcquisitionTag },
            parameters: new[]
    {
        new UpgradeParameterDefinition("attackSpeedMultiplier", 3f, 1f, 20f),
        new UpgradeParameterDefinition("ammoBonus", 12, 0, 100),
        new UpgradeParameterDefinition("damageMultiplier", 0.25f, .01f, 1f),
        new UpgradeParameterDefinition("reloadTimeBonus", 0.25f, 0f, 10f)
    }));
            // Rarity is recorded in a separate call keyed by id, so the id here must equal the one
            // in the definition above.
            GameModeRoundsUpgradeApi.RegisterRarity(SprayId, GameModeRoundsRarity.Uncommon);

            // Uses the same context literal as every other Configure call and as ResolveAuras; a
            // different spelling would place the upgrade in another context. Spray gets
            // int.MaxValue, the same value every helper-registered upgrade gets.
            UpgradeApi.Contexts.Configure("LanvoRo.GameModeRounds/match", SprayId, new UpgradeRules(int.MaxValue));

            // Quick Charge's short text comes from GameModeRoundsText.Text with an English and a
            // Spanish string instead of UpgradeDescription. Its detailed text passes
            // QuickChargeDescription through UpgradeDescription, so the 0.65 multiplier yields
            // "-35% Reload Time".
            UpgradeApi.Register(new UpgradeDefinition(
            QuickChargeId,
            "Quick Charge",
            UpgradeScope.Weapon,
            ReadIconPng(QuickChargeId),
            new Color32(70, 190, 225, 255),
            GameModeRoundsText.Text("Increases reload speed", "Aumenta la velocidad de recarga"),
            p => GameModeRoundsText.UpgradeDescription(QuickChargeDescription(p)),
            target => target.Item is Weapon weapon && !weapon.Melee,
            new[] { AcquisitionTag },
            parameters: new[] { new UpgradeParameterDefinition("reloadTimeMultiplier", 0.65f, .01f, 1f) }));

            GameModeRoundsUpgradeApi.RegisterRarity(QuickChargeId, GameModeRoundsRarity.Common);

            UpgradeApi.Contexts.Configure("LanvoRo.GameModeRounds/match", QuickChargeId, new UpgradeRules(int.MaxValue));

            // Full Auto shows the same bilingual sentence as both its short and its detailed text
            // and ignores the parameter dictionary. Its only parameter, fullAuto, is given the
            // numbers 1, 0 and 1.
            UpgradeApi.Register(new UpgradeDefinition(
            FullAutoId,
            "Full Auto",
            UpgradeScope.Weapon,
            ReadIconPng(FullAutoId),
            new Color32(235, 105, 55, 255),
            GameModeRoundsText.Text(
                "Hold fire to shoot continuously",
                "Mantén presionado el disparo para disparar continuamente"),
            _ => GameModeRoundsText.Text(
                "Hold fire to shoot continuously",
                "Mantén presionado el disparo para disparar continuamente"),
            target => target.Item is Weapon weapon && !weapon.Melee,
            new[] { AcquisitionTag },
            parameters: new[]
            {
                new UpgradeParameterDefinition("fullAuto", 1f, 0f, 1f)
            }));

            GameModeRoundsUpgradeApi.RegisterRarity(FullAutoId, GameModeRoundsRarity.Common);

            // Unlike every other upgrade in this file, Full Auto is configured with
            // UpgradeRules(1) rather than int.MaxValue.
            UpgradeApi.Contexts.Configure(
                "LanvoRo.GameModeRounds/match",
                FullAutoId,
                new UpgradeRules(1));

            // The description shows only the damage cut: (1 - 0.5) * 100 = 50, printed as "-50%
            // Damage". homingTurnSpeed and homingRange are registered but not printed.
            RegisterWeaponUpgrade(
                HomingBulletsId,
                "Homing Bullets",
                new Color32(180, 90, 220, 255),
                "Bullets smoothly seek enemies\nA lot lower Damage",
                p => string.Format(CultureInfo.InvariantCulture, "Bullets smoothly seek enemies\n-{0:0}% Damage", (1f - p["damageMultiplier"]) * 100f),
                GameModeRoundsRarity.Rare,
                new UpgradeParameterDefinition("damageMultiplier", 0.5f, .01f, 1f),
                new UpgradeParameterDefinition("homingTurnSpeed", 60f, 1f, 360f),
                new UpgradeParameterDefinition("homingRange", 60f, 1f, 250f));

            // Both figures are computed inline: a projectile speed of 0.75 gives "-25%" and a
            // damage multiplier of 1.25 gives "+25%".
            RegisterWeaponUpgrade(
                SlowMoId,
                "Slow-Mo",
                new Color32(75, 155, 230, 255),
                "Slower Bullets\nMore Damage",
                p => string.Format(CultureInfo.InvariantCulture, "-{0:0}% Projectile Speed\n+{1:0}% Damage", (1f - p["projectileSpeedMultiplier"]) * 100f, (p["damageMultiplier"] - 1f) * 100f),
                GameModeRoundsRarity.Uncommon,
                new UpgradeParameterDefinition("projectileSpeedMultiplier", 0.75f, 0.05f, 1f),
                new UpgradeParameterDefinition("damageMultiplier", 1.25f, 1f, 10f));

            // A projectileSizeMultiplier of 3 shows as "+200%". The "0.##" format prints the 0.5
            // reload bonus as "0.5", with no trailing zero.
            RegisterWeaponUpgrade(
                BigBulletId,
                "Big Bullet",
                new Color32(220, 105, 70, 255),
                "Much bigger Bullets\n+0.5s Reload Time",
                p => string.Format(CultureInfo.InvariantCulture, "+{0:0}% Projectile Size\n+{1:0.##}s Reload Time", (p["projectileSizeMultiplier"] - 1f) * 100f, p["reloadTimeBonus"]),
                GameModeRoundsRarity.Common,
                new UpgradeParameterDefinition("projectileSizeMultiplier", 3f, 1f, 10f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.5f, 0f, 10f));

            // Uses an interpolated string with PercentReduction: 0.3 becomes (1 - 0.3) * 100 = 70,
            // shown as "-70% Reload Time".
            RegisterWeaponUpgrade(
                QuickReloadId,
                "Quick Reload",
                new Color32(70, 205, 225, 255),
                "Much faster Reload",
                p => $"-{PercentReduction(p["reloadTimeMultiplier"]):0}% Reload Time",
                GameModeRoundsRarity.Uncommon,
                new UpgradeParameterDefinition("reloadTimeMultiplier", 0.3f, 0.01f, 1f));

            // PercentIncrease turns 2 into 100. It turns 1.3 into a float just under 30, which the
            // "0" format rounds to "+30% Reload Speed".
            RegisterWeaponUpgrade(
                FastForwardId,
                "Fast Forward",
                new Color32(80, 180, 235, 255),
                "Much faster Bullets\nFaster Reload",
                p => string.Format(CultureInfo.InvariantCulture, "+{0:0}% Projectile Speed\n+{1:0}% Reload Speed", PercentIncrease(p["projectileSpeedMultiplier"]), PercentIncrease(p["reloadSpeedMultiplier"])),
                GameModeRoundsRarity.Common,
                new UpgradeParameterDefinition("projectileSpeedMultiplier", 2f, 1f, 20f),
                new UpgradeParameterDefinition("reloadSpeedMultiplier", 1.3f, 1f, 20f));

            // A projectile speed of 2.5 gives "+150%", and the 0.25 reload bonus prints as "0.25"
            // under "0.##".
            RegisterWeaponUpgrade(
                QuickShotId,
                "Quick Shot",
                new Color32(245, 185, 65, 255),
                "Much faster Bullets\n+0.25s Reload Time",
                p => string.Format(CultureInfo.InvariantCulture, "+{0:0}% Projectile Speed\n+{1:0.##}s Reload Time", PercentIncrease(p["projectileSpeedMultiplier"]), p["reloadTimeBonus"]),
                GameModeRoundsRarity.Common,
                new UpgradeParameterDefinition("projectileSpeedMultiplier", 2.5f, 1f, 20f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.25f, 0f, 10f));

            // attackIntervalBonus times 100 is printed directly as the attack speed loss, with the
            // '-' coming from the template, so 0.5 reads "-50% Attack Speed".
            RegisterWeaponUpgrade(
                FastballId,
                "Fastball",
                new Color32(235, 125, 55, 255),
                "Extremely fast Bullets\nLower Attack Speed\n+0.25s Reload Time",
                p => string.Format(CultureInfo.InvariantCulture, "+{0:0}% Projectile Speed\n-{1:0}% Attack Speed\n+{2:0.##}s Reload Time", PercentIncrease(p["projectileSpeedMultiplier"]), p["attackIntervalBonus"] * 100f, p["reloadTimeBonus"]),
                GameModeRoundsRarity.Common,
                new UpgradeParameterDefinition("projectileSpeedMultiplier", 3.5f, 1f, 20f),
                new UpgradeParameterDefinition("attackIntervalBonus", 0.5f, 0f, 20f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.25f, 0f, 10f));

            // The section format "+0;-0;0" makes the sign follow the value: the default -2 prints
            // "-2 Ammo", a positive value would get '+', and zero prints "0".
            RegisterWeaponUpgrade(
                CombineId,
                "Combine",
                new Color32(195, 95, 225, 255),
                "Much more Damage\nLess Ammo\n+0.5s Reload Time",
                p => string.Format(CultureInfo.InvariantCulture, "+{0:0}% Damage\n{1:+0;-0;0} Ammo\n+{2:0.##}s Reload Time", PercentIncrease(p["damageMultiplier"]), p["ammoBonus"], p["reloadTimeBonus"]),
                GameModeRoundsRarity.Common,
                new UpgradeParameterDefinition("damageMultiplier", 2f, 1f, 20f),
                new UpgradeParameterDefinition("ammoBonus", -2f, -100f, 0f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.5f, 0f, 10f));

            // A damage multiplier of 2 gives "+100% Damage". The attack speed line uses the same
            // attackIntervalBonus * 100 rendering as Fastball.
            RegisterWeaponUpgrade(
                CarefulPlanningId,
                "Careful Planning",
                new Color32(125, 95, 205, 255),
                "Much more Damage\nMuch lower Attack Speed\n+0.5s Reload Time",
                p => string.Format(CultureInfo.InvariantCulture, "+{0:0}% Damage\n-{1:0}% Attack Speed\n+{2:0.##}s Reload Time", PercentIncrease(p["damageMultiplier"]), p["attackIntervalBonus"] * 100f, p["reloadTimeBonus"]),
                GameModeRoundsRarity.Uncommon,
            new UpgradeParameterDefinition("damageMultiplier", 2f, 1f, 20f),
                new UpgradeParameterDefinition("attackIntervalBonus", 1.5f, 0f, 20f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.5f, 0f, 10f));

            // The four placeholders are filled in order: speed 2 gives +100%, damage 1.6 gives
            // +60%, then the interval bonus times 100 and the reload bonus.
            RegisterWeaponUpgrade(
                WindUpId,
                "Wind Up",
                new Color32(235, 95, 80, 255),
                "Faster and stronger Bullets\nLower Attack Speed\n+0.5s Reload Time",
                p => string.Format(CultureInfo.InvariantCulture, "+{0:0}% Projectile Speed\n+{1:0}% Damage\n-{2:0}% Attack Speed\n+{3:0.##}s Reload Time", PercentIncrease(p["projectileSpeedMultiplier"]), PercentIncrease(p["damageMultiplier"]), p["attackIntervalBonus"] * 100f, p["reloadTimeBonus"]),
                GameModeRoundsRarity.Common,
                new UpgradeParameterDefinition("projectileSpeedMultiplier", 2f, 1f, 20f),
                new UpgradeParameterDefinition("damageMultiplier", 1.6f, 1f, 20f),
                new UpgradeParameterDefinition("attackIntervalBonus", 1f, 0f, 20f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.5f, 0f, 10f));

            // projectileCountBonus and ammoBonus use the "0" format, so the defaults 4 and 5 show
            // as whole numbers, and a damage multiplier of 0.30 becomes "-70% Damage".
            RegisterWeaponUpgrade(
                BarrageId,
                "Barrage",
                new Color32(220, 80, 70, 255),
                "Fire many Bullets at once\nMore Ammo\nMuch lower Damage\n+0.25s Reload Time",
                p => $"+{p["projectileCountBonus"]:0} Bullets\n+{p["ammoBonus"]:0} Ammo\n-{PercentReduction(p["damageMultiplier"]):0}% Damage\n+{p["reloadTimeBonus"]:0.##}s Reload Time",
                GameModeRoundsRarity.Uncommon,
                new UpgradeParameterDefinition("projectileCountBonus", 4, 0, 100),
                new UpgradeParameterDefinition("ammoBonus", 5, 0, 100),
                new UpgradeParameterDefinition("damageMultiplier", 0.30f, 0.01f, 1f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.25f, 0f, 10f));

            // Adds spreadBonus, printed with "0.#", so 8 shows as "8". The damage multiplier of
            // 0.4 gives a 60% cut.
            RegisterWeaponUpgrade(
                BuckshotId,
                "Buckshot",
                new Color32(225, 145, 65, 255),
                "A shotgun-like spread\nMore Ammo\nMuch lower Damage\n+0.25s Reload Time",
                p => $"+{p["projectileCountBonus"]:0} Bullets\n+{p["ammoBonus"]:0} Ammo\n-{PercentReduction(p["damageMultiplier"]):0}% Damage\n+{p["spreadBonus"]:0.#} Spread\n+{p["reloadTimeBonus"]:0.##}s Reload Time",
                GameModeRoundsRarity.Uncommon,
                new UpgradeParameterDefinition("projectileCountBonus", 4, 0, 100),
                new UpgradeParameterDefinition("ammoBonus", 5, 0, 100),
                new UpgradeParameterDefinition("damageMultiplier", 0.4f, 0.01f, 1f),
                new UpgradeParameterDefinition("spreadBonus", 8f, 0f, 90f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.25f, 0f, 10f));

            // The only parameter here is a health multiplier of 1.8, shown as "+80% Health".
            RegisterWeaponUpgrade(
                HugeId,
                "Huge",
                new Color32(80, 190, 105, 255),
                "Much more Health",
                p => $"+{PercentIncrease(p["healthMultiplier"]):0}% Health",
                GameModeRoundsRarity.Common,
                new UpgradeParameterDefinition("healthMultiplier", 1.8f, 1f, 20f));

            // Uses PercentIncrease on damage (2 gives +100%) and PercentReduction on health (0.5
            // gives -50%).
            RegisterWeaponUpgrade(
                GlassCannonId,
                "Glass Cannon",
                new Color32(240, 95, 120, 255),
                "Much more Damage\nMuch less Health\n+0.25s Reload Time",
                p => $"+{PercentIncrease(p["damageMultiplier"]):0}% Damage\n-{PercentReduction(p["healthMultiplier"]):0}% Health\n+{p["reloadTimeBonus"]:0.##}s Reload Time",
                GameModeRoundsRarity.Uncommon,
            new UpgradeParameterDefinition("damageMultiplier", 2f, 1f, 20f),
                new UpgradeParameterDefinition("healthMultiplier", 0.5f, 0.01f, 1f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.25f, 0f, 10f));


            // A health multiplier of 1.4 shows as +40%, and a projectile speed of 2 shows as
            // +100%.
            RegisterWeaponUpgrade(
                SteadyShotId,
                "Steady Shot",
                new Color32(75, 185, 190, 255),
                "More Health\nMuch faster Bullets\n+0.25s Reload Time",
                p => $"+{PercentIncrease(p["healthMultiplier"]):0}% Health\n+{PercentIncrease(p["projectileSpeedMultiplier"]):0}% Projectile Speed\n+{p["reloadTimeBonus"]:0.##}s Reload Time",
                GameModeRoundsRarity.Common,
                new UpgradeParameterDefinition("healthMultiplier", 1.4f, 1f, 20f),
                new UpgradeParameterDefinition("projectileSpeedMultiplier", 2f, 1f, 20f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.25f, 0f, 10f));

            // A health multiplier of 2 shows as "+100% Health", and an attackIntervalBonus of 0.25
            // shows as "-25% Attack Speed".
            RegisterWeaponUpgrade(
    TankId,
    "Tank",
    new Color32(95, 145, 90, 255),
    "Much more Health\nLower Attack Speed\n+0.5s Reload Time",
    p => $"+{PercentIncrease(p["healthMultiplier"]):0}% Health\n-{p["attackIntervalBonus"] * 100f:0}% Attack Speed\n+{p["reloadTimeBonus"]:0.##}s Reload Time",
    GameModeRoundsRarity.Common,
    new UpgradeParameterDefinition("healthMultiplier", 2f, 1f, 20f),
    new UpgradeParameterDefinition("attackIntervalBonus", 0.25f, 0f, 20f),
    new UpgradeParameterDefinition("reloadTimeBonus", 0.5f, 0f, 10f));


            // reloadOnDamage, a 1 bounded by 0 and 1, never appears in the text; only the reload
            // bonus is formatted.
            RegisterWeaponUpgrade(
                ScavengerId,
                "Scavenger",
                new Color32(150, 175, 75, 255),
                "Dealing Damage reloads your Weapon\n+0.5s Reload Time",
                p => $"Dealing Damage reloads your Weapon\n+{p["reloadTimeBonus"]:0.##}s Reload Time",
                GameModeRoundsRarity.Uncommon,
                new UpgradeParameterDefinition("reloadOnDamage", 1f, 0f, 1f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.5f, 0f, 10f));

            // lifeSteal is printed times 100, so 0.75 reads "+75% Life Steal". The 1.3 health
            // multiplier reads +30%.
            RegisterWeaponUpgrade(
                LeechId,
                "Leech",
                new Color32(170, 60, 90, 255),
                "Steal Health from Damage\nMore Health",
                p => $"+{p["lifeSteal"] * 100f:0}% Life Steal\n+{PercentIncrease(p["healthMultiplier"]):0}% Health",
                GameModeRoundsRarity.Common,
            new UpgradeParameterDefinition("lifeSteal", 0.75f, 0f, 10f),
            new UpgradeParameterDefinition("healthMultiplier", 1.3f, 1f, 20f));

            // A force multiplier of 2 shows as "+100% Projectile Force".
            RegisterWeaponUpgrade(
                ThrusterId,
                "Thruster",
                new Color32(245, 135, 55, 255),
                "Bullets strongly push targets\n+0.25s Reload Time",
                p => $"+{PercentIncrease(p["projectileForceMultiplier"]):0}% Projectile Force\n+{p["reloadTimeBonus"]:0.##}s Reload Time",
                GameModeRoundsRarity.Uncommon,
            new UpgradeParameterDefinition("projectileForceMultiplier", 2f, 1f, 20f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.25f, 0f, 10f));

            // damageGrowthPerSecond is printed times 100, so 0.5 reads "+50% Damage per second".
            RegisterWeaponUpgrade(
                GrowId,
                "Grow",
                new Color32(105, 205, 95, 255),
                "Bullets gain Damage while travelling\n+0.25s Reload Time",
                p => $"+{p["damageGrowthPerSecond"] * 100f:0}% Damage per second\n+{p["reloadTimeBonus"]:0.##}s Reload Time",
                GameModeRoundsRarity.Uncommon,
                new UpgradeParameterDefinition("damageGrowthPerSecond", 0.5f, 0f, 10f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.25f, 0f, 10f));

            // A hitSlow of 0.7 reads "-70% Movement Speed for 3s". Its upper bound of 0.95 keeps
            // the printed slow below 100%.
            RegisterWeaponUpgrade(
                ColdBulletsId,
                "Cold Bullets",
                new Color32(90, 195, 240, 255),
                "Bullets greatly slow enemies\n+0.25s Reload Time",
                p => $"-{p["hitSlow"] * 100f:0}% Movement Speed for {p["hitSlowDuration"]:0.#}s\n+{p["reloadTimeBonus"]:0.##}s Reload Time",
                GameModeRoundsRarity.Common,
                new UpgradeParameterDefinition("hitSlow", 0.7f, 0f, 0.95f),
                new UpgradeParameterDefinition("hitSlowDuration", 3f, 0f, 30f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.25f, 0f, 10f));

            // auraRange, 6 by default, is not shown in the text, but ResolveAuras reads it through
            // AuraDefinitions. Renaming it here without updating that array would make the lookup
            // use a key this upgrade does not have.
            RegisterWeaponUpgrade(
                ChillingPresenceId,
                "Chilling Presence",
                new Color32(100, 170, 225, 255),
                "Slow nearby enemies\nMore Health",
                p => $"-{p["auraSlow"] * 100f:0}% nearby Enemy Movement\n+{PercentIncrease(p["healthMultiplier"]):0}% Health",
                GameModeRoundsRarity.Rare,
                new UpgradeParameterDefinition("auraSlow", 0.15f, 0f, 0.95f),
                new UpgradeParameterDefinition("auraRange", 6f, 0f, 50f),
                new UpgradeParameterDefinition("healthMultiplier", 1.25f, 1f, 20f));

            // chaseSpeedMultiplier is printed times 100 rather than through PercentIncrease, so
            // 0.6 reads "+60% Chase Movement".
            RegisterWeaponUpgrade(
                ChaseId,
                "Chase",
                new Color32(235, 105, 65, 255),
                "Move faster towards visible enemies\nMore Health",
                p => $"+{p["chaseSpeedMultiplier"] * 100f:0}% Chase Movement\n+{PercentIncrease(p["healthMultiplier"]):0}% Health",
                GameModeRoundsRarity.Uncommon,
                new UpgradeParameterDefinition("chaseSpeedMultiplier", 0.6f, 0f, 10f),
                new UpgradeParameterDefinition("healthMultiplier", 1.3f, 1f, 20f));

            // temporaryHealthMultiplier is printed times 100, so the defaults read "+200% Health
            // for 3s after dealing Damage".
            RegisterWeaponUpgrade(
                BrawlerId,
                "Brawler",
                new Color32(205, 80, 65, 255),
                "Temporarily gain massive Health after dealing Damage",
                p => $"+{p["temporaryHealthMultiplier"] * 100f:0}% Health for {p["temporaryHealthDuration"]:0.#}s after dealing Damage",
                GameModeRoundsRarity.Uncommon,
                new UpgradeParameterDefinition("temporaryHealthMultiplier", 2f, 0f, 20f),
                new UpgradeParameterDefinition("temporaryHealthDuration", 3f, 0f, 30f));

            // Prints "+2 Bullet Bounces", and the 1.25 damage multiplier prints as +25%.
            RegisterWeaponUpgrade(
                BouncyId,
                "Bouncy",
                new Color32(235, 165, 65, 255),
                "Bouncing Bullets\nMore Damage\n+0.25s Reload Time",
                p => $"+{p["bounceCountBonus"]:0} Bullet Bounces\n+{PercentIncrease(p["damageMultiplier"]):0}% Damage\n+{p["reloadTimeBonus"]:0.##}s Reload Time",
                GameModeRoundsRarity.Uncommon,
                new UpgradeParameterDefinition("bounceCountBonus", 2f, 0f, 100f),
                new UpgradeParameterDefinition("damageMultiplier", 1.25f, 1f, 20f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.25f, 0f, 10f));

            // A bounceSpeedMultiplier of 0.5 reads "-50% Speed per Bounce", and an attack speed
            // multiplier of 1.25 reads +25%.
            RegisterWeaponUpgrade(
                RiccochetId,
                "Riccochet",
                new Color32(80, 195, 210, 255),
                "Bouncing Bullets lose Speed\nFaster Attack Speed\n+0.25s Reload Time",
                p => $"+{p["bounceCountBonus"]:0} Bullet Bounces\n-{PercentReduction(p["bounceSpeedMultiplier"]):0}% Speed per Bounce\n+{PercentIncrease(p["attackSpeedMultiplier"]):0}% Attack Speed\n+{p["reloadTimeBonus"]:0.##}s Reload Time",
                GameModeRoundsRarity.Uncommon,
                new UpgradeParameterDefinition("bounceCountBonus", 2f, 0f, 100f),
                new UpgradeParameterDefinition("bounceSpeedMultiplier", 0.5f, 0.01f, 1f),
                new UpgradeParameterDefinition("attackSpeedMultiplier", 1.25f, 1f, 20f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.25f, 0f, 10f));

            // Five bounces are printed. The 0.85 damage multiplier gives a float just under 15,
            // which the "0" format rounds to "-15% Damage".
            RegisterWeaponUpgrade(
                MayhemId,
                "Mayhem",
                new Color32(210, 70, 205, 255),
                "Many Bullet Bounces\nSlightly lower Damage\n+0.5s Reload Time",
                p => $"+{p["bounceCountBonus"]:0} Bullet Bounces\n-{PercentReduction(p["damageMultiplier"]):0}% Damage\n+{p["reloadTimeBonus"]:0.##}s Reload Time",
                GameModeRoundsRarity.Uncommon,
                new UpgradeParameterDefinition("bounceCountBonus", 5f, 0f, 100f),
                new UpgradeParameterDefinition("damageMultiplier", 0.85f, 0.01f, 1f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.5f, 0f, 10f));

            // bounceDamageCapBonus is registered but not printed. A bounceDamageBonus of 0.8 reads
            // "+80% Damage per Bounce", and a damage multiplier of 0.8 reads "-20% Damage".
            RegisterWeaponUpgrade(
                TricksterId,
                "Trickster",
                new Color32(145, 85, 220, 255),
                "Bullets gain Damage after Bouncing\nLower Damage\n+0.5s Reload Time",
                p => $"+{p["bounceCountBonus"]:0} Bullet Bounces\n+{p["bounceDamageBonus"] * 100f:0}% Damage per Bounce\n-{PercentReduction(p["damageMultiplier"]):0}% Damage\n+{p["reloadTimeBonus"]:0.##}s Reload Time",
                GameModeRoundsRarity.Epic,
                new UpgradeParameterDefinition("bounceCountBonus", 2f, 0f, 100f),
                new UpgradeParameterDefinition("bounceDamageBonus", 0.8f, 0f, 20f),
                new UpgradeParameterDefinition("bounceDamageCapBonus", 2f, 0f, 100f),
                new UpgradeParameterDefinition("damageMultiplier", 0.8f, 0.01f, 1f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.5f, 0f, 10f));

            // burstInterval, 0.08 by default with a floor of 0.02, is registered but not printed;
            // the text lists burst count, ammo, the 60% damage cut and reload.
            RegisterWeaponUpgrade(
                BurstId,
                "Burst",
                new Color32(235, 120, 75, 255),
                "Fire multiple Bullets in sequence\nMore Ammo\nMuch lower Damage\n+0.25s Reload Time",
                p => $"+{p["burstCountBonus"]:0} Sequential Bullets\n+{p["ammoBonus"]:0} Ammo\n-{PercentReduction(p["damageMultiplier"]):0}% Damage\n+{p["reloadTimeBonus"]:0.##}s Reload Time",
                GameModeRoundsRarity.Common,
                new UpgradeParameterDefinition("burstCountBonus", 2f, 0f, 100f),
                new UpgradeParameterDefinition("burstInterval", 0.08f, 0.02f, 1f),
                new UpgradeParameterDefinition("ammoBonus", 3f, 0f, 100f),
                new UpgradeParameterDefinition("damageMultiplier", 0.4f, 0.01f, 1f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.25f, 0f, 10f));

            // targetAfterBounce is not printed as a number; the text uses a fixed sentence
            // instead, with the singular "Bounce" matching the default count of 1.
            RegisterWeaponUpgrade(
                TargetBounceId,
                "Target Bounce",
                new Color32(95, 205, 155, 255),
                "Bullets seek visible targets after Bouncing\nLower Damage\n+0.25s Reload Time",
                p => $"+{p["bounceCountBonus"]:0} Bullet Bounce\nBullets seek visible targets after Bouncing\n-{PercentReduction(p["damageMultiplier"]):0}% Damage\n+{p["reloadTimeBonus"]:0.##}s Reload Time",
                GameModeRoundsRarity.Uncommon,
                new UpgradeParameterDefinition("bounceCountBonus", 1f, 0f, 100f),
                new UpgradeParameterDefinition("targetAfterBounce", 1f, 0f, 1f),
                new UpgradeParameterDefinition("damageMultiplier", 0.8f, 0.01f, 1f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.25f, 0f, 10f));

            // The defaults read "3 Stuns lasting 0.15s". stunPulseInterval is registered but not
            // printed.
            RegisterWeaponUpgrade(
                DazzleId,
                "Dazzle",
                new Color32(245, 215, 75, 255),
                "Bullets stun repeatedly\n+0.25s Reload Time",
                p => $"{p["stunPulseCount"]:0} Stuns lasting {p["stunPulseDuration"]:0.##}s\n+{p["reloadTimeBonus"]:0.##}s Reload Time",
                GameModeRoundsRarity.Common,
                new UpgradeParameterDefinition("stunPulseCount", 3, 1, 30),
                new UpgradeParameterDefinition("stunPulseDuration", 0.15f, 0.05f, 2f),
                new UpgradeParameterDefinition("stunPulseInterval", 0.45f, 0.05f, 5f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.25f, 0f, 10f));

            // The "+0;-0;0" format prints the -1 ammoBonus as "-1 Ammo". A damage multiplier of
            // 1.7 rounds to +70%.
            RegisterWeaponUpgrade(
                PoisonId,
                "Poison",
                new Color32(105, 205, 75, 255),
                "Bullets deal Damage over time\nMore Damage\nFaster Reload\nLess Ammo",
                p => $"Damage dealt over {p["damageOverTimeDuration"]:0.#}s\n+{PercentIncrease(p["damageMultiplier"]):0}% Damage\n+{PercentIncrease(p["reloadSpeedMultiplier"]):0}% Reload Speed\n{p["ammoBonus"]:+0;-0;0} Ammo",
                GameModeRoundsRarity.Common,
                new UpgradeParameterDefinition("damageOverTimeDuration", 3f, 0.1f, 30f),
            new UpgradeParameterDefinition("damageMultiplier", 1.7f, 1f, 20f),
                new UpgradeParameterDefinition("reloadSpeedMultiplier", 1.3f, 1f, 20f),
            new UpgradeParameterDefinition("ammoBonus", -1, -100, 0));

            // Five lines are filled in order: 5s duration, 0.5 printed as 50% life steal, and +25%
            // for both health and damage, then the reload bonus.
            RegisterWeaponUpgrade(
                ParasiteId,
                "Parasite",
                new Color32(170, 65, 125, 255),
                "Bullets deal Damage over time\nLife Steal\nMore Health and Damage\n+0.25s Reload Time",
                p => $"Damage dealt over {p["damageOverTimeDuration"]:0.#}s\n+{p["lifeSteal"] * 100f:0}% Life Steal\n+{PercentIncrease(p["healthMultiplier"]):0}% Health\n+{PercentIncrease(p["damageMultiplier"]):0}% Damage\n+{p["reloadTimeBonus"]:0.##}s Reload Time",
                GameModeRoundsRarity.Uncommon,
                new UpgradeParameterDefinition("damageOverTimeDuration", 5f, 0.1f, 30f),
                new UpgradeParameterDefinition("lifeSteal", 0.5f, 0f, 10f),
                new UpgradeParameterDefinition("healthMultiplier", 1.25f, 1f, 20f),
                new UpgradeParameterDefinition("damageMultiplier", 1.25f, 1f, 20f),
                new UpgradeParameterDefinition("reloadTimeBonus", 0.25f, 0f, 10f));

            // Prints a decayDuration of 4 as "4" under "0.#", and a health multiplier of 1.5 as
            // +50%.
            RegisterWeaponUpgrade(
                DecayId,
                "Decay",
                new Color32(110, 145, 180, 255),
                "Damage dealt to you is spread over time\nMore Health",
                p => $"Damage received over {p["decayDuration"]:0.#}s\n+{PercentIncrease(p["healthMultiplier"]):0}% Health",
                GameModeRoundsRarity.Uncommon,
            new UpgradeParameterDefinition("decayDuration", 4f, 0.1f, 60f),
            new UpgradeParameterDefinition("healthMultiplier", 1.5f, 1f, 20f));

            // The defaults read "+50% Movement Speed for 3s after dealing Damage" and "+30% Life
            // Steal".
            RegisterWeaponUpgrade(
                TasteOfBloodId,
                "Taste of Blood",
                new Color32(205, 55, 65, 255),
                "Move faster after dealing Damage\nLife Steal",
                p => $"+{p["tasteMovementBonus"] * 100f:0}% Movement Speed for {p["tasteDuration"]:0.#}s after dealing Damage\n+{p["lifeSteal"] * 100f:0}% Life Steal",
                GameModeRoundsRarity.Uncommon,
            new UpgradeParameterDefinition("tasteMovementBonus", 0.5f, 0f, 10f),
            new UpgradeParameterDefinition("tasteDuration", 3f, 0.1f, 30f),
                new UpgradeParameterDefinition("lifeSteal", 0.3f, 0f, 10f));

            // The only Legendary upgrade here. A multiplier of 5 prints as "+400% Health" and a
            // threshold of 0.90 as "above 90% Health".
            RegisterWeaponUpgrade(
                PristinePerseverenceId,
                "Pristine Perseverence",
                new Color32(235, 220, 105, 255),
                "Massive Health while nearly unharmed",
                p => $"+{PercentIncrease(p["pristineHealthMultiplier"]):0}% Health while above {p["pristineThreshold"] * 100f:0}% Health",
                GameModeRoundsRarity.Legendary,
                new UpgradeParameterDefinition("pristineHealthMultiplier", 5f, 1f, 100f),
                    new UpgradeParameterDefinition("pristineThreshold", 0.90f, 0f, 1f));

            // The defaults read "Steal 10 Health/s within 5m". proximityDrainRange is also the key
            // ResolveAuras reads for this upgrade.
            RegisterWeaponUpgrade(
                LifestealerId,
                "Lifestealer",
                new Color32(145, 45, 90, 255),
                "Steal Health from nearby enemies\nMore Health",
                p => $"Steal {p["proximityDrainPerSecond"]:0.#} Health/s within {p["proximityDrainRange"]:0.#}m\n+{PercentIncrease(p["healthMultiplier"]):0}% Health",
                GameModeRoundsRarity.Epic,
                new UpgradeParameterDefinition("proximityDrainPerSecond", 10f, 0f, 1000f),
                new UpgradeParameterDefinition("proximityDrainRange", 5f, 0f, 50f),
    new UpgradeParameterDefinition("healthMultiplier", 1.25f, 1f, 20f));
        }

        /// <summary>
        /// For each entry in AuraDefinitions, asks UpgradeApi.State to resolve that upgrade for
        /// this player and weapon in the match context, then reads the named float. Entries that
        /// fail to resolve, or whose range is not a positive finite number, are dropped. With
        /// Chilling Presence at its default of 6 and no Lifestealer, the result is one
        /// AuraState(ChillingPresenceId, 6).
        /// </summary>
        internal static AuraState[] ResolveAuras(Player player, Item weapon)
        {
            // Relies on the types' implicit bool conversion, so a null player or weapon returns an
            // empty array before UpgradeApi is queried.
            if (!player || !weapon)
                return Array.Empty<AuraState>();

            // The capacity equals the number of definitions, which is the most entries the loop
            // can add.
            var auras = new List<AuraState>(AuraDefinitions.Length);

            foreach ((var upgradeId, var parameterName) in AuraDefinitions)
            {
                // A failed resolve skips only that aura; the loop continues with the next
                // definition.
                if (!UpgradeApi.State.TryResolve(
                    "LanvoRo.GameModeRounds/match",
                    player,
                    weapon,
                    upgradeId,
                    out var resolved))
                    continue;

                var range = resolved.GetFloat(parameterName);

                // NaN fails every comparison, so range <= 0f alone would let it through; the
                // explicit NaN and infinity checks keep only positive finite values. A zero range,
                // which both parameters' bounds permit, is treated as no aura.
                if (range <= 0f ||
                    float.IsNaN(range) ||
                    float.IsInfinity(range))
                    continue;

                auras.Add(new AuraState(upgradeId, range));
            }

            // Builds a new array on each call, which is empty when nothing resolved.
            return auras.ToArray();
        }

        /// <summary>
        /// Registers a non-melee weapon upgrade in the same three steps the hand-written ones use:
        /// definition, rarity, then match-context rules with int.MaxValue. Both the short text and
        /// the formatted detailed text are wrapped in UpgradeDescription here, so callers pass
        /// plain English strings. The parameter names in the params array must match the keys the
        /// detailedDescription lambda reads.
        /// </summary>
        private static void RegisterWeaponUpgrade(
            string id,
            string name,
            Color32 color,
            string abstractDescription,
            Func<IReadOnlyDictionary<string, float>, string> detailedDescription,
            GameModeRoundsRarity rarity,
            params UpgradeParameterDefinition[] parameters)
        {
            // detailedDescription runs only when the wrapping lambda is invoked with a parameter
            // dictionary, so a bad key in a template surfaces then, not at registration.
            UpgradeApi.Register(new UpgradeDefinition(
                id,
                name,
                UpgradeScope.Weapon,
                ReadIconPng(id),
                color,
                GameModeRoundsText.UpgradeDescription(abstractDescription),
                p => GameModeRoundsText.UpgradeDescription(detailedDescription(p)),
                target => target.Item is Weapon weapon && !weapon.Melee,
                new[] { AcquisitionTag },
                parameters: parameters));

            // Rarity and context rules are keyed by the same id, so all three steps refer to one
            // upgrade.
            GameModeRoundsUpgradeApi.RegisterRarity(id, rarity);
            UpgradeApi.Contexts.Configure("LanvoRo.GameModeRounds/match", id, new UpgradeRules(int.MaxValue));
        }

        /// <summary>
        /// Returns text already wrapped in UpgradeDescription, which is why the Spray registration
        /// passes this method directly. The defaults give "+200% Attack Speed", "+12 Ammo", "-75%
        /// Damage" and "+0.25s Reload Time".
        /// </summary>
        private static string DetailedSprayDescription(IReadOnlyDictionary<string, float> parameters)
            => GameModeRoundsText.UpgradeDescription(string.Format(CultureInfo.InvariantCulture, "+{0:0}% Attack Speed\n+{1:0} Ammo\n-{2:0}% Damage\n+{3:0.##}s Reload Time", (parameters["attackSpeedMultiplier"] - 1f) * 100f, parameters["ammoBonus"], (1f - parameters["damageMultiplier"]) * 100f, parameters["reloadTimeBonus"]));

        /// <summary>
        /// Returns unwrapped text; the Quick Charge registration applies UpgradeDescription around
        /// it.
        /// </summary>
        private static string QuickChargeDescription(IReadOnlyDictionary<string, float> parameters)
            => string.Format(CultureInfo.InvariantCulture, "-{0:0}% Reload Time", (1f - parameters["reloadTimeMultiplier"]) * 100f);

        /// <summary>
        /// Turns a multiplier above 1 into the percent gained: 1.25 gives 25. A multiplier below 1
        /// would give a negative result.
        /// </summary>
        private static float PercentIncrease(float multiplier) => (multiplier - 1f) * 100f;
        /// <summary>
        /// Turns a multiplier below 1 into the percent lost: 0.3 gives 70. Callers put a literal
        /// '-' before the result.
        /// </summary>
        private static float PercentReduction(float multiplier) => (1f - multiplier) * 100f;

        /// <summary>
        /// Returns an upgrade's icon bytes from this assembly's embedded resources. Each
        /// registration calls it once while Register runs.
        /// </summary>
        internal static byte[] ReadIconPng(string upgradeId)
        {
            // Takes the text after the last '/', so "LanvoRo.GameModeRounds/quick-charge" looks up
            // "GameModeRounds.Icons.quick-charge.png". If an id has no '/', LastIndexOf gives -1
            // and the whole id is used.
            var resourceName = $"GameModeRounds.Icons.{upgradeId[(upgradeId.LastIndexOf('/') + 1)..]}.png";
            // A missing resource leaves the stream null, which the ?? turns into an
            // InvalidOperationException naming the resource, so Register stops at that upgrade.
            using var stream = typeof(GameModeRoundsUpgrades).Assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException($"Embedded upgrade icon '{resourceName}' was not found.");
            // Copies the whole stream into memory so the returned array outlives the disposed
            // resource stream. Each call returns a fresh array.
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }
    }
}
