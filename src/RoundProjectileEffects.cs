/*
 * Attaches upgrade-derived flight profiles (homing, size, bounces, damage growth, force, tint) to
 * individual projectiles and keeps them in step across the network. A profile is keyed by owner
 * object id plus projectile id. The shooter captures a profile, applies it locally and sends it to
 * the server, which checks ownership and relays it to authenticated clients. The profile and the
 * projectile can arrive in either order: Pending holds profiles that are still waiting for their
 * projectile, AwaitingProfile holds remote projectiles that are still waiting for their profile,
 * and Tracked holds the matched pairs. Update, per manager, fires queued bursts, drops dead
 * entries, regrows damage and steers homing shots. TryBounce handles ricochets. Initialize must
 * run before any shot message is serialized.
 */
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Channel = FishNet.Transporting.Channel;

namespace GameModeRounds;

internal static class RoundProjectileEffects
{
    /// <summary>
    /// Reads the manager's private "_nextId" field. ApplyShot keys a shot's projectiles as firstId
    /// + offset, so this value has to be read before the projectiles are added.
    /// </summary>
    private static readonly AccessTools.FieldRef<ProjectileManager, uint> NextId =
        AccessTools.FieldRefAccess<ProjectileManager, uint>("_nextId");

    /// <summary>
    /// Profiles whose projectile has not been registered yet. Only RegisterNew or Clear removes
    /// entries.
    /// </summary>
    private static readonly Dictionary<RoundProjectileKey, RoundProjectileProfile> Pending = new();
    /// <summary>
    /// Remote projectiles registered before their profile arrived. ApplyShot promotes them to
    /// Tracked, and CleanupAwaiting drops them once they leave the manager.
    /// </summary>
    private static readonly Dictionary<RoundProjectileKey, Projectile> AwaitingProfile = new();
    /// <summary>
    /// Projectiles paired with a profile. The record also keeps the base damage and spawn time, so
    /// damage is recomputed from a fixed base each update instead of compounding.
    /// </summary>
    private static readonly Dictionary<RoundProjectileKey, TrackedProjectile> Tracked = new();
    private static readonly List<ScheduledBurst> ScheduledBursts = new();
    /// <summary>
    /// The same delegate instances are passed to both RegisterBroadcast and UnregisterBroadcast.
    /// </summary>
    private static readonly Action<RoundShotBroadcast, Channel> ClientShotHandler = OnClientShot;
    private static readonly Action<NetworkConnection, RoundShotBroadcast, Channel> ServerShotHandler = OnServerShot;
    /// <summary>
    /// One shared block, cleared before every draw, so a tint from one projectile never carries
    /// over to the next.
    /// </summary>
    private static readonly MaterialPropertyBlock ColorProperties = new();
    /// <summary>
    /// Both _BaseColor and _Color are set, so the tint reaches materials that use either property
    /// name.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    /// <summary>
    /// These flags keep each side from registering twice and ensure only registered handlers are
    /// unregistered.
    /// </summary>
    private static bool _clientRegistered;
    private static bool _serverRegistered;
    /// <summary>
    /// True while a queued burst re-fires the weapon. ScheduleBursts checks it so burst shots never
    /// schedule further bursts.
    /// </summary>
    private static bool _emittingBurst;

    /// <summary>
    /// BouncesUsed counts ricochets so far and is compared with Profile.BounceCount in TryBounce.
    /// </summary>
    private readonly record struct TrackedProjectile(Projectile Projectile,
        RoundProjectileProfile Profile, int BaseDamage, float SpawnedAt, int BouncesUsed);

    /// <summary>
    /// One queued repeat of a shot. Position and Velocities from the original shot are reused for
    /// every repeat, and RemainingShots counts down to removal.
    /// </summary>
    private readonly record struct ScheduledBurst(ProjectileManager Manager, Player Owner,
        WeaponInfo WeaponInfo, Vector3 Position, Vector3[] Velocities,
        RoundProjectileProfile Profile, int RemainingShots, float Interval, float DueAt);

