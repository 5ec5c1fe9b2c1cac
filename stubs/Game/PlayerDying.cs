// Stand-in for the game's death handling (no game here): dying, the ragdoll, the orbiting death camera, respawn and revive.
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;

public class PlayerDying : NetworkBehaviour
{
    public Player _player;
    public DeadPlayer DeadPlayer;
    public Vector3 _respawnPosition;
    public static bool _deathUiShown;

    public bool IsDead => _player.Vitals.Health <= 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerDie(Vector3 force)
    {
        if (DeadPlayer) return;
        if (_player.Vitals.Health > 0) _player.Vitals._syncedHealth.Value = 0;
        var body = new GameObject(_player.SteamName + " (Dead)");
        body.transform.SetPositionAndRotation(_player.Transform.position, _player.Transform.rotation);
        var mesh = new GameObject("BodyMesh");
        mesh.transform.SetParent(body.transform, false);
        mesh.transform.localPosition = new Vector3(0f, 0.3f, 0f);
        mesh.AddComponent<MeshRenderer>();
        mesh.AddComponent<BoxCollider>().size = new Vector3(0.8f, 0.6f, 1.8f);
        var head = new GameObject("CharacterHead");
        head.transform.SetParent(body.transform, false);
        head.transform.localPosition = new Vector3(0f, 0.3f, 0.9f);
        head.AddComponent<MeshRenderer>();
        DeadPlayer = body.AddComponent<DeadPlayer>();
        DeadPlayer.Initialize(_player, force);
        _player.Body.gameObject.SetActive(false);
        _player.Camera.enabled = false;
        _player.DeathCam.enabled = true;
        _player.Inventory.RefreshHeldItem();
        PlayerManager.OnPlayerDied(_player);
    }

    public void Revive()
    {
        if (!DeadPlayer) return;
        Object.Destroy(DeadPlayer.gameObject);
        DeadPlayer = null;
        _player.Body.gameObject.SetActive(true);
        _player.DeathCam.enabled = false;
        _player.Camera.enabled = true;
        _player.Inventory.RefreshHeldItem();
        PlayerManager.OnPlayerResurrected(_player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MouseClick()
    {
        if (IsDead) Server.Instance.RespawnPlayer(_player, _respawnPosition, Quaternion.identity);
    }

    void Update()
    {
        if (DeadPlayer && !IsDead) Revive();
        if (_player.Owner == null || !_player.Owner.IsLocalClient || _player.IsDeinitializing) return;
        bool dead = DeadPlayer;
        if (_deathUiShown != dead)
        {
            _deathUiShown = dead;
            PlayerUI.ToggleDeathUI(dead);
        }
        if (dead && !PauseManager.IsPaused && Input.GetMouseButtonDown(0)) MouseClick();
    }
}

public class PlayerDeathCam : MonoBehaviour
{
    public Player _player;
    public Camera _deathCam;
    public float _curDist = 4f;
    public float _colOffset = 0.2f;
    public float _orbitSpeed = 20f;
    public float _yaw;
    public float _pitch = 25f;

    void OnEnable()
    {
        if (_deathCam) _deathCam.enabled = true;
    }

    void OnDisable()
    {
        if (_deathCam) _deathCam.enabled = false;
    }

    void LateUpdate()
    {
        if (_player && _player.Dying.IsDead) OrbitCamera();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OrbitCamera()
    {
        Transform target = _player.Dying.DeadPlayer ? _player.Dying.DeadPlayer.transform : _player.Transform;
        Vector3 focus = target.position + Vector3.up * 1.2f;
        _yaw += _orbitSpeed * Time.deltaTime;
        Quaternion rotation = Quaternion.Euler(_pitch, _yaw, 0f);
        Vector3 back = rotation * Vector3.back;
        float distance = _curDist;
        if (Physics.Raycast(focus, back, out RaycastHit hit, _curDist, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
            distance = Mathf.Max(0f, hit.distance - _colOffset);
        _deathCam.transform.SetPositionAndRotation(focus + back * distance, rotation);
    }
}

public class DeadPlayer : Interactable
{
    public Player Player;
    public float ResurrectPercent;
    public float _resurrectPerInput = 0.25f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(Player player, Vector3 force)
    {
        Player = player;
        transform.position += Vector3.ClampMagnitude(force * 0.05f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrimaryInput()
    {
        if (Player && Player.Dying.IsDead) Server.Instance.UpdateDeadPlayerResurrectPercent(this, ResurrectPercent + _resurrectPerInput);
    }
}
