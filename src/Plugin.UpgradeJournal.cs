/*
 * Replaces the contents of the game's thinking-journal screen with paged 3D cards for the upgrades
 * the local player holds in this mode. Prepare reads the UI's private fields by reflection, swaps
 * the title, lays a viewport image over the canvas that shows the journal camera's render texture,
 * and resolves the upgrade list. All of this is kept in shared static state, so Prepare has to run
 * before TryPopulate, TrySetProgress or Scroll. TryPopulate fills one slot at a time, and the last
 * card on a page crops the viewport to the cards' on-screen bounds. Scroll rebuilds the page, and
 * Reset undoes every change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UpgradeCore;

namespace GameModeRounds {
    internal static class UpgradeJournal {
        private const int CardsPerPage = 5;

        private const float CardScale = 1.3f;

        private const string EnglishJournalTitle = "Hmm... What have I chosen?";
        private const string SpanishJournalTitle = "Mmm... ¿Qué habré escogido?";

        private static readonly FieldInfo SlotsField = AccessTools.Field(typeof(ThinkingUI), "_slots");
        private static readonly FieldInfo ThinkingCanvasField = AccessTools.Field(typeof(ThinkingUI), "_thinkingCanvas");
        private static readonly FieldInfo CameraField = AccessTools.Field(typeof(ThinkingUI), "_journalCamera");
        private static readonly FieldInfo SlotDelayField = AccessTools.Field(typeof(ThinkingUI), "_slotAnimDelay");
        private static readonly FieldInfo ProgressField = AccessTools.Field(typeof(ThinkingUI), "_progressText");
        private static readonly FieldInfo DripProgressField = AccessTools.Field(typeof(ThinkingUI), "_dripProgressText");
        private static readonly FieldInfo NameField = AccessTools.Field(typeof(JournalSlot), "_nameText");
        private static readonly FieldInfo WorthField = AccessTools.Field(typeof(JournalSlot), "_worthText");
        private static readonly FieldInfo FilterField = AccessTools.Field(typeof(JournalSlot), "_filter");
        private static readonly FieldInfo ScaleField = AccessTools.Field(typeof(JournalSlot), "_slotToScale");
        private static readonly FieldInfo ImageField = AccessTools.Field(typeof(JournalSlot), "_image");
        private static readonly FieldInfo DripField = AccessTools.Field(typeof(JournalSlot), "_dripText");

        /// <summary>
        /// Cards built for the current page, in the order they were created; DisposeCards frees
        /// them and the assets each one owns.
        /// </summary>
        private static readonly List<PhysicalUpgradeDraft.Card> Cards = new List<PhysicalUpgradeDraft.Card>();
        /// <summary>
        /// Slot images that CreateViewport switched off, so that Reset turns back on only those.
        /// </summary>
        private static readonly List<RawImage> HiddenSlotImages = new List<RawImage>();

        private static IReadOnlyList<JournalSlot> _slots = Array.Empty<JournalSlot>();
        private static IReadOnlyList<ResolvedUpgrade> _upgrades = Array.Empty<ResolvedUpgrade>();

        private static Camera _camera;
        private static Material _nativeBase;
        private static TMP_Text _title;
        private static RawImage _viewport;
        private static string _nativeTitle;
        private static string _replacementTitle;
        private static ThinkingUI _ui;
        private static Vector2 _viewportMin;
        private static Vector2 _viewportMax;
        private static int _page;
        private static int _animationId;

        /// <summary>
        /// The page size is capped by the number of slots the UI has, so a UI with 3 slots shows 3
        /// cards per page.
        /// </summary>
        private static int SlotsPerPage => Math.Min(CardsPerPage, _slots.Count);

        /// <summary>
        /// With 5 slots and 11 upgrades, page 2 gives min(5, max(0, 11 - 10)) = 1 card, and any
        /// page past the end gives 0.
        /// </summary>
        private static int CardsOnPage => Math.Min(SlotsPerPage, Math.Max(0, _upgrades.Count - _page * SlotsPerPage));

        /// <summary>
        /// Centres a short page: 1 card in 5 slots gives (5 - 1) / 2 = 2, so the card sits in the
        /// middle slot.
        /// </summary>
        private static int FirstVisibleSlot => (SlotsPerPage - CardsOnPage) / 2;

        private static int PageCount => PageCountFor(_upgrades.Count, SlotsPerPage);

        internal static void Prepare(ThinkingUI ui) {
            // Clears anything left from an earlier session before the new UI's fields are read.
            Reset();
            _ui = ui;
            _slots = (IReadOnlyList<JournalSlot>)SlotsField.GetValue(ui);
            _camera = (Camera)CameraField.GetValue(ui);
            _nativeBase = PhysicalUpgradeDraft.FindNativeCardBaseMaterial();
            SetTitle(ui);
            // The camera is read a few lines above because CreateViewport uses its target texture.
            CreateViewport((CanvasGroup)ThinkingCanvasField.GetValue(ui));
            Player player = Player.LocalPlayer;
            Item weapon = LobbyNetwork.SelectedWeapon();
            // Without a player or weapon, the title and viewport are still set up but the upgrade
            // list stays empty, so every page shows no cards.
            if (!player || !weapon) return;
            // Takes each catalog entry tagged for this mode, resolves it for the player and weapon
            // in the match scope, and drops the ones that fail to resolve.
            _upgrades = UpgradeApi.Catalog.All
                .Where(definition => definition.HasAcquisitionTag("game-mode-rounds"))
                .Select(definition => UpgradeApi.State.TryResolve("LanvoRo.GameModeRounds/match", player, weapon, definition.Id, out ResolvedUpgrade resolved)
                    ? resolved
                    : null)
                .Where(upgrade => upgrade != null)
                .Cast<ResolvedUpgrade>().ToArray();
        }

        internal static bool TryPopulate(JournalSlot slot) {
            if (!Plugin.IsModeActive || !PlayerThinking.IsThinking) return false;
            int index = IndexOf(slot);
            // Slots that don't belong to the prepared UI get false.
            if (index < 0) return false;
            ClearSlot(slot);
            // Slots outside the centred window are left cleared and still report true.
            if (index < FirstVisibleSlot || index >= FirstVisibleSlot + CardsOnPage) return true;

            // On page 2 with one card in slot 2, this gives 2 * 5 + 2 - 2 = 10, the eleventh
            // upgrade.
            int upgradeIndex = _page * SlotsPerPage + index - FirstVisibleSlot;
            ResolvedUpgrade upgrade = _upgrades[upgradeIndex];
            MeshFilter filter = (MeshFilter)FilterField.GetValue(slot);
            PhysicalUpgradeDraft.Card card = PhysicalUpgradeDraft.CreateCard(
                upgradeIndex,
                new UpgradeChoice(upgrade.Definition.Id, $"{upgrade.Definition.DisplayName}  x{upgrade.Stacks}"),
                _nativeBase);
            // The journal card is only for display, so its collider is switched off.
            card.Collider.enabled = false;
            card.Transform.SetParent(filter.transform, false);
            card.Transform.localPosition = Vector3.zero;
            GameObject holder = (GameObject)ScaleField.GetValue(slot);
            // The holder is briefly set to full scale so that lossyScale gives the real inherited
            // scale; at zero, every axis would fall back to the 0.0001 floor.
            holder.transform.localScale = Vector3.one;
            card.Transform.localScale = CompensatedScale(filter.transform.lossyScale);
            if (_camera) card.Transform.rotation = _camera.transform.rotation;
            // Puts the holder back in the hidden state ClearSlot left it in, so the slot stays
            // invisible until AnimateSlots shows it.
            holder.transform.localScale = Vector3.zero;
            // Moves the whole card hierarchy onto the slot mesh's layer, so layer-based culling
            // treats the card the same way it treats the slot it replaces.
            SetLayer(card.Transform, filter.gameObject.layer);
            Cards.Add(card);
            AccumulateViewportBounds(card.Transform.GetComponent<Renderer>().bounds);
            // The viewport is fitted only once the page's last card adds its bounds; a page with
            // no cards never reaches this, so the viewport stays disabled.
            if (Cards.Count == CardsOnPage) FitViewportToCards();
            return true;
        }

        internal static bool TrySetProgress(ThinkingUI ui) {
            if (!Plugin.IsModeActive || !PlayerThinking.IsThinking) return false;
            // The first label shows distinct upgrades held against the tagged total; the second
            // shows the page and the summed stack count.
            int available = UpgradeApi.Catalog.All.Count(definition => definition.HasAcquisitionTag("game-mode-rounds"));
            int owned = _upgrades.Sum(upgrade => upgrade.Stacks);
            ((TMP_Text)ProgressField.GetValue(ui)).text = UpgradeProgress(_upgrades.Count, available);
            ((TMP_Text)DripProgressField.GetValue(ui)).text = PageProgress(_page, PageCount, owned);
            return true;
        }

        internal static void RefreshTitle() {
            if (!Plugin.IsModeActive || !PlayerThinking.IsThinking || !_ui) {
                return;
            }
            // Looks the title up again if the cached text object has been destroyed, then puts the
            // replacement back if something else overwrote it.
            if (!_title) SetTitle(_ui);
            if (_title && _replacementTitle != null && _title.text != _replacementTitle) {
                _title.text = _replacementTitle;
            }
        }

        internal static void Scroll(ThinkingUI ui, int input) {
            if (_slots.Count == 0 || input == 0) return;
            // Math.Sign makes any scroll amount move exactly one page, wrapping around at either
            // end.
            _page = WrapPage(_page + Math.Sign(input), PageCount);
            // The cards are destroyed and every slot is repopulated, because a new page can hold a
            // different number of cards and move them to different slots.
            DisposeCards();
            foreach (JournalSlot slot in _slots) TryPopulate(slot);
            TrySetProgress(ui);
            // Renders right away so the render texture already shows the new cards.
            if (_camera) _camera.Render();
            // Bumping the id makes any running AnimateSlots coroutine stop at its next step.
            _animationId++;
            ui.StartCoroutine(AnimateSlots(_animationId));
        }

        internal static void Reset() {
            DisposeCards();
            // Only images this class disabled are turned back on; a destroyed image is skipped.
            foreach (RawImage image in HiddenSlotImages) {
                if (image) image.enabled = true;
            }
            HiddenSlotImages.Clear();
            if (_viewport) UnityEngine.Object.Destroy(_viewport.gameObject);
            if (_title && _nativeTitle != null) _title.text = _nativeTitle;
            _slots = Array.Empty<JournalSlot>();
            _upgrades = Array.Empty<ResolvedUpgrade>();
            _camera = null;
            _nativeBase = null;
            _title = null;
            _nativeTitle = null;
            _replacementTitle = null;
            _ui = null;
            _viewport = null;
            _page = 0;
            // Stops any animation coroutine that is still running from the session just reset.
            _animationId++;
        }

        /// <summary>
        /// Throws InvalidOperationException if any reflected field is missing or a helper gives
        /// unexpected output. Examples: 11 items at 5 per page make 3 pages, page -1 of 3 wraps to
        /// 2, and an inherited x scale of 2 gives 1.3 / 2.
        /// </summary>
        internal static void Validate() {
            Vector3 scale = CompensatedScale(new Vector3(2, 1, 4));
            if (SlotsField == null || ThinkingCanvasField == null || CameraField == null ||
                SlotDelayField == null || ProgressField == null || DripProgressField == null ||
                NameField == null || WorthField == null ||
                FilterField == null || ScaleField == null || ImageField == null || DripField == null ||
                UpgradeProgress(13, 25, "en") != "13 / 25 UPGRADES" ||
                UpgradeProgress(13, 25, "es-MX") != "13 / 25 MEJORAS" ||
                PageProgress(1, 3, 17, "en") != "PAGE 2 / 3   17 UPGRADES" ||
                PageProgress(1, 3, 17, "es-MX") != "PÁGINA 2 / 3   17 MEJORAS" ||
                PageCountFor(11, CardsPerPage) != 3 ||
                FitWithin(new Vector2(1000f, 400f), 0.5f) != new Vector2(200f, 400f) ||
                WrapPage(-1, 3) != 2 || WrapPage(3, 3) != 0 ||
                ReplacementTitle("Mmm... ¿Qué habrá picado?") != SpanishJournalTitle ||
                ReplacementTitle("Hmm... what have I caught?") != EnglishJournalTitle ||
                !Mathf.Approximately(scale.x * 2, CardScale) || !Mathf.Approximately(scale.y, CardScale)) {
                throw new InvalidOperationException("Upgrade journal validation failed.");
            }
        }

        private static IEnumerator AnimateSlots(int id) {
            // Uses the UI's own slot delay, or 0.1 seconds when no UI is prepared.
            float delay = _ui ? (float)SlotDelayField.GetValue(_ui) : 0.1f;
            for (int index = FirstVisibleSlot; index < FirstVisibleSlot + CardsOnPage; index++) {
                // The id is checked before each slot, so a scroll or reset during the wait stops
                // this run without showing stale slots.
                if (id != _animationId) yield break;
                _slots[index].ShowSlot();
                yield return new WaitForSeconds(delay);
            }
        }

        private static void DisposeCards() {
            // The bounds start at opposite infinities so the first projected corner sets both of
            // them.
            _viewportMin = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            _viewportMax = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            if (_viewport) _viewport.enabled = false;
            foreach (PhysicalUpgradeDraft.Card card in Cards) {
                if (card.Transform) {
                    // Deactivating first hides the card at once, because Destroy is deferred until
                    // the end of the frame and Scroll renders the camera right after this.
                    card.Transform.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(card.Transform.gameObject);
                }
                // Each card owns its own materials, texture and meshes; destroying the GameObject
                // alone would not free them.
                UnityEngine.Object.Destroy(card.BodyMaterial);
                UnityEngine.Object.Destroy(card.FaceMaterial);
                UnityEngine.Object.Destroy(card.IconAreaMaterial);
                UnityEngine.Object.Destroy(card.IconTexture);
                UnityEngine.Object.Destroy(card.BodyMesh);
                UnityEngine.Object.Destroy(card.FaceMesh);
                UnityEngine.Object.Destroy(card.IconAreaMesh);
            }
            Cards.Clear();
        }

        private static void ClearSlot(JournalSlot slot) {
            TextMeshProUGUI name = (TextMeshProUGUI)NameField.GetValue(slot);
            TextMeshProUGUI worth = (TextMeshProUGUI)WorthField.GetValue(slot);
            MeshFilter filter = (MeshFilter)FilterField.GetValue(slot);
            GameObject holder = (GameObject)ScaleField.GetValue(slot);
            name.text = string.Empty;
            name.gameObject.SetActive(false);
            worth.text = string.Empty;
            // Removes the slot's own mesh and resets its transform, so only the card parented to
            // it shows.
            filter.sharedMesh = null;
            filter.transform.localPosition = Vector3.zero;
            filter.transform.localRotation = Quaternion.identity;
            filter.transform.localScale = Vector3.one;
            ((RawImage)ImageField.GetValue(slot)).color = Color.white;
            ((DripText)DripField.GetValue(slot)).SetDrip(false);
            holder.transform.localScale = Vector3.zero;
            // Any tween still running on the holder is cancelled so it can't scale the cleared
            // slot back up.
            LeanTween.cancel(holder);
        }

        private static int IndexOf(JournalSlot slot) {
            for (int index = 0; index < _slots.Count; index++) {
                if (_slots[index] == slot) return index;
            }
            return -1;
        }

        private static void CreateViewport(CanvasGroup canvas) {
            GameObject owner = new GameObject(
                "GameModeRoundsUpgradeViewport",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            RectTransform rect = owner.GetComponent<RectTransform>();
            rect.SetParent(canvas.transform, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            // Put last so the viewport draws above the canvas's other children; raycasts are
            // switched off below so it doesn't block input.
            rect.SetAsLastSibling();
            _viewport = owner.GetComponent<RawImage>();
            _viewport.texture = _camera.targetTexture;
            _viewport.enabled = false;
            _viewport.raycastTarget = false;
            foreach (JournalSlot slot in _slots) {
                RawImage image = (RawImage)ImageField.GetValue(slot);
                // Images that were already disabled aren't recorded, so Reset won't turn them on.
                if (!image.enabled) continue;
                image.enabled = false;
                HiddenSlotImages.Add(image);
            }
        }

        private static void AccumulateViewportBounds(Bounds bounds) {
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            // Projects all eight corners of the card's world bounds into the journal camera's
            // viewport space.
            for (int x = 0; x < 2; x++) for (int y = 0; y < 2; y++) for (int z = 0; z < 2; z++) {
                Vector3 point = _camera.WorldToViewportPoint(new Vector3(
                    x == 0 ? min.x : max.x,
                    y == 0 ? min.y : max.y,
                    z == 0 ? min.z : max.z));
                // Corners at or behind the camera plane are skipped, because their projection is
                // not meaningful.
                if (point.z <= 0) continue;
                _viewportMin = Vector2.Min(_viewportMin, point);
                _viewportMax = Vector2.Max(_viewportMax, point);
            }
        }

        private static void FitViewportToCards() {
            // Adds 5% of the bounds' size on each side, then clamps the result to the 0 to 1
            // viewport range.
            Vector2 padding = (_viewportMax - _viewportMin) * 0.05f;
            Vector2 min = Vector2.Max(Vector2.zero, _viewportMin - padding);
            Vector2 max = Vector2.Min(Vector2.one, _viewportMax + padding);
            Rect uvRect = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            _viewport.uvRect = uvRect;
            RectTransform holder = (RectTransform)_viewport.transform.parent;
            float renderAspect = _viewport.texture.width / (float)_viewport.texture.height;
            // The on-screen aspect is the crop's width times the texture aspect, divided by the
            // crop's height. The image is then fitted inside 90% of the parent's width and 46% of
            // its height.
            _viewport.rectTransform.sizeDelta = FitWithin(holder.rect.size * new Vector2(0.9f, 0.46f), uvRect.width * renderAspect / uvRect.height);
            _viewport.enabled = true;
        }

        private static Vector2 FitWithin(Vector2 maximum, float aspect) {
            // A box wider than the aspect is limited by its height: 1000 by 400 at aspect 0.5
            // gives 200 by 400. Otherwise the width limits the size.
            return maximum.x / maximum.y > aspect
                ? new Vector2(maximum.y * aspect, maximum.y)
                : new Vector2(maximum.x, maximum.x / aspect);
        }

        private static void SetLayer(Transform root, int layer) {
            root.gameObject.layer = layer;
            foreach (Transform child in root) SetLayer(child, layer);
        }

        private static void SetTitle(ThinkingUI ui) {
            CanvasGroup canvas = (CanvasGroup)ThinkingCanvasField.GetValue(ui);
            // Searches inactive children too and takes the first text that ReplacementTitle
            // recognises; the original text is kept so Reset can restore it.
            _title = canvas.GetComponentsInChildren<TMP_Text>(true)
                .FirstOrDefault(text => ReplacementTitle(text.text) != null);
            if (!_title) return;
            _nativeTitle = _title.text;
            _replacementTitle = ReplacementTitle(_nativeTitle);
            _title.text = _replacementTitle;
        }

        private static string ReplacementTitle(string text) {
            // The Spanish keywords are checked before the English ones, each without regard to
            // case; text with neither keyword gives null.
            if (text.IndexOf("picado", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("escogido", StringComparison.OrdinalIgnoreCase) >= 0) return SpanishJournalTitle;
            if (text.IndexOf("caught", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("chosen", StringComparison.OrdinalIgnoreCase) >= 0) return EnglishJournalTitle;
            return null;
        }

        private static Vector3 CompensatedScale(Vector3 inheritedScale) {
            // Divides the target scale by the absolute inherited scale on each axis, so the card's
            // world scale comes out at CardScale. An inherited (2, 1, 4) gives (0.65, 1.3, 0.325),
            // and the 0.0001 floor avoids dividing by zero.
            return new Vector3(
                CardScale / Mathf.Max(0.0001f, Mathf.Abs(inheritedScale.x)),
                CardScale / Mathf.Max(0.0001f, Mathf.Abs(inheritedScale.y)),
                CardScale / Mathf.Max(0.0001f, Mathf.Abs(inheritedScale.z)));
        }

        private static int WrapPage(int page, int count) {
            // Also wraps negative pages: -1 % 3 is -1, plus 3 gives 2. PageCount is always at
            // least 1, so count is never zero here.
            return ((page % count) + count) % count;
        }

        private static int PageCountFor(int items, int pageSize) {
            // Rounds up: (11 + 4) / 5 = 3. No items still counts as one page, and a page size
            // below 1 is treated as 1.
            return Math.Max(1, (items + Math.Max(1, pageSize) - 1) / Math.Max(1, pageSize));
        }

        private static string UpgradeProgress(int owned, int available, string localeCode = null) {
            // The optional locale code lets Validate check both languages; callers that pass none
            // get the text for the current language.
            return $"{owned} / {available} {GameModeRoundsText.Text("UPGRADES", "MEJORAS", localeCode)}";
        }

        private static string PageProgress(int page, int pages, int stacks, string localeCode = null) {
            // The page is stored zero-based and shown one-based, so page index 1 is shown as "PAGE
            // 2".
            return GameModeRoundsText.Text(
                $"PAGE {page + 1} / {pages}   {stacks} UPGRADES",
                $"PÁGINA {page + 1} / {pages}   {stacks} MEJORAS",
                localeCode);
        }
    }
}
