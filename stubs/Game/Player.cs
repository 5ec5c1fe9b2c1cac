// Stand-in for the game's player classes (no game here): the networked player, its body and its name tag.
using System.Runtime.CompilerServices;
using FishNet.Object;
using TMPro;
using UnityEngine;

public class Player : NetworkBehaviour
{
    public Transform Transform;
    public PlayerBody Body;
    public Camera Camera;
    public PlayerDeathCam DeathCam;
    public Transform CamObject;
    public string SteamName;
    public PlayerVitals Vitals;
    public PlayerDying Dying;
    public PlayerInventory Inventory;
    public PlayerHolding Holding;
    public PlayerMovement Movement;
    public OtherPlayer Other;
    public bool IsAfk;
    public bool AfkFromPause;
    public float Yaw;
    float _pitch;

    public static Player LocalPlayer
    {
        get
        {
            foreach (Player player in PlayerManager.Players)
                if (player && !player.IsDeinitializing && player.Owner.IsLocalClient) return player;
            return null;
        }
    }

    public bool BlockInputs
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => PauseManager.IsPaused || PlayerThinking.IsThinking;
    }

    public Camera CurCam => Dying.IsDead ? DeathCam._deathCam : Camera;

    public Quaternion CurPlayerRot => Quaternion.Euler(0f, Yaw, 0f);

    public void LookAt(Vector3 point)
    {
        Vector3 dir = point - CamObject.position;
        Yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        _pitch = Mathf.Clamp(-Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg, -89f, 89f);
        Transform.rotation = CurPlayerRot;
        CamObject.localRotation = Quaternion.Euler(_pitch, 0f, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient()
    {
        base.OnStartClient();
        if (!PlayerManager.Players.Contains(this)) PlayerManager.Players.Add(this);
        Other.SetName(SteamName);
        if (!Owner.IsLocalClient) return;
        if (TutorialManager.Instance) TutorialManager.Instance.AddTutorial("Move with WASD");
        if (PlayerTutorial.Instance) PlayerTutorial.Instance.AddTutorial("Left click to use your item");
        PlayerUI.ToggleIslandWarning(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStopClient()
    {
        base.OnStopClient();
        PlayerManager.Players.Remove(this);
    }

    void Update()
    {
        if (Owner.IsLocalClient) IsAfk = AfkFromPause = PauseManager.IsPaused;
    }

    void LateUpdate()
    {
        if (Camera && Camera.enabled) Camera.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
    }

    void OnDestroy() => PlayerManager.Players.Remove(this);
}

public class PlayerBody : MonoBehaviour
{
    public Transform Head;
    public Transform _nameTextCanvasHolder;
}

public class OtherPlayer : MonoBehaviour
{
    public Player _player;
    public TextMeshProUGUI _nameText;

    public void SetName(string name) => _nameText.text = name;

    void LateUpdate()
    {
        Transform canvas = _player.Body._nameTextCanvasHolder;
        bool show = !_player.Owner.IsLocalClient;
        if (canvas.gameObject.activeSelf != show) canvas.gameObject.SetActive(show);
        Player local = Player.LocalPlayer;
        Camera cam = local ? local.CurCam : null;
        if (show && cam) canvas.rotation = Quaternion.LookRotation(canvas.position - cam.transform.position);
    }
}
