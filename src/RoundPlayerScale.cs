/*
 * Grows or shrinks remote players' bodies with their maximum health while the mode is active, and
 * eases them back to normal size otherwise. A postfix on Player.OnStartClient attaches the
 * component and caches the body and name canvas. LateUpdate steps the applied scale toward its
 * target, and Apply rescales by the ratio between the new and old scale.
 */
using System;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;
namespace GameModeRounds
{
    /// <summary>
    /// Runs late in the frame, after scripts with lower execution order.
    /// </summary>
    [DefaultExecutionOrder(11000)]
    internal sealed class RoundPlayerScale : MonoBehaviour
    {
        private static readonly AccessTools.FieldRef<PlayerBody, Transform> NameCanvas =
            AccessTools.FieldRefAccess<PlayerBody, Transform>("_nameTextCanvasHolder");
        private const float BaseHealth = 100f;
        private const float SizePerHealthRatio = 0.1f;
        private const float MinimumScale = 0.9f;
        private const float MaximumScale = 1.25f;
        private const float TransitionSpeed = 0.5f;
        private Player? _player;
        private Transform? _body;
        private Transform? _nameCanvas;
        private float _appliedScale = 1f;
        internal static void Attach(Player player)
        {
            // The local player is never scaled.
            if (player.Owner.IsLocalClient) return;
            var component = player.GetComponent<RoundPlayerScale>() ?? player.gameObject.AddComponent<RoundPlayerScale>();
            component._player = player;
            component._body = player.Body.transform;
            component._nameCanvas = NameCanvas(player.Body);
        }
        internal static void Validate()
        {
            if (!Mathf.Approximately(ScaleForMaximumHealth(100), 1f) ||
                !Mathf.Approximately(ScaleForMaximumHealth(180), 1.08f) ||
                !Mathf.Approximately(ScaleForMaximumHealth(50), 0.95f) ||
                !Mathf.Approximately(ScaleForMaximumHealth(500), MaximumScale))
            {
                throw new InvalidOperationException("Round player health scale validation failed.");
            }
        }
        private void LateUpdate()
        {
            if (!_player || !_body || !_nameCanvas) return;
            var target = Plugin.IsModeActive ? ScaleForMaximumHealth(PlayerUpgradeEffects.MaxHealth(_player, false)) : 1f;
            // Moves at most 0.5 per second, so growing from 1 to 1.08 takes 0.16 s.
            Apply(Mathf.MoveTowards(_appliedScale, target, TransitionSpeed * Time.deltaTime));
        }
        private void OnDisable() => Apply(1f);
        private void Apply(float scale)
        {
            if (!_body || !_nameCanvas || Mathf.Approximately(scale, _appliedScale)) return;
            // Using a ratio keeps any other scale on the body, and dividing the name canvas keeps
            // the name tag at its earlier size.
            var change = scale / _appliedScale;
            _body.localScale *= change;
            _nameCanvas.localScale /= change;
            _appliedScale = scale;
        }
        private static float ScaleForMaximumHealth(int maximumHealth)
        {
            // Adds a tenth of a scale unit per 100 health above or below 100: 180 gives 1.08, 50
            // gives 0.95, and 500 gives 1.4, clamped to 1.25.
            var scale = 1f + ((maximumHealth / BaseHealth) - 1f) * SizePerHealthRatio;
            return Mathf.Clamp(scale, MinimumScale, MaximumScale);
        }
    }
    [HarmonyPatch(typeof(Player), nameof(Player.OnStartClient))]
    internal static class RoundPlayerScaleStartPatch
    {
        private static void Postfix(Player __instance) => RoundPlayerScale.Attach(__instance);
    }
}
