/*
 * Defines the FishNet broadcast for a fired volley and the projectile settings it carries. Clamped
 * holds every value to a range, and HasEffects reports whether a profile changes anything.
 */
using FishNet.Broadcast;
using UnityEngine;
namespace GameModeRounds
{
    /// <summary>
    /// Sent as one byte; Clamped keeps only these three bits.
    /// </summary>
    [System.Flags]
    internal enum RoundProjectileFlags : byte { None = 0, Homing = 1, Big = 2, TargetAfterBounce = 4 }
    /// <summary>
    /// Describes a volley by its owner object id, its first projectile id, its projectile count and
    /// the profile they share.
    /// </summary>
    internal readonly record struct RoundShotBroadcast(
        int OwnerObjectId,
        uint FirstProjectileId,
        ushort ProjectileCount,
        RoundProjectileProfile Profile) : IBroadcast;
    internal readonly record struct RoundProjectileProfile(
        RoundProjectileFlags Flags,
        float SizeMultiplier,
        float HomingRange,
        float HomingMinimumDot,
        float HomingTurnSpeed,
        float ForceMultiplier,
        float DamageGrowthPerSecond,
        int BounceCount,
        float BounceSpeedMultiplier,
        float BounceDamageBonus,
        int BounceDamageCap,
        uint EffectColor)
    {
        /// <summary>
        /// Drops unknown flag bits and bounds each number to a fixed range; a nonzero color gets
        /// its low byte set to 0xFF, while zero stays zero.
        /// </summary>
        internal RoundProjectileProfile Clamped() => this with
        {
            Flags = Flags & (RoundProjectileFlags.Homing | RoundProjectileFlags.Big |
                             RoundProjectileFlags.TargetAfterBounce),
            SizeMultiplier = Mathf.Clamp(SizeMultiplier, 1f, 100f),
            HomingRange = Mathf.Clamp(HomingRange, 0f, 250f),
            HomingMinimumDot = Mathf.Clamp(HomingMinimumDot, -1f, 1f),
            HomingTurnSpeed = Mathf.Clamp(HomingTurnSpeed, 0f, 360f),
            ForceMultiplier = Mathf.Clamp(ForceMultiplier, .01f, 100f),
            DamageGrowthPerSecond = Mathf.Clamp(DamageGrowthPerSecond, 0f, 100f),
            BounceCount = Mathf.Clamp(BounceCount, 0, 100),
            BounceSpeedMultiplier = Mathf.Clamp(BounceSpeedMultiplier, .01f, 1f),
            BounceDamageBonus = Mathf.Clamp(BounceDamageBonus, 0f, 100f),
            BounceDamageCap = Mathf.Clamp(BounceDamageCap, 0, 100),
            EffectColor = EffectColor == 0 ? 0u : EffectColor | 0xFFu,
        };
        /// <summary>
        /// Size, homing values and bounce speed or damage settings alone do not make this true.
        /// </summary>
        internal bool HasEffects =>
            Flags != 0 || !Mathf.Approximately(ForceMultiplier, 1f) ||
            DamageGrowthPerSecond > 0f || BounceCount > 0 || EffectColor != 0;
    }
    /// <summary>
    /// As a record struct it compares by value, so equal owner and projectile ids make equal keys.
    /// </summary>
    internal readonly record struct RoundProjectileKey(
        int OwnerObjectId,
        uint ProjectileId);
}
