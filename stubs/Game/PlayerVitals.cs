// Stand-in for the game's player vitals (no game here): synced health, fullness, poison, fire; damage, healing, regeneration.
using System.Runtime.CompilerServices;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class PlayerVitals : NetworkBehaviour
{
    public const int MaxHealth = 100;
    public const int MaxFullness = 100;
    public Player _player;
    public readonly SyncVar<int> _syncedHealth = new SyncVar<int>(MaxHealth);
    public readonly SyncVar<int> _syncedFullness = new SyncVar<int>(MaxFullness);
    public readonly SyncVar<float> _syncedPoison = new SyncVar<float>(0f);
    public readonly SyncVar<float> _syncedFire = new SyncVar<float>(0f);
    public float _invulnerableUntil;
    public float _invulnerabilityAfterDamage = 0.05f;
    public uint _lastTickTakenDamage;
    public uint _lastTickGainedHealth;
    public float _fullnessInterval = 6f;
    public float _regenerateInterval = 1f;
    public float _regenerateDelay = 5f;
    float _nextFullnessTime;
    float _nextRegenerateTime;

    public int Health => _syncedHealth.Value;
    public int Fullness => _syncedFullness.Value;

    public float HealthPercent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => (float)Health / MaxHealth;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(int amount, Vector3 force, Vector3 hitPoint, bool ignoreInvulnerability)
    {
        if (!IsServerInitialized || PlayerManager.InGodMode || EndGameEffects.IsShowingEndGame || _player.IsAfk && !_player.AfkFromPause) return;
        if (Time.time < _invulnerableUntil && !ignoreInvulnerability) return;
        _invulnerableUntil = Time.time + _invulnerabilityAfterDamage;
        int scaled = (int)(amount * ServerSettings.DamageMultiplier);
        if (scaled == 0 && amount != 0) scaled = amount > 0 ? 1 : -1;
        int health = Mathf.Clamp(Health - Mathf.Abs(scaled), 0, MaxHealth);
        _lastTickTakenDamage = TimeManager.Tick;
        _syncedHealth.Value = health;
        if (health <= 0 && !_player.Dying.DeadPlayer) _player.Dying.ServerDie(force);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(int amount)
    {
        if (!IsServerInitialized || _player.Dying.IsDead) return;
        _syncedHealth.Value = Mathf.Clamp(Health + Mathf.Abs(amount), 0, MaxHealth);
        _lastTickGainedHealth = TimeManager.Tick;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerResetVitals()
    {
        _syncedHealth.Value = MaxHealth;
        _syncedFullness.Value = MaxFullness;
        _syncedPoison.Value = 0f;
        _syncedFire.Value = 0f;
    }

    public void RestoreFullness(int amount) => _syncedFullness.Value = Mathf.Clamp(Fullness + amount, 0, MaxFullness);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LowerFullness()
    {
        if (Fullness > 0) _syncedFullness.Value = Fullness - 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate()
    {
        if (_player.Dying.IsDead || Fullness <= 0 || Health >= MaxHealth) return;
        if ((TimeManager.Tick - _lastTickTakenDamage) < _regenerateDelay * TimeManager.TickRate) return;
        Heal(1);
    }

    public void ObserverHit(Player attacker, Vector3 hitPoint, Vector3 force, int damage, DamageType damageType)
        => RpcLogic___ObserverHit___2388800966(attacker, hitPoint, force, damage, damageType);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___ObserverHit___2388800966(Player attacker, Vector3 hitPoint, Vector3 force, int damage, DamageType damageType)
    {
        AudioManager.PlayRandomPlayerClip("TakeDamage_0", 1, 5, _player, false, AudioDistance.Global, 0.5f, 0.1f);
        if (!_player.Owner.IsLocalClient) PlayerUI.AddDamageNumber(hitPoint, damage, Health <= 0);
    }

    void Start()
    {
        _nextFullnessTime = Time.time + _fullnessInterval;
        _nextRegenerateTime = Time.time + _regenerateInterval;
    }

    void Update()
    {
        if (!IsServerInitialized || _player.IsDeinitializing) return;
        if (Time.time >= _nextFullnessTime)
        {
            _nextFullnessTime = Time.time + _fullnessInterval;
            LowerFullness();
        }
        if (Time.time >= _nextRegenerateTime)
        {
            _nextRegenerateTime = Time.time + _regenerateInterval;
            Regenerate();
        }
    }
}
