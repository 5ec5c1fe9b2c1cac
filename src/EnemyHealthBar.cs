/*
 * Gives each non-local player a copy of the scene's boss health bar, parented to the canvas of
 * that player's nametag and placed just below the name. A Harmony postfix on Player.OnStartClient
 * calls Attach. The component then retries TryCreate in LateUpdate until the nametag text, its
 * canvas and a boss UI with its bar and two fill images are all found. Each frame it hides the bar
 * outside the mode or for dead players, re-centres it under the name, and sets the front fill and
 * colour from health while the rear fill drains at a fixed rate. Validate checks the fraction and
 * colour math.
 */
using FishNet.Object;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GameModeRounds;

/// Attaches a synchronized mirror of the native boss health bar to other players.
internal sealed class EnemyHealthBar : MonoBehaviour {
    /// <summary>
    /// These read private fields by name: the nametag text, and the boss bar root with its main and
    /// lagging fill images.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<OtherPlayer, TextMeshProUGUI> NameText =
        HarmonyLib.AccessTools.FieldRefAccess<OtherPlayer, TextMeshProUGUI>("_nameText");
    private static readonly FieldInfo BossBarField = AccessTools.Field(typeof(BossUI), "_bossHpToRotate");
    private static readonly FieldInfo BossHealthField = AccessTools.Field(typeof(BossUI), "_bossHealth");
    private static readonly FieldInfo BossHealthLerpedField = AccessTools.Field(typeof(BossUI), "_bossHealthLerped");
    /// <summary>
    /// Width is the target bar width in the canvas's local units, and TryCreate scales the clone to
    /// it. GapBelowName is the space between the bottom of the nametag and the top of the bar.
    /// </summary>
    private const float Width = 115f;
    private const float GapBelowName = 4f;

    private Player _player;
    private Transform _holder;
    private TextMeshProUGUI _name;
    private RectTransform _root;
    private Image _fill;
    private Image _lagFill;
    /// <summary>
    /// This corner buffer is reused by PlaceBelowName so GetWorldCorners doesn't allocate every
    /// frame.
    /// </summary>
    private readonly Vector3[] _corners = new Vector3[4];

    internal static void Attach(Player player) {
        // The local player and any player that already has the component are skipped, so repeated
        // start callbacks add only one bar.
        if (player.Owner.IsLocalClient || player.GetComponent<EnemyHealthBar>()) {
            return;
        }
        player.gameObject.AddComponent<EnemyHealthBar>()._player = player;
    }

    internal static void Validate() {
        if (!Mathf.Approximately(HealthFraction(50, 100), 0.5f)
            || !Mathf.Approximately(HealthFraction(150, 200), 0.75f)
            || HealthFraction(-1, 100) != 0f
            || HealthFraction(1, 0) != 0f
            || HealthColor(0f, Color.red, Color.yellow, Color.green) != Color.red
            || HealthColor(0.5f, Color.red, Color.yellow, Color.green) != Color.yellow
            || HealthColor(1f, Color.red, Color.yellow, Color.green) != Color.green) {
            throw new InvalidOperationException("Enemy health bar validation failed.");
        }
    }

    private void LateUpdate() {
        if (!_player) {
            return;
        }

        // Creation is retried every frame until the nametag and a boss UI both exist.
        if (!_root && !TryCreate()) {
            return;
        }

        var visible = Plugin.IsModeActive && !_player.Owner.IsLocalClient && !_player.Dying.IsDead;
        // SetActive is only called when the state actually differs.
        if (_root.gameObject.activeSelf != visible) {
            _root.gameObject.SetActive(visible);
        }
        if (!visible) {
            return;
        }

        PlaceBelowName();

        // The reference bar uses a fixed drain rate.
        var health = HealthFraction(_player.Vitals.Health, PlayerUpgradeEffects.MaxHealth(_player));
        _fill.fillAmount = health;
        _fill.color = HealthColor(health);
        // Healing snaps the lagging fill up at once. Damage lets it trail down at 0.8 per second,
        // so a drop from 1.0 to 0.5 takes about 0.63 s to catch up.
        _lagFill.fillAmount = health >= _lagFill.fillAmount
            ? health
            : Mathf.MoveTowards(_lagFill.fillAmount, health, Time.deltaTime * 0.8f);
    }

