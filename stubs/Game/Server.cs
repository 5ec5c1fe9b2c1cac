// Stand-in for the game's server object (no game here): the RPCs for hits, respawn, teleport, revive and item holders.
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;

public static class ServerSettings
{
    public static float DamageMultiplier = 1f;
}

public class Server : NetworkBehaviour
{
    public static Server Instance;
    public Transform DynamicObjectsHolder;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient() => base.OnStartClient();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStopClient() => base.OnStopClient();

    public void HitPlayer(Player player, int damage, Vector3 hitPoint, Vector3 force, DamageType damageType, Player attacker)
        => RpcLogic___HitPlayer___2449261505(player, damage, hitPoint, force, damageType, attacker);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___HitPlayer___2449261505(Player player, int damage, Vector3 hitPoint, Vector3 force, DamageType damageType, Player attacker)
    {
        if (!player || player.IsDeinitializing || player.Dying.IsDead) return;
        int before = player.Vitals.Health;
        player.Vitals.TakeDamage(damage, force, hitPoint, false);
        if (player.Vitals.Health < before) player.Vitals.ObserverHit(attacker, hitPoint, force, damage, damageType);
    }

    public void RespawnPlayer(Player player, Vector3 position, Quaternion rotation)
        => RpcLogic___RespawnPlayer___2210451296(player, position, rotation);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___RespawnPlayer___2210451296(Player player, Vector3 position, Quaternion rotation)
    {
        if (!player) return;
        player.Vitals.ServerResetVitals();
        RpcLogic___TeleportPlayer___3852204532(player, position, rotation.eulerAngles.y);
        if (!player.Dying.IsDead) player.Dying.Revive();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___TeleportPlayer___3852204532(Player player, Vector3 position, float yRotation)
    {
        if (!player) return;
        player.Transform.position = position;
        player.Yaw = yRotation;
        player.Transform.rotation = player.CurPlayerRot;
        player.Movement.SetFloor(position.y);
    }

    public void ResurrectPlayer(Player player) => RpcLogic___ResurrectPlayer___2247010027(player);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___ResurrectPlayer___2247010027(Player player)
    {
        if (!player || !player.Dying.IsDead || !player.Dying.DeadPlayer) return;
        Transform body = player.Dying.DeadPlayer.transform;
        RpcLogic___TeleportPlayer___3852204532(player, body.position, body.eulerAngles.y);
        player.Vitals._syncedHealth.Value = PlayerVitals.MaxHealth / 2;
        player.Dying.Revive();
    }

    public void UpdateDeadPlayerResurrectPercent(DeadPlayer deadPlayer, float percent)
        => RpcLogic___UpdateDeadPlayerResurrectPercent___3918731242(deadPlayer, percent);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___UpdateDeadPlayerResurrectPercent___3918731242(DeadPlayer deadPlayer, float percent)
    {
        if (!deadPlayer) return;
        deadPlayer.ResurrectPercent = Mathf.Clamp01(percent);
        if (deadPlayer.ResurrectPercent >= 1f) ResurrectPlayer(deadPlayer.Player);
    }

    public void SetItemHolder(Item item, Player player) => RpcLogic___SetItemHolder___3876263354(item, player);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___SetItemHolder___3876263354(Item item, Player player)
    {
        if (!item || item.IsDestroying) return;
        Player previous = item.Holder;
        if (previous == player) return;
        int free = -1;
        if (player)
        {
            foreach (var pair in player.Inventory._items)
                if (!pair.Value && (free < 0 || pair.Key < free)) free = pair.Key;
            if (free < 0) return;
        }
        if (previous) previous.Inventory.RemoveItem(item);
        item.SetSyncedHolder(player, true);
        if (!player) return;
        player.Inventory.AddItem((byte)free, item);
        player.Inventory.ServerSetSyncedCurSlot(free);
    }
}
