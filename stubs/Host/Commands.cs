// Stand-in for the players' input and the host's actions (no game here): the typed commands and what `show` prints.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using FishNet.Connection;
using GameModeCore;
using GameModeRounds;
using StatusCore;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UpgradeCore;

namespace Host
{
    static partial class Program
    {
        static void Run(string[] words)
        {
            string rest = string.Join(' ', words.Skip(1));
            switch (words[0].ToLowerInvariant())
            {
                case "mode" when rest == "rounds":
                    GameModeApi.Select(Plugin.ModeId);
                    Step(1);
                    if (LobbyOpen) foreach (var (name, connection) in Connections.ToArray()) if (name != _hostName) Join(name, connection);
                    break;
                case "mode" when rest == "off": GameModeApi.Deselect(); break;
                case "connect": Connect(rest); break;
                case "as":
                    _network.ClientManager.ActAs(Connection(rest));
                    SteamFriends.SetPersonaName(NameOf(Connection(rest)));
                    _out.WriteLine("acting as " + NameOf(Connection(rest)));
                    break;
                case "leave": Leave(rest); break;
                case "click": Click(rest); break;
                case "toggle": Toggle(rest); break;
                case "hover": Aim(card => card.name.StartsWith($"Card_{int.Parse(rest)}_")); break;
                case "aim" when !Connections.ContainsKey(rest) || GameObject.Find("GameModeRoundsPhysicalDraft"):
                    Aim(card => CardTitle(card).Contains(rest, StringComparison.OrdinalIgnoreCase));
                    break;
                case "aim":
                    Player.LocalPlayer.LookAt(PlayerOf(rest).Transform.position + Vector3.up * 0.9f);
                    _out.WriteLine($"{NameOf(_network.ClientManager.Connection)} aims at {rest}");
                    break;
                case "shoot": Shoot(); break;
                case "hit":
                    Player victim = PlayerOf(words[2]);
                    int before = victim.Vitals.Health;
                    Server.Instance.HitPlayer(victim, int.Parse(words[3]), victim.CamObject.position, Vector3.zero, DamageType.Projectile, PlayerOf(words[1]));
                    _out.WriteLine($"{victim.SteamName}: health {before} -> {victim.Vitals.Health}");
                    break;
                case "kill":
                    Player killed = PlayerOf(rest);
                    int health = killed.Vitals.Health;
                    killed.Vitals.TakeDamage(100000, Vector3.zero, Vector3.zero, true);
                    _out.WriteLine($"{killed.SteamName}: health {health} -> {killed.Vitals.Health}");
                    break;
                case "move":
                    Player moved = PlayerOf(words[1]);
                    Server.Instance.RpcLogic___TeleportPlayer___3852204532(moved, new Vector3(Float(words[2]), Float(words[3]), Float(words[4])), moved.Yaw);
                    _out.WriteLine($"{moved.SteamName} is at {moved.Transform.position}");
                    break;
                case "mouse": Input.PressMouseButton(0); break;
                case "journal": PlayerThinking.ToggleJournal(); break;
                case "scroll": PlayerThinking.Scroll(int.Parse(rest)); break;
                case "pause": PauseManager.TogglePause(rest == "on"); break;
                case "locale": LocalizationSettings.SelectedLocale = Locale.CreateLocale(rest); break;
                case "frames": Step(int.Parse(rest)); return;
                case "wait": Step(Mathf.CeilToInt(Float(rest) / FrameSeconds)); return;
                case "show": Show(); return;
                case "log": Console.SetOut(rest == "off" ? System.IO.TextWriter.Null : _out); return;
                default: throw new ArgumentException("unknown command: " + string.Join(' ', words));
            }
            Step(2);
        }

