/*
 * Computes per-player effects of round upgrades: maximum health, movement speed, stun pulses,
 * lifesteal, and damage that is split into an immediate part and a deferred part paid out through
 * the Poison, Parasite and Decay statuses. Every effect is built from numeric parameters of the
 * player's resolved upgrades, combined by Sum, Maximum or a running product. On a hit,
 * ImmediateDamage decides the split before health changes. OnServerHit then runs with the pre-hit
 * health, queues the deferred amounts in PendingDamage and applies the statuses. TickDamage drains
 * that queue each interval. Update runs the per-frame stun input cancel and, on the server, health
 * clamping and Lifestealer upkeep. Static dictionaries keyed by player ObjectId hold timers and
 * queued damage until Clear or ClearStatuses.
 */
using LanvoRo.GMMapLoader;
using BepInEx;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Timing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using FishNet.Transporting.Tugboat;
using HarmonyLib;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UpgradeCore;
using StatusCore;
using ModeCore = LanvoRo.GameModeCore;

namespace GameModeRounds
{
    internal static class PlayerUpgradeEffects
    {
        /// <summary>
        /// Health before any upgrade multiplier; 100 with a 1.5 multiplier gives 150.
        /// </summary>
        private const int BaseHealth = 100;
        /// <summary>
        /// Period of the three damage statuses, also used to turn a duration into a tick count: 3
        /// seconds becomes 12 ticks.
        /// </summary>
        private const float DamageTickInterval = 0.25f;
        private const float LifestealerTickInterval = 0.5f;
        /// <summary>
        /// Longer than one Lifestealer tick, so a status refreshed whenever its remaining time
        /// falls to DamageTickInterval or below never lapses while a drainer stays in range.
        /// </summary>
        private const float LifestealerStatusDuration = 0.75f;
        /// <summary>
        /// In each 0.45 second cycle of Dazzle, the first 0.15 seconds count as stunned.
        /// </summary>
        private const float DazzlePulseDuration = 0.15f;
        private const float DazzlePulseInterval = 0.45f;
        private const string DazzleStatusId = "LanvoRo.GameModeRounds/status/dazzle";
        private const string PoisonStatusId = "LanvoRo.GameModeRounds/status/poison";
        private const string ParasiteStatusId = "LanvoRo.GameModeRounds/status/parasite";
        private const string DecayStatusId = "LanvoRo.GameModeRounds/status/decay";
        private const string TasteOfBloodStatusId = "LanvoRo.GameModeRounds/status/taste-of-blood";
        private const string LifestealerStatusId = "LanvoRo.GameModeRounds/status/lifestealer";
        /// <summary>
        /// Custom damage types 200 to 203 mark status damage; IsStatusDamageType depends on them
        /// staying contiguous.
        /// </summary>
        private const DamageType PoisonDamageType = (DamageType)200;
        private const DamageType ParasiteDamageType = (DamageType)201;
        private const DamageType DecayDamageType = (DamageType)202;
        private const DamageType LifestealerDamageType = (DamageType)203;
        private static readonly Color PoisonColor = new Color(.35f, .78f, .2f);
        private static readonly Color ParasiteColor = new Color(.68f, .18f, .48f);
        private static readonly Color DecayColor = new Color(.42f, .62f, .78f);
        private static readonly Color LifestealerColor = new Color(.52f, .12f, .32f);
        /// <summary>
        /// Time.time at which each attacker's temporary health bonus ends.
        /// </summary>
        private static readonly Dictionary<int, float> BrawlerUntil = new Dictionary<int, float>();
        /// <summary>
        /// Per-victim slow end time and speed factor; a newer hit overwrites an older slow rather
        /// than stacking.
        /// </summary>
        private static readonly Dictionary<int, (float Until, float Multiplier)> SlowedUntil = new();
        /// <summary>
        /// Queued deferred damage per target and status, one entry per hit, so overlapping hits
        /// tick down independently.
        /// </summary>
        private static readonly Dictionary<DamageStatusKey, List<DamageContribution>> PendingDamage = new();
        /// <summary>
        /// Non-null only during the PlayerUI.AddDamageNumber call in TryShowStatusDamageNumber;
        /// ColorPendingDamageNumber tints only while it is set.
        /// </summary>
        private static Color? _pendingDamageNumberColor;
        /// <summary>
        /// Makes ClearStatuses run once when play stops, not on every idle frame.
        /// </summary>
        private static bool _statusesCleared;

