/*
 * Builds a lobby card for the game mode by cloning the game's weapon inspect card and one
 * pause-menu button, both found through private fields read by reflection. The card is built on
 * the first show and then rewritten on every show from the session phase and LobbyNetwork state.
 * The same five cloned buttons act as lobby settings (weapon, rounds, ready), as up to five
 * upgrade choices during a draft, and as a single return-to-menu button on results. The static
 * text builders are checked by Validate, and Dispose destroys the clone so the next show builds it
 * again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace GameModeRounds
{
    internal sealed class NativeLobbyUi : System.IDisposable
    {
        /// <summary>
        /// Private fields of the game's own UI types, looked up by name. If a name does not match,
        /// AccessTools.Field yields null, so the later GetValue or SetValue throws, and SetVisible
        /// catches that.
        /// </summary>
        private static readonly FieldInfo InspectHolderField = AccessTools.Field(typeof(WeaponUI), "_weaponInspectHolder");
        private static readonly FieldInfo InspectedNameField = AccessTools.Field(typeof(WeaponUI), "_inspectedNameText");
        private static readonly FieldInfo DescriptionField = AccessTools.Field(typeof(WeaponUI), "_descriptionText");
        private static readonly FieldInfo PauseMainScreenField = AccessTools.Field(typeof(PauseManager), "_mainScreen");
        private static readonly FieldInfo SelectOnSubmitField = AccessTools.Field(typeof(UIButton), "_selectOnSubmit");

        /// <summary>
        /// Root of the cloned card. All the other references below point inside its hierarchy and
        /// are reassigned each time TryCreate builds a new clone.
        /// </summary>
        private RectTransform _root;
        private TextMeshProUGUI _title;
        private TextMeshProUGUI _description;
        private Button _weaponButton;
        private TextMeshProUGUI _weaponLabel;
        private Button _roundsButton;
        private TextMeshProUGUI _roundsLabel;
        private Button _readyButton;
        private TextMeshProUGUI _readyLabel;
        private Button _fourthUpgradeButton;
        private TextMeshProUGUI _fourthUpgradeLabel;
        private Button _fifthUpgradeButton;
        private TextMeshProUGUI _fifthUpgradeLabel;
        /// <summary>
        /// Set by the first warning and never cleared, so each instance logs at most one warning.
        /// </summary>
        private bool _warned;

        /// <summary>
        /// Hiding never creates the card. Showing creates it if needed and refreshes its content on
        /// every call.
        /// </summary>
        internal void SetVisible(bool visible)
        {
            if (!visible)
            {
                if (_root) _root.gameObject.SetActive(false);
                return;
            }
            // If the card cannot be built, it stays hidden and creation is retried on every later
            // show. WarnOnce keeps that retry from flooding the log.
            // A build that throws leaves a half-built clone, which is destroyed so the next show
            // builds again.
            try { if (!_root && !TryCreate()) return; }
            catch (System.Exception error) { Dispose(); WarnOnce(error.Message); return; }
            _root.gameObject.SetActive(true);
            UpdateContent();
        }

        public void Dispose()
        {
            // Object.Destroy only takes effect at the end of the frame. Nulling _root makes the
            // `!_root` check in SetVisible true at once, so the next show rebuilds.
            DestroyObject(_root);
            _root = null;
        }

        /// <summary>
        /// Unity's bool conversion is false for both null and destroyed components, so these
        /// helpers skip either case.
        /// </summary>
        private static void SetActive(Component component, bool active)
        {
            if (component) component.gameObject.SetActive(active);
        }

        private static void DestroyObject(Component component)
        {
            if (component) Object.Destroy(component.gameObject);
        }

        private bool TryCreate()
        {
            // Missing scene objects return false without a warning, so SetVisible simply retries
            // on the next show.
            WeaponUI ui = Object.FindAnyObjectByType<WeaponUI>();
            PauseManager pause = Object.FindAnyObjectByType<PauseManager>();
            if (!ui || !pause) return false;

            RectTransform sourceCard = (RectTransform)InspectHolderField.GetValue(ui);
            TextMeshProUGUI sourceTitle = (TextMeshProUGUI)InspectedNameField.GetValue(ui);
            TextMeshProUGUI sourceDescription = (TextMeshProUGUI)DescriptionField.GetValue(ui);

            GameObject pauseMenu = (GameObject)PauseMainScreenField.GetValue(pause);
            // Takes the first button under the pause screen, inactive ones included, that has both
            // a UIButton and a TMP label. CreateButton needs both on each clone.
            Button sourceButton = pauseMenu.GetComponentsInChildren<Button>(true)
                .FirstOrDefault(button => button.GetComponent<UIButton>() && button.GetComponentInChildren<TextMeshProUGUI>(true));
            if (!sourceCard || !sourceTitle || !sourceDescription || !sourceButton)
            {
                WarnOnce("Could not find the native inspect card and pause-menu button needed for the lobby.");
                return false;
            }

            // The clone copies the source's whole child hierarchy under the same parent. This is
            // why CloneOf can find the title and description inside it by position.
            _root = Object.Instantiate(sourceCard, sourceCard.parent, false);
            _root.name = "GameModeRoundsLobby";
            _title = CloneOf(sourceTitle, sourceCard, _root);
            _description = CloneOf(sourceDescription, sourceCard, _root);
            // Runs only after _title and _description are assigned, because it lays out both.
            ConfigureCard();

            (_weaponButton, _weaponLabel) = CreateButton(sourceButton, "WeaponButton", 160f, () => OnButton(0));
            (_roundsButton, _roundsLabel) = CreateButton(sourceButton, "RoundsButton", 95f, () => OnButton(1));
            (_readyButton, _readyLabel) = CreateButton(sourceButton, "ReadyButton", 30f, () => OnButton(2));
            (_fourthUpgradeButton, _fourthUpgradeLabel) = CreateButton(sourceButton, "FourthUpgradeButton", 95f, () => OnButton(3));
            (_fifthUpgradeButton, _fifthUpgradeLabel) = CreateButton(sourceButton, "FifthUpgradeButton", 30f, () => OnButton(4));
            // The bottoms passed above stack the lobby buttons at 30, 95 and 160. The fourth and
            // fifth reuse 95 and 30 because they appear only in a draft, where UpdateContent moves
            // the first three up. Each hover index matches its click index, so the hovered index
            // reported to LobbyNetwork lines up with the upgrade choice.
            ConfigureUpgradeHover(_weaponButton.gameObject, 0);
            ConfigureUpgradeHover(_roundsButton.gameObject, 1);
            ConfigureUpgradeHover(_readyButton.gameObject, 2);
            ConfigureUpgradeHover(_fourthUpgradeButton.gameObject, 3);
            ConfigureUpgradeHover(_fifthUpgradeButton.gameObject, 4);
            // The card starts hidden; SetVisible activates it right after this returns true.
            _root.gameObject.SetActive(false);
            _readyButton.Select();
            Plugin.Log.LogInfo("Using native lobby card '" + PathOf(sourceCard) +
                "' and button '" + PathOf(sourceButton.transform) + "'.");
            return true;
        }

        private void ConfigureCard()
        {
            LeanTween.cancel(_root.gameObject);
            // Centers the card in its parent at normal scale. The width is at least 620 but keeps
            // a wider source width; the height is 500, and UpdateContent raises it to 650 during a
            // draft.
            _root.localScale = Vector3.one;
            _root.anchorMin = new Vector2(.5f, .5f);
            _root.anchorMax = new Vector2(.5f, .5f);
            _root.pivot = new Vector2(.5f, .5f);
            _root.anchoredPosition = Vector2.zero;
            _root.sizeDelta = new Vector2(Mathf.Max(620f, _root.sizeDelta.x), 500f);
            // Last sibling draws on top of the other children of the same parent.
            _root.SetAsLastSibling();
            // The title spans the top edge 30 units down with 30 units of margin per side and is
            // 55 tall. The description starts 90 down with 35 units of margin per side and is 140
            // tall.
            RectTransform title = _title.rectTransform;
            title.anchorMin = new Vector2(0f, 1f);
            title.anchorMax = new Vector2(1f, 1f);
            title.pivot = new Vector2(.5f, 1f);
            title.anchoredPosition = new Vector2(0f, -30f);
            title.sizeDelta = new Vector2(-60f, 55f);
            RectTransform description = _description.rectTransform;
            description.anchorMin = new Vector2(0f, 1f);
            description.anchorMax = new Vector2(1f, 1f);
            description.pivot = new Vector2(.5f, 1f);
            description.anchoredPosition = new Vector2(0f, -90f);
            description.sizeDelta = new Vector2(-70f, 140f);
            // Auto-sizing between 18 and 32 shrinks long player lists or results to fit the fixed
            // 140-unit box.
            _description.enableAutoSizing = true;
            _description.fontSizeMin = 18f;
            _description.fontSizeMax = 32f;
            _description.alignment = TextAlignmentOptions.TopLeft;
        }

        private (Button, TextMeshProUGUI) CreateButton(Button source, string name, float bottom, UnityEngine.Events.UnityAction action)
        {
            // The source may be found while inactive, so the clone is activated explicitly.
            GameObject clone = Object.Instantiate(source.gameObject, _root, false);
            clone.name = name;
            clone.SetActive(true);
            Button button = clone.GetComponent<Button>();
            // A fresh event drops every listener copied from the pause-menu button, so a click
            // runs only the given action.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(action);
            TextMeshProUGUI label = clone.GetComponentInChildren<TextMeshProUGUI>(true);
            UIButton uiButton = clone.GetComponent<UIButton>();
            // A reference that Instantiate copied to an object outside the cloned hierarchy would
            // still point into the pause menu, so this field is cleared.
            if (uiButton) SelectOnSubmitField.SetValue(uiButton, null);
            ConfigureButton((RectTransform)clone.transform, bottom);
            return (button, label);
        }

        /// <summary>
        /// Anchors and pivots at bottom-center so `bottom` is the distance from the card's lower
        /// edge. Size is at least 320×55.
        /// </summary>
        private static void ConfigureButton(RectTransform button, float bottom)
        {
            button.anchorMin = new Vector2(.5f, 0f);
            button.anchorMax = new Vector2(.5f, 0f);
            button.pivot = new Vector2(.5f, 0f);
            button.anchoredPosition = new Vector2(0f, bottom);
            button.sizeDelta = new Vector2(Mathf.Max(320f, button.sizeDelta.x), Mathf.Max(55f, button.sizeDelta.y));
            button.localScale = Vector3.one;
        }

        private void UpdateContent()
        {
            RoundPhase phase = Plugin.Instance.Session.Phase;
            bool lobby = phase == RoundPhase.Lobby;
            bool draft = phase == RoundPhase.UpgradeDraft;
            bool results = phase == RoundPhase.Results;
            // The draft height of 650 leaves room for five buttons stacked up to 290.
            _root.sizeDelta = new Vector2(_root.sizeDelta.x, draft ? 650f : 500f);
            _title.text = "FISHY ROUNDS";
            _description.text = BuildDescription(phase, LobbyNetwork.Players, LobbyNetwork.AllReady);
            ConfigureOption(_weaponButton, _weaponLabel, 0, lobby, draft, GameModeRoundsText.Text("WEAPON", "ARMA") + ": " +
                GameModeRoundsText.WeaponName(LobbyNetwork.WeaponName));
            ConfigureOption(_roundsButton, _roundsLabel, 1, lobby, draft, string.Format("{0}: {1}", GameModeRoundsText.Text("ROUNDS", "RONDAS"), LobbyNetwork.RoundCount));
            ConfigureOption(_readyButton, _readyLabel, 2, lobby, draft,
                LobbyNetwork.LocalPlayerReady ? GameModeRoundsText.Text("NOT READY", "NO ESTOY LISTO") : GameModeRoundsText.Text("READY", "LISTO"));
            // Overrides ConfigureOption for the ready button. Interactability differs outside
            // lobby and draft: in the Playing phase, for example, ConfigureOption gives
            // HasLocalConnection but this line gives true.
            _readyButton.gameObject.SetActive(lobby || (draft && LobbyNetwork.UpgradeChoices.Length > 2));
            _readyButton.interactable = lobby ? LobbyNetwork.HasLocalConnection : !draft || LobbyNetwork.CanLocalChooseUpgrade;
            // Passing lobby as false keeps these two hidden outside a draft. In a draft, the
            // fourth needs at least four choices and the fifth needs five.
            ConfigureOption(_fourthUpgradeButton, _fourthUpgradeLabel, 3, false, draft, string.Empty);
            ConfigureOption(_fifthUpgradeButton, _fifthUpgradeLabel, 4, false, draft, string.Empty);
            // Draft lifts the first three resting heights by 130 (160→290, 95→225, 30→160), giving
            // a 65-unit ladder from 30 to 290. The hovered choice rises another 14.
            AnimateUpgradeHover(_weaponButton, draft ? 290f : 160f, draft && LobbyNetwork.HoveredUpgradeIndex == 0);
            AnimateUpgradeHover(_roundsButton, draft ? 225f : 95f, draft && LobbyNetwork.HoveredUpgradeIndex == 1);
            AnimateUpgradeHover(_readyButton, draft ? 160f : 30f, draft && LobbyNetwork.HoveredUpgradeIndex == 2);
            AnimateUpgradeHover(_fourthUpgradeButton, 95f, draft && LobbyNetwork.HoveredUpgradeIndex == 3);
            AnimateUpgradeHover(_fifthUpgradeButton, 30f, draft && LobbyNetwork.HoveredUpgradeIndex == 4);
            // Results overrides everything above: only the ready button stays, relabeled. OnButton
            // sends any click in this phase to the main menu.
            if (results)
            {
                _weaponButton.gameObject.SetActive(false);
                _roundsButton.gameObject.SetActive(false);
                _fourthUpgradeButton.gameObject.SetActive(false);
                _fifthUpgradeButton.gameObject.SetActive(false);
                _readyButton.gameObject.SetActive(true);
                _readyButton.interactable = true;
                _readyLabel.text = GameModeRoundsText.Text("RETURN TO MENU", "VOLVER AL MENÚ");
            }
        }

        /// <summary>
        /// For example, with three choices in a draft, index 3 has no choice, so it is hidden and
        /// not interactable. Outside a draft, indices 0 and 1 need CanLocalEditSettings and the
        /// others need HasLocalConnection. Labels show the uppercased choice name in a draft and
        /// lobbyText otherwise.
        /// </summary>
        private static void ConfigureOption(Button button, TextMeshProUGUI label, int index, bool lobby, bool draft, string lobbyText)
        {
            bool hasChoice = index < LobbyNetwork.UpgradeChoices.Length;
            button.gameObject.SetActive(lobby || (draft && hasChoice));
            button.interactable = draft ? hasChoice && LobbyNetwork.CanLocalChooseUpgrade :
                index < 2 ? LobbyNetwork.CanLocalEditSettings : LobbyNetwork.HasLocalConnection;
            label.text = draft && hasChoice ? LobbyNetwork.UpgradeChoices[index].Name.ToUpperInvariant() : lobbyText;
        }

        private static void ConfigureUpgradeHover(GameObject target, int index)
        {
            var trigger = target.GetComponent<UnityEngine.EventSystems.EventTrigger>() ?? target.AddComponent<UnityEngine.EventSystems.EventTrigger>();
            // Replacing the list keeps repeated configuration from stacking duplicate entries.
            // Enter reports this index and exit reports -1.
            trigger.triggers = new List<UnityEngine.EventSystems.EventTrigger.Entry>();
            AddTrigger(trigger, UnityEngine.EventSystems.EventTriggerType.PointerEnter, () => LobbyNetwork.SetHoveredUpgrade(index));
            AddTrigger(trigger, UnityEngine.EventSystems.EventTriggerType.PointerExit, () => LobbyNetwork.SetHoveredUpgrade(-1));
        }

        private static void AddTrigger(UnityEngine.EventSystems.EventTrigger trigger,
            UnityEngine.EventSystems.EventTriggerType type, UnityEngine.Events.UnityAction action)
        {
            var entry = new UnityEngine.EventSystems.EventTrigger.Entry { eventID = type };
            // EventTrigger passes BaseEventData, which these actions discard.
            entry.callback.AddListener(_ => action());
            trigger.triggers.Add(entry);
        }

        /// <summary>
        /// Eases toward the target by moving a fraction 12·dt of the remaining gap per call. At 60
        /// fps (dt≈0.0167, t≈0.2), a rise from 160 to 174 moves about 2.8 on the first call. Lerp
        /// clamps t at 1, so a long frame snaps to the target. Unscaled time keeps it moving while
        /// the time scale is zero.
        /// </summary>
        private static void AnimateUpgradeHover(Button button, float restingBottom, bool raised)
        {
            RectTransform rect = (RectTransform)button.transform;
            float target = restingBottom + (raised ? 14f : 0f);
            float next = Mathf.Lerp(rect.anchoredPosition.y, target, 12f * Time.unscaledDeltaTime);
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, next);
        }

        /// <summary>
        /// Playing, Results and UpgradeDraft each have their own text. Every other phase, Lobby and
        /// GameReady included, falls through to the player list. The padded status words keep names
        /// roughly aligned in one column.
        /// </summary>
        internal static string BuildDescription(RoundPhase phase, LobbyPlayer[] players,
            bool allReady, string localeCode = null)
        {
            if (phase == RoundPhase.Playing)
                return GameModeRoundsText.Text("ROUND IN PROGRESS\n\nBe the last player standing to win the round.",
                    "RONDA EN CURSO\n\nSé el último en pie para ganar la ronda.", localeCode);
            if (phase == RoundPhase.Results)
                return BuildResults(players, localeCode);
            if (phase == RoundPhase.UpgradeDraft)
            {
                // Draft text depends only on LobbyNetwork state, not on the players argument.
                if (LobbyNetwork.UpgradeChoices.Length == 0)
                    return GameModeRoundsText.Text("ROUND COMPLETE\n\nPreparing the next round.",
                        "RONDA TERMINADA\n\nPreparando la siguiente ronda.", localeCode);
                return LobbyNetwork.CanLocalChooseUpgrade
                    ? GameModeRoundsText.Text("UPGRADE SELECTION\n\nYour turn — choose one upgrade for the selected weapon.",
                        "SELECCIÓN DE MEJORA\n\nEs tu turno: elige una mejora para el arma seleccionada.", localeCode)
                    : GameModeRoundsText.Text("UPGRADE SELECTION\n\n" + LobbyNetwork.ActiveDrafterName + " is choosing an upgrade.",
                        "SELECCIÓN DE MEJORA\n\n" + LobbyNetwork.ActiveDrafterName + " está eligiendo una mejora.", localeCode);
            }
            var sb = new System.Text.StringBuilder();
            if (players.Length == 0) sb.AppendLine(GameModeRoundsText.Text("Waiting for lobby state...",
                "Esperando el estado de la sala...", localeCode));
            else foreach (var player in players)
                sb.Append(player.Ready ? GameModeRoundsText.Text("READY     ", "LISTO       ", localeCode) : GameModeRoundsText.Text("WAITING   ", "ESPERANDO   ", localeCode)).AppendLine(player.Name);
            sb.AppendLine().Append(allReady ? GameModeRoundsText.Text("All players are ready.", "Todos los jugadores están listos.", localeCode) : GameModeRoundsText.Text("Ready up to start. At least two players are needed.",
                "Márcate como listo para empezar. Se necesitan al menos dos jugadores.", localeCode));
            return sb.ToString();
        }

        private static string BuildResults(LobbyPlayer[] players, string localeCode = null)
        {
            // DefaultIfEmpty makes Max return 0 for no players instead of throwing. Winners is
            // then empty and the text reads DRAW, as it does for any tie, such as two players on
            // 3.
            int best = players.Select(player => player.Score).DefaultIfEmpty().Max();
            var winners = players.Where(player => player.Score == best).ToArray();
            var sb = new System.Text.StringBuilder(GameModeRoundsText.Text(
                string.Format("MATCH COMPLETE — {0}/{1} ROUNDS\n\n", LobbyNetwork.CompletedRounds, LobbyNetwork.RoundCount),
                string.Format("PARTIDA TERMINADA — {0}/{1} RONDAS\n\n", LobbyNetwork.CompletedRounds, LobbyNetwork.RoundCount),
                localeCode));
            sb.AppendLine(winners.Length == 1 ? GameModeRoundsText.Text("WINNER: " + winners[0].Name, "GANADOR: " + winners[0].Name, localeCode) : GameModeRoundsText.Text("DRAW", "EMPATE", localeCode));
            foreach (var player in players.OrderByDescending(player => player.Score))
                sb.Append(player.Name).Append(": ").Append(player.Score).AppendLine(GameModeRoundsText.Text(" wins", " victorias", localeCode));
            return sb.ToString();
        }

        /// <summary>
        /// Depends on Instantiate keeping hierarchy order. If the source title is the second TMP
        /// component under the source card, the clone's second one is returned. A miss throws, and
        /// SetVisible then destroys the partial clone.
        /// </summary>
        private static T CloneOf<T>(T source, RectTransform sourceRoot, RectTransform cloneRoot) where T : Component
        {
            T[] sourceComponents = sourceRoot.GetComponentsInChildren<T>(true);
            T[] cloneComponents = cloneRoot.GetComponentsInChildren<T>(true);
            int index = System.Array.IndexOf(sourceComponents, source);
            if (index < 0 || index >= cloneComponents.Length)
                throw new System.InvalidOperationException("Native lobby clone lost component " + typeof(T).Name + ".");
            return cloneComponents[index];
        }

        private static string PathOf(Transform transform)
        {
            // Walks up the parents, prepending each name, to form a path such as
            // "Canvas/Panel/Card".
            string path = transform.name;
            while (transform.parent)
            {
                transform = transform.parent;
                path = transform.name + "/" + path;
            }
            return path;
        }

        /// <summary>
        /// The meaning of index is decided by the phase at click time. In Results every button
        /// returns to the menu, and in a draft it is the choice index. In the lobby 0 cycles the
        /// weapon, 1 cycles the round count, and any other index toggles ready.
        /// </summary>
        private static void OnButton(int index)
        {
            if (Plugin.Instance.Session.Phase == RoundPhase.Results)
                Object.FindAnyObjectByType<ButtonManager>()?.MainMenuButton();
            else if (Plugin.Instance.Session.Phase == RoundPhase.UpgradeDraft)
                LobbyNetwork.SelectUpgrade(index);
            else if (index == 0)
                LobbyNetwork.SelectNextWeapon();
            else if (index == 1)
                LobbyNetwork.SelectNextRoundCount();
            else LobbyNetwork.SetLocalReady(!LobbyNetwork.LocalPlayerReady);
        }

        private void WarnOnce(string message)
        {
            if (_warned) return;
            _warned = true;
            Plugin.Log.LogWarning(message);
        }

        /// <summary>
        /// Runs the static builders on fixed sample players and throws if an expected phrase is
        /// missing. The draft check passes only while LobbyNetwork.UpgradeChoices is empty, since
        /// that is what selects the ROUND COMPLETE text.
        /// </summary>
        internal static void Validate()
        {
            string english = BuildDescription(RoundPhase.GameReady, new[] { new LobbyPlayer(1, "Player", true, default(LobbyAppearance), 0, System.Array.Empty<AuraState>()) }, false, "en");
            string draft = BuildDescription(RoundPhase.UpgradeDraft, System.Array.Empty<LobbyPlayer>(), false, "en");
            string results = BuildDescription(RoundPhase.Results, new[] { new LobbyPlayer(1, "Winner", true, default(LobbyAppearance), 3, System.Array.Empty<AuraState>()) }, false, "en");
            string spanish = BuildDescription(RoundPhase.Results, new[] { new LobbyPlayer(1, "Ganador", true, default(LobbyAppearance), 3, System.Array.Empty<AuraState>()) }, false, "es-MX");
            if (!english.Contains("READY", System.StringComparison.Ordinal) || !draft.Contains("ROUND COMPLETE", System.StringComparison.Ordinal)
                || !results.Contains("WINNER: Winner", System.StringComparison.Ordinal) || !spanish.Contains("GANADOR: Ganador", System.StringComparison.Ordinal))
                throw new System.InvalidOperationException("GameMode: Rounds native lobby UI validation failed.");
        }
    }
}
