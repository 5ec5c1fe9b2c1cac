// Stand-in for the game's menu classes (main menu, new-game panel, pause menu, weapon inspect card, menu boat, skins, Steam lobby, save).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ButtonManager : MonoBehaviour
{
    public GameObject _createDefaultDifficultyText;
    public Button _createServerButton;
    public Toggle _friendlyFireToggle;
    public GameObject _newGameScreen;

    public void NewGameButton()
    {
        CanvasManager canvas = FindAnyObjectByType<CanvasManager>();
        if (canvas) canvas.ShowMainButtons(false);
        _newGameScreen.SetActive(true);
    }

    public void MainMenuButton()
    {
        PauseManager.TogglePause(false);
        foreach (Player player in PlayerManager.Players.ToArray()) StandInGame.DespawnPlayer(player);
        FishNet.InstanceFinder.ClientManager?.StopConnection();
        FishNet.InstanceFinder.ServerManager?.StopConnection();
        SteamManager.CurrentLobbyID = Steamworks.CSteamID.Nil;
        _newGameScreen.SetActive(false);
        MainMenuManager.EnterMenu();
    }
}

public class CanvasManager : MonoBehaviour
{
    public CanvasGroup _mainMenuCanvas;
    public List<GameObject> _allMainMenuButtons = new List<GameObject>();
    public GameObject _howToFishTitle;

    public void ShowMainButtons(bool to)
    {
        foreach (GameObject button in _allMainMenuButtons) button.SetActive(to);
        _howToFishTitle.SetActive(to);
    }
}

public class UIButton : MonoBehaviour
{
    public Selectable _selectOnSubmit;
}

public class PauseManager : MonoBehaviour
{
    public static PauseManager Instance;
    public static bool IsPaused;
    public GameObject _mainScreen;

    private void Awake() => Instance = this;

    public static void TogglePause(bool to)
    {
        if (to && MainMenuManager.IsInMenu) return;
        IsPaused = to;
        if (Instance && Instance._mainScreen) Instance._mainScreen.SetActive(to);
        PlayerCamera.ToggleMouse(to || MainMenuManager.IsInMenu);
    }
}

/// <summary>
/// Empty in this stub: the boat has no driving behaviour.
/// </summary>
public class SelfDrivingBoat : MonoBehaviour { }

public class MainMenuManager : MonoBehaviour
{
    public static MainMenuManager Instance;
    public static bool IsInMenu;
    public static Camera MenuCam;
    public SelfDrivingBoat _boat;

    private void Awake() => Instance = this;

    public static void EnterMenu() => SetMenu(true);

    public static void LeaveMenu() => SetMenu(false);

    private static void SetMenu(bool to)
    {
        IsInMenu = to;
        if (MenuCam) MenuCam.enabled = to;
        if (Instance && Instance._boat) Instance._boat.gameObject.SetActive(to);
        CanvasManager canvas = FindAnyObjectByType<CanvasManager>();
        if (canvas)
        {
            canvas._mainMenuCanvas.gameObject.SetActive(to);
            canvas.ShowMainButtons(to);
        }
        if (PlayerUI.Instance) PlayerUI.Instance.gameObject.SetActive(!to);
        if (to) PlayerThinking.Close();
        PlayerCamera.ToggleMouse(to || PauseManager.IsPaused);
    }
}

/// <summary>
/// Holds only the inspect fields; nothing in this stub fills them.
/// </summary>
public class WeaponUI : MonoBehaviour
{
    public RectTransform _weaponInspectHolder;
    public TextMeshProUGUI _inspectedNameText;
    public TextMeshProUGUI _descriptionText;
}

/// <summary>
/// Only the lobby ID is kept; this stub makes no Steam calls.
/// </summary>
public static class SteamManager
{
    public static Steamworks.CSteamID CurrentLobbyID = Steamworks.CSteamID.Nil;
}

public static class SaveManager
{
    public class ServerSaveObject
    {
        public int SpawnedIsland = 1;
    }

    public static ServerSaveObject CurServerSave = new ServerSaveObject();
}

public class OnlineIslandManager : FishNet.Object.NetworkBehaviour
{
    public GameObject _island;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartServer()
    {
        _island.SetActive(SaveManager.CurServerSave != null && SaveManager.CurServerSave.SpawnedIsland != 0);
    }
}

public static class LocalSkin
{
    public static Vector3 LocalSkinColor = new Vector3(1f, 0.8f, 0.6f);
    public static Vector3 LocalOutfitColor = new Vector3(0.2f, 0.3f, 0.8f), LocalOutfitColor2 = Vector3.one, LocalOutfitColor3 = Vector3.zero;
    public static Vector3 LocalHatColor = new Vector3(0.8f, 0.2f, 0.2f), LocalHatColor2 = Vector3.one, LocalHatColor3 = Vector3.zero;
    public static Vector3 LocalAccessoryColor = new Vector3(0.9f, 0.8f, 0.1f), LocalAccessoryColor2 = Vector3.one, LocalAccessoryColor3 = Vector3.zero;
    public static byte LocalHatIndex, LocalOutfitIndex, LocalAccessoryIndex;
    public static bool IsBean;
}

public static class SkinManager
{
    public static readonly List<Mesh> Hats = new List<Mesh>(), Outfits = new List<Mesh>(), Accessories = new List<Mesh>();

    public static Mesh GetHat(int index) => Hats[index];
    public static Mesh GetOutfit(int index) => Outfits[index];
    public static Mesh GetAccessory(int index) => Accessories[index];
}

public static class ShaderManager
{
    public static void SetPlayerColors(Renderer renderer, Vector3 skin, Vector3 color1, Vector3 color2, Vector3 color3)
    {
        Material material = renderer.material;
        material.SetColor("_SkinColor", new Color(skin.x, skin.y, skin.z));
        material.SetColor("_Color1", new Color(color1.x, color1.y, color1.z));
        material.SetColor("_Color2", new Color(color2.x, color2.y, color2.z));
        material.SetColor("_Color3", new Color(color3.x, color3.y, color3.z));
    }
}
