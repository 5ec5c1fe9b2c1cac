/*
 * Runs a lobby and round-based match over FishNet broadcasts: clients send join, ready, settings,
 * upgrade-pick, hover and pose requests, and the server answers each change by sending every
 * validated client a full LobbySnapshot. Server-side truth lives in the private underscore fields
 * and keyed collections, while the internal properties are client mirrors that only
 * OnClientSnapshot and ClearLobby overwrite. A match runs lobby ready-up, arena load, a tick-based
 * countdown, Playing, then an upgrade-draft countdown and a sequential draft, then the next round,
 * until the configured round count ends in Results. Initialize must run before any message is
 * sent, because it installs the serializers and runs the self-checks, and Register hooks the
 * handlers once per side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Serializing;
using FishNet.Transporting;
using GameModeCore;
using UnityEngine;
using UpgradeCore;

namespace GameModeRounds;

/// <summary>
/// What the countdown leads into; None is the default. It travels as one byte.
/// </summary>
internal enum RoundCountdownTarget : byte { None, Playing, UpgradeDraft }

internal static class LobbyNetwork
{
    /// <summary>
    /// Caps both the validated connections that BuildSnapshot takes and the player entries
    /// WriteSnapshot and ReadSnapshot put on the wire.
    /// </summary>
    private const int MaximumPlayers = 4;
    /// <summary>
    /// Only this many aura entries per player are written. ReadSnapshot still consumes any extra
    /// entries so the stream stays aligned.
    /// </summary>
    private const int MaximumAurasPerPlayer = 2;
    private const int MinimumPlayersToStart = 2;
    private const int MinimumRounds = 3;
    private const int MaximumRounds = 15;
    /// <summary>
    /// Upper bound on offered upgrades per drafter; BuildUpgradeChoices stops at it and the
    /// snapshot codec caps the choice list to it.
    /// </summary>
    private const int UpgradeChoiceCount = 5;
    /// <summary>
    /// Converted to ticks with the server tick rate in TryScheduleCountdown, rounding up.
    /// </summary>
    private const float RoundCountdownSeconds = 3.75f;
    /// <summary>
    /// Key that scopes every upgrade stack this mode adds or reads through UpgradeApi.State.
    /// </summary>
    private const string MatchId = "LanvoRo.GameModeRounds/match";
    /// <summary>
    /// The synced WeaponIndex is a position in this array, so reordering changes which weapon an
    /// existing index means. Validate requires entry 0 to equal DraftWeaponName.
    /// </summary>
    private static readonly string[] WeaponNames =
    [
        "Pistol",
        "Shotgun",
        "Assault Rifle",
        "SMG",
        "Sniper",
        "Knife",
        "Knuckles",
    ];
    private const string DraftWeaponName = "Pistol";
    /// <summary>
    /// Lobby name, ready flag and appearance per client id. They are filled by join and ready
    /// requests and pruned by RemoveStaleLobbyPlayers whenever a snapshot is built.
    /// </summary>
    private static readonly Dictionary<int, string> NameByClientId = [];
    private static readonly Dictionary<int, bool> ReadyByClientId = [];
    private static readonly Dictionary<int, LobbyAppearance> AppearanceByClientId = [];
    /// <summary>
    /// Client ids taken into the current match. MatchClientOrder keeps the same ids in lobby order,
    /// and that position is the arena slot index handed to RoundArenas.TryPlacePlayer.
    /// </summary>
    private static readonly HashSet<int> MatchClientIds = [];
    private static readonly List<int> MatchClientOrder = [];
    /// <summary>
    /// Drafters chosen when a round ends; they are held as ids until the draft countdown expires
    /// and are then resolved to live players.
    /// </summary>
    private static readonly List<int> PendingDraftClientIds = [];
    /// <summary>
    /// Remaining drafters in turn order; the head is the active drafter, and it is removed after a
    /// successful pick or a disconnect.
    /// </summary>
    private static readonly List<int> DraftOrder = [];
    private static readonly Dictionary<int, UpgradeChoice[]> DraftChoicesByClientId = [];
    private static readonly Dictionary<int, int> ScoreByClientId = [];
    /// <summary>
    /// Weapon instance spawned or reused for each client this round, so it can be stripped on
    /// death, disconnect, draft or match end.
    /// </summary>
    private static readonly Dictionary<int, Item> RoundWeaponByClientId = [];
    /// <summary>
    /// Handlers are kept in fields so that the same delegate instances go to both RegisterBroadcast
    /// and UnregisterBroadcast.
    /// </summary>
    private static readonly Action<LobbySnapshot, Channel> ClientSnapshotHandler = OnClientSnapshot;
    private static readonly Action<FishNet.Connection.NetworkConnection, LobbyJoinRequest, Channel> ServerJoinHandler = OnServerJoin;
    private static readonly Action<FishNet.Connection.NetworkConnection, LobbyReadyRequest, Channel> ServerReadyHandler = OnServerReady;
    private static readonly Action<FishNet.Connection.NetworkConnection, LobbySettingsRequest, Channel> ServerSettingsHandler = OnServerSettings;
    private static readonly Action<FishNet.Connection.NetworkConnection, UpgradeChoiceRequest, Channel> ServerUpgradeChoiceHandler = OnServerUpgradeChoice;
    private static readonly Action<FishNet.Connection.NetworkConnection, UpgradeHoverRequest, Channel> ServerUpgradeHoverHandler = OnServerUpgradeHover;
    private static readonly Action<FishNet.Connection.NetworkConnection, DraftPoseRequest, Channel> ServerDraftPoseHandler = OnServerDraftPose;
    private static readonly Action<FishNet.Connection.NetworkConnection, LobbySnapshotRequest, Channel> ServerSnapshotHandler = OnServerSnapshot;
    /// <summary>
    /// Per-side registration flags; they make Register idempotent and tell Reset which side needs
    /// unregistering.
    /// </summary>
    private static bool _clientRegistered;
    private static bool _serverRegistered;
    private static int _roundCount = RoundSession.DefaultRoundCount;
    private static int _completedRounds;
    private static byte _weaponIndex;
    private static bool _winnerGetsUpgrade;
    /// <summary>
    /// Client id whose turn it is in the draft, or -1 for none.
    /// </summary>
    private static int _activeDrafterClientId = -1;
    /// <summary>
    /// Choice index the active drafter is hovering, or -1 for none.
    /// </summary>
    private static int _hoveredUpgradeIndex = -1;
    private static bool _hasDraftPose;
    private static Vector3 _draftPosition;
    private static Quaternion _draftRotation = Quaternion.identity;
    /// <summary>
    /// Set only once every match player is present and alive in Playing. OnPlayerDied ignores
    /// deaths until then, so a round cannot resolve during spawn-in.
    /// </summary>
    private static bool _roundArmed;
    /// <summary>
    /// Guards against loading the arena twice while a start is already in flight.
    /// </summary>
    private static bool _startingMatch;
    /// <summary>
    /// Server tick at which the countdown ends. Zero means none is scheduled yet, and
    /// UpdateCountdown keeps retrying the schedule.
    /// </summary>
    private static uint _countdownEndTick;
    /// <summary>
    /// Tick after which draft placement runs, or zero when no placement is pending.
    /// </summary>
    private static uint _draftPlacementTick;
    private static RoundCountdownTarget _countdownTarget;
    /// <summary>
    /// The unmodified draft weapon handed to the active drafter; it is removed before every turn
    /// change.
    /// </summary>
    private static Item? _draftWeapon;

    /// <summary>
    /// Client-side mirrors of the last received snapshot. The host also fills them, because it
    /// receives its own snapshots as a client.
    /// </summary>
    internal static LobbyPlayer[] Players { get; private set; } = [];
    internal static int RoundCount { get; private set; } = RoundSession.DefaultRoundCount;
    internal static int CompletedRounds { get; private set; }
    internal static byte WeaponIndex { get; private set; }
    internal static bool WinnerGetsUpgrade { get; private set; }
    /// <summary>
    /// Indexes WeaponNames directly; OnClientSnapshot keeps WeaponIndex in range by replacing
    /// out-of-range values with 0.
    /// </summary>
    internal static string WeaponName => WeaponNames[WeaponIndex];
    internal static int ActiveDrafterClientId { get; private set; } = -1;
    internal static int HoveredUpgradeIndex { get; private set; } = -1;
    internal static bool HasDraftPose { get; private set; }
    internal static Vector3 DraftPosition { get; private set; }
    internal static Quaternion DraftRotation { get; private set; } = Quaternion.identity;
    internal static UpgradeChoice[] UpgradeChoices { get; private set; } = [];
    internal static uint CountdownEndTick { get; private set; }
    internal static RoundCountdownTarget CountdownTarget { get; private set; }
    /// <summary>
    /// True only when the local connection appears in the snapshot's player list and its client id
    /// equals the mirrored active drafter.
    /// </summary>
    internal static bool CanLocalChooseUpgrade =>
        LocalConnectionIndex() is var index && index >= 0 && Players[index].ClientId == ActiveDrafterClientId;
    /// <summary>
    /// Uses the mirrored player list, and falls back to the localized text when no name is found.
    /// </summary>
    internal static string ActiveDrafterName => Players.FirstOrDefault(player => player.ClientId == ActiveDrafterClientId).Name
        ?? GameModeRoundsText.Text("Another player", "Otro jugador");
    /// <summary>
    /// Settings are editable only on the host while the lobby is open; the server handler also
    /// requires the request to come from the local client.
    /// </summary>
    internal static bool CanLocalEditSettings => IsServer && Plugin.IsLobbyOpen;
    internal static bool HasLocalConnection => LocalConnectionIndex() >= 0;
    internal static bool LocalPlayerReady =>
        LocalConnectionIndex() is var index && index >= 0 && Players[index].Ready;
    internal static bool AllReady => CanStart(Players);
    /// <summary>
    /// True only on a machine whose FishNet server is initialized; many paths below use it to split
    /// host and client behaviour.
    /// </summary>
    private static bool IsServer => Server.Instance && Server.Instance.IsServerInitialized;
    /// <summary>
    /// A connection counts only when FishNet has authenticated it and GameModeApi has validated its
    /// client id. Every server handler and snapshot send filters on this.
    /// </summary>
    private static bool IsValidated(FishNet.Connection.NetworkConnection? connection) =>
        connection is { IsAuthenticated: true } && GameModeApi.IsClientValidated(connection.ClientId);

    /// <summary>
    /// Installs FishNet serializers for every message type and then runs the self-checks. The write
    /// and read order inside each pair must match field for field, or later fields are misread.
    /// </summary>
    internal static void Initialize()
    {
        // A join carries the display name followed by the appearance block from WriteAppearance.
        GenericWriter<LobbyJoinRequest>.SetWrite((writer, message) =>
        {
            writer.WriteString(message.Name);
            WriteAppearance(writer, message.Appearance);
        });
        GenericReader<LobbyJoinRequest>.SetRead(reader => new LobbyJoinRequest(
            reader.ReadStringAllocated(),
            ReadAppearance(reader)));
        GenericWriter<LobbyReadyRequest>.SetWrite((writer, message) => writer.WriteBoolean(message.Ready));
        GenericReader<LobbyReadyRequest>.SetRead(reader => new LobbyReadyRequest(reader.ReadBoolean()));
        // Settings are sent as a raw int round count, one byte of weapon index and the upgrade
        // flag; the server clamps them, not the sender.
        GenericWriter<LobbySettingsRequest>.SetWrite((writer, message) =>
        {
            writer.WriteInt32(message.RoundCount);
            writer.WriteUInt8Unpacked(message.WeaponIndex);
            writer.WriteBoolean(message.WinnerGetsUpgrade);
        });
        GenericReader<LobbySettingsRequest>.SetRead(reader => new LobbySettingsRequest(
            reader.ReadInt32(),
            reader.ReadUInt8Unpacked(),
            reader.ReadBoolean()));
        // Sends the player object id and the upgrade id string rather than an index, so the server
        // checks the id against its own stored choices.
        GenericWriter<UpgradeChoiceRequest>.SetWrite((writer, message) =>
        {
            writer.WriteInt32(message.PlayerObjectId);
            writer.WriteString(message.UpgradeId);
        });
        GenericReader<UpgradeChoiceRequest>.SetRead(reader => new UpgradeChoiceRequest(
            reader.ReadInt32(),
            reader.ReadStringAllocated()));
        GenericWriter<UpgradeHoverRequest>.SetWrite((writer, message) => writer.WriteInt32(message.ChoiceIndex));
        GenericReader<UpgradeHoverRequest>.SetRead(reader => new UpgradeHoverRequest(reader.ReadInt32()));
        GenericWriter<DraftPoseRequest>.SetWrite((writer, message) =>
        {
            writer.WriteVector3(message.Position);
            // Rotation uses FishNet's compressed 32-bit quaternion form, so the received value is
            // approximate and is normalized by the server.
            writer.WriteQuaternion32(message.Rotation);
        });
        GenericReader<DraftPoseRequest>.SetRead(reader => new DraftPoseRequest(
            reader.ReadVector3(),
            reader.ReadQuaternion32()));
        // The snapshot request has no payload: it writes nothing and reads back the default value.
        GenericWriter<LobbySnapshotRequest>.SetWrite((_, _) => { });
        GenericReader<LobbySnapshotRequest>.SetRead(_ => default);
        GenericWriter<LobbySnapshot>.SetWrite(WriteSnapshot);
        GenericReader<LobbySnapshot>.SetRead(ReadSnapshot);
        // Throws InvalidOperationException if any pure rule or the aura codec misbehaves, so a
        // broken build fails at load time instead of mid-match.
        Validate();
        ValidateAuraSerialization();
    }

    /// <summary>
    /// Safe to call repeatedly. Each side registers once, and only when its FishNet manager exists,
    /// so a later call can register a side that was missing before.
    /// </summary>
    internal static void Register()
    {
        RoundProjectileEffects.Register();
        if (!_clientRegistered && InstanceFinder.ClientManager)
        {
            InstanceFinder.ClientManager.RegisterBroadcast(ClientSnapshotHandler);
            _clientRegistered = true;
        }
        if (!_serverRegistered && InstanceFinder.ServerManager)
        {
            InstanceFinder.ServerManager.RegisterBroadcast(ServerJoinHandler);
            InstanceFinder.ServerManager.RegisterBroadcast(ServerReadyHandler);
            InstanceFinder.ServerManager.RegisterBroadcast(ServerSettingsHandler);
            InstanceFinder.ServerManager.RegisterBroadcast(ServerUpgradeChoiceHandler);
            InstanceFinder.ServerManager.RegisterBroadcast(ServerUpgradeHoverHandler);
            InstanceFinder.ServerManager.RegisterBroadcast(ServerDraftPoseHandler);
            InstanceFinder.ServerManager.RegisterBroadcast(ServerSnapshotHandler);
            // Disconnects are tracked server-side so lobby, match and draft state can be cleaned
            // per client.
            InstanceFinder.ServerManager.OnRemoteConnectionState += OnRemoteConnectionState;
            _serverRegistered = true;
        }
    }

    /// <summary>
    /// Registers first so that the snapshot reply can be received, then sends the Steam persona
    /// name, falling back to the OS user name when it is blank.
    /// </summary>
    internal static void JoinLobby()
    {
        Register();
        if (!InstanceFinder.ClientManager) return;
        var personaName = Steamworks.SteamFriends.GetPersonaName();
        InstanceFinder.ClientManager.Broadcast(new LobbyJoinRequest(
            string.IsNullOrWhiteSpace(personaName) ? Environment.UserName : personaName,
            LobbyAppearance.Local()));
    }

    /// <summary>
    /// Asks the server for a direct snapshot; the server answers only while the mode is active and
    /// the connection is validated.
    /// </summary>
    internal static void RequestSnapshot()
    {
        Register();
        if (InstanceFinder.ClientManager)
            InstanceFinder.ClientManager.Broadcast(new LobbySnapshotRequest());
    }

    internal static void SetLocalReady(bool ready)
    {
        if (!Plugin.IsLobbyOpen || !InstanceFinder.ClientManager) return;
        InstanceFinder.ClientManager.Broadcast(new LobbyReadyRequest(ready));
    }

    /// <summary>
    /// The weapon selectors cycle with wraparound, for example index 6 goes to 0 with seven
    /// weapons, and index 0 going back gives 6.
    /// </summary>
    internal static void SelectNextWeapon() => RequestSettings(RoundCount, (byte)((WeaponIndex + 1) % WeaponNames.Length), WinnerGetsUpgrade);
    internal static void SelectPreviousWeapon() => RequestSettings(RoundCount, (byte)(WeaponIndex == 0 ? WeaponNames.Length - 1 : WeaponIndex - 1), WinnerGetsUpgrade);
    /// <summary>
    /// Round count wraps within 3 to 15, so from 15 the next value is 3 and from 3 the previous
    /// value is 15.
    /// </summary>
    internal static void SelectNextRoundCount() => RequestSettings(RoundCount >= MaximumRounds ? MinimumRounds : RoundCount + 1, WeaponIndex, WinnerGetsUpgrade);
    internal static void SelectPreviousRoundCount() => RequestSettings(RoundCount <= MinimumRounds ? MaximumRounds : RoundCount - 1, WeaponIndex, WinnerGetsUpgrade);
    internal static void ToggleWinnerUpgrade() => RequestSettings(RoundCount, WeaponIndex, !WinnerGetsUpgrade);

    /// <summary>
    /// Sends the full settings triple so the server can replace all three values at once; non-hosts
    /// return early here.
    /// </summary>
    private static void RequestSettings(int roundCount, byte weaponIndex, bool winnerGetsUpgrade)
    {
        if (!CanLocalEditSettings || !InstanceFinder.ClientManager) return;
        InstanceFinder.ClientManager.Broadcast(new LobbySettingsRequest(roundCount, weaponIndex, winnerGetsUpgrade));
    }

    /// <summary>
    /// The local checks mirror the server ones: the phase must be the draft, the local player must
    /// be ours and the active drafter, and the index must fall inside the mirrored choices. The
    /// server still validates the upgrade id.
    /// </summary>
    internal static void SelectUpgrade(int index)
    {
        var player = Player.LocalPlayer;
        if (Plugin.Instance.Session.Phase != RoundPhase.UpgradeDraft
            || !player
            || !player.Owner.IsLocalClient
            || !CanLocalChooseUpgrade
            || index < 0
            || index >= UpgradeChoices.Length
            || !InstanceFinder.ClientManager)
        {
            return;
        }
        InstanceFinder.ClientManager.Broadcast(new UpgradeChoiceRequest(player.ObjectId, UpgradeChoices[index].Id));
    }

    /// <summary>
    /// Index -1 clears the hover. The range is checked against the mirrored choice list before
    /// sending.
    /// </summary>
    internal static void SetHoveredUpgrade(int index)
    {
        if (!CanLocalChooseUpgrade
            || !InstanceFinder.ClientManager
            || index < -1
            || index >= UpgradeChoices.Length)
        {
            return;
        }
        InstanceFinder.ClientManager.Broadcast(new UpgradeHoverRequest(index));
    }

    /// <summary>
    /// Only the active drafter streams its pose; the server further rejects non-finite or far-out
    /// values.
    /// </summary>
    internal static void SetDraftPose(Vector3 position, Quaternion rotation)
    {
        if (!CanLocalChooseUpgrade || !InstanceFinder.ClientManager) return;
        InstanceFinder.ClientManager.Broadcast(new DraftPoseRequest(position, rotation));
    }

    /// <summary>
    /// Runs for every spawned player. It skips the tutorial for the local owner, and on the server
    /// it outfits a match player who spawns mid-countdown or mid-round.
    /// </summary>
    internal static void OnPlayerStarted(Player player)
    {
        Register();
        if (Plugin.IsModeActive
            && player.Owner.IsLocalClient
            && PlayerTutorial.Instance)
        {
            PlayerTutorial.Instance.SkipTutorial();
        }
        if (IsServer
            && Plugin.IsModeActive
            && Plugin.Instance.Session.Phase is RoundPhase.Playing or RoundPhase.Countdown
            && MatchClientIds.Contains(player.Owner.ClientId))
        {
            // A match player spawning late is refilled, placed in the arena slot for its match
            // index and given the round weapon. Then the countdown is retried, or the round is
            // armed if play has already begun.
            player.Vitals.RestoreFullness(100);
            RoundArenas.TryPlacePlayer(player, MatchClientOrder.IndexOf(player.Owner.ClientId));
            GiveSelectedWeapon(player);
            if (Plugin.Instance.Session.Phase == RoundPhase.Countdown && TryScheduleCountdown())
                BroadcastSnapshot();
            else
                TryArmRound();
        }
        // Every local spawn pulls a fresh snapshot so that the mirrors catch up.
        if (player.Owner.IsLocalClient) RequestSnapshot();
    }

    /// <summary>
    /// Pushes the current lobby to everyone on the host, for example after the lobby opens.
    /// </summary>
    internal static void RefreshHostSnapshot()
    {
        Register();
        if (IsServer && Plugin.IsLobbyOpen) BroadcastSnapshot();
    }

    /// <summary>
    /// Destroys spawned weapons only on the server. Clients just drop their references, because the
    /// objects belong to the server.
    /// </summary>
    internal static void ClearLobby()
    {
        if (IsServer)
            RemoveDraftWeapon();
        else
            _draftWeapon = null;
        if (IsServer)
            RemoveAllRoundWeapons();
        else
            RoundWeaponByClientId.Clear();
        // Both the client mirrors and the server fields are reset, since a host holds both sets.
        Players = [];
        RoundCount = RoundSession.DefaultRoundCount;
        CompletedRounds = 0;
        WeaponIndex = 0;
        WinnerGetsUpgrade = false;
        ActiveDrafterClientId = -1;
        HoveredUpgradeIndex = -1;
        HasDraftPose = false;
        DraftPosition = default;
        DraftRotation = Quaternion.identity;
        UpgradeChoices = [];
        CountdownEndTick = 0;
        CountdownTarget = RoundCountdownTarget.None;
        _roundCount = RoundSession.DefaultRoundCount;
        _completedRounds = 0;
        _weaponIndex = 0;
        _winnerGetsUpgrade = false;
        _activeDrafterClientId = -1;
        _hoveredUpgradeIndex = -1;
        _hasDraftPose = false;
        _draftPosition = default;
        _draftRotation = Quaternion.identity;
        _roundArmed = false;
        _startingMatch = false;
        _countdownEndTick = 0;
        _draftPlacementTick = 0;
        _countdownTarget = RoundCountdownTarget.None;
        MatchClientIds.Clear();
        MatchClientOrder.Clear();
        PendingDraftClientIds.Clear();
        DraftOrder.Clear();
        DraftChoicesByClientId.Clear();
        ScoreByClientId.Clear();
        NameByClientId.Clear();
        ReadyByClientId.Clear();
        AppearanceByClientId.Clear();
    }

    /// <summary>
    /// Unlike ClearLobby, Reset also unhooks every broadcast handler and the connection event, so
    /// Register must run again before any traffic.
    /// </summary>
    internal static void Reset()
    {
        ClearLobby();
        if (_clientRegistered && InstanceFinder.ClientManager)
            InstanceFinder.ClientManager.UnregisterBroadcast(ClientSnapshotHandler);
        if (_serverRegistered && InstanceFinder.ServerManager)
        {
            InstanceFinder.ServerManager.UnregisterBroadcast(ServerJoinHandler);
            InstanceFinder.ServerManager.UnregisterBroadcast(ServerReadyHandler);
            InstanceFinder.ServerManager.UnregisterBroadcast(ServerSettingsHandler);
            InstanceFinder.ServerManager.UnregisterBroadcast(ServerUpgradeChoiceHandler);
            InstanceFinder.ServerManager.UnregisterBroadcast(ServerUpgradeHoverHandler);
            InstanceFinder.ServerManager.UnregisterBroadcast(ServerDraftPoseHandler);
            InstanceFinder.ServerManager.UnregisterBroadcast(ServerSnapshotHandler);
            InstanceFinder.ServerManager.OnRemoteConnectionState -= OnRemoteConnectionState;
        }
        _clientRegistered = false;
        _serverRegistered = false;
    }

    /// <summary>
    /// Accepted only while the lobby is open and from a validated connection. A blank name becomes
    /// "Player {id}"; other names are trimmed and cut to 32 characters, so a 40-character name
    /// keeps its first 32.
    /// </summary>
    private static void OnServerJoin(FishNet.Connection.NetworkConnection connection, LobbyJoinRequest message, Channel _)
    {
        if (!Plugin.IsLobbyOpen || !IsValidated(connection)) return;
        var requestedName = string.IsNullOrWhiteSpace(message.Name)
            ? $"Player {connection.ClientId}"
            : message.Name.Trim();
        NameByClientId[connection.ClientId] = requestedName.Substring(0, Math.Min(requestedName.Length, 32));
        AppearanceByClientId[connection.ClientId] = message.Appearance;
        BroadcastSnapshot();
    }

    /// <summary>
    /// Records the flag and starts the match once all players in the snapshot are ready.
    /// BuildSnapshot also prunes stale entries before the check.
    /// </summary>
    private static void OnServerReady(FishNet.Connection.NetworkConnection connection, LobbyReadyRequest message, Channel _)
    {
        if (!Plugin.IsLobbyOpen || !IsValidated(connection)) return;
        ReadyByClientId[connection.ClientId] = message.Ready;
        var snapshot = BuildSnapshot();
        // When not everyone is ready, or a start is already loading, the snapshot already built is
        // reused for the broadcast.
        if (!CanStart(snapshot.Players) || _startingMatch)
        {
            BroadcastSnapshot(snapshot);
            return;
        }

        _startingMatch = true;
        // Arena loading is asynchronous and OnInitialArenaLoaded finishes the start. A synchronous
        // failure undoes the guard and clears every ready flag, so players must ready up again.
        if (!RoundArenas.TryLoadNext(OnInitialArenaLoaded, out var error))
        {
            _startingMatch = false;
            ReadyByClientId.Clear();
            Plugin.Log.LogError("Could not start GameMode: Rounds: " + error);
            BroadcastSnapshot();
        }
    }

    /// <summary>
    /// Freezes the snapshot's players as the match roster in snapshot order, zeroes their scores
    /// and clears all round and draft progress.
    /// </summary>
    private static void PrepareMatch(LobbyPlayer[] players)
    {
        MatchClientIds.Clear();
        MatchClientIds.UnionWith(players.Select(player => player.ClientId));
        MatchClientOrder.Clear();
        MatchClientOrder.AddRange(players.Select(player => player.ClientId));
        ScoreByClientId.Clear();
        foreach (var clientId in MatchClientIds) ScoreByClientId[clientId] = 0;
        _completedRounds = 0;
        DraftOrder.Clear();
        DraftChoicesByClientId.Clear();
        _activeDrafterClientId = -1;
        _hoveredUpgradeIndex = -1;
        _roundArmed = false;
        _countdownEndTick = 0;
        _countdownTarget = RoundCountdownTarget.None;
        PendingDraftClientIds.Clear();
    }

    /// <summary>
    /// Only the host's own connection may change settings. The round count is clamped to 3 to 15
    /// and the weapon index to the last entry, so 20 becomes 6. Changing anything unreadies
    /// everyone.
    /// </summary>
    private static void OnServerSettings(FishNet.Connection.NetworkConnection connection, LobbySettingsRequest message, Channel _)
    {
        if (!Plugin.IsLobbyOpen || !IsValidated(connection)
            || !connection.IsLocalClient) return;
        _roundCount = Math.Clamp(message.RoundCount, MinimumRounds, MaximumRounds);
        _weaponIndex = (byte)Math.Min(message.WeaponIndex, WeaponNames.Length - 1);
        _winnerGetsUpgrade = message.WinnerGetsUpgrade;
        ReadyByClientId.Clear();
        BroadcastSnapshot();
    }

    /// <summary>
    /// A pick goes through three gates: the sender is the active drafter, the id is one of its
    /// offered choices, and the stack is actually added. Only then does the turn advance.
    /// </summary>
    private static void OnServerUpgradeChoice(FishNet.Connection.NetworkConnection connection, UpgradeChoiceRequest message, Channel _)
    {
        if (!CanAcceptUpgradeChoice(connection, message.UpgradeId)
            || !TryApplyUpgrade(connection, message, out var player, out var upgrade))
            return;
        CompleteUpgradeDraft(connection, player!, upgrade!);
    }

    /// <summary>
    /// Only the active drafter may hover, and the index must be -1 or fall inside its stored
    /// choices; a drafter with no stored choices can only send -1.
    /// </summary>
    private static void OnServerUpgradeHover(FishNet.Connection.NetworkConnection connection, UpgradeHoverRequest message, Channel _)
    {
        if (!Plugin.IsModeActive
            || Plugin.Instance.Session.Phase != RoundPhase.UpgradeDraft
            || !IsValidated(connection)
            || connection.ClientId != _activeDrafterClientId
            || message.ChoiceIndex < -1
            || message.ChoiceIndex >= (DraftChoicesByClientId.GetValueOrDefault(connection.ClientId) ?? []).Length)
            return;
        _hoveredUpgradeIndex = message.ChoiceIndex;
        BroadcastSnapshot();
    }

    /// <summary>
    /// Pose updates require a live match player on this connection, finite values and each
    /// coordinate within ±100000. The rotation is normalized before it is stored and mirrored.
    /// </summary>
    private static void OnServerDraftPose(FishNet.Connection.NetworkConnection connection, DraftPoseRequest message, Channel _)
    {
        var player = MatchPlayers().FirstOrDefault(candidate => candidate.Owner == connection);
        if (!Plugin.IsModeActive
            || Plugin.Instance.Session.Phase != RoundPhase.UpgradeDraft
            || !IsValidated(connection)
            || connection.ClientId != _activeDrafterClientId
            || !player
            || !IsFinite(message.Position)
            || !IsFinite(message.Rotation)
            || Mathf.Abs(message.Position.x) > 100000f
            || Mathf.Abs(message.Position.y) > 100000f
            || Mathf.Abs(message.Position.z) > 100000f)
            return;
        _hasDraftPose = true;
        _draftPosition = message.Position;
        _draftRotation = Quaternion.Normalize(message.Rotation);
        BroadcastSnapshot();
    }

    /// <summary>
    /// Rejects requests outside the draft phase or from anyone but the active drafter, then
    /// requires the upgrade id to be among that drafter's stored choices.
    /// </summary>
    private static bool CanAcceptUpgradeChoice(FishNet.Connection.NetworkConnection connection, string upgradeId)
    {
        if (!Plugin.IsModeActive
            || Plugin.Instance.Session.Phase != RoundPhase.UpgradeDraft
            || !IsValidated(connection)
            || connection.ClientId != _activeDrafterClientId)
            return false;
        var choices = DraftChoicesByClientId.GetValueOrDefault(connection.ClientId) ?? [];
        return choices.Any(choice => choice.Id == upgradeId);
    }

    /// <summary>
    /// PlayerFor requires the object id to belong to the sending connection. The upgrade must
    /// resolve in the catalog and have a valid target, and AddStacks must succeed; player is
    /// assigned even when a later step fails.
    /// </summary>
    private static bool TryApplyUpgrade(
        FishNet.Connection.NetworkConnection connection,
        UpgradeChoiceRequest message,
        out Player? player,
        out UpgradeDefinition? upgrade)
    {
        player = PlayerFor(connection, message.PlayerObjectId);
        upgrade = null;
        return player
               && UpgradeApi.Catalog.TryGet(message.UpgradeId, out upgrade)
               && TargetFor(player!, upgrade) is { } target
               && UpgradeApi.State.AddStacks(MatchId, target, upgrade.Id, 1);
    }

    /// <summary>
    /// Removes the drafter's choices and its place in the order, then AdvanceSequentialDraft hands
    /// the turn on, or starts the next round once the order is empty.
    /// </summary>
    private static void CompleteUpgradeDraft(
        FishNet.Connection.NetworkConnection connection,
        Player player,
        UpgradeDefinition upgrade)
    {
        DraftChoicesByClientId.Remove(connection.ClientId);
        DraftOrder.Remove(connection.ClientId);
        Plugin.Log.LogInfo($"{player.SteamName} selected {upgrade.DisplayName}; {DraftOrder.Count} player(s) still waiting for their turn.");
        AdvanceSequentialDraft();
    }

    /// <summary>
    /// Answers one connection's request with a freshly built snapshot, but only while the mode is
    /// active.
    /// </summary>
    private static void OnServerSnapshot(FishNet.Connection.NetworkConnection connection, LobbySnapshotRequest _, Channel __)
    {
        if (!Plugin.IsModeActive || !IsValidated(connection)) return;
        SendSnapshot(connection, BuildSnapshot());
    }

    /// <summary>
    /// Applies a server snapshot to the mirrors. The join check runs before Players is replaced,
    /// because it compares the old list with the new one.
    /// </summary>
    private static void OnClientSnapshot(LobbySnapshot message, Channel _)
    {
        var joinedLobby = message.Phase == RoundPhase.Lobby && HasNewLobbyPlayer(Players, message.Players);
        Players = message.Players;
        RoundCount = message.RoundCount;
        CompletedRounds = message.CompletedRounds;
        // An out-of-range weapon index falls back to 0 so WeaponName cannot index past the array.
        WeaponIndex = message.WeaponIndex < WeaponNames.Length ? message.WeaponIndex : (byte)0;
        WinnerGetsUpgrade = message.WinnerGetsUpgrade;
        ActiveDrafterClientId = message.ActiveDrafterClientId;
        HoveredUpgradeIndex = message.HoveredUpgradeIndex;
        HasDraftPose = message.HasDraftPose;
        DraftPosition = message.DraftPosition;
        DraftRotation = message.DraftRotation;
        UpgradeChoices = message.UpgradeChoices;
        CountdownEndTick = message.CountdownEndTick;
        // Unknown countdown targets and phases are ignored, so a malformed byte cannot push the
        // session into an undefined state.
        CountdownTarget = Enum.IsDefined(typeof(RoundCountdownTarget), message.CountdownTarget)
            ? message.CountdownTarget
            : RoundCountdownTarget.None;
        if (Enum.IsDefined(typeof(RoundPhase), message.Phase))
            Plugin.Instance.Session.ApplyPhase(message.Phase);
        // The death UI is hidden during the draft and results, where defeated players have been
        // respawned or reset.
        if ((message.Phase == RoundPhase.UpgradeDraft || message.Phase == RoundPhase.Results)
            && Player.LocalPlayer)
        {
            PlayerUI.ToggleDeathUI(false);
        }
        // A short global sound plays only when the lobby gained a player not present in the
        // previous snapshot.
        if (joinedLobby)
        {
            AudioManager.PlayGlobalClip("Hitmarker", false, 1f, 0.1f, false);
        }
    }

    private static bool HasNewLobbyPlayer(LobbyPlayer[] previous, LobbyPlayer[] current)
    {
        // The first snapshot only initializes the player list and must not announce everyone already present.
        return previous.Length > 0
               && current.Any(joined => previous.All(existing => existing.ClientId != joined.ClientId));
    }

    /// <summary>
    /// Only fully stopped connections are handled. All per-client entries are dropped first, so
    /// later checks see the reduced roster.
    /// </summary>
    private static void OnRemoteConnectionState(FishNet.Connection.NetworkConnection connection, RemoteConnectionStateArgs args)
    {
        if (args.ConnectionState != RemoteConnectionState.Stopped) return;
        NameByClientId.Remove(connection.ClientId);
        ReadyByClientId.Remove(connection.ClientId);
        AppearanceByClientId.Remove(connection.ClientId);
        ScoreByClientId.Remove(connection.ClientId);
        if (IsServer) RemoveRoundWeapon(connection.ClientId);
        var removedMatchPlayer = MatchClientIds.Remove(connection.ClientId);
        MatchClientOrder.Remove(connection.ClientId);
        PendingDraftClientIds.Remove(connection.ClientId);
        DraftChoicesByClientId.Remove(connection.ClientId);
        DraftOrder.Remove(connection.ClientId);
        // The match is abandoned only when the leaver was a match player, fewer than two match
        // players remain, and the phase is countdown, playing or draft.
        if (IsServer
            && Plugin.IsModeActive
            && ShouldAbandonMatch(Plugin.Instance.Session.Phase, removedMatchPlayer, MatchClientIds.Count))
        {
            Plugin.Log.LogInfo("Ending GameMode: Rounds: fewer than two match players remain connected.");
            EndMatch();
            return;
        }
        // If the leaver was drafting, the turn advances; otherwise the draft view is refreshed.
        HandleDraftDisconnect(connection.ClientId);
        if (IsServer && Plugin.IsModeActive)
        {
            if (Plugin.Instance.Session.Phase == RoundPhase.Playing)
            {
                // A leaver in Playing may leave one survivor, so the death check runs first. It
                // broadcasts only if the round did not resolve, because resolving sends its own
                // snapshot.
                OnPlayerDied();
                if (Plugin.Instance.Session.Phase == RoundPhase.Playing) BroadcastSnapshot();
            }
            else if (Plugin.IsLobbyOpen)
            {
                BroadcastSnapshot();
            }
        }
    }

    private static void HandleDraftDisconnect(int clientId)
    {
        if (!IsServer || !Plugin.IsModeActive || Plugin.Instance.Session.Phase != RoundPhase.UpgradeDraft) return;
        if (clientId == _activeDrafterClientId) AdvanceSequentialDraft(); else BroadcastSnapshot();
    }

    /// <summary>
    /// Builds a separate snapshot per recipient. The overload below reuses one prebuilt snapshot
    /// for all recipients.
    /// </summary>
    private static void BroadcastSnapshot()
    {
        foreach (var connection in InstanceFinder.ServerManager.Clients.Values)
            if (IsValidated(connection)) SendSnapshot(connection, BuildSnapshot());
    }

    private static void BroadcastSnapshot(LobbySnapshot snapshot)
    {
        foreach (var connection in InstanceFinder.ServerManager.Clients.Values)
            if (IsValidated(connection)) SendSnapshot(connection, snapshot);
    }

    /// <summary>
    /// Sent reliably and only to this connection, with the flag that requires the client to be
    /// authenticated.
    /// </summary>
    private static void SendSnapshot(FishNet.Connection.NetworkConnection connection, LobbySnapshot snapshot) =>
        InstanceFinder.ServerManager.Broadcast(connection, snapshot, true, Channel.Reliable);

    /// <summary>
    /// Takes at most four validated connections in ServerManager order and prunes lobby data for
    /// everyone else. The draft choices sent are always the active drafter's, or none.
    /// </summary>
    private static LobbySnapshot BuildSnapshot()
    {
        var active = InstanceFinder.ServerManager.Clients.Values.Where(IsValidated).Take(MaximumPlayers).ToArray();
        RemoveStaleLobbyPlayers(active);
        var selectedWeapon = SelectedWeapon();
        var choices = DraftChoicesByClientId.GetValueOrDefault(_activeDrafterClientId) ?? [];
        return new LobbySnapshot(
            Plugin.Instance.Session.Phase,
            _countdownEndTick,
            _countdownTarget,
            _roundCount,
            _completedRounds,
            _weaponIndex,
            _winnerGetsUpgrade,
            _activeDrafterClientId,
            _hoveredUpgradeIndex,
            _hasDraftPose,
            _draftPosition,
            _draftRotation,
            choices,
            [.. active.Select(connection => BuildLobbyPlayer(connection, selectedWeapon))]);
    }

    /// <summary>
    /// Drops names, ready flags and appearances for ids outside the active set, including validated
    /// clients beyond the fourth. The keys are copied to an array first because the dictionaries
    /// change inside the loop.
    /// </summary>
    private static void RemoveStaleLobbyPlayers(IEnumerable<FishNet.Connection.NetworkConnection> active)
    {
        var activeIds = active.Select(connection => connection.ClientId).ToHashSet();
        foreach (var clientId in ReadyByClientId.Keys
                     .Concat(NameByClientId.Keys)
                     .Concat(AppearanceByClientId.Keys)
                     .Distinct()
                     .Where(id => !activeIds.Contains(id))
                     .ToArray())
        {
            ReadyByClientId.Remove(clientId);
            NameByClientId.Remove(clientId);
            AppearanceByClientId.Remove(clientId);
        }
    }

    /// <summary>
    /// Missing lobby data falls back to "Player {id}", a default appearance and not ready. Auras
    /// are resolved only when the connection has a spawned player object.
    /// </summary>
    private static LobbyPlayer BuildLobbyPlayer(FishNet.Connection.NetworkConnection connection, Item? selectedWeapon)
    {
        var player = PlayerManager.Players.FirstOrDefault(candidate =>
            candidate && candidate.Owner == connection);
        var clientId = connection.ClientId;
        var name = NameByClientId.TryGetValue(clientId, out var knownName)
            ? knownName
            : $"Player {clientId}";
        var appearance = AppearanceByClientId.TryGetValue(clientId, out var knownAppearance)
            ? knownAppearance
            : new LobbyAppearance();
        return new LobbyPlayer(
            clientId,
            name,
            ReadyByClientId.TryGetValue(clientId, out var ready) && ready,
            appearance,
            ScoreByClientId.GetValueOrDefault(connection.ClientId),
            player
                ? GameModeRoundsUpgrades.ResolveAuras(player, selectedWeapon)
                : []);
    }

    /// <summary>
    /// Matches on both object id and owner, so a client cannot name another client's player object.
    /// </summary>
    private static Player? PlayerFor(FishNet.Connection.NetworkConnection connection, int objectId) =>
        PlayerManager.Players.FirstOrDefault(player => player
            && player.ObjectId == objectId
            && player.Owner == connection);

    /// <summary>
    /// Returns -1 when there is no client manager or connection, or when the local client id is
    /// absent from the mirrored players.
    /// </summary>
    private static int LocalConnectionIndex()
    {
        if (!InstanceFinder.ClientManager || InstanceFinder.ClientManager.Connection is not { } connection) return -1;
        return Array.FindIndex(Players, player => player.ClientId == connection.ClientId);
    }

    /// <summary>
    /// Strips the round weapon from every dead match player. When exactly one remains alive the
    /// round resolves, and disarming first stops a second death call from scoring the same round
    /// again.
    /// </summary>
    internal static void OnPlayerDied()
    {
        if (!IsServer
            || !Plugin.IsModeActive
            || Plugin.Instance.Session.Phase != RoundPhase.Playing
            || !_roundArmed)
            return;

        foreach (var deadPlayer in MatchPlayers().Where(player => player.Dying.IsDead))
            RemoveRoundWeapon(deadPlayer.Owner.ClientId);

        var alive = MatchPlayers().Where(player => !player.Dying.IsDead).ToArray();
        if (!CanEndRound(alive.Length)) return;

        _roundArmed = false;
        ResolveMultiplayerRound(alive[0]);
    }

    /// <summary>
    /// Arms only when the match has at least two players, every match player object exists and none
    /// is dead. Otherwise later spawns or countdown completion retry it.
    /// </summary>
    internal static void TryArmRound()
    {
        if (!IsServer
            || !Plugin.IsModeActive
            || Plugin.Instance.Session.Phase != RoundPhase.Playing
            || _roundArmed
            || MatchClientIds.Count < MinimumPlayersToStart)
            return;
        var players = MatchPlayers();
        if (players.Length != MatchClientIds.Count || players.Any(player => player.Dying.IsDead))
            return;

        _roundArmed = true;
        Plugin.Log.LogInfo($"Round elimination detection armed for {players.Length} players.");
    }

    /// <summary>
    /// Drives the timed steps on the server: the delayed draft placement, countdown scheduling
    /// retries, and countdown expiry into either the draft or live play.
    /// </summary>
    internal static void UpdateCountdown()
    {
        if (!IsServer || !Plugin.IsModeActive) return;
        if (Plugin.Instance.Session.Phase == RoundPhase.UpgradeDraft
            && _draftPlacementTick != 0)
        {
            // Tick arithmetic is unsigned, so the difference is cast to int and a negative result
            // means the target is still ahead, even across wraparound; for example Tick 100
            // against target 113 gives -13 and returns.
            if ((int)(InstanceFinder.TimeManager.Tick - _draftPlacementTick) < 0) return;
            _draftPlacementTick = 0;
            PlacePlayersForDraft();
            AdvanceSequentialDraft();
            return;
        }
        if (Plugin.Instance.Session.Phase != RoundPhase.Countdown) return;
        if (_countdownEndTick == 0)
        {
            if (TryScheduleCountdown()) BroadcastSnapshot();
            return;
        }
        if ((int)(InstanceFinder.TimeManager.Tick - _countdownEndTick) < 0) return;
        var target = _countdownTarget;
        // The countdown state is cleared before branching so that the next phase starts from an
        // unscheduled countdown.
        _countdownEndTick = 0;
        _countdownTarget = RoundCountdownTarget.None;
        if (target == RoundCountdownTarget.UpgradeDraft)
        {
            // Pending drafters are resolved in stored order, and anyone who left or whose player
            // object is gone is dropped.
            var players = PendingDraftClientIds
                .Select(clientId => MatchPlayers().FirstOrDefault(player => player.Owner.ClientId == clientId))
                .Where(player => player)
                .ToArray();
            PendingDraftClientIds.Clear();
            var drafters = StartSequentialDraft(players);
            Plugin.Log.LogInfo($"Upgrade draft countdown completed; opened {drafters} sequential draft(s).");
            return;
        }
        Plugin.Instance.Session.BeginPlaying();
        BroadcastSnapshot();
        TryArmRound();
        Plugin.Log.LogInfo($"Round {_completedRounds + 1}/{_roundCount} started after the synchronized countdown.");
    }

    /// <summary>
    /// Returns false when a countdown is already scheduled, no TimeManager exists, or the target is
    /// None. A Playing countdown also waits until every match player is present and alive. At a
    /// tick rate of 30 the end lands 113 ticks ahead, since 3.75 × 30 = 112.5 rounds up.
    /// </summary>
    private static bool TryScheduleCountdown()
    {
        if (_countdownEndTick != 0 || InstanceFinder.TimeManager is not { } timeManager) return false;
        if (_countdownTarget is RoundCountdownTarget.None) return false;
        var expectedPlayers = MatchClientIds.Count;
        if (_countdownTarget is RoundCountdownTarget.Playing
            && MatchPlayers() is var players
            && (players.Length != expectedPlayers || players.Any(player => player.Dying.IsDead)))
            return false;
        _countdownEndTick = timeManager.Tick
            + (uint)Math.Ceiling(RoundCountdownSeconds * timeManager.TickRate);
        return true;
    }

    /// <summary>
    /// Resolves the roster in match order to live player objects, skipping missing or
    /// deinitializing ones. The result can therefore be shorter than MatchClientIds, which several
    /// callers check for.
    /// </summary>
    private static Player[] MatchPlayers() =>
        MatchClientOrder
            .Select(clientId => PlayerManager.Players.FirstOrDefault(player => player
                && !player.IsDeinitializing
                && player.Owner.ClientId == clientId))
            .Where(player => player)
            .ToArray();

    /// <summary>
    /// Credits the winner, counts the round and clears any draft left over. The match ends once the
    /// completed count reaches the configured count; with 5 rounds, the fifth win ends it.
    /// </summary>
    private static void ResolveMultiplayerRound(Player winner)
    {
        var winnerClientId = winner.Owner.ClientId;
        ScoreByClientId[winnerClientId] = ScoreByClientId.GetValueOrDefault(winnerClientId) + 1;
        _completedRounds++;
        DraftOrder.Clear();
        DraftChoicesByClientId.Clear();
        _activeDrafterClientId = -1;
        _hoveredUpgradeIndex = -1;
        _hasDraftPose = false;
        if (HasMatchEnded(_completedRounds, _roundCount))
        {
            EndMatch();
            return;
        }

        // The draft goes to the dead players in match order, with the winner appended last when
        // the option is on.
        var drafters = MatchPlayers().Where(player => player.Dying.IsDead);
        if (_winnerGetsUpgrade) drafters = drafters.Append(winner);
        BeginDraftCountdown(drafters.ToArray());
        Plugin.Log.LogInfo($"{winner.SteamName} won round {_completedRounds}/{_roundCount} "
                           + $"(score {ScoreByClientId[winnerClientId]}); started the upgrade draft countdown.");
    }

    /// <summary>
    /// Stores drafter ids and moves the session into Countdown aimed at the draft. No presence
    /// check applies to this target, so the end tick is scheduled immediately.
    /// </summary>
    private static void BeginDraftCountdown(IReadOnlyList<Player> players)
    {
        PendingDraftClientIds.Clear();
        PendingDraftClientIds.AddRange(players.Where(player => player).Select(player => player.Owner.ClientId));
        _countdownEndTick = 0;
        _countdownTarget = RoundCountdownTarget.UpgradeDraft;
        Plugin.Instance.Session.BeginCountdown();
        TryScheduleCountdown();
        BroadcastSnapshot();
    }

    /// <summary>
    /// Respawns and clears everyone, then builds choices per drafter. Drafters with no acquirable
    /// upgrades are skipped, so the returned count may be zero and the draft then goes straight to
    /// the next round.
    /// </summary>
    private static int StartSequentialDraft(IReadOnlyList<Player> players)
    {
        DraftOrder.Clear();
        DraftChoicesByClientId.Clear();
        _activeDrafterClientId = -1;
        _hoveredUpgradeIndex = -1;
        Plugin.Instance.Session.BeginUpgradeDraft();
        PreparePlayersForDraft();
        foreach (var player in players)
        {
            var choices = BuildUpgradeChoices(player);
            if (choices.Length == 0) continue;
            var clientId = player.Owner.ClientId;
            DraftChoicesByClientId[clientId] = choices;
            DraftOrder.Add(clientId);
        }
        // Placement waits until at least the next tick so that the respawns issued just above have
        // taken effect before anyone is moved.
        _draftPlacementTick = InstanceFinder.TimeManager.Tick + 1;
        return DraftOrder.Count;
    }

    /// <summary>
    /// Empties each player's held slot and strips the round weapon. Dead players are respawned at
    /// their corpse, or at their own transform when no corpse object exists.
    /// </summary>
    private static void PreparePlayersForDraft()
    {
        foreach (var player in MatchPlayers())
        {
            player.Inventory.ServerSetSyncedCurSlot(-1);
            if (player.Dying.IsDead)
            {
                var body = player.Dying.DeadPlayer ? player.Dying.DeadPlayer!.transform : player.Transform;
                Server.Instance.RpcLogic___RespawnPlayer___2210451296(player, body.position, body.rotation);
            }
            RemoveRoundWeapon(player.Owner.ClientId);
        }
    }

    private static void PlacePlayersForDraft()
    {
        var players = MatchPlayers();
        for (var index = 0; index < players.Length; index++)
            RoundArenas.TryPlacePlayer(players[index], index);
    }

    /// <summary>
    /// Each turn change first takes back the previous drafter's draft weapon. An empty order ends
    /// the draft; otherwise the head becomes active, the hover and pose are reset, and the new
    /// drafter is armed.
    /// </summary>
    private static void AdvanceSequentialDraft()
    {
        RemoveDraftWeapon();
        if (DraftOrder.Count == 0) { BeginNextRound(); return; }
        _activeDrafterClientId = NextDrafter(DraftOrder);
        _hoveredUpgradeIndex = -1;
        _hasDraftPose = false;
        BroadcastSnapshot();
        GiveDraftWeapon();
    }

    /// <summary>
    /// Identifies the draft weapon by item ID rather than instance. It matches only while the draft
    /// is running and the weapon is held by the active drafter, read from the server field on the
    /// host and from the mirror elsewhere.
    /// </summary>
    internal static bool IsDraftWeapon(Weapon? weapon) =>
        Plugin.IsModeActive
        && Plugin.Instance.Session.Phase == RoundPhase.UpgradeDraft
        && weapon && weapon!.Holder
        && WeaponNamed(DraftWeaponName) is var draftWeapon && draftWeapon
        && weapon.ID == draftWeapon!.ID
        && weapon.Holder!.Owner.ClientId == (IsServer ? _activeDrafterClientId : ActiveDrafterClientId);

    /// <summary>
    /// Returns the head of the order, or -1 when it is empty.
    /// </summary>
    private static int NextDrafter(IReadOnlyList<int> order) => order.Count > 0 ? order[0] : -1;

    /// <summary>
    /// Draws up to five distinct upgrades tagged for this mode that the player can still stack.
    /// Each draw first picks a rarity among those still present, then picks uniformly within that
    /// rarity and removes the pick, so nothing repeats.
    /// </summary>
    private static UpgradeChoice[] BuildUpgradeChoices(Player player)
    {
        var candidates = UpgradeApi.Catalog.All
            .Where(upgrade => upgrade.HasAcquisitionTag("game-mode-rounds")
                              && CanAcquireUpgrade(player, upgrade))
            .ToList();
        var choices = new List<UpgradeChoice>(Math.Min(UpgradeChoiceCount, candidates.Count));
        while (choices.Count < UpgradeChoiceCount && candidates.Count > 0)
        {
            var rarity = GameModeRoundsUpgradeApi.PickDraftRarity(
                UnityEngine.Random.value,
                candidates.Select(RarityOf).Distinct().ToArray());
            var pool = candidates.Where(upgrade => RarityOf(upgrade) == rarity).ToArray();
            var choice = pool[UnityEngine.Random.Range(0, pool.Length)];
            choices.Add(new UpgradeChoice(choice.Id, choice.DisplayName));
            candidates.Remove(choice);
        }
        return [.. choices];
    }

    /// <summary>
    /// Upgrades without a registered rarity count as Common.
    /// </summary>
    private static GameModeRoundsRarity RarityOf(UpgradeDefinition upgrade) =>
        GameModeRoundsUpgradeApi.TryGetRarity(upgrade.Id, out var rarity)
            ? rarity
            : GameModeRoundsRarity.Common;

    /// <summary>
    /// Acquirable when a valid target exists and the current stacks on that target are below its
    /// maximum.
    /// </summary>
    private static bool CanAcquireUpgrade(Player player, UpgradeDefinition upgrade) =>
        TargetFor(player, upgrade) is { } target
        && UpgradeApi.State.GetStacks(MatchId, target, upgrade.Id)
            < UpgradeApi.State.GetMaxStacks(MatchId, target, upgrade.Id);

    /// <summary>
    /// Tears down every round and draft artifact, shows the results, revives the defeated and
    /// broadcasts. Winners are everyone tied for the best score, which is 0 when no scores exist.
    /// </summary>
    private static void EndMatch()
    {
        RemoveDraftWeapon();
        RemoveAllRoundWeapons();
        _roundArmed = false;
        _countdownEndTick = 0;
        _draftPlacementTick = 0;
        _countdownTarget = RoundCountdownTarget.None;
        PendingDraftClientIds.Clear();
        DraftOrder.Clear();
        DraftChoicesByClientId.Clear();
        _activeDrafterClientId = -1;
        _hoveredUpgradeIndex = -1;
        _hasDraftPose = false;
        Plugin.Instance.Session.ShowResults();
        RespawnDefeatedPlayers();
        BroadcastSnapshot();
        var bestScore = ScoreByClientId.Values.DefaultIfEmpty().Max();
        var winners = string.Join(", ", MatchPlayers()
            .Where(player => ScoreByClientId.GetValueOrDefault(player.Owner.ClientId) == bestScore)
            .Select(player => player.SteamName));
        Plugin.Log.LogInfo($"Match complete after {_completedRounds} rounds: {winners} ({bestScore} wins).");
    }

    /// <summary>
    /// When a selected weapon exists and the upgrade supports the item-model scope, only the item
    /// target is tried and the player scope is never used as a fallback. Either target counts only
    /// if the catalog lists the upgrade as compatible with it.
    /// </summary>
    private static UpgradeTarget? TargetFor(Player player, UpgradeDefinition upgrade)
    {
        var selectedWeapon = SelectedWeapon();
        if (selectedWeapon && upgrade.SupportsScope(UpgradeScope.ItemModel))
        {
            var itemTarget = UpgradeTarget.ForItemModel(player, selectedWeapon!);
            var itemCandidates = UpgradeApi.Catalog.CompatibleWith(itemTarget);
            return itemCandidates.Any(candidate => candidate.Id == upgrade.Id) ? itemTarget : null;
        }

        if (!upgrade.SupportsScope(UpgradeScope.Player)) return null;
        var target = UpgradeTarget.ForPlayer(player);
        return UpgradeApi.Catalog.CompatibleWith(target).Any(candidate => candidate.Id == upgrade.Id)
            ? target
            : null;
    }

    /// <summary>
    /// The server reads its own weapon index and clients read the mirrored one.
    /// </summary>
    internal static Item? SelectedWeapon() => WeaponNamed(WeaponNames[SelectedWeaponIndex(IsServer, _weaponIndex, WeaponIndex)]);

    private static byte SelectedWeaponIndex(bool isServer, byte serverIndex, byte clientIndex) =>
        isServer
            ? serverIndex
            : clientIndex;

    /// <summary>
    /// Scans all 256 item ids for the first Weapon whose display name or Unity object name matches,
    /// ignoring case. It returns null when none matches.
    /// </summary>
    private static Item? WeaponNamed(string weaponName)
    {
        for (var id = 0; id <= byte.MaxValue; id++)
        {
            var item = GameInfo.IDToItem((byte)id);
            if (item is not Weapon) continue;
            if (!string.Equals(item.GetName(), weaponName, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(
                    item.name,
                    weaponName,
                    StringComparison.OrdinalIgnoreCase))
                continue;
            return item;
        }
        return null;
    }

    /// <summary>
    /// Clears the draft state and enters a Countdown aimed at Playing, then loads the next arena. A
    /// synchronous load failure is routed through the same callback, which ends the match.
    /// </summary>
    private static void BeginNextRound()
    {
        DraftOrder.Clear();
        DraftChoicesByClientId.Clear();
        _activeDrafterClientId = -1;
        _hoveredUpgradeIndex = -1;
        _hasDraftPose = false;
        _roundArmed = false;
        _countdownEndTick = 0;
        _draftPlacementTick = 0;
        _countdownTarget = RoundCountdownTarget.Playing;
        PendingDraftClientIds.Clear();
        Plugin.Instance.Session.BeginCountdown();
        BroadcastSnapshot();
        if (!RoundArenas.TryLoadNext(OnNextArenaLoaded, out var error)) OnNextArenaLoaded(false, error);
    }

    /// <summary>
    /// Always releases the start guard. A failed load clears readiness, and because the lobby may
    /// have changed during the load, CanStart is checked again before the match begins.
    /// </summary>
    private static void OnInitialArenaLoaded(bool success, string error)
    {
        _startingMatch = false;
        if (!Plugin.IsLobbyOpen) return;
        if (!success)
        {
            ReadyByClientId.Clear();
            Plugin.Log.LogError("Could not start GameMode: Rounds: " + error);
            BroadcastSnapshot();
            return;
        }

        var snapshot = BuildSnapshot();
        if (!CanStart(snapshot.Players))
        {
            Plugin.Log.LogInfo("Arena loaded, but the lobby changed while loading; waiting for every player to ready up again.");
            BroadcastSnapshot(snapshot);
            return;
        }

        // PrepareMatch uses the snapshot just checked, and the session snapshot is rebuilt
        // afterwards so it reflects the countdown phase and new match state.
        PrepareMatch(snapshot.Players);
        _countdownTarget = RoundCountdownTarget.Playing;
        Plugin.Instance.Session.BeginCountdown();
        var sessionSnapshot = BuildSnapshot();
        Plugin.Log.LogInfo($"Match started with {sessionSnapshot.Players.Length} player(s), {sessionSnapshot.RoundCount} rounds and {WeaponNames[sessionSnapshot.WeaponIndex]}.");
        BroadcastSnapshot(sessionSnapshot);
        GameModeApi.StartManagedGameplay();
    }

    /// <summary>
    /// Ignored unless the session is still in a Countdown aimed at Playing, so a callback arriving
    /// after the match ended or moved on does nothing.
    /// </summary>
    private static void OnNextArenaLoaded(bool success, string error)
    {
        if (!Plugin.IsModeActive
            || Plugin.Instance.Session.Phase != RoundPhase.Countdown
            || _countdownTarget != RoundCountdownTarget.Playing)
            return;
        if (!success)
        {
            Plugin.Log.LogError("Could not start the next GameMode: Rounds round: " + error);
            EndMatch();
            return;
        }

        // Each present player is reset, placed at its match index and rearmed before the countdown
        // is scheduled. Scheduling may still wait for absent or dead players.
        var players = MatchPlayers();
        for (var index = 0; index < players.Length; index++)
        {
            var player = players[index];
            player.Vitals.ServerResetVitals();
            RoundArenas.TryPlacePlayer(player, index);
            GiveSelectedWeapon(player);
        }
        TryScheduleCountdown();
        BroadcastSnapshot();
    }

    /// <summary>
    /// Reuses an owned item with the selected weapon's ID when there is one and selects it.
    /// Otherwise it spawns a new instance into the first empty slot and records it for later
    /// removal.
    /// </summary>
    private static void GiveSelectedWeapon(Player player)
    {
        var prefab = SelectedWeapon();
        if (!prefab || !ItemManager.Instance)
        {
            Plugin.Log.LogWarning($"Could not resolve the selected weapon '{WeaponNames[_weaponIndex]}'.");
            return;
        }
        var existing = player.Inventory._items.FirstOrDefault(pair =>
            pair.Value && pair.Value.ID == prefab!.ID);
        if (existing.Value)
        {
            RoundWeaponByClientId[player.Owner.ClientId] = existing.Value;
            player.Inventory.ServerSetSyncedCurSlot(existing.Key);
            return;
        }

        // Searches slots 0 up to 3 + ExtraSlots, exclusive; with one extra slot that is slots 0 to
        // 3.
        var lastSlot = 3 + player.Inventory.ExtraSlots;
        var available = Enumerable.Range(0, lastSlot)
            .Select(index => (byte)index)
            .FirstOrDefault(index => !player.Inventory._items[index]);
        // FirstOrDefault yields slot 0 when no slot is empty, so checking the chosen slot again
        // tells a free slot 0 apart from a full inventory.
        if (player.Inventory._items[available])
        {
            Plugin.Log.LogWarning($"Could not give {prefab!.GetName()} to {player.SteamName}: inventory is full.");
            return;
        }

        var instance = UnityEngine.Object.Instantiate(prefab!, player.CamObject.position + player.CamObject.forward,
            Quaternion.identity, Server.Instance.DynamicObjectsHolder);
        instance.SetSyncedHolder(player, false);
        InstanceFinder.ServerManager.Spawn(instance.gameObject);
        player.Inventory.AddItem(available, instance);
        player.Inventory.ServerSetSyncedCurSlot(available);
        RoundWeaponByClientId[player.Owner.ClientId] = instance;
        Plugin.Log.LogInfo($"Equipped {prefab!.GetName()} for {player.SteamName} in slot {available + 1}.");
    }

    /// <summary>
    /// Spawns a fresh draft weapon, not the round weapon, for the active drafter. It uses the same
    /// slot search as GiveSelectedWeapon, and nothing is given when the drafter, prefab or item
    /// manager is missing.
    /// </summary>
    private static void GiveDraftWeapon()
    {
        var player = MatchPlayers().FirstOrDefault(candidate => candidate.Owner.ClientId == _activeDrafterClientId);
        var prefab = WeaponNamed(DraftWeaponName);
        if (!player || !prefab || !ItemManager.Instance)
        {
            Plugin.Log.LogWarning($"Could not equip the draft {DraftWeaponName} for client {_activeDrafterClientId}.");
            return;
        }

        var lastSlot = 3 + player.Inventory.ExtraSlots;
        var available = Enumerable.Range(0, lastSlot)
            .Select(index => (byte)index)
            .FirstOrDefault(index => !player.Inventory._items[index]);
        if (player.Inventory._items[available])
        {
            Plugin.Log.LogWarning($"Could not equip the draft Pistol for {player.SteamName}: inventory is full.");
            return;
        }

        _draftWeapon = UnityEngine.Object.Instantiate(prefab!,
            player.CamObject.position + player.CamObject.forward,
            Quaternion.identity,
            Server.Instance.DynamicObjectsHolder);
        _draftWeapon.SetSyncedHolder(player, false);
        InstanceFinder.ServerManager.Spawn(_draftWeapon.gameObject);
        player.Inventory.AddItem(available, _draftWeapon);
        player.Inventory.ServerSetSyncedCurSlot(available);
        Plugin.Log.LogInfo($"Equipped an unmodified Pistol for {player.SteamName}'s draft.");
    }

    /// <summary>
    /// Deselects and removes the weapon from its holder's inventory before destroying it, then
    /// forgets the reference so the next turn starts clean.
    /// </summary>
    private static void RemoveDraftWeapon()
    {
        if (!_draftWeapon) return;
        var holder = _draftWeapon!.Holder;
        if (holder)
        {
            holder.Inventory.ServerSetSyncedCurSlot(-1);
            holder.Inventory.RemoveItem(_draftWeapon);
        }
        _draftWeapon.SetSyncedHolder(null, false);
        _draftWeapon.DestroyItem(0, byte.MaxValue);
        _draftWeapon = null;
    }

    /// <summary>
    /// Keys are copied first because RemoveRoundWeapon removes entries while the loop runs.
    /// </summary>
    private static void RemoveAllRoundWeapons()
    {
        foreach (var clientId in RoundWeaponByClientId.Keys.ToArray())
            RemoveRoundWeapon(clientId);
    }

    /// <summary>
    /// The entry is removed even when the weapon object is already gone. The inventory is cleaned
    /// only for the owning player, and the object is destroyed only if it is not already being
    /// destroyed.
    /// </summary>
    private static void RemoveRoundWeapon(int clientId)
    {
        if (!RoundWeaponByClientId.Remove(clientId, out var weapon) || !weapon) return;
        foreach (var player in PlayerManager.Players)
        {
            if (player && player.Owner.ClientId == clientId)
            {
                player.Inventory.RemoveItem(weapon);
                break;
            }
        }
        weapon.SetSyncedHolder(null, false);
        if (!weapon.IsDestroying) weapon.DestroyItem(0, byte.MaxValue);
    }

    /// <summary>
    /// At least two players, all ready; an empty or solo lobby never starts.
    /// </summary>
    private static bool CanStart(LobbyPlayer[] players) =>
        players.Length >= MinimumPlayersToStart && players.All(player => player.Ready);

    /// <summary>
    /// The field order here is the wire format and must match ReadSnapshot exactly. The counts are
    /// capped before the byte casts, so they always fit.
    /// </summary>
    private static void WriteSnapshot(Writer writer, LobbySnapshot message)
    {
        writer.WriteUInt8Unpacked((byte)message.Phase);
        writer.WriteUInt32(message.CountdownEndTick);
        writer.WriteUInt8Unpacked((byte)message.CountdownTarget);
        writer.WriteInt32(message.RoundCount);
        writer.WriteInt32(message.CompletedRounds);
        writer.WriteUInt8Unpacked(message.WeaponIndex);
        writer.WriteBoolean(message.WinnerGetsUpgrade);
        writer.WriteInt32(message.ActiveDrafterClientId);
        writer.WriteInt32(message.HoveredUpgradeIndex);
        writer.WriteBoolean(message.HasDraftPose);
        writer.WriteVector3(message.DraftPosition);
        writer.WriteQuaternion32(message.DraftRotation);
        var choiceCount = Math.Min(message.UpgradeChoices.Length, UpgradeChoiceCount);
        writer.WriteUInt8Unpacked((byte)choiceCount);
        for (var index = 0; index < choiceCount; index++)
        {
            writer.WriteString(message.UpgradeChoices[index].Id);
            writer.WriteString(message.UpgradeChoices[index].Name);
        }
        var count = Math.Min(message.Players.Length, MaximumPlayers);
        writer.WriteUInt8Unpacked((byte)count);
        for (var index = 0; index < count; index++)
        {
            var player = message.Players[index];
            writer.WriteInt32(player.ClientId);
            writer.WriteString(player.Name);
            writer.WriteBoolean(player.Ready);
            WriteAppearance(writer, player.Appearance);
            writer.WriteInt32(player.Score);
            // A null aura array is written as zero entries.
            var auras = player.Auras ?? [];
            var auraCount = Math.Min(auras.Length, MaximumAurasPerPlayer);
            writer.WriteUInt8Unpacked((byte)auraCount);
            for (var auraIndex = 0; auraIndex < auraCount; auraIndex++)
            {
                writer.WriteString(auras[auraIndex].UpgradeId);
                writer.WriteSingle(auras[auraIndex].Radius);
            }
        }
    }

    /// <summary>
    /// Reads in the same order WriteSnapshot writes. Counts are capped again on read, and enum
    /// bytes are only cast here; OnClientSnapshot checks whether they are defined.
    /// </summary>
    private static LobbySnapshot ReadSnapshot(Reader reader)
    {
        var phase = (RoundPhase)reader.ReadUInt8Unpacked();
        var countdownEndTick = reader.ReadUInt32();
        var countdownTarget = (RoundCountdownTarget)reader.ReadUInt8Unpacked();
        var roundCount = reader.ReadInt32();
        var completedRounds = reader.ReadInt32();
        var weaponIndex = reader.ReadUInt8Unpacked();
        var winnerGetsUpgrade = reader.ReadBoolean();
        var activeDrafterClientId = reader.ReadInt32();
        var hoveredUpgradeIndex = reader.ReadInt32();
        var hasDraftPose = reader.ReadBoolean();
        var draftPosition = reader.ReadVector3();
        var draftRotation = reader.ReadQuaternion32();
        var choiceCount = Math.Min((int)reader.ReadUInt8Unpacked(), UpgradeChoiceCount);
        var choices = new UpgradeChoice[choiceCount];
        for (var index = 0; index < choiceCount; index++)
            choices[index] = new UpgradeChoice(reader.ReadStringAllocated(), reader.ReadStringAllocated());
        var count = Math.Min((int)reader.ReadUInt8Unpacked(), MaximumPlayers);
        var players = new LobbyPlayer[count];
        for (var index = 0; index < count; index++)
        {
            var clientId = reader.ReadInt32();
            var name = reader.ReadStringAllocated();
            var ready = reader.ReadBoolean();
            var appearance = ReadAppearance(reader);
            var score = reader.ReadInt32();
            // Every announced aura is read so later players stay aligned, but only the first two
            // are kept, and negative radii are raised to 0.
            var auraCount = reader.ReadUInt8Unpacked();
            var retainedAuraCount = Math.Min((int)auraCount, MaximumAurasPerPlayer);
            var auras = new AuraState[retainedAuraCount];
            for (var auraIndex = 0; auraIndex < auraCount; auraIndex++)
            {
                var upgradeId = reader.ReadStringAllocated();
                var radius = Mathf.Max(0f, reader.ReadSingle());
                if (auraIndex < retainedAuraCount)
                    auras[auraIndex] = new AuraState(upgradeId, radius);
            }
            players[index] = new LobbyPlayer(clientId, name, ready, appearance, score, auras);
        }
        return new LobbySnapshot(
            phase,
            countdownEndTick,
            countdownTarget,
            roundCount,
            completedRounds,
            weaponIndex,
            winnerGetsUpgrade,
            activeDrafterClientId,
            hoveredUpgradeIndex,
            hasDraftPose,
            draftPosition,
            draftRotation,
            choices,
            players);
    }

    /// <summary>
    /// Pure rules are checked against fixed cases: lobby start conditions, round end, join
    /// detection, draft order, weapon index choice, rarity thresholds, round-end and abandonment
    /// rules, and slot locking. The rarity cases expect 0.49 to give Common, 0.5 Uncommon, 0.75
    /// Rare, 0.9 Epic and 0.97 Legendary.
    /// </summary>
    private static void Validate()
    {
        var partlyReadyPlayers = new[]
        {
            new LobbyPlayer(1, "One", true, new LobbyAppearance()),
            new LobbyPlayer(2, "Two", false, new LobbyAppearance()),
        };
        var partlyReadyThreePlayers = partlyReadyPlayers.Append(new LobbyPlayer(
            3,
            "Three",
            false,
            new LobbyAppearance())).ToArray();
        if (CanStart(partlyReadyPlayers)
            || CanStart([new LobbyPlayer(1, "Solo", true, new LobbyAppearance())])
            || !CanStart(partlyReadyPlayers.Select(player => player with { Ready = true }).ToArray())
            || WeaponNames[0] != DraftWeaponName
            || !HasMatchEnded(5, 5)
            || HasMatchEnded(4, 5)
            || !HasNewLobbyPlayer(partlyReadyPlayers, partlyReadyThreePlayers)
            || HasNewLobbyPlayer([], partlyReadyPlayers)
            || HasNewLobbyPlayer(partlyReadyPlayers, partlyReadyPlayers)
            || NextDrafter([7, 3]) != 7
            || NextDrafter([]) != -1
            || SelectedWeaponIndex(true, 3, 1) != 3
            || SelectedWeaponIndex(false, 3, 1) != 1
            || GameModeRoundsUpgradeApi.PickDraftRarity(
                0.49f,
                Enum.GetValues(typeof(GameModeRoundsRarity)).Cast<GameModeRoundsRarity>().ToArray())
                != GameModeRoundsRarity.Common
            || GameModeRoundsUpgradeApi.PickDraftRarity(
                0.5f,
                Enum.GetValues(typeof(GameModeRoundsRarity)).Cast<GameModeRoundsRarity>().ToArray())
                != GameModeRoundsRarity.Uncommon
            || GameModeRoundsUpgradeApi.PickDraftRarity(
                0.75f,
                Enum.GetValues(typeof(GameModeRoundsRarity)).Cast<GameModeRoundsRarity>().ToArray())
                != GameModeRoundsRarity.Rare
            || GameModeRoundsUpgradeApi.PickDraftRarity(
                0.9f,
                Enum.GetValues(typeof(GameModeRoundsRarity)).Cast<GameModeRoundsRarity>().ToArray())
                != GameModeRoundsRarity.Epic
            || GameModeRoundsUpgradeApi.PickDraftRarity(
                0.97f,
                Enum.GetValues(typeof(GameModeRoundsRarity)).Cast<GameModeRoundsRarity>().ToArray())
                != GameModeRoundsRarity.Legendary
            || !CanEndRound(1)
            || CanEndRound(0)
            || CanEndRound(2)
            || !ShouldAbandonMatch(RoundPhase.Playing, true, 1)
            || !ShouldAbandonMatch(RoundPhase.UpgradeDraft, true, 1)
            || ShouldAbandonMatch(RoundPhase.Playing, false, 1)
            || ShouldAbandonMatch(RoundPhase.Playing, true, 2)
            || ShouldAbandonMatch(RoundPhase.Results, true, 1)
            || !ShouldLockSlotSelection(RoundPhase.Playing)
            || ShouldLockSlotSelection(RoundPhase.Results))
            throw new InvalidOperationException("GameMode: Rounds lobby validation failed.");
    }

    /// <summary>
    /// Round-trips snapshots carrying zero, one and two auras and requires the decoded auras to
    /// equal the originals element for element.
    /// </summary>
    private static void ValidateAuraSerialization()
    {
        AuraState[][] cases =
        [
            [],
            [new AuraState("LanvoRo.GameModeRounds/chilling-presence", 6f)],
            [new AuraState("LanvoRo.GameModeRounds/chilling-presence", 7.5f), new AuraState("LanvoRo.GameModeRounds/lifestealer", 5f)],
        ];
        foreach (var playerAuras in cases)
        {
            var roundTripped = RoundTrip(new LobbySnapshot(
                RoundPhase.Playing,
                0,
                RoundCountdownTarget.None,
                5,
                0,
                0,
                false,
                -1,
                -1,
                false,
                default,
                Quaternion.identity,
                [],
                [new LobbyPlayer(7, "Aura", true, new LobbyAppearance(), 0, playerAuras)]));
            var actual = roundTripped.Players[0].Auras!;
            if (!actual.AsSpan().SequenceEqual(playerAuras))
                throw new InvalidOperationException("GameMode: Rounds aura serialization validation failed.");
        }
    }

    /// <summary>
    /// Writes with a pooled writer, reads the bytes back with a pooled reader and returns both to
    /// their pools even on failure. It also fails when the reader does not consume exactly the
    /// bytes written.
    /// </summary>
    private static LobbySnapshot RoundTrip(LobbySnapshot snapshot)
    {
        var writer = WriterPool.Retrieve();
        try
        {
            WriteSnapshot(writer, snapshot);
            var reader = ReaderPool.Retrieve(writer.GetArraySegment(), null!);
            try
            {
                var result = ReadSnapshot(reader);
                if (reader.Position != writer.Length)
                    throw new InvalidOperationException("GameMode: Rounds snapshot reader left unread data.");
                return result;
            }
            finally
            {
                ReaderPool.Store(reader);
            }
        }
        finally
        {
            WriterPool.Store(writer);
        }
    }

    /// <summary>
    /// Appearance goes on the wire as ten colour vectors, three byte indices and a flag.
    /// ReadAppearance must consume them in the same order.
    /// </summary>
    private static void WriteAppearance(Writer writer, LobbyAppearance appearance)
    {
        writer.WriteVector3(appearance.SkinColor);
        writer.WriteVector3(appearance.OutfitColor);
        writer.WriteVector3(appearance.OutfitColor2);
        writer.WriteVector3(appearance.OutfitColor3);
        writer.WriteVector3(appearance.HatColor);
        writer.WriteVector3(appearance.HatColor2);
        writer.WriteVector3(appearance.HatColor3);
        writer.WriteVector3(appearance.AccessoryColor);
        writer.WriteVector3(appearance.AccessoryColor2);
        writer.WriteVector3(appearance.AccessoryColor3);
        writer.WriteUInt8Unpacked(appearance.HatIndex);
        writer.WriteUInt8Unpacked(appearance.OutfitIndex);
        writer.WriteUInt8Unpacked(appearance.AccessoryIndex);
        writer.WriteBoolean(appearance.IsBean);
    }

    private static LobbyAppearance ReadAppearance(Reader reader) => new(
        reader.ReadVector3(),
        reader.ReadVector3(),
        reader.ReadVector3(),
        reader.ReadVector3(),
        reader.ReadVector3(),
        reader.ReadVector3(),
        reader.ReadVector3(),
        reader.ReadVector3(),
        reader.ReadVector3(),
        reader.ReadVector3(),
        reader.ReadUInt8Unpacked(),
        reader.ReadUInt8Unpacked(),
        reader.ReadUInt8Unpacked(),
        reader.ReadBoolean());

    /// <summary>
    /// A round ends only with exactly one survivor, so zero or two alive keep it running.
    /// </summary>
    private static bool CanEndRound(int alivePlayers) => alivePlayers == 1;

    /// <summary>
    /// Results and lobby are excluded, so leaving after the match has finished never abandons it.
    /// </summary>
    private static bool ShouldAbandonMatch(RoundPhase phase, bool wasMatchPlayer, int remainingMatchPlayers) =>
        wasMatchPlayer
        && remainingMatchPlayers < MinimumPlayersToStart
        && phase is RoundPhase.Countdown or RoundPhase.Playing or RoundPhase.UpgradeDraft;

    private static bool HasMatchEnded(int completedRounds, int configuredRounds) => completedRounds >= configuredRounds;

    /// <summary>
    /// Slot selection is locked in countdown, playing and draft phases; the lobby and results leave
    /// it free.
    /// </summary>
    internal static bool ShouldLockSlotSelection(RoundPhase phase) =>
        phase is RoundPhase.Countdown or RoundPhase.Playing or RoundPhase.UpgradeDraft;

    /// <summary>
    /// At results, dead match players get their vitals reset and are placed at their match index;
    /// living players are left as they are.
    /// </summary>
    private static void RespawnDefeatedPlayers()
    {
        var players = MatchPlayers();
        for (var index = 0; index < players.Length; index++)
        {
            var player = players[index];
            if (!player.Dying.IsDead) continue;
            player.Vitals.ServerResetVitals();
            RoundArenas.TryPlacePlayer(player, index);
        }
    }

    private static bool IsFinite(Vector3 value) =>
        IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);

    /// <summary>
    /// Besides being finite, the squared length must exceed 0.01, so Quaternion.Normalize is never
    /// handed a zero or near-zero rotation.
    /// </summary>
    private static bool IsFinite(Quaternion value) =>
        IsFinite(value.x) && IsFinite(value.y)
        && IsFinite(value.z) && IsFinite(value.w)
        && value.x * value.x + value.y * value.y
        + value.z * value.z + value.w * value.w > 0.01f;

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
