// Stand-in for the game's items and weapons (no game here): item registry, holders, ammo, firing.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public enum DamageType { Default, Projectile, Melee }

public class Interactable : MonoBehaviour
{
    public virtual void Hover() { }
    public virtual void UnHover() { }
}

public class Item : Interactable
{
    public byte ID;
    public string ItemName;
    public Player Holder;
    public bool IsDestroying;

    public string GetName() => ItemName;

    public void SetSyncedHolder(Player holder, bool dropped)
    {
        Player previous = Holder;
        Holder = holder;
        if (holder || !dropped || !previous) return;
        gameObject.SetActive(true);
        transform.position = previous.CamObject.position + previous.CamObject.forward;
    }

    /// <summary>
    /// The delay goes to Object.Destroy; this stub ignores the slot argument.
    /// </summary>
    public void DestroyItem(float delay, byte slot)
    {
        if (IsDestroying) return;
        IsDestroying = true;
        if (Holder) Holder.Inventory.RemoveItem(this);
        Holder = null;
        Object.Destroy(gameObject, delay);
    }

    public virtual void PrimaryInput(InputAction.CallbackContext context) { }
    public virtual void PrimaryInputCancel(InputAction.CallbackContext context) { }

    void LateUpdate()
    {
        if (!Holder || IsDestroying) return;
        Transform cam = Holder.CamObject;
        transform.SetPositionAndRotation(cam.position + cam.rotation * new Vector3(0.3f, -0.3f, 0.5f), cam.rotation);
    }
}

[System.Serializable]
public class WeaponInfo
{
    public Weapon Weapon;
    public int ProjectileType;
    public int Damage;
    public int BulletsPerShot = 1;
    public float Spread;
    public float ProjectileSpeed = 400f;
    public float BulletForce = 5f;
    public int MaxAmmo;
    public float ReloadTime;
    public float AttackInterval;
    public bool FullAuto;
    public float MeleeRange = 2.2f;

    public WeaponInfo Clone(Weapon weapon)
    {
        var copy = (WeaponInfo)MemberwiseClone();
        copy.Weapon = weapon;
        return copy;
    }
}

public class Weapon : Item
{
    public WeaponInfo _info;
    public bool Melee;
    public int Ammo;
    public bool IsReloading;
    public float LastShotTime = -100f;
    public bool TriggerHeld;
    float _reloadEnd;

    public WeaponInfo Info => _info.Weapon == this ? _info : _info = _info.Clone(this);

    public override void PrimaryInput(InputAction.CallbackContext context)
    {
        if (!Holder || Holder.BlockInputs || Holder.Dying.IsDead) return;
        TriggerHeld = true;
        TryShoot();
    }

    public override void PrimaryInputCancel(InputAction.CallbackContext context) => TriggerHeld = false;

    public bool TryShoot()
    {
        if (IsReloading || Time.time - LastShotTime < Info.AttackInterval) return false;
        if (!Melee && Ammo <= 0) { Reload(); return false; }
        Shoot();
        return true;
    }

