/*
 * Shows up to four lobby players as the characters sitting on the main-menu boat, each with a
 * floating name label. Binding is lazy: Refresh finds the boat's Characters transform, the BeanGuy
 * template, the main-menu canvas and a font through scene lookups and private fields. It then
 * wraps each seat object in a Seat that snapshots its original active flags, materials and meshes.
 * A Seat restores that snapshot before applying a new player's look and again on Dispose, so Reset
 * returns the boat to its native appearance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GameModeRounds
{
    internal static class MenuBoatLobbyAvatars
    {
        /// <summary>
        /// SeatNames holds one entry per seat. HasValidSeats compares the bound seat count against
        /// this value, so the two must stay equal or binding fails the check on every Refresh.
        /// </summary>
        private const int SeatCount = 4;
        /// <summary>
        /// These are reflection handles to private fields, read only in TryFindBoatCharacters.
        /// </summary>
        private static readonly FieldInfo BoatField = AccessTools.Field(typeof(MainMenuManager), "_boat");
        private static readonly FieldInfo MainMenuCanvasField = AccessTools.Field(typeof(CanvasManager), "_mainMenuCanvas");
        /// <summary>
        /// Order sets the seat index, and seat i shows _players[i]. Only "SkinPreview" uses BeanGuy
        /// itself as its bean; the other seats get cloned beans.
        /// </summary>
        private static readonly string[] SeatNames = ["SkinPreview", "Character", "Character (1)", "Character (2)"];
        private static Seat[] _seats = [];
        /// <summary>
        /// This is the player list last applied to the seats. Refresh compares against it to skip
        /// re-applying visuals when nothing changed.
        /// </summary>
        private static LobbyPlayer[] _players = [];

        internal static void Refresh(LobbyPlayer[] players)
        {
            // When binding fails, Reset has emptied _seats, so FaceNames does nothing. When the
            // list is unchanged, only the labels are repositioned.
            if (!TryBind() || _players.SequenceEqual(players)) {
                FaceNames();
                return;
            }

            // Players beyond four are dropped. Seats past the end receive null and are emptied;
            // with two players, seats 0 and 1 show them and seats 2 and 3 are hidden.
            _players = players.Take(SeatCount).ToArray();
            for (var index = 0; index < _seats.Length; index++)
                _seats[index].Show(index < _players.Length ? _players[index] : null);
            FaceNames();
        }

        internal static void Reset()
        {
            // Each Dispose restores the native visuals and destroys the seat's label and any
            // cloned bean.
            foreach (var seat in _seats) seat.Dispose();
            _seats = [];
            _players = [];
        }

        private static bool TryBind()
        {
            // IsValid uses Unity's destroyed-object check, so any seat object that no longer
            // exists triggers a full rebind. The stale seats are disposed first.
            if (HasValidSeats()) return true;
            Reset();
            // The null-forgiving operators rely on TryFindBoatCharacters returning true only when
            // all four outputs exist.
            return TryFindBoatCharacters(out var characters, out var beanSource, out var canvas, out var font)
                && TryCreateSeats(characters!, beanSource!, canvas!, font!);
        }

        private static bool HasValidSeats() => _seats.Length == SeatCount && _seats.All(seat => seat.IsValid);

        private static bool TryFindBoatCharacters(
            out Transform? characters,
            out Transform? beanSource,
            out RectTransform? canvas,
            out TMP_FontAsset? font)
        {
            var manager = UnityEngine.Object.FindAnyObjectByType<MainMenuManager>();
            var canvasManager = UnityEngine.Object.FindAnyObjectByType<CanvasManager>();
            // Unity's implicit bool is false for both null and destroyed objects, so each lookup
            // below stops the chain when the previous one is missing.
            var boat = manager ? BoatField.GetValue(manager) as SelfDrivingBoat : null;
            var mainMenu = canvasManager ? MainMenuCanvasField.GetValue(canvasManager) as CanvasGroup : null;
            characters = boat ? boat.transform.Find("Characters") : null;
            beanSource = characters ? characters.Find("BeanGuy") : null;
            canvas = mainMenu ? (RectTransform)mainMenu.transform : null;
            // The font is taken from whatever TextMeshProUGUI the scene offers first; it is null
            // if there is none.
            font = UnityEngine.Object.FindAnyObjectByType<TextMeshProUGUI>()?.font;
            return characters && beanSource && canvas && font;
        }

        private static bool TryCreateSeats(Transform characters, Transform beanSource, RectTransform canvas, TMP_FontAsset font)
        {
            var seats = new List<Seat>(SeatCount);
            foreach (var name in SeatNames) {
                var seat = characters.Find(name);
                // If any named seat is missing, the seats built so far are disposed, destroying
                // their labels and clones. _seats stays empty, so the next Refresh retries.
                if (!seat) {
                    foreach (var created in seats) created.Dispose();
                    return false;
                }
                var bean = name == "SkinPreview" ? beanSource.gameObject : CreateBean(beanSource.gameObject, seat);
                seats.Add(new Seat(seat.gameObject, bean, canvas, font));
            }
            _seats = seats.ToArray();
            Plugin.Log.LogInfo("Bound GameMode: Rounds lobby players to the four native menu-boat characters.");
            return true;
        }

        private static GameObject CreateBean(GameObject source, Transform seat)
        {
            // The clone is parented next to the seat and copies the seat's local position and
            // rotation but the template's scale. It starts inactive until Show enables it. The
            // name prefix is what Dispose checks before destroying it.
            var bean = UnityEngine.Object.Instantiate(source, seat.parent, false);
            bean.name = $"GameModeRounds_{seat.name}_Bean";
            bean.transform.localPosition = seat.localPosition;
            bean.transform.localRotation = seat.localRotation;
            bean.transform.localScale = source.transform.localScale;
            bean.SetActive(false);
            return bean;
        }

        /// <summary>
        /// This runs on every Refresh, even when the players are unchanged, so the labels track the
        /// current camera view.
        /// </summary>
        private static void FaceNames()
        {
            var camera = MainMenuManager.MenuCam;
            if (!camera) return;
            foreach (var seat in _seats) seat.UpdateName(camera);
        }

        /// <summary>
        /// Owns one seat pair: the native character and its bean alternative. It also owns the
        /// seat's name label.
        /// </summary>
        private sealed class Seat : IDisposable
        {
            private readonly GameObject _regular;
            private readonly GameObject _bean;
            /// <summary>
            /// These snapshots are taken at construction, before any player is applied.
            /// RestoreVisuals always returns to them.
            /// </summary>
            private readonly bool _regularWasActive;
            private readonly bool _beanWasActive;
            private readonly RendererState[] _regularState;
            private readonly RendererState[] _beanState;
            private readonly RectTransform _canvas;
            private readonly TextMeshProUGUI _name;
            /// <summary>
            /// This is false for empty seats, so UpdateName leaves their hidden labels alone.
            /// </summary>
            private bool _hasPlayer;

            internal Seat(GameObject regular, GameObject bean, RectTransform canvas, TMP_FontAsset font)
            {
                _regular = regular;
                _bean = bean;
                _regularWasActive = regular.activeSelf;
                _beanWasActive = bean.activeSelf;
                // Passing true includes inactive children, so renderers under currently disabled
                // objects are captured too.
                _regularState = [.. regular.GetComponentsInChildren<Renderer>(true).Select(renderer => new RendererState(renderer))];
                _beanState = [.. bean.GetComponentsInChildren<Renderer>(true).Select(renderer => new RendererState(renderer))];
                _canvas = canvas;
                _name = CreateName(canvas, font);
            }

            internal bool IsValid => _regular && _bean && _name;

            internal void Show(LobbyPlayer? player)
            {
                // Restoring first stops the previous player's meshes and materials from carrying
                // over to the next player or an empty seat.
                RestoreVisuals();
                if (player is null) {
                    _hasPlayer = false;
                    _name.gameObject.SetActive(false);
                    return;
                }

                _hasPlayer = true;
                var appearance = player.Value.Appearance;
                // Exactly one of the two models is active, chosen by whether the appearance is a
                // bean.
                _regular.SetActive(!appearance.IsBean);
                _bean.SetActive(appearance.IsBean);
                if (appearance.IsBean) ApplyBean(appearance);
                else ApplyRegular(appearance);
                _name.text = player.Value.Name;
                // Ready players get the game's green; players who are not ready get an orange
                // tint.
                _name.color = player.Value.Ready ? GameInfo.GreenColor : (Color)new Color32(232, 140, 53, 255);
                _name.gameObject.SetActive(true);
            }

            internal void UpdateName(Camera camera)
            {
                if (!_name || !_hasPlayer) return;
                // TryGetScreenPoint also hides the label whenever no point is available.
                if (!TryGetScreenPoint(camera, out var screenPoint)) return;
                PositionName(screenPoint);
            }

            private void PositionName(Vector3 screenPoint)
            {
                var canvas = _canvas.GetComponentInParent<Canvas>();
                // ScreenPointToLocalPointInRectangle needs a null camera for overlay canvases and
                // the canvas camera otherwise.
                var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvas, screenPoint, camera, out var localPoint))
                    return;
                _name.rectTransform.anchoredPosition = localPoint;
                // This moves the label to the end of its siblings so it draws over other menu
                // elements.
                _name.transform.SetAsLastSibling();
            }

            private bool TryGetScreenPoint(Camera camera, out Vector3 screenPoint)
            {
                // It measures whichever model is active, counting only renderers that are enabled
                // and active in the hierarchy.
                var renderers = (_bean.activeSelf ? _bean : _regular).GetComponentsInChildren<Renderer>(true)
                    .Where(IsVisible)
                    .ToArray();
                if (renderers.Length == 0) {
                    screenPoint = default;
                    _name.gameObject.SetActive(false);
                    return false;
                }
                // The bounds are grown to the union of all visible renderers.
                var bounds = renderers[0].bounds;
                foreach (var renderer in renderers.Skip(1)) bounds.Encapsulate(renderer.bounds);
                // bounds.center.y + extents.y is the top of the model, and the label sits 0.25
                // units above it. With center y 1 and extents y 0.8, the point is at y 2.05.
                screenPoint = camera.WorldToScreenPoint(bounds.center + Vector3.up * (bounds.extents.y + 0.25f));
                // A non-positive z means the point is behind the camera, so the label is hidden
                // instead of mirrored.
                _name.gameObject.SetActive(screenPoint.z > 0);
                return screenPoint.z > 0;
            }

            private static bool IsVisible(Renderer renderer) => renderer.enabled && renderer.gameObject.activeInHierarchy;

            public void Dispose()
            {
                // When the native character is destroyed, nothing is restored or cleaned up.
                if (!_regular) return;
                RestoreVisuals();
                if (_name) UnityEngine.Object.Destroy(_name.gameObject);
                // This destroys only beans that started inactive and carry the clone prefix. The
                // SkinPreview seat reuses BeanGuy, so that object is never destroyed.
                if (_bean && !_beanWasActive && _bean.name.StartsWith("GameModeRounds_", StringComparison.Ordinal))
                    UnityEngine.Object.Destroy(_bean);
            }

            private void ApplyRegular(LobbyAppearance appearance)
            {
                var renderers = _regular.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                var names = new[] { "CharacterHead", "LeftHand", "RightHand", "Hat", "Accessory", "Outfit" };
                var parts = names.Select(name => Find(renderers, name)).ToArray();
                // If any of the six named parts is missing, no cosmetics are applied, but the
                // regular model stays active.
                if (parts.Any(part => !part)) return;
                var (head, leftHand, rightHand, hat, accessory, outfit) =
                    (parts[0]!, parts[1]!, parts[2]!, parts[3]!, parts[4]!, parts[5]!);
                // The getters are passed as lambdas so SetMesh can catch an out-of-range index
                // from SkinManager.
                SetMesh(hat, () => SkinManager.GetHat(appearance.HatIndex));
                SetMesh(outfit, () => SkinManager.GetOutfit(appearance.OutfitIndex));
                SetMesh(accessory, () => SkinManager.GetAccessory(appearance.AccessoryIndex));
                // The head and hands only take the skin color, while the hat, accessory and outfit
                // also take their own three colors.
                ShaderManager.SetPlayerColors(head, appearance.SkinColor, default, default, default);
                ShaderManager.SetPlayerColors(leftHand, appearance.SkinColor, default, default, default);
                ShaderManager.SetPlayerColors(rightHand, appearance.SkinColor, default, default, default);
                ShaderManager.SetPlayerColors(hat, appearance.SkinColor, appearance.HatColor, appearance.HatColor2, appearance.HatColor3);
                ShaderManager.SetPlayerColors(accessory, appearance.SkinColor, appearance.AccessoryColor, appearance.AccessoryColor2, appearance.AccessoryColor3);
                ShaderManager.SetPlayerColors(outfit, appearance.SkinColor, appearance.OutfitColor, appearance.OutfitColor2, appearance.OutfitColor3);
            }

            private void ApplyBean(LobbyAppearance appearance)
            {
                // Every renderer of the bean, including those under inactive children, gets the
                // skin color.
                foreach (var renderer in _bean.GetComponentsInChildren<Renderer>(true))
                    ShaderManager.SetPlayerColors(renderer, appearance.SkinColor, default, default, default);
            }

            private void RestoreVisuals()
            {
                foreach (var state in _regularState) state.Restore();
                foreach (var state in _beanState) state.Restore();
                _regular.SetActive(_regularWasActive);
                _bean.SetActive(_beanWasActive);
            }

            /// <summary>
            /// The label is a child of the main-menu canvas. It is anchored at the canvas centre
            /// and hidden until Show fills it.
            /// </summary>
            private static TextMeshProUGUI CreateName(RectTransform canvas, TMP_FontAsset font)
            {
                var root = new GameObject("GameModeRoundsPlayerName", typeof(RectTransform), typeof(TextMeshProUGUI));
                var transform = root.GetComponent<RectTransform>();
                transform.SetParent(canvas, false);
                transform.anchorMin = transform.anchorMax = new Vector2(0.5f, 0.5f);
                // With a bottom-centre pivot, the label's lower edge sits on the projected point
                // and the text extends upward.
                transform.pivot = new Vector2(0.5f, 0f);
                transform.sizeDelta = new Vector2(220f, 42f);
                var text = root.GetComponent<TextMeshProUGUI>();
                text.font = font;
                text.fontSize = 30f;
                text.alignment = TextAlignmentOptions.Center;
                // Auto-sizing shrinks long names from 30 down to 16 to fit the 220 by 42 box.
                text.enableAutoSizing = true;
                text.fontSizeMin = 16f;
                text.fontSizeMax = 30f;
                text.outlineWidth = 0.2f;
                text.outlineColor = Color.black;
                root.SetActive(false);
                return text;
            }

            private static SkinnedMeshRenderer? Find(IEnumerable<SkinnedMeshRenderer> renderers, string name)
                => renderers.FirstOrDefault(renderer => renderer.name == name);

            private static void SetMesh(SkinnedMeshRenderer renderer, Func<Mesh> getMesh)
            {
                try {
                    var mesh = getMesh();
                    // A null mesh keeps the current one. An out-of-range index is swallowed,
                    // leaving the part unchanged.
                    if (mesh) renderer.sharedMesh = mesh;
                } catch (ArgumentOutOfRangeException) {
                }
            }
        }

        /// <summary>
        /// Snapshot of a single renderer's materials and, for skinned renderers, its mesh, taken
        /// when the Seat is built.
        /// </summary>
        private sealed class RendererState
        {
            private readonly Renderer _renderer;
            private readonly Material[] _materials;
            private readonly Mesh? _mesh;

            internal RendererState(Renderer renderer)
            {
                _renderer = renderer;
                _materials = renderer.sharedMaterials;
                _mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh : null;
            }

            internal void Restore()
            {
                // Renderers destroyed since the snapshot are skipped.
                if (!_renderer) return;
                _renderer.sharedMaterials = _materials;
                if (_renderer is SkinnedMeshRenderer skinned) skinned.sharedMesh = _mesh;
            }
        }
    }
}
