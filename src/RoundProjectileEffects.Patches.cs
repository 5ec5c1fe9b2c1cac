/*
 * Harmony patches on the ProjectileManager add the round mode's projectile effects. Before
 * AddProjectile or AddProjectiles runs, the prefix notes how many projectiles of that type already
 * exist. For local shots taken while the mode is active, it then takes a profile from the weapon,
 * scales the outgoing velocities, schedules bursts and, if the profile has effects, sends the
 * shot. Each postfix registers the projectiles appended after the noted index. The other patches
 * run per-tick updates before FixedUpdate, widen the scan radius and drawn scale by each
 * projectile's size, and let a bounce replace the normal Hit.
 */
using FishNet.Object;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;
using UpgradeCore;

namespace GameModeRounds
{
    internal sealed class RoundShotPatchState
    {
        /// <summary>
        /// Count of the type's projectile list taken before the original method runs, so entries
        /// from this index on are the ones the call appended.
        /// </summary>
        internal int FirstNewIndex;
    }

    [HarmonyPatch(typeof(ProjectileManager), nameof(ProjectileManager.AddProjectile))]
    internal static class RoundAddProjectilePatch
    {
        private static void Prefix(
            ProjectileManager __instance,
            Player owner,
            WeaponInfo weaponInfo,
            bool isLocal,
            Vector3 pos,
            ref Vector3 velocity,
            bool fromNpc,
            out RoundShotPatchState __state)
        {
            // Created before the early returns so the postfix always has a valid index, even when
            // the mode is off or the shot is ignored.
            __state = new()
            {
                FirstNewIndex = __instance.GetType(weaponInfo.ProjectileType).Projectiles.Count
            };
            // Shots made while RoundProjectileEffects reports a burst being emitted are left
            // alone, so they neither schedule further bursts nor send another shot.
            if (!Plugin.IsModeActive || RoundProjectileEffects.IsEmittingBurst) return;
            if (!isLocal || fromNpc || !weaponInfo.Weapon) return;
            var profile = RoundProjectileEffects.Capture(
                weaponInfo.Weapon,
                out var speedScale);
            // Velocity is passed by ref, so the original spawns with the scaled value and the
            // bursts below get it too; speedScale 1.5 turns (0, 0, 20) into (0, 0, 30).
            velocity *= speedScale;
            RoundProjectileEffects.ScheduleBursts(
                __instance,
                owner,
                weaponInfo,
                pos,
                [velocity],
                profile);
            // The id is read before the original adds the projectile, and the count is 1 because
            // this call spawns a single projectile.
            if (profile.HasEffects)
                RoundProjectileEffects.SendShot(
                    owner,
                    RoundProjectileEffects.NextProjectileId(__instance),
                    1,
                    profile);
        }

        private static void Postfix(
            ProjectileManager __instance,
            WeaponInfo weaponInfo,
            RoundShotPatchState __state)
        {
            RoundProjectileEffects.RegisterNew(__instance, weaponInfo, __state.FirstNewIndex);
        }
    }

    [HarmonyPatch(typeof(ProjectileManager), nameof(ProjectileManager.AddProjectiles))]
    internal static class RoundAddProjectilesPatch
    {
        private static void Prefix(
            ProjectileManager __instance,
            Player owner,
            WeaponInfo weaponInfo,
            bool isLocal,
            Vector3 pos,
            ref Vector3[] velocities,
            out RoundShotPatchState __state)
        {
            __state = new()
            {
                FirstNewIndex = __instance.GetType(weaponInfo.ProjectileType).Projectiles.Count
            };
            if (!Plugin.IsModeActive || RoundProjectileEffects.IsEmittingBurst) return;
            if (!isLocal || !weaponInfo.Weapon || velocities == null || velocities.Length == 0) return;
            var profile = RoundProjectileEffects.Capture(
                weaponInfo.Weapon,
                out var speedScale);
            // Scaled in place; because the array is passed by ref, the original method spawns with
            // these values.
            for (var i = 0; i < velocities.Length; i++)
                velocities[i] *= speedScale;
            RoundProjectileEffects.ScheduleBursts(
                __instance,
                owner,
                weaponInfo,
                pos,
                (Vector3[])velocities.Clone(),
                profile);
            if (profile.HasEffects)
                RoundProjectileEffects.SendShot(
                    owner,
                    RoundProjectileEffects.NextProjectileId(__instance),
                    velocities.Length,
                    profile);
        }

        private static void Postfix(
            ProjectileManager __instance,
            WeaponInfo weaponInfo,
            RoundShotPatchState __state)
        {
            RoundProjectileEffects.RegisterNew(__instance, weaponInfo, __state.FirstNewIndex);
        }
    }

    [HarmonyPatch(typeof(ProjectileManager), nameof(ProjectileManager.FixedUpdate))]
    internal static class RoundProjectileUpdatePatch
    {
        private static void Prefix(ProjectileManager __instance)
        {
            RoundProjectileEffects.Update(__instance);
        }
    }

    [HarmonyPatch(typeof(ProjectileManager), "UpdateProjectileScan")]
    internal static class RoundProjectileCollisionPatch
    {
        private static void Prefix(
            Projectile projectile,
            ProjectileType type,
            out float __state)
        {
            // WidthRadius lives on the ProjectileType shared by every projectile of that type, so
            // the original is saved and restored in the postfix; radius 0.1 with size 2 becomes
            // 0.2 for this scan only.
            __state = type.WidthRadius;
            type.WidthRadius *= RoundProjectileEffects.SizeOf(projectile);
        }

        private static void Postfix(ProjectileType type, float __state)
        {
            type.WidthRadius = __state;
        }
    }

    [HarmonyPatch(typeof(ProjectileManager), nameof(ProjectileManager.MatrixFromProjectile))]
    internal static class RoundProjectileVisualPatch
    {
        private static void Postfix(Projectile projectile, ref Matrix4x4 __result)
        {
            var size = RoundProjectileEffects.SizeOf(projectile);
            // A size near 1 keeps the original matrix; otherwise it is rebuilt with the same
            // position and rotation and its scale multiplied by size.
            if (!Mathf.Approximately(size, 1f))
                __result = Matrix4x4.TRS(
                    __result.GetPosition(),
                    __result.rotation,
                    __result.lossyScale * size);
            // When DrawColored returns false, the possibly resized matrix is returned unchanged.
            if (!RoundProjectileEffects.DrawColored(projectile, __result)) return;
            // Keep normal tracer lighting/state, but hide the uncolored copy.
            __result = Matrix4x4.TRS(
                Vector3.down * 10000f,
                __result.rotation,
                __result.lossyScale);
        }
    }

    [HarmonyPatch(typeof(ProjectileManager), "Hit")]
    internal static class RoundProjectileBouncePatch
    {
        private static bool Prefix(
            Projectile projectile,
            ProjectileType type,
            RaycastHit hit)
        {
            // A Harmony prefix returning false skips the original Hit, so a successful bounce
            // replaces normal hit handling.
            return !RoundProjectileEffects.TryBounce(projectile, type, hit);
        }
    }
}
