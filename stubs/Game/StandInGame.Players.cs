// Stand-in for the game's gameplay setup (no game here): server object, managers, and spawning/despawning player trees.
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using TMPro;
using UnityEngine;

public static partial class StandInGame
{
    public static readonly Dictionary<int, string> SteamNames = new Dictionary<int, string>();

    public static void BuildGameplay()
    {
        Server server = new GameObject("Server").AddComponent<Server>();
        server.DynamicObjectsHolder = new GameObject("DynamicObjects").transform;
        GameObject managers = new GameObject("GameplayManagers");
        managers.AddComponent<ProjectileManager>();
        managers.AddComponent<ItemManager>();
        GameInfo.IDToItem(0);
    }

    public static void StartGameplay()
    {
        MainMenuManager.LeaveMenu();
        foreach (NetworkConnection connection in InstanceFinder.ServerManager.Clients.Values.ToArray())
            if (!PlayerManager.Players.Any(player => player && player.Owner == connection))
                SpawnPlayer(connection, SteamNames.TryGetValue(connection.ClientId, out string name) ? name : "Player " + connection.ClientId);
    }

    static Vector3 SpawnPosition(int clientId) => new Vector3(clientId * 2f, 0f, 0f);

    public static Player SpawnPlayer(NetworkConnection conn, string steamName)
    {
        SteamNames[conn.ClientId] = steamName;
        var root = new GameObject("Player " + steamName);
        root.transform.position = SpawnPosition(conn.ClientId);
        Player player = root.AddComponent<Player>();
        player.Transform = root.transform;
        player.SteamName = steamName;

        GameObject body = PlayerPart("Body", root.transform, Vector3.zero);
        body.layer = GameInfo.PlayerLayer;
        BoxCollider hitBox = body.AddComponent<BoxCollider>();
        hitBox.center = new Vector3(0f, 0.9f, 0f);
        hitBox.size = new Vector3(0.8f, 1.8f, 0.8f);
        PlayerPart("BodyMesh", body.transform, new Vector3(0f, 0.8f, 0f)).AddComponent<MeshRenderer>();
        GameObject head = PlayerPart("Head", body.transform, new Vector3(0f, 1.6f, 0f));
        head.AddComponent<MeshRenderer>();
        player.Body = body.AddComponent<PlayerBody>();
        player.Body.Head = head.transform;
        var canvas = new GameObject("NameCanvas", typeof(RectTransform));
        canvas.transform.SetParent(body.transform, false);
        canvas.transform.localPosition = new Vector3(0f, 2.2f, 0f);
        canvas.transform.localScale = Vector3.one * 0.01f;
        canvas.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(300f, 60f);
        var nameText = new GameObject("NameText", typeof(RectTransform));
        nameText.transform.SetParent(canvas.transform, false);
        ((RectTransform)nameText.transform).sizeDelta = new Vector2(300f, 50f);
        TextMeshProUGUI label = nameText.AddComponent<TextMeshProUGUI>();
        label.alignment = TextAlignmentOptions.Center;
        label.fontSize = 36f;
        player.Body._nameTextCanvasHolder = canvas.transform;

        GameObject camHolder = PlayerPart("CameraHolder", root.transform, new Vector3(0f, 1.6f, 0f));
        player.CamObject = camHolder.transform;
        player.Camera = PlayerPart("PlayerCamera", camHolder.transform, Vector3.zero).AddComponent<Camera>();
        GameObject deathCam = PlayerPart("DeathCam", root.transform, Vector3.zero);
        Camera deathCamera = PlayerPart("DeathCamera", deathCam.transform, Vector3.zero).AddComponent<Camera>();
        deathCamera.enabled = false;
        player.DeathCam = deathCam.AddComponent<PlayerDeathCam>();
        player.DeathCam._player = player;
        player.DeathCam._deathCam = deathCamera;
        player.DeathCam.enabled = false;

        player.Vitals = root.AddComponent<PlayerVitals>();
        player.Vitals._player = player;
        player.Dying = root.AddComponent<PlayerDying>();
        player.Dying._player = player;
        player.Dying._respawnPosition = root.transform.position;
        player.Inventory = root.AddComponent<PlayerInventory>();
        player.Inventory._player = player;
        player.Holding = root.AddComponent<PlayerHolding>();
        player.Holding._player = player;
        player.Movement = root.AddComponent<PlayerMovement>();
        player.Movement._player = player;
        player.Movement._floorY = root.transform.position.y;
        player.Other = root.AddComponent<OtherPlayer>();
        player.Other._player = player;
        player.Other._nameText = label;

        InstanceFinder.ServerManager.Spawn(root, conn);
        return player;
    }

    public static void DespawnPlayer(Player player)
    {
        if (!player) return;
        foreach (Item item in player.Inventory._items.Values.ToArray())
            if (item) item.DestroyItem(0f, byte.MaxValue);
        if (player.Dying.DeadPlayer) Object.Destroy(player.Dying.DeadPlayer.gameObject);
        InstanceFinder.ServerManager.Despawn(player.gameObject);
    }

    static GameObject PlayerPart(string name, Transform parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }
}