        /// <summary>
        /// Registers the six statuses. Dazzle and Taste of Blood have a zero interval and no
        /// callbacks; other code only checks whether they are active. The three damage statuses
        /// tick every 0.25 seconds, and each drops its queue when removed, so a later application
        /// cannot resume leftover damage.
        /// </summary>
        internal static void Initialize()
        {
            StatusApi.Register(new StatusDefinition(DazzleStatusId, "Dazzle",
                GameModeRoundsUpgrades.ReadIconPng("LanvoRo.GameModeRounds/dazzle"),
                new Color(.96f, .82f, .2f), 0f));
            StatusApi.Register(new StatusDefinition(PoisonStatusId, "Poison",
                GameModeRoundsUpgrades.ReadIconPng("LanvoRo.GameModeRounds/poison"),
                PoisonColor, DamageTickInterval,
                onTick: static context => TickDamage(context, PoisonStatusId),
                onRemoved: static (context, _) => PendingDamage.Remove(new DamageStatusKey(context.Target.ObjectId, PoisonStatusId))));
            StatusApi.Register(new StatusDefinition(ParasiteStatusId, "Parasite",
                GameModeRoundsUpgrades.ReadIconPng("LanvoRo.GameModeRounds/parasite"),
                ParasiteColor, DamageTickInterval,
                onTick: static context => TickDamage(context, ParasiteStatusId),
                onRemoved: static (context, _) => PendingDamage.Remove(new DamageStatusKey(context.Target.ObjectId, ParasiteStatusId))));
            StatusApi.Register(new StatusDefinition(DecayStatusId, "Decay",
                GameModeRoundsUpgrades.ReadIconPng("LanvoRo.GameModeRounds/decay"),
                DecayColor, DamageTickInterval,
                onTick: static context => TickDamage(context, DecayStatusId),
                onRemoved: static (context, _) => PendingDamage.Remove(new DamageStatusKey(context.Target.ObjectId, DecayStatusId))));
            StatusApi.Register(new StatusDefinition(TasteOfBloodStatusId, "Taste of Blood",
                GameModeRoundsUpgrades.ReadIconPng("LanvoRo.GameModeRounds/taste-of-blood"),
                new Color(.85f, .16f, .2f), 0f));
            // Lifestealer has no removal callback because it keeps no queued state; each tick
            // recomputes drain from the players in range.
            StatusApi.Register(new StatusDefinition(LifestealerStatusId, "Lifestealer",
                GameModeRoundsUpgrades.ReadIconPng("LanvoRo.GameModeRounds/lifestealer"),
                LifestealerColor, LifestealerTickInterval, onTick: TickLifestealer));
        }

        /// <summary>
        /// Multiplies BaseHealth by every healthMultiplier (floor 0.01), multiplies the pristine
        /// factor by every pristineHealthMultiplier (floor 1), and keeps the largest
        /// pristineThreshold. Example: 1.5, 1.2 and 0.9 give normal 150 and pristine 180. A player
        /// at 170 health is above 0.9 × 180 = 162, so 180 is returned.
        /// </summary>
        internal static int MaxHealth(Player player, bool includePristine = false)
        {
            var maximum = (float)BaseHealth;
            float pristine = 1, threshold = 0;
            foreach (var resolved in ResolvedInAcquisitionOrder(player))
            {
                if (resolved.Parameters.TryGetValue("healthMultiplier", out var healthMultiplier)) maximum *= Mathf.Max(.01f, healthMultiplier);
                if (resolved.Parameters.TryGetValue("pristineHealthMultiplier", out var pristineMultiplier)) pristine *= Mathf.Max(1, pristineMultiplier);
                if (resolved.Parameters.TryGetValue("pristineThreshold", out var value)) threshold = Mathf.Max(threshold, value);
            }
            // While Brawler is active, the summed temporaryHealthMultiplier raises the base: 0.5
            // makes 100 into 150 before pristine scaling.
            if (BrawlerUntil.GetValueOrDefault(player.ObjectId) > Time.time)
            {
                var bonus = Sum(player, "temporaryHealthMultiplier");
                maximum *= 1 + Mathf.Max(0, bonus);
            }
            var normal = Mathf.Clamp(Mathf.RoundToInt(maximum), 1, 100000);
            var pristineMaximum = Mathf.Clamp(Mathf.RoundToInt(maximum * pristine), 1, 100000);
            // includePristine forces the raised cap. Otherwise the cap depends on current health,
            // so a player who drops to the threshold or below falls back to the normal maximum.
            return includePristine || IsAbovePristineThreshold(player.Vitals.Health, pristineMaximum, threshold) ? pristineMaximum : normal;
        }

