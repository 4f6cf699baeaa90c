// Stand-in for TextMesh Pro: TMP_Text (Unity 6 names such as textWrappingMode), TextMeshProUGUI, TMP_FontAsset and
// the option enums. Nothing is drawn; preferred sizes come from a fixed plain metric (half the font size a character,
// 1.2 font sizes a line) so layout code has numbers to work with.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196
    }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        private string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public float characterSpacing { get; set; }

        /// <summary>Width: the longest line at half the font size a character (plus spacing); height: 1.2 sizes a line.</summary>
        public Vector2 GetPreferredValues(string value)
        {
            string[] lines = (value ?? "").Split('\n');
            float w = lines.Max(l => l.Length * (fontSize * 0.5f + characterSpacing * fontSize / 100f));
            return new Vector2(w, lines.Length * fontSize * 1.2f);
        }
        public Vector2 GetPreferredValues() => GetPreferredValues(_text);
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        public float minWidth => 0f;
        public float minHeight => 0f;
        public float flexibleWidth => -1f;
        public float flexibleHeight => -1f;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