    private bool TryCreate() {
        // Every reference must resolve before anything is built, so a failure leaves no partial
        // bar and the next frame tries again.
        _name = NameText(_player.Other);
        var canvas = _name ? _name.canvas : null;
        _holder = canvas ? canvas.transform : null;

        // FindObjectsOfTypeAll also returns assets and prefabs. The valid-scene check keeps only
        // instances in loaded scenes.
        var reference = Resources.FindObjectsOfTypeAll<BossUI>()
            .FirstOrDefault(candidate => candidate && candidate.gameObject.scene.IsValid());
        var referenceBar = reference ? BossBarField.GetValue(reference) as RectTransform : null;
        var referenceFill = reference ? BossHealthField.GetValue(reference) as Image : null;
        var referenceLag = reference ? BossHealthLerpedField.GetValue(reference) as Image : null;
        if (!_holder || !_name || !referenceBar || !referenceFill || !referenceLag) {
            return false;
        }

        // The clone's fills are found by each reference image's position in the child list, which
        // holds because Instantiate copies the hierarchy in the same order.
        var referenceImages = referenceBar.GetComponentsInChildren<Image>(true);
        _root = UnityEngine.Object.Instantiate(referenceBar, _holder, false);
        _root.name = "GameModeRoundsEnemyHealth";
        var images = _root.GetComponentsInChildren<Image>(true);
        var fillIndex = Array.IndexOf(referenceImages, referenceFill);
        var lagIndex = Array.IndexOf(referenceImages, referenceLag);
        // If either fill isn't under the reference bar, or an index falls outside the clone's
        // images, the clone is destroyed and creation is retried later.
        if (fillIndex < 0 || lagIndex < 0 || fillIndex >= images.Length || lagIndex >= images.Length) {
            UnityEngine.Object.Destroy(_root.gameObject);
            _root = null;
            return false;
        }
        _fill = images[fillIndex];
        _lagFill = images[lagIndex];

        // The bar is scaled uniformly to Width: a 230-wide reference gives 0.5. Max(1, ...) keeps
        // a zero or tiny width from blowing up the scale.
        _root.localScale = Vector3.one * (Width / Mathf.Max(1f, referenceBar.rect.width));
        _root.localRotation = Quaternion.identity;
        _root.gameObject.SetActive(true);
        Plugin.Log.LogInfo("Using the native boss health bar beneath enemy nametags.");
        return true;
    }

    private void PlaceBelowName() {
        // GetWorldCorners returns bottom-left, top-left, top-right and bottom-right, so entries 0
        // and 3 form the nametag's bottom edge.
        _name.rectTransform.GetWorldCorners(_corners);
        var nameLeft = _holder.InverseTransformPoint(_corners[0]);
        var nameRight = _holder.InverseTransformPoint(_corners[3]);
        var nameCenter = (nameLeft.x + nameRight.x) * 0.5f;
        var nameBottom = Mathf.Min(nameLeft.y, nameRight.y) - GapBelowName;

        // The bar is a direct child of the holder, so the offset measured in holder space moves it
        // into place exactly in one step, even though it is added to the current local position
        // every frame.
        _root.GetWorldCorners(_corners);
        var barLeft = _holder.InverseTransformPoint(_corners[0]);
        var barRight = _holder.InverseTransformPoint(_corners[2]);
        var barCenter = (barLeft.x + barRight.x) * 0.5f;
        var barTop = Mathf.Max(barLeft.y, barRight.y);
        _root.localPosition += new Vector3(nameCenter - barCenter, nameBottom - barTop, 0f);
    }

    /// <summary>
    /// A non-positive maximum yields 0 instead of dividing by zero. Otherwise the ratio is clamped
    /// to 0..1, so 150 of 200 gives 0.75 and -1 of 100 gives 0.
    /// </summary>
    private static float HealthFraction(int health, int maximum)
        => maximum > 0 ? Mathf.Clamp01((float)health / maximum) : 0f;

    /// <summary>
    /// This uses the game's red, orange and green, so 0.25 health is halfway between red and
    /// orange. Because the overload tests !(h &gt; 0.5), exactly 0.5 takes the first branch and
    /// gives pure medium.
    /// </summary>
    private static Color HealthColor(float healthPercent)
        => HealthColor(healthPercent, GameInfo.RedColor, GameInfo.OrangeColor, GameInfo.GreenColor);

    /// Blends from low to medium up to half health, then from medium to healthy.
    private static Color HealthColor(
        float healthPercent,
        Color low,
        Color medium,
        Color healthy) => !(healthPercent > 0.5f)
            ? Color.Lerp(low, medium, healthPercent * 2f)
            : Color.Lerp(medium, healthy, (healthPercent - 0.5f) * 2f);
}

/// <summary>
/// The health bar is attached once a player starts on the client, and Attach itself filters out the
/// local player.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.OnStartClient))]
internal static class EnemyHealthBarPlayerStartPatch {
    private static void Postfix(Player __instance) => EnemyHealthBar.Attach(__instance);
}
