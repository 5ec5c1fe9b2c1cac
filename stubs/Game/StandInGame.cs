// Stand-in for the game's native scene: builds the menu, HUD, journal, pause, boss and menu-boat trees in code.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static partial class StandInGame
{
    const int JournalLayer = 11;
    static readonly Vector2 Center = new Vector2(0.5f, 0.5f), Top = new Vector2(0.5f, 1f);
    static TMP_FontAsset _font;
    static Sprite _uiSprite;

    public static bool GameplayHeldByMode;

    // The native CREATE SERVER button: hosts again, then plays unless the selected mode holds the start for its lobby.
    static void CreateServer()
    {
        FishNet.InstanceFinder.NetworkManager.ServerManager.StartConnection();
        FishNet.InstanceFinder.NetworkManager.ClientManager.StartConnection();
        if (!GameplayHeldByMode) StartGameplay();
    }

    public static void BuildScene()
    {
        // Only the name of TextMesh Pro's default font is set here; the asset holds none of the
        // atlas textures or glyph data that TextMesh Pro's own LiberationSans SDF asset carries.
        _font = new TMP_FontAsset { name = "LiberationSans SDF" };
        _uiSprite = new Sprite { name = "Ui", border = new Vector4(8f, 8f, 8f, 8f) };
        Material lit = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
        BuildMenu(lit);
        BuildPause();
        BuildHud();
        BuildJournal(lit);
        GameObject island = Node("SupportIsland", null, new Vector3(0f, 0f, 60f));
        Solid("Ground", island.transform, Vector3.zero, new Vector3(20f, 1f, 20f), lit);
        island.SetActive(false);
        Node("OnlineIslandManager", null, Vector3.zero, typeof(OnlineIslandManager)).GetComponent<OnlineIslandManager>()._island = island;
        BuildGameplay();
        MainMenuManager.EnterMenu();
    }

    static void BuildMenu(Material lit)
    {
        GameObject managers = Node("MenuManagers", null, Vector3.zero, typeof(ButtonManager), typeof(CanvasManager), typeof(MainMenuManager));
        ButtonManager buttons = managers.GetComponent<ButtonManager>();
        CanvasManager canvasManager = managers.GetComponent<CanvasManager>();
        MainMenuManager menu = managers.GetComponent<MainMenuManager>();

        Camera menuCamera = Node("MenuCamera", null, new Vector3(0f, 2f, 0f), typeof(Camera)).GetComponent<Camera>();
        menuCamera.gameObject.tag = "MainCamera";
        menuCamera.transform.LookAt(new Vector3(0f, 1f, 8f));
        MainMenuManager.MenuCam = menuCamera;

        GameObject boat = Node("MenuBoat", null, new Vector3(0f, 0f, 8f), typeof(SelfDrivingBoat));
        menu._boat = boat.GetComponent<SelfDrivingBoat>();
        Solid("Hull", boat.transform, new Vector3(0f, -0.25f, 0f), new Vector3(6f, 0.5f, 2.5f), lit);
        Solid("PlankCurve", boat.transform, new Vector3(0f, 0.05f, 0f), new Vector3(5.5f, 0.1f, 2f), lit);
        Transform characters = Node("Characters", boat.transform, Vector3.zero).transform;
        string[] seats = { "SkinPreview", "Character", "Character (1)", "Character (2)" };
        for (int i = 0; i < seats.Length; i++) Character(seats[i], characters, new Vector3(-2.1f + 1.4f * i, 0f, 0f), lit);
        GameObject bean = Node("BeanGuy", characters, new Vector3(-2.1f, 0f, 0f));
        Solid("Bean", bean.transform, new Vector3(0f, 0.8f, 0f), new Vector3(0.7f, 1.6f, 0.7f), lit);
        bean.SetActive(false);
        for (int i = 0; i < 3; i++)
        {
            SkinManager.Hats.Add(Box("Hat_" + i, new Vector3(0.5f + 0.1f * i, 0.25f, 0.5f)));
            SkinManager.Outfits.Add(Box("Outfit_" + i, new Vector3(0.7f, 0.8f + 0.1f * i, 0.4f)));
            SkinManager.Accessories.Add(Box("Accessory_" + i, new Vector3(0.2f + 0.1f * i, 0.2f, 0.1f)));
        }

        RectTransform canvas = Canvas("MenuCanvas");
        RectTransform main = Ui("MainMenu", canvas, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, typeof(CanvasGroup));
        canvasManager._mainMenuCanvas = main.GetComponent<CanvasGroup>();
        canvasManager._howToFishTitle = Label("Title", main, "MAIN MENU", Top, new Vector2(0f, -80f), new Vector2(800f, 120f), 72f).gameObject;
        canvasManager._allMainMenuButtons.Add(MakeButton("NewGameButton", main, "NEW GAME", Center, new Vector2(0f, 0f), new Vector2(360f, 64f), buttons.NewGameButton).gameObject);

        RectTransform newGameScreen = Ui("NewGameScreen", main, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        RectTransform newGame = Ui("NewGame", newGameScreen, Center, Center, Vector2.zero, new Vector2(620f, 540f), typeof(CanvasRenderer), typeof(Image));
        newGame.GetComponent<Image>().sprite = _uiSprite;
        RectTransform panel = Ui("Panel", newGame, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        Label("NewTitle", panel, "NEW GAME", Top, new Vector2(0f, -20f), new Vector2(560f, 60f), 44f);
        SelectorRow("MultiplayerModeRow", panel, "Multiplayer", "Online", -100f);
        buttons._createDefaultDifficultyText = SelectorRow("DifficultyRow", panel, "Difficulty", "Default", -170f).gameObject;
        RectTransform friendlyFire = Ui("FriendlyFireRow", panel, Top, Top, new Vector2(0f, -240f), new Vector2(560f, 60f));
        Label("Label", friendlyFire, "Friendly Fire", new Vector2(0f, 0.5f), new Vector2(140f, 0f), new Vector2(280f, 60f));
        buttons._friendlyFireToggle = Ui("FriendlyFireToggle", friendlyFire, new Vector2(0.8f, 0.5f), new Vector2(0.8f, 0.5f), Vector2.zero, new Vector2(40f, 40f),
            typeof(CanvasRenderer), typeof(Image), typeof(Toggle)).GetComponent<Toggle>();
        Ui("Checkmark", buttons._friendlyFireToggle.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, typeof(CanvasRenderer), typeof(Image));
        Ui("Space", panel, Top, Top, new Vector2(0f, -300f), new Vector2(560f, 40f));
        buttons._createServerButton = MakeButton("CreateServerButton", panel, "CREATE SERVER", Top, new Vector2(0f, -450f), new Vector2(360f, 64f), CreateServer);
        buttons._newGameScreen = newGameScreen.gameObject;
        newGameScreen.gameObject.SetActive(false);
    }

    static void BuildPause()
    {
        PauseManager pause = Node("PauseManager", null, Vector3.zero, typeof(PauseManager)).GetComponent<PauseManager>();
        RectTransform canvas = Canvas("PauseCanvas");
        RectTransform screen = Ui("MainScreen", canvas, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, typeof(CanvasRenderer), typeof(Image));
        Label("PausedTitle", screen, "PAUSED", Top, new Vector2(0f, -120f), new Vector2(600f, 100f), 64f);
        MakeButton("ResumeButton", screen, "RESUME", Center, new Vector2(0f, 40f), new Vector2(360f, 64f), () => PauseManager.TogglePause(false));
        MakeButton("MainMenuButton", screen, "MAIN MENU", Center, new Vector2(0f, -40f), new Vector2(360f, 64f),
            () => UnityEngine.Object.FindAnyObjectByType<ButtonManager>().MainMenuButton());
        pause._mainScreen = screen.gameObject;
        screen.gameObject.SetActive(false);
    }

    static void BuildHud()
    {
        RectTransform fx = Canvas("FXCanvas");
        PlayerUI.FXCanvasTrans = fx;
        GameObject prefabs = Node("Prefabs", null, Vector3.zero);
        prefabs.SetActive(false);
        PlayerUI.CanvasTextPrefab = Label("CanvasText", prefabs.transform, string.Empty, Center, Vector2.zero, new Vector2(400f, 60f));

        RectTransform hud = Canvas("PlayerUICanvas", typeof(PlayerUI), typeof(DeathUI), typeof(WeaponUI));
        PlayerUI ui = hud.GetComponent<PlayerUI>();
        ui._lookAtText = Label("LookAtText", hud, string.Empty, Center, new Vector2(0f, -60f), new Vector2(600f, 40f), 24f);
        ui._lookAtText.gameObject.SetActive(false);
        ui._islandWarning = Label("IslandWarning", hud, "Turn back! You are drifting away from the island.", Top, new Vector2(0f, -160f), new Vector2(900f, 50f)).gameObject;
        ui._islandWarning.SetActive(false);

        RectTransform healthBar = Ui("PlayerHealthBar", hud, Vector2.zero, Vector2.zero, new Vector2(40f, 40f), new Vector2(300f, 24f), typeof(CanvasRenderer), typeof(Image), typeof(PlayerHealthBar));
        healthBar.GetComponent<Image>().color = new Color(0.1f, 0.1f, 0.1f, 0.8f);
        healthBar.GetComponent<PlayerHealthBar>()._fill = Ui("Fill", healthBar, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, typeof(CanvasRenderer), typeof(Image)).GetComponent<Image>();

        ui._onHitUI = Ui("DamageNumbers", hud, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, typeof(OnHitUI)).GetComponent<OnHitUI>();
        for (int i = 0; i < 10; i++)
        {
            TextMeshProUGUI number = Label("DamageText", ui._onHitUI.transform, string.Empty, Center, Vector2.zero, new Vector2(160f, 50f), 36f);
            number.gameObject.SetActive(false);
            ui._onHitUI._damageTexts.Add(number);
        }

        DeathUI death = hud.GetComponent<DeathUI>();
        ui._deathUI = death;
        RectTransform deathScreen = Ui("DeathScreen", hud, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, typeof(CanvasGroup));
        death._deathCanvas = deathScreen.GetComponent<CanvasGroup>();
        Label("YouDiedText", deathScreen, "YOU DIED", Center, new Vector2(0f, 120f), new Vector2(800f, 100f), 72f);
        death._friendsHelpText = Label("FriendsHelpText", deathScreen, "Your friends can revive you", Center, new Vector2(0f, 40f), new Vector2(800f, 50f)).gameObject;
        death._bossUI = Label("BossUI", deathScreen, "Wait until the boss is defeated", Center, new Vector2(0f, -20f), new Vector2(800f, 50f)).gameObject;
        death._noBossUI = Label("NoBossUI", deathScreen, "Click to respawn", Center, new Vector2(0f, -80f), new Vector2(800f, 50f)).gameObject;
        death._giveUpMask = Ui("GiveUpMask", deathScreen, Center, Center, new Vector2(0f, -140f), new Vector2(300f, 20f), typeof(CanvasRenderer), typeof(Image)).GetComponent<Image>();
        deathScreen.gameObject.SetActive(false);

        WeaponUI weaponUi = hud.GetComponent<WeaponUI>();
        RectTransform inspect = Ui("WeaponInspect", hud, Center, Center, new Vector2(500f, 0f), new Vector2(500f, 400f), typeof(CanvasRenderer), typeof(Image));
        inspect.GetComponent<Image>().sprite = _uiSprite;
        weaponUi._weaponInspectHolder = inspect;
        weaponUi._inspectedNameText = Label("InspectedName", inspect, "Weapon", Top, new Vector2(0f, -30f), new Vector2(440f, 55f), 40f);
        weaponUi._descriptionText = Label("Description", inspect, "Description", Top, new Vector2(0f, -90f), new Vector2(430f, 200f), 24f);
        inspect.gameObject.SetActive(false);

        RectTransform bossRoot = Ui("BossUI", hud, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, typeof(BossUI));
        BossUI boss = bossRoot.GetComponent<BossUI>();
        RectTransform countdown = Ui("CountdownGroup", bossRoot, Center, Center, new Vector2(0f, 200f), new Vector2(400f, 160f), typeof(CanvasGroup));
        boss._countdownGroup = countdown.GetComponent<CanvasGroup>();
        boss._countdownGroup.alpha = 0f;
        Label("CountdownTitle", countdown, "The boss arrives in", Top, Vector2.zero, new Vector2(400f, 40f), 28f);
        boss._timeCountdownText = Label("TimeCountdownText", countdown, "0", Center, new Vector2(0f, -20f), new Vector2(400f, 100f), 96f);
        countdown.gameObject.SetActive(false);
        RectTransform bar = Ui("BossHealthBar", bossRoot, Top, Top, new Vector2(0f, -60f), new Vector2(230f, 22f), typeof(CanvasRenderer), typeof(Image));
        bar.GetComponent<Image>().color = new Color(0.1f, 0.1f, 0.1f, 0.8f);
        boss._bossHpToRotate = bar;
        boss._bossHealthLerped = Ui("HealthLerped", bar, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, typeof(CanvasRenderer), typeof(Image)).GetComponent<Image>();
        boss._bossHealthLerped.color = Color.white;
        boss._bossHealth = Ui("Health", bar, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, typeof(CanvasRenderer), typeof(Image)).GetComponent<Image>();
        boss._bossHealth.color = Color.red;
        bar.gameObject.SetActive(false);

        Label("TutorialText", hud, string.Empty, new Vector2(0.5f, 0f), new Vector2(0f, 160f), new Vector2(900f, 50f)).gameObject.SetActive(false);
        Node("TutorialManager", null, Vector3.zero, typeof(TutorialManager)).GetComponent<TutorialManager>()._tutorialText = hud.Find("TutorialText").GetComponent<TextMeshProUGUI>();
        Label("PlayerTutorialText", hud, string.Empty, new Vector2(0.5f, 0f), new Vector2(0f, 100f), new Vector2(900f, 50f)).gameObject.SetActive(false);
        Node("PlayerTutorial", null, Vector3.zero, typeof(PlayerTutorial)).GetComponent<PlayerTutorial>()._tutorialText = hud.Find("PlayerTutorialText").GetComponent<TextMeshProUGUI>();
    }

    static void BuildJournal(Material lit)
    {
        ThinkingUI ui = Node("ThinkingUI", null, Vector3.zero, typeof(ThinkingUI)).GetComponent<ThinkingUI>();
        RectTransform canvas = Canvas("ThinkingCanvas", typeof(CanvasGroup));
        ui._thinkingCanvas = canvas.GetComponent<CanvasGroup>();
        ui._titleText = Label("Title", canvas, ThinkingUI.EnglishTitle, Top, new Vector2(0f, -60f), new Vector2(1200f, 80f), 56f);
        ui._progressText = Label("ProgressText", canvas, string.Empty, new Vector2(0.5f, 0f), new Vector2(0f, 120f), new Vector2(800f, 50f));
        ui._dripProgressText = Label("DripProgressText", canvas, string.Empty, new Vector2(0.5f, 0f), new Vector2(0f, 60f), new Vector2(800f, 50f));

        GameObject world = Node("JournalWorld", null, new Vector3(0f, -100f, 0f));
        Camera camera = Node("JournalCamera", world.transform, new Vector3(0f, 0f, -3.5f), typeof(Camera)).GetComponent<Camera>();
        camera.fieldOfView = 40f;
        camera.targetTexture = new RenderTexture(1024, 512, 24) { name = "JournalTexture" };
        ui._journalCamera = camera;
        ui._journalWorld = world;
        for (int i = 0; i < 5; i++)
        {
            RectTransform slotRect = Ui("Slot" + i, canvas, Center, Center, new Vector2((i - 2) * 340f, 0f), new Vector2(300f, 420f), typeof(CanvasRenderer), typeof(RawImage), typeof(JournalSlot));
            JournalSlot slot = slotRect.GetComponent<JournalSlot>();
            slot._image = slotRect.GetComponent<RawImage>();
            slot._nameText = Label("Name", slotRect, string.Empty, new Vector2(0.5f, 0f), new Vector2(0f, 60f), new Vector2(280f, 40f), 28f);
            slot._dripText = slot._nameText.gameObject.AddComponent<DripText>();
            slot._worthText = Label("Worth", slotRect, string.Empty, new Vector2(0.5f, 0f), new Vector2(0f, 20f), new Vector2(280f, 30f), 22f);
            GameObject holder = Node("SlotToScale", world.transform, new Vector3((i - 2) * 0.9f, 0f, 0f));
            holder.transform.localScale = Vector3.zero;
            GameObject creature = Node("Creature", holder.transform, Vector3.zero, typeof(MeshFilter), typeof(MeshRenderer));
            creature.GetComponent<MeshRenderer>().sharedMaterial = lit;
            holder.layer = creature.layer = JournalLayer;
            slot._filter = creature.GetComponent<MeshFilter>();
            slot._slotToScale = holder;
            ui._slots.Add(slot);
        }
        camera.enabled = false;
        world.SetActive(false);
        canvas.gameObject.SetActive(false);
    }

    static GameObject Node(string name, Transform parent, Vector3 localPosition, params Type[] components)
    {
        GameObject node = new GameObject(name, components);
        if (parent) node.transform.SetParent(parent, false);
        node.transform.localPosition = localPosition;
        return node;
    }

    static Mesh Box(string name, Vector3 size)
    {
        Vector3 h = size * 0.5f;
        var vertices = new Vector3[8];
        for (int i = 0; i < 8; i++) vertices[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
        Mesh mesh = new Mesh { name = name, vertices = vertices };
        mesh.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 };
        mesh.RecalculateBounds();
        return mesh;
    }

    static void Solid(string name, Transform parent, Vector3 localPosition, Vector3 size, Material material)
    {
        GameObject solid = Node(name, parent, localPosition, typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
        solid.GetComponent<MeshFilter>().sharedMesh = Box(name, size);
        solid.GetComponent<MeshRenderer>().sharedMaterial = material;
        solid.GetComponent<BoxCollider>().size = size;
    }

    static void Character(string name, Transform parent, Vector3 localPosition, Material material)
    {
        GameObject character = Node(name, parent, localPosition);
        void Part(string part, Vector3 position, Mesh mesh)
        {
            SkinnedMeshRenderer renderer = Node(part, character.transform, position, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.sharedMaterial = material;
        }
        Part("CharacterHead", new Vector3(0f, 1.5f, 0f), Box("Head", new Vector3(0.5f, 0.5f, 0.5f)));
        Part("LeftHand", new Vector3(-0.45f, 0.9f, 0f), Box("Hand", new Vector3(0.15f, 0.15f, 0.15f)));
        Part("RightHand", new Vector3(0.45f, 0.9f, 0f), Box("Hand", new Vector3(0.15f, 0.15f, 0.15f)));
        Part("Hat", new Vector3(0f, 1.85f, 0f), Box("Hat", new Vector3(0.5f, 0.2f, 0.5f)));
        Part("Accessory", new Vector3(0f, 1.2f, -0.25f), Box("Accessory", new Vector3(0.2f, 0.2f, 0.1f)));
        Part("Outfit", new Vector3(0f, 0.8f, 0f), Box("Outfit", new Vector3(0.7f, 0.8f, 0.4f)));
    }

    static RectTransform Canvas(string name, params Type[] components)
    {
        var types = new List<Type> { typeof(RectTransform), typeof(Canvas) };
        types.AddRange(components);
        RectTransform rect = (RectTransform)new GameObject(name, types.ToArray()).transform;
        Canvas canvas = rect.GetComponent<Canvas>();
        // The helper fixes every canvas at 1920 by 1080 with its centre at (960, 540), whereas in
        // Unity a screen-space overlay canvas takes its size and position from the current screen.
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        rect.sizeDelta = new Vector2(1920f, 1080f);
        rect.localPosition = new Vector3(960f, 540f, 0f);
        return rect;
    }

    static RectTransform Ui(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size, params Type[] components)
    {
        var types = new List<Type> { typeof(RectTransform) };
        types.AddRange(components);
        RectTransform rect = (RectTransform)new GameObject(name, types.ToArray()).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = anchorMin == anchorMax ? anchorMin : Center;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    static TextMeshProUGUI Label(string name, Transform parent, string text, Vector2 anchor, Vector2 position, Vector2 size, float fontSize = 32f)
    {
        TextMeshProUGUI label = Ui(name, parent, anchor, anchor, position, size, typeof(CanvasRenderer), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.text = text;
        label.font = _font;
        label.fontSize = fontSize;
        label.alignment = TextAlignmentOptions.Center;
        return label;
    }

    static Button MakeButton(string name, Transform parent, string text, Vector2 anchor, Vector2 position, Vector2 size, UnityAction onClick)
    {
        RectTransform rect = Ui(name, parent, anchor, anchor, position, size, typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(UIButton));
        rect.GetComponent<Image>().sprite = _uiSprite;
        Ui("Outline", rect, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(6f, 6f), typeof(CanvasRenderer), typeof(Image)).GetComponent<Image>().sprite = _uiSprite;
        Label("Text", rect, text, Center, Vector2.zero, size);
        Button button = rect.GetComponent<Button>();
        if (onClick != null) button.onClick.AddListener(onClick);
        return button;
    }

    static TextMeshProUGUI SelectorRow(string name, Transform panel, string label, string value, float y)
    {
        RectTransform row = Ui(name, panel, Top, Top, new Vector2(0f, y), new Vector2(560f, 60f));
        Label("Label", row, label, new Vector2(0f, 0.5f), new Vector2(140f, 0f), new Vector2(280f, 60f));
        TextMeshProUGUI shown = Label("Value", row, value, new Vector2(0.75f, 0.5f), Vector2.zero, new Vector2(160f, 60f));
        MakeButton("PreviousButton", row, "<", new Vector2(0.55f, 0.5f), Vector2.zero, new Vector2(48f, 48f), null);
        MakeButton("NextButton", row, ">", new Vector2(0.95f, 0.5f), Vector2.zero, new Vector2(48f, 48f), null);
        return shown;
    }
}
