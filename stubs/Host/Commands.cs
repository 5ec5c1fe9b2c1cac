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
        static int _steamLobbies;

        static void Run(string[] words)
        {
            Sync();
            string rest = string.Join(' ', words.Skip(1));
            switch (words[0].ToLowerInvariant())
            {
                case "mode" when rest == "rounds":
                    GameModeApi.Select(Plugin.ModeId);
                    Step(1);
                    if (LobbyOpen) foreach (var (name, connection) in Connections.ToArray()) if (name != _hostName) Join(name, connection);
                    break;
                case "mode" when rest == "off": GameModeApi.Deselect(); break;
                case "connect": Connect(words[1], words.Length > 2 && words[2] == "bean", words.Length < 3 || words[2] != "pending"); break;
                case "arenas" when rest == "missing":
                    foreach (string bundle in System.IO.Directory.GetFiles(_arenas)) System.IO.File.Delete(bundle);
                    _out.WriteLine("the arena bundles are gone");
                    break;
                case "spawn":
                    Item prefab = Enumerable.Range(0, 256).Select(id => GameInfo.IDToItem((byte)id)).FirstOrDefault(item => item && item.GetName().Equals(rest, StringComparison.OrdinalIgnoreCase))
                        ?? throw new ArgumentException("no item " + rest);
                    Transform eye = Local().CamObject;
                    Item spawned = UnityEngine.Object.Instantiate(prefab, eye.position + eye.forward * 1.2f, Quaternion.identity, Server.Instance.DynamicObjectsHolder);
                    _network.ServerManager.Spawn(spawned.gameObject);
                    _out.WriteLine($"{spawned.GetName()} lies at {spawned.transform.position}");
                    break;
                case "as":
                    _network.ClientManager.ActAs(Connection(rest));
                    SteamFriends.SetPersonaName(NameOf(Connection(rest)));
                    _out.WriteLine("acting as " + NameOf(Connection(rest)));
                    break;
                case "steam" when rest == "lobby":
                    if (!_network.ServerManager.Started) throw new ArgumentException("no server is running");
                    // A Steam lobby id: the lobby account type in the high bits, then a new number.
                    SteamManager.CurrentLobbyID = new CSteamID { m_SteamID = 0x0186000000000000UL + (ulong)++_steamLobbies };
                    _out.WriteLine("the server has Steam lobby " + SteamManager.CurrentLobbyID);
                    break;
                case "quit":
                    EngineLoop.Quit();
                    // The closed window gives the cursor back.
                    PlayerCamera.ToggleMouse(true);
                    _out.WriteLine("the game closed");
                    return;
                case "leave": Leave(rest); break;
                case "click": Click(rest); break;
                case "toggle": Toggle(rest); break;
                case "hover": Aim(card => card.name.StartsWith($"Card_{int.Parse(rest)}_")); break;
                case "aim" when !Connections.ContainsKey(rest) || GameObject.Find("GameModeRoundsPhysicalDraft"):
                    Aim(card => CardTitle(card).Contains(rest, StringComparison.OrdinalIgnoreCase));
                    break;
                case "aim":
                    Local().LookAt(PlayerOf(rest).Transform.position + Vector3.up * 0.9f);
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
                case "give": Give(PlayerOf(words[1]), words[2], words.Length > 3 ? int.Parse(words[3]) : 1); break;
                case "slot":
                    Local().Inventory.LocalTrySelectSlot(int.Parse(rest));
                    _out.WriteLine(Holding(Local()));
                    break;
                case "pickup":
                    Local().Holding.PickUpInput();
                    _out.WriteLine(Holding(Local()));
                    break;
                case "drop":
                    Local().Holding.DropInput();
                    _out.WriteLine(Holding(Local()));
                    break;
                case "walk": Local().Movement._moveInput = new Vector2(Float(words[1]), Float(words[2])); break;
                case "sprint": Local().Movement._sprintInput = rest == "on"; break;
                case "jump":
                    Local().Movement.Jump();
                    Step(1);
                    _out.WriteLine($"{Local().SteamName} is at height {Local().Transform.position.y:0.00}");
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

        static string NameOf(NetworkConnection connection) => Connections.FirstOrDefault(pair => pair.Value == connection && connection != null).Key ?? "nobody";

        // Leaving to the menu stops the network: dropped connections are gone, and a restarted local client is the host's.
        static void Sync()
        {
            foreach (var (name, connection) in Connections.ToArray())
                if (!_network.ServerManager.Clients.ContainsValue(connection)) Connections.Remove(name);
            if (_network.ClientManager.Connection is { } local && !Connections.ContainsValue(local))
            {
                Connections[_hostName] = local;
                StandInGame.SteamNames[local.ClientId] = _hostName;
            }
        }

        static Player PlayerOf(string name) =>
            PlayerManager.Players.FirstOrDefault(player => player && player.Owner == Connection(name)) ?? throw new ArgumentException(name + " has no player in the game");

        static void Connect(string name, bool bean, bool authenticated)
        {
            if (bean) Beans.Add(name);
            if (Connections.ContainsKey(name)) throw new ArgumentException(name + " is already connected");
            if (!_network.ServerManager.Started) throw new ArgumentException("no server is running");
            NetworkConnection connection = _network.ServerManager.AddRemoteClient(authenticated);
            Connections[name] = connection;
            StandInGame.SteamNames[connection.ClientId] = name;
            if (!MainMenuManager.IsInMenu) StandInGame.SpawnPlayer(connection, name);
            if (LobbyOpen && authenticated) Join(name, connection);
            _out.WriteLine($"{name} connected as client {connection.ClientId}");
        }

        // That player's client enters the lobby the way the plug-in does on its own machine.
        static void Join(string name, NetworkConnection connection)
        {
            NetworkConnection acting = _network.ClientManager.Connection;
            _network.ClientManager.ActAs(connection);
            SteamFriends.SetPersonaName(name);
            bool look = LocalSkin.IsBean;
            LocalSkin.IsBean = Beans.Contains(name);
            Internal("LobbyNetwork", "JoinLobby");
            LocalSkin.IsBean = look;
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
            string name = $"\"{Label(target)}\" in \"{RowLabel(target.transform.parent)}\"";
            if (!target.interactable) { _out.WriteLine(name + " is not interactable"); return; }
            _out.WriteLine("clicked " + name);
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
            Local().LookAt(card.position);
            _out.WriteLine($"{NameOf(_network.ClientManager.Connection)} aims at {CardTitle(card)}");
        }

        static Player Local() => Player.LocalPlayer ?? throw new ArgumentException(NameOf(_network.ClientManager.Connection) + " has no player in the game");

        static string Holding(Player player) => $"{player.SteamName} holds {(player.Holding.HeldItem ? player.Holding.HeldItem.GetName() : "nothing")}";

        // Another mod or a console granting an upgrade, on the target the plug-in itself uses.
        static void Give(Player player, string name, int stacks)
        {
            UpgradeDefinition upgrade = UpgradeApi.Catalog.All.FirstOrDefault(candidate => candidate.Id.EndsWith("/" + name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("no upgrade " + name);
            Item model = (Item)Internal("LobbyNetwork", "SelectedWeapon");
            UpgradeTarget target = model && upgrade.SupportsScope(UpgradeScope.ItemModel) ? UpgradeTarget.ForItemModel(player, model) : UpgradeTarget.ForPlayer(player);
            bool added = UpgradeApi.State.AddStacks(GameModeRoundsUpgradeApi.ContextId, target, upgrade.Id, stacks);
            _out.WriteLine($"{player.SteamName}: {upgrade.DisplayName} x{UpgradeApi.State.GetStacks(GameModeRoundsUpgradeApi.ContextId, target, upgrade.Id)}{(added ? "" : " (refused)")}");
        }

        static void Shoot()
        {
            Player player = Local();
            if (player.Holding.HeldItem is not Weapon weapon) throw new ArgumentException(player.SteamName + " holds no weapon");
            int ammo = weapon.Ammo;
            player.Holding.Fire();
            _out.WriteLine($"{player.SteamName} fires the {weapon.GetName()}: ammo {ammo} -> {weapon.Ammo}");
        }

        static bool LobbyOpen => (bool)Internal("Plugin", "IsLobbyOpen");

        static object Internal(string type, string member, params object[] args)
        {
            Type owner = typeof(Plugin).Assembly.GetType("GameModeRounds." + type);
            const BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
            return owner.GetProperty(member, flags) is { } property ? property.GetValue(null)
                : owner.GetMethod(member, flags, args.Select(arg => arg.GetType()).ToArray()).Invoke(null, args);
        }

        static object Field(object target, string type, string name) =>
            (target?.GetType() ?? typeof(Plugin).Assembly.GetType("GameModeRounds." + type)).GetField(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        static string Hex(Color color) => $"#{(int)Math.Round(color.r * 255):X2}{(int)Math.Round(color.g * 255):X2}{(int)Math.Round(color.b * 255):X2}";

        static object Read(object target, string member) =>
            target.GetType().GetProperty(member, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

        static void Show()
        {
            _out.WriteLine($"phase: {Read(Read(_plugin, "Session"), "Phase")}   acting as: {NameOf(_network.ClientManager.Connection)}");
            _out.WriteLine($"lobby: rounds played {Internal("LobbyNetwork", "CompletedRounds")}/{Internal("LobbyNetwork", "RoundCount")}, weapon {Internal("LobbyNetwork", "WeaponName")}, winner upgrades {((bool)Internal("LobbyNetwork", "WinnerGetsUpgrade") ? "on" : "off")}");
            _out.WriteLine($"mouse: {(PlayerCamera.MouseFree ? "free" : "locked")}, upgrade context: {UpgradeApi.Contexts.ActiveId}");
            if (UnityEngine.Object.FindAnyObjectByType<PlayerHealthBar>() is { } healthBar) _out.WriteLine($"health bar: {healthBar._fill.fillAmount * 100f:0}%");
            foreach (object lobbyPlayer in (IEnumerable)Internal("LobbyNetwork", "Players"))
                _out.WriteLine($"  {Read(lobbyPlayer, "Name")}: {((bool)Read(lobbyPlayer, "Ready") ? "ready" : "not ready")}, score {Read(lobbyPlayer, "Score")}");
            if ((int)Internal("LobbyNetwork", "ActiveDrafterClientId") >= 0)
            {
                var choices = ((IEnumerable)Internal("LobbyNetwork", "UpgradeChoices")).Cast<object>().Select(choice => (string)Read(choice, "Name")).ToArray();
                int hovered = (int)Internal("LobbyNetwork", "HoveredUpgradeIndex");
                _out.WriteLine($"draft: {Internal("LobbyNetwork", "ActiveDrafterName")} chooses from [{string.Join(", ", choices)}], pointing at {(hovered >= 0 && hovered < choices.Length ? choices[hovered] : "none")}");
            }
            _out.WriteLine("texts:");
            for (int index = 0; index < SceneManager.sceneCount; index++)
                foreach (GameObject root in SceneManager.GetSceneAt(index).GetRootGameObjects())
                    foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>())
                        if (text.isActiveAndEnabled && Plain(text).Length > 0 && Visible(text.transform))
                            _out.WriteLine($"  [{root.name}] {Plain(text).Replace("\n", "\n      ")}");
            string[] seats = ((Array)Field(null, "MenuBoatLobbyAvatars", "_seats")).Cast<object>()
                .Where(seat => ((TMP_Text)Field(seat, null, "_name")) is { } tag && tag.gameObject.activeInHierarchy)
                .Select(seat => $"{((GameObject)Field(seat, null, "_regular")).name} {((TMP_Text)Field(seat, null, "_name")).text} ({(((GameObject)Field(seat, null, "_bean")).activeSelf ? "bean" : "regular")})").ToArray();
            if (seats.Length > 0) _out.WriteLine("boat: " + string.Join(", ", seats));
            var numbers = PlayerUI.Instance._onHitUI._damageTexts.Where(number => number.gameObject.activeInHierarchy).Select(number => $"{number.text} {Hex(number.color)}").ToArray();
            if (numbers.Length > 0) _out.WriteLine("damage numbers: " + string.Join(", ", numbers));
            _out.WriteLine($"players (view of {NameOf(_network.ClientManager.Connection)}: {View()}):");
            Item weaponModel = (Item)Internal("LobbyNetwork", "SelectedWeapon");
            bool modeActive = (bool)Internal("Plugin", "IsModeActive");
            foreach (Player player in PlayerManager.Players.Where(player => player && !player.IsDeinitializing))
            {
                int maxHealth = modeActive ? (int)Internal("PlayerUpgradeEffects", "MaxHealth", player, false) : PlayerVitals.MaxHealth;
                string statuses = string.Join(", ", StatusApi.On(player).Select(status => $"{status.Definition.Name} {status.Remaining:0.0}s"));
                string upgrades = weaponModel ? string.Join(", ", GameModeRoundsUpgradeApi.GetAcquisitionOrder(player, weaponModel)
                    .GroupBy(id => id).Select(group => $"{(UpgradeApi.Catalog.TryGet(group.Key, out var upgrade) ? upgrade.DisplayName : group.Key)} x{group.Count()}")) : "";
                string held = player.Holding.HeldItem is Weapon weapon ? $"{weapon.GetName()} {(weapon.Melee ? "(melee)" : $"{weapon.Ammo}/{weapon.Info.MaxAmmo}")}" : player.Holding.HeldItem ? player.Holding.HeldItem.GetName() : "nothing";
                Vector3 position = player.Transform.position;
                Component bar = player.GetComponent(typeof(Plugin).Assembly.GetType("GameModeRounds.EnemyHealthBar"));
                RectTransform barRoot = bar ? (RectTransform)Field(bar, null, "_root") : null;
                string barText = barRoot && barRoot.gameObject.activeInHierarchy ? $"bar {((Image)Field(bar, null, "_fill")).fillAmount * 100f:0}%, " : "";
                string auras = string.Join(", ", player.GetComponentsInChildren<Transform>().Where(part => part.name.StartsWith("RoundAura_"))
                    .Select(aura => $"{aura.name["RoundAura_".Length..]} {aura.localScale.x:0.0}m"));
                _out.WriteLine($"  {player.SteamName}: at ({position.x:0.0}, {position.y:0.0}, {position.z:0.0}), health {player.Vitals.Health}/{maxHealth}{(player.Dying.IsDead ? " (dead)" : "")}, " +
                    $"speed {player.Movement.CurrentMoveSpeed:0.00}, size {player.Body.transform.localScale.y:0.00}, {barText}auras [{auras}], statuses [{statuses}], upgrades [{upgrades}], holding {held}");
            }
        }

        // The player nearest the middle of the acting player's view (death and draft cameras follow others).
        static string View()
        {
            Camera camera = Player.LocalPlayer ? Player.LocalPlayer.CurCam : null;
            if (!camera) return "no camera";
            Transform eye = camera.transform;
            Player seen = PlayerManager.Players.Where(player => player && player != Player.LocalPlayer && !player.IsDeinitializing)
                .OrderByDescending(player => Facing(eye, player.Transform.position + Vector3.up))
                .FirstOrDefault(player => Facing(eye, player.Transform.position + Vector3.up) > 0.9f);
            GameObject cards = GameObject.Find("GameModeRoundsPhysicalDraft");
            if (cards && Facing(eye, cards.transform.position) > 0.9f) return "looks at the draft cards";
            return seen ? "looks at " + seen.SteamName : "looks at no player";
        }

        static float Facing(Transform eye, Vector3 point) => Vector3.Dot(eye.forward, (point - eye.position).normalized);

        static string Plain(TMP_Text text) => (text.richText ? Regex.Replace(text.text, "<[^<>]*>", "") : text.text).Trim();

        static bool Visible(Transform transform)
        {
            for (; transform; transform = transform.parent)
                if (transform.GetComponent<CanvasGroup>() is { } group && group.alpha <= 0f) return false;
            return true;
        }
    }
}