        static float Float(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        static NetworkConnection Connection(string name) =>
            Connections.TryGetValue(name, out var connection) ? connection : throw new ArgumentException("no player named " + name);

        static string NameOf(NetworkConnection connection) => Connections.First(pair => pair.Value == connection).Key;

        static Player PlayerOf(string name) =>
            PlayerManager.Players.FirstOrDefault(player => player && player.Owner == Connection(name)) ?? throw new ArgumentException(name + " has no player in the game");

        static void Connect(string name)
        {
            if (Connections.ContainsKey(name)) throw new ArgumentException(name + " is already connected");
            NetworkConnection connection = _network.ServerManager.AddRemoteClient();
            Connections[name] = connection;
            StandInGame.SteamNames[connection.ClientId] = name;
            if (!MainMenuManager.IsInMenu) StandInGame.SpawnPlayer(connection, name);
            if (LobbyOpen) Join(name, connection);
            _out.WriteLine($"{name} connected as client {connection.ClientId}");
        }

        // That player's client enters the lobby the way the plug-in does on its own machine.
        static void Join(string name, NetworkConnection connection)
        {
            NetworkConnection acting = _network.ClientManager.Connection;
            _network.ClientManager.ActAs(connection);
            SteamFriends.SetPersonaName(name);
            Internal("LobbyNetwork", "JoinLobby");
            _network.ClientManager.ActAs(acting);
            SteamFriends.SetPersonaName(NameOf(acting));
        }

        static void Leave(string name)
        {
            NetworkConnection connection = Connection(name);
            if (connection == Connections[_hostName]) throw new ArgumentException("the host cannot leave");
            Player player = PlayerManager.Players.FirstOrDefault(candidate => candidate && candidate.Owner == connection);
            _network.ServerManager.Kick(connection);
            if (player) StandInGame.DespawnPlayer(player);
            Connections.Remove(name);
            _out.WriteLine(name + " left");
            SteamFriends.SetPersonaName(NameOf(_network.ClientManager.Connection));
        }

        static void Click(string text)
        {
            var buttons = Live<Button>().ToArray();
            string Label(Button button) => string.Join(' ', button.GetComponentsInChildren<TMP_Text>(true).Select(label => label.text));
            string Row(Button button) => RowLabel(button.transform.parent) + " " + Label(button);
            Button target = buttons.FirstOrDefault(button => Label(button).Equals(text, StringComparison.OrdinalIgnoreCase))
                ?? buttons.FirstOrDefault(button => Row(button).Equals(text, StringComparison.OrdinalIgnoreCase))
                ?? buttons.FirstOrDefault(button => Label(button).Contains(text, StringComparison.OrdinalIgnoreCase))
                ?? buttons.FirstOrDefault(button => Row(button).Contains(text, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("no active button labelled " + text);
            if (!target.interactable) { _out.WriteLine($"\"{Row(target).Trim()}\" is not interactable"); return; }
            _out.WriteLine($"clicked \"{Row(target).Trim()}\"");
            target.onClick.Invoke();
        }

        static void Toggle(string text)
        {
            UnityEngine.UI.Toggle toggle = Live<UnityEngine.UI.Toggle>().FirstOrDefault(candidate => RowLabel(candidate.transform.parent).Contains(text, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("no active toggle in a row labelled " + text);
            if (!toggle.interactable) { _out.WriteLine($"\"{RowLabel(toggle.transform.parent)}\" is not interactable"); return; }
            toggle.isOn = !toggle.isOn;
            _out.WriteLine($"\"{RowLabel(toggle.transform.parent)}\" is now {(toggle.isOn ? "on" : "off")}");
        }

        static string RowLabel(Transform row) =>
            row ? row.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(label => label.transform.parent == row)?.text ?? "" : "";

        static T[] Live<T>() where T : Selectable =>
            Resources.FindObjectsOfTypeAll<T>().Where(item => item.gameObject.activeInHierarchy && item.gameObject.scene.IsValid()).ToArray();

        static string CardTitle(Transform card) => card.Find("Title")?.GetComponent<TMP_Text>().text ?? card.name;

        static void Aim(Func<Transform, bool> match)
        {
            GameObject draft = GameObject.Find("GameModeRoundsPhysicalDraft");
            Transform card = draft ? draft.transform.Cast<Transform>().FirstOrDefault(match) : null;
            if (!card) throw new ArgumentException("no such draft card in front of " + NameOf(_network.ClientManager.Connection));
            Player.LocalPlayer.LookAt(card.position);
            _out.WriteLine($"{NameOf(_network.ClientManager.Connection)} aims at {CardTitle(card)}");
        }

        static void Shoot()
        {
            Player player = Player.LocalPlayer ?? throw new ArgumentException(NameOf(_network.ClientManager.Connection) + " has no player in the game");
            if (player.Holding.HeldItem is not Weapon weapon) throw new ArgumentException(player.SteamName + " holds no weapon");
            int ammo = weapon.Ammo;
            player.Holding.Fire();
            _out.WriteLine($"{player.SteamName} fires the {weapon.GetName()}: ammo {ammo} -> {weapon.Ammo}");
        }

        static bool LobbyOpen => (bool)typeof(Plugin).GetProperty("IsLobbyOpen", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        static object Internal(string type, string member, params object[] args)
        {
            Type owner = typeof(Plugin).Assembly.GetType("GameModeRounds." + type);
            const BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
            return owner.GetProperty(member, flags) is { } property ? property.GetValue(null)
                : owner.GetMethod(member, flags, args.Select(arg => arg.GetType()).ToArray()).Invoke(null, args);
        }

        static object Read(object target, string member) =>
            target.GetType().GetProperty(member, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

        static void Show()
        {
            object plugin = Internal("Plugin", "Instance");
            _out.WriteLine($"phase: {(plugin == null ? "no plug-in" : Read(Read(plugin, "Session"), "Phase"))}   acting as: {NameOf(_network.ClientManager.Connection)}");
            _out.WriteLine($"lobby: rounds played {Internal("LobbyNetwork", "CompletedRounds")}/{Internal("LobbyNetwork", "RoundCount")}, weapon {Internal("LobbyNetwork", "WeaponName")}, winner upgrades {((bool)Internal("LobbyNetwork", "WinnerGetsUpgrade") ? "on" : "off")}");
            if ((int)Internal("LobbyNetwork", "ActiveDrafterClientId") >= 0)
            {
                var choices = ((IEnumerable)Internal("LobbyNetwork", "UpgradeChoices")).Cast<object>().Select(choice => (string)Read(choice, "Name")).ToArray();
                int hovered = (int)Internal("LobbyNetwork", "HoveredUpgradeIndex");
                _out.WriteLine($"draft: {Internal("LobbyNetwork", "ActiveDrafterName")} chooses from [{string.Join(", ", choices)}], pointing at {(hovered >= 0 && hovered < choices.Length ? choices[hovered] : "none")}");
            }
            foreach (object lobbyPlayer in (IEnumerable)Internal("LobbyNetwork", "Players"))
                _out.WriteLine($"  {Read(lobbyPlayer, "Name")}: {((bool)Read(lobbyPlayer, "Ready") ? "ready" : "not ready")}, score {Read(lobbyPlayer, "Score")}");
            _out.WriteLine("texts:");
            for (int index = 0; index < SceneManager.sceneCount; index++)
                foreach (GameObject root in SceneManager.GetSceneAt(index).GetRootGameObjects())
                    foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>())
                        if (text.isActiveAndEnabled && Plain(text).Length > 0 && Visible(text.transform))
                            _out.WriteLine($"  [{root.name}] {Plain(text).Replace("\n", "\n      ")}");
            _out.WriteLine($"players ({NameOf(_network.ClientManager.Connection)}'s view {View()}):");
            Item weaponModel = (Item)Internal("LobbyNetwork", "SelectedWeapon");
            bool modeActive = (bool)typeof(Plugin).GetProperty("IsModeActive", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            foreach (Player player in PlayerManager.Players.Where(player => player && !player.IsDeinitializing))
            {
                int maxHealth = modeActive ? (int)Internal("PlayerUpgradeEffects", "MaxHealth", player, false) : PlayerVitals.MaxHealth;
                string statuses = string.Join(", ", StatusApi.On(player).Select(status => $"{status.Definition.Name} {status.Remaining:0.0}s"));
                string upgrades = weaponModel ? string.Join(", ", GameModeRoundsUpgradeApi.GetAcquisitionOrder(player, weaponModel)
                    .GroupBy(id => id).Select(group => $"{(UpgradeApi.Catalog.TryGet(group.Key, out var upgrade) ? upgrade.DisplayName : group.Key)} x{group.Count()}")) : "";
                string held = player.Holding.HeldItem is Weapon weapon ? $"{weapon.GetName()} {(weapon.Melee ? "(melee)" : $"{weapon.Ammo}/{weapon.Info.MaxAmmo}")}" : player.Holding.HeldItem ? player.Holding.HeldItem.GetName() : "nothing";
                Vector3 position = player.Transform.position;
                _out.WriteLine($"  {player.SteamName}: at ({position.x:0.0}, {position.y:0.0}, {position.z:0.0}), health {player.Vitals.Health}/{maxHealth}{(player.Dying.IsDead ? " (dead)" : "")}, " +
                    $"speed {player.Movement.CurrentMoveSpeed:0.00}, statuses [{statuses}], upgrades [{upgrades}], holding {held}");
            }
        }

        // The player nearest the middle of the acting player's view (death and draft cameras follow others).
        static string View()
        {
            Camera camera = Player.LocalPlayer ? Player.LocalPlayer.CurCam : null;
            if (!camera) return "no camera";
            Transform eye = camera.transform;
            Player seen = PlayerManager.Players.Where(player => player && player != Player.LocalPlayer && !player.IsDeinitializing)
                .OrderBy(player => Vector3.Angle(eye.forward, player.Transform.position + Vector3.up - eye.position))
                .FirstOrDefault(player => Vector3.Angle(eye.forward, player.Transform.position + Vector3.up - eye.position) < 15f);
            GameObject cards = GameObject.Find("GameModeRoundsPhysicalDraft");
            if (cards && Vector3.Angle(eye.forward, cards.transform.position - eye.position) < 15f) return "looks at the draft cards";
            return seen ? "looks at " + seen.SteamName : "looks at no player";
        }

        static string Plain(TMP_Text text) => (text.richText ? Regex.Replace(text.text, "<[^<>]*>", "") : text.text).Trim();

        static bool Visible(Transform transform)
        {
            for (; transform; transform = transform.parent)
                if (transform.GetComponent<CanvasGroup>() is { } group && group.alpha <= 0f) return false;
            return true;
        }
    }
}