        /// <summary>
        /// Starts from any unexpired slow. Each living other player whose auraRange reaches this
        /// player multiplies the result by 1 − auraSlow. Example: slow 0.7 and one 0.2 aura give
        /// 0.56. Chase and Taste of Blood bonuses then scale it up, and the result is clamped to
        /// 0.05–20.
        /// </summary>
        internal static float MovementMultiplier(Player player)
        {
            var multiplier = SlowedUntil.TryGetValue(player.ObjectId, out var slowed) && slowed.Until > Time.time
                ? slowed.Multiplier : 1f;
            foreach (var source in PlayerManager.Players)
            {
                if (source == null || source == player || source.Dying.IsDead) continue;
                var range = Maximum(source, "auraRange");
                if (range <= 0) continue;
                if ((source.Transform.position - player.Transform.position).sqrMagnitude <= range * range)
                    multiplier *= Mathf.Clamp01(1 - Sum(source, "auraSlow"));
            }
            if (IsChasing(player))
                multiplier *= 1 + Sum(player, "chaseSpeedMultiplier");
            if (StatusApi.IsActive(player, TasteOfBloodStatusId))
                multiplier *= 1 + Sum(player, "tasteMovementBonus");
            return Mathf.Clamp(multiplier, .05f, 20);
        }

        /// <summary>
        /// On leaving play, statuses are cleared once. During play, every peer cancels the local
        /// player's held item while stunned. Only the server clamps health and maintains
        /// Lifestealer.
        /// </summary>
        internal static void Update()
        {
            if (!Plugin.IsModeActive || Plugin.Instance.Session.Phase != RoundPhase.Playing)
            {
                if (!_statusesCleared) ClearStatuses();
                _statusesCleared = true;
                return;
            }
            _statusesCleared = false;
            var localPlayer = Player.LocalPlayer;
            // The primary input is cancelled on each stunned frame, so holding the button cannot
            // fire until the pulse ends.
            if (IsStunned(localPlayer) && localPlayer.Holding.HeldItem)
                localPlayer.Holding.HeldItem.PrimaryInputCancel(new InputAction.CallbackContext());
            if (!InstanceFinder.IsServerStarted) return;
            foreach (var player in PlayerManager.Players)
                if (player)
                {
                    // Lowers health that exceeds a shrunken maximum, for example after Brawler
                    // expires or a player falls below the pristine threshold.
                    var maximum = MaxHealth(player);
                    if (player.Vitals.Health > maximum)
                        player.Vitals._syncedHealth.Value = maximum;
                }
            RefreshLifestealerStatuses();
        }
        /// <summary>
        /// Runs on each peer that observes a hit. The slow lasts for the attacker's largest
        /// hitSlowDuration, with speed factor 1 minus the summed hitSlow. Ammo refill happens only
        /// on the attacker's own client.
        /// </summary>
        internal static void OnObservedHit(Player victim, Player attacker)
        {
            if (!Plugin.IsModeActive || Plugin.Instance.Session.Phase != RoundPhase.Playing || !victim || !attacker) return;
            var slow = Sum(attacker, "hitSlow");
            if (slow > 0)
            {
                var duration = Maximum(attacker, "hitSlowDuration");
                SlowedUntil[victim.ObjectId] = (Time.time + duration, Mathf.Clamp01(1 - slow));
            }
            if (attacker.Owner.IsLocalClient && Has(attacker, "reloadOnDamage") && attacker.Holding.HeldItem is Weapon weapon)
                WeaponUpgradeEffects.Refill(weapon);
            // Non-server peers start the Brawler timer themselves, so their MaxHealth matches the
            // server, which sets it in OnServerHit.
            if (!InstanceFinder.IsServerStarted) ActivateBrawler(attacker);
        }