    internal const float BaseSpeedMultiplier = 0.1f;
    /// <summary>
    /// Checked both when sending and on the server, which also keeps the count inside the ushort
    /// field of the message.
    /// </summary>
    private const int MaximumProjectilesPerShot = 192;
    /// <summary>
    /// A dot of -0.25 lets homing pick targets up to about 104 degrees off the current heading.
    /// </summary>
    private const float MinimumForwardDot = -0.25f;
    internal static bool IsEmittingBurst => _emittingBurst;

    /// <summary>
    /// Installs the custom writer and reader for the shot message. It must run before any message
    /// is sent or received.
    /// </summary>
    internal static void Initialize()
    {
        GenericWriter<RoundShotBroadcast>.SetWrite(WriteShot);
        GenericReader<RoundShotBroadcast>.SetRead(ReadShot);
    }

    /// <summary>
    /// Safe to call repeatedly. Each side registers once, and only when its manager exists.
    /// </summary>
    internal static void Register()
    {
        if (!_clientRegistered && InstanceFinder.ClientManager)
        {
            InstanceFinder.ClientManager.RegisterBroadcast<RoundShotBroadcast>(ClientShotHandler);
            _clientRegistered = true;
        }
        if (!_serverRegistered && InstanceFinder.ServerManager)
        {
            InstanceFinder.ServerManager.RegisterBroadcast<RoundShotBroadcast>(ServerShotHandler, true);
            _serverRegistered = true;
        }
    }

    /// <summary>
    /// Unregisters only the handlers that were registered, then empties all tracking state.
    /// </summary>
    internal static void Reset()
    {
        if (_clientRegistered && InstanceFinder.ClientManager)
            InstanceFinder.ClientManager.UnregisterBroadcast<RoundShotBroadcast>(ClientShotHandler);
        if (_serverRegistered && InstanceFinder.ServerManager)
            InstanceFinder.ServerManager.UnregisterBroadcast<RoundShotBroadcast>(ServerShotHandler);
        _clientRegistered = false;
        _serverRegistered = false;
        Clear();
    }

    internal static void Clear()
    {
        Pending.Clear();
        AwaitingProfile.Clear();
        Tracked.Clear();
        ScheduledBursts.Clear();
        _emittingBurst = false;
    }

    /// <summary>
    /// Builds the profile and the flight-speed multiplier from the weapon's upgrades. Homing range
    /// and turn stay 0 without the homing upgrade, and a range of 0 makes NearestEnemy find
    /// nothing.
    /// </summary>
    internal static RoundProjectileProfile Capture(Weapon weapon, out float speedMultiplier)
    {
        var flags = RoundProjectileFlags.None;
        float size = 1f, range = 0f, turn = 0f;
        if (WeaponUpgradeEffects.TryResolve(weapon, "LanvoRo.GameModeRounds/homing-bullets",
                out var homing))
        {
            flags |= RoundProjectileFlags.Homing;
            range = homing.GetFloat("homingRange");
            turn = homing.GetFloat("homingTurnSpeed");
        }
        if (WeaponUpgradeEffects.TargetsAfterBounce(weapon))
            flags |= RoundProjectileFlags.TargetAfterBounce;
        // Tune the shared flight speed only. BaseWeapon.Shoot also multiplies
        // BulletForce by this value, so scaling both would change impact force.
        speedMultiplier = BaseSpeedMultiplier *
            WeaponUpgradeEffects.ProjectileSpeedMultiplier(weapon);
        if (WeaponUpgradeEffects.TryResolve(weapon, "LanvoRo.GameModeRounds/big-bullet", out var big))
        {
            flags |= RoundProjectileFlags.Big;
            // Size compounds per stack and is clamped to 1..100. For example, a multiplier of 1.5
            // with 2 stacks gives 2.25.
            size = Mathf.Clamp(Mathf.Pow(big.GetFloat("projectileSizeMultiplier"), big.Stacks), 1f, 100f);
        }
        var bounce = WeaponUpgradeEffects.ProjectileBounces(weapon);
        return new RoundProjectileProfile(flags, size, range, MinimumForwardDot, turn,
            WeaponUpgradeEffects.ProjectileForceMultiplier(weapon),
            WeaponUpgradeEffects.ProjectileDamageGrowthPerSecond(weapon),
            bounce.Count, bounce.SpeedMultiplier,
            bounce.DamageBonusPerBounce, bounce.DamageCap, EffectColor(weapon));
    }

