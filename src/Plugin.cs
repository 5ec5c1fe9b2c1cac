/*
 * Runs the Rounds game mode as a BepInEx plug-in. Awake validates each subsystem and initializes
 * the arenas, the lobby network and the projectile effects. It then registers a runtime-session
 * upgrade context and the mode with GameModeApi, and applies every Harmony patch in the assembly.
 * RefreshModeState and EnterLobby respond to GameModeApi events: they swap the upgrade context in
 * and out and start the session's lobby once managed startup is ready. Update polls every frame
 * and drives the draft, camera, countdown, leaderboard and lobby UIs from the session phase and
 * LobbyNetwork state. The patches read the static flags such as IsModeActive, IsModalUiOpen and
 * AllowsNativeRespawn to decide whether stock behavior runs.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using GameModeCore;
using HarmonyLib;
using UpgradeCore;
using UnityEngine;

namespace GameModeRounds;

/// <summary>
/// The plug-in id, a constant so that constant expressions can use it.
/// </summary>
internal static class Metadata { public const string Guid = Plugin.Id; }

/// <summary>
/// Soft dependencies let BepInEx load these plug-ins before this one when they are installed,
/// without making them required.
/// </summary>
[BepInDependency("LanvoRo.GameModeCore", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("LanvoRo.GMMapLoader", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("LanvoRo.UpgradeCore", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("LanvoRo.StatusCore", BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin(Id, "GameMode: Rounds", "0.2.0")]
public class Plugin : BaseUnityPlugin
{
    public const string Id = "LanvoRo.GameModeRounds";
    public const string ModeId = "LanvoRo.GameModeRounds";
    /// <summary>
    /// The mode shares the plugin id; the upgrade context is "LanvoRo.GameModeRounds/match".
    /// </summary>
    public const string UpgradeContextId = ModeId + "/match";

    public static string Name => "GameMode: Rounds";
    public static string Version => "0.2.0";

    /// <summary>
    /// Holds the upgrade context that was active before this mode activated its own. While it is
    /// non-null, RefreshModeState does not swap the context again, and Deactivate knows it has a
    /// context to restore.
    /// </summary>
    private string? _previousUpgradeContextId;

    private readonly NativeMenuLobbyUi _menuLobbyUi = new();
    private readonly NativeLobbyUi _lobbyUi = new();
    private readonly DraftCameraFocus _draftCamera = new();
    private readonly PhysicalUpgradeDraft _physicalDraft = new();
    private readonly RoundCountdownUi _countdownUi = new();
    private readonly RoundLeaderboardUi _leaderboardUi = new();
    /// <summary>
    /// Set only when Update has shown the cursor for the lobby or results UI, so RestoreMouse
    /// leaves the cursor alone unless this plug-in took it.
    /// </summary>
    private bool _ownsMouse;

    internal static ManualLogSource Log { get; private set; } = null!;
    internal static Plugin? Instance { get; private set; }
    /// <summary>
    /// Unity's bool conversion makes Instance false once the plug-in object is destroyed. All three
    /// checks must pass, so a selected mode whose session has not started, or has stopped, reads as
    /// inactive.
    /// </summary>
    internal static bool IsModeActive => Instance && GameModeApi.IsActive(ModeId) && Instance.Session.IsActive;
    internal static bool IsLobbyOpen => Instance && GameModeApi.IsActive(ModeId) &&
        Instance.Session.Phase == RoundPhase.Lobby;

    /// <summary>
    /// Round-owned menus, the countdown, and watching another player's draft
    /// block native player input.
    /// </summary>
    internal static bool IsModalUiOpen => IsModeActive && (Instance!.Session.Phase is RoundPhase.Lobby or RoundPhase.Countdown or RoundPhase.Results ||
        (Instance.Session.Phase == RoundPhase.UpgradeDraft && !LobbyNetwork.CanLocalChooseUpgrade));

    /// <summary>
    /// Native respawn stays off while a round is counting down or being played.
    /// </summary>
    internal static bool AllowsNativeRespawn => !IsModeActive ||
        Instance!.Session.Phase is not (RoundPhase.Countdown or RoundPhase.Playing);

    /// <summary>
    /// True only for the player whose turn it is to pick, which is the complement of the draft case
    /// in IsModalUiOpen.
    /// </summary>
    internal static bool LocksLocalDraftMovement => IsModeActive && Instance!.Session.Phase == RoundPhase.UpgradeDraft &&
        LobbyNetwork.CanLocalChooseUpgrade;

    internal PhysicalUpgradeDraft PhysicalDraft => _physicalDraft;

    internal RoundSession Session { get; } = new();

    /// <summary>
    /// All Validate calls run before anything is initialized or registered. The upgrade context is
    /// registered before the round upgrades and before the mode itself. Patches are applied last,
    /// just before the first RefreshModeState, which brings the plug-in in line with whatever mode
    /// is already active at load.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        Log = Logger;

        RoundSession.Validate();
        GameModeRoundsText.Validate();
        WeaponUpgradeEffects.Validate();
        PlayerUpgradeEffects.Validate();
        EnemyHealthBar.Validate();
        RoundPlayerScale.Validate();
        RoundSpectatorCamera.Validate();
        UpgradeAcquisitionOrder.Validate();
        RoundProjectileEffects.Validate();
        RoundArenas.Validate();
        PhysicalUpgradeDraft.Validate();
        DraftCameraFocus.Validate();
        UpgradeJournal.Validate();
        RoundCountdownUi.Validate();
        RoundLeaderboardUi.Validate();
        RoundAuraVisuals.Validate();
        NativeMenuLobbyUi.Validate();
        NativeLobbyUi.Validate();
        RoundArenas.Initialize();
        LobbyNetwork.Initialize();
        RoundProjectileEffects.Initialize();

        // Registered with a RuntimeSession lifetime; EnterLobby clears this context's state at the
        // start of every session.
        UpgradeApi.Contexts.Register(new UpgradeContextDefinition(
            UpgradeContextId, UpgradeLifetime.RuntimeSession));
        GameModeRoundsUpgrades.Register();
        PlayerUpgradeEffects.Initialize();
        UpgradeAcquisitionOrder.Initialize();

        GameModeApi.ActiveModeChanged += RefreshModeState;
        GameModeApi.ManagedStartupReady += EnterLobby;
        GameModeApi.Register(new GameModeDefinition(
            ModeId, "Rounds", 30, GameModeStartupPolicy.RequiresLobbyConfirmation));

        // Applies every HarmonyPatch class in this assembly under the harmony id ModeId.
        new Harmony(ModeId).PatchAll(typeof(Plugin).Assembly);
        RefreshModeState();
        Log.LogInfo($"Plugin {Name} is loaded!");
    }

    /// <summary>
    /// Unsubscribes from the events first, so no mode change can re-enter the lobby during
    /// teardown. It then lets Deactivate restore the previous upgrade context before the static
    /// subsystems are reset.
    /// </summary>
    private void OnDestroy()
    {
        GameModeApi.ActiveModeChanged -= RefreshModeState;
        GameModeApi.ManagedStartupReady -= EnterLobby;
        Deactivate();
        RoundArenas.Reset();
        LobbyNetwork.Reset();
        RoundProjectileEffects.Reset();
        RoundAuraVisuals.Reset();
        _menuLobbyUi.Dispose();
        _lobbyUi.Dispose();
        _physicalDraft.Dispose();
        _countdownUi.Dispose();
        _leaderboardUi.Dispose();
        UpgradeJournal.Reset();
        UpgradeAcquisitionOrder.Reset();
        Instance = null;
    }

    private void Update()
    {
        PlayerUpgradeEffects.Update();
        RoundSpectatorCamera.UpdateInput();
        LobbyNetwork.UpdateCountdown();
        UpgradeJournal.RefreshTitle();

        var player = Player.LocalPlayer;
        // The menu lobby only appears once GameModeApi reports managed startup ready, and it hides
        // while the game is paused.
        bool lobbyOpen = IsLobbyOpen && GameModeApi.IsManagedStartupReady && !PauseManager.IsPaused;
        bool draftOpen = IsModeActive && Session.Phase == RoundPhase.UpgradeDraft && player &&
            !PauseManager.IsPaused;
        // The null-forgiving operator holds here because draftOpen already requires a local
        // player.
        bool playerDraftOpen = draftOpen && LobbyNetwork.CanLocalChooseUpgrade && !player!.Dying.IsDead;
        // The physical draft shows only when there are choices to offer; when the local player may
        // pick and is alive, it is also told that this player is the one drafting.
        _physicalDraft.Refresh(draftOpen && LobbyNetwork.UpgradeChoices.Length > 0,
            playerDraftOpen, LobbyNetwork.ActiveDrafterClientId);
        // The camera follows the active drafter only when the local player is watching another
        // player's turn.
        _draftCamera.Refresh(
            draftOpen && !LobbyNetwork.CanLocalChooseUpgrade,
            LobbyNetwork.ActiveDrafterClientId, _physicalDraft.FocusPosition);
        bool resultsOpen = IsModeActive && player && !PauseManager.IsPaused &&
            Session.Phase == RoundPhase.Results;
        // Only the lobby and results screens take the cursor; leaving them hands it back through
        // RestoreMouse.
        bool uiOpen = lobbyOpen || resultsOpen;
        if (uiOpen)
        {
            PlayerCamera.ToggleMouse(true);
            _ownsMouse = true;
        }
        else
        {
            RestoreMouse();
        }

        _menuLobbyUi.SetVisible(lobbyOpen);
        // Passing an empty array while the lobby is closed clears the boat avatars.
        MenuBoatLobbyAvatars.Refresh(lobbyOpen ? LobbyNetwork.Players : System.Array.Empty<LobbyPlayer>());
        _lobbyUi.SetVisible(resultsOpen);
        _countdownUi.Refresh(IsModeActive && Session.Phase == RoundPhase.Countdown && player,
            LobbyNetwork.CountdownEndTick, LobbyNetwork.CountdownTarget);
        // The leaderboard hides while the journal (thinking) view is open and during the lobby and
        // results phases.
        bool leaderboardOpen = IsModeActive && player && !PauseManager.IsPaused && !PlayerThinking.IsThinking &&
            Session.Phase is RoundPhase.Countdown or RoundPhase.Playing or RoundPhase.UpgradeDraft;
        _leaderboardUi.Refresh(leaderboardOpen, LobbyNetwork.Players,
            LobbyNetwork.CompletedRounds, LobbyNetwork.RoundCount);
    }

    private void RefreshModeState()
    {
        if (!GameModeApi.IsActive(ModeId))
        {
            Deactivate();
            return;
        }

        // For example, if context "A" is active when Rounds is selected, "A" is stored and the
        // match context is activated. A second refresh sees "A" stored and does not overwrite it
        // with the match context.
        if (_previousUpgradeContextId == null)
        {
            _previousUpgradeContextId = UpgradeApi.Contexts.ActiveId;
            UpgradeApi.Contexts.Activate(UpgradeContextId);
        }

        // ManagedStartupReady only covers startup that becomes ready later; this handles
        // activation after startup is already ready.
        if (GameModeApi.IsManagedStartupReady)
        {
            EnterLobby();
        }
    }

    private void EnterLobby()
    {
        // Both the ManagedStartupReady event and RefreshModeState can reach this method; the
        // Session.IsActive check keeps a running session from being reset.
        if (!GameModeApi.IsActive(ModeId) || Session.IsActive)
        {
            return;
        }

        // Clears the acquisition order and the match context's upgrade state, so each session
        // starts with no upgrades.
        UpgradeAcquisitionOrder.Clear();
        UpgradeApi.State.ClearRuntimeContext(UpgradeContextId);
        Session.EnterLobby();
        LobbyNetwork.JoinLobby();
        Log.LogInfo("GameMode: Rounds session entered the pre-spawn lobby phase.");
    }

    private void Deactivate()
    {
        // Returns early when there is nothing to undo, which makes the calls from RefreshModeState
        // and OnDestroy safe to repeat.
        if (!Session.IsActive && _previousUpgradeContextId == null)
        {
            return;
        }

        Session.Stop();
        LobbyNetwork.ClearLobby();
        MenuBoatLobbyAvatars.Reset();
        _menuLobbyUi.Reset();
        _lobbyUi.SetVisible(false);
        _draftCamera.Reset();
        _physicalDraft.Reset();
        _countdownUi.Reset();
        _leaderboardUi.Reset();
        UpgradeJournal.Reset();
        RoundProjectileEffects.Clear();
        RoundAuraVisuals.Reset();
        RoundSpectatorCamera.Reset();
        RoundArenas.Deactivate();
        PlayerUpgradeEffects.Clear();
        UpgradeAcquisitionOrder.Clear();
        RestoreMouse();

        string? contextId = _previousUpgradeContextId;
        // The previous context is reactivated only if it is still registered, and the stored id is
        // cleared in every case.
        if (contextId != null && UpgradeApi.Contexts.TryGet(contextId, out _))
        {
            UpgradeApi.Contexts.Activate(contextId);
        }
        _previousUpgradeContextId = null;
    }

    private void RestoreMouse()
    {
        if (!_ownsMouse)
        {
            return;
        }

        // When handing the cursor back, it stays visible only if the game is paused or in the main
        // menu.
        PlayerCamera.ToggleMouse(PauseManager.IsPaused || MainMenuManager.IsInMenu);
        _ownsMouse = false;
    }
}