        /// <summary>
        /// Must run before damage is applied; OnServerHit receives its outputs afterwards. Example:
        /// 70 damage with a 3 second poison gives 12 ticks. Immediate is ceil(70/12) = 6 and
        /// deferred is 64. Decay then splits those 6 again.
        /// </summary>
        internal static int ImmediateDamage(Player victim, Player attacker, int damage, out int deferredDamage,
            out float poisonDuration, out float parasiteDuration, out int decayDamage, out float decayDuration)
        {
            poisonDuration = UpgradeDuration(attacker, "LanvoRo.GameModeRounds/poison");
            parasiteDuration = UpgradeDuration(attacker, "LanvoRo.GameModeRounds/parasite");
            // The longer of the two durations sets the split; ApplyTimedDamage later divides the
            // deferred part between the two statuses.
            var split = SplitDamage(damage, Mathf.Max(poisonDuration, parasiteDuration));
            damage = split.Immediate;
            deferredDamage = split.Deferred;
            // Decay comes from the victim's own upgrades, unlike poison and parasite, which come
            // from the attacker's.
            decayDuration = victim ? Sum(victim, "decayDuration") : 0;
            split = SplitDamage(damage, decayDuration);
            damage = split.Immediate;
            decayDamage = split.Deferred;
            return damage;
        }

        /// <summary>
        /// Server only, after health has changed. Effects scale with the health actually lost, so a
        /// hit that removed nothing queues no statuses and grants no lifesteal.
        /// </summary>
        internal static void OnServerHit(Player victim, Player attacker, int healthBefore, int deferredDamage,
            float poisonDuration, float parasiteDuration, int decayDamage, float decayDuration)
        {
            if (!Plugin.IsModeActive || Plugin.Instance.Session.Phase != RoundPhase.Playing || !InstanceFinder.IsServerStarted || !victim || !attacker || victim == attacker) return;
            var dealt = Mathf.Max(0, healthBefore - victim.Vitals.Health);
            if (dealt == 0) return;
            var lifesteal = Sum(attacker, "lifeSteal");
            if (lifesteal > 0) attacker.Vitals.Heal(Mathf.RoundToInt(dealt * lifesteal));
            ApplyTimedDamage(victim, attacker, deferredDamage, poisonDuration, parasiteDuration);
            AddDamageStatus(victim, attacker, DecayStatusId, decayDamage, decayDuration);
            ApplyDazzle(victim, attacker);
            var tasteDuration = Maximum(attacker, "tasteDuration");
            if (tasteDuration > 0) StatusApi.Apply(attacker, TasteOfBloodStatusId, tasteDuration, attacker);
            var temporaryDuration = Maximum(attacker, "temporaryHealthDuration");
            if (temporaryDuration <= 0) return;
            // Health gain happens only on a fresh activation; a hit while Brawler is active only
            // extends the timer. previousMaximum is read before the timer is set. Example: maximum
            // 100 rising to 150 at 80 health gives min(150, 80 + 150 − 100) = 130.
            var wasActive = BrawlerUntil.GetValueOrDefault(attacker.ObjectId) > Time.time;
            var previousMaximum = MaxHealth(attacker);
            BrawlerUntil[attacker.ObjectId] = Time.time + temporaryDuration;
            if (!wasActive) attacker.Vitals._syncedHealth.Value = Mathf.Min(MaxHealth(attacker), attacker.Vitals.Health + MaxHealth(attacker) - previousMaximum);
        }

        /// <summary>
        /// Resets all timers and statuses, for example between matches.
        /// </summary>
        internal static void Clear()
        {
            BrawlerUntil.Clear();
            SlowedUntil.Clear();
            ClearStatuses();
        }