    /// <summary>
    /// Drops counts outside 1..192 without a message. The shot is applied locally before
    /// broadcasting because OnClientShot ignores the echo of the local player's own shots.
    /// </summary>
    internal static void SendShot(Player owner, uint firstId, int count,
        RoundProjectileProfile profile)
    {
        if (!owner || count <= 0 || count > MaximumProjectilesPerShot ||
            !InstanceFinder.ClientManager) return;
        var message = new RoundShotBroadcast(owner.ObjectId, firstId,
            (ushort)count, profile.Clamped());
        ApplyShot(message);
        InstanceFinder.ClientManager.Broadcast(message, Channel.Reliable);
    }

    /// <summary>
    /// Scans the projectiles appended to this type's list from firstNewIndex onward. A local
    /// projectile with no pending profile stays untracked. A remote one waits in AwaitingProfile
    /// for its message.
    /// </summary>
    internal static void RegisterNew(ProjectileManager manager, WeaponInfo weaponInfo,
        int firstNewIndex)
    {
        var projectiles = manager.GetType(weaponInfo.ProjectileType).Projectiles;
        for (int i = firstNewIndex; i < projectiles.Count; i++)
        {
            var projectile = projectiles[i];
            // Ownerless projectiles are skipped because the key needs the owner's object id.
            if (!projectile.Owner) continue;
            var key = new RoundProjectileKey(projectile.Owner.ObjectId, projectile.Id);
            if (Pending.Remove(key, out var profile))
                Tracked[key] = Track(projectile, profile);
            else if (!projectile.IsLocal)
                AwaitingProfile[key] = projectile;
        }
    }

    // GetTrackerLayersWobble multiplies its base position by this value. Scaling
    // only the visual model keeps the authoritative collider and muzzle/impact
    // queries at their normal positions.
    internal static float SizeOf(Projectile projectile)
    {
        // Untracked projectiles report 1, meaning normal size.
        if (!projectile.Owner) return 1f;
        return Tracked.TryGetValue(
            new RoundProjectileKey(projectile.Owner.ObjectId, projectile.Id), out var item)
            ? item.Profile.SizeMultiplier : 1f;
    }

    /// <summary>
    /// Returns false when the caller should draw normally: the projectile is untracked, has no tint
    /// (EffectColor 0), or its mesh part is not found. Otherwise it draws the mesh with the tint.
    /// </summary>
    internal static bool DrawColored(Projectile projectile, Matrix4x4 matrix)
    {
        if (!projectile.Owner) return false;
        if (!Tracked.TryGetValue(
                new RoundProjectileKey(projectile.Owner.ObjectId, projectile.Id), out var item) ||
            item.Profile.EffectColor == 0 || !ProjectileManager.Instance) return false;
        var type = ProjectileManager.Instance.GetType(projectile.TypeId);
        if (!InstanceManager._instanceTypeDic.TryGetValue(type.MeshInstance, out var part)) return false;
        Color color = UnpackColor(item.Profile.EffectColor);
        ColorProperties.Clear();
        ColorProperties.SetColor(BaseColorId, color);
        ColorProperties.SetColor(ColorId, color);
        // Drawn without casting or receiving shadows.
        Graphics.DrawMesh(part.Mesh, matrix, part.Material, 0, null, 0,
            ColorProperties, ShadowCastingMode.Off, false);
        return true;
    }

