// Stand-in for the game's journal (thinking input, thinking UI with its slots and drip texts).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PlayerThinking : MonoBehaviour
{
    public static bool IsThinking;

    public static void ToggleJournal()
    {
        if (!ThinkingUI.Instance || (!IsThinking && (MainMenuManager.IsInMenu || PauseManager.IsPaused))) return;
        IsThinking = !IsThinking;
        ThinkingUI.Instance.ToggleThinking();
    }

    public static void Close()
    {
        if (IsThinking) ToggleJournal();
    }

    public static void Scroll(int input)
    {
        if (IsThinking) ThinkingUI.Instance.ScrollThinkingPage(input);
    }
}

public class DripText : MonoBehaviour
{
    /// <summary>
    /// Empty in this stub, so the drip state never shows.
    /// </summary>
    public void SetDrip(bool to) { }
}

public class JournalSlot : MonoBehaviour
{
    public TextMeshProUGUI _nameText;
    public TextMeshProUGUI _worthText;
    public MeshFilter _filter;
    public GameObject _slotToScale;
    public RawImage _image;
    public DripText _dripText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreature(string creature, bool caught)
    {
        _nameText.text = caught ? creature : "???";
        _nameText.gameObject.SetActive(creature != null);
        _worthText.text = caught ? "CAUGHT" : string.Empty;
        _image.color = caught ? Color.white : Color.gray;
        _dripText.SetDrip(caught);
    }

    public void ShowSlot() => _slotToScale.transform.localScale = Vector3.one;
}

public class ThinkingUI : MonoBehaviour
{
    public const string EnglishTitle = "Hmm... what have I caught?";
    public const string SpanishTitle = "Mmm... ¿Qué habrá picado?";
    public static ThinkingUI Instance;
    public static readonly List<string> Creatures = new List<string> { "Sardine", "Mackerel", "Pufferfish", "Crab", "Eel", "Squid", "Swordfish" };
    public static readonly HashSet<string> Caught = new HashSet<string>();
    public List<JournalSlot> _slots = new List<JournalSlot>();
    public CanvasGroup _thinkingCanvas;
    public Camera _journalCamera;
    public GameObject _journalWorld;
    public float _slotAnimDelay = 0.1f;
    public TextMeshProUGUI _titleText;
    public TextMeshProUGUI _progressText;
    public TextMeshProUGUI _dripProgressText;
    private int _page;

    private int PageCount => Mathf.Max(1, (Creatures.Count + _slots.Count - 1) / _slots.Count);

    private void Awake() => Instance = this;

    /// <summary>
    /// This stub picks Spanish for any locale code starting with "es" and English otherwise,
    /// including when no locale is selected.
    /// </summary>
    private void Update()
    {
        if (PlayerThinking.IsThinking) return;
        string code = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale?.Identifier.Code ?? "en";
        _titleText.text = code.StartsWith("es") ? SpanishTitle : EnglishTitle;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleThinking()
    {
        bool to = PlayerThinking.IsThinking;
        StopAllCoroutines();
        _thinkingCanvas.gameObject.SetActive(to);
        _thinkingCanvas.alpha = to ? 1f : 0f;
        _journalWorld.SetActive(to);
        _journalCamera.enabled = to;
        PlayerCamera.ToggleMouse(to || PauseManager.IsPaused || MainMenuManager.IsInMenu);
        if (!to) return;
        _page = 0;
        FillPage();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetProgressTexts()
    {
        _progressText.text = $"{Caught.Count} / {Creatures.Count} CAUGHT";
        _dripProgressText.text = $"PAGE {_page + 1} / {PageCount}";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ScrollThinkingPage(int input)
    {
        if (input == 0) return;
        _page = ((_page + System.Math.Sign(input)) % PageCount + PageCount) % PageCount;
        StopAllCoroutines();
        FillPage();
    }

    private void FillPage()
    {
        for (int index = 0; index < _slots.Count; index++)
        {
            _slots[index]._slotToScale.transform.localScale = Vector3.zero;
            int entry = _page * _slots.Count + index;
            string creature = entry < Creatures.Count ? Creatures[entry] : null;
            _slots[index].SetCreature(creature, creature != null && Caught.Contains(creature));
        }
        SetProgressTexts();
        StartCoroutine(ShowSlots());
    }

    private IEnumerator ShowSlots()
    {
        foreach (JournalSlot slot in _slots)
        {
            slot.ShowSlot();
            yield return new WaitForSeconds(_slotAnimDelay);
        }
    }
}