        /// <summary>
        /// Checks the pure helpers against fixed worked numbers and throws with the computed values
        /// if any disagree.
        /// </summary>
        internal static void Validate()
        {
            var damaged = HealthAfterDamage(180, 20, 180);
            var healed = HealthAfterHeal(160, 75, 180);
            var split = SplitDamage(70, 3);
            var unsplit = SplitDamage(70, 0);
            var ticks = DistributeDamage(2, 12);
            var above = IsAbovePristineThreshold(451, 500, 0.9f);
            var atBoundary = IsAbovePristineThreshold(450, 500, 0.9f);
            if (damaged != 160 || healed != 180 ||
                ScaledDamage(1, 0.1f) != 1 || ScaledDamage(0, 1) != 0 ||
                split != (6, 64) || unsplit != (70, 0) || ticks.Sum() != 2 || ticks.Count(value => value > 0) != 2 || !above || atBoundary || DamageTypeFor(PoisonStatusId) != PoisonDamageType || !IsStatusDamageType(LifestealerDamageType) || IsStatusDamageType((DamageType)1))
                throw new InvalidOperationException("Player upgrade effect validation failed: " +
                    $"damage={damaged}, healing={healed}, split={split}, unsplit={unsplit}, above={above}, boundary={atBoundary}.");
        }
        /// <summary>
        /// Uses the absolute value, so negative damage still lowers health.
        /// </summary>
        internal static int HealthAfterDamage(int health, int damage, int maximum)
            => Mathf.Clamp(health - Mathf.Abs(damage), 0, maximum);
        /// <summary>
        /// Truncates toward zero but never turns a nonzero amount into zero: 1 × 0.1 gives 1, and
        /// −3 × 0.1 gives −1.
        /// </summary>
        internal static int ScaledDamage(int amount, float multiplier)
        {
            if (amount == 0) return 0;
            var scaled = (int)(amount * multiplier);
            return scaled != 0 ? scaled : Math.Sign(amount);
        }
        internal static int HealthAfterHeal(int health, int healing, int maximum)
            => Mathf.Clamp(health + Mathf.Abs(healing), 0, maximum);
        /// <summary>
        /// Elapsed time comes from the status' full and remaining duration. At 0.5 seconds elapsed,
        /// 0.5 mod 0.45 = 0.05, which is under 0.15, so the player is stunned. At 0.3 seconds they
        /// are not.
        /// </summary>
        internal static bool IsStunned(Player player)
        {
            if (!player || !StatusApi.TryGet(player, DazzleStatusId, out var status)) return false;
            var elapsed = status.Duration - status.Remaining;
            return elapsed % DazzlePulseInterval < DazzlePulseDuration;
        }
        /// <summary>
        /// Unsigned wraparound makes any type below 200 a huge value, so only 200 to 203 pass.
        /// </summary>
        internal static bool IsStatusDamageType(DamageType type)
            => (uint)type - 200 <= 3;
        /// <summary>
        /// Returns false for ordinary damage types so the caller can handle them itself. Status
        /// types always return true. The sound plays for everyone, but the tinted number is skipped
        /// on the target's own client.
        /// </summary>
        internal static bool TryShowStatusDamageNumber(Player target, Vector3 position, int damage, DamageType type)
        {
            if (!TryGetStatusColor(type, out var color)) return false;
            if (!target || damage <= 0) return true;
            AudioManager.PlayRandomPlayerClip("TakeDamage_0", 1, 5, target, false, AudioDistance.Global, 0.5f, 0.1f);
            if (target.Owner.IsLocalClient) return true;
            _pendingDamageNumberColor = color;
            // The finally block resets the color even if AddDamageNumber throws, so later ordinary
            // numbers are not tinted.
            try { PlayerUI.AddDamageNumber(position, damage, target.Vitals.Health <= 0); }
            finally { _pendingDamageNumberColor = null; }
            return true;
        }
        internal static void ColorPendingDamageNumber(IReadOnlyList<TextMeshProUGUI> texts, int index)
        {
            // Ignores calls outside a status number and out-of-range indexes.
            if (_pendingDamageNumberColor is not { } color || index < 0 || index >= texts.Count) return;
            texts[index].color = color;
        }

        /// <summary>
        /// Decimal avoids float error at the boundary: 450 is not above 500 × 0.9, but 451 is. A
        /// zero threshold disables pristine health.
        /// </summary>
        private static bool IsAbovePristineThreshold(int health, int maximum, float threshold)
            => threshold > 0 && health > maximum * (decimal)threshold;
        /// <summary>
        /// Immediate damage is one tick's share, rounded up, and the rest is deferred. 70 over 3
        /// seconds gives (6, 64). A zero duration returns the damage unchanged.
        /// </summary>
        private static (int Immediate, int Deferred) SplitDamage(int damage, float duration)
        {
            if (duration <= 0) return (damage, 0);
            var ticks = Mathf.Max(1, Mathf.CeilToInt(duration / DamageTickInterval));
            var immediate = Mathf.Max(1, Mathf.CeilToInt(damage / (float)ticks));
            return (immediate, Mathf.Max(0, damage - immediate));
        }