    /// <summary>
    /// Fires due bursts first, then drops stale awaiting entries. It then walks Tracked, regrowing
    /// damage and steering homing shots. Removals are collected and applied after the loop because
    /// removing from a dictionary during enumeration throws.
    /// </summary>
    internal static void Update(ProjectileManager manager)
    {
        EmitScheduledBursts(manager);
        CleanupAwaiting(manager);
        if (Tracked.Count == 0) return;
        List<RoundProjectileKey> remove = null;
        foreach (var (key, tracked) in Tracked)
        {
            var projectile = tracked.Projectile;
            // A projectile missing from its type's list has finished, so its entry is dropped.
            if (!projectile.Owner || !manager.GetType(projectile.TypeId).Projectiles.Contains(projectile))
            {
                (remove ??= new List<RoundProjectileKey>()).Add(key);
                continue;
            }
            ApplyDamageEffects(tracked);
            if (!tracked.Profile.Flags.HasFlag(RoundProjectileFlags.Homing)) continue;
            var target = NearestEnemy(projectile, tracked.Profile);
            if (!target) continue;
            // The aim point is one unit above the target's transform origin.
            var desired = target.Transform.position + Vector3.up - projectile.Position;
            // The turn limit is degrees per second times the fixed step. For example, 360 at a
            // 0.02 s step gives about 0.126 rad, or 7.2 degrees, per update.
            projectile.Velocity = TurnTowards(projectile.Velocity, desired,
                tracked.Profile.HomingTurnSpeed * Mathf.Deg2Rad * Time.fixedDeltaTime);
        }
        if (remove != null)
            foreach (var key in remove) Tracked.Remove(key);
    }

    /// <summary>
    /// Same staleness test as Update, applied to projectiles that never received a profile.
    /// </summary>
    private static void CleanupAwaiting(ProjectileManager manager)
    {
        List<RoundProjectileKey> remove = null;
        foreach (var (key, projectile) in AwaitingProfile)
        {
            if (!projectile.Owner || !manager.GetType(projectile.TypeId).Projectiles.Contains(projectile))
                (remove ??= new List<RoundProjectileKey>()).Add(key);
        }
        if (remove != null)
            foreach (var key in remove) AwaitingProfile.Remove(key);
    }

    /// <summary>
    /// A startup self-check that throws if the constants, the clamping, the color round trip or the
    /// hit-effect choice do not match the expected values. A 0.1 rad turn from forward toward right
    /// must keep length 10 with positive x and z.
    /// </summary>
    internal static void Validate()
    {
        var directionWithoutUpgrades = TurnTowards(Vector3.forward * 10f, Vector3.right, BaseSpeedMultiplier);
        var clamped = new RoundProjectileProfile(
            (RoundProjectileFlags)255, 999f, -1f, -2f, 999f, 999f, -1f,
            999, -1f, 999f, 999, 1775061761u).Clamped();
        var clampedColor = UnpackColor(clamped.EffectColor);
        // big-bullet is not a hit effect, so the last hit effect in this list is dazzle.
        var resolvedEffect = LatestHitEffect(new[]
        {
            "LanvoRo.GameModeRounds/poison",
            "LanvoRo.GameModeRounds/big-bullet",
            "LanvoRo.GameModeRounds/dazzle"
        });
        if (!Mathf.Approximately(BaseSpeedMultiplier, 0.1f) ||
            !Mathf.Approximately(directionWithoutUpgrades.magnitude, 10f) ||
            directionWithoutUpgrades.x <= 0f || directionWithoutUpgrades.z <= 0f ||
            clamped.SizeMultiplier != 100f ||
            clamped.HomingRange != 0f || clamped.HomingMinimumDot != -1f ||
            clamped.HomingTurnSpeed != 360f || clamped.ForceMultiplier != 100f ||
            clamped.DamageGrowthPerSecond != 0f ||
            clamped.BounceCount != 100 ||
            clamped.BounceSpeedMultiplier != 0.01f ||
            clamped.BounceDamageBonus != 100f ||
            clamped.BounceDamageCap != 100 ||
            clamped.EffectColor != 1775062015u || clampedColor.r != 105 ||
            clampedColor.g != 205 || clampedColor.b != 75 || clampedColor.a != 255 ||
            resolvedEffect != "LanvoRo.GameModeRounds/dazzle")
            throw new InvalidOperationException("GameMode: Rounds projectile effect validation failed.");
    }

