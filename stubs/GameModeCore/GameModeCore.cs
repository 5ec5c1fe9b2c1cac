// Stand-in for the LanvoRo GameModeCore companion plug-in: mode registry, active mode, managed startup, client validation.
using System;
using System.Collections.Generic;
using BepInEx;
using FishNet;

namespace GameModeCore
{
    public enum GameModeStartupPolicy { RequiresLobbyConfirmation }

    public sealed class GameModeDefinition
    {
        public GameModeDefinition(string id, string displayName, int order, GameModeStartupPolicy startupPolicy)
        {
            Id = id;
            StartupPolicy = startupPolicy;
        }

        public string Id { get; }
        public GameModeStartupPolicy StartupPolicy { get; }
    }

    public static class GameModeApi
    {
        static readonly Dictionary<string, GameModeDefinition> Modes = new(StringComparer.Ordinal);
        static bool _readyRaised;

        public static event Action ActiveModeChanged;
        public static event Action ManagedStartupReady;

        static GameModeDefinition ActiveMode;

        public static bool IsManagedStartupReady =>
            ActiveMode != null && InstanceFinder.IsServerStarted && InstanceFinder.IsClientStarted;

        public static void Register(GameModeDefinition mode)
        {
            if (!Modes.TryAdd(mode.Id, mode)) throw new InvalidOperationException($"Game mode '{mode.Id}' is already registered.");
        }

        public static bool IsActive(string modeId) => ActiveMode != null && ActiveMode.Id == modeId;

        public static void Select(string modeId)
        {
            if (!Modes.TryGetValue(modeId, out var mode)) throw new ArgumentException($"Unknown game mode '{modeId}'.", nameof(modeId));
            if (ActiveMode == mode) return;
            ActiveMode = mode;
            StandInGame.GameplayHeldByMode = mode.StartupPolicy == GameModeStartupPolicy.RequiresLobbyConfirmation;
            _readyRaised = false;
            ActiveModeChanged?.Invoke();
            RefreshStartup();
        }

        public static void Deselect()
        {
            if (ActiveMode == null) return;
            ActiveMode = null;
            StandInGame.GameplayHeldByMode = false;
            _readyRaised = false;
            ActiveModeChanged?.Invoke();
        }

        public static void StartManagedGameplay()
        {
            if (IsManagedStartupReady) StandInGame.StartGameplay();
        }

        public static bool IsClientValidated(int clientId) =>
            InstanceFinder.IsServerStarted &&
            InstanceFinder.ServerManager.Clients.TryGetValue(clientId, out var connection) && connection.IsAuthenticated;

        internal static void RefreshStartup()
        {
            // A managed game that was ready and whose server or client stopped has been left: the selection ends with it.
            if (!IsManagedStartupReady) { if (_readyRaised) Deselect(); }
            else if (!_readyRaised)
            {
                _readyRaised = true;
                ManagedStartupReady?.Invoke();
            }
        }
    }
}

namespace LanvoRo.GameModeCore
{
    [BepInPlugin("LanvoRo.GameModeCore", "GameModeCore", "1.0.0")]
    public class GameModeCorePlugin : BaseUnityPlugin
    {
        void Update() => global::GameModeCore.GameModeApi.RefreshStartup();
    }
}