        /// <summary>
        /// Summed stunPulseCount is rounded and capped at 30. Duration covers the last pulse: 3
        /// pulses with interval 0.45 and pulse 0.15 give 2 × 0.45 + 0.15 = 1.05 seconds.
        /// </summary>
        private static void ApplyDazzle(Player victim, Player attacker)
        {
            var pulses = Mathf.Clamp(Mathf.RoundToInt(Sum(attacker, "stunPulseCount")), 0, 30);
            if (pulses == 0)
                return;
            var pulseDuration = Maximum(attacker, "stunPulseDuration");
            var interval = Maximum(attacker, "stunPulseInterval");
            StatusApi.Apply(victim, DazzleStatusId, (pulses - 1) * interval + pulseDuration, attacker);
        }

        /// <summary>
        /// Splits deferred damage in proportion to the durations, and parasite takes the remainder
        /// so the total is kept. 64 with poison 3 and parasite 1 gives 48 and 16. A zero-length
        /// side is skipped by AddDamageStatus.
        /// </summary>
        private static void ApplyTimedDamage(Player victim, Player attacker, int damage, float poisonDuration, float parasiteDuration)
        {
            var duration = poisonDuration + parasiteDuration;
            if (damage <= 0 || duration <= 0) return;
            var poison = parasiteDuration <= 0 ? damage : Mathf.RoundToInt(damage * poisonDuration / duration);
            AddDamageStatus(victim, attacker, PoisonStatusId, poison, poisonDuration);
            AddDamageStatus(victim, attacker, ParasiteStatusId, damage - poison, parasiteDuration);
        }

        /// <summary>
        /// Each hit adds its own contribution with its own tick count. The displayed status
        /// duration is never shortened by a shorter new hit.
        /// </summary>
        private static void AddDamageStatus(Player victim, Player attacker, string statusId, int damage, float duration)
        {
            if (damage <= 0 || duration <= 0) return;
            var visibleDuration = duration;
            if (StatusApi.TryGet(victim, statusId, out var status)) visibleDuration = Mathf.Max(duration, status.Remaining);
            var key = new DamageStatusKey(victim.ObjectId, statusId);
            if (!PendingDamage.TryGetValue(key, out var pending)) PendingDamage[key] = pending = new List<DamageContribution>();
            pending.Add(new DamageContribution(attacker, damage, Mathf.Max(1, Mathf.CeilToInt(duration / DamageTickInterval))));
            StatusApi.Apply(victim, statusId, visibleDuration, attacker);
        }

        /// <summary>
        /// Iterates backwards so RemoveAt keeps earlier indexes valid. Each contribution pays
        /// ceil(remaining/ticks): 64 over 12 ticks pays 6, leaving 58 over 11. Its source is healed
        /// by the health actually lost. One combined number is shown, and the status is removed
        /// once nothing is queued.
        /// </summary>
        private static void TickDamage(StatusContext context, string statusId)
        {
            var key = new DamageStatusKey(context.Target.ObjectId, statusId);
            if (!PendingDamage.TryGetValue(key, out var pending)) return;
            var before = context.Target.Vitals.Health;
            for (var i = pending.Count - 1; i >= 0; i--)
            {
                var contribution = pending[i];
                if (contribution.RemainingDamage <= 0 || contribution.RemainingTicks <= 0)
                {
                    pending.RemoveAt(i);
                    continue;
                }
                var tickDamage = DamageForTick(contribution.RemainingDamage, contribution.RemainingTicks);
                var healthBefore = context.Target.Vitals.Health;
                context.Target.Vitals.TakeDamage(tickDamage, Vector3.zero, Vector3.zero, true);
                HealSource(contribution.Source, healthBefore - context.Target.Vitals.Health);
                var remaining = contribution.RemainingDamage - tickDamage;
                if (remaining <= 0 || contribution.RemainingTicks <= 1) pending.RemoveAt(i);
                else pending[i] = contribution with { RemainingDamage = remaining, RemainingTicks = contribution.RemainingTicks - 1 };
                // Stops after a kill so later contributions are kept in the queue rather than
                // spent on a dead target.
                if (context.Target.Dying.IsDead) break;
            }
            ShowDamageTick(context.Target, statusId, before - context.Target.Vitals.Health);
            if (pending.Count == 0) StatusApi.Remove(context.Target, statusId);
        }