    /// <summary>
    /// Queues one entry that repeats the shot burst.Count times, with the first repeat due one
    /// interval from now. It is ignored while a burst is being emitted or when the weapon is gone.
    /// </summary>
    internal static void ScheduleBursts(ProjectileManager manager, Player owner,
        WeaponInfo weaponInfo, Vector3 position, Vector3[] velocities,
        RoundProjectileProfile profile)
    {
        if (_emittingBurst || !weaponInfo.Weapon) return;
        var burst = WeaponUpgradeEffects.ProjectileBurst(weaponInfo.Weapon);
        if (burst.Count <= 0) return;
        ScheduledBursts.Add(new ScheduledBurst(manager, owner, weaponInfo, position,
            velocities, profile, burst.Count, burst.Interval, Time.time + burst.Interval));
    }

    private static void EmitScheduledBursts(ProjectileManager manager)
    {
        for (int index = 0; index < ScheduledBursts.Count; index++)
        {
            var burst = ScheduledBursts[index];
            // Each manager only fires its own entries.
            if (burst.Manager != manager || burst.DueAt > Time.time) continue;
            // Cancels the burst if the owner is gone, the weapon is gone or held by someone else,
            // or the mode is inactive. index-- keeps the loop on the entry that moved into this
            // slot.
            if (!burst.Owner || !burst.WeaponInfo.Weapon ||
                burst.WeaponInfo.Weapon.Holder != burst.Owner || !Plugin.IsModeActive)
            {
                ScheduledBursts.RemoveAt(index--);
                continue;
            }
            // The profile is sent before the projectiles are added, so the ids taken from _nextId
            // match the ones the add calls are about to assign.
            SendShot(burst.Owner, NextProjectileId(manager), burst.Velocities.Length, burst.Profile);
            // finally clears the flag even if shooting throws, so later bursts are not blocked.
            try
            {
                _emittingBurst = true;
                burst.WeaponInfo.Weapon.ShootEffects(true);
                if (burst.Velocities.Length == 1)
                    manager.AddProjectile(burst.Owner, burst.WeaponInfo, true,
                        burst.Position, burst.Velocities[0], 0, 0, false, false);
                else
                    manager.AddProjectiles(burst.Owner, burst.WeaponInfo, true,
                        burst.Position, burst.Velocities, 0, 0, false, false);
            }
            finally { _emittingBurst = false; }
            // The next due time counts from this firing. With Count 3 and Interval 0.1, shots fire
            // at about +0.1, +0.2 and +0.3 s, and the entry is removed after the third.
            if (burst.RemainingShots <= 1) ScheduledBursts.RemoveAt(index--);
            else ScheduledBursts[index] = burst with
            {
                RemainingShots = burst.RemainingShots - 1,
                DueAt = Time.time + burst.Interval
            };
        }
    }

    /// <summary>
    /// best starts at range squared, so only enemies within range qualify. Squared distances avoid
    /// square roots. It skips the owner, dead players and anything below the minimum heading dot.
    /// </summary>
    private static Player NearestEnemy(Projectile projectile, RoundProjectileProfile profile)
    {
        Player target = null;
        float best = profile.HomingRange * profile.HomingRange;
        var heading = projectile.Velocity.normalized;
        foreach (var candidate in PlayerManager.Players)
        {
            if (!candidate || candidate == projectile.Owner || candidate.Dying.IsDead) continue;
            var direction = candidate.Transform.position + Vector3.up - projectile.Position;
            float distance = direction.sqrMagnitude;
            if (distance >= best ||
                Vector3.Dot(heading, direction.normalized) < profile.HomingMinimumDot) continue;
            target = candidate;
            best = distance;
        }
        return target;
    }