    public void Reload()
    {
        if (Melee || IsReloading || Ammo >= Info.MaxAmmo) return;
        IsReloading = true;
        _reloadEnd = Time.time + Info.ReloadTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot()
    {
        LastShotTime = Time.time;
        Transform cam = Holder.CamObject;
        ShootEffects(false);
        if (Melee)
        {
            foreach (RaycastHit hit in Physics.RaycastAll(cam.position, cam.forward, Info.MeleeRange, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                Player target = hit.collider.GetComponentInParent<Player>();
                if (!target || target == Holder) continue;
                Server.Instance.HitPlayer(target, Info.Damage, hit.point, cam.forward * Info.BulletForce, DamageType.Melee, Holder);
                break;
            }
            return;
        }
        Ammo--;
        Vector3 pos = cam.position + cam.forward * 0.6f;
        var velocities = new Vector3[Info.BulletsPerShot];
        for (int i = 0; i < velocities.Length; i++)
        {
            Quaternion spread = Quaternion.Euler(Random.Range(-Info.Spread, Info.Spread), Random.Range(-Info.Spread, Info.Spread), 0f);
            velocities[i] = cam.rotation * spread * Vector3.forward * Info.ProjectileSpeed;
        }
        bool isLocal = Holder.Owner.IsLocalClient;
        if (velocities.Length == 1)
            ProjectileManager.Instance.AddProjectile(Holder, Info, isLocal, pos, velocities[0], 0, 0, false, false);
        else
            ProjectileManager.Instance.AddProjectiles(Holder, Info, isLocal, pos, velocities, 0, 0, false, false);
        if (Ammo <= 0) Reload();
    }

    /// <summary>
    /// Empty in this stub, so no shot effect plays and the burst flag is ignored.
    /// </summary>
    public void ShootEffects(bool burst) { }

    void Update()
    {
        if (IsReloading && Time.time >= _reloadEnd)
        {
            IsReloading = false;
            Ammo = Info.MaxAmmo;
        }
        if (TriggerHeld && Info.FullAuto && Holder && !Holder.BlockInputs && !Holder.Dying.IsDead) TryShoot();
    }
}

/// <summary>
/// In this stub it holds only the Instance that Awake sets.
/// </summary>
public class ItemManager : MonoBehaviour
{
    public static ItemManager Instance;
    void Awake() => Instance = this;
}

public static class GameInfo
{
    public static readonly LayerMask LevelLayer = 1 << 8;
    public static readonly LayerMask BoatLayer = 1 << 9;
    public static readonly LayerMask CanJumpOnLayers = (1 << 0) | (1 << 8) | (1 << 9);
    public const int PlayerLayer = 10;
    public static readonly Color GreenColor = new Color(0.36f, 0.85f, 0.4f);
    public static readonly Color OrangeColor = new Color(0.95f, 0.6f, 0.2f);
    public static readonly Color RedColor = new Color(0.9f, 0.25f, 0.25f);

    static Dictionary<byte, Item> _items;

    /// <summary>
    /// Items come from the fixed weapon table that BuildItems makes on the first call; an ID that
    /// is not in it gives null.
    /// </summary>
    public static Item IDToItem(byte id)
    {
        if (_items == null) BuildItems();
        return _items.TryGetValue(id, out Item item) ? item : null;
    }

    static void BuildItems()
    {
        _items = new Dictionary<byte, Item>();
        var holder = new GameObject("ItemPrefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        AddWeapon(holder, 1, "Pistol", false, new WeaponInfo { Damage = 25, MaxAmmo = 12, ReloadTime = 1.2f, AttackInterval = 0.25f, Spread = 0.5f });
        AddWeapon(holder, 2, "Shotgun", false, new WeaponInfo { ProjectileType = 1, Damage = 40, BulletsPerShot = 6, MaxAmmo = 6, ReloadTime = 2f, AttackInterval = 0.8f, Spread = 6f, ProjectileSpeed = 300f });
        AddWeapon(holder, 3, "Assault Rifle", false, new WeaponInfo { Damage = 18, MaxAmmo = 30, ReloadTime = 1.8f, AttackInterval = 0.1f, Spread = 1.5f, FullAuto = true });
        AddWeapon(holder, 4, "SMG", false, new WeaponInfo { Damage = 12, MaxAmmo = 35, ReloadTime = 1.5f, AttackInterval = 0.07f, Spread = 3f, FullAuto = true });
        AddWeapon(holder, 5, "Sniper", false, new WeaponInfo { Damage = 80, MaxAmmo = 5, ReloadTime = 2.5f, AttackInterval = 1.2f, ProjectileSpeed = 800f, BulletForce = 15f });
        AddWeapon(holder, 6, "Knife", true, new WeaponInfo { Damage = 35, AttackInterval = 0.5f });
        AddWeapon(holder, 7, "Knuckles", true, new WeaponInfo { Damage = 20, AttackInterval = 0.35f });
    }

    static void AddWeapon(GameObject holder, byte id, string name, bool melee, WeaponInfo info)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.1f, 0.2f, 0.4f);
        box.isTrigger = true;
        var weapon = go.AddComponent<Weapon>();
        weapon.ID = id;
        weapon.ItemName = name;
        weapon.Melee = melee;
        weapon._info = info.Clone(weapon);
        weapon.Ammo = info.MaxAmmo;
        _items[id] = weapon;
    }
}
