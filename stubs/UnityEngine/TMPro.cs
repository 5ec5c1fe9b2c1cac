// Stand-in for TextMesh Pro (no engine here): text components and font assets as plain state.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, Center }

    public class TMP_FontAsset : Object { }

    /// <summary>
    /// Only stores these values; TextMesh Pro also rebuilds the text mesh from them.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = string.Empty;
        public string text { get => _text; set => _text = value ?? string.Empty; }
        public TMP_FontAsset font;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public bool enableAutoSizing;
        public float fontSizeMin;
        public float fontSizeMax;
        public bool richText = true;
        public float outlineWidth;
        public Color outlineColor = Color.black;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