    /// <summary>
    /// Keeps the current speed and only rotates, because maxMagnitudeDelta is 0. A zero velocity or
    /// a zero desired vector returns the velocity unchanged.
    /// </summary>
    private static Vector3 TurnTowards(Vector3 velocity, Vector3 desired, float maxRadians)
    {
        float speed = velocity.magnitude;
        if (speed <= Mathf.Epsilon || desired.sqrMagnitude <= Mathf.Epsilon) return velocity;
        return Vector3.RotateTowards(velocity, desired.normalized * speed, maxRadians, 0f);
    }

    /// <summary>
    /// Clamps again because the message may come from the network. Already-tracked projectiles get
    /// the new profile without their force being reapplied. Awaiting ones become tracked, and
    /// unknown ids are parked in Pending.
    /// </summary>
    private static void ApplyShot(RoundShotBroadcast message)
    {
        var profile = message.Profile.Clamped();
        for (uint offset = 0; offset < message.ProjectileCount; offset++)
        {
            var key = new RoundProjectileKey(message.OwnerObjectId,
                message.FirstProjectileId + offset);
            if (Tracked.TryGetValue(key, out var tracked))
                Tracked[key] = tracked with { Profile = profile };
            else if (AwaitingProfile.Remove(key, out var projectile))
                Tracked[key] = Track(projectile, profile);
            else Pending[key] = profile;
        }
    }

    // The sender applied its own shot before sending; its relayed echo is skipped, since once the
    // projectile is gone it would sit in Pending for good.
    private static void OnClientShot(RoundShotBroadcast message, Channel channel)
    {
        if (!Player.LocalPlayer || Player.LocalPlayer.ObjectId != message.OwnerObjectId) ApplyShot(message);
    }

    /// <summary>
    /// Drops messages from a connection that does not own the player, is unauthenticated or
    /// unvalidated, or sends a count outside 1..192. Valid ones are clamped and relayed.
    /// </summary>
    private static void OnServerShot(NetworkConnection connection,
        RoundShotBroadcast message, Channel channel)
    {
        if (!OwnsPlayer(connection, message.OwnerObjectId) || !connection.IsAuthenticated ||
            !GameModeCore.GameModeApi.IsClientValidated(connection.ClientId) ||
            message.ProjectileCount == 0 || message.ProjectileCount > MaximumProjectilesPerShot) return;
        var synced = message with { Profile = message.Profile.Clamped() };
        BroadcastAuthenticated(synced);
    }

    /// <summary>
    /// Linear scan. True only if the player object with that id is owned by this connection.
    /// </summary>
    private static bool OwnsPlayer(NetworkConnection connection, int objectId)
    {
        foreach (var player in PlayerManager.Players)
            if (player && player.ObjectId == objectId && player.Owner == connection) return true;
        return false;
    }

    // AddProjectile broadcasts to all clients; repeat that authority.
    private static void BroadcastAuthenticated(RoundShotBroadcast message)
    {
        // The sender is included, and its client skips the echo in OnClientShot.
        foreach (var client in InstanceFinder.ServerManager.Clients.Values)
            if (client.IsAuthenticated)
                InstanceFinder.ServerManager.Broadcast(client, message, true, Channel.Reliable);
    }

