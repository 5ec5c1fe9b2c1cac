// Stand-in for the game's HUD classes (FX canvas, damage numbers, death screen, boss UI, end game, audio, tutorials, tweens, mouse).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PlayerUI : MonoBehaviour
{
    public static PlayerUI Instance;
    public static Transform FXCanvasTrans;
    public static TextMeshProUGUI CanvasTextPrefab;
    public TextMeshProUGUI _lookAtText;
    public GameObject _islandWarning;
    public OnHitUI _onHitUI;
    public DeathUI _deathUI;

    private void Awake() => Instance = this;

    public static void ForceHideLookAtText()
    {
        Instance._lookAtText.text = string.Empty;
        Instance._lookAtText.gameObject.SetActive(false);
    }

    public static void AddDamageNumber(Vector3 position, int damage, bool killed) => Instance._onHitUI.AddDamageNumber(position, damage, killed);

    public static void ToggleDeathUI(bool to) => Instance._deathUI.ToggleDeathUI(to);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ToggleIslandWarning(bool to) => Instance._islandWarning.SetActive(to);
}

public class OnHitUI : MonoBehaviour
{
    public const float ShowSeconds = 1f;
    public List<TextMeshProUGUI> _damageTexts = new List<TextMeshProUGUI>();
    public int _curDamageText = -1;
    private readonly Dictionary<TextMeshProUGUI, float> _hideAt = new Dictionary<TextMeshProUGUI, float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDamageNumber(Vector3 position, int damage, bool killed)
    {
        _curDamageText = (_curDamageText + 1) % _damageTexts.Count;
        TextMeshProUGUI text = _damageTexts[_curDamageText];
        text.text = damage.ToString();
        text.color = killed ? Color.red : Color.white;
        Camera camera = Camera.main;
        if (camera) text.transform.position = camera.WorldToScreenPoint(position);
        text.gameObject.SetActive(true);
        _hideAt[text] = Time.time + ShowSeconds;
    }

    private void Update()
    {
        foreach (TextMeshProUGUI text in _damageTexts)
            if (text.gameObject.activeSelf && _hideAt.TryGetValue(text, out float at) && Time.time >= at) text.gameObject.SetActive(false);
    }
}

public class DeathUI : MonoBehaviour
{
    public CanvasGroup _deathCanvas;
    public GameObject _friendsHelpText;
    public GameObject _bossUI;
    public GameObject _noBossUI;
    public Image _giveUpMask;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleDeathUI(bool to)
    {
        _deathCanvas.gameObject.SetActive(to);
        _deathCanvas.alpha = to ? 1f : 0f;
        _deathCanvas.blocksRaycasts = to;
        if (!to) return;
        _friendsHelpText.SetActive(true);
        _noBossUI.SetActive(true);
        _bossUI.SetActive(false);
        _giveUpMask.gameObject.SetActive(true);
    }
}

public class BossUI : MonoBehaviour
{
    public CanvasGroup _countdownGroup;
    public TextMeshProUGUI _timeCountdownText;
    public RectTransform _bossHpToRotate;
    public Image _bossHealth;
    public Image _bossHealthLerped;
}

public static class EndGameEffects
{
    public static bool IsShowingEndGame;
}

public enum AudioDistance { Global }

public static class AudioManager
{
    public static void PlayGlobalClip(string clip, bool loop, float volume, float pitchRange, bool ignorePause) { }

    public static void PlayRandomPlayerClip(string clip, int min, int max, Player player, bool follow, AudioDistance distance, float volume, float pitchRange) { }
}

public static class LeanTween
{
    /// <summary>
    /// Does nothing here, unlike LeanTween, where cancel stops every tween running on the given
    /// GameObject.
    /// </summary>
    public static void cancel(GameObject gameObject) { }
}

public class TutorialManager : MonoBehaviour
{
    public const float ShowSeconds = 5f;
    public static TutorialManager Instance;
    public TextMeshProUGUI _tutorialText;
    private float _hideAt;

    private void Awake() => Instance = this;

    private void Update()
    {
        if (_tutorialText.gameObject.activeSelf && Time.time >= _hideAt) _tutorialText.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddTutorial(string tutorial)
    {
        _tutorialText.text = tutorial;
        _tutorialText.gameObject.SetActive(true);
        _hideAt = Time.time + ShowSeconds;
    }
}

public class PlayerTutorial : MonoBehaviour
{
    public static PlayerTutorial Instance;
    public TextMeshProUGUI _tutorialText;
    private readonly Queue<string> _pending = new Queue<string>();
    private float _nextAt;

    private void Awake() => Instance = this;

    private void Update()
    {
        if (_tutorialText.gameObject.activeSelf && Time.time >= _nextAt) ShowNext();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddTutorial(string tutorial)
    {
        _pending.Enqueue(tutorial);
        if (!_tutorialText.gameObject.activeSelf) ShowNext();
    }

    private void ShowNext()
    {
        bool any = _pending.Count > 0;
        _tutorialText.text = any ? _pending.Dequeue() : string.Empty;
        _tutorialText.gameObject.SetActive(any);
        _nextAt = Time.time + TutorialManager.ShowSeconds;
    }

    public void SkipTutorial()
    {
        _pending.Clear();
        ShowNext();
    }
}

// The local player's health bar, filled from HealthPercent.
public class PlayerHealthBar : MonoBehaviour
{
    public Image _fill;

    void Update()
    {
        if (Player.LocalPlayer) _fill.fillAmount = Player.LocalPlayer.Vitals.HealthPercent;
    }
}

public class PlayerCamera : MonoBehaviour
{
    public static bool MouseFree = true;

    public static void ToggleMouse(bool to) => MouseFree = to;
}
