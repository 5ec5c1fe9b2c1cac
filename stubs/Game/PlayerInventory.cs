// Stand-in for the game's inventory and holding (no game here): item slots, the held item, pickup, drop and the fire input.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerInventory : NetworkBehaviour
{
    public const int BaseSlots = 3;
    public Player _player;
    public int ExtraSlots;
    public int CurSlot = -1;
    public readonly Dictionary<byte, Item> _items = new Dictionary<byte, Item>();

    void Awake()
    {
        for (byte slot = 0; slot < BaseSlots + ExtraSlots; slot++) _items[slot] = null;
    }

    public Item CurrentItem => CurSlot >= 0 && _items.TryGetValue((byte)CurSlot, out Item item) && item ? item : null;

    public void AddItem(byte slot, Item item)
    {
        _items[slot] = item;
        RefreshHeldItem();
    }

    public void RemoveItem(Item item)
    {
        foreach (KeyValuePair<byte, Item> pair in _items)
            if (pair.Value == item)
            {
                _items[pair.Key] = null;
                break;
            }
        RefreshHeldItem();
    }

    public void ServerSetSyncedCurSlot(int slot)
    {
        CurSlot = slot;
        RefreshHeldItem();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalTrySelectSlot(int slot)
    {
        if (_player.BlockInputs || _player.Dying.IsDead) return;
        ServerSetSyncedCurSlot(slot == CurSlot ? -1 : slot);
    }

    public void RefreshHeldItem()
    {
        Item held = CurrentItem;
        foreach (Item item in _items.Values)
            if (item && !item.IsDestroying) item.gameObject.SetActive(item == held && !_player.Dying.IsDead);
    }
}

public class PlayerHolding : NetworkBehaviour
{
    public Player _player;
    public Item _grabbableItem;
    public Interactable _interactable;
    public float _reach = 3f;

    public Item HeldItem => _player.Inventory.CurrentItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        Item grabbable = null;
        Interactable interactable = null;
        if (!_player.Dying.IsDead)
        {
            Transform cam = _player.CamObject;
            float nearest = float.MaxValue;
            foreach (RaycastHit hit in Physics.RaycastAll(cam.position, cam.forward, _reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide))
            {
                Interactable found = hit.collider.GetComponentInParent<Interactable>();
                if (!found || hit.distance >= nearest || found is Item { Holder: not null }) continue;
                nearest = hit.distance;
                interactable = found;
                grabbable = found as Item;
            }
        }
        if (_interactable && _interactable != interactable) _interactable.UnHover();
        if (interactable) interactable.Hover();
        _interactable = interactable;
        _grabbableItem = grabbable;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUpInput()
    {
        if (_player.BlockInputs || !_grabbableItem) return;
        Server.Instance.SetItemHolder(_grabbableItem, _player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropInput()
    {
        if (_player.BlockInputs || !HeldItem) return;
        Server.Instance.SetItemHolder(HeldItem, null);
    }

    public void PrimaryInput()
    {
        if (_player.BlockInputs) return;
        if (_interactable is DeadPlayer deadPlayer) deadPlayer.PrimaryInput();
        else if (HeldItem) HeldItem.PrimaryInput(default(InputAction.CallbackContext));
    }

    public void PrimaryInputCancel()
    {
        if (HeldItem) HeldItem.PrimaryInputCancel(default(InputAction.CallbackContext));
    }

    public void Fire()
    {
        PrimaryInput();
        PrimaryInputCancel();
    }
}
