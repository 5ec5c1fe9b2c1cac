/*
 * Shows a 3-2-1 countdown and then a final word before play or an upgrade draft begins, reusing
 * the game's boss countdown widget. On first use, the widget's group is read from the first scene
 * BossUI through reflection and cloned onto the FX canvas, with every text except the countdown
 * text disabled. Each Refresh converts the networked end tick into remaining seconds and picks the
 * label for it.
 */
using GameModeCore;
using System;
using System.Linq;
using System.Reflection;
using FishNet;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace GameModeRounds;

sealed class RoundCountdownUi
{
    /// <summary>
    /// For the last 0.75 seconds the word is shown instead of a number.
    /// </summary>
    const float FinalWordSeconds = 0.75f;

    GameObject _root;
    CanvasGroup _group;
    TextMeshProUGUI _text;
    static readonly FieldInfo CountdownGroupField = AccessTools.Field(typeof(BossUI), "_countdownGroup");
    static readonly FieldInfo CountdownTextField = AccessTools.Field(typeof(BossUI), "_timeCountdownText");

    internal static void Validate()
    {
        if (LabelFor(3.75f, RoundCountdownTarget.Playing) != "3" || LabelFor(2.75f, RoundCountdownTarget.Playing) != "2" ||
            LabelFor(1.75f, RoundCountdownTarget.Playing) != "1" || LabelFor(FinalWordSeconds, RoundCountdownTarget.Playing, "en") != "FIGHT" ||
            LabelFor(FinalWordSeconds, RoundCountdownTarget.UpgradeDraft, "en") != "DRAFT" || LabelFor(FinalWordSeconds, RoundCountdownTarget.Playing, "es-MX") != "LUCHA" ||
            LabelFor(FinalWordSeconds, RoundCountdownTarget.UpgradeDraft, "es-MX") != "MEJORA")
            throw new InvalidOperationException("GameMode: Rounds countdown validation failed.");
    }

    internal void Refresh(bool visible, uint endTick, RoundCountdownTarget target)
    {
        var time = InstanceFinder.TimeManager;
        // Hidden when not visible, without an end tick, without a target, or without a time
        // manager. If creation fails, nothing is shown and the next call tries again.
        if (!visible || endTick == 0 || target == RoundCountdownTarget.None || time is null) { SetVisible(false); return; }
        if (!EnsureCreated()) return;

        // The unsigned difference is cast to int, so a tick already past the end becomes negative
        // and is clamped to 0, which shows the word. Example: end tick 100 at tick 110 gives -10,
        // then 0.
        int remainingTicks = (int)(endTick - time.Tick);
        float remaining = Mathf.Max(0f, remainingTicks / (float)time.TickRate);
        _text.text = LabelFor(remaining, target);
        SetVisible(true);
    }

    internal void Reset() => SetVisible(false);
    internal void Dispose()
    {
        if (_root) UnityEngine.Object.Destroy(_root);
        _root = null;
        _group = null;
        _text = null;
    }

    bool EnsureCreated()
    {
        if (_root) return true;
        BossUI owner = Resources.FindObjectsOfTypeAll<BossUI>()
            .FirstOrDefault(candidate => candidate && candidate.gameObject.scene.IsValid());
        var source = owner ? CountdownGroupField.GetValue(owner) as CanvasGroup : null;
        var sourceText = owner ? CountdownTextField.GetValue(owner) as TextMeshProUGUI : null;
        if (!source || !sourceText || !PlayerUI.FXCanvasTrans) return false;

        _root = UnityEngine.Object.Instantiate(source.gameObject, PlayerUI.FXCanvasTrans, false);
        _root.name = "GameModeRoundsCountdown";
        _group = _root.GetComponent<CanvasGroup>();
        var sourceTexts = source.GetComponentsInChildren<TextMeshProUGUI>(true);
        var targetTexts = _root.GetComponentsInChildren<TextMeshProUGUI>(true);
        // The clone's countdown text is found by the index of the source text among the source's
        // child texts, because both hierarchies list them in the same order.
        int index = Array.IndexOf(sourceTexts, sourceText);
        _text = index >= 0 && index < targetTexts.Length ? targetTexts[index] : null;
        // Missing pieces discard the clone, so a later Refresh can try again.
        if (!_group || !_text) { Dispose(); return false; }
        foreach (var text in targetTexts) if (text != _text) text.enabled = false;
        _group.blocksRaycasts = _group.interactable = false;
        var rect = (RectTransform)_root.transform;
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        SetVisible(false);
        Plugin.Log.LogInfo("Using the native boss countdown presentation for round starts.");
        return true;
    }

    void SetVisible(bool visible)
    {
        if (!_root || !_group) return;
        _root.SetActive(visible);
        _group.alpha = visible ? 1f : 0f;
    }

    /// <summary>
    /// Above 0.75 seconds, the label is the ceiling of the time past the word threshold, clamped to
    /// 1..3. Example: 3.75 gives 3, 1.75 gives 1, 1.0 gives ceil(0.25) = 1, and 5.0 clamps to 3.
    /// Drafts show DRAFT or MEJORA; play shows FIGHT or LUCHA.
    /// </summary>
    static string LabelFor(float remainingSeconds, RoundCountdownTarget target, string localeCode = null)
    {
        if (remainingSeconds <= FinalWordSeconds)
            return GameModeRoundsText.Text(target == RoundCountdownTarget.UpgradeDraft ? "DRAFT" : "FIGHT",
                target == RoundCountdownTarget.UpgradeDraft ? "MEJORA" : "LUCHA", localeCode);
        int number = Mathf.CeilToInt(remainingSeconds - FinalWordSeconds);
        return Mathf.Clamp(number, 1, 3).ToString();
    }
}