        /// <summary>
        /// Rounding up front-loads damage so the last tick never needs to exceed earlier ones.
        /// </summary>
        private static int DamageForTick(int remainingDamage, int remainingTicks)
            => remainingDamage <= 0 || remainingTicks <= 0 ? 0 : Mathf.CeilToInt(remainingDamage / (float)remainingTicks);
        /// <summary>
        /// Spreads damage over ticks the way TickDamage does. Validate checks that 2 over 12 gives
        /// [1, 1, 0, …].
        /// </summary>
        private static int[] DistributeDamage(int damage, int ticks)
        {
            var result = new int[Mathf.Max(0, ticks)];
            for (var tick = 0; tick < result.Length && damage > 0; tick++)
            {
                result[tick] = DamageForTick(damage, result.Length - tick);
                damage -= result[tick];
            }
            return result;
        }
        /// <summary>
        /// Applies the source's lifesteal to damage over time as well as to direct hits.
        /// </summary>
        private static void HealSource(Player source, int dealt)
        {
            if (!source || dealt <= 0) return;
            var lifesteal = Sum(source, "lifeSteal");
            if (lifesteal > 0) source.Vitals.Heal(Mathf.RoundToInt(dealt * lifesteal));
        }

        /// <summary>
        /// Reapplies Lifestealer to any living target with at most one damage tick interval left,
        /// crediting the first player found in range. Actual drain is decided per tick by
        /// TickLifestealer.
        /// </summary>
        private static void RefreshLifestealerStatuses()
        {
            foreach (var target in PlayerManager.Players)
            {
                if (!target || target.Dying.IsDead || StatusApi.TryGet(target, LifestealerStatusId, out var existing) && existing.Remaining > DamageTickInterval) continue;
                foreach (var attacker in PlayerManager.Players)
                    if (IsLifestealerInRange(attacker, target))
                    {
                        StatusApi.Apply(target, LifestealerStatusId, LifestealerStatusDuration, attacker);
                        break;
                    }
            }
        }
        /// <summary>
        /// Every player in range drains round(proximityDrainPerSecond × 0.5), at least 1.
        /// Mathf.RoundToInt rounds halves to even, so 5 per second gives 2. Each source heals by
        /// the health actually removed.
        /// </summary>
        private static void TickLifestealer(StatusContext context)
        {
            var before = context.Target.Vitals.Health;
            foreach (var source in PlayerManager.Players)
            {
                if (!IsLifestealerInRange(source, context.Target)) continue;
                var drain = Mathf.Max(1, Mathf.RoundToInt(Sum(source, "proximityDrainPerSecond") * LifestealerTickInterval));
                var healthBefore = context.Target.Vitals.Health;
                context.Target.Vitals.TakeDamage(drain, Vector3.zero, Vector3.zero, true);
                source.Vitals.Heal(healthBefore - context.Target.Vitals.Health);
                if (context.Target.Dying.IsDead) break;
            }
            ShowDamageTick(context.Target, LifestealerStatusId, before - context.Target.Vitals.Health);
        }

        /// <summary>
        /// Reports the tick through ObserverHit with the status' damage type, one unit above the
        /// target, so the number can be recognised and tinted.
        /// </summary>
        private static void ShowDamageTick(Player target, string statusId, int damage)
        {
            if (!target || !target.Transform || damage <= 0) return;
            target.Vitals.ObserverHit(null, target.Transform.position + Vector3.up, Vector3.zero, damage, DamageTypeFor(statusId));
        }
        /// <summary>
        /// Unknown ids map to type 0, which IsStatusDamageType rejects.
        /// </summary>
        private static DamageType DamageTypeFor(string statusId) => statusId switch
        {
            PoisonStatusId => PoisonDamageType,
            ParasiteStatusId => ParasiteDamageType,
            DecayStatusId => DecayDamageType,
            LifestealerStatusId => LifestealerDamageType,
            _ => 0
        };
        /// <summary>
        /// Color is default for non-status types, and the result still comes from
        /// IsStatusDamageType.
        /// </summary>
        private static bool TryGetStatusColor(DamageType type, out Color color)
        {
            color = type switch
            {
                PoisonDamageType => PoisonColor,
                ParasiteDamageType => ParasiteColor,
                DecayDamageType => DecayColor,
                LifestealerDamageType => LifestealerColor,
                _ => default
            };
            return IsStatusDamageType(type);
        }
        /// <summary>
        /// Uses the source's largest proximityDrainRange and compares squared distances; self, dead
        /// players and a zero range never count.
        /// </summary>
        private static bool IsLifestealerInRange(Player source, Player target)
        {
            if (!source || !target || source == target || source.Dying.IsDead || target.Dying.IsDead) return false;
            var range = Maximum(source, "proximityDrainRange");
            return range > 0 && (source.Transform.position - target.Transform.position).sqrMagnitude <= range * range;
        }
        /// <summary>
        /// Duration per stack times stacks; 0 without a player, a selected weapon or a resolved
        /// upgrade.
        /// </summary>
        private static float UpgradeDuration(Player player, string upgradeId)
        {
            var weapon = LobbyNetwork.SelectedWeapon();
            if (!player || !weapon || !UpgradeApi.State.TryResolve("LanvoRo.GameModeRounds/match", player, weapon, upgradeId, out var resolved)) return 0;
            return resolved.GetFloat("damageOverTimeDuration") * resolved.Stacks;
        }
        /// <summary>
        /// Every peer drops queued damage, but only the server removes the statuses themselves.
        /// </summary>
        private static void ClearStatuses()
        {
            PendingDamage.Clear();
            if (!InstanceFinder.IsServerStarted) return;
            foreach (var player in PlayerManager.Players)
                if (player) { StatusApi.Remove(player, DazzleStatusId); StatusApi.Remove(player, PoisonStatusId); StatusApi.Remove(player, ParasiteStatusId); StatusApi.Remove(player, DecayStatusId); StatusApi.Remove(player, TasteOfBloodStatusId); StatusApi.Remove(player, LifestealerStatusId); }
        }

