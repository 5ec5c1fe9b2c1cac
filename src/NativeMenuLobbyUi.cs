/*
 * Builds a pre-spawn lobby by cloning the game's native new-game panel from the main menu, keeping
 * a few of its rows and buttons and rewiring them to LobbyNetwork calls. Private fields of the
 * game's menu managers are read through Harmony reflection handles resolved once per type, and
 * Validate checks that they resolved. SetVisible is the entry point: a show call builds the clone
 * once through TryCreate, hides the native panel and menu buttons, and refreshes labels and
 * interactability from LobbyNetwork. A hide call only deactivates the clone. Reset destroys the
 * clone and restores the native panel, so the next show rebuilds it.
 */
using HarmonyLib;
using GameModeCore;
using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GameModeRounds;

internal sealed class NativeMenuLobbyUi : IDisposable
{
    /// <summary>
    /// Reflection handles into private fields of the native managers; each is null if the field
    /// cannot be found, which Validate turns into an exception.
    /// </summary>
    private static readonly FieldInfo DifficultyTextField = AccessTools.Field(typeof(ButtonManager), "_createDefaultDifficultyText");
    private static readonly FieldInfo CreateButtonField = AccessTools.Field(typeof(ButtonManager), "_createServerButton");
    private static readonly FieldInfo FriendlyFireToggleField = AccessTools.Field(typeof(ButtonManager), "_friendlyFireToggle");
    private static readonly FieldInfo MainMenuCanvasField = AccessTools.Field(typeof(CanvasManager), "_mainMenuCanvas");
    private static readonly FieldInfo MainMenuButtonsField = AccessTools.Field(typeof(CanvasManager), "_allMainMenuButtons");
    private static readonly FieldInfo MainMenuTitleField = AccessTools.Field(typeof(CanvasManager), "_howToFishTitle");
    /// <summary>
    /// Set to null on each rewired button, so the clones do not keep the submit-selection target of
    /// the native button they were copied from.
    /// </summary>
    private static readonly FieldInfo SelectOnSubmitField = AccessTools.Field(typeof(UIButton), "_selectOnSubmit");

    /// <summary>
    /// _root is the cloned lobby panel, and its Unity null check decides whether TryCreate runs;
    /// _sourcePanel is the native panel hidden while the lobby shows.
    /// </summary>
    private RectTransform _root;
    private GameObject _sourcePanel;
    private TextMeshProUGUI _title, _weaponLabel, _roundsLabel;
    private Toggle _winnerUpgradeToggle;
    private Button _readyButton, _inviteButton, _backButton;
    private Button[] _weaponButtons = Array.Empty<Button>();
    private Button[] _roundsButtons = Array.Empty<Button>();
    private Image _readyOutline, _inviteOutline, _backOutline;
    private TextMeshProUGUI _readyLabel, _inviteLabel;
    private bool _warned;

    /// <summary>
    /// Every show call hides the native panel and menu buttons again and re-reads LobbyNetwork, so
    /// repeated calls also act as a refresh.
    /// </summary>
    internal void SetVisible(bool visible)
    {
        if (!visible)
        {
            if (_root) _root.gameObject.SetActive(false);
            return;
        }

        // The clone is built only when none exists. If building fails, the lobby stays hidden and
        // the native menu is left as it was; a build that throws has its half-built clone removed.
        try { if (!_root && !TryCreate()) return; }
        catch (Exception error) { Reset(); WarnOnce(error.Message); return; }
        _sourcePanel.SetActive(false);
        HideNativeMenuPanels();
        _root.gameObject.SetActive(true);
        UpdateContent();
    }

    /// <summary>
    /// The native panel is reactivated before the clone is destroyed; clearing both fields makes
    /// the next SetVisible(true) rebuild, while the cached labels and buttons point at destroyed
    /// objects until then.
    /// </summary>
    internal void Reset()
    {
        if (_sourcePanel) _sourcePanel.SetActive(true);
        if (_root) UnityEngine.Object.Destroy(_root.gameObject);
        _root = null; _sourcePanel = null;
    }

