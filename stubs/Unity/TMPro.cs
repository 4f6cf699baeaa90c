// Stand-in for TextMesh Pro: TMP_Text (Unity 6 names such as textWrappingMode), TextMeshProUGUI and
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
        TopLeft = 257, Center = 514, BottomRight = 1028, MidlineLeft = 4097
    }
    public enum TextWrappingModes { NoWrap, Normal }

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
    }

    public class TextMeshProUGUI : TMP_Text { }
}