    /// <summary>
    /// The field order here must match ReadShot exactly. Flags are written as one byte, so only the
    /// low eight flag bits travel.
    /// </summary>
    private static void WriteShot(Writer writer, RoundShotBroadcast message)
    {
        writer.WriteInt32(message.OwnerObjectId);
        writer.WriteUInt32(message.FirstProjectileId);
        writer.WriteUInt16(message.ProjectileCount);
        writer.WriteUInt8Unpacked((byte)message.Profile.Flags);
        writer.WriteSingle(message.Profile.SizeMultiplier);
        writer.WriteSingle(message.Profile.HomingRange);
        writer.WriteSingle(message.Profile.HomingMinimumDot);
        writer.WriteSingle(message.Profile.HomingTurnSpeed);
        writer.WriteSingle(message.Profile.ForceMultiplier);
        writer.WriteSingle(message.Profile.DamageGrowthPerSecond);
        writer.WriteInt32(message.Profile.BounceCount);
        writer.WriteSingle(message.Profile.BounceSpeedMultiplier);
        writer.WriteSingle(message.Profile.BounceDamageBonus);
        writer.WriteInt32(message.Profile.BounceDamageCap);
        writer.WriteUInt32(message.Profile.EffectColor);
    }

    private static RoundShotBroadcast ReadShot(Reader reader)
    {
        // Relies on C# evaluating arguments left to right, so the reads happen in the order
        // WriteShot wrote them.
        return new RoundShotBroadcast(reader.ReadInt32(), reader.ReadUInt32(), reader.ReadUInt16(),
            new RoundProjectileProfile((RoundProjectileFlags)reader.ReadUInt8Unpacked(), reader.ReadSingle(),
                reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadInt32(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadInt32(),
                reader.ReadUInt32()));
    }

    internal static uint NextProjectileId(ProjectileManager manager) => NextId(manager);

    /// <summary>
    /// Force is multiplied once, here. BaseDamage is the damage at this moment and serves as the
    /// base for all later growth.
    /// </summary>
    private static TrackedProjectile Track(Projectile projectile, RoundProjectileProfile profile)
    {
        projectile.Force *= profile.ForceMultiplier;
        return new TrackedProjectile(projectile, profile, projectile.Damage, Time.time, 0);
    }

    /// <summary>
    /// Uses the badge color of the most recently acquired hit-effect upgrade that still resolves on
    /// the weapon. Returns 0, meaning no tint, when there is none.
    /// </summary>
    private static uint EffectColor(Weapon weapon)
    {
        var order = UpgradeAcquisitionOrder.For(weapon.Holder, weapon);
        var id = LatestHitEffect(order);
        if (id == null || !WeaponUpgradeEffects.TryResolve(weapon, id,
                out _) || !UpgradeCore.UpgradeApi.Catalog.TryGet(id, out var definition))
            return 0;
        return PackColor(definition.BadgeColor);
    }

    /// <summary>
    /// Scans from the end, so the latest acquisition wins.
    /// </summary>
    private static string LatestHitEffect(IReadOnlyList<string> order)
    {
        for (int i = order.Count - 1; i >= 0; i--)
            if (IsHitEffect(order[i])) return order[i];
        return null;
    }

    private static bool IsHitEffect(string id) =>
        id == "LanvoRo.GameModeRounds/cold-bullets" || id == "LanvoRo.GameModeRounds/dazzle" ||
        id == "LanvoRo.GameModeRounds/poison" || id == "LanvoRo.GameModeRounds/parasite";

    /// <summary>
    /// Packs RGBA bytes with red in the top byte. Opaque pure red becomes 0xFF0000FF.
    /// </summary>
    private static uint PackColor(Color color)
    {
        Color32 rgb = color;
        return ((uint)rgb.r << 24) | ((uint)rgb.g << 16) | ((uint)rgb.b << 8) | rgb.a;
    }

    /// <summary>
    /// Inverse of PackColor. Each byte cast keeps the low eight bits of the shifted value.
    /// </summary>
    private static Color32 UnpackColor(uint color) => new(
        (byte)(color >> 24), (byte)(color >> 16), (byte)(color >> 8), (byte)color);

    /// <summary>
    /// Growth multiplies the per-second and bounce factors, caps the total at 100 times, and never
    /// drops below 1 damage. For example, 0.5/s for 2 s gives 2.0; a bonus of 0.25 with 3 bounces
    /// and a cap of 2 gives 1.5; a base of 10 becomes 30.
    /// </summary>
    private static void ApplyDamageEffects(TrackedProjectile tracked)
    {
        float growth = 1f + tracked.Profile.DamageGrowthPerSecond *
            Mathf.Max(0f, Time.time - tracked.SpawnedAt);
        // Bounce bonuses are applied independently of time-in-flight. The two
        // caps therefore bound the sequential and bounce multipliers.
        growth *= 1f + tracked.Profile.BounceDamageBonus *
            Mathf.Min(tracked.BouncesUsed, tracked.Profile.BounceDamageCap);
        tracked.Projectile.Damage = Mathf.Max(1, Mathf.RoundToInt(tracked.BaseDamage *
            Mathf.Min(growth, 100f)));
    }

    internal static bool TryBounce(Projectile projectile, ProjectileType type,
        RaycastHit hit)
    {
        // Returns false so the normal hit runs when the projectile is untracked, out of bounces,
        // or hits a surface tagged neither Level nor Boat.
        if (!projectile.Owner || !Tracked.TryGetValue(
                new RoundProjectileKey(projectile.Owner.ObjectId, projectile.Id),
                out var tracked) || tracked.BouncesUsed >= tracked.Profile.BounceCount ||
            !hit.transform.CompareTag("Level") && !hit.transform.CompareTag("Boat")) return false;
        // Keep the original speed reduction, then optionally redirect that
        // preserved speed toward the nearest visibly revealed enemy.
        var velocity = Vector3.Reflect(projectile.Velocity, hit.normal) *
            tracked.Profile.BounceSpeedMultiplier;
        // Pushes the restart point off the surface by at least 0.08 or the projectile radius plus
        // 0.01, so the next step does not register the same surface again.
        var position = hit.point + hit.normal * Mathf.Max(0.08f, type.WidthRadius + 0.01f);
        if (tracked.Profile.Flags.HasFlag(RoundProjectileFlags.TargetAfterBounce) &&
            NearestVisibleEnemy(projectile.Owner, position) is { } target)
            velocity = (target.Transform.position + Vector3.up - position).normalized * velocity.magnitude;
        // Previous position and velocity are overwritten too, so the next movement step starts
        // from the bounce point with the new velocity.
        projectile.PreviousPosition = position;
        projectile.Position = position;
        projectile.PreviousVelocity = velocity;
        projectile.Velocity = velocity;
        // The record is immutable, so the incremented copy is stored back before damage is
        // recomputed with the new bounce count.
        var next = tracked with { BouncesUsed = tracked.BouncesUsed + 1 };
        Tracked[new RoundProjectileKey(projectile.Owner.ObjectId, projectile.Id)] = next;
        ApplyDamageEffects(next);
        return true;
    }

    /// <summary>
    /// No range limit. A candidate is rejected if a ray toward a point one unit above it hits the
    /// level or boat layers, ignoring triggers.
    /// </summary>
    private static Player NearestVisibleEnemy(Player owner, Vector3 position)
    {
        Player target = null;
        float best = float.PositiveInfinity;
        var mask = (int)GameInfo.LevelLayer | (int)GameInfo.BoatLayer;
        foreach (var candidate in PlayerManager.Players)
        {
            if (!candidate || candidate == owner || candidate.Dying.IsDead) continue;
            var direction = candidate.Transform.position + Vector3.up - position;
            if (direction.sqrMagnitude >= best || Physics.Raycast(position,
                    direction.normalized, direction.magnitude, mask,
                    QueryTriggerInteraction.Ignore)) continue;
            target = candidate;
            best = direction.sqrMagnitude;
        }
        return target;
    }
}
