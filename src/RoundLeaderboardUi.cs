/*
 * Builds and updates a top-of-screen banner showing the current round and every lobby player's
 * score. Refresh creates the banner on first use under the player UI effects canvas, writes the
 * text from BuildText and shows it. Reset hides the banner, and Dispose destroys it so that a
 * later Refresh builds it again. Validate checks the round numbering and the English and Spanish
 * text against fixed strings.
 */
using System;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace GameModeRounds
{
    internal sealed class RoundLeaderboardUi
    {
        /// <summary>
        /// Background panel; the text is instantiated as its child, so destroying this removes
        /// both.
        /// </summary>
        private GameObject _root;
        private TextMeshProUGUI _text;
        /// <summary>
        /// Throws InvalidOperationException on any mismatch; for example, one of five rounds
        /// completed must read as round 2, with the higher score listed first.
        /// </summary>
        internal static void Validate()
        {
            var players = new LobbyPlayer[]
            {
                new(1, "Tovin", true, default, 1, []),
                new(2, "Fish", true, default, 3, []),
            };
            if (CurrentRound(0, 5) != 1 || CurrentRound(2, 5) != 3 ||
                CurrentRound(5, 5) != 5 || BuildText(players, 1, 5, "en") != "ROUND 2/5  •  Fish: 3   |   Tovin: 1" ||
                BuildText(players, 1, 5, "es-MX") != "RONDA 2/5  •  Fish: 3   |   Tovin: 1")
            {
                throw new InvalidOperationException("Round leaderboard validation failed.");
            }
        }
        internal void Refresh(bool visible, LobbyPlayer[] players, int completedRounds, int roundCount)
        {
            // Hides the banner when it is not requested, when there are no players, or when the
            // canvas is not ready; a later call tries to create it again.
            if (!visible || players.Length == 0 || !EnsureCreated())
            {
                SetVisible(false);
                return;
            }
            var text = BuildText(players, completedRounds, roundCount);
            // Assigns only on change, so an unchanged string does not mark the text for a rebuild.
            if (_text.text != text)
                _text.text = text;
            SetVisible(true);
        }
        internal void Reset() => SetVisible(false);
        internal void Dispose()
        {
            if (_root) UnityEngine.Object.Destroy(_root);
            _root = null;
            _text = null;
        }
        private bool EnsureCreated()
        {
            if (_root) return true;
            // Without the shared canvas and text prefab there is nothing to build on, so creation
            // returns false until they exist.
            if (!PlayerUI.FXCanvasTrans || !PlayerUI.CanvasTextPrefab) return false;
            _root = new GameObject("GameModeRoundsLeaderboard",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            _root.transform.SetParent(PlayerUI.FXCanvasTrans, false);
            var rect = (RectTransform)_root.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new(0.5f, 1);
            rect.anchoredPosition = new(0f, -18f);
            rect.sizeDelta = new(760f, 52f);
            var image = _root.GetComponent<Image>();
            image.sprite = FindSprite("Ui");
            // Slicing needs a sprite with borders; a missing or borderless sprite is drawn as a
            // simple image.
            image.type = image.sprite && image.sprite.border.sqrMagnitude > 0f
                ? Image.Type.Sliced : Image.Type.Simple;
            image.color = new(0.025f, 0.055f, 0.075f, 0.72f);
            image.raycastTarget = false;
            _text = UnityEngine.Object.Instantiate(PlayerUI.CanvasTextPrefab, rect, false);
            _text.name = "LeaderboardText";
            // Rich text is off so markup in player names shows literally.
            _text.richText = false;
            _text.enableAutoSizing = true;
            _text.fontSizeMin = 14f;
            _text.fontSizeMax = 26f;
            _text.alignment = TextAlignmentOptions.Center;
            _text.raycastTarget = false;
            var textRect = _text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new(18f, 5f);
            textRect.offsetMax = new(-18f, -5f);
            SetVisible(false);
            return true;
        }
        private void SetVisible(bool visible)
        {
            if (_root && _root.activeSelf != visible)
                _root.SetActive(visible);
        }
        private static string BuildText(LobbyPlayer[] players, int completedRounds, int roundCount,
            string? localeCode = null)
        {
            var round = CurrentRound(completedRounds, roundCount);
            var text = new StringBuilder(
                GameModeRoundsText.Text($"ROUND {round}/{roundCount}", $"RONDA {round}/{roundCount}", localeCode));
            // Sorted by score from high to low, with ties going to the lower ClientId first.
            text.Append("  •  ").AppendJoin("   |   ", players.OrderByDescending(player => player.Score)
                .ThenBy(player => player.ClientId)
                .Select(player => $"{player.Name}: {player.Score}"));
            return text.ToString();
        }
        /// <summary>
        /// Completed rounds plus one, clamped to 1..roundCount, with a roundCount below 1 treated
        /// as 1; 5 of 5 completed gives 6, clamped to 5.
        /// </summary>
        private static int CurrentRound(int completedRounds, int roundCount) => Mathf.Clamp(completedRounds + 1, 1, Mathf.Max(1, roundCount));
        /// <summary>
        /// Takes the first loaded sprite with this name, or null if none is loaded.
        /// </summary>
        private static Sprite? FindSprite(string name) =>
            Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(sprite => sprite.name == name);
    }
}