    public void Dispose() => Reset();

    /// <summary>
    /// Returns false with a warning when managers or components are missing; a missing named child
    /// throws through Required, and SetVisible catches it.
    /// </summary>
    private bool TryCreate()
    {
        var buttons = UnityEngine.Object.FindAnyObjectByType<ButtonManager>();
        var canvas = UnityEngine.Object.FindAnyObjectByType<CanvasManager>();
        if (!buttons || !canvas) { WarnOnce("Could not find the native menu managers for the pre-spawn lobby."); return false; }
        var source = (GameObject)DifficultyTextField.GetValue(buttons);
        var createServerButton = (Button)CreateButtonField.GetValue(buttons);
        var sourceToggle = (Toggle)FriendlyFireToggleField.GetValue(buttons);
        var mainCanvas = (CanvasGroup)MainMenuCanvasField.GetValue(canvas);
        var sourceText = source.GetComponent<TextMeshProUGUI>();
        // The lowest transform holding both the difficulty text and the create-server button; its
        // parent is the panel that gets cloned.
        var panelRoot = FindSharedAncestor(source.transform, createServerButton.transform);
        if (!sourceText || !mainCanvas || panelRoot.parent is not RectTransform sourcePanel)
        { WarnOnce("Could not find the native new-game panel needed for the pre-spawn lobby."); return false; }

        _sourcePanel = sourcePanel.gameObject;
        // Parented under the main canvas with local values kept, then anchored at the top-left
        // corner, inset 24 units and sized 620 by 540.
        _root = UnityEngine.Object.Instantiate(sourcePanel, mainCanvas.transform, false);
        _root.name = "GameModeRoundsPreSpawnLobby";
        _root.anchorMin = new Vector2(0f, 1f); _root.anchorMax = new Vector2(0f, 1f); _root.pivot = new Vector2(0f, 1f);
        _root.anchoredPosition = new Vector2(24f, -24f); _root.sizeDelta = new Vector2(620f, 540f); _root.localScale = Vector3.one;
        // Looked up by name, since the clone keeps the child names of the native panel.
        var panel = Required(_root, panelRoot.name);
        // Everything starts hidden; only the transforms listed before SetAsLastSibling are turned
        // back on, so unused native controls stay off.
        foreach (Transform child in panel) child.gameObject.SetActive(false);
        _title = Required(panel, "NewTitle").GetComponent<TextMeshProUGUI>();
        var weaponRow = Required(panel, "MultiplayerModeRow");
        var roundsRow = Required(panel, "DifficultyRow");
        // The upgrade row is a copy of the rounds row, placed directly after it.
        var upgradeRow = UnityEngine.Object.Instantiate(roundsRow.gameObject, panel).transform;
        upgradeRow.name = "WinnerUpgradeRow";
        upgradeRow.SetSiblingIndex(roundsRow.GetSiblingIndex() + 1);
        var spacer = Required(panel, "Space");
        var readyButton = Required(panel, "CreateServerButton");
        // Each copy is inserted at the ready button's current index, pushing it down: with ready
        // at k, invite takes k, then back takes k+1, leaving invite, back, ready.
        var inviteButton = UnityEngine.Object.Instantiate(readyButton.gameObject, panel).transform;
        inviteButton.name = "InviteFriendsButton";
        inviteButton.SetSiblingIndex(readyButton.GetSiblingIndex());
        var backButton = UnityEngine.Object.Instantiate(readyButton.gameObject, panel).transform;
        backButton.name = "BackButton";
        backButton.SetSiblingIndex(readyButton.GetSiblingIndex());
        SetWidth(weaponRow, 600f); SetWidth(roundsRow, 600f); SetWidth(upgradeRow, 600f);
        (_weaponLabel, _weaponButtons) = ConfigureSelectorRow(weaponRow, GameModeRoundsText.Text("Weapon", "Arma"), LobbyNetwork.SelectPreviousWeapon, LobbyNetwork.SelectNextWeapon);
        (_roundsLabel, _roundsButtons) = ConfigureSelectorRow(roundsRow, GameModeRoundsText.Text("Rounds", "Rondas"), LobbyNetwork.SelectPreviousRoundCount, LobbyNetwork.SelectNextRoundCount);
        _winnerUpgradeToggle = ConfigureToggleRow(upgradeRow, GameModeRoundsText.Text("Winner Upgrades", "Mejoras para el ganador"), sourceToggle);
        _inviteButton = inviteButton.GetComponent<Button>();
        _inviteOutline = inviteButton.Find("Outline")?.GetComponent<Image>();
        _inviteLabel = inviteButton.GetComponentInChildren<TextMeshProUGUI>(true);
        // A fresh event drops the listeners copied from the native create-server button, so only
        // InviteFriends runs.
        _inviteButton.onClick = new Button.ButtonClickedEvent();
        _inviteButton.onClick.AddListener(InviteFriends);
        _inviteLabel.text = InviteText();
        // Unity Localization components copied with the clone are removed so they cannot replace
        // the text set here.
        RemoveLocalization(_inviteLabel.gameObject);
        _backButton = backButton.GetComponent<Button>();
        _backOutline = backButton.Find("Outline")?.GetComponent<Image>();
        var backLabel = backButton.GetComponentInChildren<TextMeshProUGUI>(true);
        _backButton.onClick = new Button.ButtonClickedEvent();
        _backButton.onClick.AddListener(ReturnToMenu);
        backLabel.text = GameModeRoundsText.Text("BACK", "VOLVER");
        RemoveLocalization(backLabel.gameObject);
        foreach (var button in new[] { _inviteButton, _backButton })
        {
            var nativeButton = button.GetComponent<UIButton>();
            if (nativeButton) SelectOnSubmitField.SetValue(nativeButton, null);
        }
        _readyButton = readyButton.GetComponent<Button>();
        _readyOutline = readyButton.Find("Outline")?.GetComponent<Image>();
        _readyLabel = readyButton.GetComponentInChildren<TextMeshProUGUI>(true);
        _readyButton.onClick = new Button.ButtonClickedEvent();
        // Flips readiness from the current state; the label is changed by UpdateContent, not by
        // this listener.
        _readyButton.onClick.AddListener(() => LobbyNetwork.SetLocalReady(!LobbyNetwork.LocalPlayerReady));
        var nativeReadyButton = _readyButton.GetComponent<UIButton>();
        if (nativeReadyButton) SelectOnSubmitField.SetValue(nativeReadyButton, null);
        RemoveLocalization(_title.gameObject);
        RemoveLocalization(_readyLabel.gameObject);
        foreach (var child in new[] { _title.transform, weaponRow, roundsRow, upgradeRow, spacer, inviteButton, backButton, readyButton })
            child.gameObject.SetActive(true);
        // Last sibling draws the lobby above the other children of the main canvas.
        _root.SetAsLastSibling();
        _sourcePanel.SetActive(false);
        mainCanvas.gameObject.SetActive(true);
        // The canvas and every nested group are forced to full opacity and input, whatever state
        // the cloned groups held.
        mainCanvas.alpha = 1f; mainCanvas.interactable = true; mainCanvas.blocksRaycasts = true;
        foreach (var group in _root.GetComponentsInChildren<CanvasGroup>(true))
        {
            group.alpha = 1f; group.interactable = true; group.blocksRaycasts = true;
        }
        _root.gameObject.SetActive(true);
        // Rebuilds layout at once so the inserted rows and buttons have positions before the ready
        // button is selected.
        LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)panel);
        _readyButton.Select();
        Plugin.Log.LogInfo($"Using native new-game layout '{PathOf(panelRoot)}' for the pre-spawn lobby.");
        return true;
    }

    /// <summary>
    /// The label is the text directly under the row; the value is the first other text not inside a
    /// button, and every other text is hidden. Buttons are sorted by left anchor, so the leftmost
    /// calls previous and the rightmost calls next. All buttons are returned so UpdateContent can
    /// lock them. First throws when the row has no matching text.
    /// </summary>
    private static (TextMeshProUGUI Value, Button[] Buttons) ConfigureSelectorRow(Transform row, string labelText,
        UnityEngine.Events.UnityAction previous, UnityEngine.Events.UnityAction next)
    {
        var texts = row.GetComponentsInChildren<TextMeshProUGUI>(true);
        var label = texts.First(text => text.transform.parent == row);
        var value = texts.First(text => text != label && text.GetComponentInParent<Button>() == null);
        label.text = labelText; RemoveLocalization(label.gameObject);
        foreach (var text in texts.Where(text => text != label)) text.gameObject.SetActive(text == value);
        RemoveLocalization(value.gameObject);
        var buttons = row.GetComponentsInChildren<Button>(true).OrderBy(button => ((RectTransform)button.transform).anchorMin.x).ToArray();
        buttons[0].onClick = new Button.ButtonClickedEvent(); buttons[0].onClick.AddListener(previous);
        // With a single button, this replaces the event set just above, leaving it wired to next
        // only.
        buttons[^1].onClick = new Button.ButtonClickedEvent(); buttons[^1].onClick.AddListener(next);
        foreach (var button in buttons)
        {
            var nativeButton = button.GetComponent<UIButton>();
            if (nativeButton) SelectOnSubmitField.SetValue(nativeButton, null);
        }
        return (value, buttons);
    }

    /// <summary>
    /// Keeps only the row's direct label and adds a clone of the friendly-fire toggle, centered at
    /// 80% of the row width.
    /// </summary>
    private static Toggle ConfigureToggleRow(Transform row, string labelText, Toggle source)
    {
        var label = row.GetComponentsInChildren<TextMeshProUGUI>(true).First(text => text.transform.parent == row);
        label.text = labelText; RemoveLocalization(label.gameObject);
        foreach (Transform child in row) if (child != label.transform) child.gameObject.SetActive(false);
        var toggle = UnityEngine.Object.Instantiate(source, row, false);
        toggle.name = "WinnerUpgradeToggle";
        toggle.onValueChanged = new Toggle.ToggleEvent();
        // Toggles only when the value differs from the network state, so a click matching the
        // current setting sends nothing.
        toggle.onValueChanged.AddListener(value =>
        {
            if (value != LobbyNetwork.WinnerGetsUpgrade) LobbyNetwork.ToggleWinnerUpgrade();
        });
        var rect = (RectTransform)toggle.transform;
        rect.anchorMin = new Vector2(0.8f, 0.5f);
        rect.anchorMax = new Vector2(0.8f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.localScale = Vector3.one;
        toggle.gameObject.SetActive(true);
        return toggle;
    }

    private static void SetWidth(Transform target, float width)
    {
        var rect = (RectTransform)target;
        rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
    }

    /// <summary>
    /// Settings controls open only when CanLocalEditSettings holds, and the ready button only with
    /// HasLocalConnection, its outline going gray otherwise.
    /// </summary>
    private void UpdateContent()
    {
        _title.text = "FISHY ROUNDS";
        _weaponLabel.text = GameModeRoundsText.WeaponName(LobbyNetwork.WeaponName);
        _roundsLabel.text = LobbyNetwork.RoundCount.ToString();
        // Shows the action a click would take: "NOT READY" while the local player is already
        // ready.
        _readyLabel.text = LobbyNetwork.LocalPlayerReady
            ? GameModeRoundsText.Text("NOT READY", "NO ESTOY LISTO")
            : GameModeRoundsText.Text("READY", "LISTO");
        _inviteLabel.text = InviteText();
        foreach (var button in _weaponButtons) button.interactable = LobbyNetwork.CanLocalEditSettings;
        foreach (var button in _roundsButtons) button.interactable = LobbyNetwork.CanLocalEditSettings;
        // Set without notify so refreshing does not fire the toggle listener.
        _winnerUpgradeToggle.SetIsOnWithoutNotify(LobbyNetwork.WinnerGetsUpgrade);
        _winnerUpgradeToggle.interactable = LobbyNetwork.CanLocalEditSettings;
        // Invite is shown only while a Steam lobby ID is set.
        _inviteButton.gameObject.SetActive(SteamManager.CurrentLobbyID != Steamworks.CSteamID.Nil);
        _inviteButton.interactable = true;
        _backButton.interactable = true;
        if (_inviteOutline) _inviteOutline.color = Color.white;
        if (_backOutline) _backOutline.color = Color.white;
        _readyButton.interactable = LobbyNetwork.HasLocalConnection;
        if (_readyOutline) _readyOutline.color = _readyButton.interactable ? Color.white : Color.gray;
    }

    /// <summary>
    /// Looks the manager up again on every call and does nothing when none exists.
    /// </summary>
    private static void HideNativeMenuPanels()
    {
        var manager = UnityEngine.Object.FindAnyObjectByType<CanvasManager>();
        if (!manager) return;
        foreach (var button in (System.Collections.Generic.List<GameObject>)MainMenuButtonsField.GetValue(manager)) button.SetActive(false);
        ((GameObject)MainMenuTitleField.GetValue(manager)).SetActive(false);
    }

    private static void InviteFriends()
    {
        if (SteamManager.CurrentLobbyID != Steamworks.CSteamID.Nil) Steamworks.SteamFriends.ActivateGameOverlayInviteDialog(SteamManager.CurrentLobbyID);
    }

    private static string InviteText(string localeCode = null) =>
        GameModeRoundsText.Text("INVITE", "INVITAR", localeCode);

    /// <summary>
    /// Throws MissingFieldException when any reflection handle is null or the invite text does not
    /// come out as "INVITAR" for "es-MX" and "INVITE" for "en".
    /// </summary>
    internal static void Validate()
    {
        if (DifficultyTextField is null || CreateButtonField is null || FriendlyFireToggleField is null ||
            MainMenuCanvasField is null || MainMenuButtonsField is null || MainMenuTitleField is null ||
            SelectOnSubmitField is null || InviteText("es-MX") != "INVITAR" || InviteText("en") != "INVITE")
            throw new MissingFieldException("GameMode: Rounds pre-spawn lobby requires native menu fields that are unavailable.");
    }

    private static void ReturnToMenu()
    {
        UnityEngine.Object.FindAnyObjectByType<ButtonManager>()?.MainMenuButton();
    }

    /// <summary>
    /// Walks up from the first transform's parent; IsChildOf is also true for the transform itself,
    /// so the first match is the lowest common ancestor. Throws when none matches.
    /// </summary>
    private static Transform FindSharedAncestor(Transform first, Transform second)
    {
        for (var parent = first.parent; parent != null; parent = parent.parent)
            if (second.IsChildOf(parent)) return parent;
        throw new InvalidOperationException("The native new-game controls do not share a panel.");
    }

    /// <summary>
    /// Only components on the target itself are checked, not its children; Destroy takes effect at
    /// the end of the frame.
    /// </summary>
    private static void RemoveLocalization(GameObject target)
    {
        foreach (var component in target.GetComponents<MonoBehaviour>())
            if (component.GetType().Namespace?.StartsWith("UnityEngine.Localization", StringComparison.Ordinal) == true)
                UnityEngine.Object.Destroy(component);
    }

    /// <summary>
    /// Joins names from the root down, e.g. "Canvas/Menu/Panel", for the log line.
    /// </summary>
    private static string PathOf(Transform transform)
    {
        return transform.parent ? PathOf(transform.parent) + "/" + transform.name : transform.name;
    }

    /// <summary>
    /// The flag is per instance, so only the first warning of each instance is logged.
    /// </summary>
    private void WarnOnce(string message) { if (!_warned) { _warned = true; Plugin.Log.LogWarning(message); } }
    /// <summary>
    /// Transform.Find with a plain name searches only direct children.
    /// </summary>
    private static Transform Required(Transform parent, string name) => parent.Find(name) ?? throw new InvalidOperationException($"Native new-game layout is missing '{name}'.");
}