        /// <summary>
        /// Needs a chase upgrade and movement input. Input is rotated into world space, and a
        /// living target counts if it lies in front (positive dot product) and a ray from one unit
        /// above the player hits no level geometry on the way.
        /// </summary>
        private static bool IsChasing(Player player)
        {
            if (Sum(player, "chaseSpeedMultiplier") <= 0 || player.Movement.Input.sqrMagnitude < .01f) return false;
            var direction = player.CurPlayerRot * new Vector3(player.Movement.Input.x, 0, player.Movement.Input.y);
            foreach (var target in PlayerManager.Players)
            {
                if (!target || target == player || target.Dying.IsDead) continue;
                var offset = target.Transform.position - player.Transform.position;
                if (offset.sqrMagnitude < .01f || Vector3.Dot(direction.normalized, offset.normalized) <= 0) continue;
                if (!Physics.Raycast(player.Transform.position + Vector3.up, offset.normalized, out _, offset.magnitude, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
                return true;
            }
            return false;
        }
        /// <summary>
        /// Positive largest value of the parameter.
        /// </summary>
        private static bool Has(Player player, string parameter) => Maximum(player, parameter) > 0;
        private static void ActivateBrawler(Player player)
        {
            var duration = Maximum(player, "temporaryHealthDuration");
            if (duration > 0) BrawlerUntil[player.ObjectId] = Time.time + duration;
        }
        /// <summary>
        /// Adds the parameter across all resolved upgrades; 0 when none define it.
        /// </summary>
        private static float Sum(Player player, string parameter)
        {
            var total = 0f;
            foreach (var resolved in ResolvedInAcquisitionOrder(player))
                if (resolved.Parameters.TryGetValue(parameter, out var value))
                    total += value;
            return total;
        }
        /// <summary>
        /// Largest value with a floor of 0, so negative values are ignored.
        /// </summary>
        private static float Maximum(Player player, string parameter)
        {
            var result = 0f;
            foreach (var resolved in ResolvedInAcquisitionOrder(player))
                if (resolved.Parameters.TryGetValue(parameter, out var value))
                    result = Mathf.Max(result, value);
            return result;
        }
        /// <summary>
        /// Yields nothing outside the mode or without a selected weapon, so every helper falls back
        /// to neutral values.
        /// </summary>
        private static IEnumerable<ResolvedUpgrade> ResolvedInAcquisitionOrder(Player player)
        {
            var weapon = LobbyNetwork.SelectedWeapon();
            if (!Plugin.IsModeActive || !player || !weapon) yield break;
            foreach (var upgradeId in UpgradeAcquisitionOrder.For(player, weapon))
                if (UpgradeApi.State.TryResolve("LanvoRo.GameModeRounds/match", player, weapon, upgradeId, out var resolved))
                    yield return resolved;
        }
        /// <summary>
        /// Key into PendingDamage: one queue per target and status.
        /// </summary>
        private readonly record struct DamageStatusKey(int TargetObjectId, string StatusId);
        /// <summary>
        /// Queued deferred damage from one hit, counted down by TickDamage.
        /// </summary>
        private readonly record struct DamageContribution(Player Source, int RemainingDamage, int RemainingTicks);
    }
}
