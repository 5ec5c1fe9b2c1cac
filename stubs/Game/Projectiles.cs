// Stand-in for the game's projectile system (no game here): typed projectile lists moved, swept and hit each fixed step.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

public class Projectile
{
    public uint Id;
    public int TypeId;
    public Player Owner;
    public bool IsLocal;
    public Vector3 Position;
    public Vector3 PreviousPosition;
    public Vector3 Velocity;
    public Vector3 PreviousVelocity;
    public int Damage;
    public float Force;
    public float SpawnTime;
    public bool Finished;
}

public class ProjectileType
{
    public string MeshInstance;
    public float WidthRadius;
    public float Lifetime = 3f;
    public readonly List<Projectile> Projectiles = new List<Projectile>();
}

public class InstanceType
{
    public Mesh Mesh;
    public Material Material;
}

public static class InstanceManager
{
    public static readonly Dictionary<string, InstanceType> _instanceTypeDic = new Dictionary<string, InstanceType>();
}

public class ProjectileManager : MonoBehaviour
{
    public static ProjectileManager Instance;
    public uint _nextId;
    public ProjectileType[] _types =
    {
        new ProjectileType { MeshInstance = "Bullet", WidthRadius = 0.05f },
        new ProjectileType { MeshInstance = "Pellet", WidthRadius = 0.04f },
    };

    void Awake()
    {
        Instance = this;
        foreach (ProjectileType type in _types)
            if (!InstanceManager._instanceTypeDic.ContainsKey(type.MeshInstance))
                InstanceManager._instanceTypeDic[type.MeshInstance] = new InstanceType { Mesh = new Mesh(), Material = new Material(Shader.Find("Sprites/Default")) };
    }

    public ProjectileType GetType(int typeId) => _types[typeId];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddProjectile(Player owner, WeaponInfo weaponInfo, bool isLocal, Vector3 pos, Vector3 velocity, int damageOverride, int forceOverride, bool fromServer, bool fromNpc)
        => Spawn(owner, weaponInfo, isLocal, pos, velocity, damageOverride, forceOverride);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddProjectiles(Player owner, WeaponInfo weaponInfo, bool isLocal, Vector3 pos, Vector3[] velocities, int damageOverride, int forceOverride, bool fromServer, bool fromNpc)
    {
        foreach (Vector3 velocity in velocities)
            Spawn(owner, weaponInfo, isLocal, pos, velocity, damageOverride, forceOverride);
    }

    void Spawn(Player owner, WeaponInfo info, bool isLocal, Vector3 pos, Vector3 velocity, int damageOverride, int forceOverride)
    {
        GetType(info.ProjectileType).Projectiles.Add(new Projectile
        {
            Id = _nextId++,
            TypeId = info.ProjectileType,
            Owner = owner,
            IsLocal = isLocal,
            Position = pos,
            PreviousPosition = pos,
            Velocity = velocity,
            PreviousVelocity = velocity,
            Damage = damageOverride > 0 ? damageOverride : info.Damage,
            Force = forceOverride > 0 ? forceOverride : info.BulletForce,
            SpawnTime = Time.time,
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        foreach (ProjectileType type in _types)
        {
            List<Projectile> list = type.Projectiles;
            for (int i = 0; i < list.Count; i++)
            {
                Projectile projectile = list[i];
                if (projectile.Finished) continue;
                projectile.PreviousPosition = projectile.Position;
                projectile.PreviousVelocity = projectile.Velocity;
                projectile.Position += projectile.Velocity * dt;
                UpdateProjectileScan(projectile, type);
                if (Time.time - projectile.SpawnTime > type.Lifetime) projectile.Finished = true;
            }
            list.RemoveAll(projectile => projectile.Finished);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateProjectileScan(Projectile projectile, ProjectileType type)
    {
        Vector3 path = projectile.Position - projectile.PreviousPosition;
        float distance = path.magnitude;
        if (distance <= 0f) return;
        RaycastHit[] hits = Physics.SphereCastAll(projectile.PreviousPosition, type.WidthRadius, path / distance, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        RaycastHit? nearest = null;
        foreach (RaycastHit hit in hits)
        {
            if (projectile.Owner && hit.collider.GetComponentInParent<Player>() == projectile.Owner) continue;
            if (nearest == null || hit.distance < nearest.Value.distance) nearest = hit;
        }
        if (nearest != null) Hit(projectile, type, nearest.Value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(Projectile projectile, ProjectileType type, RaycastHit hit)
    {
        projectile.Finished = true;
        projectile.Position = hit.point;
        Player target = hit.collider.GetComponentInParent<Player>();
        if (target && projectile.IsLocal && Server.Instance)
            Server.Instance.HitPlayer(target, projectile.Damage, hit.point, projectile.Velocity.normalized * projectile.Force, DamageType.Projectile, projectile.Owner);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Matrix4x4 MatrixFromProjectile(Projectile projectile)
    {
        Vector3 forward = projectile.Velocity.sqrMagnitude > 0f ? projectile.Velocity : Vector3.forward;
        return Matrix4x4.TRS(projectile.Position, Quaternion.LookRotation(forward), Vector3.one * (GetType(projectile.TypeId).WidthRadius * 2f));
    }

    void Update()
    {
        foreach (ProjectileType type in _types)
        {
            if (!InstanceManager._instanceTypeDic.TryGetValue(type.MeshInstance, out InstanceType part)) continue;
            foreach (Projectile projectile in type.Projectiles)
                Graphics.DrawMesh(part.Mesh, MatrixFromProjectile(projectile), part.Material, 0, null, 0, null, ShadowCastingMode.On, true);
        }
    }
}
