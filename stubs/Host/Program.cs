// Stand-in for the game executable (no game here): lays out the plug-ins, loads them, builds the scene, runs frames and typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using FishNet.Connection;
using FishNet.Managing;
using GameModeRounds;
using UnityEngine;

namespace Host
{
    static partial class Program
    {
        const float FrameSeconds = 1f / 60f;
        static readonly string[] PluginFiles = { "GameModeCore.dll", "UpgradeCore.dll", "StatusCore.dll", "GMMapLoader.dll", "GameModeRounds.dll" };
        static readonly Dictionary<string, NetworkConnection> Connections = new(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> Beans = new(StringComparer.OrdinalIgnoreCase);
        static TextWriter _out;
        static NetworkManager _network;
        static string _hostName, _arenas;
        static Plugin _plugin;
        // One game folder per process, so that several stand-in games can run side by side.
        static readonly string _game = Path.Combine(Path.GetTempPath(), "standin-game-" + Environment.ProcessId);

        static int Main(string[] args)
        {
            _out = Console.Out;
            _hostName = Environment.GetEnvironmentVariable("HOST_PLAYER_NAME") is { Length: > 0 } env ? env : "Host";
            string script = null;
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "--name" && i + 1 < args.Length) _hostName = args[++i];
                else script ??= args[i];

            string plugins = LayOutPlugins();
            Paths.PluginPath = plugins;
            Chainloader.LoadPlugins(plugins);
            _plugin = (Plugin)Chainloader.PluginInfos[Plugin.Id];
            RegisterArenas(_arenas = Path.Combine(plugins, "HostArenas"));
            Steamworks.SteamFriends.SetPersonaName(_hostName);
            StandInGame.BuildScene();
            // The host clicked NEW GAME and hosts from the new-game screen.
            UnityEngine.Object.FindAnyObjectByType<ButtonManager>().NewGameButton();
            _network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            _network.ServerManager.StartConnection();
            _network.ClientManager.StartConnection();
            Connections[_hostName] = _network.ClientManager.Connection;
            StandInGame.SteamNames[_network.ClientManager.Connection.ClientId] = _hostName;
            Step(1);

            using TextReader input = script != null ? new StreamReader(script) : Console.In;
            for (string line; (line = input.ReadLine()) != null;)
            {
                int hash = line.IndexOf('#');
                string command = (hash >= 0 ? line[..hash] : line).Trim();
                if (command.Length == 0) continue;
                _out.WriteLine("> " + command);
                try { Run(command.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception e) { _out.WriteLine("error: " + (e.InnerException ?? e).Message); }
            }
            Directory.Delete(_game, true);
            return 0;
        }

        static string LayOutPlugins()
        {
            string bin = AppContext.BaseDirectory, plugins = Path.Combine(_game, "BepInEx", "plugins");
            Directory.CreateDirectory(Path.Combine(plugins, "GameModeRounds"));
            foreach (string file in PluginFiles) File.Copy(Path.Combine(bin, file), Path.Combine(plugins, file), true);
            string auras = Path.Combine(bin, "GameModeRounds", "rounds-auras");
            if (File.Exists(auras)) File.Copy(auras, Path.Combine(plugins, "GameModeRounds", "rounds-auras"), true);
            return plugins;
        }

        // The arena mod's part: two small stand-in bundles, each a scene with the arena root, four spawn points, a floor and a wall.
        static void RegisterArenas(string folder)
        {
            Directory.CreateDirectory(folder);
            (string Id, string Name, string Scene, string Wall)[] arenas =
            {
                ("host.dock", "Dock", "RoundsDock", "0 1.5 9 box 20 3 1"),
                ("host.yard", "Yard", "RoundsYard", "0 1.5 0 box 1 3 6"),
            };
            foreach (var arena in arenas)
            {
                string path = Path.Combine(folder, arena.Scene + ".bundle");
                File.WriteAllLines(path, new[]
                {
                    "#standin-assetbundle", "scene " + arena.Scene,
                    "object GameModeRoundsArena 0 0 0",
                    "object GameModeRoundsArena/SpawnPoints/Spawn0 -6 0 -6",
                    "object GameModeRoundsArena/SpawnPoints/Spawn1 6 0 -6",
                    "object GameModeRoundsArena/SpawnPoints/Spawn2 -6 0 6",
                    "object GameModeRoundsArena/SpawnPoints/Spawn3 6 0 6",
                    "object GameModeRoundsArena/Floor 0 -0.5 0 box 20 1 20",
                    "object GameModeRoundsArena/Wall " + arena.Wall,
                });
                GameModeRoundsArenaApi.Register(arena.Id, arena.Name, path, arena.Scene);
            }
        }

        static void Step(int frames)
        {
            for (int i = 0; i < frames; i++) EngineLoop.Step(FrameSeconds);
        }
    }
}
